create table CP_OutData (Product_SN nvarchar(50), paradata nvarchar(max));
create table CP_ProductParameterUploadLog (DataID int identity(1,1) primary key, Product_SN nvarchar(50), UploadTime nvarchar(50), UploaderSN nvarchar(50));
create table CP_D_ProductParameter (SN int, Label nvarchar(100));
create table CP_ProductParameter (UploadParameterLogID int, ParameterSN int, ParameterValue nvarchar(max));
create table CP_Updt_Bin (BinName nvarchar(100), BinContent varbinary(max));
