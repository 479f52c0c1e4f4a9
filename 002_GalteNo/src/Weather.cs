/*
 * Builds a one-line Turkish weather summary in two HTTP steps. The first step finds a city and
 * coordinates from an IP location lookup. The second step asks the forecast service for the
 * current temperature and weather code at those coordinates. Read drives both requests through one
 * HttpClient via Fetch, and Describe turns the numeric code into a label. Missing or invalid data
 * raises InvalidOperationException, a non-success HTTP status raises from EnsureSuccessStatusCode,
 * and the token cancels either request.
 */
using System;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
namespace GalteNo {
 public static class WeatherService {
  public static string LocationUrl="https://ipwho.is/?lang=tr";
  public static string ForecastUrl="https://api.open-meteo.com/v1/forecast";
  public static async Task<string> Read(CancellationToken token) {
   // This sets a process-wide setting, so it affects every ServicePointManager connection, not
   // only these requests.
   ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
   using(var client=new HttpClient()){client.Timeout=TimeSpan.FromSeconds(12);
    client.DefaultRequestHeaders.UserAgent.ParseAdd("GalteNo/1.0.4");
    var serializer=Json.New();
    var location=Json.Obj(serializer.DeserializeObject(await Fetch(client,LocationUrl,token)));
    // Only a boxed boolean true passes, so the string "true" is rejected.
    if(!object.Equals(Json.Get(location,"success"),true))throw new InvalidOperationException("Konum alınamadı");
    string city=Json.Str(location,"city","");if(string.IsNullOrWhiteSpace(city))throw new InvalidOperationException("Şehir alınamadı");
    double lat=Convert.ToDouble(Json.Get(location,"latitude"),CultureInfo.InvariantCulture);
    double lon=Convert.ToDouble(Json.Get(location,"longitude"),CultureInfo.InvariantCulture);
    if(double.IsNaN(lat)||double.IsNaN(lon)||Math.Abs(lat)>90||Math.Abs(lon)>180)throw new InvalidOperationException("Konum geçersiz");
    // Coordinates use the invariant culture so they get a decimal point, for example 41.01 rather
    // than 41,01.
    string url=ForecastUrl+"?latitude="+lat.ToString(CultureInfo.InvariantCulture)+"&longitude="+lon.ToString(CultureInfo.InvariantCulture)+"&current=temperature_2m,weather_code&timezone=auto";
    var weather=Json.Obj(serializer.DeserializeObject(await Fetch(client,url,token)));
    var cur=Json.Get(weather,"current");
    if(Json.Get(cur,"temperature_2m")==null||Json.Get(cur,"weather_code")==null)throw new InvalidOperationException("Hava verisi yok");
    double temp=Convert.ToDouble(Json.Get(cur,"temperature_2m"),CultureInfo.InvariantCulture);
    int code=Convert.ToInt32(Json.Get(cur,"weather_code"),CultureInfo.InvariantCulture);
    // The "0" format rounds to a whole degree, so 17.6 with code 2 gives "<city>  •  18 °C  •  ☁
    // Bulutlu".
    return city+"  •  "+temp.ToString("0",CultureInfo.GetCultureInfo("tr-TR"))+" °C  •  "+Describe(code);
   }
  }
  private static async Task<string> Fetch(HttpClient client,string url,CancellationToken token){
   using(var response=await client.GetAsync(url,token)){response.EnsureSuccessStatusCode();return await response.Content.ReadAsStringAsync();}
  }
  /// <summary>
  /// The order of the tests matters. Codes of 95 and above are matched before snow, 85 and 86 are
  /// matched before the 51–82 rain range, 73 gives Karlı, 61 gives Yağışlı, and 50 falls through to
  /// "Hava durumu".
  /// </summary>
  public static string Describe(int code){ if(code==0)return "☀ Açık";if(code<=3)return "☁ Bulutlu";if(code==45||code==48)return "Sisli";if(code>=95)return "Fırtınalı";if((code>=71&&code<=77)||code==85||code==86)return "❄ Karlı";if(code>=51&&code<=82)return "☂ Yağışlı";return "Hava durumu";}
 }
}
