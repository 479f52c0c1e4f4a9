using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;

public static class InstallSupport {
    public const string Marker = "installed-files.txt";
    const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\GalteNo";
    static readonly char[] Separators = { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };

    public static string Root(string path) {
        return Path.GetFullPath(path).TrimEnd(Separators);
    }

    public static string Resolve(string root, string name) {
        return Path.GetFullPath(Path.Combine(root, name));
    }

    public static bool Allowed(string name) {
        if (String.IsNullOrWhiteSpace(name) || Path.IsPathRooted(name)) return false;
        string[] parts = name.Split('/', '\\');
        return !parts.Contains("..") && !String.Equals(parts[0], "Data", StringComparison.OrdinalIgnoreCase);
    }

    public static void Record(string root, IEnumerable<string> names) {
        File.WriteAllLines(Path.Combine(root, Marker), names.Distinct(StringComparer.OrdinalIgnoreCase));
    }

    public static List<string> OwnedFiles(string root) {
        string marker = Path.Combine(root, Marker);
        if (!File.Exists(marker)) throw new IOException("Bu klasörde GALTENO kurulumu bulunamadı: " + root);
        return File.ReadAllLines(marker).Where(x => x.Trim().Length != 0).ToList();
    }

    public static void RemoveFiles(string folder) {
        string root = Root(folder);
        var folders = new List<string>();
        foreach (string name in OwnedFiles(root)) {
            if (!Allowed(name)) continue;
            string path = Resolve(root, name).TrimEnd(Separators);
            if (!path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) continue;
            if (File.Exists(path)) File.Delete(path);
            for (string parent = path; parent.Length > root.Length; parent = Path.GetDirectoryName(parent)) folders.Add(parent);
        }
        File.Delete(Path.Combine(root, Marker));
        foreach (string empty in folders.Distinct().OrderByDescending(x => x.Length).Concat(new[] { root }))
            if (Directory.Exists(empty) && !Directory.EnumerateFileSystemEntries(empty).Any()) Directory.Delete(empty);
    }

    public static void Register(string target) {
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(UninstallKey)) {
            key.SetValue("DisplayName", "GALTENO");
            key.SetValue("InstallLocation", target);
            key.SetValue("UninstallString", "\"" + Path.Combine(target, "Uninstall.exe") + "\"");
            key.SetValue("DisplayIcon", Path.Combine(target, "GalteNo.ico"));
        }
    }

    static string Registered() {
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(UninstallKey))
            return key == null ? null : key.GetValue("InstallLocation") as string;
    }

    public static void Unregister(string folder) {
        string location = Registered();
        if (!String.IsNullOrEmpty(location) && String.Equals(Root(location), Root(folder), StringComparison.OrdinalIgnoreCase))
            Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
    }

    public static string Existing() {
        string location = Registered();
        return !String.IsNullOrEmpty(location) && File.Exists(Path.Combine(location, "GalteNo.exe")) ? location : null;
    }

    public static void Shortcut(string target, bool desktop, bool uninstall) {
        Installer.CreateShortcut(target, Environment.GetFolderPath(desktop ? Environment.SpecialFolder.DesktopDirectory : Environment.SpecialFolder.Programs), uninstall);
    }
}
