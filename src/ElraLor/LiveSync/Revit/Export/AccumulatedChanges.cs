using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace ElraLor.LiveSync.Revit.Export;

/// <summary>
/// Net effect of several change batches; an id is meant to sit in at most one of the added,
/// modified and removed sets after Combine.
/// </summary>
public class AccumulatedChanges
{
  /// <summary>
  /// Shared instances: their sets are mutable, so callers must not add to them or every later user
  /// sees the change.
  /// </summary>
  static public AccumulatedChanges Everything { get; } = new()
  {
    EverythingMightHaveChanged = true,
    AddedElementIds = [ ],
    ModifiedElementIds = [ ],
    RemovedElementIds = [ ]
  };

  static public AccumulatedChanges Visibilities { get; } = new()
  {
    VisibilitiesMightHaveChanged = true,
    AddedElementIds = [ ],
    ModifiedElementIds = [ ],
    RemovedElementIds = [ ]
  };

  public bool EverythingMightHaveChanged { get; init; }

  public bool VisibilitiesMightHaveChanged { get; init; }

  public required HashSet<ElementId> AddedElementIds { get; init; }

  public required HashSet<ElementId> ModifiedElementIds { get; init; }

  public required HashSet<ElementId> RemovedElementIds { get; init; }

  /// <summary>
  /// Order matters: first is the earlier batch, second the later one. Inputs are not changed; the
  /// first batch's sets are copied before merging.
  /// </summary>
  public static AccumulatedChanges Combine( AccumulatedChanges first, AccumulatedChanges second )
  {
    // A full refresh already covers everything, so the per-element sets and the visibility flag
    // are dropped.
    if ( first.EverythingMightHaveChanged || second.EverythingMightHaveChanged )
      return Everything;

    var addedElementIds = new HashSet<ElementId>( first.AddedElementIds );
    var modifiedElementIds = new HashSet<ElementId>( first.ModifiedElementIds );
    var removedElementIds = new HashSet<ElementId>( first.RemovedElementIds );

    foreach ( var id in second.AddedElementIds )
    {
      // Example: removed in first, added in second, so the id ends up only in modified.
      if ( removedElementIds.Remove( id ) )
      {
        // removed, then added -> treat it as modified instead
        modifiedElementIds.Add( id );
      }
      else if ( ! modifiedElementIds.Contains( id ) )
      {
        // not removed recently, not modified already -> add it
        addedElementIds.Add( id );
      }
    }

    foreach ( var id in second.ModifiedElementIds )
    {
      // An id added in first and modified in second stays only in added, since the add already
      // sends the latest state.
      if ( addedElementIds.Contains( id ) )
      {
        // it's yet to be created, this modification doesn't matter
        continue;
      }

      // make sure the element is not on the "removed" list
      removedElementIds.Remove( id );

      // mark it as modified
      modifiedElementIds.Add( id );
    }

    foreach ( var id in second.RemovedElementIds )
    {
      // Added then removed leaves no trace at all; otherwise the id moves from modified to
      // removed.
      if ( ! addedElementIds.Remove( id ) )
      {
        // it was not added and not removed -> drop from modified and add to removed list
        modifiedElementIds.Remove( id );
        removedElementIds.Add( id );
      }

      // else it was added and now removed -> both cancels out
    }

    return new()
    {
      VisibilitiesMightHaveChanged = first.VisibilitiesMightHaveChanged || second.VisibilitiesMightHaveChanged,
      AddedElementIds = addedElementIds,
      ModifiedElementIds = modifiedElementIds,
      RemovedElementIds = removedElementIds
    };
  }
}
