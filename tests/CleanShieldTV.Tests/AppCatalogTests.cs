/*
 * Checks AppCatalog's list and name helpers on fixed inputs, with no device involved.
 */
using System.Linq;
using AdbClient;
using Xunit;

namespace CleanShieldTV.Tests
{
    public class AppCatalogTests
    {
        [Fact]
        public void BuildAppEntriesDropsBlanksDedupesAndSortsUnknownPackagesByLabel()
        {
            var entries = AppCatalog.BuildAppEntries(new[] { "net.gamma", " ", "", "com.Alpha.x", "COM.ALPHA.X", "org.tv.beta_max" });

            // "COM.ALPHA.X" is dropped as a duplicate of "com.Alpha.x" ignoring case, the first
            // spelling is kept, and the order follows the labels, not the package names.
            Assert.Equal(new[] { "com.Alpha.x", "org.tv.beta_max", "net.gamma" }, entries.Select(entry => entry.PackageName));
            Assert.Equal(new[] { "Alpha", "Beta Max", "Gamma" }, entries.Select(entry => entry.Label));
            Assert.Empty(AppCatalog.BuildAppEntries(null));
        }

        [Fact]
        public void GetDisplayNameTakesTheLastSegmentOfMoreThanOneLetter()
        {
            // The one-letter "x" is passed over, and "FOO_bar" becomes "Foo Bar".
            Assert.Equal("Foo Bar", AppCatalog.GetDisplayName("com.FOO_bar.x"));
            Assert.Equal("Player", AppCatalog.GetDisplayName("org.player"));
            // With no segment longer than one letter, the whole name is returned.
            Assert.Equal("a.b", AppCatalog.GetDisplayName("a.b"));
            Assert.Null(AppCatalog.GetDisplayName(null));
        }
    }
}
