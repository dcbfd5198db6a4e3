using ElraLor.LiveSync.PluginBase.Model;

namespace ElraLor.LiveSync.Revit.Model;


/// <summary>
/// A scene node id.
/// </summary>
public record ElementSceneId {
    /// <summary>
    /// A native node id.
    /// </summary>
    public long Id { get; init; }


    /// <summary>
    /// Wraps the id into a scene node id.
    /// </summary>
    /// <param name="id">An element scene node id.</param>
    /// <returns>A scene node id.</returns>
    public static implicit operator SceneNodeId( ElementSceneId id )
        => new( id );

    /// <summary>
    /// Unwraps the id.
    /// </summary>
    /// <param name="id">A scene node id.</param>
    /// <returns>An element scene node id.</returns>
    public static explicit operator ElementSceneId( SceneNodeId id )
        => (ElementSceneId) id.Id;
}


/// <summary>
/// A scene node id.
/// </summary>
public record DecalSceneId {
    /// <summary>
    /// A native node id.
    /// </summary>
    public long Id { get; init; }


    /// <summary>
    /// Wraps the id into a scene node id.
    /// </summary>
    /// <param name="id">A decal scene node id.</param>
    /// <returns>A scene node id.</returns>
    public static implicit operator SceneNodeId( DecalSceneId id )
        => new( id );

    /// <summary>
    /// Unwraps the id.
    /// </summary>
    /// <param name="id">A scene node id.</param>
    /// <returns>A decal scene node id.</returns>
    public static explicit operator DecalSceneId( SceneNodeId id )
        => (DecalSceneId) id.Id;
}



/// <summary>
/// A scene node id.
/// </summary>
public record InstanceSceneId {
    /// <summary>
    /// A native node id.
    /// </summary>
    public long Id { get; init; }

    /// <summary>
    /// A index of this instance in his parent family.
    /// </summary>
    public int Index { get; init; }

    /// <summary>
    /// Wraps the id into a scene node id.
    /// </summary>
    /// <param name="id">An instance scene node id.</param>
    /// <returns>A scene node id.</returns>
    public static implicit operator SceneNodeId( InstanceSceneId id )
        => new( id );

    /// <summary>
    /// Unwraps the id.
    /// </summary>
    /// <param name="id">A scene node id.</param>
    /// <returns>An instance scene node id.</returns>
    public static explicit operator InstanceSceneId( SceneNodeId id )
        => (InstanceSceneId) id.Id;
}


/// <summary>
/// A revit exporter scene material id.
/// </summary>
public record RevitSceneMaterialId {
    /// <summary>
    /// A link id.
    /// </summary>
    public long LinkId { get; init; }

    /// <summary>
    /// A native id.
    /// </summary>
    public long Id { get; init; }

    /// <summary>
    /// Wraps the id into a scene material id.
    /// </summary>
    /// <param name="id">A revit scene material id.</param>
    /// <returns>A scene material id.</returns>
    public static implicit operator SceneMaterialId( RevitSceneMaterialId id )
        => new( id );

    /// <summary>
    /// Unwraps the id.
    /// </summary>
    /// <param name="id">A scene material id.</param>
    /// <returns>A revit scene material id.</returns>
    public static explicit operator RevitSceneMaterialId( SceneMaterialId id )
        => (RevitSceneMaterialId) id.Id;
}
