using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using GalteNo;
using Xunit;

// Tests.Run keeps its report path in a static field, so the self-tests must not run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GalteNoTests
{
    public class AppTests
    {
        [Fact]
        public void SelfTestWritesPassingReport()
        {
            string report = Path.Combine(Path.GetTempPath(), "galteno-" + Guid.NewGuid().ToString("N"), "report.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(report));
            Assert.Equal(0, global::GalteNo.Tests.Run(new[] { "--self-test", report }));
            Assert.Equal("PASS", File.ReadAllLines(report).Last());
        }

        [Fact]
        public void BuildOutputHoldsWindowResourceAndAssets()
        {
            var app = typeof(Api).Assembly;
            XDocument window;
            using (var stream = app.GetManifestResourceStream("Main.xaml")) window = XDocument.Load(stream);
            XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
            var named = window.Descendants().Where(e => e.Attribute(x + "Name") != null).ToDictionary(e => e.Attribute(x + "Name").Value, e => e.Name.LocalName);
            Assert.Equal("Window", window.Root.Name.LocalName);
            var expected = new[] { "Shell:Grid", "Page:Grid", "Status:TextBlock", "Clock:TextBlock", "Weather:TextBlock", "Logo:Image", "SidebarEmblem:Border",
                "HomeButton:Button", "ServerButton:Button", "RefreshButton:Button", "SettingsButton:Button", "LogoutButton:Button", "BackButton:Button", "QrButton:Button", "ExitButton:Button" };
            foreach (var pair in expected.Select(e => e.Split(':'))) Assert.Equal(pair[1], named[pair[0]]);
            string folder = Path.GetDirectoryName(new Uri(app.CodeBase).LocalPath);
            foreach (var asset in new[] { "background1.png", "home_logo.png", "tv_icon.png", "movie_icon.png", "icon_series.png", "setup-qr.png", "eagle-connect.wav", "intro.mp4" })
                Assert.True(File.Exists(Path.Combine(folder, "Assets", asset)), asset);
            Assert.True(File.Exists(Path.Combine(folder, "GalteNo.ico")));
        }

        [Fact]
        public void RecentListsNewestFirst()
        {
            var items = new[] { new Media { Id = "old", Added = 100 }, new Media { Id = "new", Added = 300 }, new Media { Id = "mid", Added = 200 } };
            Assert.Equal(new[] { "new", "mid", "old" }, Api.Recent(items).Select(x => x.Id));
        }
    }
}
