using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalteNo;
using Xunit;

namespace GalteNoTests
{
    public class ProviderTests : IClassFixture<StandInFixture>
    {
        readonly StandInFixture standIn;
        public ProviderTests(StandInFixture standIn) { this.standIn = standIn; }

        [Fact]
        public void SelfTestAgainstPanelPasses()
        {
            string report = Path.Combine(Path.GetTempPath(), "galteno-" + Guid.NewGuid().ToString("N"), "report.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(report));
            int code = global::GalteNo.Tests.Run(new[] { "--self-test", report, standIn.PanelUrl });
            Assert.True(code == 0, File.ReadAllText(report));
            Assert.Equal("PASS", File.ReadAllLines(report).Last());
        }

        [Fact]
        public async Task ConnectRefusesWrongPasswordAndInactiveAccount()
        {
            using (var api = new Api(standIn.PanelUrl))
            {
                var server = (await api.Servers("02:11:22:33:44:55", CancellationToken.None)).Single();
                var wrong = await Assert.ThrowsAsync<InvalidOperationException>(() => api.Connect(server, new Login { User = "demo", Password = "yanlış" }, CancellationToken.None));
                Assert.Equal("Yayın kullanıcı adı veya şifresi hatalı.", wrong.Message);
                var expired = await Assert.ThrowsAsync<InvalidOperationException>(() => api.Connect(server, new Login { User = "eski", Password = "eski" }, CancellationToken.None));
                Assert.Contains("aktif değil", expired.Message);
                Assert.Throws<InvalidOperationException>(() => api.Stream(new Media { Id = "101", Kind = "live" }, "ts"));
            }
        }

        [Fact]
        public async Task UnknownDeviceHasNoServers()
        {
            using (var api = new Api(standIn.PanelUrl))
                Assert.Empty(await api.Servers("02:00:00:00:00:99", CancellationToken.None));
        }

        [Fact]
        public async Task StreamAddressesFollowKindAndFormat()
        {
            using (var api = new Api(standIn.PanelUrl))
            {
                var server = (await api.Servers("02:11:22:33:44:55", CancellationToken.None)).Single();
                await api.Connect(server, new Login { User = "demo", Password = "test&+/ş" }, CancellationToken.None);
                var film = (await api.Load("vod", CancellationToken.None, null)).Items[1];
                string root = standIn.Origin + "/";
                string credentials = "demo/test%26%2B%2F%C5%9F/";
                Assert.Equal(root + "live/" + credentials + "101.ts", api.Stream(new Media { Id = "101", Kind = "live" }, "ts"));
                Assert.Equal(root + "live/" + credentials + "101.m3u8", api.Stream(new Media { Id = "101", Kind = "live" }, "m3u8"));
                Assert.Equal(root + "movie/" + credentials + "202.mkv", api.Stream(film, "ts"));
                var episode = (await api.Series(new Media { Id = "301", Kind = "series" }, CancellationToken.None)).Seasons[2][0];
                Assert.Equal(root + "series/" + credentials + "3021.mkv", api.Stream(new Media { Id = episode.Id, Kind = "series", Extension = episode.Extension }, "ts"));
            }
        }
    }
}
