/*
 * Runs a self-test and writes each passed check to a report file as it goes; a final PASS line and
 * exit code 0 mean everything passed, and a FAIL line and exit code 1 mean something failed. The
 * offline checks cover the panel codec, URL and catalog parsing, and the encrypted profile store.
 * Optional arguments add a live panel integration run and a native MPV playback test. Check throws
 * on the first failed condition, which stops the run and goes to the single catch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
namespace GalteNo {
 public static class Tests {
 public static int Run(string[] args){
 // The report path comes from the second argument, or self-test.txt in the working directory when
 // it is missing.
 string path=args.Length>1?args[1]:"self-test.txt";
 // This must be set before the first Check, because Check rewrites this file after every pass.
 currentReport=path;
 var lines=new List<string>();
 try{
 string original="{\"name\":\"Global • Türkçe İı Şş & +\"}";
 Check(Api.Decode(Api.Encode(original))==original,"Panel codec Unicode",lines);
 string body=Convert.ToBase64String(Encoding.UTF8.GetBytes(original));
 // Base64 with "XYZ" inserted at index 5 and "fd" appended must still decode to the original text.
 Check(Api.Decode(body.Insert(5,"XYZ")+"fd")==original,"Panel randomized envelope",lines);
 // Any exception type counts as a rejection.
 bool invalid=false;try{Api.Decode("xx?");}catch{invalid=true;}
 Check(invalid,"Invalid panel envelope rejected",lines);
 // The expected base keeps the scheme, host, port and path prefix, and drops the file name, the
 // query and the trailing slash.
 Check(Api.BaseUrl("https://example.com:8443/base/get.php?username=u&password=p/")=="https://example.com:8443/base","Provider base URL preserves port and prefix",lines);
 // Categories arrive as an object keyed by index instead of an array.
 var categories=Json.New().DeserializeObject("{\"categories\":{\"4\":{\"category_id\":\"15\",\"category_name\":\"Canlı kanallar\"}}}");
 Check(Api.ParseCategories(categories).Single().Name=="Canlı kanallar","Object-form category response",lines);
 var series=Json.New().DeserializeObject("{\"data\":{\"episodes\":[{\"id\":\"11\",\"season\":1,\"episode_num\":1},{\"id\":\"21\",\"season\":2,\"episode_num\":1}]}}");
 Check(Api.ParseSeries(series,"").Seasons.Count==2,"Flat episodes grouped into seasons",lines);
 // The inner arrays have no season field, so the second array is expected under season key 2.
 object nested=Json.New().DeserializeObject("{\"episodes\":[[{\"id\":\"11\",\"episode_num\":1}],[{\"id\":\"21\",\"episode_num\":1}]]}");
 Check(Api.ParseSeries(nested,"").Seasons[2][0].Id=="21","Nested episode arrays preserve separate seasons",lines);
 // The profile-test folder sits next to the report and is reused between runs, so an existing
 // profile may be loaded and its Mac kept.
 string folder=Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)),"profile-test");
 var first=new Store(folder);
 string mac=first.Value.Mac;
 first.Value.Logins["server"]=new Login{User="unicode-user-ş",Password="p&ss/+ş"};
 first.Value.Favorites.Add("provider|series:42");first.Save();
 // The file is read raw and unprotected with DPAPI for the current user, with no extra entropy.
 var bytes=ProtectedData.Unprotect(File.ReadAllBytes(first.FilePath),null,DataProtectionScope.CurrentUser);
 var decodedProfile=Json.New().Deserialize<Profile>(Encoding.UTF8.GetString(bytes));
 Check(decodedProfile.Mac==mac,"Profile JSON serialization",lines);
 // A second Store on the same folder reloads from disk, which proves Save persisted the values.
 var second=new Store(folder);
 Check(second.Value.Mac==mac && second.Value.Logins["server"].Password=="p&ss/+ş" && second.Value.Favorites.Contains("provider|series:42"),"Encrypted profile round trip",lines);
 Check(!Encoding.UTF8.GetString(File.ReadAllBytes(first.FilePath)).Contains("p&ss"),"Credentials absent from plaintext profile",lines);

 if(args.Length>2)Integration(args[2],lines).GetAwaiter().GetResult();
 // Runs only when a fourth argument names a media file. The engine is created with a zero handle.
 if(args.Length>3){using(var engine=new MpvEngine(IntPtr.Zero,true)){
 engine.Play(new Uri(Path.GetFullPath(args[3])).AbsoluteUri);
 var end=DateTime.UtcNow.AddSeconds(12);
 // Polls every 150 until Time reaches 1200 or 12 seconds pass. State 7 aborts the run at once.
 while(DateTime.UtcNow<end && engine.Time<1200){System.Threading.Thread.Sleep(150);if(engine.State==7)throw new Exception("Native playback failed");}
 Check(engine.Time>=1000,"Native MPV media decoded and playback clock advanced",lines);
 Check(engine.VideoSize()!="0x0","Native video dimensions detected: "+engine.VideoSize(),lines);
 Check(engine.Seekable,"Media seek supported",lines);
 // After seeking to 4000, the check allows up to 100 of shortfall.
 engine.Seek(4000);System.Threading.Thread.Sleep(600);
 Check(engine.Time>=3900,"Native seek works",lines);
 }}
 lines.Add("PASS");File.WriteAllLines(path,lines);return 0;
 }catch(Exception ex){lines.Add("FAIL: "+ex.GetType().Name+": "+ex.Message);File.WriteAllLines(path,lines);return 1;}
 }
 private static string currentReport;
 /// <summary>
 /// A failed check throws its label, so the catch writes "FAIL: Exception: &lt;label&gt;".
 /// </summary>
 private static void Check(bool ok,string label,List<string> lines){if(!ok)throw new Exception(label);lines.Add("PASS "+label);File.WriteAllLines(currentReport,lines);}
 private static async System.Threading.Tasks.Task Integration(string panel,List<string> lines){
 using(var api=new Api(panel)){
 var cancel=System.Threading.CancellationToken.None;
 var servers=await api.Servers("02:11:22:33:44:55",cancel);
 Check(servers.Count==1 && servers[0].Name=="Global Test","Panel server list",lines);
 await api.Connect(servers[0],new Login{User="demo",Password="test&+/ş"},cancel);
 Check(true,"Provider account authentication",lines);
 string[] types={"live","vod","series"};
 foreach(var type in types){
 var loaded=await api.Load(type,cancel,null);
 Check(loaded.Items.Count>=2 && loaded.Categories.Count>=1,type+" catalog parsed",lines);
 // The password "test&+/ş" must appear UTF-8 percent-encoded: & as %26, + as %2B, / as %2F and ş
 // as %C5%9F.
 Check(api.Stream(loaded.Items[0],"ts").Contains("test%26%2B%2F%C5%9F"),type+" playback credentials escaped",lines);
 if(type=="series"){var s=await api.Series(loaded.Items[0],cancel);Check(s.Seasons.Count==2 && s.Seasons[1][0].Number==1,"Series seasons and episodes",lines);}
 if(type=="vod"){var m=await api.Detail(loaded.Items[0],cancel);Check(m.Plot=="Test açıklaması" && m.Extension=="mp4","Movie details",lines);}
 if(type=="live"){var e=await api.Epg(loaded.Items[0],cancel);Check(e.Contains("Test yayın"),"Program guide decoded",lines);}
 }} }
 }
}
