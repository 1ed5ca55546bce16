using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;

namespace UpdtValues.Tests
{
    /// <summary>
    /// 在新的数据目录上启动 SQL Server 替身 stubs/SqlServer，装入两个建库脚本和测试用的基础数据，
    /// 并在首次使用 MyMethods 之前把 UPDTVALUES_SERVER 指向它
    /// </summary>
    public class StandIn : IDisposable
    {
        readonly string data = Path.Combine(Path.GetTempPath(), "updtvalues-" + Guid.NewGuid().ToString("N"));
        readonly Process server;

        public StandIn()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            // If no ancestor has a stubs folder, root eventually becomes null and Path.Combine
            // throws.
            while (!Directory.Exists(Path.Combine(root, "stubs")))
                root = Path.GetDirectoryName(root);
            string schema = Path.Combine(root, "src", "Client", "UpdtValues");
            Run("build --disable-build-servers " + Quote(Path.Combine(root, "stubs", "SqlServer")) + " -o " + Quote(Path.Combine(data, "bin"))).WaitForExit();
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            server = Run(string.Join(" ", Quote(Path.Combine(data, "bin", "SqlServer.dll")), port, Quote(data),
                Quote(Path.Combine(schema, "zonghe.sql")), Quote(Path.Combine(schema, "market.sql"))));
            if (server.StandardOutput.ReadLine()?.Contains("listening") != true)
                throw new InvalidOperationException("the SqlServer stand-in did not start");
            // Must come before the seeding below and before MyMethods is first used, because Rows
            // reads this variable.
            Environment.SetEnvironmentVariable("UPDTVALUES_SERVER", "127.0.0.1," + port);
            foreach (string database in new[] { "zonghe", "market" })
                Rows(database, "insert into CP_D_ProductParameter (SN, Label) values (7, 'IP地址'), (8, '端口')");
            Rows("zonghe", "create table CP_DEV (Product_SN nvarchar(50), Process10_1 nvarchar(max), Process10_2 nvarchar(50))");
            Rows("zonghe", "insert into CP_DEV values (@p0, 'a=1;b=2', '1'), (@p1, 'x', null)", "DEV000000000001", "DEV000000000002");
        }

        static Process Run(string arguments)
        {
            return Process.Start(new ProcessStartInfo("dotnet", arguments) { UseShellExecute = false, RedirectStandardOutput = true });
        }

        static string Quote(string path)
        {
            return "\"" + path + "\"";
        }

        /// <summary>通过 SqlClient 执行一条语句，参数为 @p0、@p1…，每行的各列以 | 连接</summary>
        public static List<string> Rows(string database, string sql, params object[] values)
        {
            using (SqlConnection conn = new SqlConnection("server=" + Environment.GetEnvironmentVariable("UPDTVALUES_SERVER") + ";uid=sa;pwd=test;database=" + database))
            using (SqlCommand com = new SqlCommand(sql, conn))
            {
                for (int i = 0; i < values.Length; i++)
                    com.Parameters.AddWithValue("@p" + i, values[i]);
                conn.Open();
                List<string> rows = new List<string>();
                using (SqlDataReader reader = com.ExecuteReader())
                    while (reader.Read())
                        rows.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(i => reader.GetValue(i))));
                return rows;
            }
        }

        /// <summary>执行 action，由 WinForms 计时器读出它弹出的消息框的文字并关闭该框</summary>
        public static string BoxText(Action action)
        {
            string text = null;
            Timer timer = new Timer { Interval = 100 };
            // The WinForms timer ticks only while a message loop runs. A modal message box inside
            // action supplies one, so if no box appears the result stays null.
            timer.Tick += (sender, e) =>
            {
                Form box = Application.OpenForms.Cast<Form>().LastOrDefault();
                if (box == null)
                    return;
                timer.Stop();
                // Reads the non-public msgbox_text field by reflection, so the box's form type
                // must have that field.
                text = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
                box.Close();
            };
            timer.Start();
            action();
            timer.Dispose();
            return text;
        }

        public void Dispose()
        {
            // Waiting for exit lets the process release its SQLite files before the folder is
            // deleted.
            server.Kill();
            server.WaitForExit();
            Directory.Delete(data, true);
        }
    }
}
