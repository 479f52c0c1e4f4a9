using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace GalteNoTests
{
    public class InstallerTests
    {
        static string NewFolder() { return Path.Combine(Path.GetTempPath(), "galteno-install-" + Guid.NewGuid().ToString("N")); }

        // Runs the built Installer.exe --verify DIR as a user would (through mono where this is Mono).
        static int Verify(string folder)
        {
            string installer = Path.Combine(Path.GetDirectoryName(new Uri(typeof(InstallSupport).Assembly.CodeBase).LocalPath), "Installer.exe");
            string args = "--verify \"" + folder + "\"";
            var start = Type.GetType("Mono.Runtime") != null ? new ProcessStartInfo("mono", "\"" + installer + "\" " + args) : new ProcessStartInfo(installer, args);
            start.UseShellExecute = false;
            using (var process = Process.Start(start)) { process.WaitForExit(); return process.ExitCode; }
        }

        [Fact]
        public void VerifyInstallsIntoEmptyFolderOnly()
        {
            string folder = NewFolder();
            Assert.Equal(0, Verify(folder));
            foreach (var name in new[] { "GalteNo.exe", "Uninstall.exe", "installed-files.txt", "GalteNo.ico", "Assets/intro.mp4" })
                Assert.True(File.Exists(Path.Combine(folder, name)), name);
            Assert.Equal(1, Verify(folder));
        }

        [Fact]
        public void RemoveFilesKeepsUserDataAndUnrecordedFiles()
        {
            string folder = NewFolder();
            Assert.Equal(0, Verify(folder));
            Directory.CreateDirectory(Path.Combine(folder, "Data"));
            File.WriteAllText(Path.Combine(folder, "Data", "profile.dat"), "hesap");
            File.WriteAllText(Path.Combine(folder, "notlar.txt"), "kişisel");
            InstallSupport.RemoveFiles(folder);
            var left = Directory.GetFileSystemEntries(folder, "*", SearchOption.AllDirectories).Select(x => x.Substring(folder.Length + 1).Replace('\\', '/')).OrderBy(x => x);
            Assert.Equal(new[] { "Data", "Data/profile.dat", "notlar.txt" }, left);
        }

        [Fact]
        public void InstallRulesRefuseForeignFoldersAndNames()
        {
            string plain = NewFolder();
            Directory.CreateDirectory(plain);
            Assert.Throws<IOException>(() => InstallSupport.OwnedFiles(plain));
            Assert.True(InstallSupport.Allowed("Assets/intro.mp4"));
            Assert.False(InstallSupport.Allowed("../GalteNo.exe"));
            Assert.False(InstallSupport.Allowed("Assets/../../x.txt"));
            Assert.False(InstallSupport.Allowed(Path.GetFullPath("x.txt")));
            Assert.False(InstallSupport.Allowed("Data/profile.dat"));
            Assert.False(InstallSupport.Allowed("data\\pairing.dat"));
        }
    }
}
