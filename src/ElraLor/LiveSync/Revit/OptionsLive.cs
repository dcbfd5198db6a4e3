/*
 * Holds the live-sync export options, using the OptionsBase defaults except that camera sync on
 * start is enabled. LoadFromRegistry and SaveToRegistry use keys with a 'Live' suffix, plus
 * CameraSyncOnStart, so these values sit beside other settings under the same registry path
 * without clashing. ApplyCustomRunProperties then adjusts options for the Axogram connection. It
 * must run after loading, because loading overwrites the same two properties.
 */
using System;
using System.Globalization;
using ElraLor.Abstractions.Registry;

namespace ElraLor.LiveSync.Revit
{
    public class OptionsLive : OptionsBase
    {
        public OptionsLive()
        {
            LoadDefaults();
        }

        protected sealed override void LoadDefaults()
        {
            base.LoadDefaults();
            // Set after the base defaults so live sessions start with the Revit camera unless the
            // registry says otherwise.
            CameraSyncOnStart = true;
        }

        /// <summary>
        /// Any registry failure leaves the current values, the constructor defaults, in place.
        /// SkipInteriorDetails is not read here, so it keeps its default.
        /// </summary>
        public override void LoadFromRegistry(IRegistryProvider registryProvider, OptionsConfiguration configuration)
        {
            try
            {
                using IRegistryKey? rk = registryProvider.CurrentUser.CreateSubKey(configuration.RegistryPath);

                if (rk != null)
                {
                    InsertionPoint      = Convert.ToInt32(rk.GetValue("InsertionPointLive", 0), CultureInfo.InvariantCulture);
                    ExportNodes         = Convert.ToBoolean(rk.GetValue("ExportNodesLive", 1), CultureInfo.InvariantCulture);
                    ExportLights        = Convert.ToBoolean(rk.GetValue("ExportLightsLive", 1), CultureInfo.InvariantCulture);
                    ExportFaces         = Convert.ToBoolean(rk.GetValue("ExportFacesLive", 1), CultureInfo.InvariantCulture);
                    ExportEdges         = Convert.ToBoolean(rk.GetValue("ExportEdgesLive", 0), CultureInfo.InvariantCulture);
                    CameraSyncOnStart   = Convert.ToBoolean(rk.GetValue("CameraSyncOnStart", 1), CultureInfo.InvariantCulture);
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
                using IRegistryKey? rk = registryProvider.CurrentUser.OpenSubKey(configuration.RegistryPath, true);

                // Writes only when a key was obtained; unlike LoadFromRegistry, this method uses
                // OpenSubKey rather than CreateSubKey.
                if (rk != null)
                {
                    rk.SetValue("InsertionPointLive", InsertionPoint);
                    rk.SetValue("ExportNodesLive", ExportNodes);
                    rk.SetValue("ExportLightsLive", ExportLights);
                    rk.SetValue("ExportFacesLive", ExportFaces);
                    rk.SetValue("ExportEdgesLive", ExportEdges);
                    rk.SetValue("CameraSyncOnStart", CameraSyncOnStart);
                }
            }
            catch (Exception)
            {
                // The plugin cannot access the registry, for some strange reason
            }
        }

        ///<inheritdoc/>
        /// <remarks>
        /// For Axogram - edges are exported and the camera is not synchronized on start.
        /// </remarks>
        public override void ApplyCustomRunProperties(LiveSync.LiveSyncConnectionType connectionType)
        {
            // For Axogram, ExportEdges true and CameraSyncOnStart false replace whatever was
            // loaded; other connection types keep the loaded values.
            if (connectionType == LiveSync.LiveSyncConnectionType.Axogram)
            {
                ExportEdges = true;
                CameraSyncOnStart = false;
            }
        }

    }
}
