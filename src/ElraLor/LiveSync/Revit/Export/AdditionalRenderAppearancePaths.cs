/*
 * Reads the Revit.ini file beside the current user's add-ins data folder, through the injected
 * file provider, and returns the '|'-separated entries of AdditionalRenderAppearancePaths under
 * the [Directories] section, or an empty array when the file, section or key is missing.
 */
using System;
using System.IO;
using ElraLor.Abstractions.Files;
using Autodesk.Revit.ApplicationServices;

namespace ElraLor.LiveSync.Revit.Export;

public class AdditionalRenderAppearancePaths
{
  public AdditionalRenderAppearancePaths( ControlledApplication application, IFileProvider fileProvider )
  {
    m_application = application;
    m_fileProvider = fileProvider;
  }

  public string[] GetAdditionalPaths()
  {
    // A null directory makes the lookup fall back to the bare relative name Revit.ini.
    var directory = Path.GetDirectoryName( m_application.CurrentUsersAddinsDataFolderPath );
    var path = Path.Combine( directory ?? "", "Revit.ini" );
    var file = m_fileProvider.GetFileInfo( path );
    if ( ! file.Exists )
      return Array.Empty<string>();

    using var stream = file.CreateReadStream();
    var parser = new IniFileParser();
    var sections = parser.ReadIniFile( stream );
    if ( sections.TryGetValue( "Directories", out var section ) && section.TryGetValue( "AdditionalRenderAppearancePaths", out var value ) )
      return value.Split( '|' );

    return Array.Empty<string>();
  }

  readonly ControlledApplication m_application;
  readonly IFileProvider m_fileProvider;
}
