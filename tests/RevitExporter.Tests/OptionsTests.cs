/*
 * Checks that OptionsLive keeps its settings in a current-user registry key. One test saves values
 * and reads them back through a new instance. The other writes out-of-range raw values and checks
 * the clamped results. xUnit builds a new instance for each test and calls Dispose afterwards,
 * which deletes the key, so every test starts with no stored values.
 */
using Microsoft.Win32;
using Xunit;

namespace RevitExporter.Tests
{
    public class OptionsTests : IDisposable
    {
        const string Key = "Software\\ElraLor\\PluginForRevit";

        public void Dispose() => Registry.CurrentUser.DeleteSubKeyTree(Key, false);

        [Fact]
        public void LiveOptionsRoundTripThroughTheRegistry()
        {
            var saved = new OptionsLive();
            saved.LoadFromRegistry();
            saved.InsertionPoint = 2;
            saved.LevelOfDetail = 7;
            saved.CameraSyncOnStart = false;
            saved.OptimizeSolids = true;
            saved.MergeIfcMaterials = false;
            saved.MergeLinkedMaterials = false;
            saved.SaveToRegistry();

            var loaded = new OptionsLive();
            loaded.LoadFromRegistry();
            Assert.Equal((2, 7, false, true, false, false), (loaded.InsertionPoint, loaded.LevelOfDetail, loaded.CameraSyncOnStart,
                loaded.OptimizeSolids, loaded.MergeIfcMaterials, loaded.MergeLinkedMaterials));
            // The test expects this value to follow the level of detail: a level of 7 must read
            // back as 0.7, compared to six decimal places.
            Assert.Equal(0.7, loaded.ManualTessellatorLOD, 6);
        }

        [Fact]
        public void LevelOfDetailAndSolidsFactorAreClamped()
        {
            var key = Registry.CurrentUser.CreateSubKey(Key);
            key.SetValue("LevelOfDetailLive", 25);
            key.SetValue("SolidsLODFactor", "2,5");
            key.Close();
            var options = new OptionsLive();
            options.LoadFromRegistry();
            Assert.Equal(OptionsGlobal.MAX_LOD, options.LevelOfDetail);
            Assert.Equal(4, options.SolidsLOD);

            // Only the factor is overwritten, and the same instance reloads it. With the level
            // still at MAX_LOD the solids level must be 2, and setting the level to 0 must drop it
            // to 1 without a reload.
            Registry.CurrentUser.CreateSubKey(Key).SetValue("SolidsLODFactor", "9");
            options.LoadFromRegistry();
            Assert.Equal(2, options.SolidsLOD);
            options.LevelOfDetail = 0;
            Assert.Equal(1, options.SolidsLOD);
        }
    }
}
