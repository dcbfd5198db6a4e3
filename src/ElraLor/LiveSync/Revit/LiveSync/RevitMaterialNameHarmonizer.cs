using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using ElraLor.LiveSync.PluginBase.Export.Materials;
using ElraLor.LiveSync.PluginBase.LiveSync;
using ElraLor.LiveSync.PluginBase.Model;
using ElraLor.LiveSync.Revit.Model;

namespace ElraLor.LiveSync.Revit.LiveSync;

public class RevitMaterialNameHarmonizer: IMaterialNameHarmonizer
{
  /// <summary>
  /// Groups materials by display name and returns one entry per input key; every material id in the
  /// input appears exactly once in the result, and an empty input gives an empty dictionary.
  /// </summary>
  public Dictionary<SceneMaterialId, IMaterialNameHarmonizer.MaterialGrouping> GetMaterialGroups( ImmutableDictionary<SceneMaterialId, MaterialData> materials )
  {
    Dictionary<SceneMaterialId, IMaterialNameHarmonizer.MaterialGrouping> groups = new();

    foreach ( var group in materials.GroupBy( x => x.Value.Name ) )
    {
      var ms = group.ToList();
      // A name used once never needs disambiguation, so its own key is the reference.
      if ( ms.Count == 1 )
      {
        // single material with this name - can use simple name
        var material = ms[ 0 ];
        groups[ material.Key ] = new IMaterialNameHarmonizer.MaterialGrouping()
        {
          UseFullName = false,
          ReferenceMaterial = material.Key
        };
      }
      else
      {
        // multiple materials, all with the same name - use reference source
        var referenceMaterial = ms.OrderBy( x => ((RevitSceneMaterialId) x.Key).LinkId ).First();
        var referenceAppearance = referenceMaterial.Value.Appearance;
        // Appearance is compared with ==, so whether two materials count as identical depends on
        // that type's equality; any single difference forces full names for the whole group.
        if ( ms.All( x => x.Value.Appearance == referenceAppearance ) )
        {
          // all materials with the same name are visually identical - use simple name from the reference material
          var grouping = new IMaterialNameHarmonizer.MaterialGrouping()
          {
            UseFullName = false,
            ReferenceMaterial = referenceMaterial.Key
          };
          // All members share one grouping instance, so they resolve to the reference material's
          // name.
          foreach ( var material in ms )
            groups[ material.Key ] = grouping;
        }
        else
        {
          // some of the materials are different from the others - use full names & distinct numbering
          foreach ( var material in ms )
            groups[ material.Key ] = new IMaterialNameHarmonizer.MaterialGrouping()
            {
              UseFullName = true,
              ReferenceMaterial = material.Key
            };
        }
      }
    }

    return groups;
  }
}
