/*
 * Runs one WPF window as a series of pages swapped into the "Page" grid: intro video, server
 * login, home menu, catalog browsing, detail dialogs, settings and device pairing. Every page
 * change goes through Navigate, which stops playback, closes owned dialogs, cancels the previous
 * page's token and bumps a generation counter. Async work captures that stamp and checks Current
 * before touching controls, so results from an abandoned page are dropped. Browse fills shown from
 * the per-kind catalog cache, Filter narrows it into filtered, and RenderCards shows filtered a
 * page at a time. Playback lays a PlayerView over the "Shell" grid and hides the page until
 * StopPlayer restores it.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;

namespace GalteNo
{
    public class MainController
    {
        /// <summary>
        /// Number of cards RenderCards puts on one page; 100 filtered items give (100 + 47) / 48 =
        /// 3 pages.
        /// </summary>
        const int PageSize = 48;
        readonly Window window;
        readonly System.Windows.Controls.Grid page;
        readonly System.Windows.Controls.TextBlock status;
        readonly Store store;
        readonly string panelUrl;
        readonly System.Windows.Threading.DispatcherTimer clock;
        /// <summary>
        /// Current session client; a successful connect swaps in the new session and disposes the
        /// old one, and Logout replaces it with a fresh unconnected instance.
        /// </summary>
        Api api;
        /// <summary>
        /// True only between a successful connect and Logout; Browse and Refresh send the user to
        /// the login page while it is false.
        /// </summary>
        bool connected;
        Server selected;
        /// <summary>
        /// Text returned by Connect, shown in the footer next to the server name.
        /// </summary>
        string expiry = "";
        /// <summary>
        /// Incremented by each Navigate; async work compares its captured stamp against it through
        /// Current.
        /// </summary>
        int generation;
        /// <summary>
        /// Set once the window has closed; from then on Current is false for every stamp.
        /// </summary>
        bool closed;
        /// <summary>
        /// Non-null exactly while a player overlay is in the shell; Back and the Escape/F11 handler
        /// check it first.
        /// </summary>
        PlayerView activePlayer;
        /// <summary>
        /// Element that had keyboard focus when playback started; StopPlayer returns focus to it.
        /// </summary>
        System.Windows.IInputElement beforePlayer;
        /// <summary>
        /// Catalogs keyed by the kind passed to GetCatalog; cleared on connect, Logout and Refresh
        /// so a new session never reuses old lists.
        /// </summary>
        System.Collections.Generic.Dictionary<string, Catalog> cache = new System.Collections.Generic.Dictionary<string, Catalog>();
        /// <summary>
        /// Token source for the current page; Navigate cancels and replaces it, so each page must
        /// read its Token after calling Navigate.
        /// </summary>
        System.Threading.CancellationTokenSource navigation = new System.Threading.CancellationTokenSource();
        /// <summary>
        /// Live channels the player can step through, taken from the filtered list when a live item
        /// is played.
        /// </summary>
        System.Collections.Generic.List<Media> channelQueue = new System.Collections.Generic.List<Media>();
        /// <summary>
        /// Position of the playing channel in channelQueue, or -1 when nothing live is playing.
        /// </summary>
        int channelIndex = -1;
        /// <summary>
        /// Controls of the most recent browse page; they stay null until the first Browse, and
        /// Filter and RenderCards return early while they are.
        /// </summary>
        System.Windows.Controls.WrapPanel cards;
        System.Windows.Controls.ListBox categories;
        System.Windows.Controls.TextBox search;
        System.Windows.Controls.TextBlock count;
        System.Windows.Controls.Button previous;
        System.Windows.Controls.Button next;
        /// <summary>
        /// Every item loaded for the current browse page, before category and search filtering.
        /// </summary>
        System.Collections.Generic.List<Media> shown = new System.Collections.Generic.List<Media>();
        /// <summary>
        /// Subset of shown that passes the current category and search term; RenderCards pages
        /// through it and Play builds the channel queue from it.
        /// </summary>
        System.Collections.Generic.List<Media> filtered = new System.Collections.Generic.List<Media>();
        /// <summary>
        /// Zero-based page index; the paging buttons move it and RenderCards clamps it to the valid
        /// range.
        /// </summary>
        int currentPage;
        string kind = "live";
        /// <summary>
        /// Created on the first successful connect and reused on later ones.
        /// </summary>
        System.Media.SoundPlayer connectionSound;
        System.Windows.Threading.DispatcherTimer weatherTimer;
        /// <summary>
        /// Cancelled when the window closes so a pending weather read stops.
        /// </summary>
        readonly System.Threading.CancellationTokenSource weatherCancel = new System.Threading.CancellationTokenSource();
        /// <summary>
        /// Guards against starting a second weather read while one is still running.
        /// </summary>
        bool weatherBusy;

        /// <summary>
        /// Wires every static part of the window: backgrounds, logo, sidebar buttons, clock,
        /// weather, window-state rules, and the Loaded sequence of intro then login. A non-null
        /// panel means a test panel was given on the command line.
        /// </summary>
        public MainController(Window w, string panel)
        {
            window = w;
            // Without a test panel, the built-in panel address is used.
            panelUrl = panel ?? "https://panel.example/api/Getappuser.php";
            api = new Api(panelUrl);
            page = (System.Windows.Controls.Grid)w.FindName("Page");
            status = (System.Windows.Controls.TextBlock)w.FindName("Status");
            // A test panel run keeps its store beside the executable, in a folder per user name,
            // instead of under local application data.
            string dataDirectory = panel == null
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalteNo", "Data")
                : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TestData", Environment.UserName);
            store = new Store(dataDirectory);
            var background = new System.Windows.Media.ImageBrush(Ui.Bitmap(Ui.Asset("background1.png")))
                { Stretch = System.Windows.Media.Stretch.UniformToFill };
            ((System.Windows.Controls.Grid)w.FindName("Shell")).Background = background;
            ((System.Windows.Controls.Image)w.FindName("Logo")).Source = Ui.Bitmap(Ui.Asset("home_logo.png"), 0);
            ((System.Windows.Controls.Border)w.FindName("SidebarEmblem")).Background = new System.Windows.Media.ImageBrush(Ui.Bitmap(Ui.Asset("home_logo.png"), 0))
            {
                // The viewbox uses fractions of the image bounds, so only a cropped region of the
                // logo fills the emblem.
                ViewboxUnits = System.Windows.Media.BrushMappingMode.RelativeToBoundingBox,
                Viewbox = new Rect(0.29, 0.035, 0.46, 0.575),
                Stretch = System.Windows.Media.Stretch.Uniform
            };
            // A missing or unreadable icon file is ignored and the default icon stays.
            try { window.Icon = System.Windows.Media.Imaging.BitmapFrame.Create(new Uri(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GalteNo.ico"))); } catch { }
            ((System.Windows.Controls.Button)w.FindName("HomeButton")).Click += (s, e) => ShowHome();
            ((System.Windows.Controls.Button)w.FindName("ServerButton")).Click += async (s, e) => await ShowLogin(true);
            ((System.Windows.Controls.Button)w.FindName("RefreshButton")).Click += async (s, e) => await Refresh();
            ((System.Windows.Controls.Button)w.FindName("SettingsButton")).Click += (s, e) => Settings();
            ((System.Windows.Controls.Button)w.FindName("LogoutButton")).Click += async (s, e) => await Logout();
            ((System.Windows.Controls.Button)w.FindName("BackButton")).Click += (s, e) => Back();
            ((System.Windows.Controls.Button)w.FindName("QrButton")).Click += async (s, e) => await ShowPairing();
            ((System.Windows.Controls.Button)w.FindName("ExitButton")).Click += (s, e) => window.Close();
            // The clock ticks every second with Turkish month names; the line after the Start call
            // fills the label at once so it is not blank for the first second.
            clock = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            clock.Tick += (s, e) => ((System.Windows.Controls.TextBlock)w.FindName("Clock")).Text = DateTime.Now.ToString("dd MMMM yyyy  •  HH:mm", System.Globalization.CultureInfo.GetCultureInfo("tr-TR"));
            clock.Start();
            ((System.Windows.Controls.TextBlock)w.FindName("Clock")).Text = DateTime.Now.ToString("dd MMMM yyyy  •  HH:mm", System.Globalization.CultureInfo.GetCultureInfo("tr-TR"));
            StartWeather();
            // Maximizing removes the title bar and border, which gives a borderless full-screen
            // window; restoring brings the frame back.
            w.StateChanged += (s, e) => w.WindowStyle = w.WindowState == WindowState.Maximized ? WindowStyle.None : WindowStyle.SingleBorderWindow;
            // On first show, the playback engine preloads on a pool thread with errors swallowed,
            // then the intro runs, and the login page follows only if the window was not closed
            // during the intro.
            w.Loaded += async (s, e) =>
            {
                System.Threading.Tasks.Task.Run(() => { try { MpvEngine.Preload(); } catch { } });
                await FirstIntro();
                if (!closed)
                    await ShowLogin(false);
            };
            // Closing runs before Closed, so the player is torn down while the window still
            // exists.
            w.Closing += (s, e) => StopPlayer();
            // Marks the controller closed, cancels the page token, stops the clock and disposes
            // the session.
            w.Closed += (s, e) =>
            {
                closed = true;
                navigation.Cancel();
                clock.Stop();
                api.Dispose();
            };
            // Preview handler on the window: Escape only leaves the maximized state, and F11
            // toggles it. While a player is shown, neither key is handled here.
            w.PreviewKeyDown += (s, e) =>
            {
                if (e.Key == System.Windows.Input.Key.Escape && activePlayer == null)
                {
                    if (w.WindowState == WindowState.Maximized)
                    {
                        w.WindowState = WindowState.Normal;
                        e.Handled = true;
                    }
                }
                else if (e.Key == System.Windows.Input.Key.F11 && activePlayer == null)
                {
                    w.WindowState = w.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
                    e.Handled = true;
                }
            };
        }

        void SetStatus(string text) { status.Text = text; }
        /// <summary>
        /// Tears down the current page in order: player, owned dialogs, page token, page content.
        /// It returns the new generation, so a page built after a call that returned 5 ignores any
        /// late result stamped 4.
        /// </summary>
        int Navigate()
        {
            // ToArray snapshots the owned windows, because closing each one removes it from the
            // collection being enumerated.
            StopPlayer(); foreach (Window child in window.OwnedWindows.Cast<Window>().ToArray()) child.Close();
            navigation.Cancel(); navigation.Dispose(); navigation = new System.Threading.CancellationTokenSource();
            page.Children.Clear();
            return ++generation;
        }
        /// <summary>
        /// True only while the window is open and no newer Navigate has happened since the stamp
        /// was taken.
        /// </summary>
        bool Current(int stamp) { return !closed && stamp == generation; }
        /// <summary>
        /// Refreshes the sidebar footer: Logout is enabled only when connected, and the status
        /// shows server and expiry when connected or the device identifier when not.
        /// </summary>
        void Footer()
        {
            ((System.Windows.Controls.Button)window.FindName("BackButton")).IsEnabled = true;
            ((System.Windows.Controls.Button)window.FindName("LogoutButton")).IsEnabled = connected;
            SetStatus(connected ? selected.Name + "  •  Hesap bitişi: " + expiry : "GALTENO • Windows  |  Cihaz: " + store.Value.Mac);
        }
        /// <summary>
        /// Back steps down one layer: a playing stream first, then the most recently opened visible
        /// dialog, and only then the home page.
        /// </summary>
        void Back()
        {
            if (activePlayer != null) { StopPlayer(); return; }
            Window child = window.OwnedWindows.Cast<Window>().LastOrDefault(x => x.IsVisible);
            if (child != null) child.Close(); else ShowHome();
        }

        /// <summary>
        /// Asks the panel for the server list of this device with a short-lived client, separate
        /// from the session client. The result is persisted before it is returned, so the login
        /// page can show it offline later.
        /// </summary>
        async System.Threading.Tasks.Task<System.Collections.Generic.List<Server>> FetchServers(System.Threading.CancellationToken ct)
        {
            using (var panelApi = new Api(panelUrl))
            {
                var result = await panelApi.Servers(store.Value.Mac, ct);
                store.Value.Servers = result; store.Save();
                return result;
            }
        }

        /// <summary>
        /// Builds the login page, shows the stored server list at once, then refreshes it from the
        /// panel. With force false and saved credentials for the selected server, it connects
        /// without waiting for input; force true always waits for the user.
        /// </summary>
        async System.Threading.Tasks.Task ShowLogin(bool force)
        {
            int stamp = Navigate();
            var token = navigation.Token;
            var panel = new System.Windows.Controls.StackPanel();
            panel.Children.Add(Ui.Text("GALTENO'ye hoş geldiniz", 29, Ui.Gold));
            panel.Children.Add(Ui.Text("Sunucunuzu seçin ve yayın hesabınızla giriş yapın.", 16, Ui.Cyan));
            var servers = new System.Windows.Controls.ComboBox { MinWidth = 420, DisplayMemberPath = "Name" };
            panel.Children.Add(Ui.Text("Sunucu", 14, null));
            panel.Children.Add(servers);
            var user = new System.Windows.Controls.TextBox();
            var password = new System.Windows.Controls.PasswordBox();
            panel.Children.Add(Ui.Text("Yayın kullanıcı adı", 14, null));
            panel.Children.Add(user);
            panel.Children.Add(Ui.Text("Yayın şifresi", 14, null));
            panel.Children.Add(password);
            var remember = new System.Windows.Controls.CheckBox { Content = "Bu bilgisayarda hatırla", Foreground = System.Windows.Media.Brushes.White, Margin = new System.Windows.Thickness(0, 3, 0, 12) };
            panel.Children.Add(remember);
            var error = Ui.Text("Sunucular yükleniyor…", 14, Ui.Cyan);
            panel.Children.Add(error);
            var submit = new System.Windows.Controls.Button { Content = "BAĞLAN", FontSize = 18, HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch, IsEnabled = false };
            panel.Children.Add(submit);
            var reload = new System.Windows.Controls.Button { Content = "Sunucu listesini yenile", HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch };
            panel.Children.Add(reload);
            panel.Children.Add(Ui.Text("+380 00 000 0000", 16, Ui.Gold));
            panel.Children.Add(Ui.Text("Cihaz kimliği: " + store.Value.Mac, 12, new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(157, 185, 204))));
            var card = Ui.Card(panel);
            card.MaxWidth = 590; card.HorizontalAlignment = System.Windows.HorizontalAlignment.Center; card.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            page.Children.Add(new System.Windows.Controls.ScrollViewer { VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto, Content = card });
            Footer();

            // Fills the credential fields for the selected server. Credentials carried by the
            // server entry win over logins remembered in the store, and the fields are cleared
            // first so switching servers never keeps the previous server's values.
            Action fill = () =>
            {
                var server = servers.SelectedItem as Server;
                user.Text = "";
                password.Password = "";
                remember.IsChecked = false;
                if (server != null && !string.IsNullOrEmpty(server.User) && !string.IsNullOrEmpty(server.Password))
                {
                    user.Text = server.User;
                    password.Password = server.Password;
                    remember.IsChecked = true;
                    return;
                }
                Login saved;
                if (server != null && store.Value.Logins.TryGetValue(server.Key, out saved))
                {
                    user.Text = saved.User;
                    password.Password = saved.Password;
                    remember.IsChecked = true;
                }
            };
            servers.SelectionChanged += (s, e) => fill();
            reload.Click += async (s, e) => await ShowLogin(true);
            // Connects with a fresh Api instance. The session is adopted only if the login page is
            // still current; otherwise it is disposed, so a late success cannot replace the live
            // session.
            Func<System.Threading.Tasks.Task> connect = async () =>
            {
                var server = servers.SelectedItem as Server;
                if (server == null) return;
                if (string.IsNullOrWhiteSpace(user.Text) || string.IsNullOrEmpty(password.Password))
                {
                    error.Text = "Kullanıcı adı ve şifreyi doldurun.";
                    return;
                }
                submit.IsEnabled = false;
                error.Text = "Bağlanıyor…";
                var session = new Api(panelUrl);
                try
                {
                    var login = new Login { User = user.Text, Password = password.Password };
                    string until = await session.Connect(server, login, token);
                    // The user left the page while connecting; the new session is dropped and the
                    // old one stays.
                    if (!Current(stamp)) { session.Dispose(); return; }
                    api.Dispose();
                    api = session;
                    selected = server;
                    expiry = until;
                    connected = true;
                    // The new session may see different content, so catalogs cached under the old
                    // session are discarded.
                    cache.Clear();
                    store.Value.Selected = server.Key;
                    // Unchecking "remember" deletes any stored login for this server as well as
                    // skipping the save.
                    if (remember.IsChecked == true) store.Value.Logins[server.Key] = login;
                    else store.Value.Logins.Remove(server.Key);
                    store.Save();
                    PlayConnectionSound();
                    ShowHome();
                }
                catch (Exception ex)
                {
                    // A failed session is always disposed; the error text and the re-enabled
                    // button apply only if the page is still current.
                    session.Dispose();
                    if (Current(stamp)) { error.Text = Ui.ErrorMessage(ex); submit.IsEnabled = true; }
                }
            };
            submit.Click += async (s, e) => await connect();
            // Enter in the password box connects only while the button is enabled, which prevents
            // a second attempt during a running one.
            password.KeyDown += async (s, e) => { if (e.Key == System.Windows.Input.Key.Return && submit.IsEnabled) await connect(); };

            // A cached list is shown before the network call so the user can pick a server at
            // once. The selection prefers the last used server key, else the first entry.
            if (store.Value.Servers.Count > 0)
            {
                servers.ItemsSource = store.Value.Servers;
                servers.SelectedItem = store.Value.Servers.FirstOrDefault(x => x.Key == store.Value.Selected) ?? store.Value.Servers[0];
                error.Text = "Sunucu listesi güncelleniyor…";
            }
            // When the panel call fails, the stored list is used and offline blocks the automatic
            // connect below.
            bool offline = false;
            System.Collections.Generic.List<Server> list;
            try
            {
                list = await FetchServers(token);
            }
            catch (Exception ex)
            {
                // If the page was left during the fetch, nothing is updated.
                if (!Current(stamp)) return;
                list = store.Value.Servers;
                offline = true;
                error.Text = list.Count > 0 ? "Panel yanıt vermedi; son kaydedilen sunucular gösteriliyor." : Ui.ErrorMessage(ex);
            }
            if (!Current(stamp)) return;
            servers.ItemsSource = list;
            // Reassigning ItemsSource drops the selection, so it is restored by the stored key,
            // falling back to the first server or null for an empty list.
            servers.SelectedItem = list.FirstOrDefault(x => x.Key == store.Value.Selected) ?? list.FirstOrDefault();
            submit.IsEnabled = list.Count > 0;
            // In offline mode the fallback message set in the catch is kept instead of being
            // cleared.
            if (!offline) error.Text = list.Count == 0 ? "Panelde kullanılabilir sunucu bulunamadı." : "";
            // Auto-connect needs every condition met: not forced, not offline, a selected server,
            // and both credential fields filled by fill.
            if (force || offline || servers.SelectedItem == null || string.IsNullOrEmpty(user.Text) || string.IsNullOrEmpty(password.Password)) return;
            await connect();
        }

        /// <summary>
        /// Adds a large image button with a bottom label at the given grid cell. The click awaits
        /// the supplied action.
        /// </summary>
        void HomeTile(System.Windows.Controls.Grid grid, string art, string label, int row, int column, int span, Func<System.Threading.Tasks.Task> action)
        {
            var content = new System.Windows.Controls.Grid();
            content.Children.Add(new System.Windows.Controls.Image { Source = Ui.Bitmap(Ui.Asset(art)), Stretch = System.Windows.Media.Stretch.UniformToFill, Opacity = .75 });
            content.Children.Add(new System.Windows.Controls.TextBlock { Text = label, Foreground = System.Windows.Media.Brushes.White, FontSize = 24, FontWeight = System.Windows.FontWeights.SemiBold, VerticalAlignment = System.Windows.VerticalAlignment.Bottom, Margin = new System.Windows.Thickness(18) });
            var button = new System.Windows.Controls.Button { Content = content, Padding = new System.Windows.Thickness(0), Margin = new System.Windows.Thickness(7), HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch, VerticalContentAlignment = System.Windows.VerticalAlignment.Stretch };
            button.Click += async (s, e) => await action();
            System.Windows.Controls.Grid.SetRow(button, row); System.Windows.Controls.Grid.SetColumn(button, column); System.Windows.Controls.Grid.SetColumnSpan(button, span);
            grid.Children.Add(button);
        }

        /// <summary>
        /// Lays out the home page as two equal star rows plus an auto row. Its columns have star
        /// widths 1, 1 and 1.6: live TV spans the first two columns of row 0, movies and series
        /// share row 1, the contact block covers both star rows of the wide third column, and the
        /// extra buttons span the bottom row.
        /// </summary>
        void ShowHome()
        {
            Navigate();
            var grid = new System.Windows.Controls.Grid();
            grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1.6, System.Windows.GridUnitType.Star) });
            page.Children.Add(grid);
            HomeTile(grid, "tv_icon.png", "CANLI TV", 0, 0, 2, async () => await Browse("live"));
            HomeTile(grid, "movie_icon.png", "FİLMLER", 1, 0, 1, async () => await Browse("vod"));
            HomeTile(grid, "icon_series.png", "DİZİLER", 1, 1, 1, async () => await Browse("series"));
            var contact = new System.Windows.Controls.StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Bottom, Margin = new System.Windows.Thickness(0, 0, 0, 0) };
            var logo = Ui.Image("home_logo.png", 140, 105);
            logo.Margin = new System.Windows.Thickness(0, 0, 0, 10);
            contact.Children.Add(logo);
            contact.Children.Add(SocialButtons.Create("WhatsApp · +380 00 000 0000", "https://wa.me/380000000000"));
            contact.Children.Add(SocialButtons.Create("Telegram · @examplesupport", "https://t.me/examplesupport", true));
            contact.Children.Add(SocialButtons.Create("Telegram grubu", "https://t.me/+examplegroup", true));
            System.Windows.Controls.Grid.SetColumn(contact, 2); System.Windows.Controls.Grid.SetRowSpan(contact, 2);
            grid.Children.Add(contact);
            var extras = new System.Windows.Controls.WrapPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new System.Windows.Thickness(0, 12, 0, 6) };
            extras.Children.Add(Ui.Button("⌕ ARA", async () => await Browse("search")));
            // Favorites opens the combined search view with the favorites category preselected.
            extras.Children.Add(Ui.Button("★ Favoriler", async () => await Browse("search", true)));
            extras.Children.Add(Ui.Button("◷ Son Eklenenler", async () => await Browse("recent")));
            System.Windows.Controls.Grid.SetRow(extras, 2); System.Windows.Controls.Grid.SetColumnSpan(extras, 3);
            grid.Children.Add(extras);
            Footer();
        }

        /// <summary>
        /// Adds a borderless 225-pixel image button to a panel, with the name as tooltip and
        /// accessible name.
        /// </summary>
        void Tile(System.Windows.Controls.Panel panel, string image, string name, Func<System.Threading.Tasks.Task> action)
        {
            var button = new System.Windows.Controls.Button
            {
                Background = System.Windows.Media.Brushes.Transparent, BorderBrush = System.Windows.Media.Brushes.Transparent, BorderThickness = new System.Windows.Thickness(2), Padding = new System.Windows.Thickness(2), Margin = new System.Windows.Thickness(12),
                Content = Ui.Image(image, 225, 225), ToolTip = name
            };
            System.Windows.Automation.AutomationProperties.SetName(button, name);
            button.Click += async (s, e) => await action();
            panel.Children.Add(button);
        }

        /// <summary>
        /// Returns the catalog for a kind, loading it through the current session on a cache miss.
        /// A hit calls onCategories once with the cached categories, so callers see the same
        /// callback either way. A miss passes the callback to Api.Load. The cancellation check
        /// keeps a load finished for an abandoned page out of the cache.
        /// </summary>
        async System.Threading.Tasks.Task<Catalog> GetCatalog(string type, System.Threading.CancellationToken token, Action<System.Collections.Generic.List<Category>> onCategories = null)
        {
            Catalog cached;
            if (cache.TryGetValue(type, out cached))
            {
                if (onCategories != null) onCategories(cached.Categories);
                return cached;
            }
            var loaded = await api.Load(type, token, onCategories);
            token.ThrowIfCancellationRequested();
            cache[type] = loaded;
            return loaded;
        }

        /// <summary>
        /// Builds the browse page: a category list on the left, and search, a card grid and paging
        /// on the right. It then loads one or more catalogs. "search" merges all three kinds,
        /// "recent" runs Api.Recent over movies and series, and any other type loads that single
        /// catalog.
        /// </summary>
        async System.Threading.Tasks.Task Browse(string type, bool favorites = false)
        {
            if (!connected) { await ShowLogin(true); return; }
            int stamp = Navigate();
            // shown is replaced before loading, so a Filter fired while building sees an empty
            // list rather than the previous page's items.
            shown = new System.Collections.Generic.List<Media>();
            kind = type;
            var token = navigation.Token;
            var grid = new System.Windows.Controls.Grid();
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(245) });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());
            page.Children.Add(grid);
            var categoryPanel = new System.Windows.Controls.DockPanel();
            grid.Children.Add(categoryPanel);
            string title = type == "live" ? "CANLI TV" : type == "vod" ? "FİLMLER" : type == "series" ? "DİZİLER" : type == "recent" ? "SON EKLENENLER" : "TÜM İÇERİKLER";
            var heading = Ui.Text(title, 21, Ui.Gold);
            System.Windows.Controls.DockPanel.SetDock(heading, System.Windows.Controls.Dock.Top);
            categoryPanel.Children.Add(heading);
            categories = new System.Windows.Controls.ListBox { DisplayMemberPath = "Name", Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(9, 28, 50)) };
            System.Windows.Automation.AutomationProperties.SetName(categories, "Kategoriler");
            System.Windows.Controls.ScrollViewer.SetVerticalScrollBarVisibility(categories, System.Windows.Controls.ScrollBarVisibility.Visible);
            categoryPanel.Children.Add(categories);
            var content = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(18, 0, 0, 0) };
            grid.Children.Add(content); System.Windows.Controls.Grid.SetColumn(content, 1);
            var topBar = new System.Windows.Controls.DockPanel();
            System.Windows.Controls.DockPanel.SetDock(topBar, System.Windows.Controls.Dock.Top);
            content.Children.Add(topBar);
            search = new System.Windows.Controls.TextBox { ToolTip = "İsim ile ara", Margin = new System.Windows.Thickness(0, 0, 0, 12) };
            System.Windows.Automation.AutomationProperties.SetName(search, "İçerik ara");
            topBar.Children.Add(search);
            var footerBar = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(0, 10, 0, 0) };
            System.Windows.Controls.DockPanel.SetDock(footerBar, System.Windows.Controls.Dock.Bottom);
            content.Children.Add(footerBar);
            var paging = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            System.Windows.Controls.DockPanel.SetDock(paging, System.Windows.Controls.Dock.Right);
            footerBar.Children.Add(paging);
            // The paging buttons only step the index; RenderCards clamps it and enables or
            // disables both buttons.
            previous = Ui.Button("← Önceki", () => { currentPage--; RenderCards(); });
            next = Ui.Button("Sonraki →", () => { currentPage++; RenderCards(); });
            paging.Children.Add(previous); paging.Children.Add(next);
            count = Ui.Text("Yükleniyor…", 14, Ui.Cyan);
            footerBar.Children.Add(count);
            cards = new System.Windows.Controls.WrapPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            var scroller = new System.Windows.Controls.ScrollViewer { Content = cards, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto, HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled };
            content.Children.Add(scroller);
            search.TextChanged += (s, e) => Filter();
            categories.SelectionChanged += (s, e) => Filter();
            SetStatus("İçerikler yükleniyor…");
            try
            {
                // Every view starts with two built-in categories: "*" matches everything and
                // "favorites" matches stored favorite keys.
                var basic = new System.Collections.Generic.List<Category> { new Category { Id = "*", Name = "Tümü" }, new Category { Id = "favorites", Name = "★ Favoriler" } };
                categories.ItemsSource = basic;
                categories.SelectedIndex = favorites ? 1 : 0;
                // Replaces the category list with the built-ins plus the given categories and
                // keeps the selection by Id. For example, a view opened on favorites stays on
                // favorites when the real categories arrive. The stamp check makes late callbacks
                // harmless.
                Action<System.Collections.Generic.List<Category>> renderStage = list =>
                {
                    if (!Current(stamp)) return;
                    string previous = (categories.SelectedItem as Category ?? basic[0]).Id;
                    var combined = basic.Concat(list).ToList();
                    categories.ItemsSource = combined;
                    categories.SelectedItem = combined.FirstOrDefault(x => x.Id == previous) ?? combined[0];
                };
                // The combined views have no server categories; they get "kind:" pseudo-categories
                // that Filter matches against Media.Kind.
                if (type == "search")
                {
                    // The three catalogs load concurrently; a failure in any of them fails the
                    // whole view through the catch below.
                    Catalog[] all = await System.Threading.Tasks.Task.WhenAll(GetCatalog("live", token), GetCatalog("vod", token), GetCatalog("series", token));
                    if (!Current(stamp)) return;
                    shown = all.SelectMany(x => x.Items).ToList();
                    renderStage(new System.Collections.Generic.List<Category> { new Category { Id = "kind:live", Name = "Canlı TV" }, new Category { Id = "kind:vod", Name = "Filmler" }, new Category { Id = "kind:series", Name = "Diziler" } });
                }
                else if (type == "recent")
                {
                    Catalog[] all = await System.Threading.Tasks.Task.WhenAll(GetCatalog("vod", token), GetCatalog("series", token));
                    if (!Current(stamp)) return;
                    shown = Api.Recent(all.SelectMany(x => x.Items));
                    renderStage(new System.Collections.Generic.List<Category> { new Category { Id = "kind:vod", Name = "Filmler" }, new Category { Id = "kind:series", Name = "Diziler" } });
                }
                else
                {
                    // renderStage is passed down so categories can appear through the callback
                    // before the full catalog returns, and it is applied again with the final
                    // list.
                    var catalog = await GetCatalog(type, token, renderStage);
                    if (!Current(stamp)) return;
                    shown = catalog.Items; renderStage(catalog.Categories);
                }
                Filter();
                Footer();
                if (type == "search") search.Focus();
            }
            catch (Exception ex)
            {
                // Load errors go to the count label and status only if the page is still current.
                if (Current(stamp)) { count.Text = Ui.ErrorMessage(ex); SetStatus("Liste yüklenemedi. Yenile düğmesiyle tekrar deneyin."); }
            }
        }

        /// <summary>
        /// Favorites are stored per server by prefixing the server key, so the same media key on
        /// another server is a separate favorite. This needs selected to be set, which holds
        /// whenever browse pages or dialogs exist.
        /// </summary>
        string FavoriteKey(Media m) { return selected.Key + "|" + m.Key; }
        /// <summary>
        /// Rebuilds filtered from shown and returns to the first page. An item must match the
        /// category and contain the trimmed search term. For example, id "kind:vod" is cut after
        /// five characters to "vod" and compared with Kind. Any other id is compared with
        /// Media.Category. The name test uses Turkish culture and ignores case and diacritics.
        /// </summary>
        void Filter()
        {
            if (cards == null || search == null || categories == null) return;
            var chosen = categories.SelectedItem as Category;
            string id = chosen == null ? "*" : chosen.Id;
            string term = search.Text.Trim();
            var compare = System.Globalization.CultureInfo.GetCultureInfo("tr-TR").CompareInfo;
            filtered = shown.Where(m =>
                (id == "*" || (id == "favorites" && store.Value.Favorites.Contains(FavoriteKey(m))) || (id.StartsWith("kind:") && m.Kind == id.Substring(5)) || m.Category == id)
                && (term.Length == 0 || compare.IndexOf(m.Name ?? "", term, System.Globalization.CompareOptions.IgnoreCase | System.Globalization.CompareOptions.IgnoreNonSpace) >= 0)).ToList();
            currentPage = 0;
            RenderCards();
        }
        /// <summary>
        /// Rebuilds the cards for the current page. With 0 items, Max keeps one page, and the index
        /// is clamped into 0..pages-1, so a stale index after filtering or paging cannot go out of
        /// range.
        /// </summary>
        void RenderCards()
        {
            if (cards == null) return;
            cards.Children.Clear();
            int pages = Math.Max(1, (filtered.Count + PageSize - 1) / PageSize);
            currentPage = Math.Max(0, Math.Min(currentPage, pages - 1));
            previous.IsEnabled = currentPage > 0;
            next.IsEnabled = currentPage < pages - 1;
            count.Text = filtered.Count + " içerik  •  " + (currentPage + 1) + " / " + pages;
            foreach (var m in filtered.Skip(currentPage * PageSize).Take(PageSize))
            {
                var panel = new System.Windows.Controls.StackPanel();
                bool live = m.Kind == "live";
                // Live channels get a shorter, letterboxed logo slot; movies and series get a
                // taller poster crop.
                double imageHeight = live ? 105 : 196;
                var img = new System.Windows.Controls.Image { Width = 142, Height = imageHeight, Stretch = live ? System.Windows.Media.Stretch.Uniform : System.Windows.Media.Stretch.UniformToFill };
                // A bundled icon for the kind shows first and is replaced only when Image is an
                // absolute http or https URI. If that download fails, the home logo is shown. Any
                // exception while creating the bitmap leaves the placeholder.
                img.Source = Ui.Bitmap(Ui.Asset(live ? "tv_icon.png" : m.Kind == "series" ? "icon_series.png" : "movie_icon.png"), 160);
                Uri source;
                if (Uri.TryCreate(m.Image, UriKind.Absolute, out source) && (source.Scheme == "http" || source.Scheme == "https"))
                    try { var bitmap = new System.Windows.Media.Imaging.BitmapImage(); bitmap.BeginInit(); bitmap.UriSource = source; bitmap.DecodePixelWidth = 180; bitmap.EndInit(); bitmap.DownloadFailed += (s, e) => img.Source = Ui.Bitmap(Ui.Asset("home_logo.png"), 160); img.Source = bitmap; } catch { }
                panel.Children.Add(img);
                panel.Children.Add(new System.Windows.Controls.TextBlock { Text = (store.Value.Favorites.Contains(FavoriteKey(m)) ? "★ " : "") + m.Name, Width = 142, Height = 48, TextWrapping = System.Windows.TextWrapping.Wrap, TextTrimming = System.Windows.TextTrimming.CharacterEllipsis, Margin = new System.Windows.Thickness(0, 8, 0, 0), FontSize = 14 });
                var button = new System.Windows.Controls.Button { Content = panel, Padding = new System.Windows.Thickness(9), Margin = new System.Windows.Thickness(5), ToolTip = m.Name, VerticalContentAlignment = System.Windows.VerticalAlignment.Top };
                // Live items play at once; movies and series open the detail dialog first.
                button.Click += async (s, e) => { if (m.Kind != "live") await ShowDetail(m); else Play(m); };
                // Live cards get a context menu as the only route to their detail dialog, where
                // the program guide and favorite toggle live.
                if (live)
                {
                    var menu = new System.Windows.Controls.ContextMenu();
                    var favorite = new System.Windows.Controls.MenuItem { Header = "Yayın akışı / Favoriler" };
                    favorite.Click += async (s, e) => await ShowDetail(m);
                    menu.Items.Add(favorite);
                    button.ContextMenu = menu;
                }
                cards.Children.Add(button);
            }
            // An empty view shows a message in place of cards.
            if (filtered.Count == 0) cards.Children.Add(Ui.Text("Bu görünümde içerik bulunamadı.", 20, Ui.Cyan));
        }

        /// <summary>
        /// Opens a non-modal dialog owned by the main window and then loads series episodes, movie
        /// details or a live program guide into it. Closing the dialog, which Navigate also does,
        /// cancels the load. Every update checks IsVisible so a closed dialog is not written to.
        /// </summary>
        async System.Threading.Tasks.Task ShowDetail(Media media)
        {
            var dialogUi = new System.Windows.Window
            {
                Owner = window, Title = media.Name, Width = 790, Height = 610, MinHeight = 430, MinWidth = 600,
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(7, 21, 38)), Foreground = System.Windows.Media.Brushes.White,
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
                Resources = window.Resources
            };
            var dialogPanel = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(25) };
            var dialogScroller = new System.Windows.Controls.ScrollViewer { Content = dialogPanel, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto };
            dialogUi.Content = dialogScroller;
            var dialogBack = Ui.Button("← Geri", () => dialogUi.Close()); dialogBack.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            dialogPanel.Children.Add(dialogBack);
            dialogPanel.Children.Add(Ui.Text(media.Name, 28, Ui.Gold));
            var actions = new System.Windows.Controls.WrapPanel();
            dialogPanel.Children.Add(actions);
            var fav = Ui.Button(store.Value.Favorites.Contains(FavoriteKey(media)) ? "★ Favoriden çıkar" : "☆ Favoriye ekle", () => { });
            // Toggles the favorite: if Remove finds nothing to remove, the key is added. The store
            // is saved on every toggle and the label is recomputed from the set.
            fav.Click += (s, e) => { string key = FavoriteKey(media); if (!store.Value.Favorites.Remove(key)) store.Value.Favorites.Add(key); store.Save(); fav.Content = store.Value.Favorites.Contains(key) ? "★ Favoriden çıkar" : "☆ Favoriye ekle"; };
            actions.Children.Add(fav);
            var info = Ui.Text("Bilgiler yükleniyor…", 16, null);
            dialogPanel.Children.Add(info);
            var cancel = new System.Threading.CancellationTokenSource();
            dialogUi.Closed += (s, e) => cancel.Cancel();
            dialogUi.Show();
            // The watch button is added only for non-series items and is inserted before the
            // favorite button; series are played per episode below.
            if (media.Kind != "series") actions.Children.Insert(0, Ui.Button("▶ Şimdi izle", () => { dialogUi.Close(); Play(media); }));
            try
            {
                if (media.Kind == "series")
                {
                    var detail = await api.Series(media, cancel.Token);
                    // The dialog may have been closed during the request.
                    if (!dialogUi.IsVisible) return;
                    info.Text = detail.Plot;
                    dialogPanel.Children.Add(Ui.Text("Sezon", 17, Ui.Cyan));
                    // Season numbers are kept as string Ids in Category objects; the selection
                    // handler parses them back to look up the season.
                    var season = new System.Windows.Controls.ComboBox { ItemsSource = detail.Seasons.Keys.Select(x => new Category { Id = x.ToString(), Name = x + ". Sezon" }).ToList() };
                    dialogPanel.Children.Add(season);
                    var episodes = new System.Windows.Controls.StackPanel();
                    dialogPanel.Children.Add(episodes);
                    season.SelectionChanged += (s, e) =>
                    {
                        episodes.Children.Clear();
                        var chosen = season.SelectedItem as Category; if (chosen == null) return;
                        // Each episode becomes a button that closes the dialog and plays a Media
                        // built from the episode's fields, with Kind "series".
                        foreach (var episode in detail.Seasons[int.Parse(chosen.Id)])
                        {
                            var b = Ui.Button(episode.Number + ".  " + episode.Title, () => { dialogUi.Close(); Play(new Media { Id = episode.Id, Name = episode.Title, Kind = "series", Extension = episode.Extension }); });
                            b.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left;
                            episodes.Children.Add(b);
                        }
                    };
                    // Selecting index 0 fires SelectionChanged, which fills the episode list for
                    // the first season.
                    if (detail.Seasons.Count == 0) info.Text = "Bu dizi için bölüm bulunamadı."; else season.SelectedIndex = 0;
                }
                else if (media.Kind == "vod")
                {
                    // Rating and Plot are read from the same media object right after the call,
                    // which fills them in place.
                    await api.Detail(media, cancel.Token);
                    if (dialogUi.IsVisible) info.Text = (string.IsNullOrEmpty(media.Rating) ? "" : "Puan: " + media.Rating + "\n\n") + (string.IsNullOrEmpty(media.Plot) ? "Film bilgisi bulunamadı." : media.Plot);
                }
                else
                {
                    string epg = await api.Epg(media, cancel.Token);
                    if (dialogUi.IsVisible) info.Text = string.IsNullOrEmpty(epg) ? "Bu kanal için yayın akışı bulunamadı." : epg;
                }
            }
            catch (Exception) { if (dialogUi.IsVisible) info.Text = media.Kind == "series" ? "Bölümler yüklenemedi. Kapatıp tekrar deneyin." : "Ayrıntılar alınamadı. Şimdi izle ile yayını açabilirsiniz."; }
        }

        /// <summary>
        /// Starts playback in an overlay on the shell grid and hides the page beneath it. Any
        /// running player is stopped first and the focused element is remembered. Errors tear the
        /// overlay down and show a message box.
        /// </summary>
        void Play(Media media)
        {
            try
            {
                StopPlayer(); beforePlayer = System.Windows.Input.Keyboard.FocusedElement;
                if (media.Kind == "live")
                {
                    // The channel queue is the live items of the current filtered view. If the
                    // channel is not found there, the queue holds only that channel, and channel
                    // switching is then disabled because the count is not above 1.
                    channelQueue = filtered.Where(x => x.Kind == "live").ToList();
                    channelIndex = channelQueue.FindIndex(x => x.Key == media.Key);
                    if (channelIndex < 0) { channelQueue = new System.Collections.Generic.List<Media> { media }; channelIndex = 0; }
                }
                var shell = (System.Windows.Controls.Grid)window.FindName("Shell");
                // PlayerView receives the stream URL for the configured format, StopPlayer as its
                // close action, a callback that drops the margins in full screen, and a
                // channel-step callback only for live media.
                activePlayer = new PlayerView(window, media.Name, api.Stream(media, store.Value.Format), store, StopPlayer, full =>
                {
                    if (activePlayer != null) activePlayer.Margin = full ? new System.Windows.Thickness(0) : new System.Windows.Thickness(159, 116, 24, 77);
                }, media.Kind == "live" ? ChangeChannel : (Action<int>)null, channelQueue.Count > 1);
                // Inset margins keep the sidebar and header visible around the player until full
                // screen clears them.
                activePlayer.Margin = new System.Windows.Thickness(159, 116, 24, 77);
                System.Windows.Controls.Grid.SetColumnSpan(activePlayer, 2); System.Windows.Controls.Grid.SetRowSpan(activePlayer, 3);
                // Z-index 10 keeps the player above the page; the intro overlay uses 30.
                System.Windows.Controls.Panel.SetZIndex(activePlayer, 10);
                page.Visibility = Visibility.Hidden;
                shell.Children.Add(activePlayer);
            }
            catch (Exception ex) { StopPlayer(); Ui.Error(window, Ui.ErrorMessage(ex)); }
        }
        /// <summary>
        /// Moves through the channel queue with wrap-around. With 5 channels at index 4, step +1
        /// gives (4 + 1 + 5) % 5 = 0, and step -1 from 0 gives 4. The index changes only after the
        /// stream switch succeeds, so a failed switch stays on the current channel.
        /// </summary>
        void ChangeChannel(int step)
        {
            if (activePlayer == null || channelQueue.Count < 2) return;
            int next = (channelIndex + step + channelQueue.Count) % channelQueue.Count;
            Media media = channelQueue[next];
            try { string url = api.Stream(media, store.Value.Format); activePlayer.SwitchStream(media.Name, url); channelIndex = next; }
            catch (Exception ex) { Ui.Error(window, Ui.ErrorMessage(ex)); }
        }
        /// <summary>
        /// Tears down the player if one exists; it can be called any number of times. It clears the
        /// channel queue, removes the overlay, shows the page again and restores the focus saved by
        /// Play.
        /// </summary>
        void StopPlayer()
        {
            if (activePlayer == null) return;
            var old = activePlayer; old.Dispose(); activePlayer = null; channelQueue.Clear(); channelIndex = -1;
            ((System.Windows.Controls.Grid)window.FindName("Shell")).Children.Remove(old);
            page.Visibility = Visibility.Visible;
            if (beforePlayer != null) { try { System.Windows.Input.Keyboard.Focus(beforePlayer); } catch { } }
            beforePlayer = null;
        }

        /// <summary>
        /// Forgets the remembered login for the current server, clears all session state and
        /// caches, and replaces the session with a fresh client. A failed save is reported, but the
        /// login page still opens, forced so it does not auto-connect.
        /// </summary>
        async System.Threading.Tasks.Task Logout()
        {
            Navigate();
            if (selected != null) store.Value.Logins.Remove(selected.Key);
            store.Value.Selected = null; connected = false; selected = null; expiry = ""; cache.Clear(); shown.Clear(); filtered.Clear();
            api.Dispose(); api = new Api(panelUrl);
            try { store.Save(); }
            catch { Ui.Error(window, "Oturum kapatıldı; hatırlanan giriş kaydı diske yazılamadı."); }
            await ShowLogin(true);
        }

        /// <summary>
        /// Re-fetches the server list, swaps in the refreshed entry for the selected server by key,
        /// clears the catalog cache and returns home. Errors only change the status line.
        /// </summary>
        async System.Threading.Tasks.Task Refresh()
        {
            if (!connected) { await ShowLogin(true); return; }
            SetStatus("Panel ve listeler yenileniyor…");
            try
            {
                var servers = await FetchServers(navigation.Token);
                if (connected) { Server found = servers.FirstOrDefault(x => x.Key == selected.Key); if (found != null) selected = found; }
                cache.Clear();
                ShowHome();
            }
            catch (Exception ex) { SetStatus(Ui.ErrorMessage(ex)); }
        }

        /// <summary>
        /// Shows format and volume controls bound to copies of the stored values; only the save
        /// button writes them back, so leaving the page discards changes. The slider value is
        /// truncated, so 55.7 is stored as 55.
        /// </summary>
        void Settings()
        {
            Navigate();
            var panel = new System.Windows.Controls.StackPanel();
            panel.Children.Add(Ui.Text("AYARLAR", 28, Ui.Gold));
            panel.Children.Add(Ui.Text("Canlı yayın formatı", 17, null));
            var format = new System.Windows.Controls.ComboBox { ItemsSource = new[] { "ts", "m3u8" }, SelectedItem = store.Value.Format };
            panel.Children.Add(format);
            panel.Children.Add(Ui.Text("Ses seviyesi", 17, null));
            var volume = new System.Windows.Controls.Slider { Minimum = 0, Maximum = 100, Value = store.Value.Volume, Margin = new System.Windows.Thickness(0, 8, 0, 20) };
            panel.Children.Add(volume);
            panel.Children.Add(Ui.Text("+380 00 000 0000", 16, Ui.Gold));
            panel.Children.Add(Ui.Text("Cihaz kimliği: " + store.Value.Mac, 15, Ui.Cyan));
            panel.Children.Add(Ui.Text("F11: pencereyi büyüt • Oynatıcıda F: tam ekran\nBoşluk: duraklat • Ok tuşları: 10 saniye sar • Esc: geri", 15, null));
            panel.Children.Add(Ui.Button("Kaydet", () =>
            {
                store.Value.Format = (string)format.SelectedItem;
                store.Value.Volume = (int)volume.Value; store.Save(); ShowHome();
            }));
            var card = Ui.Card(panel);
            card.Width = 620; card.HorizontalAlignment = System.Windows.HorizontalAlignment.Center; card.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            page.Children.Add(new System.Windows.Controls.ScrollViewer { Content = card, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto });
            Footer();
        }

        /// <summary>
        /// The first call loads the sound asynchronously and plays it when loading finishes, unless
        /// the window has closed or loading failed. Later calls play the loaded sound directly. All
        /// sound errors are swallowed.
        /// </summary>
        void PlayConnectionSound()
        {
            try
            {
                if (connectionSound == null)
                {
                    connectionSound = new System.Media.SoundPlayer(Ui.Asset("eagle-connect.wav"));
                    connectionSound.LoadCompleted += (s, e) =>
                    {
                        if (!closed && e.Error == null)
                            try { connectionSound.Play(); } catch { }
                    };
                    window.Closed += (s, e) => { connectionSound.Stop(); connectionSound.Dispose(); };
                    connectionSound.LoadAsync();
                }
                else connectionSound.Play();
            }
            catch { }
        }

        /// <summary>
        /// Plays the intro video in a black overlay above everything. It finishes when the skip
        /// button is pressed, the window closes, the engine State becomes 6 or 7, or 120 seconds
        /// pass; the timer checks these every 200 ms.
        /// </summary>
        async System.Threading.Tasks.Task FirstIntro()
        {
            var grid = (System.Windows.Controls.Grid)window.FindName("Shell");
            var overlay = new System.Windows.Controls.DockPanel { Background = System.Windows.Media.Brushes.Black };
            System.Windows.Controls.Grid.SetColumnSpan(overlay, 2); System.Windows.Controls.Grid.SetRowSpan(overlay, 3);
            System.Windows.Controls.Panel.SetZIndex(overlay, 30);
            var done = new System.Threading.Tasks.TaskCompletionSource<bool>();
            var skip = Ui.Button("Atla", () => done.TrySetResult(true));
            skip.HorizontalAlignment = System.Windows.HorizontalAlignment.Right; skip.Margin = new System.Windows.Thickness(10);
            System.Windows.Controls.DockPanel.SetDock(skip, System.Windows.Controls.Dock.Bottom);
            overlay.Children.Add(skip);
            // The video engine draws into a native handle, so a Windows Forms panel is hosted
            // inside the overlay.
            var host = new System.Windows.Forms.Integration.WindowsFormsHost();
            var screen = new System.Windows.Forms.Panel { BackColor = System.Drawing.Color.Black, Dock = System.Windows.Forms.DockStyle.Fill };
            host.Child = screen;
            overlay.Children.Add(host);
            AsyncMpvEngine engine = null;
            var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
            var started = DateTime.UtcNow;
            timer.Tick += (s, e) =>
            {
                if (closed || (engine != null && (engine.State == 6 || engine.State == 7) || (DateTime.UtcNow - started).TotalSeconds > 120))
                    done.TrySetResult(true);
            };
            // The engine can only be created once the hosted panel is loaded and has a handle. The
            // null check stops a second Loaded event from starting another engine. Any failure
            // ends the intro at once.
            RoutedEventHandler loadedHandler = (s, e) =>
            {
                if (engine != null) return;
                try { engine = new AsyncMpvEngine(screen.Handle, false); engine.Play(new Uri(Ui.Asset("intro.mp4")).AbsoluteUri); engine.Volume(75); timer.Start(); }
                catch { done.TrySetResult(true); }
            };
            host.Loaded += loadedHandler;
            EventHandler closedHandler = (s, e) => done.TrySetResult(true);
            window.Closed += closedHandler;
            grid.Children.Add(overlay);
            await done.Task;
            // Cleanup runs in order: stop polling, unhook the handlers, stop the engine, then
            // remove the overlay and dispose the host that owns the drawing surface.
            timer.Stop(); window.Closed -= closedHandler; host.Loaded -= loadedHandler;
            if (engine != null) await engine.StopAsync();
            grid.Children.Remove(overlay); host.Dispose();
        }

        /// <summary>
        /// Starts a pairing session that shows a PIN and QR code, then polls its status every 3
        /// seconds for up to 10 minutes. Setup counts as done only when status reports ready with a
        /// revision above the starting one; with a starting revision of 4, at least 5 is needed. On
        /// success the login page opens with force false, so new credentials can connect at once.
        /// </summary>
        async System.Threading.Tasks.Task ShowPairing()
        {
            int stamp = Navigate();
            var token = navigation.Token;
            var panel = new System.Windows.Controls.StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            panel.Children.Add(Ui.Text("QR / PIN İLE KURULUM", 28, Ui.Gold));
            var qr = Ui.Image("setup-qr.png", 210, 210); panel.Children.Add(qr);
            var pin = Ui.Text("PIN hazırlanıyor…", 28, Ui.Gold); pin.HorizontalAlignment = System.Windows.HorizontalAlignment.Center; panel.Children.Add(pin);
            panel.Children.Add(Ui.Text("QR kodu telefonla tarayın veya ekrandaki PIN’i siteye girin.\nSunucunuzu seçip kullanıcı adı ve şifrenizi kaydedin.", 16, null));
            // The device label is "ET-" followed by the upper-cased pairing identity.
            panel.Children.Add(Ui.Text("Cihaz: ET-" + PairIdentity.Current.Id.ToUpperInvariant(), 14, null));
            var state = Ui.Text("", 15, Ui.Cyan); panel.Children.Add(state);
            panel.Children.Add(SocialButtons.Create("WhatsApp · +380 00 000 0000", "https://wa.me/380000000000"));
            panel.Children.Add(SocialButtons.Create("Telegram · @examplesupport", "https://t.me/examplesupport", true));
            panel.Children.Add(SocialButtons.Create("Telegram grubu", "https://t.me/+examplegroup", true));
            // Generating a new PIN re-enters this method; its Navigate cancels the running poll
            // loop.
            panel.Children.Add(Ui.Button("Yeni PIN oluştur", async () => await ShowPairing()));
            page.Children.Add(new System.Windows.Controls.ScrollViewer { Content = Ui.Card(panel), VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto });
            Footer();
            try
            {
                var start = await PairIdentity.Call("begin", store.Value.Mac, token);
                if (!Current(stamp)) return;
                pin.Text = Json.Str(start, "pair_pin", "");
                qr.Source = PairQr.Create(Json.Str(start, "pair_url", ""));
                state.Text = "Kurulum bekleniyor · PIN 10 dakika geçerlidir.";
                int revision = Convert.ToInt32(Json.Str(start, "revision", "0"));
                var until = DateTime.UtcNow.AddMinutes(10);
                while (Current(stamp) && DateTime.UtcNow < until)
                {
                    // Leaving the page cancels the token, so this delay throws
                    // OperationCanceledException, which the first catch below swallows.
                    await System.Threading.Tasks.Task.Delay(3000, token);
                    var result = await PairIdentity.Call("status", store.Value.Mac, token);
                    if (!Current(stamp)) return;
                    if (Json.Str(result, "ready", "").ToLowerInvariant() == "true" && Convert.ToInt32(Json.Str(result, "revision", "0")) > revision)
                    {
                        state.Text = "Kurulum tamamlandı. Sunucular yükleniyor…";
                        await ShowLogin(false);
                        return;
                    }
                }
                if (Current(stamp)) state.Text = "PIN süresi doldu. Yeni PIN oluşturun.";
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { if (Current(stamp)) state.Text = Ui.ErrorMessage(ex); }
        }

        /// <summary>
        /// Refreshes the weather label once when the window loads and then every 30 minutes, and
        /// stops the timer and any pending read when the window closes.
        /// </summary>
        void StartWeather()
        {
            var weather = (System.Windows.Controls.TextBlock)window.FindName("Weather");
            weather.ToolTip = "Konum internet IP adresinden yaklaşık belirlenir. Hava verileri: Open-Meteo (CC BY 4.0).";
            weatherTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMinutes(30) };
            weatherTimer.Tick += async (s, e) => await UpdateWeather();
            weatherTimer.Start();
            window.Closed += (s, e) => { weatherTimer.Stop(); weatherCancel.Cancel(); };
            window.Loaded += async (s, e) => await UpdateWeather();
        }
        /// <summary>
        /// Skips a tick while a previous read is still pending or after close; the finally clause
        /// always releases the busy flag.
        /// </summary>
        async System.Threading.Tasks.Task UpdateWeather()
        {
            if (weatherBusy || closed) return;
            weatherBusy = true;
            var label = (System.Windows.Controls.TextBlock)window.FindName("Weather");
            try { string value = await WeatherService.Read(weatherCancel.Token); if (!closed) label.Text = value; }
            catch { if (!closed) label.Text = "Hava durumu alınamadı"; }
            finally { weatherBusy = false; }
        }
    }
}
