using System;
using System.Linq;
using Microsoft.Win32;
using System.Globalization;

namespace RevitExporter
{
    /// <summary>
    /// Plugin options for Lordero LiveSync
    /// </summary>
    public class OptionsLive
    {
        #region Properties

        /// <summary>
        /// Insertion point
        /// </summary>
        public int InsertionPoint { get; set; }

        /// <summary>
        /// Get or Set LOD value [very low - very high], 1 - 10
        /// </summary>
        public int LevelOfDetail { get; set; }

        /// <summary>
        /// Get or Set boolean whether camera sync is enabled on start
        /// </summary>
        public bool CameraSyncOnStart { get; set; }

        /// <summary>
        /// Get or Set boolean whether solids will be optimized
        /// </summary>
        public bool OptimizeSolids { get; set; }

        /// <summary>
        /// Merge IFC materials.
        /// </summary>
        public bool MergeIfcMaterials { get; set; }

        /// <summary>
        /// Merge Linked materials.
        /// </summary>
        public bool MergeLinkedMaterials { get; set; }

        /// <summary>
        /// Solids LOD
        /// </summary>
        public int SolidsLOD
        {
            get
            {
                // Math.Round uses round-half-to-even. With the defaults, 4 / 1.6 = 2.5 rounds to
                // 2.
                int lod = (int)Math.Round((float)LevelOfDetail / _solidsFactor);
                // Clamped to 1..MAX_LOD, so values at or below zero still give 1.
                lod = Math.Max(1, Math.Min(OptionsGlobal.MAX_LOD, lod));
                return lod;
            }
        }

        /// <summary>
        /// Tessellator LOD
        /// </summary>
        public double ManualTessellatorLOD
        {
            get
            {
                return LevelOfDetail / OptionsGlobal.ManualTessellatorDivider;
            }
        }

        #endregion

        #region Class Functions

        /// <summary>
        /// Constructor
        /// </summary>
        public OptionsLive()
        {
            LoadDefaults();
        }

        /// <summary>
        /// Initialization of default options
        /// </summary>
        public void LoadDefaults()
        {
            //
            // Default settings
            //
            InsertionPoint = 0;
            CameraSyncOnStart = true;
            LevelOfDetail = 4;
            OptimizeSolids = false;
            MergeIfcMaterials = true;
            MergeLinkedMaterials = true;
            // Matches the registry fallback of 1.6 used in LoadFromRegistry.
            _solidsFactor = 1.6;
        }

        /// <summary>
        /// Load options from registry
        /// </summary>
        public void LoadFromRegistry()
        {
            // CreateSubKey creates the key if missing, so a first run reads every fallback value.
            RegistryKey rk = Registry.CurrentUser.CreateSubKey("Software\\ElraLor\\PluginForRevit");

            InsertionPoint = Convert.ToInt32(rk.GetValue("InsertionPointLive", 0), CultureInfo.InvariantCulture);
            // Nonzero integers convert to true. Values written by SaveToRegistry come back as
            // "True" or "False" strings, which also convert.
            CameraSyncOnStart = Convert.ToBoolean(rk.GetValue("CameraSyncOnStart", 1), CultureInfo.InvariantCulture);
            // Only the upper bound is clamped here. SolidsLOD applies the lower bound.
            LevelOfDetail = Math.Min(Convert.ToInt32(rk.GetValue("LevelOfDetailLive", 4), CultureInfo.InvariantCulture), OptionsGlobal.MAX_LOD);
            OptimizeSolids = Convert.ToBoolean(rk.GetValue("OptimizeSolidsLive", 0), CultureInfo.InvariantCulture);
            MergeIfcMaterials = Convert.ToBoolean(rk.GetValue("MergeIfcMaterialsLive", 1), CultureInfo.InvariantCulture);
            MergeLinkedMaterials = Convert.ToBoolean(rk.GetValue("MergeLinkedMaterialsLive", 1), CultureInfo.InvariantCulture);

            // The fallback text follows the current culture and may read "1,6". The comma is
            // swapped for a dot so invariant parsing accepts it.
            string solidsLODFactor = ((string)rk.GetValue("SolidsLODFactor", 1.6.ToString())).Replace(",", ".");
            // The factor is clamped to 1..5.
            _solidsFactor = Math.Max(1, Math.Min(Convert.ToDouble(solidsLODFactor, CultureInfo.InvariantCulture), 5));

            // Close registry
            rk.Close();
        }

        public void SaveToRegistry()
        {
            // OpenSubKey does not create the key. This relies on the key made by LoadFromRegistry.
            // SolidsLODFactor is never written here.
            RegistryKey rk = Registry.CurrentUser.OpenSubKey("Software\\ElraLor\\PluginForRevit", true);

            rk.SetValue("InsertionPointLive", InsertionPoint);
            rk.SetValue("LevelOfDetailLive", LevelOfDetail);
            rk.SetValue("CameraSyncOnStart", CameraSyncOnStart);
            rk.SetValue("OptimizeSolidsLive", OptimizeSolids);
            rk.SetValue("MergeIfcMaterialsLive", MergeIfcMaterials);
            rk.SetValue("MergeLinkedMaterialsLive", MergeLinkedMaterials);

            // Close registry
            rk.Close();
        }

        #endregion

        #region Private Members

        //
        // Options
        //
        double _solidsFactor;

        #endregion
    }
}
