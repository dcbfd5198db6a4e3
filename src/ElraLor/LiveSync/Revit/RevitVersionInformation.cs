using Autodesk.Revit.ApplicationServices;

namespace ElraLor.LiveSync.Revit
{
    /// <summary>
    /// Builds two display strings from the running Revit's VersionNumber and VersionBuild: one
    /// prefixed with "Revit", the other the bare number with the build in parentheses.
    /// </summary>
    public class RevitVersionInformation
    {
        public required string RevitVersion { get; init; }

        public required string RevitNumber { get; init; }

        public static RevitVersionInformation Create(ControlledApplication revitApp)
        {
            return new RevitVersionInformation {
                RevitVersion = $"Revit {revitApp.VersionNumber} ({revitApp.VersionBuild})",
                RevitNumber = revitApp.VersionNumber + " (" + revitApp.VersionBuild + ")",
            };
        }
    }
}
