using System;
using System.Globalization;
using Autodesk.Revit.DB;
using ElraLor.Abstractions.Registry;

namespace ElraLor.LiveSync.Revit
{
    /// <summary>
    /// Options shared by the export and live-sync modes; each subclass reads and writes its own
    /// registry value names.
    /// </summary>
    public abstract class OptionsBase
    {
        public abstract void LoadFromRegistry(IRegistryProvider registryProvider, OptionsConfiguration configuration);

        public int InsertionPoint { get; set; }
        public bool SkipInteriorDetails { get; set; }
        /// <summary>
        /// Visual element nodes, whose name contains 'Revit Nr'.
        /// </summary>
        public bool ExportNodes { get; set; }
        /// <summary>
        /// Lighting Family Elements
        /// </summary>
        public bool ExportLights { get; set; }
        /// <summary>
        /// Face Style: Shaded and Consistent colors
        /// </summary>
        public bool ExportFaces { get; set; }
        /// <summary>
        /// Show Edges style (in Revit GFX settings), but also used only for Axogram.
        /// Edge has Acart representation - a solid Acrat node with 4 faces (diameter set with registry EdgesAcartHeight*).
        /// This representation is solid and produces shadows, but this element type is extremely expensive on massive models (100k edges)
        /// </summary>
        public bool ExportEdges { get; set; }

        /// <summary>
        /// Whether to make sure Lordero loads with the same camera angle as the Revit camera.
        /// If disabled, this option lets Lordero load the last used camera in the Lordero project.
        /// </summary>
        public bool CameraSyncOnStart { get; set; }

        /// <summary>
        /// Defaults here match the fallback values used when a registry value is missing.
        /// </summary>
        protected virtual void LoadDefaults()
        {
            InsertionPoint = 0;
            SkipInteriorDetails = false;
            ExportNodes = true;
            ExportLights = true;
            ExportFaces = true;
            ExportEdges = false;
        }
        /// <summary>
        /// For platforms that should be affected by the values chosen on another platform.
        /// Part of hack for Axogram to copy appropriate settings from Live option.
        /// </summary>
        public virtual void ApplyCustomRunProperties(LiveSync.LiveSyncConnectionType connectionType)
        {
            // This method does nothing on other platforms
        }

    }

    public class OptionsExporter : OptionsBase
    {
        public OptionsExporter()
        {
            // LoadDefaults is virtual and sealed in this class, so this call runs the exporter
            // defaults for textures and strict mode as well.
            LoadDefaults();
            CameraSyncOnStart = false;
            FilePath = string.Empty;
        }

        public string FilePath { get; set; }

        /// <summary>
        /// The 3D view that is exported; set by the command, not stored in the registry.
        /// </summary>
        public View3D MainView3D { get; set; }

        /// <summary>
        /// In case the application has an embedded texture manager, we can collect all the texture slots
        /// and send them for Lordero export
        /// </summary>
        public bool CollectTextures { get; set; }
        public bool EmbedTextures { get; set; }

        public bool StrictMode { get; set; }
        protected sealed override void LoadDefaults()
        {
            base.LoadDefaults();
            CollectTextures = true;
            EmbedTextures = false;
            StrictMode = false;
        }

        /// <summary>
        /// CreateSubKey creates the key if it is missing, so an empty key yields the defaults given
        /// to each GetValue.
        /// </summary>
        public override void LoadFromRegistry(IRegistryProvider registryProvider, OptionsConfiguration configuration)
        {
            try
            {
                using IRegistryKey? rk = registryProvider.CurrentUser.CreateSubKey(configuration.RegistryPath);

                if (rk != null)
                {
                    // Values are stored as DWORD 0/1 or as strings; Convert with the invariant
                    // culture accepts both.
                    InsertionPoint         = Convert.ToInt32(rk.GetValue("InsertionPoint",         0), CultureInfo.InvariantCulture);
                    SkipInteriorDetails    = Convert.ToBoolean(rk.GetValue("SkipInteriorDetails",  0), CultureInfo.InvariantCulture);
                    ExportNodes            = Convert.ToBoolean(rk.GetValue("ExportNodes",          1), CultureInfo.InvariantCulture);
                    ExportLights           = Convert.ToBoolean(rk.GetValue("ExportLights",         1), CultureInfo.InvariantCulture);
                    ExportFaces            = Convert.ToBoolean(rk.GetValue("ExportFaces",          1), CultureInfo.InvariantCulture);
                    ExportEdges            = Convert.ToBoolean(rk.GetValue("ExportEdges",          0), CultureInfo.InvariantCulture);
                    CollectTextures        = Convert.ToBoolean(rk.GetValue("CollectTextures",      1), CultureInfo.InvariantCulture);
                    EmbedTextures          = Convert.ToBoolean(rk.GetValue("EmbedTextures",        0), CultureInfo.InvariantCulture);
                    StrictMode             = Convert.ToBoolean(rk.GetValue("StrictMode",           0), CultureInfo.InvariantCulture);
                }
            }
            catch (Exception)
            {
                // The plugin cannot access the registry, for some strange reason
                // Return the default values instead
            }
        }

        public virtual void SaveToRegistry(IRegistryProvider registryProvider, OptionsConfiguration configuration)
        {
            try
            {
                using IRegistryKey? rk = registryProvider.CurrentUser.CreateSubKey(configuration.RegistryPath, true);

                if (rk != null)
                {
                    // Booleans are stored by SetValue in their string form, which
                    // Convert.ToBoolean reads back.
                    rk.SetValue("InsertionPoint",         InsertionPoint);
                    rk.SetValue("SkipInteriorDetails",    SkipInteriorDetails);
                    rk.SetValue("ExportNodes",            ExportNodes);
                    rk.SetValue("ExportLights",           ExportLights);
                    rk.SetValue("ExportFaces",            ExportFaces);
                    rk.SetValue("ExportEdges",            ExportEdges);
                    rk.SetValue("CollectTextures",        CollectTextures);
                    rk.SetValue("EmbedTextures",          EmbedTextures);
                    rk.SetValue("StrictMode",             StrictMode);
                }
            }
            catch (Exception)
            {
                // The plugin cannot access the registry, for some strange reason
            }
        }
    }
}
