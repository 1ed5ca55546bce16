create table M_CPOutParameterRecord (ProductSN nvarchar(50), RealParameterUploadLogID int);
create table CP_ProductParameterUploadLog (DataID int identity(1,1) primary key, Product_SN nvarchar(50), UploadTime nvarchar(50), UploaderSN nvarchar(50));
create table CP_D_ProductParameter (SN int, Label nvarchar(100));
create table CP_ProductParameter (UploadParameterLogID int, ParameterSN int, ParameterValue nvarchar(max));
