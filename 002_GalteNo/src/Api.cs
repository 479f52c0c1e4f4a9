using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace GalteNo
{
    public sealed class Api : IDisposable
    {
        const string Alphabet = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ1234567890";
        readonly string panelUrl;
        readonly HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        Server server;
        Login login;

        public Api(string panelUrl) { this.panelUrl = panelUrl; }
        public void Dispose() { client.Dispose(); }

        public static string Encode(string text)
        {
            string body = Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
            byte[] r = new byte[12];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(r);
            int position = r[0] % (Math.Min(body.Length, Alphabet.Length - 1) + 1), count = 1 + r[1] % 9;
            var noise = new StringBuilder();
            for (int i = 0; i < count; i++) noise.Append(Alphabet[r[2 + i] % Alphabet.Length]);
            return body.Insert(position, noise.ToString()) + Alphabet[position] + Alphabet[count];
        }

        public static string Decode(string text)
        {
            if (text == null || text.Length < 2) throw new InvalidDataException("Panel yanıtı geçersiz.");
            int position = Alphabet.IndexOf(text[text.Length - 2]), count = Alphabet.IndexOf(text[text.Length - 1]);
            string body = text.Substring(0, text.Length - 2);
            if (position < 0 || count < 0 || position + count > body.Length) throw new InvalidDataException("Panel yanıtı geçersiz.");
            try { return Encoding.UTF8.GetString(Convert.FromBase64String(body.Remove(position, count))); }
            catch (FormatException) { throw new InvalidDataException("Panel yanıtı çözülemedi."); }
        }

        public static string BaseUrl(string url)
        {
            Uri uri;
            if (!Uri.TryCreate((url ?? "").Trim(), UriKind.Absolute, out uri)) return url ?? "";
            string path = uri.AbsolutePath;
            return uri.GetLeftPart(UriPartial.Authority) + path.Substring(0, path.LastIndexOf('/'));
        }

        public async Task<List<Server>> Servers(string mac, CancellationToken ct)
        {
            string request = Json.New().Serialize(new { data = Encode(Json.New().Serialize(new { app_device_id = mac })) });
            using (var response = await client.PostAsync(panelUrl, new StringContent(request, Encoding.UTF8, "application/json"), ct))
            {
                response.EnsureSuccessStatusCode();
                object answer = Json.New().DeserializeObject(await response.Content.ReadAsStringAsync());
                object decoded = Json.New().DeserializeObject(Decode(Json.Str(answer, "data")));
                return Json.Rows(decoded, "servers").Select(x => new Server
                {
                    Id = Json.Str(x, "id"), Name = Json.Str(x, "name"), Url = Json.Str(x, "url"),
                    User = Json.Str(x, "username"), Password = Json.Str(x, "password")
                }).ToList();
            }
        }

        async Task<object> Call(Server target, Login account, string query, CancellationToken ct)
        {
            if (target == null || account == null) throw new InvalidOperationException("Önce yayın hesabınızla giriş yapın.");
            string url = BaseUrl(target.Url) + "/player_api.php?username=" + Uri.EscapeDataString(account.User) + "&password=" + Uri.EscapeDataString(account.Password) + query;
            using (var response = await client.GetAsync(url, ct))
            {
                response.EnsureSuccessStatusCode();
                return Json.New().DeserializeObject(await response.Content.ReadAsStringAsync());
            }
        }

        public async Task<string> Connect(Server target, Login account, CancellationToken ct)
        {
            var info = Json.Get(await Call(target, account, "", ct), "user_info");
            if (Json.Str(info, "auth") != "1") throw new InvalidOperationException("Yayın kullanıcı adı veya şifresi hatalı.");
            string state = Json.Str(info, "status");
            if (!string.Equals(state, "Active", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Yayın hesabı aktif değil (" + state + ").");
            server = target; login = account;
            long until;
            if (!long.TryParse(Json.Str(info, "exp_date"), NumberStyles.Integer, CultureInfo.InvariantCulture, out until) || until <= 0) return "Sınırsız";
            return DateTimeOffset.FromUnixTimeSeconds(until).ToLocalTime().ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
        }

        public async Task<Catalog> Load(string type, CancellationToken ct, Action<List<Category>> onCategories)
        {
            string name = type == "vod" ? "vod" : type == "series" ? "series" : "live";
            var catalog = new Catalog();
            try { catalog.Categories = ParseCategories(await Call(server, login, "&action=get_" + name + "_categories", ct)); }
            catch (Exception) when (!ct.IsCancellationRequested) { catalog.CategoriesUnavailable = true; }
            if (onCategories != null && !catalog.CategoriesUnavailable) onCategories(catalog.Categories);
            string items = type == "vod" ? "get_vod_streams" : type == "series" ? "get_series" : "get_live_streams";
            foreach (var row in Json.Rows(await Call(server, login, "&action=" + items, ct), "data"))
            {
                long added;
                long.TryParse(Json.Str(row, "added", Json.Str(row, "last_modified")), NumberStyles.Integer, CultureInfo.InvariantCulture, out added);
                catalog.Items.Add(new Media
                {
                    Id = Json.Str(row, type == "series" ? "series_id" : "stream_id"), Name = Json.Str(row, "name"),
                    Image = Json.Str(row, type == "series" ? "cover" : "stream_icon"), Category = Json.Str(row, "category_id"), Kind = type,
                    Extension = Json.Str(row, "container_extension"), Rating = Json.Str(row, "rating"), Plot = Json.Str(row, "plot"), Added = added
                });
            }
            return catalog;
        }

        public string Stream(Media media, string format)
        {
            if (server == null || login == null) throw new InvalidOperationException("Önce yayın hesabınızla giriş yapın.");
            string folder = media.Kind == "live" ? "live" : media.Kind == "vod" ? "movie" : "series";
            string extension = media.Kind == "live" ? format : string.IsNullOrEmpty(media.Extension) ? "mp4" : media.Extension;
            return BaseUrl(server.Url) + "/" + folder + "/" + Uri.EscapeDataString(login.User) + "/" + Uri.EscapeDataString(login.Password) + "/" + media.Id + "." + extension;
        }

        public async Task<SeriesDetail> Series(Media media, CancellationToken ct)
        {
            return ParseSeries(await Call(server, login, "&action=get_series_info&series_id=" + Uri.EscapeDataString(media.Id), ct), media.Plot);
        }

        public async Task<Media> Detail(Media media, CancellationToken ct)
        {
            var answer = await Call(server, login, "&action=get_vod_info&vod_id=" + Uri.EscapeDataString(media.Id), ct);
            var info = Json.Get(answer, "info");
            media.Plot = Json.Str(info, "plot", media.Plot);
            media.Rating = Json.Str(info, "rating", media.Rating);
            media.Extension = Json.Str(Json.Get(answer, "movie_data"), "container_extension", media.Extension);
            return media;
        }

        public async Task<string> Epg(Media media, CancellationToken ct)
        {
            var lines = new List<string>();
            foreach (var row in Json.Rows(await Call(server, login, "&action=get_short_epg&stream_id=" + Uri.EscapeDataString(media.Id), ct), "epg_listings"))
            {
                string description = Text(Json.Str(row, "description"));
                lines.Add(Clock(Json.Str(row, "start")) + " - " + Clock(Json.Str(row, "end")) + "  " + Text(Json.Str(row, "title")) + (description.Length > 0 ? "\n" + description : ""));
            }
            return string.Join("\n\n", lines);
        }

        static string Text(string base64)
        {
            try { return Encoding.UTF8.GetString(Convert.FromBase64String(base64)).Trim(); } catch (FormatException) { return base64.Trim(); }
        }

        static string Clock(string value)
        {
            DateTime time;
            return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out time) ? time.ToString("HH:mm", CultureInfo.InvariantCulture) : value;
        }

        public static List<Media> Recent(IEnumerable<Media> items) { return items.OrderByDescending(x => x.Added).ToList(); }

        public static List<Category> ParseCategories(object answer)
        {
            return Json.Rows(answer, "categories", "data").Where(x => Json.Get(x, "category_id") != null)
                .Select(x => new Category { Id = Json.Str(x, "category_id"), Name = Json.Str(x, "category_name") }).ToList();
        }

        public static SeriesDetail ParseSeries(object answer, string plot)
        {
            var root = Json.Expand(answer);
            if (Json.Get(root, "episodes") == null && Json.Get(root, "data") != null) root = Json.Expand(Json.Get(root, "data"));
            var detail = new SeriesDetail { Plot = Json.Str(Json.Get(root, "info"), "plot", plot ?? "") };
            var episodes = Json.Expand(Json.Get(root, "episodes"));
            var seasons = episodes as Dictionary<string, object>;
            if (seasons != null)
                foreach (var season in seasons) { int number; if (int.TryParse(season.Key, out number)) foreach (var row in Json.Arr(season.Value)) AddEpisode(detail, number, row); }
            else
            {
                int index = 0;
                foreach (var row in Json.Arr(episodes))
                {
                    index++;
                    if (row is Dictionary<string, object>) AddEpisode(detail, Number(Json.Str(row, "season"), 1), row);
                    else foreach (var nested in Json.Arr(row)) AddEpisode(detail, index, nested);
                }
            }
            foreach (var list in detail.Seasons.Values) list.Sort((a, b) => a.Number.CompareTo(b.Number));
            return detail;
        }

        static void AddEpisode(SeriesDetail detail, int season, object row)
        {
            List<Episode> list;
            if (!detail.Seasons.TryGetValue(season, out list)) detail.Seasons[season] = list = new List<Episode>();
            list.Add(new Episode
            {
                Id = Json.Str(row, "id"), Title = Json.Str(row, "title", "Bölüm " + Json.Str(row, "episode_num")),
                Extension = Json.Str(row, "container_extension", "mp4"), Number = Number(Json.Str(row, "episode_num"), list.Count + 1)
            });
        }

        static int Number(string text, int fallback)
        {
            int value;
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : fallback;
        }
    }
}
