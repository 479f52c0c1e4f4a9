/*
 * Wraps the libmpv player library for one native player, usually drawn into a window handle. Poll
 * drains mpv's event queue into the loaded, state and error fields. Play, State and the other
 * public members read those fields or query mpv properties directly. Preload must succeed before
 * any mpv call, so the constructor calls it first. All options are set before mpv_initialize, and
 * Dispose ends the native player.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

namespace GalteNo
{
    /// <summary>
    /// Audio or subtitle track entry whose ToString gives the display name, so lists can bind to it
    /// directly.
    /// </summary>
    public class Track
    {
        public int Id;
        public string Name;
        public override string ToString() { return Name; }
    }

    public sealed class MpvEngine : IDisposable
    {
        /// <summary>
        /// Every DllImport below resolves this name, so the copy loaded by Preload is the one used.
        /// </summary>
        private const string Dll = "libmpv-2.dll";
        private IntPtr core;
        private bool loaded;
        /// <summary>
        /// Playback code read by State while no file is loaded: 1 after reset or start, 6 after a
        /// normal end, 7 after an end with an error.
        /// </summary>
        private int state = 1;
        private string error = "";
        private static readonly object libraryLock = new object();
        private static IntPtr library = IntPtr.Zero;

        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr LoadLibraryEx(string name, IntPtr file, uint flags);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr mpv_create();
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern int mpv_initialize(IntPtr p);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern int mpv_set_option_string(IntPtr p, string name, string value);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern int mpv_set_property_string(IntPtr p, string name, string value);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr mpv_get_property_string(IntPtr p, string name);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern int mpv_get_property(IntPtr p, string name, int format, out double value);
        [DllImport(Dll, EntryPoint = "mpv_get_property", CallingConvention = CallingConvention.Cdecl)] private static extern int GetFlag(IntPtr p, string name, int format, out int value);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern int mpv_command_async(IntPtr p, ulong tag, IntPtr[] args);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr mpv_wait_event(IntPtr p, double timeout);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern void mpv_free(IntPtr p);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern void mpv_terminate_destroy(IntPtr p);

        /// <summary>
        /// Loads the library from the MPV folder beside the executable, once per process under the
        /// lock, so later DllImport calls find the module already loaded. The flags are
        /// LoadLibraryEx's search-DLL-load-dir and default-dirs options, so the library's own
        /// dependencies are found in its folder too.
        /// </summary>
        public static void Preload()
        {
            lock (libraryLock)
            {
                if (library != IntPtr.Zero) return;
                string path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MPV", Dll);
                library = LoadLibraryEx(path, IntPtr.Zero, 0x0000100U | 0x00001000U);
                if (library == IntPtr.Zero) throw new System.IO.IOException("MPV oynatıcı dosyası yüklenemedi.");
            }
        }

        /// <summary>
        /// In test mode, null video and audio outputs let the engine run without a window. If any
        /// option or initialization fails, the half-built core is destroyed before the exception is
        /// rethrown.
        /// </summary>
        public MpvEngine(IntPtr hwnd, bool test=false)
        {
            Preload();
            core = mpv_create();
            if (core == IntPtr.Zero) throw new InvalidOperationException("Oynatıcı oluşturulamadı.");
            try
            {
                Option("config","no"); Option("load-scripts","no"); Option("ytdl","no"); Option("terminal","no");
                Option("msg-level","all=no"); Option("input-default-bindings","no"); Option("input-vo-keyboard","no"); Option("input-cursor","no");
                Option("osc","no"); Option("osd-level","0"); Option("idle","yes");
                Option("cache","auto"); Option("cache-pause-initial","no"); Option("cache-pause-wait","1"); Option("cache-secs","10");
                Option("demuxer-max-bytes","32MiB"); Option("network-timeout","12"); Option("tls-verify","yes"); Option("user-agent","GalteNo-Windows/1.1");
                if (test)
                { Option("vo","null"); Option("ao","null"); Option("hwdec","no"); }
                else
                {
                    Option("vo","gpu"); Option("gpu-api","d3d11");
                    Option("d3d11-warp","auto"); Option("hwdec","auto");
                    // The window handle is passed as the decimal text of its low 32 bits.
                    if (hwnd != IntPtr.Zero) Option("wid", ((uint)hwnd.ToInt64()).ToString(CultureInfo.InvariantCulture));
                }
                if (mpv_initialize(core) < 0) throw new InvalidOperationException("MPV başlatılamadı.");
            }
            catch { Dispose(); throw; }
        }

        /// <summary>
        /// Any option mpv rejects aborts construction, and the message names the key.
        /// </summary>
        private void Option(string key,string value)
        {
            if (mpv_set_option_string(core,key,value)<0) throw new InvalidOperationException("Oynatıcı ayarı uygulanamadı: "+key);
        }

        /// <summary>
        /// Passes arguments as UTF-8, null-terminated strings. The extra last slot stays
        /// IntPtr.Zero, which ends mpv's argument array. The finally block frees every allocated
        /// string, even when encoding or the call throws.
        /// </summary>
        private void Command(params string[] args)
        {
            IntPtr[] a=new IntPtr[args.Length+1];
            try
            {
                for(int i=0;i<args.Length;i++)
                {
                    byte[] bytes=Encoding.UTF8.GetBytes(args[i]+"\0");
                    a[i]=Marshal.AllocHGlobal(bytes.Length);
                    Marshal.Copy(bytes,0,a[i],bytes.Length);
                }
                if(mpv_command_async(core,0,a)<0)throw new InvalidOperationException("Oynatıcı komutu tamamlanamadı.");
            }
            finally{foreach(IntPtr p in a) if(p!=IntPtr.Zero)Marshal.FreeHGlobal(p);}
        }

        /// <summary>
        /// Copies at most 65536 bytes, scanning for the terminator, so longer text is cut at that
        /// length; a null pointer gives "".
        /// </summary>
        private static string Utf8(IntPtr p)
        {
            if(p==IntPtr.Zero)return "";
            int n=0; while(n<65536 && Marshal.ReadByte(p,n)!=0)n++;
            byte[] b=new byte[n]; Marshal.Copy(p,b,0,n); return Encoding.UTF8.GetString(b);
        }
        /// <summary>
        /// Frees the mpv-owned string after copying it.
        /// </summary>
        private string Text(string key){IntPtr p=mpv_get_property_string(core,key);try{return Utf8(p);}finally{if(p!=IntPtr.Zero)mpv_free(p);}}
        /// <summary>
        /// Format 5 is mpv's double format. A failed read, NaN or infinity all give 0, so callers
        /// never see an invalid number.
        /// </summary>
        private double Number(string key){double v;return mpv_get_property(core,key,5,out v)<0||double.IsNaN(v)||double.IsInfinity(v)?0:v;}
        /// <summary>
        /// Format 3 is mpv's flag format; a failed read counts as false.
        /// </summary>
        private bool Flag(string key){int v;return GetFlag(core,key,3,out v)>=0&&v!=0;}

        /// <summary>
        /// Reads up to 128 events per call with zero timeout, so it never blocks; event id 0 means
        /// the queue is empty. Start-file resets, file-loaded sets state 3, and end-file sets 7
        /// with a message when the reason is 4 (error), otherwise 6. A failed command reply only
        /// sets the message.
        /// </summary>
        public void Poll()
        {
            for(int i=0;i<128;i++)
            {
                Event ev=(Event)Marshal.PtrToStructure(mpv_wait_event(core,0),typeof(Event));
                if(ev.Id==0)break;
                if(ev.Id==6){loaded=false;state=1;error="";continue;}
                if(ev.Id==8){loaded=true;state=3;error="";continue;}
                if(ev.Id==7)
                {
                    loaded=false; EndFile e=(EndFile)Marshal.PtrToStructure(ev.Data,typeof(EndFile)); state=e.Reason==4?7:6;
                    if(state==7)error="Yayın açılamadı. Sunucuyu veya yayın formatını kontrol edin.";
                }
                else if(ev.Id==5 && ev.Error<0)error="Oynatıcı işlemi tamamlanamadı.";
            }
        }
        public void Play(string url)
        {
            // Draining events first keeps stale events from an earlier file from overriding the
            // reset fields. Playback is then unpaused.
            Poll(); state=1; loaded=false; error=""; Command("loadfile",url,"replace"); mpv_set_property_string(core,"pause","no");
        }
        /// <summary>
        /// Once loaded, pause gives 4, waiting for cache gives 2, otherwise 3.
        /// </summary>
        public int State{get{Poll(); if(!loaded)return state; return Flag("pause")?4:Flag("paused-for-cache")?2:3;}}
        public string Error{get{return error;}}
        /// <summary>
        /// Seconds become milliseconds, e.g. 12.3456 s gives 12345; 0 when unknown.
        /// </summary>
        public long Time{get{return (long)(Number("time-pos")*1000);}}
        public long Length{get{return (long)(Number("duration")*1000);}}
        public bool Seekable{get{return Flag("seekable");}}
        public void Pause(){Command("cycle","pause");}
        /// <summary>
        /// Ignored when not seekable. Negative values clamp to 0, and 1500 ms is sent as "1.5" with
        /// a dot in any culture.
        /// </summary>
        public void Seek(long ms){if(Seekable)Command("seek",(Math.Max(0,ms)/1000.0).ToString(CultureInfo.InvariantCulture),"absolute+exact");}
        public void Volume(int volume){mpv_set_property_string(core,"volume",Math.Max(0,Math.Min(100,volume)).ToString(CultureInfo.InvariantCulture));}
        /// <summary>
        /// A negative id sends "no", turning the track type off; returns whether mpv accepted it.
        /// </summary>
        public bool SetTrack(bool subtitles,int id){return mpv_set_property_string(core,subtitles?"sid":"aid",id<0?"no":id.ToString(CultureInfo.InvariantCulture))>=0;}
        public int CurrentTrack(bool subtitles)
        {
            int id;
            // Gives -1 when the property is not an integer, such as "no" when disabled.
            return int.TryParse(Text(subtitles?"sid":"aid"), out id) ? id : -1;
        }
        public List<Track> Tracks(bool subtitles)
        {
            List<Track> list=new List<Track>();
            int n=(int)Number("track-list/count");
            // Inspects at most 100 tracks and keeps only those of the requested type.
            for(int i=0;i<Math.Min(n,100);i++)
            {
                string p="track-list/"+i+"/"; if(Text(p+"type")!=(subtitles?"sub":"audio"))continue;
                int id=(int)Number(p+"id"); string title=Text(p+"title"); string lang=Text(p+"lang");
                // Without a title, the name is the default label plus the id, e.g. "Ses 2"; a
                // language is appended after a bullet.
                list.Add(new Track{Id=id,Name=(string.IsNullOrEmpty(title)?((subtitles?"Altyazı ":"Ses ")+id):title)+(string.IsNullOrEmpty(lang)?"":" • "+lang)});
            }
            // The off entry with Id -1 matches SetTrack's disable value and is added only when
            // real tracks exist.
            if(list.Count>0)list.Insert(0,new Track{Id=-1,Name="Kapalı"});return list;
        }
        /// <summary>
        /// Gives "0x0" when no video parameters are available.
        /// </summary>
        public string VideoSize(){return (int)Number("video-params/w")+"x"+(int)Number("video-params/h");}
        /// <summary>
        /// Clearing core before destroying makes a repeated Dispose do nothing.
        /// </summary>
        public void Dispose(){IntPtr p=core;core=IntPtr.Zero;if(p!=IntPtr.Zero)mpv_terminate_destroy(p);}

        /// <summary>
        /// Sequential layout matching the start of mpv's event struct: event id, error code, reply
        /// tag, data pointer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] private struct Event{public int Id;public int Error;public ulong Tag;public IntPtr Data;}
        [StructLayout(LayoutKind.Sequential)] private struct EndFile{public int Reason;public int Error;}
    }
}
