/*
 * Stores product-test parameter strings in SQL Server and reads back stored firmware files and
 * device settings, all exposed to COM clients through IMyInterface. Each input string holds
 * records split on one separator character, and each record splits into a label and a value; the
 * first three records are header fields and the rest are parameters. The UpdateParameters variants
 * and OperateSQL write one upload-log row, read its identity, then insert one detail row per
 * parameter linked to that log. InsertCPOutData keeps the raw string per serial number, replacing
 * any earlier copy. The static methods share two static connections and two static commands, so
 * each one that uses them is marked Synchronized to run one call at a time.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace UpdtValues
{
    /// <summary>
    /// UpdateValues功能：修改数据库中参数值，应用此动态连接库，可实现一次修改多个参数值
    /// </summary>
    [GuidAttribute("FA583588-CEB2-4053-9612-9B1DA0DF8578")]
    [System.Runtime.InteropServices.ClassInterfaceAttribute(System.Runtime.InteropServices.ClassInterfaceType.None)]
    public class MyMethods : IMyInterface
    {
        /// <summary>
        /// Read once, when the type is first initialised; every connection string below is built
        /// from this value.
        /// </summary>
        static string Server = Environment.GetEnvironmentVariable("UPDTVALUES_SERVER");//数据库服务器地址
        /// <summary>
        /// Connection to the zonghe database, shared by UpdateParameters_C, OperateSQL,
        /// GetBinContent and GetDeviceParameter; each call opens it and closes it in its finally
        /// block.
        /// </summary>
        static SqlConnection conn = new SqlConnection("server=" + Server + ";uid=sa;pwd=<password>;database=zonghe");
        /// <summary>
        /// Shared command object; each method sets its Connection, CommandText and Parameters
        /// before every use, so no state carries over between calls.
        /// </summary>
        static SqlCommand com = new SqlCommand();
        /// <summary>
        /// Connection to the market database, opened by UpdateParameters and OperateSQL.
        /// </summary>
        static SqlConnection conn2 = new SqlConnection("server=" + Server + ";uid=sa;pwd=<password>;database=market");
        static SqlCommand com2 = new SqlCommand();
        /// <summary>
        /// On a static method, Synchronized locks on the type, so this method and every other
        /// Synchronized static method here run one at a time.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]//静态连接与命令共用，一次一个调用
        public static int UpdateParameters(string MyParameters)
        {
            /****程序用途：MyParameters是一连串配置参数及其值的字符串，长度不限，格式固定
              *返回值：如果更新成功，返回1
              *             否则，返回0***/
            int DataID = 0;//返回值变量
            /***返回值变量初始化***/
            string[] ParametersArray;
            // Row i holds record i as label (column 0) and value (column 1); rows 0, 1 and 2 are
            // the uploader SN, product SN and upload time, and rows from 3 on are parameters.
            string[,] ParArray;//该数组用来存储参数和参数值
            char[] charParameters = { (System.Convert.ToChar(124)) };
            //通过该数组将MyParameters拆分，每位是一个参数及其值
            ParametersArray = MyParameters.Split(charParameters);
            // Fewer than four segments returns 0 before any database work is done.
            if (ParametersArray.Length < 4) return DataID;
            // There is one row fewer than segments, which fits input that ends with the separator:
            // "a€1|b€2|c€3|d€4|" splits into 5 segments and gives 4 rows.
            ParArray = new string[ParametersArray.Length - 1, 2];
            char[] charParamWithValue;
            for (int i = 0; i < ParametersArray.Length; i++)
            {
                // A segment without the € separator leaves its row null; later reads turn that
                // null into an empty string.
                string s = ParametersArray[i];
                charParamWithValue = new char[1];
                charParamWithValue[0] = System.Convert.ToChar(8364);//表示€
                string[] multipara = s.Split(charParamWithValue);
                if (multipara.Length > 1)
                {
                    // Every CR and LF is removed, then ~ is trimmed from both ends; "温度€25~\r\n"
                    // gives label "温度" and value "25". Text after a second € is dropped.
                    ParArray[i, 0] = multipara[0].Replace("\r", "").Replace("\n", "").Trim(System.Convert.ToChar(126));
                    ParArray[i, 1] = multipara[1].Replace("\r", "").Replace("\n", "").Trim(System.Convert.ToChar(126));
                }
            }
            try
            {
                // The shared command com is pointed at conn2 here, so this method writes to the
                // market database.
                conn2.Open();
                com.Connection = conn2;

                string TableName = "CP_ProductParameterUploadLog";
                /***插入一条记录到参数配置监控表中***/
                string SqlString;
                SqlString = "insert into " + TableName + " (Product_SN,UploadTime,UploaderSN) values (@ProductSN,@UploadTime,@UploaderSN)";
                com.CommandText = SqlString;
                com.Parameters.Clear();
                // Header rows map to columns as row 1 to Product_SN, row 2 to UploadTime and row 0
                // to UploaderSN; a missing header row gives an empty string.
                com.Parameters.AddWithValue("@ProductSN", ParArray[1, 1] ?? "");
                com.Parameters.AddWithValue("@UploadTime", ParArray[2, 1] ?? "");
                com.Parameters.AddWithValue("@UploaderSN", ParArray[0, 1] ?? "");
                com.ExecuteNonQuery();
                /***获取新插入记录标识（返回值）***/
                SqlString = "select @@IDENTITY as DataID";//本连接刚插入的记录，不取他人的
                com.CommandText = SqlString;
                com.Parameters.Clear();
                // The identity is read back as text and passed as the log ID of every detail row;
                // it stays empty if no row is returned.
                SqlDataReader DmIdReader = com.ExecuteReader();
                string ReadDataID = "";
                if (DmIdReader.Read())
                    ReadDataID = DmIdReader.GetValue(0).ToString();
                DmIdReader.Close();
                /****循环读取参数表参数，并且参照参数表SN插入到参数配置记录表中***/
                string PSN = "";
                // Length of a 2-D array counts every cell, so Length / 2 is the row count; with 4
                // rows only row 3 is stored, and with 3 rows the loop does not run.
                for (int j = 3; j < ParArray.Length / 2; j++)
                {
                    // An exact label match; when several rows match, the first one returned is
                    // used.
                    SqlString = "select SN from CP_D_ProductParameter where Label =@Label";
                    com.CommandText = SqlString;
                    com.Parameters.Clear();
                    com.Parameters.AddWithValue("@Label", ParArray[j, 0] ?? "");
                    DmIdReader = com.ExecuteReader();
                    PSN = "";//参数表无此标签时不沿用上一个SN
                    if (DmIdReader.Read())
                        PSN = DmIdReader.GetValue(0).ToString();
                    DmIdReader.Close();

                    // A detail row is inserted even when no SN was found, with an empty
                    // ParameterSN.
                    SqlString = "insert into CP_ProductParameter (UploadParameterLogID,ParameterSN,ParameterValue) values (@LogID,@ParameterSN,@ParameterValue)";
                    com.CommandText = SqlString;
                    com.Parameters.Clear();
                    com.Parameters.AddWithValue("@LogID", ReadDataID);
                    com.Parameters.AddWithValue("@ParameterSN", PSN);
                    com.Parameters.AddWithValue("@ParameterValue", ParArray[j, 1] ?? "");
                    com.ExecuteNonQuery();
                }
                // Reached only if every statement succeeded; a failure partway leaves the log row
                // and any earlier detail rows already written.
                DataID = 1;
            }
            catch (System.ArgumentOutOfRangeException e)
            {
                // Only ArgumentOutOfRangeException is caught and shown; other exceptions leave the
                // method after the finally block closes both connections.
                MessageBox.Show(e.Message);
                DataID = 0;
            }
            finally
            {
                // Both connections are closed whichever one was opened; closing a connection that
                // is already closed has no effect.
                conn.Close();
                conn2.Close();
            }
            return DataID;
        }

        /// <summary>
        /// Takes an already parsed label/value table such as the one UpdateParameters_2 builds; it
        /// returns 1 after storing, 2 when the product SN is not in M_CPOutParameterRecord, and -1
        /// on any exception.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]//静态连接与命令共用，一次一个调用
        public static int OperateSQL(string[,] ValRet)
        {

            // The return value stays 0 only if no branch sets it; every path below sets 1, 2 or
            // -1.
            int DataID = 0;//返回值变量
            /***返回值变量初始化***/
            try
            {
                // An open failure is only shown in a message box; the query below then runs and
                // throws, which the outer catch turns into -1.
                try
                {
                    // Opens only when Closed, so a connection left in another state is reused as
                    // it is.
                    if (conn2.State == System.Data.ConnectionState.Closed)
                    {
                        conn2.Open();
                    }

                    com2.Connection = conn2;
                }
                catch (Exception e)
                {
                    MessageBox.Show(e.Message);
                }

                // Checks that the product SN from header row 1 is already in the market table
                // before anything is written.
                string SqlString = "select ProductSN from M_CPOutParameterRecord where ProductSN=@ProductSN";
                com2.CommandText = SqlString;
                com2.Parameters.Clear();
                com2.Parameters.AddWithValue("@ProductSN", ValRet[1, 1] ?? "");
                string ProT;
                ProT = "";
                SqlDataReader PTReader2 = com2.ExecuteReader();
                if (PTReader2.Read())
                    ProT = PTReader2.GetValue(0).ToString();
                PTReader2.Close();
                // A NULL or empty ProductSN read back also counts as absent and leads to return
                // value 2.
                if (ProT != "")
                {
                    // Log and detail rows go to the zonghe database through conn and com, while
                    // the record update below goes to market through com2.
                    conn.Open();
                    com.Connection = conn;

                    string TableName = "CP_ProductParameterUploadLog";
                    /***插入一条记录到参数配置监控表中***/
                    SqlString = "insert into " + TableName + " (Product_SN,UploadTime,UploaderSN) values (@ProductSN,@UploadTime,@UploaderSN)";
                    com.CommandText = SqlString;
                    com.Parameters.Clear();
                    com.Parameters.AddWithValue("@ProductSN", ValRet[1, 1] ?? "");
                    com.Parameters.AddWithValue("@UploadTime", ValRet[2, 1] ?? "");
                    com.Parameters.AddWithValue("@UploaderSN", ValRet[0, 1] ?? "");
                    com.ExecuteNonQuery();
                    /***获取新插入记录标识（返回值）***/
                    SqlString = "select @@IDENTITY as DataID";//本连接刚插入的记录，不取他人的
                    com.CommandText = SqlString;
                    com.Parameters.Clear();
                    SqlDataReader DmIdReader = com.ExecuteReader();
                    string ReadDataID = "";
                    if (DmIdReader.Read())
                        ReadDataID = DmIdReader.GetValue(0).ToString();
                    DmIdReader.Close();

                    // Stores the new log identity on the product's M_CPOutParameterRecord row,
                    // linking the two databases.
                    SqlString = "update M_CPOutParameterRecord set RealParameterUploadLogID=@LogID" +
                        " where ProductSN=@ProductSN";
                    com2.CommandText = SqlString;
                    com2.Parameters.Clear();
                    com2.Parameters.AddWithValue("@LogID", ReadDataID);
                    com2.Parameters.AddWithValue("@ProductSN", ValRet[1, 1] ?? "");
                    com2.ExecuteNonQuery();

                    /****循环读取参数表参数，并且参照参数表SN插入到参数配置记录表中***/
                    string PSN = "";
                    // Same row walk as in UpdateParameters: rows from 3 up to the row count
                    // (Length / 2) are parameters.
                    for (int j = 3; j < ValRet.Length / 2; j++)
                    {
                        SqlString = "select SN from CP_D_ProductParameter where Label =@Label";
                        com.CommandText = SqlString;
                        com.Parameters.Clear();
                        com.Parameters.AddWithValue("@Label", ValRet[j, 0] ?? "");
                        DmIdReader = com.ExecuteReader();
                        PSN = "";//参数表无此标签时不沿用上一个SN
                        if (DmIdReader.Read())
                            PSN = DmIdReader.GetValue(0).ToString();
                        DmIdReader.Close();

                        SqlString = "insert into CP_ProductParameter (UploadParameterLogID,ParameterSN,ParameterValue) values (@LogID,@ParameterSN,@ParameterValue)";
                        com.CommandText = SqlString;
                        com.Parameters.Clear();
                        com.Parameters.AddWithValue("@LogID", ReadDataID);
                        com.Parameters.AddWithValue("@ParameterSN", PSN);
                        com.Parameters.AddWithValue("@ParameterValue", ValRet[j, 1] ?? "");
                        com.ExecuteNonQuery();
                    }
                    DataID = 1;
                }
                else
                {
                    // The product is not in the record table, so nothing is written.
                    DataID = 2;
                }
            }
            catch (Exception)
            {
                // Any exception, including one raised partway through the writes, yields -1; rows
                // already written stay in place.
                DataID = -1;
            }
            finally
            {
                // Each connection is closed only if it is Open.
                if (conn.State == System.Data.ConnectionState.Open)
                {
                    conn.Close();
                }
                if (conn2.State == System.Data.ConnectionState.Open)
                {
                    conn2.Close();
                }
            }

            return DataID;
        }        

        /// <summary>
        /// Not Synchronized itself, because the database work happens in OperateSQL, which is; it
        /// returns 0 for short input, -1 for a parse error, or OperateSQL's result.
        /// </summary>
        public static int UpdateParameters_2(string MyParameters)
        {
            /****程序用途：MyParameters是一连串配置参数及其值的字符串，长度不限，格式固定
              *返回值：如果更新成功，返回1。
              *           否则，返回0***/
            try
            {
                int DataID = 0;//返回值变量
                string[] ParametersArray;
                string[,] ParArray;//该数组用来存储参数和参数值
                char[] charParameters = { (System.Convert.ToChar(124)) };
                //通过该数组将MyParameters拆分，每位是一个参数及其值
                ParametersArray = MyParameters.Split(charParameters);
                // Fewer than four segments returns 0 without calling OperateSQL.
                if (ParametersArray.Length < 4) return DataID;
                ParArray = new string[ParametersArray.Length - 1, 2];
                char[] charParamWithValue;
                // Parsing here matches UpdateParameters line for line; an IndexOutOfRangeException
                // raised in this loop is caught below and returns -1.
                for (int i = 0; i < ParametersArray.Length; i++)
                {
                    string s = ParametersArray[i];
                    charParamWithValue = new char[1];
                    charParamWithValue[0] = System.Convert.ToChar(8364);//表示€
                    string[] multipara = s.Split(charParamWithValue);
                    if (multipara.Length > 1)
                    {
                        ParArray[i, 0] = multipara[0].Replace("\r", "").Replace("\n", "").Trim(System.Convert.ToChar(126));
                        ParArray[i, 1] = multipara[1].Replace("\r", "").Replace("\n", "").Trim(System.Convert.ToChar(126));
                    }
                }
                // Returns 1, 2 or -1 as set by OperateSQL.
                return OperateSQL(ParArray);
            }
            catch (System.Exception)
            {
                return -1;
            }
        }

        /// <summary>
        /// Stores the raw input string under the device serial number found among its records,
        /// returning true on success and false, after a message box, on failure.
        /// </summary>
        public static bool InsertCPOutData(string data)
        {

            // This local conn hides the static field, so this method uses its own connection and
            // needs no Synchronized lock.
            SqlConnection conn = new SqlConnection();
            try
            {
                string[] ParametersArray;
                string[,] ParArray;//该数组用来存储参数和参数值
                char[] charParameters = { (System.Convert.ToChar(124)) };
                //通过该数组将data拆分，每位是一个参数及其值
                ParametersArray = data.Split(charParameters);
                // Stays empty when no record has either serial-number label, and the row is then
                // stored under an empty Product_SN.
                string SN = "";
                if (ParametersArray.Length < 4) return false;
                ParArray = new string[ParametersArray.Length - 1, 2];
                char[] charParamWithValue;
                for (int i = 0; i < ParametersArray.Length; i++)
                {
                    string s = ParametersArray[i];
                    charParamWithValue = new char[1];
                    charParamWithValue[0] = System.Convert.ToChar(8364);//表示€
                    string[] multipara = s.Split(charParamWithValue);
                    if (multipara.Length > 1)
                    {
                        ParArray[i, 0] = multipara[0].Replace("\r", "").Replace("\n", "").Trim(System.Convert.ToChar(126));
                        ParArray[i, 1] = multipara[1].Replace("\r", "").Replace("\n", "").Trim(System.Convert.ToChar(126));
                        // Either label is accepted; if both appear, the later record wins.
                        if (ParArray[i, 0] == "设备序号" || ParArray[i, 0] == "设备序列号")//兼容“设备序列号”
                            SN = ParArray[i, 1];
                    }
                }

                // The connection is made only after parsing succeeds; if parsing throws, the
                // finally block closes the empty connection created above.
                conn = new SqlConnection("server=" + Server + ";uid=sa;pwd=<password>;database=zonghe");
                string mystring = "INSERT INTO CP_OutData (Product_SN,paradata) VALUES (@SN,@data)";
                SqlCommand MyCom = new SqlCommand(mystring, conn);
                MyCom.Parameters.AddWithValue("@SN", SN);
                MyCom.Parameters.AddWithValue("@data", data);
                string selectQuery = "SELECT Product_SN FROM CP_OutData WHERE Product_SN=@SN";
                SqlCommand mycom2 = new SqlCommand(selectQuery, conn);
                mycom2.Parameters.AddWithValue("@SN", SN);
                conn.Open();
                // Any existing rows for this SN are deleted before the insert, so each SN keeps
                // only its latest string.
                if (mycom2.ExecuteScalar() != null)
                {
                    SqlCommand deleteQuery = new SqlCommand("DELETE FROM CP_OutData WHERE Product_SN=@SN", conn);
                    deleteQuery.Parameters.AddWithValue("@SN", SN);
                    deleteQuery.ExecuteNonQuery();
                }
                // The whole original string, not the parsed values, is stored as paradata.
                MyCom.ExecuteNonQuery();

                return true;
            }
            catch (System.Exception e)
            {
                MessageBox.Show(e.Message);
                return false;
            }
            finally
            {
                conn.Close();
            }
        }

        /// <summary>
        /// Follows the same steps as UpdateParameters but writes through conn to the zonghe
        /// database, splits records on a different character and matches labels by containment.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]//静态连接与命令共用，一次一个调用
        public static int UpdateParameters_C(string MyParameters)
        {
            /****程序用途：MyParameters是一连串配置参数及其值的字符串，长度不限，格式固定
              *返回值：如果更新成功，返回1
              *             否则，返回0***/
            int DataID = 0;//返回值变量
            /***返回值变量初始化***/
            string[] ParametersArray;
            // Same row layout: rows 0 to 2 are header fields, rows from 3 are parameters.
            string[,] ParArray;//该数组用来存储参数和参数值
            char[] charParameters = { (System.Convert.ToChar(124)) };
            //通过该数组将MyParameters拆分，每位是一个参数及其值
            ParametersArray = MyParameters.Split(charParameters);
            // Returns 0 for fewer than four segments, before any database work.
            if (ParametersArray.Length < 4) return DataID;
            ParArray = new string[ParametersArray.Length - 1, 2];
            char[] charParamWithValue;
            for (int i = 0; i < ParametersArray.Length; i++)
            {
                string s = ParametersArray[i];
                charParamWithValue = new char[1];
                // Code 128 is the label/value separator here, where the other parsers use €.
                charParamWithValue[0] = System.Convert.ToChar(128);
                string[] multipara = s.Split(charParamWithValue);
                if (multipara.Length > 1)
                {
                    ParArray[i, 0] = multipara[0].Replace("\r", "").Replace("\n", "").Trim(System.Convert.ToChar(126));
                    ParArray[i, 1] = multipara[1].Replace("\r", "").Replace("\n", "").Trim(System.Convert.ToChar(126));
                }
            }
            try
            {
                // Only conn is used, so only conn is closed in the finally block.
                conn.Open();
                com.Connection = conn;

                string TableName = "CP_ProductParameterUploadLog";
                /***插入一条记录到参数配置监控表中***/
                string SqlString;
                SqlString = "insert into " + TableName + " (Product_SN,UploadTime,UploaderSN) values (@ProductSN,@UploadTime,@UploaderSN)";
                com.CommandText = SqlString;
                com.Parameters.Clear();
                com.Parameters.AddWithValue("@ProductSN", ParArray[1, 1] ?? "");
                com.Parameters.AddWithValue("@UploadTime", ParArray[2, 1] ?? "");
                com.Parameters.AddWithValue("@UploaderSN", ParArray[0, 1] ?? "");
                com.ExecuteNonQuery();
                /***获取新插入记录标识（返回值）***/
                SqlString = "select @@IDENTITY as DataID";//本连接刚插入的记录，不取他人的
                com.CommandText = SqlString;
                com.Parameters.Clear();
                SqlDataReader DmIdReader = com.ExecuteReader();
                string ReadDataID = "";
                if (DmIdReader.Read())
                    ReadDataID = DmIdReader.GetValue(0).ToString();
                DmIdReader.Close();
                /****循环读取参数表参数，并且参照参数表SN插入到参数配置记录表中***/
                string PSN = "";
                // Length / 2 is the row count, as in the other loops.
                for (int j = 3; j < ParArray.Length / 2; j++)
                {
                    // The label is matched anywhere inside Label, and only the first row returned
                    // is used, so a short label can match a longer one.
                    SqlString = "select SN from CP_D_ProductParameter where Label like '%' + @Label + '%'";
                    com.CommandText = SqlString;
                    com.Parameters.Clear();
                    com.Parameters.AddWithValue("@Label", ParArray[j, 0] ?? "");
                    DmIdReader = com.ExecuteReader();
                    PSN = "";//参数表无此标签时不沿用上一个SN
                    if (DmIdReader.Read())
                        PSN = DmIdReader.GetValue(0).ToString();
                    DmIdReader.Close();

                    SqlString = "insert into CP_ProductParameter (UploadParameterLogID,ParameterSN,ParameterValue) values (@LogID,@ParameterSN,@ParameterValue)";
                    com.CommandText = SqlString;
                    com.Parameters.Clear();
                    com.Parameters.AddWithValue("@LogID", ReadDataID);
                    com.Parameters.AddWithValue("@ParameterSN", PSN);
                    com.Parameters.AddWithValue("@ParameterValue", ParArray[j, 1] ?? "");
                    com.ExecuteNonQuery();
                }
                // Set only after every detail row is inserted.
                DataID = 1;
            }
            catch (System.ArgumentOutOfRangeException)
            {
                DataID = 0;
            }
            finally
            {
                conn.Close();
            }
            return DataID;
        }

        /// <summary>
        /// Parses a string into a label/value table without touching the database; it has no
        /// minimum-length check, so input without the separator gives a table with zero rows.
        /// </summary>
        public static string[,] ReturnValues(string StringValues)
        {
            string[] ParametersArray;
            string[,] ParArray;//该数组用来存储参数和参数值
            char[] charParameters = { (Convert.ToChar(124)) };
            //通过该数组将StringValues拆分，每位是一个参数及其值
            ParametersArray = StringValues.Split(charParameters);
            // Rows are one fewer than segments, matching the other parsers.
            ParArray = new string[ParametersArray.Length - 1, 2];
            // Trim removes these characters only at the ends of each part, not CR or LF inside it.
            char[] charParamWithValue = new char[3];//用来过滤换行符
            charParamWithValue[0] = (Convert.ToChar(13));//13是ASII码中回车的值
            charParamWithValue[1] = (Convert.ToChar(10));//10是ASII码中换行的值
            charParamWithValue[2] = (Convert.ToChar(126));//126表示波浪，切换大小写变成~
            for (int i = 0; i < ParametersArray.Length; i++)
            {
                string s = ParametersArray[i];
                charParameters = new char[1];
                // Uses the same code-128 separator as UpdateParameters_C.
                charParameters[0] = System.Convert.ToChar(128);
                string[] multipara = s.Split(charParameters);
                if (multipara.Length > 1)
                {
                    // A segment without the separator leaves its row null.
                    ParArray[i, 0] = multipara[0].Trim(charParamWithValue);
                    ParArray[i, 1] = multipara[1].Trim(charParamWithValue);
                }
            }
            return ParArray;
        }

        /// <summary>
        /// Reads a stored file by name, giving true with its bytes, or false with a one-byte zero
        /// buffer and length 0 when it is missing or the read fails.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]//静态连接与命令共用，一次一个调用
        public static bool GetBinContent(string BinName, out byte[] ReadFileBuffer, out int FileLength)
        {
            try
            {
                try
                {
                    conn.Open();
                    com.Connection = conn;

                    string SqlString;
                    // The IS NOT NULL filter means a matched row always holds content; the DBNull
                    // test below is a second guard.
                    SqlString = "SELECT BinContent FROM CP_Updt_Bin WHERE (BinName = @BinName)  AND (BinContent IS NOT NULL)";
                    com.CommandText = SqlString;
                    com.Parameters.Clear();
                    // A null name becomes an empty string.
                    com.Parameters.AddWithValue("@BinName", BinName ?? "");

                    SqlDataReader SReader = com.ExecuteReader();
                    if (SReader.Read())
                    {
                        if (SReader.GetValue(0) is DBNull)
                        {
                            SReader.Close();
                            ReadFileBuffer = new byte[1];
                            ReadFileBuffer[0] = 0;
                            FileLength = 0;
                            return false;
                        }
                        // FileLength is the length of the array read back, so it always agrees
                        // with the buffer.
                        ReadFileBuffer = (byte[])SReader.GetValue(0);
                        FileLength = ReadFileBuffer.Length;
                        SReader.Close();
                        return true;
                    }
                    else
                    {
                        SReader.Close();
                        ReadFileBuffer = new byte[1];
                        ReadFileBuffer[0] = 0;
                        FileLength = 0;
                        return false;
                    }
                }
                catch (System.Exception)
                {
                    // Any exception is turned into the same empty result as a missing file, so
                    // callers cannot tell the two apart.
                    ReadFileBuffer = new byte[1];
                    ReadFileBuffer[0] = 0;
                    FileLength = 0; return false;
                }
            }
            finally { conn.Close(); }
        }

        /// <summary>
        /// Returns a device's stored configuration text from a per-product table, but only when
        /// that device's Process10_2 field holds a value.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]//静态连接与命令共用，一次一个调用
        public static bool GetDeviceParameter(string ProductSN, out string DeviceParameters)
        {
            try
            {
                // The table is named from the serial number: with fewer than 4 characters the
                // whole SN is used, otherwise the last 12 characters are dropped, so a
                // 16-character "ABCD123456789012" gives "CP_ABCD".
                string TableName = "";
                if (ProductSN.Length < 4)
                    TableName = "CP_" + ProductSN;
                else
                    TableName = "CP_" + ProductSN.Remove((ProductSN.Length - 12), 12);
                // The name is put in square brackets with any ] doubled, so it is read as one
                // identifier.
                TableName = "[" + TableName.Replace("]", "]]") + "]";
                conn.Open();
                com.Connection = conn;
                string SqlString;
                // Only the table name is concatenated; the SN itself is passed as a parameter.
                SqlString = "select Process10_2 from " + TableName + " where Product_SN=@ProductSN";
                string DeleteFlag = "";
                com.CommandText = SqlString;
                com.Parameters.Clear();
                com.Parameters.AddWithValue("@ProductSN", ProductSN);
                SqlDataReader SReader = com.ExecuteReader();
                // A NULL Process10_2 reads as DBNull, whose ToString is empty, so it counts as not
                // set.
                if (SReader.Read())
                    DeleteFlag = SReader.GetValue(0).ToString();
                SReader.Close();
                // Process10_2 acts as a gate: when it is empty the configuration is not returned.
                if (DeleteFlag != "")
                {
                    SqlString = "select Process10_1 from " + TableName + " where Product_SN=@ProductSN and Process10_1 is not null";
                    com.CommandText = SqlString;
                    com.Parameters.Clear();
                    // This query trims the SN while the first one does not, so the two can match
                    // different rows when the SN has surrounding spaces.
                    com.Parameters.AddWithValue("@ProductSN", ProductSN.Trim());
                    SReader = com.ExecuteReader();
                    if (SReader.Read())
                    {
                        DeviceParameters = SReader.GetValue(0).ToString();
                        return true;
                    }
                    else
                    {
                        DeviceParameters = "";
                        return false;
                    }
                }
                else
                {
                    DeviceParameters = "";
                    return false;
                }
            }
            catch (System.Exception)
            {
                // Any exception, including a short SN that makes Remove fail, gives an empty
                // string and false.
                DeviceParameters = ""; return false;
            }
            finally { conn.Close(); }
        }

        #region IMyInterface Members

        /// <summary>
        /// The result of InsertCPOutData is ignored, so the returned value reflects only
        /// UpdateParameters.
        /// </summary>
        public int SendParameters(string MyParameters)
        {            
            InsertCPOutData(MyParameters);
            return UpdateParameters(MyParameters);
        }
      
        /// <summary>
        /// Saves the raw string, then returns UpdateParameters_2's result: 1, 2, 0 or -1.
        /// </summary>
        public int SaveParameters(string MyParameters)
        {
            InsertCPOutData(MyParameters);
            return UpdateParameters_2(MyParameters);
        }

        /// <summary>
        /// Parses the string and shows in a message box either "same" or the label of row 3, always
        /// returning 1; with fewer than four rows the row-3 access throws.
        /// </summary>
        public int Para(string MyParameters)
        {
            string[,] ValRet = ReturnValues(MyParameters);
            string S1 = "IP地址";
            if (S1.Equals(ValRet[3, 0]))
                MessageBox.Show("same");
            else
                MessageBox.Show(ValRet[3, 0]);
            
            return 1;
        }

        /// <summary>
        /// 提供web server下载Bin文件
        /// 功能：根据输入文件的bin名，输出该文件内容（字节流类型）
        /// </summary>
        /// <param name="BinName">输入参数，bin文件名</param>
        /// <param name="data">输出参数，存储获取的bin文件内容</param>
        /// <param name="bytelenth">返回文件长度</param>
        public bool TransferBinContent(string BinName, out byte[] data, out int bytelenth)
        {
            // Passes through to GetBinContent, whose lock serialises the call with the other
            // shared-connection methods.
            return GetBinContent(BinName, out data, out bytelenth);
        }

        /// <summary>
        /// 提供给产测用户查询设备的配置参数，该设备必须已查测合格并且参数正确配置。
        /// </summary>
        /// <param name="ProductSN">产品SN</param>
        /// <param name="DeviceParameters">查询结果以字符串形式返回（输出参数）</param>
        public bool TransferDeviceParameter(string ProductSN, out string DeviceParameters)
        {
            // Passes through to GetDeviceParameter.
            return GetDeviceParameter(ProductSN, out DeviceParameters);
        }

        #endregion
    }

    /// <summary>
    /// The fixed GUID and DispIds give COM callers a stable interface; because the class uses
    /// ClassInterfaceType.None, COM clients reach it only through this interface.
    /// </summary>
    [System.Runtime.InteropServices.GuidAttribute("C53302DF-045C-404c-9B8D-E212E7C1CFB2")]
    public interface IMyInterface
    {
        /// <summary>
        /// 该接口用于在线程测工具中向SQL Server像参数设置监控表中插入参数设置数据
        /// </summary>
        /// <param name="MyParameters"></param>
        [DispId(1)]
        int SendParameters(string MyParameters);

        /// <summary>
        /// DispIds 1 to 5 set the dispatch numbers late-bound callers use for each method.
        /// </summary>
        [DispId(2)]
        int Para(string MyParameters);

        /// <summary>
        /// Returns SaveParameters' result, which passes through UpdateParameters_2's codes.
        /// </summary>
        [DispId(3)]
        int SaveParameters(string MyParameters);

        /// <summary>
        /// 提供web server下载Bin文件
        /// 功能：根据输入文件的bin名，输出该文件内容（字节流类型）
        /// </summary>
        /// <param name="BinName">输入参数，bin文件名</param>
        /// <param name="ReadFileBuffer">输出参数，存储获取的bin文件内容</param>
        /// <param name="FileLength">返回文件长度</param>
        [DispId(4)]
        bool TransferBinContent(string BinName, out byte[] ReadFileBuffer, out int FileLength);

        /// <summary>
        /// 向用户提供获取收机参数的方法
        /// 功能：根据同步的设备数据表中的数据，将收机参数作为字符串输出
        /// </summary>
        /// <param name="ProductSN">输入参数，设备产品SN</param>
        /// <param name="DeviceParameters">输出参数，设备配置参数</param>
        [DispId(5)]
        bool TransferDeviceParameter(string ProductSN, out string DeviceParameters);
    }
}
