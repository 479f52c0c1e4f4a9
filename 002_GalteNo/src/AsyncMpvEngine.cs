/*
 * Runs an MpvEngine on its own background thread so that other threads can control it without
 * touching it directly. Public methods queue delegates through Send. The worker thread creates the
 * engine, runs the queued commands in order, and at intervals of at least 250 ms publishes a new
 * Snapshot through a volatile field. The public getters read only from that Snapshot. StopAsync
 * raises the closing flag, and the worker then disposes the engine and completes the task that
 * StopAsync returned.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace GalteNo
{
    public sealed class AsyncMpvEngine
    {
        private readonly BlockingCollection<Action<MpvEngine>> commands = new BlockingCollection<Action<MpvEngine>>();
        private readonly TaskCompletionSource<bool> stopped = new TaskCompletionSource<bool>();
        private sealed class Snapshot
        {
            public long Time, Length;
            public bool Seekable;
            /// <summary>
            /// A fresh Snapshot reports State 1 and track ids of -1 until the worker publishes
            /// values it has sampled. Play swaps in one of these defaults right away.
            /// </summary>
            public int State = 1, Audio = -1, Subtitle = -1;
            public string Error = "";
            public List<Track> AudioTracks = new List<Track>(), SubtitleTracks = new List<Track>();
        }
        /// <summary>
        /// Holds 0 while running. StopAsync sets it to 1, and so does the worker on exit, whether
        /// it exits normally or through an exception.
        /// </summary>
        private int closing;
        private readonly IntPtr hwnd;
        private readonly bool headless;
        private Stopwatch opening;
        /// <summary>
        /// Each Play increments this counter. A queued Play runs only if no later Play was issued,
        /// so when several calls arrive in quick succession only the last URL is opened.
        /// </summary>
        private int playGeneration;
        private static readonly object logLock = new object();
        private volatile Snapshot snapshot = new Snapshot();
        public AsyncMpvEngine(IntPtr hwnd, bool test = false)
        {
            this.hwnd = hwnd;
            headless = test;
            var thread = new Thread(Run) { IsBackground = true, Name = "GalteNo playback" };
            thread.SetApartmentState(ApartmentState.MTA);
            thread.Start();
        }
        private void Send(Action<MpvEngine> command)
        {
            // Commands sent after closing is set are dropped without notice.
            if (Volatile.Read(ref closing) == 0) commands.Add(command);
        }
        private void Run()
        {
            MpvEngine engine = null;
            string error = "";
            DateTime sampled = DateTime.MinValue;
            int sampleCount = 0;
            List<Track> audio = new List<Track>(), subs = new List<Track>();
            try
            {
                try
                {
                    var started = Stopwatch.StartNew();
                    engine = new MpvEngine(hwnd, headless);
                    Log("MPV ready in " + started.ElapsedMilliseconds + " ms");
                    while (Volatile.Read(ref closing) == 0)
                    {
                        Action<MpvEngine> command;
                        // The 100 ms timeout keeps the loop sampling and checking closing even
                        // when the queue is empty. The second check stops a command from running
                        // after StopAsync.
                        if (commands.TryTake(out command, 100) && Volatile.Read(ref closing) == 0)
                        {
                            // A failed command leaves a message for the user in error. The next
                            // snapshot shows that message unless engine.Error is non-empty, and
                            // the next successful command clears it.
                            try { command(engine); error = ""; }
                            catch (Exception ex) { error = "Oynatıcı işlemi tamamlanamadı. Yeniden açmayı deneyin."; Log("Command failed: " + ex.GetType().Name); }
                        }
                        if (Volatile.Read(ref closing) != 0) break;
                        if ((DateTime.UtcNow - sampled).TotalMilliseconds >= 250)
                        {
                            sampled = DateTime.UtcNow; int state = engine.State;
                            // While a Play is opening, the track lists are emptied so tracks from
                            // the previous media do not appear.
                            if (opening != null) { audio = new List<Track>(); subs = new List<Track>(); }
                            if (state == 3 && opening != null) { Log("Playback started in " + opening.ElapsedMilliseconds + " ms"); opening = null; }
                            // sampleCount increases only in state 3 or 4. Tracks are therefore
                            // read on the 4th, 8th and later such samples, which is about once a
                            // second at 250 ms spacing.
                            if ((state == 3 || state == 4) && ++sampleCount % 4 == 0)
                            {
                                audio = engine.Tracks(false);
                                subs = engine.Tracks(true);
                            }
                            snapshot = new Snapshot
                            {
                                State = state, Time = engine.Time, Length = engine.Length, Seekable = engine.Seekable,
                                Audio = engine.CurrentTrack(false), Subtitle = engine.CurrentTrack(true),
                                AudioTracks = audio, SubtitleTracks = subs,
                                Error = string.IsNullOrEmpty(engine.Error) ? error : engine.Error
                            };
                        }
                    }
                }
                catch (Exception ex) { snapshot = new Snapshot { State = 7, Error = "Oynatıcı başlatılamadı. MPV klasörünü kontrol edin." }; Log("Worker failed: " + ex.GetType().Name); }
            }
            finally
            {
                // closing is set and the task is completed even if Dispose throws, so StopAsync's
                // task still finishes and Send stops queuing.
                try { if (engine != null) { Log("Stopping player"); engine.Dispose(); Log("Player stopped"); } }
                catch (Exception ex) { Log("Player cleanup failed: " + ex.GetType().Name); }
                finally { Interlocked.Exchange(ref closing, 1); stopped.TrySetResult(true); }
            }
        }
        /// <summary>
        /// This call only raises the flag. The worker notices it within about 100 ms and then
        /// finishes the shutdown.
        /// </summary>
        public Task StopAsync() { Interlocked.Exchange(ref closing, 1); return stopped.Task; }
        public int State { get { return snapshot.State; } }
        public long Time { get { return snapshot.Time; } }
        public long Length { get { return snapshot.Length; } }
        public bool Seekable { get { return snapshot.Seekable; } }
        public string Error { get { return snapshot.Error; } }
        public void Play(string url) { int generation = Interlocked.Increment(ref playGeneration); snapshot = new Snapshot(); Send(delegate(MpvEngine e) { if (generation == Volatile.Read(ref playGeneration)) { opening = Stopwatch.StartNew(); e.Play(url); } }); }
        public void Pause() { Send(delegate(MpvEngine e) { e.Pause(); }); }
        public void Seek(long time) { Send(delegate(MpvEngine e) { e.Seek(time); }); }
        public void Volume(int volume) { Send(delegate(MpvEngine e) { e.Volume(volume); }); }
        /// <summary>
        /// A rejected track selection throws so that the worker's catch turns it into the
        /// user-facing error.
        /// </summary>
        public void SetTrack(bool subtitles, int id) { Send(delegate(MpvEngine e) { if (!e.SetTrack(subtitles, id)) throw new InvalidOperationException("Track selection failed"); }); }
        public int CurrentTrack(bool subtitles) { return subtitles ? snapshot.Subtitle : snapshot.Audio; }
        /// <summary>
        /// Returns a copy, so callers cannot change the list held by the snapshot.
        /// </summary>
        public List<Track> Tracks(bool subtitles) { return new List<Track>(subtitles ? snapshot.SubtitleTracks : snapshot.AudioTracks); }
        private static void Log(string message)
        {
            try
            {
                lock (logLock)
                {
                    string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data");
                    Directory.CreateDirectory(folder); string file = Path.Combine(folder, "player.log");
                    // Once the log grows beyond 256 KiB it is deleted, and this message starts a
                    // new file.
                    if (File.Exists(file) && new FileInfo(file).Length > 256 * 1024) File.Delete(file);
                    File.AppendAllText(file, DateTime.UtcNow.ToString("o") + " " + message + Environment.NewLine);
                }
            }
            catch { }
        }
    }
}
