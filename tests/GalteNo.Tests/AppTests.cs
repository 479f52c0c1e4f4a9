using System;
using System.IO;
using System.Linq;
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
        public void RecentListsNewestFirst()
        {
            var items = new[] { new Media { Id = "old", Added = 100 }, new Media { Id = "new", Added = 300 }, new Media { Id = "mid", Added = 200 } };
            Assert.Equal(new[] { "new", "mid", "old" }, Api.Recent(items).Select(x => x.Id));
        }
    }
}
