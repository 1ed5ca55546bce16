// SQL Server 替身（stand-in），不是 SQL Server：本项目自己写的小程序，只供示例和测试使用。
// 在 127.0.0.1 上讲 SqlClient 调用本库时用到的那部分 TDS 7.4，把 SQL 交给 SQLite（Microsoft.Data.Sqlite），
// 每个数据库一个 SQLite 文件。用法：dotnet run --project stubs/SqlServer -- [端口=1433] [数据目录=data] [建库脚本.sql ...]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace SqlServer
{
    public static class Program
    {
        const int PacketSize = 4096;//登录前后都按 4096 字节分包
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };//SQL_Latin1_General_CP1_CI_AS
        static string DataFolder;

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 1433;
            DataFolder = Path.GetFullPath(args.Length > 1 ? args[1] : "data");
            Directory.CreateDirectory(DataFolder);
            for (int i = 2; i < args.Length; i++)
            {
                //新库才执行建库脚本，库名即脚本的文件名
                string name = Path.GetFileNameWithoutExtension(args[i]);
                if (File.Exists(Path.Combine(DataFolder, name + ".db")))
                    continue;
                using (SqliteConnection db = OpenDatabase(name))
                using (SqliteCommand command = db.CreateCommand())
                {
                    command.CommandText = Translate(File.ReadAllText(args[i]));
                    command.ExecuteNonQuery();
                }
            }
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("SqlServer stand-in listening on 127.0.0.1," + port);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                Task.Factory.StartNew(() => Serve(client), TaskCreationOptions.LongRunning);//每个客户端一个线程
            }
        }

        static SqliteConnection OpenDatabase(string name)
        {
            SqliteConnection db = new SqliteConnection("Data Source=" + Path.Combine(DataFolder, name + ".db"));
            db.Open();
            return db;
        }

        static void Serve(TcpClient client)
        {
            SqliteConnection db = null;
            try
            {
                using (client)
                using (NetworkStream stream = client.GetStream())
                {
                    while (true)
                    {
                        byte type;
                        byte[] message = ReadMessage(stream, out type);
                        MemoryStream reply = new MemoryStream();
                        BinaryWriter w = new BinaryWriter(reply);
                        if (type == 0x12)
                        {
                            //PRELOGIN：VERSION 与 ENCRYPTION = 2（不支持加密），不用 TLS
                            w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 11, 0, 0, 0, 0, 0, 2 });
                        }
                        else if (type == 0x10)
                        {
                            // Only the database name is read from the LOGIN7 record. User name and
                            // password are never checked here, while SQL Server authenticates
                            // them. An empty name opens master.db.
                            string name = Encoding.Unicode.GetString(message, BitConverter.ToUInt16(message, 68), BitConverter.ToUInt16(message, 70) * 2);
                            db = OpenDatabase(name == "" ? "master" : name);
                            Login(w, name);
                        }
                        else if (type == 0x01)
                        {
                            int headers = BitConverter.ToInt32(message, 0);
                            // A SQL batch runs in SQLite after Translate rewrites a few T-SQL
                            // forms. Any other T-SQL that SQLite lacks fails here, though SQL
                            // Server would run it.
                            Execute(db, Encoding.Unicode.GetString(message, headers, message.Length - headers), new List<KeyValuePair<string, object>>(), w);
                        }
                        else if (type == 0x03)
                        {
                            //sp_executesql：@stmt、@params，其后是语句的参数
                            List<KeyValuePair<string, object>> parameters = ReadRpc(message);
                            // Every RPC request is treated as sp_executesql: the first parameter
                            // is the statement and the second is skipped. The procedure name is
                            // never looked at, whereas SQL Server calls the named procedure.
                            Execute(db, (string)parameters[0].Value, parameters.GetRange(2, parameters.Count - 2), w);
                        }
                        // Any other message type, such as an attention or a transaction request,
                        // gets a single empty packet here, unlike SQL Server, which answers it.
                        Send(stream, reply.ToArray());
                    }
                }
            }
            catch (IOException)
            {
            }
            finally
            {
                db?.Dispose();
            }
        }

        static byte[] ReadMessage(Stream stream, out byte type)
        {
            MemoryStream data = new MemoryStream();
            byte[] header = new byte[8];
            do
            {
                stream.ReadExactly(header);
                byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
                stream.ReadExactly(body);
                data.Write(body);
            }
            while ((header[1] & 0x01) == 0);
            type = header[0];
            return data.ToArray();
        }

        static void Send(Stream stream, byte[] data)
        {
            byte packetId = 1;
            int at = 0;
            do
            {
                int n = Math.Min(PacketSize - 8, data.Length - at);
                bool last = at + n == data.Length;
                stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, packetId++, 0 });
                stream.Write(data, at, n);
                at += n;
            }
            while (at < data.Length);
        }

        static void Login(BinaryWriter w, string database)
        {
            Token(w, 0xE3, t => { t.Write((byte)1); BVarChar(t, database); BVarChar(t, ""); });
            Token(w, 0xE3, t => { t.Write((byte)7); t.Write((byte)5); t.Write(Collation); t.Write((byte)0); });
            Token(w, 0xAD, t =>
            {
                t.Write((byte)1);
                t.Write(new byte[] { 0x74, 0, 0, 0x04 });//TDS 7.4
                BVarChar(t, "SqlServer stand-in");
                t.Write(new byte[] { 11, 0, 0, 0 });
            });
            Done(w, 0, 0, 0);
        }

        static List<KeyValuePair<string, object>> ReadRpc(byte[] message)
        {
            int at = BitConverter.ToInt32(message, 0);
            int nameLength = BitConverter.ToUInt16(message, at);
            at += 2 + (nameLength == 0xFFFF ? 2 : nameLength * 2) + 2;//过程号或过程名，再跳过 OptionFlags
            List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();
            while (at < message.Length)
            {
                string name = Encoding.Unicode.GetString(message, at + 1, message[at] * 2);
                at += 1 + message[at] * 2 + 1;//名称与 StatusFlags
                byte type = message[at];
                int maxLength = BitConverter.ToUInt16(message, at + 1);
                at += type == 0xE7 ? 8 : 3;//NVARCHAR 带排序规则，VARBINARY 不带
                byte[] value;
                if (maxLength == 0xFFFF)
                {
                    //PLP：总长度，然后若干块，长度为 0 的块结束
                    bool isNull = BitConverter.ToUInt64(message, at) == ulong.MaxValue;
                    at += 8;
                    MemoryStream chunks = new MemoryStream();
                    for (int n; !isNull && (n = BitConverter.ToInt32(message, at)) != 0; at += 4 + n)
                        chunks.Write(message, at + 4, n);
                    at += isNull ? 0 : 4;
                    value = isNull ? null : chunks.ToArray();
                }
                else
                {
                    int n = BitConverter.ToUInt16(message, at);
                    value = n == 0xFFFF ? null : message[(at + 2)..(at + 2 + n)];
                    at += 2 + (n == 0xFFFF ? 0 : n);
                }
                object text = value != null && type == 0xE7 ? Encoding.Unicode.GetString(value) : null;
                parameters.Add(new KeyValuePair<string, object>(name, text ?? (object)value));
            }
            return parameters;
        }

        //SQLite 不认的 T-SQL：字符串的 +、identity 列、@@IDENTITY、(max) 类型
        static string Translate(string sql)
        {
            sql = Regex.Replace(sql, @"'\s*\+|\+\s*'", m => m.Value.Replace("+", "||"));
            sql = Regex.Replace(sql, @"\bint\s+identity\s*\(\s*1\s*,\s*1\s*\)\s+primary\s+key", "integer primary key autoincrement", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, "@@IDENTITY", "last_insert_rowid()", RegexOptions.IgnoreCase);
            return Regex.Replace(sql, @"\(\s*max\s*\)", "", RegexOptions.IgnoreCase);
        }

        static void Execute(SqliteConnection db, string sql, List<KeyValuePair<string, object>> parameters, BinaryWriter w)
        {
            List<object[]> rows = new List<object[]>();
            string[] names;
            int affected;
            try
            {
                using (SqliteCommand command = db.CreateCommand())
                {
                    command.CommandText = Translate(sql);
                    foreach (KeyValuePair<string, object> p in parameters)
                        command.Parameters.AddWithValue(p.Key, p.Value ?? DBNull.Value);
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        names = new string[reader.FieldCount];
                        for (int i = 0; i < names.Length; i++)
                            names[i] = reader.GetName(i);
                        while (reader.Read())
                        {
                            object[] row = new object[names.Length];
                            reader.GetValues(row);
                            rows.Add(row);
                        }
                        reader.Close();
                        affected = reader.RecordsAffected;
                    }
                }
            }
            catch (SqliteException e)
            {
                //SQLite 的错误作为 ERROR 记号返回，客户端得到 SqlException
                Token(w, 0xAA, t =>
                {
                    // Every SQLite error is reported with number 50000, state 1 and class 16, not
                    // with the number SQL Server would give.
                    t.Write(50000);
                    t.Write((byte)1);
                    t.Write((byte)16);
                    t.Write((ushort)e.Message.Length);
                    t.Write(Encoding.Unicode.GetBytes(e.Message));
                    BVarChar(t, "");
                    BVarChar(t, "");
                    t.Write(1);
                });
                Done(w, 0x02, 0, 0);
                return;
            }
            if (names.Length == 0)
            {
                Done(w, 0x10, 0, affected);
                return;
            }
            //COLMETADATA：整数为 INTN(8)，二进制为 varbinary(max)，其余为 nvarchar(max)
            char[] kinds = new char[names.Length];
            w.Write((byte)0x81);
            w.Write((ushort)names.Length);
            for (int i = 0; i < names.Length; i++)
            {
                object first = rows.Find(r => !(r[i] is DBNull))?[i];
                // Column types come from the values, not from the declared types SQL Server
                // reports. All-integer columns become bigint and byte arrays varbinary(max).
                // Everything else, including reals and all-null columns, becomes nvarchar(max)
                // text.
                kinds[i] = first is long && rows.TrueForAll(r => r[i] is long || r[i] is DBNull) ? 'i' : first is byte[] ? 'b' : 's';
                w.Write(0);
                w.Write((ushort)1);
                if (kinds[i] == 'i')
                    w.Write(new byte[] { 0x26, 8 });
                else
                {
                    w.Write(kinds[i] == 'b' ? (byte)0xA5 : (byte)0xE7);
                    w.Write((ushort)0xFFFF);
                    if (kinds[i] == 's')
                        w.Write(Collation);
                }
                BVarChar(w, names[i]);
            }
            foreach (object[] row in rows)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < names.Length; i++)
                {
                    if (kinds[i] == 'i')
                    {
                        w.Write(row[i] is DBNull ? (byte)0 : (byte)8);
                        if (!(row[i] is DBNull))
                            w.Write((long)row[i]);
                        continue;
                    }
                    byte[] value = row[i] is DBNull ? null : row[i] as byte[] ?? Encoding.Unicode.GetBytes(Convert.ToString(row[i], System.Globalization.CultureInfo.InvariantCulture));
                    w.Write(value == null ? ulong.MaxValue : (ulong)value.Length);
                    if (value == null)
                        continue;
                    if (value.Length > 0)
                    {
                        w.Write(value.Length);
                        w.Write(value);
                    }
                    w.Write(0);
                }
            }
            Done(w, 0x10, 0xC1, rows.Count);
        }

        static void Token(BinaryWriter w, byte token, Action<BinaryWriter> body)
        {
            MemoryStream part = new MemoryStream();
            body(new BinaryWriter(part));
            w.Write(token);
            w.Write((ushort)part.Length);
            w.Write(part.ToArray());
        }

        static void BVarChar(BinaryWriter w, string s)
        {
            w.Write((byte)s.Length);
            w.Write(Encoding.Unicode.GetBytes(s));
        }

        static void Done(BinaryWriter w, ushort status, ushort command, long count)
        {
            w.Write((byte)0xFD);
            w.Write(status);
            w.Write(command);
            w.Write(count);
        }
    }
}
