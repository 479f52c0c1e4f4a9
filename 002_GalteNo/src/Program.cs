/*
 * Provides the shared WPF building blocks used by the pages (brushes, asset paths, bitmaps, text,
 * buttons, cards and error dialogs) and the program entry point. Main either runs the self-test
 * mode or loads the main window from embedded XAML. It can point the pairing and weather endpoints
 * at a loopback test panel, then runs the window with a MainController attached.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Markup;
using System.Windows.Threading;

namespace GalteNo
{
    public static class Ui
    {
        public static readonly Brush Cyan = new SolidColorBrush(Color.FromRgb(77, 208, 225));
        public static readonly Brush Gold = new SolidColorBrush(Color.FromRgb(237, 187, 147));
        /// <summary>
        /// Bundled assets are resolved from the Assets folder beside the executable.
        /// </summary>
        public static string Asset(string name) { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", name); }
        /// <summary>
        /// OnLoad reads the whole image while EndInit runs, so the file is not held open
        /// afterwards. A positive width decodes the image to that pixel width, and 0 keeps the full
        /// size.
        /// </summary>
        public static BitmapImage Bitmap(string path, int width = 0)
        {
            var image = new BitmapImage(); image.BeginInit(); image.UriSource = new Uri(path, UriKind.Absolute);
            if (width > 0) image.DecodePixelWidth = width; image.CacheOption = BitmapCacheOption.OnLoad; image.EndInit(); return image;
        }
        public static Image Image(string name, double width, double height) { return new Image { Source = Bitmap(Asset(name)), Width = width, Height = height, Stretch = Stretch.Uniform }; }
        public static TextBlock Text(string text, double size = 16, Brush color = null) { return new TextBlock { Text = text, FontSize = size, Foreground = color ?? Brushes.White, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,4,0,8) }; }
        /// <summary>
        /// The click handler ignores the event arguments and just runs the action.
        /// </summary>
        public static Button Button(string title, Action action) { var b = new Button { Content = title }; b.Click += delegate { action(); }; return b; }
        public static Border Card(UIElement child) { return new Border { Background = new SolidColorBrush(Color.FromArgb(240, 8, 25, 44)), BorderBrush = Cyan, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(16), Padding = new Thickness(26), Child = child }; }
        public static void Error(Window owner, string message)
        {
            MessageBox.Show(owner, message, "GALTENO", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        /// <summary>
        /// Turns exceptions into user text: a cancelled task reads as a timeout,
        /// InvalidOperationException and InvalidDataException show their own message, and anything
        /// else gets a generic connection message.
        /// </summary>
        public static string ErrorMessage(Exception e)
        {
            if (e is TaskCanceledException) return "Sunucu yanıtı gecikti. Bağlantınızı kontrol edip yeniden deneyin.";
            if (e is InvalidOperationException || e is InvalidDataException) return e.Message;
            return "Bağlantı kurulamadı. İnternetinizi ve sunucu bilgilerini kontrol edin.";
        }
    }

    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            try
            {
                // The self-test mode returns the test runner's exit code without creating a
                // window.
                if (args.Length > 0 && args[0] == "--self-test") return Tests.Run(args);
                var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
                // UI-thread exceptions show a generic message and are marked handled, so the
                // application keeps running.
                app.DispatcherUnhandledException += delegate(object s, DispatcherUnhandledExceptionEventArgs e)
                {
                    MessageBox.Show("İşlem tamamlanamadı. Uygulamayı yeniden açıp tekrar deneyin.", "GALTENO");
                    e.Handled = true;
                };
                Window w;
                // The main window's markup is read from the embedded "Main.xaml" resource.
                using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Main.xaml")) w = (Window)XamlReader.Load(stream);
                string panelOverride = null;
                // A test panel is accepted only when the argument parses as a loopback URI. A
                // malformed URI throws and ends up in the outer catch, which returns 1.
                if (args.Length > 1 && args[0] == "--test-panel" && new Uri(args[1]).IsLoopback) panelOverride = args[1];
                if (panelOverride != null)
                {
                    // GetLeftPart(Authority) keeps only the scheme, host and port, so the pairing
                    // and weather endpoints are built on the same local server.
                    string origin = new Uri(panelOverride).GetLeftPart(UriPartial.Authority);
                    PairIdentity.Endpoint = origin + "/eagle-api/pairing.php";
                    WeatherService.LocationUrl = origin + "/?lang=tr";
                    WeatherService.ForecastUrl = origin + "/v1/forecast";
                }
                // KeepAlive keeps the controller referenced until Run returns when the window
                // closes.
                var controller = new MainController(w, panelOverride); app.Run(w); GC.KeepAlive(controller); return 0;
            }
            catch (Exception e)
            {
                // Any startup failure shows the exception type name and exits with code 1.
                System.Windows.MessageBox.Show("GALTENO başlatılamadı. Dosyaları tekrar çıkarıp deneyin.\n" + e.GetType().Name, "GALTENO");
                return 1;
            }
        }
    }
}
