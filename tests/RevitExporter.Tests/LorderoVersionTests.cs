/*
 * Tests how LorderoVersion parses and orders versions, and how it scans the registry for installed
 * programs and stored plugin versions. Install writes a randomly named key under Uninstall in the
 * local machine hive and records its name. Dispose removes those keys and the per-user
 * PluginVersions key, so each test sees only the entries it wrote itself.
 */
using Microsoft.Win32;
using Xunit;

namespace RevitExporter.Tests
{
    /// <summary>
    /// Lordero installs are registry entries under Uninstall, written here as an installer would.
    /// </summary>
    public class LorderoVersionTests : IDisposable
    {
        const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        const string PluginVersions = @"SOFTWARE\ElraLor\LiveSyncSettings\PluginVersions";
        readonly List<string> keys = new List<string>();

        /// <summary>
        /// A null version or location leaves that value out, for the tests that read incomplete
        /// entries.
        /// </summary>
        void Install(string displayName, string version, string location)
        {
            string name = "test-" + Guid.NewGuid().ToString("N");
            using var key = Registry.LocalMachine.CreateSubKey(Uninstall + "\\" + name);
            key.SetValue("DisplayName", displayName);
            if (version != null)
                key.SetValue("DisplayVersion", version);
            if (location != null)
                key.SetValue("InstallLocation", location);
            keys.Add(name);
        }

        public void Dispose()
        {
            foreach (string name in keys)
                Registry.LocalMachine.DeleteSubKeyTree(Uninstall + "\\" + name, false);
            Registry.CurrentUser.DeleteSubKeyTree(PluginVersions, false);
        }

        [Fact]
        public void VersionsParseAndOrderField()
        {
            var v = new LorderoVersion("8.3");
            // Missing fields default to 0.
            Assert.Equal((8u, 3u, 0u, 0u), (v.major, v.minor, v.revision, v.build));
            // A non-numeric field makes the whole version empty.
            Assert.True(new LorderoVersion("8.x.1").IsEmpty());
            Assert.True(new LorderoVersion("9.0") > new LorderoVersion("8.10.5.5"));
            Assert.True(new LorderoVersion("8.3.1") > new LorderoVersion("8.3.0.9"));
            Assert.True(new LorderoVersion("8.3.0.1") > new LorderoVersion("8.3"));
            Assert.True(new LorderoVersion("8.3.0.0") == new LorderoVersion("8.3"));
        }

        [Fact]
        public void NewestInstallPrefersCommercialOverTrial()
        {
            // A Pro 8.5.2, a 9.1 trial, and a viewer and an unrelated program with higher
            // versions.
            Install("Lordero Pro", "8.5.2", "/opt/lordero85/");
            Install("Lordero 9 Trial", "9.1 (trial)", "/opt/lorderotrial/");
            Install("Lordero Viewer", "10.0", "/opt/viewer/");
            Install("Other Program", "11.0", "/opt/other/");

            var newest = LorderoVersion.GetNewestLorderoInstalled();
            // The commercial 8.5.2 wins over the newer trial, and neither the viewer's 10.0 nor
            // the other program's 11.0 is counted.
            Assert.True(newest == new LorderoVersion("8.5.2"));
            // The path is InstallLocation with Lordero.exe appended, and the trial's "9.1 (trial)"
            // still parses as 9.1.
            Assert.Equal("/opt/lordero85/Lordero.exe", LorderoVersion.GetLorderoPath(newest));
            Assert.Equal("/opt/lorderotrial/Lordero.exe", LorderoVersion.GetLorderoPath(new LorderoVersion("9.1")));
            Assert.Equal(2, LorderoVersion.GetInstalledVersions().Count(i => i.path.StartsWith("/opt/lordero")));
        }

        [Fact]
        public void OnlyATrialInstalledIsTheNewest()
        {
            Install("Lordero 9 Trial", "9.1", "/opt/lorderotrial/");
            // With no commercial entry the trial is returned; a version that is not installed gets
            // an empty path.
            Assert.True(LorderoVersion.GetNewestLorderoInstalled() == new LorderoVersion("9.1"));
            Assert.Equal("", LorderoVersion.GetLorderoPath(new LorderoVersion("7.0")));
        }

        /// <summary>
        /// An entry without a version reads as none, one without a location has no path.
        /// </summary>
        [Fact]
        public void EntriesWithoutVersionOrLocationAreStillRead()
        {
            Install("Lordero Pro", null, "/opt/lorderonone/");
            Install("Lordero Pro", "9.2", null);
            Install("Lordero 9 Trial", "9.3", null);

            // The Pro 9.2 outranks the trial 9.3. Neither entry has a location, so both paths are
            // empty.
            Assert.True(LorderoVersion.GetNewestLorderoInstalled() == new LorderoVersion("9.2"));
            Assert.Equal("", LorderoVersion.GetLorderoPath(new LorderoVersion("9.2")));
            Assert.Equal("", LorderoVersion.GetLorderoPath(new LorderoVersion("9.3")));
            // The entry without a version is still listed, with an empty version.
            Assert.Contains(LorderoVersion.GetInstalledVersions(), i => i.path == "/opt/lorderonone/" && i.version.IsEmpty());
        }

        [Fact]
        public void NewerPluginIsAvailableOnlyWhenTheStoredVersionIsNewer()
        {
            // False when no plugin version is stored.
            Assert.False(LorderoVersion.IsNewerPluginAvailable("LiveSyncForRevit", new LorderoVersion("1.0")));
            Registry.CurrentUser.CreateSubKey(PluginVersions).SetValue("LiveSyncForRevit", "v2.1.0");
            // The stored "v2.1.0" is read despite its leading v, and the name lookup ignores case:
            // 2.1.0 > 2.0.9.9.
            Assert.True(LorderoVersion.IsNewerPluginAvailable("livesyncforrevit", new LorderoVersion("2.0.9.9")));
            // An equal version does not count as newer.
            Assert.False(LorderoVersion.IsNewerPluginAvailable("LiveSyncForRevit", new LorderoVersion("2.1")));
        }
    }
}
