/*
 * Builds the set of web addresses the plugin links to, one variant for Axogram and one for
 * LiveSync, which differ only in their base paths. Each address gets the same query string from
 * GenerateGaTracker, carrying the Revit version and the assembly short version.
 */
using ElraLor.LiveSync.PluginBase;

namespace ElraLor.LiveSync.Revit
{
    public static class RevitEndPoints
    {
        public static EndPoints CreateAxogramEndpoints(RevitVersionInformation revitVersion, LorderoVersionInformation lorderoVersion)
        {
            string strParam = GenerateGaTracker(revitVersion, lorderoVersion);
            // UrlAxogramDownload is the same in both sets and matches UrlPluginDownload here.
            return new EndPoints
            {
                UrlLorderoWww = "https://vendor.example/axogram" + strParam,
                UrlPluginSupport = "https://vendor.example/axogram/support" + strParam,
                UrlPluginDownload = "https://vendor.example/axogram/revit" + strParam,
                UrlAxogramDownload = "https://vendor.example/axogram/revit" + strParam
            };
        }

        public static EndPoints CreateLiveSyncEndpoints(RevitVersionInformation revitVersion, LorderoVersionInformation lorderoVersion)
        {
            string strParam = GenerateGaTracker(revitVersion, lorderoVersion);
            return new EndPoints
            {
                UrlLorderoWww = "https://vendor.example" + strParam,
                UrlPluginSupport = "https://vendor.example/support.html" + strParam,
                UrlPluginDownload = "https://vendor.example/revit-exporters.html" + strParam,
                UrlAxogramDownload = "https://vendor.example/axogram/revit" + strParam
            };
        }

        private static string GenerateGaTracker(RevitVersionInformation revitVersion, LorderoVersionInformation lorderoVersion)
        {
            // Each value is escaped with Uri.EscapeDataString, so spaces become %20 and the fixed
            // campaign text 'Revit LiveSync' is sent as 'Revit%20LiveSync'.
            return $"?utm_source={Uri.EscapeDataString(revitVersion.RevitVersion)}&utm_medium={Uri.EscapeDataString(lorderoVersion.AssemblyShortVersion)}&utm_campaign={Uri.EscapeDataString("Revit LiveSync")}";
        }

    }
}
