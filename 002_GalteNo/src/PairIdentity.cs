/*
 * Keeps a per-user device id and secret in a DPAPI-encrypted file, created on first use. The
 * pairing service receives them in each JSON request, and Call returns the parsed reply.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Threading;

namespace GalteNo
{
    public sealed class PairIdentity
    {
        public string Id;
        public string Secret;
        public static string Endpoint = "https://pairing.example/eagle-api/pairing.php";
        private static PairIdentity current;
        /// <summary>
        /// Loaded from disk or created on first access, then cached for the process.
        /// </summary>
        public static PairIdentity Current { get { if (current == null) current = Load(); return current; } }
        /// <summary>
        /// Returns count random bytes as lowercase hex, so 8 bytes give 16 characters and 32 give
        /// 64, the lengths Load checks.
        /// </summary>
        private static string Random(int count) { byte[] b = new byte[count]; using (RandomNumberGenerator r = RandomNumberGenerator.Create()) r.GetBytes(b); return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant(); }
        private static PairIdentity Load()
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalteNo", "Data"); Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, "pairing.dat");
            // The stored text must split on "|" into exactly a 16-character id and a 64-character
            // secret, or loading throws.
            if (File.Exists(file))
            { string[] p = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(file), null, DataProtectionScope.CurrentUser)).Split('|'); if (p.Length != 2 || p[0].Length != 16 || p[1].Length != 64) throw new InvalidDataException("Cihaz kimliği geçersiz."); return new PairIdentity { Id = p[0], Secret = p[1] }; }
            PairIdentity created = new PairIdentity { Id = Random(8), Secret = Random(32) };
            File.WriteAllBytes(file, ProtectedData.Protect(Encoding.UTF8.GetBytes(created.Id+"|"+created.Secret), null, DataProtectionScope.CurrentUser));
            return created;
        }
        public static async Task<object> Call(string action, string mac, CancellationToken ct)
        {
            PairIdentity id = Current;
            string json = Json.New().Serialize(new { action, deviceId = id.Id, deviceSecret = id.Secret, mac, name = "GalteNo Windows" });
            using (HttpClient client = new HttpClient())
            {
                client.Timeout = TimeSpan.FromSeconds(12);
                using (HttpResponseMessage response = await client.PostAsync(Endpoint, new StringContent(json, Encoding.UTF8, "application/json"), ct))
                {
                    object value = Json.New().DeserializeObject(await response.Content.ReadAsStringAsync());
                    // Fails on a non-success status or an ok field other than "true" (compared
                    // case-insensitively), using the reply's error text when present.
                    if (!response.IsSuccessStatusCode || Json.Str(value, "ok", "").ToLowerInvariant() != "true") throw new InvalidOperationException(Json.Str(value, "error", "Kurulum servisine ulaşılamadı."));
                    return value;
                }
            }
        }
    }
}
