/*
 * Plays a stream through AsyncMpvEngine inside a hosted WinForms panel, surrounded by a heading
 * bar and a control bar with seek, volume, channel and track controls. A 500 ms DispatcherTimer
 * polls the engine for state, position, length, error and tracks, and it drives the status text
 * and the auto-hiding of the bars during fullscreen playback. Keys reach Handle either from the
 * panel's own KeyDown or from a PreviewKeyDown handler on the owner window, which is attached on
 * Loaded and removed in Dispose. Dispose saves the volume to the store and stops the engine before
 * the host is disposed. A separate static helper builds icon buttons that open a URL through the
 * shell.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using WinForms = System.Windows.Forms;

namespace GalteNo {
  public class PlayerView : UserControl, IDisposable {
    private AsyncMpvEngine engine;
    private string url;
    private readonly TextBlock titleText;
    private readonly Window owner;
    private readonly Store store;
    private readonly Action goBack;
    private readonly Action<bool> resize;
    private readonly WinForms.Panel screen;
    private readonly WinForms.Integration.WindowsFormsHost videoHost;
    private readonly System.Windows.Threading.DispatcherTimer timer;
    private readonly FrameworkElement heading, controlBar;
    private readonly KeyEventHandler keys;
    private readonly Slider seek, volume;
    private readonly TextBlock time, status;
    private readonly Button pause;
    private readonly ComboBox audio, subs;
    /// <summary>
    /// seeking stops Tick from moving the thumb while the user drags it. populating silences
    /// ChooseTrack while FillTracks rewrites the selection. full tracks the borderless mode.
    /// disposed makes teardown one-shot and blocks later Loaded and key handling.
    /// </summary>
    private bool seeking, populating, full, disposed;
    /// <summary>
    /// Timer ticks since the last Start; tracks refresh on every second tick, roughly once a
    /// second.
    /// </summary>
    private int ticks;
    /// <summary>
    /// UTC ticks of the last Start, used for the 25-second waiting message.
    /// </summary>
    private long opened;
    private DateTime lastActivity = DateTime.UtcNow;
    /// <summary>
    /// Screen-coordinate cursor position from the previous poll; any change counts as user
    /// activity.
    /// </summary>
    private System.Drawing.Point lastPointer = WinForms.Cursor.Position;
    private bool chromeHidden;
    private int lastState;
    /// <summary>
    /// The owner's style and resize mode before fullscreen, restored when leaving it.
    /// </summary>
    private WindowStyle savedStyle;
    private ResizeMode savedResize;

    /// <summary>
    /// The heading docks top and the control bar docks bottom, and the video host is added last so
    /// it fills the remaining space. When changeChannel is null no channel buttons are created;
    /// canChangeChannel only enables or disables them.
    /// </summary>
    public PlayerView(Window owner, string title, string stream, Store settings, Action goBack, Action<bool> resize, Action<int> changeChannel = null, bool canChangeChannel = true) {
      this.owner = owner; this.goBack = goBack; this.resize = resize;
      Background = new SolidColorBrush(Color.FromRgb(5, 13, 25)); Foreground = Brushes.White;
      url = stream; store = settings;
      var root = new DockPanel(); Content = root;
      var top = new DockPanel { Margin = new Thickness(14,8,14,8) }; heading = top;
      DockPanel.SetDock(top, Dock.Top); root.Children.Add(top);
      var back = Ui.Button("← Listeye dön", goBack); DockPanel.SetDock(back, Dock.Left); top.Children.Add(back);
      titleText = new TextBlock { Text = title, FontSize = 20, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(18,0,0,0), TextTrimming = TextTrimming.CharacterEllipsis };
      top.Children.Add(titleText);
      var bar = new StackPanel { Margin = new Thickness(14,8,14,12) }; controlBar = bar;
      DockPanel.SetDock(bar, Dock.Bottom); root.Children.Add(bar);
      PreviewMouseDown += (s,e) => Activity();
      status = new TextBlock { Text = "Yayın açılıyor…", Foreground = Ui.Cyan, Margin = new Thickness(0,0,0,6) }; bar.Children.Add(status);
      // Per-mille scale: with Length 600000 ms and Value 250, the release handler seeks to 150000.
      seek = new Slider { Minimum = 0, Maximum = 1000, IsMoveToPointEnabled = true };
      seek.PreviewMouseLeftButtonDown += (s,e) => seeking = true;
      // Seeking on release happens only when a length is known, so a stream reporting Length 0
      // never seeks from the slider.
      seek.PreviewMouseLeftButtonUp += (s,e) => { if (engine != null && engine.Length > 0) engine.Seek((long)(engine.Length * seek.Value / 1000)); seeking = false; };
      bar.Children.Add(seek);
      var row = new WrapPanel { VerticalAlignment = VerticalAlignment.Center }; bar.Children.Add(row);
      if (changeChannel != null) {
        Button previous = Ui.Button("← Önceki kanal", () => { Activity(); changeChannel(-1); }), next = Ui.Button("Sonraki kanal →", () => { Activity(); changeChannel(1); });
        previous.IsEnabled = next.IsEnabled = canChangeChannel; row.Children.Add(previous); row.Children.Add(next);
      }
      pause = Ui.Button("Duraklat", () => { if (engine != null) engine.Pause(); }); row.Children.Add(pause);
      // Times are milliseconds, so each button jumps 10 seconds.
      row.Children.Add(Ui.Button("−10 sn", () => { if (engine != null) engine.Seek(engine.Time - 10000); }));
      row.Children.Add(Ui.Button("+10 sn", () => { if (engine != null) engine.Seek(engine.Time + 10000); }));
      row.Children.Add(Ui.Button("Yeniden aç", () => Start()));
      row.Children.Add(Ui.Button("Tam ekran (F)", () => Fullscreen()));
      time = new TextBlock { Text = "00:00", Margin = new Thickness(12), VerticalAlignment = VerticalAlignment.Center }; row.Children.Add(time);
      // Starts at the stored volume; Dispose writes it back.
      volume = new Slider { Width = 95, Minimum = 0, Maximum = 100, Value = store.Value.Volume, Margin = new Thickness(8), ToolTip = "Ses" };
      volume.ValueChanged += (s,e) => { if (engine != null) engine.Volume((int)volume.Value); };
      row.Children.Add(new TextBlock { Text = "Ses", VerticalAlignment = VerticalAlignment.Center }); row.Children.Add(volume);
      audio = new ComboBox { Width = 180, Margin = new Thickness(5), ToolTip = "Ses dili" }; subs = new ComboBox { Width = 180, Margin = new Thickness(5), ToolTip = "Altyazı" };
      AutomationProperties.SetName(audio, "Ses dili"); AutomationProperties.SetName(subs, "Altyazı");
      row.Children.Add(new TextBlock { Text = "Ses dili", VerticalAlignment = VerticalAlignment.Center }); row.Children.Add(audio);
      row.Children.Add(new TextBlock { Text = "Altyazı", VerticalAlignment = VerticalAlignment.Center }); row.Children.Add(subs);
      // SelectionChanged also fires when FillTracks sets the selection itself; the populating flag
      // keeps that from calling SetTrack.
      audio.SelectionChanged += (s,e) => ChooseTrack(audio, false); subs.SelectionChanged += (s,e) => ChooseTrack(subs, true);

      videoHost = new WinForms.Integration.WindowsFormsHost();
      // The panel's window handle is what the engine receives, so the panel must outlive the
      // engine's stop.
      screen = new WinForms.Panel { BackColor = System.Drawing.Color.Black, Dock = WinForms.DockStyle.Fill, TabStop = true };
      videoHost.Child = screen; root.Children.Add(videoHost);
      screen.DoubleClick += (s,e) => Fullscreen();
      // Keys pressed while the panel has focus are handled here. SuppressKeyPress keeps them from
      // going further.
      screen.KeyDown += (s,e) => { Activity(); var key = e.KeyCode; if (key==WinForms.Keys.Space || key==WinForms.Keys.Escape || key==WinForms.Keys.F || key==WinForms.Keys.Left || key==WinForms.Keys.Right) { Handle(key); e.Handled=true; e.SuppressKeyPress=true; } };
      keys = (s,e) => {
        Activity();
        // Keys aimed at combo boxes, sliders or text boxes are left alone so arrows and Space keep
        // their normal meaning there.
        if (e.OriginalSource is ComboBox || e.OriginalSource is Slider || e.OriginalSource is TextBox) return;
        // The WPF key is converted to a WinForms key so both input paths share Handle.
        var key = (WinForms.Keys)KeyInterop.VirtualKeyFromKey(e.Key); if (key==WinForms.Keys.Space || key==WinForms.Keys.Escape || key==WinForms.Keys.F || key==WinForms.Keys.Left || key==WinForms.Keys.Right) { Handle(key); e.Handled=true; }
      };
      timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) }; timer.Tick += (s,e) => Tick();
      Loaded += (s,e) => {
        // Loaded can fire again after the control is re-shown; this guard prevents a second
        // engine. After Dispose the view never restarts.
        if (disposed || engine != null) return;
        owner.PreviewKeyDown += keys;
        try {
          engine = new AsyncMpvEngine(screen.Handle, false);
          Start(); timer.Start(); back.Focus();
        } catch (Exception) { status.Text = "Oynatıcı açılamadı. MPV klasörünün uygulamanın yanında olduğundan emin olun."; }
      };
      Unloaded += (s,e) => Dispose();
    }
    /// <summary>
    /// Reuses the existing engine. The slider is reset, and Start resets the waiting clock and tick
    /// count.
    /// </summary>
    public void SwitchStream(string title, string stream) {
      if (disposed) return;
      url = stream; titleText.Text = title; seeking = false; seek.Value = 0; Activity(); Start();
    }
    void Start() {
      if (engine == null) return;
      try { engine.Play(url); engine.Volume((int)volume.Value); status.Text = "Yayın açılıyor…"; opened = DateTime.UtcNow.Ticks; ticks = 0; }
      catch { status.Text = "Yayın açılamadı. Hesabınızı veya bağlantınızı kontrol edin."; }
    }
    /// <summary>
    /// State codes are used only as matched below. Only state 3 allows the bars to hide, and only
    /// states 3 and 4 refresh the track lists.
    /// </summary>
    void Tick() {
      if (engine == null) return;
      int state = engine.State; UpdateChrome(state);
      pause.Content = state == 4 ? "Devam et" : "Duraklat";
      seek.IsEnabled = engine.Seekable;
      // Example: Time 90000, Length 360000 gives 250. The user's drag is left alone while seeking
      // is set.
      if (!seeking && engine.Length > 0) seek.Value = engine.Time * 1000.0 / engine.Length;
      // With no length the clock shows elapsed time plus the " • CANLI" suffix.
      time.Text = Clock(engine.Time) + (engine.Length > 0 ? " / " + Clock(engine.Length) : " • CANLI");
      if (state==3) status.Text = "Oynatılıyor"; else if (state==4) status.Text = "Duraklatıldı"; else if (state==7) status.Text = "Yayın yüklenemedi. Yeniden açmayı deneyin veya yayın formatını değiştirin."; else if (state==6) status.Text = "Oynatma tamamlandı.";
      else if (new TimeSpan(DateTime.UtcNow.Ticks - opened).TotalSeconds > 25) status.Text = "Sunucudan yayın bekleniyor. Bağlantınızı kontrol edin.";
      // An engine error text overrides every status set above.
      if (!string.IsNullOrEmpty(engine.Error)) status.Text = engine.Error;
      if ((++ticks % 2) == 0 && (state == 3 || state == 4)) {
        FillTracks(audio, false);
        FillTracks(subs, true);
      }
    }
    /// <summary>
    /// Placeholder rows have Id -2 and are ignored. An Id of -1 is passed to SetTrack.
    /// </summary>
    void ChooseTrack(ComboBox box, bool subtitles) {
      if (populating || engine == null) return;
      var item = box.SelectedItem as Track;
      if (item == null || item.Id < -1) return;
      Activity();
      engine.SetTrack(subtitles, item.Id);
    }
    void FillTracks(ComboBox box, bool subtitles) {
      // Skipped while the list is open, so items don't change under the user.
      if (box.IsDropDownOpen) return;
      var source = engine.Tracks(subtitles);
      bool available = source.Any(x => x.Id >= 0);
      // With no real track (Id >= 0), a single disabled placeholder row replaces the list.
      if (!available) source = new List<Track> { new Track { Id = -2, Name = subtitles ? "Bu yayında altyazı yok" : "Ses bilgisi bekleniyor" } };
      populating = true;
      try {
        // The list is compared by Id and Name, and ItemsSource is replaced only when it differs,
        // so the open list and the selection aren't rebuilt every second.
        bool same = box.Items.Count == source.Count && box.Items.Cast<Track>().Zip(source, (a, b) => a.Id == b.Id && a.Name == b.Name).All(x => x);
        if (!same) box.ItemsSource = source;
        box.IsEnabled = available;
        int selected = available ? engine.CurrentTrack(subtitles) : -2;
        // When no item has the engine's current Id, the selection becomes null.
        box.SelectedItem = box.Items.Cast<Track>().FirstOrDefault(x => x.Id == selected);
      } finally { populating = false; }
    }
    /// <summary>
    /// Negative values are clamped to 0. Example: 65000 gives "01:05", and 3725000 gives "1:02:05".
    /// </summary>
    static string Clock(long ms) { var t = TimeSpan.FromMilliseconds(Math.Max(0, ms)); return t.TotalHours >= 1 ? (int)t.TotalHours + t.ToString(@"\:mm\:ss") : t.ToString(@"mm\:ss"); }
    /// <summary>
    /// Entering saves the owner's style, then goes Normal, borderless and non-resizable, then
    /// Maximized. Leaving restores the saved style and resize mode but ends Normal even if the
    /// window was maximized before. Either way the resize callback gets the new flag.
    /// </summary>
    void Fullscreen() {
      Activity();
      if (!full) {
        savedStyle = owner.WindowStyle; savedResize = owner.ResizeMode; full = true;
        owner.WindowState = WindowState.Normal;
        owner.WindowStyle = WindowStyle.None; owner.ResizeMode = ResizeMode.NoResize; owner.WindowState = WindowState.Maximized;
      } else {
        full = false; owner.WindowState = WindowState.Normal; owner.WindowStyle = savedStyle; owner.ResizeMode = savedResize; owner.WindowState = WindowState.Normal;
      }
      resize(full);
    }
    /// <summary>
    /// Records the time of the last interaction and shows the bars again if they were hidden.
    /// </summary>
    void Activity() {
      lastActivity = DateTime.UtcNow;
      if (chromeHidden) { chromeHidden = false; controlBar.Visibility = heading.Visibility = Visibility.Visible; }
    }
    /// <summary>
    /// Cursor movement counts as activity only while the owner is active, and so does any state
    /// change. Outside fullscreen, or in any state but 3, the bars are forced visible. They hide
    /// only when the owner is active, nothing is dragged or open, and at least 3 s have passed.
    /// With 500 ms ticks, that is the first tick at or after 3 s.
    /// </summary>
    void UpdateChrome(int state) {
      System.Drawing.Point p = WinForms.Cursor.Position;
      if (p != lastPointer) {
        lastPointer = p;
        if (owner.IsActive) Activity();
      }
      if (state != lastState) { lastState = state; Activity(); }
      if (!full || state != 3) { if (chromeHidden) Activity(); return; }
      if (!chromeHidden && owner.IsActive && !seeking && !audio.IsDropDownOpen && !subs.IsDropDownOpen &&
        (DateTime.UtcNow - lastActivity).TotalSeconds >= 3) {
        chromeHidden = true; heading.Visibility = controlBar.Visibility = Visibility.Collapsed;
      }
    }
    /// <summary>
    /// Leaving fullscreen first restores the owner window. Save failures are swallowed. The engine
    /// field is cleared before stopping, so handlers see null. The host, and with it the render
    /// panel, is disposed only after the stop completes, on the dispatcher, and not once shutdown
    /// has begun.
    /// </summary>
    public void Dispose() {
      if (disposed) return;
      disposed = true; timer.Stop(); owner.PreviewKeyDown -= keys;
      if (full) Fullscreen();
      store.Value.Volume = (int)volume.Value;
      try { store.Save(); } catch { }
      if (engine != null) {
        var old = engine; engine = null;
        old.StopAsync().ContinueWith((_) => {
          if (!Dispatcher.HasShutdownStarted) Dispatcher.BeginInvoke(new Action(() => videoHost.Dispose()));
        });
      } else videoHost.Dispose();
    }
    /// <summary>
    /// Escape first leaves fullscreen, else un-maximizes the window, else goes back. Escape and F
    /// work without an engine; the other keys need one.
    /// </summary>
    private void Handle(WinForms.Keys key) {
      if (disposed) return;
      if (key == WinForms.Keys.Escape) { if (full) Fullscreen(); else if (owner.WindowState == WindowState.Maximized) owner.WindowState = WindowState.Normal; else goBack(); return; }
      if (key == WinForms.Keys.F) { Fullscreen(); return; }
      if (engine != null) {
        if (key == WinForms.Keys.Space) engine.Pause();
        if (key == WinForms.Keys.Left) engine.Seek(engine.Time - 10000);
        if (key == WinForms.Keys.Right) engine.Seek(engine.Time + 10000);
      }
    }
  }

  /// <summary>
  /// Each button shows a 24-unit vector icon drawn at 25×25 beside gold text. The telegram flag
  /// selects the icon and the tooltip.
  /// </summary>
  public static class SocialButtons {
    public static Button Create(string label, string url, bool telegram = false) {
      DrawingGroup icon = new DrawingGroup();
      if (telegram) {
        icon.Children.Add(new GeometryDrawing(new SolidColorBrush(Color.FromRgb(42, 171, 238)), null, new EllipseGeometry(new Point(12, 12), 11, 11)));
        icon.Children.Add(new GeometryDrawing(Brushes.White, null, Geometry.Parse("M5,11 L19,5 L16,19 L11,15 L9,17 L9,13 L16,8 L10,12 Z")));
      } else {
        icon.Children.Add(new GeometryDrawing(new SolidColorBrush(Color.FromRgb(37, 211, 102)), null, Geometry.Parse("M12,1 A10.5,10.5 0 0 0 3,17 L1,23 L7,21 A10.5,10.5 0 1 0 12,1 Z")));
        icon.Children.Add(new GeometryDrawing(Brushes.White, null, Geometry.Parse("M7,5 C6,5 5,6 5,8 C5,12 10,17 14,18 C16,18 18,16 18,15 L15,13 C14.6,12.8 14.2,13 14,13.4 L13,14.4 C11,13.4 9,11.4 8,9.4 L9,8.4 C9.3,8.1 9.3,7.7 9,7.4 L8,5 Z")));
      }
      StackPanel content = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
      content.Children.Add(new Image { Source = new DrawingImage(icon), Width = 25, Height = 25, Margin = new Thickness(0, 0, 9, 0) });
      content.Children.Add(new TextBlock { Text = label, Foreground = Ui.Gold, VerticalAlignment = VerticalAlignment.Center, FontSize = 17 });
      Button button = new Button { Content = content, ToolTip = telegram ? "Telegram üzerinden bize yazın" : "WhatsApp üzerinden bize yazın" };
      AutomationProperties.SetName(button, label);
      // UseShellExecute lets the URL open in its default handler instead of being run as an
      // executable.
      button.Click += (s, e) => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
      return button;
    }
  }
}
