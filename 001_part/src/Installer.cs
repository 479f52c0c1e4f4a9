/*
 * Installs a packaged Windows program from a zip embedded in this executable, and also holds the
 * uninstall entry point. Installer.Main either runs a verification extraction with no UI or shows
 * the setup form. The form's Install handler normalizes the chosen folder and refuses to continue
 * while a copy from that folder is running. It then extracts on a worker task with progress,
 * registers the install, creates shortcuts and launches the program. Uninstaller copies itself to
 * a temp folder and relaunches that copy with the folder and its own process id, so the copy can
 * delete files once the original has exited.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

class Installer : Form {
    TextBox folder;
    Button install, browse;
    ProgressBar progress;
    Label status;
    /// <summary>
    /// Set from the start of extraction until success or failure; the FormClosing handler cancels
    /// closing while it is set, so the window cannot close in the middle of writing files.
    /// </summary>
    bool busy;

    [STAThread]
    static int Main(string[] args) {
        // With "--verify <dir>" the package is extracted with no progress reporter, and the exit
        // code is 0 only if GalteNo.exe ends up in that directory.
        if (args.Length == 2 && args[0] == "--verify") {
            try {
                // A missing directory is accepted, but an existing non-empty one is rejected, so
                // verification never writes over existing files.
                if (Directory.Exists(args[1]) && Directory.GetFileSystemEntries(args[1]).Length != 0)
                    throw new Exception("Verification directory must be empty");
                Extract(args[1], null);
                return File.Exists(Path.Combine(args[1], "GalteNo.exe")) ? 0 : 1;
            } catch (Exception e) {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new Installer());
        return 0;
    }

    Installer() {
        Text = "GALTENO • Windows Kurulum";
        ClientSize = new Size(650, 320);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(7, 23, 42);
        ForeColor = Color.White;
        Font = new Font("Segoe UI", 10);
        Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);
        Controls.Add(new Label { Text = "GALTENO", Font = new Font("Segoe UI", 25, FontStyle.Bold), ForeColor = Color.Gold, Location = new Point(28, 22), AutoSize = true });
        Controls.Add(new Label { Text = "Emülatörsüz Windows oynatıcısı • 64 bit", Location = new Point(31, 77), AutoSize = true });
        Controls.Add(new Label { Text = "Program klasörü", Location = new Point(31, 115), AutoSize = true });
        string defaultFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalteNo");
        string existing = InstallSupport.Existing();
        // The default folder is chosen in this order: an install reported by
        // InstallSupport.Existing, then LocalAppData\GalteNo if it already holds GalteNo.exe, then
        // D:\GalteNo when a D: root exists, and otherwise LocalAppData\GalteNo.
        folder = new TextBox { Text = !String.IsNullOrEmpty(existing) ? existing : File.Exists(Path.Combine(defaultFolder, "GalteNo.exe")) ? defaultFolder : Directory.Exists(@"D:\") ? @"D:\GalteNo" : defaultFolder, Location = new Point(31, 142), Width = 477 };
        Controls.Add(folder);
        browse = new Button { Text = "Seç…", Location = new Point(519, 139), Size = new Size(99, 30), ForeColor = Color.Black };
        browse.Click += delegate {
            using (var dialog = new FolderBrowserDialog { Description = "GALTENO için klasör seçin", SelectedPath = folder.Text })
                if (dialog.ShowDialog() == DialogResult.OK) folder.Text = dialog.SelectedPath;
        };
        Controls.Add(browse);
        progress = new ProgressBar { Location = new Point(31, 187), Size = new Size(587, 15) };
        Controls.Add(progress);
        status = new Label { Text = "Gerekli dosyalar program klasöründe tutulur.\nMasaüstüne GALTENO kısayolu eklenir.", Location = new Point(31, 213), Size = new Size(588, 44) };
        Controls.Add(status);
        install = new Button { Text = "Kur ve çalıştır", Location = new Point(438, 266), Size = new Size(180, 36), ForeColor = Color.Black, BackColor = Color.Gold };
        Controls.Add(install);
        install.Click += async delegate { await Install(); };
        FormClosing += delegate(object s, FormClosingEventArgs e) { if (busy) e.Cancel = true; };
    }

    async Task Install() {
        string target;
        try {
            target = InstallFolder(folder.Text);
            // InstallFolder may append a subfolder, so the text box is updated to show the real
            // target.
            folder.Text = target;
        } catch (Exception e) {
            MessageBox.Show(this, e.Message, "Klasör");
            return;
        }
        if (File.Exists(Path.Combine(target, "GalteNo.exe")) &&
            MessageBox.Show(this, "Mevcut GALTENO program dosyaları güncellenecek. Kaydedilmiş hesaplar korunur. Devam edilsin mi?", "GALTENO", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;
        // This runs before busy is set and before the controls are disabled, so refusing here
        // leaves the form usable.
        if (Uninstaller.Running(target)) {
            MessageBox.Show(this, "Önce açık GALTENO penceresini kapatın.", "GALTENO");
            return;
        }
        busy = true;
        install.Enabled = browse.Enabled = folder.Enabled = false;
        status.Text = "Dosyalar hazırlanıyor…";
        try {
            // Progress<int> is created on the UI thread, so reports sent from the worker are
            // raised back on that thread, where setting progress.Value is allowed.
            var report = new Progress<int>(delegate(int value) { progress.Value = value; });
            // An exception thrown during extraction is rethrown at the await and lands in the
            // outer catch, which re-enables the form.
            await Task.Run(delegate { Extract(target, report); });
            InstallSupport.Register(target);
            // A shortcut failure does not count as an install failure; the first of the three
            // calls that throws skips the rest and shows a single message.
            try {
                InstallSupport.Shortcut(target, true, false);
                InstallSupport.Shortcut(target, false, false);
                InstallSupport.Shortcut(target, false, true);
            } catch {
                MessageBox.Show(this, "Program kuruldu. Masaüstü kısayolu oluşturulamadı. Programı şu dosyadan açabilirsiniz:\n" + Path.Combine(target, "GalteNo.exe"), "GALTENO");
            }
            status.Text = "Kurulum tamamlandı.";
            // busy is cleared before Close so that the FormClosing handler does not cancel the
            // close.
            busy = false;
            var app = new ProcessStartInfo(Path.Combine(target, "GalteNo.exe")) { UseShellExecute = true, WorkingDirectory = target };
            try { Process.Start(app); }
            catch { MessageBox.Show(this, "Program kuruldu. GALTENO başlatılamadı. Programı şu dosyadan açabilirsiniz:\n" + app.FileName, "GALTENO"); }
            Close();
        } catch (Exception) {
            status.Text = "Kurulamadı. Açık GALTENO penceresini kapatıp yazılabilir bir klasör seçin.";
            busy = false;
            install.Enabled = browse.Enabled = folder.Enabled = true;
        }
    }

    /// <summary>
    /// Root-like folders get a GalteNo subfolder. For example, "D:\" becomes "D:" after trimming
    /// and matches its path root, so the result is "D:\GalteNo". The separator is appended before
    /// Combine because Combine("D:", "GalteNo") would give the drive-relative "D:GalteNo". Any
    /// other folder is returned fully qualified, with trailing separators removed.
    /// </summary>
    static string InstallFolder(string value) {
        if (String.IsNullOrWhiteSpace(value)) throw new Exception("Program klasörünü seçin.");
        string selected = Path.GetFullPath(value.Trim()).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string[] roots = { Path.GetPathRoot(Path.GetFullPath(value.Trim())), Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Environment.GetFolderPath(Environment.SpecialFolder.Personal), profile, Path.Combine(profile, "Downloads"), Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) };
        foreach (string root in roots)
            if (!String.IsNullOrEmpty(root) && String.Equals(selected, Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
                return Path.Combine(selected + Path.DirectorySeparatorChar, "GalteNo");
        return selected;
    }

    internal static void CreateShortcut(string target, string desktop, bool uninstall) {
        if (String.IsNullOrEmpty(desktop)) throw new IOException("Desktop folder unavailable");
        Directory.CreateDirectory(desktop);
        // WScript.Shell is created and driven through late-bound reflection calls. Passing true
        // makes a missing ProgID throw instead of returning null.
        Type shell = Type.GetTypeFromProgID("WScript.Shell", true);
        object shellObject = null, shortcutObject = null;
        try {
            shellObject = Activator.CreateInstance(shell);
            // The uninstall flag picks both the .lnk name and whether it points at Uninstall.exe
            // or GalteNo.exe.
            shortcutObject = shellObject.GetType().InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shellObject, new object[] { Path.Combine(desktop, uninstall ? "GALTENO Kaldır.lnk" : "GALTENO.lnk") });
            Type type = shortcutObject.GetType();
            type.InvokeMember("TargetPath", BindingFlags.SetProperty, null, shortcutObject, new object[] { Path.Combine(target, uninstall ? "Uninstall.exe" : "GalteNo.exe") });
            type.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, shortcutObject, new object[] { target });
            // The ",0" suffix selects the first icon in GalteNo.ico.
            type.InvokeMember("IconLocation", BindingFlags.SetProperty, null, shortcutObject, new object[] { Path.Combine(target, "GalteNo.ico") + ",0" });
            type.InvokeMember("Description", BindingFlags.SetProperty, null, shortcutObject, new object[] { "GALTENO" });
            type.InvokeMember("Save", BindingFlags.InvokeMethod, null, shortcutObject, null);
        } finally {
            // Both COM objects are released even if Save or a property set throws.
            if (shortcutObject != null) Marshal.FinalReleaseComObject(shortcutObject);
            if (shellObject != null) Marshal.FinalReleaseComObject(shellObject);
        }
    }

    static void Extract(string target, IProgress<int> progress) {
        // Extraction is refused when GlobalTV.exe or MemoTV.exe is present in the target folder.
        if (File.Exists(Path.Combine(target, "GlobalTV.exe")) || File.Exists(Path.Combine(target, "MemoTV.exe")))
            throw new IOException("Global TV klasörüne GALTENO kurulamaz. Ayrı bir klasör seçin.");
        var selected = InstallSupport.Root(target);
        // The trailing separator makes the StartsWith check below reject sibling folders that
        // share a prefix. For example, with the root "D:\GalteNo\", the path "D:\GalteNoX\a.dll"
        // is rejected.
        var root = selected + Path.DirectorySeparatorChar;
        Directory.CreateDirectory(root);
        var installed = new List<string>();
        string marker = Path.Combine(root, InstallSupport.Marker);
        // When the marker exists, files already recorded as owned are carried over, so the list
        // written at the end is cumulative across installs.
        if (File.Exists(marker)) installed.AddRange(InstallSupport.OwnedFiles(root));
        // The legacy resource is optional; each line is a relative name that is kept only if
        // Allowed accepts it and the file exists under root.
        using (var legacy = Assembly.GetExecutingAssembly().GetManifestResourceStream("GalteNo.legacy")) {
            if (legacy != null) using (var reader = new StreamReader(legacy)) {
                string name;
                while ((name = reader.ReadLine()) != null)
                    if (InstallSupport.Allowed(name) && File.Exists(InstallSupport.Resolve(root, name))) installed.Add(name);
            }
        }
        using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("GalteNo.payload"))
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Read)) {
            int done = 0;
            foreach (var entry in zip.Entries) {
                string destination = InstallSupport.Resolve(root, entry.FullName);
                // The name is added before the path check, but a failed check throws before Record
                // runs, so nothing is recorded for that install.
                installed.Add(entry.FullName);
                if (!destination.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Invalid package path");
                // An entry with an empty Name is a directory entry, whose FullName ends in a
                // slash.
                if (String.IsNullOrEmpty(entry.Name)) Directory.CreateDirectory(destination);
                else {
                    Directory.CreateDirectory(Path.GetDirectoryName(destination));
                    // FileMode.Create truncates an existing file, so an update overwrites it.
                    // FileShare.None makes the open fail if the file is held open elsewhere.
                    using (var input = entry.Open()) using (var output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None))
                        input.CopyTo(output);
                    done++;
                    // done counts files only, while the divisor counts every entry. With 10
                    // entries of which 2 are directories, the last report is 8 * 100 / 10 = 80.
                    // The multiplication comes first so integer division does not round every
                    // report down to 0.
                    if (progress != null) progress.Report(done * 100 / zip.Entries.Count);
                }
            }
        }
        // Runs only after every entry has been written.
        InstallSupport.Record(root, installed);
    }
}

class Uninstaller {
    [STAThread]
    static int Main(string[] args) {
        Application.EnableVisualStyles();
        try {
            // This is the second stage, run from the temp copy. args[1] is the folder as Base64 of
            // its UTF-8 bytes, which keeps spaces and quotes in the path from splitting the
            // argument. args[2] is the first stage's process id.
            if (args.Length == 3 && args[0] == "--remove") {
                string folder = InstallSupport.Root(System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(args[1])));
                int parent = Int32.Parse(args[2]);
                try {
                    // Waits up to 10 seconds for the first stage to exit, so its executable is no
                    // longer locked. GetProcessById throws ArgumentException when that process is
                    // already gone, and the empty catch treats that as done.
                    using (Process running = Process.GetProcessById(parent))
                        if (!running.WaitForExit(10000)) throw new IOException("Kaldırma penceresi kapanmadı.");
                } catch (ArgumentException) { }
                // The return value is discarded; any exception it throws ends removal through the
                // outer catch.
                InstallSupport.OwnedFiles(folder);
                if (Running(folder)) throw new IOException("Önce GALTENO penceresini kapatın ve kaldırmayı yeniden başlatın.");
                InstallSupport.RemoveFiles(folder);
                InstallSupport.Unregister(folder);
                MessageBox.Show("GALTENO kaldırıldı. Kaydedilmiş hesaplar ve kişisel dosyalar korundu.", "GALTENO");
                return 0;
            }
            string appFolder = InstallSupport.Root(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
            InstallSupport.OwnedFiles(appFolder);
            if (Running(appFolder)) {
                MessageBox.Show("Önce GALTENO penceresini kapatın, ardından kaldırmayı tekrar başlatın.", "GALTENO");
                return 1;
            }
            if (MessageBox.Show("GALTENO bu bilgisayardan kaldırılsın mı?\nKaydedilmiş hesaplar ve kişisel dosyalar korunur.", "GALTENO Kaldır", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return 0;
            // The "N" format gives 32 hex digits with no dashes, so each run gets a fresh temp
            // folder to copy the helper into.
            string temp = Path.Combine(Path.GetTempPath(), "GalteNo-uninstall-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(temp);
            string helper = Path.Combine(temp, "Uninstall.exe");
            File.Copy(Assembly.GetExecutingAssembly().Location, helper);
            var info = new ProcessStartInfo(helper, "--remove " + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(appFolder)) + " " + Process.GetCurrentProcess().Id) { UseShellExecute = false, WorkingDirectory = temp };
            // Returns right away so this process exits, which lets the helper wait on its id and
            // then remove the folder this executable came from.
            Process.Start(info);
            return 0;
        } catch (Exception e) {
            MessageBox.Show("Kaldırma tamamlanamadı.\n" + e.Message, "GALTENO");
            return 1;
        }
    }

    /// <summary>
    /// Matches GalteNo processes by the full path of their main module. When reading MainModule
    /// throws, the process is counted as running, so an unreadable process blocks install or
    /// removal rather than being ignored.
    /// </summary>
    public static bool Running(string folder) {
        bool running = false;
        foreach (Process p in Process.GetProcessesByName("GalteNo"))
            using (p) {
                try { if (String.Equals(p.MainModule.FileName, Path.Combine(folder, "GalteNo.exe"), StringComparison.OrdinalIgnoreCase)) running = true; }
                catch { running = true; }
            }
        return running;
    }
}
