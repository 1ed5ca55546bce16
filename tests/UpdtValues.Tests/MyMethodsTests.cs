using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace UpdtValues.Tests
{
    public class MyMethodsTests : IClassFixture<StandIn>
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so each test gets its own MyMethods.
        /// </summary>
        readonly IMyInterface host = new MyMethods();

        static string LogOf(string database, string productSN, string uploadTime, string uploader)
        {
            // Fails unless exactly one log row matches SN, time and uploader. Returns its DataID
            // as text.
            return Assert.Single(StandIn.Rows(database, "select DataID from CP_ProductParameterUploadLog where Product_SN=@p0 and UploadTime=@p1 and UploaderSN=@p2", productSN, uploadTime, uploader));
        }

        static string[] ValuesOf(string database, string log)
        {
            // Each entry is "ParameterSN|ParameterValue". A null ParameterSN prints as empty,
            // giving "|value".
            return StandIn.Rows(database, "select ParameterSN, ParameterValue from CP_ProductParameter where UploadParameterLogID=@p0", log).ToArray();
        }

        /// <summary>upload 进行时，另一台测试工具不断向同一库插入上传记录</summary>
        static int WhileAnotherStationUploads(string database, Func<int> upload)
        {
            int inserted = 0;
            bool done = false;
            Task station = Task.Run(() =>
            {
                while (!Volatile.Read(ref done))
                {
                    StandIn.Rows(database, "insert into CP_ProductParameterUploadLog (Product_SN) values ('OTHER')");
                    Interlocked.Increment(ref inserted);
                }
            });
            // Waits until the other station has inserted at least once, so the upload overlaps
            // foreign inserts on the same database.
            SpinWait.SpinUntil(() => Volatile.Read(ref inserted) > 0);
            int result = upload();
            Volatile.Write(ref done, true);
            // The loop ends only after done is set, so every foreign insert finishes before the
            // assertions read the tables.
            station.Wait();
            return result;
        }

        [Fact]
        public void SendParametersWritesOutDataThenLogAndValuesIntoMarket()
        {
            string s = "上传者€U01|设备序号€SND000000000001|时间€2026-12-10 10:00|IP地址€~10.0.0.5~|网关€10.0.0.1|端口€8080|";
            Assert.Equal(1, host.SendParameters(s));
            Assert.Equal(new[] { s }, StandIn.Rows("zonghe", "select paradata from CP_OutData where Product_SN=@p0", "SND000000000001"));
            string log = LogOf("market", "SND000000000001", "2026-12-10 10:00", "U01");
            // StandIn gives IP地址 the SN 7 and 端口 the SN 8. 网关 has no entry, so its SN is empty.
            // The tildes around the IP value are expected to be gone.
            Assert.Equal(new[] { "7|10.0.0.5", "|10.0.0.1", "8|8080" }, ValuesOf("market", log));
        }

        [Fact]
        public void SaveParametersWritesLogAndValuesIntoZongheAndLinksTheRecord()
        {
            // SaveParameters needs this market record row; without it the result is 2, as a later
            // test shows.
            StandIn.Rows("market", "insert into M_CPOutParameterRecord (ProductSN) values (@p0)", "SAV000000000001");
            Assert.Equal(1, WhileAnotherStationUploads("zonghe", () => host.SaveParameters("上传者€U02|设备序号€SAV000000000001|时间€t2|IP地址€10.0.0.6|网关€10.0.0.1|端口€9090|")));
            string log = LogOf("zonghe", "SAV000000000001", "t2", "U02");
            Assert.Equal(new[] { "7|10.0.0.6", "|10.0.0.1", "8|9090" }, ValuesOf("zonghe", log));
            // The market record must point at the zonghe log row, not at one inserted by the other
            // station.
            Assert.Equal(new[] { log }, StandIn.Rows("market", "select RealParameterUploadLogID from M_CPOutParameterRecord where ProductSN=@p0", "SAV000000000001"));
        }

        [Theory]
        [InlineData("IP地址", "same")]
        [InlineData("端口", "端口")]
        public void ParaShowsSameForIpAddressElseTheFourthLabel(string label, string shown)
        {
            int result = 0;
            // BoxText returns the message box text. For 端口 the fourth field's label itself is
            // shown, and both cases return 1.
            Assert.Equal(shown, StandIn.BoxText(() => result = host.Para("上传者\u0080U03|设备序号\u0080PAR000000000001|时间\u0080t3|" + label + "\u0080v|")));
            Assert.Equal(1, result);
        }

        [Fact]
        public void TransferBinContentGivesTheStoredBytesAndTheirLength()
        {
            // 10000 bytes exceed two 4088-byte packet payloads, so the reply spans several TDS
            // packets.
            byte[] content = Enumerable.Range(0, 10000).Select(i => (byte)i).ToArray();
            StandIn.Rows("zonghe", "insert into CP_Updt_Bin (BinName, BinContent) values (@p0, @p1)", "fw.bin", content);
            byte[] data;
            int length;
            Assert.True(host.TransferBinContent("fw.bin", out data, out length));
            Assert.Equal(content, data);
            Assert.Equal(10000, length);
            //web server 会同时下载
            Barrier start = new Barrier(8);
            // The Barrier releases all eight long-running downloads at once so they overlap; each
            // must return true.
            Assert.All(Enumerable.Range(0, 8).Select(i => Task.Factory.StartNew(() => { start.SignalAndWait(); return host.TransferBinContent("fw.bin", out byte[] d, out int n); }, TaskCreationOptions.LongRunning)).ToArray(), download => Assert.True(download.Result));
        }

        [Fact]
        public void TransferDeviceParameterGivesProcess10_1FromTheTypeTable()
        {
            string parameters;
            // StandIn seeds DEV000000000001 in CP_DEV with Process10_1 'a=1;b=2' and Process10_2
            // '1'.
            Assert.True(host.TransferDeviceParameter("DEV000000000001", out parameters));
            Assert.Equal("a=1;b=2", parameters);
        }

        [Fact]
        public void UpdateParameters_CMatchesLabelsWithLikeIntoZonghe()
        {
            // The short label IP is expected to get SN 7, which belongs to IP地址.
            Assert.Equal(1, MyMethods.UpdateParameters_C("上传者\u0080U06|设备序号\u0080UPC000000000001|时间\u0080t6|IP\u0080v1|网关\u0080g1|"));
            Assert.Equal(new[] { "7|v1", "|g1" }, ValuesOf("zonghe", LogOf("zonghe", "UPC000000000001", "t6", "U06")));
        }

        [Fact]
        public void FewerThanFourFieldsReturn0AndWriteNothing()
        {
            // Two fields, fewer than four, give 0, and neither database gets a row.
            Assert.Equal(0, host.SendParameters("上传者€U07|设备序号€FEW000000000001|"));
            Assert.Empty(StandIn.Rows("zonghe", "select paradata from CP_OutData where Product_SN=@p0", "FEW000000000001"));
            Assert.Empty(StandIn.Rows("market", "select DataID from CP_ProductParameterUploadLog where Product_SN=@p0", "FEW000000000001"));
        }

        [Fact]
        public void ASecondUploadReplacesTheOutDataRowAlsoUnder设备序列号()
        {
            // This second upload names the SN field 设备序列号 rather than 设备序号, yet it must replace
            // the first row.
            string second = "上传者€U08|设备序列号€REP000000000001|时间€t8|IP地址€2|";
            host.SendParameters("上传者€U08|设备序号€REP000000000001|时间€t8|IP地址€1|");
            host.SendParameters(second);
            Assert.Equal(new[] { second }, StandIn.Rows("zonghe", "select paradata from CP_OutData where Product_SN=@p0", "REP000000000001"));
        }

        [Fact]
        public void SaveParametersReturns2WithoutRecordAndMinus1WithoutTrailingBar()
        {
            Assert.Equal(2, host.SaveParameters("上传者€U09|设备序号€NOR000000000001|时间€t9|IP地址€1|"));
            Assert.Empty(StandIn.Rows("zonghe", "select DataID from CP_ProductParameterUploadLog where Product_SN=@p0", "NOR000000000001"));
            int result = 0;
            // Without the trailing bar the box shows the default IndexOutOfRangeException message,
            // and the result is -1.
            Assert.Equal(new IndexOutOfRangeException().Message, StandIn.BoxText(() => result = host.SaveParameters("上传者€U09|设备序号€NOR000000000002|时间€t9|IP地址€1")));
            Assert.Equal(-1, result);
        }

        [Fact]
        public void TransferBinContentIsFalseWithLength0ForAnUnknownBin()
        {
            byte[] data;
            int length;
            Assert.False(host.TransferBinContent("none.bin", out data, out length));
            Assert.Equal(0, length);
        }

        [Fact]
        public void TransferDeviceParameterIsFalseWithoutFlagMissingTableOrShortSN()
        {
            string parameters;
            // DEV000000000002 has a null Process10_2. StandIn creates only CP_DEV, and DEV12 is
            // short. Each gives false and an empty string.
            foreach (string productSN in new[] { "DEV000000000002", "ZZZ000000000001", "DEV12" })
            {
                Assert.False(host.TransferDeviceParameter(productSN, out parameters));
                Assert.Equal("", parameters);
            }
        }
    }
}
