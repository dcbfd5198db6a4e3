/*
 * Checks three LiveSyncUtils helpers: whole-word matching of glass and water in material names, a
 * repeatable string hash, and a hosts-file scan for vendor domains that returns -1, 0 or 1.
 */
using Xunit;

namespace RevitExporter.Tests
{
    public class LiveSyncUtilsTests
    {
        [Fact]
        public void GlassAndWaterAreWholeWordsInAnyCase()
        {
            // An underscore or a hyphen with spaces counts as a word break, and the Spanish word
            // for glass matches in capitals. "Fiberglass" fails because glass sits inside a longer
            // word.
            Assert.True(LiveSyncUtils.IsGlass("Glass_Clear"));
            Assert.True(LiveSyncUtils.IsGlass("Window - VIDRIO"));
            Assert.False(LiveSyncUtils.IsGlass("Fiberglass"));
            Assert.True(LiveSyncUtils.IsWater("Pool water"));
            Assert.False(LiveSyncUtils.IsWater("Waterproofing"));
        }

        [Fact]
        public void HashStringIsStableAndTellsTextsApart()
        {
            // The same text gives the same non-zero hash, and a one-character change gives a
            // different one.
            ulong hash = LiveSyncUtils.HashString("C:\\Projects\\House.rvt");
            Assert.NotEqual(0ul, hash);
            Assert.Equal(hash, LiveSyncUtils.HashString("C:\\Projects\\House.rvt"));
            Assert.NotEqual(hash, LiveSyncUtils.HashString("C:\\Projects\\House2.rvt"));
        }

        [Fact]
        public void CheckHostsFindsVendorDomains()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            string cwd = Environment.CurrentDirectory;
            try
            {
                // Under Mono the system directory is empty, so the hosts file is read from here.
                Directory.CreateDirectory(dir);
                Environment.CurrentDirectory = dir;
                // -1 when no hosts file exists at all.
                Assert.Equal(-1, LiveSyncUtils.CheckHosts());
                Directory.CreateDirectory(Path.Combine(dir, "drivers", "etc"));
                string hosts = Path.Combine(dir, "drivers", "etc", "hosts");
                File.WriteAllText(hosts, "127.0.0.1 localhost\n");
                // 0 for a hosts file with no vendor entry, then 1 once one is listed, even with
                // the domain in capitals.
                Assert.Equal(0, LiveSyncUtils.CheckHosts());
                File.AppendAllText(hosts, "127.0.0.1 license.LORDERO.com\n");
                Assert.Equal(1, LiveSyncUtils.CheckHosts());
            }
            finally
            {
                // Restored before the delete, because the folder being deleted is the current
                // directory.
                Environment.CurrentDirectory = cwd;
                Directory.Delete(dir, true);
            }
        }
    }
}
