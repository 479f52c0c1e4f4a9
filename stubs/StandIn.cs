// Stand-in, for tests and tries on this machine only: it replaces the outside servers GALTENO talks to,
// the panel (POST /api/Getappuser.php), the Xtream-style IPTV provider (GET /player_api.php), the pairing
// service (POST /eagle-api/pairing.php and its page /pair) and the weather services (ipwho.is location: GET / or
// /<ip>; open-meteo forecast: GET /v1/forecast). It answers from standin-data.json; it is none of the real services.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;

namespace GalteNoStandIn
{
    public sealed class StandIn : IDisposable
    {
        const string Alphabet = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ1234567890";
        public readonly string BaseAddress;
        readonly HttpListener listener = new HttpListener();
        readonly Dictionary<string, object> data;
        readonly JavaScriptSerializer json = new JavaScriptSerializer();
        readonly Random random = new Random();
        readonly object sync = new object();
        readonly Dictionary<string, Device> paired = new Dictionary<string, Device>();
        readonly Dictionary<string, Pin> pins = new Dictionary<string, Pin>();
        sealed class Device { public string Secret, Mac; public int Revision; }
        sealed class Pin { public string Device; public DateTime Expires; }

        public static int Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0], CultureInfo.InvariantCulture) : 8090;
            string file = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "standin-data.json");
            using (var standIn = new StandIn(port, file))
            {
                Console.WriteLine(standIn.BaseAddress);
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }

        public StandIn(int port, string dataFile)
        {
            data = (Dictionary<string, object>)json.DeserializeObject(File.ReadAllText(dataFile, Encoding.UTF8));
            BaseAddress = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(BaseAddress);
            listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Dispose() { listener.Close(); }

        void Listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); } catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            string path = request.Url.AbsolutePath;
            int query = request.RawUrl.IndexOf('?');
            var args = HttpUtility.ParseQueryString(query < 0 ? "" : request.RawUrl.Substring(query + 1), Encoding.UTF8);
            string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
            try
            {
                lock (sync)
                {
                    if (path == "/api/Getappuser.php" && request.HttpMethod == "POST") Send(context, 200, Panel(body));
                    else if (path == "/player_api.php") Send(context, 200, Provider(args));
                    else if (path == "/eagle-api/pairing.php" && request.HttpMethod == "POST") Send(context, 200, Pairing(json.DeserializeObject(body)));
                    else if (path == "/pair" && request.HttpMethod == "POST") Save(context, HttpUtility.ParseQueryString(body, Encoding.UTF8));
                    else if (path == "/pair") Send(context, 200, Page(args["pin"], ""), "text/html");
                    else if (path == "/v1/forecast") Send(context, 200, Forecast(args));
                    else if (path == "/") Send(context, 200, Location(request.RemoteEndPoint.Address.ToString()));
                    else if (IPAddress.TryParse(path.Trim('/'), out IPAddress address)) Send(context, 200, Location(address.ToString()));
                    else Send(context, 404, new { error = "not found" });
                }
            }
            catch (InvalidDataException e) { Send(context, 400, new { error = e.Message }); }
            catch (Exception e) { Send(context, 500, new { error = e.Message }); }
        }

        void Send(HttpListenerContext context, int status, object answer, string type = "application/json")
        {
            byte[] bytes = Encoding.UTF8.GetBytes(answer as string ?? json.Serialize(answer));
            context.Response.StatusCode = status;
            context.Response.ContentType = type + "; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        // The panel's envelope: base64 with random letters put in, their place and count in the last two letters.
        string Wrap(string text)
        {
            string base64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
            int at = random.Next(Math.Min(base64.Length, Alphabet.Length - 1) + 1), count = random.Next(6);
            string noise = new string(Enumerable.Range(0, count).Select(_ => Alphabet[random.Next(Alphabet.Length)]).ToArray());
            return base64.Insert(at, noise) + Alphabet[at] + Alphabet[count];
        }

        static string Unwrap(string text)
        {
            if (string.IsNullOrEmpty(text) || text.Length < 2) throw new InvalidDataException("empty envelope");
            int at = Alphabet.IndexOf(text[text.Length - 2]), count = Alphabet.IndexOf(text[text.Length - 1]);
            if (at < 0 || count < 0 || at + count > text.Length - 2) throw new InvalidDataException("bad envelope");
            try { return Encoding.UTF8.GetString(Convert.FromBase64String(text.Substring(0, at) + text.Substring(at + count, text.Length - 2 - at - count))); }
            catch (FormatException) { throw new InvalidDataException("bad envelope"); }
        }

        static Dictionary<string, object> Obj(object value) { return value as Dictionary<string, object> ?? new Dictionary<string, object>(); }
        static IEnumerable<Dictionary<string, object>> Rows(object value) { return ((IEnumerable)value ?? new object[0]).Cast<object>().Select(Obj); }
        static string Text(object row, string key) { object v; return Obj(row).TryGetValue(key, out v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) : ""; }

        Dictionary<string, object> Devices { get { if (!data.ContainsKey("devices")) data["devices"] = new Dictionary<string, object>(); return Obj(data["devices"]); } }

        object Panel(string body)
        {
            object envelope;
            try { envelope = json.DeserializeObject(Unwrap(Text(json.DeserializeObject(body), "data"))); }
            catch (ArgumentException) { throw new InvalidDataException("bad request"); }
            string mac = Text(envelope, "app_device_id").ToLowerInvariant();
            var owned = Devices.Where(x => x.Key.ToLowerInvariant() == mac).SelectMany(x => Rows(x.Value));
            var servers = owned.Select(entry => new { entry, server = Rows(data["servers"]).FirstOrDefault(s => Text(s, "id") == Text(entry, "server")) })
                .Where(x => x.server != null)
                .Select(x => new
                {
                    id = Text(x.server, "id"), name = Text(x.server, "name"),
                    url = BaseAddress + "get.php?username=" + Uri.EscapeDataString(Text(x.entry, "username")) + "&password=" + Uri.EscapeDataString(Text(x.entry, "password")) + "&type=m3u_plus",
                    username = Text(x.entry, "username"), password = Text(x.entry, "password")
                }).ToList();
            return new { data = Wrap(json.Serialize(new { servers })) };
        }

        object Provider(System.Collections.Specialized.NameValueCollection args)
        {
            var account = Rows(data["accounts"]).FirstOrDefault(a => Text(a, "username") == args["username"] && Text(a, "password") == args["password"]);
            if (account == null) return new { user_info = new { auth = 0 } };
            string action = args["action"] ?? "", id;
            switch (action)
            {
                case "":
                    return new
                    {
                        user_info = new { username = Text(account, "username"), auth = 1, status = Text(account, "status"), exp_date = Text(account, "exp_date") },
                        server_info = new { url = "127.0.0.1", port = new Uri(BaseAddress).Port.ToString(CultureInfo.InvariantCulture), server_protocol = "http" }
                    };
                case "get_live_categories": return data["live_categories"];
                case "get_vod_categories": return data["vod_categories"];
                case "get_series_categories": return data["series_categories"];
                case "get_live_streams": return Pick("live", "stream_id", "name", "stream_icon", "category_id", "added");
                case "get_vod_streams": return Pick("vod", "stream_id", "name", "stream_icon", "category_id", "added", "rating", "container_extension");
                case "get_series": return Pick("series", "series_id", "name", "cover", "category_id", "last_modified", "rating");
                case "get_series_info":
                    id = args["series_id"];
                    var series = Rows(data["series"]).FirstOrDefault(s => Text(s, "series_id") == id);
                    if (series == null) return new object[0];
                    return new { info = new { name = Text(series, "name"), plot = Text(series, "plot"), cover = Text(series, "cover"), rating = Text(series, "rating") }, episodes = series["episodes"] };
                case "get_vod_info":
                    id = args["vod_id"];
                    var film = Rows(data["vod"]).FirstOrDefault(s => Text(s, "stream_id") == id);
                    if (film == null) return new object[0];
                    return new
                    {
                        info = new { name = Text(film, "name"), plot = Text(film, "plot"), rating = Text(film, "rating") },
                        movie_data = new { stream_id = Text(film, "stream_id"), name = Text(film, "name"), container_extension = Text(film, "container_extension") }
                    };
                case "get_short_epg":
                    id = args["stream_id"];
                    var channel = Rows(data["live"]).FirstOrDefault(s => Text(s, "stream_id") == id);
                    return new
                    {
                        epg_listings = channel == null ? new object[0] : Rows(channel["epg"]).Select(e => (object)new
                        {
                            title = Base64(Text(e, "title")), description = Base64(Text(e, "description")), start = Text(e, "start"), end = Text(e, "end")
                        }).ToArray()
                    };
                default: return new object[0];
            }
        }

        static string Base64(string text) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(text)); }

        object Pick(string list, params string[] fields)
        {
            return Rows(data[list]).Select(row => fields.Where(row.ContainsKey).ToDictionary(f => f, f => row[f])).ToList();
        }

        object Pairing(object call)
        {
            string id = Text(call, "deviceId"), secret = Text(call, "deviceSecret"), action = Text(call, "action");
            Device device;
            if (!paired.TryGetValue(id, out device) && action == "begin" && id.Length > 0 && secret.Length > 0)
                paired[id] = device = new Device { Secret = secret };
            if (device == null || device.Secret != secret) return new { ok = false, error = "Cihaz doğrulanamadı." };
            if (action == "status") return new { ok = true, ready = device.Revision > 0, revision = device.Revision };
            if (action != "begin") return new { ok = false, error = "Bilinmeyen işlem." };
            device.Mac = Text(call, "mac");
            string pin;
            do pin = random.Next(1000000).ToString("D6", CultureInfo.InvariantCulture); while (pins.ContainsKey(pin));
            pins[pin] = new Pin { Device = id, Expires = DateTime.UtcNow.AddMinutes(10) };
            return new { ok = true, pair_pin = pin, pair_url = BaseAddress + "pair?pin=" + pin, revision = device.Revision };
        }

        string Page(string pin, string message)
        {
            var html = new StringBuilder("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>GALTENO kurulum</title></head><body><h1>GALTENO kurulum</h1>");
            if (message.Length > 0) html.Append("<p><b>" + HttpUtility.HtmlEncode(message) + "</b></p>");
            html.Append("<form method=\"post\" action=\"/pair\"><p>PIN <input name=\"pin\" value=\"" + HttpUtility.HtmlAttributeEncode(pin ?? "") + "\"></p><p>Sunucu <select name=\"server\">");
            foreach (var server in Rows(data["servers"]))
                html.Append("<option value=\"" + HttpUtility.HtmlAttributeEncode(Text(server, "id")) + "\">" + HttpUtility.HtmlEncode(Text(server, "name")) + "</option>");
            html.Append("</select></p><p>Kullanıcı adı <input name=\"username\"></p><p>Şifre <input type=\"password\" name=\"password\"></p><p><button>Kaydet</button></p></form></body></html>");
            return html.ToString();
        }

        void Save(HttpListenerContext context, System.Collections.Specialized.NameValueCollection form)
        {
            string pin = form["pin"] ?? "", server = form["server"] ?? "", username = form["username"] ?? "", password = form["password"] ?? "";
            Pin entry;
            string refusal = pin.Length == 0 || server.Length == 0 || username.Length == 0 || password.Length == 0 ? "Tüm alanları doldurun."
                : !pins.TryGetValue(pin, out entry) || entry.Expires < DateTime.UtcNow ? "PIN geçersiz veya süresi dolmuş."
                : !Rows(data["servers"]).Any(x => Text(x, "id") == server) ? "Sunucu bulunamadı." : "";
            if (refusal.Length > 0) { Send(context, 400, Page(pin, refusal), "text/html"); return; }
            Device device = paired[pins[pin].Device];
            pins.Remove(pin);
            object list;
            var owned = Devices.TryGetValue(device.Mac, out list) ? Rows(list).Where(x => Text(x, "server") != server).Cast<object>().ToList() : new List<object>();
            owned.Add(new Dictionary<string, object> { { "server", server }, { "username", username }, { "password", password } });
            Devices[device.Mac] = owned;
            device.Revision++;
            Send(context, 200, Page("", "Kaydedildi. GALTENO sunucu listesini yeniden yükleyecek."), "text/html");
        }

        object Location(string ip)
        {
            var place = Rows(data["places"]).FirstOrDefault(x => Text(x, "ip") == ip);
            if (place == null) return new { success = false, message = "Konum bulunamadı", ip };
            return new { success = true, ip, city = Text(place, "city"), latitude = place["latitude"], longitude = place["longitude"] };
        }

        object Forecast(System.Collections.Specialized.NameValueCollection args)
        {
            double latitude, longitude;
            if (!double.TryParse(args["latitude"], NumberStyles.Float, CultureInfo.InvariantCulture, out latitude) || !double.TryParse(args["longitude"], NumberStyles.Float, CultureInfo.InvariantCulture, out longitude))
                throw new InvalidDataException("latitude and longitude must be numbers");
            Func<Dictionary<string, object>, double> distance = x =>
                Math.Pow(Convert.ToDouble(x["latitude"], CultureInfo.InvariantCulture) - latitude, 2) + Math.Pow(Convert.ToDouble(x["longitude"], CultureInfo.InvariantCulture) - longitude, 2);
            var place = Rows(data["places"]).OrderBy(distance).First();
            return new
            {
                latitude = place["latitude"], longitude = place["longitude"],
                current = new { time = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm", CultureInfo.InvariantCulture), temperature_2m = place["temperature_2m"], weather_code = place["weather_code"] }
            };
        }
    }
}
