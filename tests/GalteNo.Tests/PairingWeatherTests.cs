using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using GalteNo;
using Xunit;

namespace GalteNoTests
{
    public class PairingWeatherTests : IClassFixture<StandInFixture>
    {
        readonly StandInFixture standIn;
        public PairingWeatherTests(StandInFixture standIn)
        {
            this.standIn = standIn;
            PairIdentity.Endpoint = standIn.Origin + "/eagle-api/pairing.php";
            WeatherService.LocationUrl = standIn.Origin + "/?lang=tr";
            WeatherService.ForecastUrl = standIn.Origin + "/v1/forecast";
        }

        static async Task<HttpResponseMessage> PostForm(string url, string pin, string password)
        {
            using (var client = new HttpClient())
                return await client.PostAsync(url, new FormUrlEncodedContent(new Dictionary<string, string> { { "pin", pin }, { "server", "2" }, { "username", "demo" }, { "password", password } }));
        }

        [Fact]
        public async Task PairingSavesServerForDevice()
        {
            string mac = "02:aa:bb:cc:dd:01";
            var begin = await PairIdentity.Call("begin", mac, CancellationToken.None);
            int revision = int.Parse(Json.Str(begin, "revision"));
            Assert.Matches("^[0-9]{6}$", Json.Str(begin, "pair_pin"));
            using (var response = await PostForm(Json.Str(begin, "pair_url").Split('?')[0], Json.Str(begin, "pair_pin"), "test&+/ş"))
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            var status = await PairIdentity.Call("status", mac, CancellationToken.None);
            Assert.Equal("true", Json.Str(status, "ready").ToLowerInvariant());
            Assert.True(int.Parse(Json.Str(status, "revision")) > revision);
            using (var api = new Api(standIn.PanelUrl))
            {
                var server = (await api.Servers(mac, CancellationToken.None)).Single();
                Assert.Equal(new[] { "Yedek Test", "demo", "test&+/ş" }, new[] { server.Name, server.User, server.Password });
            }
        }

        [Fact]
        public async Task PairingRefusesWrongPinEmptyFieldAndUnknownAction()
        {
            var begin = await PairIdentity.Call("begin", "02:aa:bb:cc:dd:02", CancellationToken.None);
            string page = Json.Str(begin, "pair_url").Split('?')[0];
            using (var response = await PostForm(page, "000000x", "p"))
            {
                Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
                Assert.Contains("PIN geçersiz", WebUtility.HtmlDecode(await response.Content.ReadAsStringAsync()));
            }
            using (var response = await PostForm(page, Json.Str(begin, "pair_pin"), ""))
                Assert.Contains("Tüm alanları doldurun", WebUtility.HtmlDecode(await response.Content.ReadAsStringAsync()));
            var unknown = await Assert.ThrowsAsync<InvalidOperationException>(() => PairIdentity.Call("delete", "02:aa:bb:cc:dd:02", CancellationToken.None));
            Assert.Equal("Bilinmeyen işlem.", unknown.Message);
        }

        [Fact]
        public async Task WeatherReadsCityTemperatureAndSky()
        {
            Assert.Equal("İstanbul  •  12 °C  •  ☁ Bulutlu", await WeatherService.Read(CancellationToken.None));
            WeatherService.LocationUrl = standIn.Origin + "/203.0.113.9?lang=tr";
            var failure = await Assert.ThrowsAsync<InvalidOperationException>(() => WeatherService.Read(CancellationToken.None));
            Assert.Equal("Konum alınamadı", failure.Message);
        }

        [Fact]
        public void DescribeMapsEachCodeGroup()
        {
            var codes = new[] { 0, 2, 45, 48, 51, 61, 80, 71, 77, 85, 86, 95, 99, 4 };
            Assert.Equal(new[] { "☀ Açık", "☁ Bulutlu", "Sisli", "Sisli", "☂ Yağışlı", "☂ Yağışlı", "☂ Yağışlı", "❄ Karlı", "❄ Karlı", "❄ Karlı", "❄ Karlı", "Fırtınalı", "Fırtınalı", "Hava durumu" },
                codes.Select(WeatherService.Describe));
        }
    }
}
