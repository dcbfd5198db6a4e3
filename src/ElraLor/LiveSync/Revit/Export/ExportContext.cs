/*
 * Turns Revit's custom-export callbacks into a tree of SceneNode objects plus a material table.
 * Revit drives the walk through the Begin/End handlers, and three parallel stacks track where it
 * is: the document (host or link), the scene node under construction, and the Revit element. Each
 * End handler pops its node and attaches it to the new stack top only if it has children or
 * content. Face tessellations are cached per Face and emitted at OnFaceEnd, together with offset
 * decal overlays. Every handler stores its first exception, which makes IsCanceled stop the export
 * and makes GetScene rethrow it.
 */
using System.Collections.Immutable;
using System.Numerics;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using LiveSyncForRevit_2026.Extensions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using ElraLor.LiveSync.PluginBase.Model;
using Microsoft.Extensions.Logging;
using ElraLor.LiveSync.Revit.Model;
using ElraLor.LiveSync.Revit.Export.Materials;

namespace ElraLor.LiveSync.Revit.Export;

/// <summary>
/// Callback sink for one export run. Start must be called before the element callbacks, because
/// they attach finished nodes to the root node that Start pushes.
/// </summary>
public class ExportContext(
    ILogger<ExportContext> logger,
    Document document,
    MaterialExporter materialExporter,
    LightExporter lightExporter,
    Dictionary<SceneNodeId, SceneNode> cachedElements,
    ImmutableDictionary<SceneMaterialId, ElraLor.LiveSync.PluginBase.Export.Materials.MaterialData> cachedMaterials,
    DocumentCoordinateSystem coordinateSystem)
    : IExportContext
{
    /// <summary>
    /// Base offset along the surface normal for decal overlays; OnFaceEnd scales it per decal so
    /// that stacked decals sit at different heights.
    /// </summary>
    public const float DecalDistanceInRevit = 0.013084582f;

    /// <summary>
    /// Tessellations keyed by Revit Face. OnPolymesh fills it while a face is open, OnFaceEnd reads
    /// it, and OnFaceBegin skips faces already present.
    /// </summary>
    private readonly Dictionary<Face, MeshGeometry> cachedMeshes = new ();
    /// <summary>
    /// Prebuilt nodes for host-document elements; OnElementBegin reuses them instead of walking the
    /// element again.
    /// </summary>
    private readonly Dictionary<SceneNodeId, SceneNode> cachedElements = cachedElements;
    private readonly ILogger<ExportContext> logger = logger;
    /// <summary>
    /// Seeded with the host document and the invalid id as its LinkId, so host materials are keyed
    /// apart from those of linked documents.
    /// </summary>
    private readonly Stack<(Document Document, long LinkId)> documentStack = new ([(document, ElementId.InvalidElementId.Value())]);
    private readonly Stack<SceneNode> nodeStack = new ();
    private readonly Stack<Element> elementStack = new();
    private readonly MaterialExporter materialExporter = materialExporter;
    private readonly DocumentCoordinateSystem coordinateSystem = coordinateSystem;
    /// <summary>
    /// Starts with invalid ids, so the first real material from OnMaterial always differs and is
    /// looked up.
    /// </summary>
    private SceneMaterialId currentMaterialUid = new RevitSceneMaterialId {Id = ElementId.InvalidElementId.Value(), LinkId = ElementId.InvalidElementId.Value()};
    /// <summary>
    /// Builder seeded from the incoming material table; OnMaterial and ReadDecals add entries, and
    /// GetScene freezes the result.
    /// </summary>
    private ImmutableDictionary<SceneMaterialId, ElraLor.LiveSync.PluginBase.Export.Materials.MaterialData>.Builder cachedMaterials = cachedMaterials.ToBuilder();
    private Face currentFace;
    private int currentLightIndex;
    private DecalInstance[] currentDecals;
    /// <summary>
    /// Geometry options that request non-visible objects and references; OnViewBegin assigns the
    /// exported view to them.
    /// </summary>
    private readonly Options geometryOptions = document.Application.Create.NewGeometryOptions().With(it =>
    {
        it.IncludeNonVisibleObjects = true;
        it.ComputeReferences = true;
    });
    private readonly LightExporter lightExporter = lightExporter;
    /// <summary>
    /// Holds only the first failure (every catch uses ??=), so later errors from the cascade cannot
    /// hide the original cause.
    /// </summary>
    private ExceptionDispatchInfo? innerException;

    /// <summary>
    /// Rethrows any captured failure with its original stack trace. Otherwise it returns the stack
    /// top, which is the root once every Begin has been matched by its End.
    /// </summary>
    public (SceneNode Scene, ImmutableDictionary<SceneMaterialId, ElraLor.LiveSync.PluginBase.Export.Materials.MaterialData> Materials) GetScene()
    {
        innerException?.Throw();
        return (nodeStack.Peek(), cachedMaterials.ToImmutable());
    }

    public bool Start()
    {
        try
        {
            // Scale scene geometry to stardard meters and convert from Z-up to Y-Up
            var defaultToMeters = Matrix4x4.CreateScale(0.3048f) * RevitCoordinateSystem.SwapYZ;

            // Map scene from document to global coordinates
            var documentTransform = GetProjectTransform(documentStack.Peek().Document, coordinateSystem);
            
            nodeStack.Push(new SceneNode {Id = new SpecialSceneId { Name = "Root" }, Transform = documentTransform * defaultToMeters});

            return true;
        } catch ( Exception exception)
        {
            innerException ??= ExceptionDispatchInfo.Capture(exception);
            return false;
        }
    }

    /// <summary>
    /// Builds the matrix that maps document coordinates into the frame chosen by coordinateSystem.
    /// Both Origin modes return before any base-point lookup. BasePoint uses the project base
    /// point. Every other value uses the survey point.
    /// </summary>
    public static Matrix4x4 GetProjectTransform(Document document, DocumentCoordinateSystem coordinateSystem)
    {
        switch (coordinateSystem)
        {
            case DocumentCoordinateSystem.Origin:
            {
                return Matrix4x4.Identity;
            }
            case DocumentCoordinateSystem.OriginWithNorthAngle:
            {
                // A missing base point or angle parameter falls back to 0, which gives an identity
                // rotation.
                var trueNorth = BasePoint.GetProjectBasePoint(document)?.get_Parameter(BuiltInParameter.BASEPOINT_ANGLETON_PARAM)?.AsDouble() ?? 0;
                return Matrix4x4.CreateRotationZ((float)-trueNorth);
            }
        }

        // If the chosen point does not exist, coordinates pass through unchanged.
        BasePoint? basePoint = coordinateSystem == DocumentCoordinateSystem.BasePoint ? BasePoint.GetProjectBasePoint(document) : BasePoint.GetSurveyPoint(document);
        if (basePoint == null)
        {
            return Matrix4x4.Identity;
        }

        double angleToTrueNorth = 0;
        var angleParameter = basePoint.get_Parameter(BuiltInParameter.BASEPOINT_ANGLETON_PARAM);
        if (angleParameter != null)
        {
            angleToTrueNorth = angleParameter.AsDouble();
        }
        // The point's location becomes a transform built from east/west, north/south, elevation
        // and the negated true-north angle.
        var baseTransform = GetTransformFromLocation(basePoint.get_Parameter(BuiltInParameter.BASEPOINT_EASTWEST_PARAM).AsDouble(),
            basePoint.get_Parameter(BuiltInParameter.BASEPOINT_NORTHSOUTH_PARAM).AsDouble(),
            basePoint.get_Parameter(BuiltInParameter.BASEPOINT_ELEVATION_PARAM).AsDouble(),
            -angleToTrueNorth);

        Matrix4x4 projectTransform = Matrix4x4.Identity;
        // The active project location's position at the internal origin gives the
        // project-to-shared transform; without a location it stays identity.
        if (document.ActiveProjectLocation != null)
        {
            var projectPosition = document.ActiveProjectLocation.GetProjectPosition(XYZ.Zero);
            projectTransform = GetTransformFromLocation(projectPosition.EastWest, projectPosition.NorthSouth, projectPosition.Elevation, projectPosition.Angle);
        }
        
        // The point's transform is inverted so that the point becomes the new origin. A singular
        // matrix (for example from NaN parameters) aborts with an exception.
        if (!Matrix4x4.Invert(baseTransform, out var baseTransformInverted))
        {
            throw new ApplicationException("Failed to invert base point transformation");
        }
        
        // Row-vector order: the project location transform is applied first, then the inverse of
        // the point transform.
        return projectTransform * baseTransformInverted;
    }


    /// <summary>
    /// Rotation about Z is applied first, then the translation, because the product uses row-vector
    /// order.
    /// </summary>
    private static Matrix4x4 GetTransformFromLocation(double eastWest, double northSouth, double elevation, double northAngle)
    {
        var rotation = Matrix4x4.CreateRotationZ((float) northAngle);
        var translation = Matrix4x4.CreateTranslation(new Vector3((float) eastWest, (float) northSouth, (float) elevation));
        return rotation * translation;
    }

    public  void Finish()
    {
    }

    /// <summary>
    /// Revit polls this, so the first captured exception ends the export.
    /// </summary>
    public bool IsCanceled() => innerException != null;

    public RenderNodeAction OnViewBegin(ViewNode node)
    {
        try
        {
            var view = (View) documentStack.Peek().Document.GetElement(node.ViewId);
            // The exported view is attached to the shared geometry options.
            geometryOptions.View = view;
            return RenderNodeAction.Proceed;
        } catch ( Exception exception)
        {
            innerException ??= ExceptionDispatchInfo.Capture(exception);
            return RenderNodeAction.Skip;
        }
    }

    public void OnViewEnd(ElementId elementId)
    {
    }

    public RenderNodeAction OnElementBegin(ElementId elementId)
    {
        try
        {
            var element = documentStack.Peek().Document.GetElement(elementId);

            elementStack.Push(element);
                
            // The cache is used only while no link is open, because its keys carry element ids
            // from the host document alone. A cached node is pushed so that OnElementEnd can pop
            // it and attach it again.
            if (documentStack.Count == 1 && cachedElements.TryGetValue(new ElementSceneId {Id = elementId.Value()}, out var cachedNode))
            {
                nodeStack.Push(cachedNode);
                return RenderNodeAction.Skip;    
            }

            // The node is pushed before the skip check, so a skipped element still has an entry on
            // the stack.
            var node = new SceneNode
            {
                Id = new ElementSceneId { Id = elementId.Value() },
                Transform = Matrix4x4.Identity,
                Category = GetRelevantCategory(element)
            };
        
            nodeStack.Push(node);

            if (ShouldSkipElement(element))
            {
                return RenderNodeAction.Skip;    
            }

            // Light numbering restarts for each element; OnLight uses it to build per-element
            // persistent ids.
            currentLightIndex = 0;
            return RenderNodeAction.Proceed;

        } catch ( Exception exception)
        {
            innerException ??= ExceptionDispatchInfo.Capture(exception);
            return RenderNodeAction.Skip;
        }
    }

    private bool ShouldSkipElement(Element element)
    {
        if (element is Autodesk.Revit.DB.Level) return true;
        if (element.IsTransient) return true;
        return false;
    }
    /// <summary>
    /// Annotation-like categories are tagged Markup, except ModelText. Elements with no category,
    /// and every other category, count as Model.
    /// </summary>
    private RelevantCategory GetRelevantCategory(Element element)
    {
        var category = (BuiltInCategory?)element.Category?.Id.Value();
        if (category != null)
        {
            switch (category)
            {
                case BuiltInCategory.OST_Dimensions:
                case BuiltInCategory.OST_AreaSchemeLines:
                case BuiltInCategory.OST_Viewers:
                case BuiltInCategory.OST_Cameras:
                case BuiltInCategory.OST_RvtLinks:
                case BuiltInCategory.OST_Levels:
                case BuiltInCategory.OST_SectionBox:
                case BuiltInCategory.OST_Grids:
                case BuiltInCategory.OST_Lines:
                case BuiltInCategory.OST_Scope_Boxes:
                case BuiltInCategory.OST_Views:
                case BuiltInCategory.OST_VectorElement:
                    if (element is not ModelText) return RelevantCategory.Markup;
                    break;
            }
        }

        return RelevantCategory.Model;
    }

    public void OnElementEnd(ElementId elementId)
    {
        try
        {
            // The element stack is popped first, so it stays balanced even if the node handling
            // below throws.
            elementStack.Pop();
            var node = nodeStack.Pop();
            var parentChildren = nodeStack.Peek().Children;
            // Nodes with no children and no content are dropped. The parent is keyed by node Id,
            // so a repeated id replaces the earlier entry.
            if (node.Children.Count > 0 || node.Content.Count > 0)
            {
                parentChildren[node.Id] = node;    
            }
        } catch ( Exception exception)
        {
            innerException ??= ExceptionDispatchInfo.Capture(exception);
        }
    }

    public RenderNodeAction OnInstanceBegin(InstanceNode node)
    {
        try
        {
            // The instance transform becomes the node's local transform; OnPolymesh emits geometry
            // relative to it.
            var transform = MathHelper.TransformToMatrix4X4(node.GetTransform() );
            var currentNode = nodeStack.Peek();
            // The index is the parent's current child count, so two instances of the same symbol
            // under one parent get different ids as long as the first was kept.
            var index = currentNode.Children.Count;
            var child = new SceneNode
            {
                Id = new InstanceSceneId(){Id = node.SymbolId().Value(), Index = index},
                Transform = transform
            };
            nodeStack.Push(child);
            return RenderNodeAction.Proceed;

        } catch ( Exception exception)
        {
            innerException ??= ExceptionDispatchInfo.Capture(exception);
            return RenderNodeAction.Skip;
        }
    }

    /// <summary>
    /// Snaps the clipped coordinate of a new cut vertex onto the clip boundary.
    /// </summary>
    private delegate void UvAdjustment(ref Vector2 uv);

    /// <summary>
    /// Builds a decal overlay from a face mesh. It moves each point along its normalized normal,
    /// maps UVs into the decal's unit square, and clips the mesh to 0..1 on both axes. It returns
    /// null when nothing remains.
    /// </summary>
    internal static MeshGeometry? ProcessDecalGeometry(MeshGeometry geometry, DecalInstance decal, float distanceToSurface)
    {
        // Each point is moved along its own normal, so curved faces get a parallel overlay
        // surface.
        var points = Enumerable.Range(0, geometry.Points.Length).Select(i => geometry.Points[i] + Vector3.Normalize(geometry.Normals[i]) * distanceToSurface).ToArray();
        var uDir = decal.BottomRight - decal.BottomLeft;
        // Dividing by the squared length gives a dot product of 1 at BottomRight. Example:
        // BottomLeft (0,0), BottomRight (2,0), TopLeft (0,4) gives uDirScaled (0.5,0) and
        // vDirScaled (0,0.25). Face UV (1,2) then maps to decal UV (0.5,0.5).
        var uDirScaled = uDir / Vector2.Dot(uDir, uDir);
        var vDir = decal.TopLeft - decal.BottomLeft;
        var vDirScaled = vDir / Vector2.Dot(vDir, vDir);
        var uvOrigin = decal.BottomLeft;
        var uvRemapped = geometry.UVs.Select(uv =>
        {
            var offset = uv - uvOrigin;
            var newU = Vector2.Dot(offset, uDirScaled);
            var newV = Vector2.Dot(offset, vDirScaled);
            return new Vector2(newU, newV);
        }).ToArray();
        var remapped = new MeshGeometry
        {
            Points = points,
            Normals = geometry.Normals,
            UVs = uvRemapped,
            Indices = geometry.Indices,
            IsDoubleSided = geometry.IsDoubleSided
        };

        // Cut off decal subtriangles if they lie outside the range 0..1
        remapped = CutNegativeGeometry(remapped, remapped.UVs.Select(x => (double)x.X).ToArray(), (ref Vector2 uv) => uv.X = 0);
        remapped = CutNegativeGeometry(remapped, remapped.UVs.Select(x => 1d - x.X).ToArray(), (ref Vector2 uv) => uv.X = 1);
        remapped = CutNegativeGeometry(remapped, remapped.UVs.Select(x => (double)x.Y).ToArray(), (ref Vector2 uv) => uv.Y = 0);
        remapped = CutNegativeGeometry(remapped, remapped.UVs.Select(x => 1d - x.Y).ToArray(), (ref Vector2 uv) => uv.Y = 1);

        return remapped.Indices.Length == 0 ? null : remapped;
    }

    /// <summary>
    /// Clips a triangle mesh against the zero level of a per-vertex distance and keeps the
    /// non-negative side. Output vertices are shared through indexMapping, so neighboring triangles
    /// reuse the same original and cut vertices.
    /// </summary>
    private static MeshGeometry CutNegativeGeometry(MeshGeometry geometry, double[] distance, UvAdjustment uvRoundAfterCut)
    {
        int numVertices = geometry.Points.Length;
        // Keys are (-1, i) for a copied original vertex and a sorted (start, end) pair for a cut
        // on an edge. Every new key appends exactly one vertex, so the key count is always the
        // next output index.
        Dictionary<(int Start, int End), int> indexMapping = new();

        // Unprocesed vertices are registered directly
        List<Vector3> points = new (numVertices);
        List<Vector3> normals = new (numVertices);
        List<Vector2> uvs = new (numVertices);
        int WriteOriginalPoint(int i)
        {
            if (indexMapping.TryGetValue((-1, i), out var retIndex))
            {
                return retIndex;
            }
            retIndex = indexMapping.Count;
            indexMapping[(-1, i)] = retIndex;
            points.Add(geometry.Points[i]);
            normals.Add(geometry.Normals[i]);
            uvs.Add(geometry.UVs[i]);
            return retIndex;
        }
        // Points inside between unprocessed points are linearly interpolated and registered into the arrays
        int WriteCutPoint(int start, int end)
        {
            // The endpoints are ordered so that both triangles sharing an edge find the same cut
            // vertex.
            if (end < start)
            {
                (start, end) = (end, start);
            }
            if (indexMapping.TryGetValue((start, end), out var retIndex))
            {
                return retIndex;
            }
            retIndex = indexMapping.Count;
            indexMapping[(start, end)] = retIndex;
            // Computing linear interpolation between both existing points
            var lenDiff = distance[start] - distance[end];
            var startScale = (float)(-distance[end] / lenDiff);
            var endScale =(float)(distance[start] / lenDiff);
            points.Add(geometry.Points[start] * startScale + geometry.Points[end] * endScale);
            // Normals are blended with the same weights as the points.
            normals.Add(geometry.Normals[start] * startScale + geometry.Normals[end] * endScale);
            {
                var uv = geometry.UVs[start] * startScale + geometry.UVs[end] * endScale;
                uvRoundAfterCut(ref uv);
                uvs.Add(uv);
            }
            // End of processing uv rounds
            return retIndex;
        }

        // Iterate over triangles
        List<int> indices = new(geometry.Indices.Length);
        // Indices are read as consecutive triples; a trailing incomplete triple is ignored.
        for (int i = 2; i < geometry.Indices.Length; i += 3)
        {
            int iv0 = geometry.Indices[i - 2];
            int iv1 = geometry.Indices[i - 1];
            int iv2 = geometry.Indices[i];
            var d0 = distance[iv0];
            var d1 = distance[iv1];
            var d2 = distance[iv2];

            // When all vertices exceed the drawing boundaries, no output at all is written
            if (d0 <= 0 && d1 <= 0 && d2 <= 0) continue;

            // When no vertex exceeds the drawing boundaries, the triangle is copied as is
            if (d0 >= 0 && d1 >= 0 && d2 >= 0)
            {
                int o0 = WriteOriginalPoint(iv0);
                int o1 = WriteOriginalPoint(iv1);
                int o2 = WriteOriginalPoint(iv2);
                indices.Add(o0);
                indices.Add(o1);
                indices.Add(o2);
                continue;
            }

            // One or two outside vertices are replaced by linearly interpolate path yielding three or four new vertices
            bool positive1 = d0 > 0;
            bool positive2 = d1 > 0;
            bool positive3 = d2 > 0;
            int numPositives = (positive1 ? 1 : 0) + (positive2 ? 1 : 0) + (positive3 ? 1 : 0);
            if (numPositives == 1)
            {
                // The triple is rotated so that the single positive vertex lands in iv0. Rotation
                // keeps the winding order.
                if (positive2)
                {
                    (iv0, iv1, iv2) = (iv1, iv2, iv0);
                }
                else if (positive3)
                {
                    (iv0, iv1, iv2) = (iv2, iv0, iv1);
                }

                int o0 = WriteOriginalPoint(iv0);
                // An edge ending exactly at zero already has its crossing at that vertex, so the
                // vertex is copied instead of cutting the edge.
                int o1 = (distance[iv1] == 0) ? WriteOriginalPoint(iv1) : WriteCutPoint(iv0, iv1);
                int o2 = (distance[iv2] == 0) ? WriteOriginalPoint(iv2) : WriteCutPoint(iv0, iv2);
                indices.Add(o0);
                indices.Add(o1);
                indices.Add(o2);
                continue;
            }
            if (numPositives == 2)
            {
                // The triple is rotated so that the single non-positive vertex lands in iv0,
                // leaving iv1 and iv2 strictly positive.
                if (!positive2)
                {
                    (iv0, iv1, iv2) = (iv1, iv2, iv0);
                }
                else if (!positive3)
                {
                    (iv0, iv1, iv2) = (iv2, iv0, iv1);
                }

                int u0 = WriteOriginalPoint(iv1);
                int u1 = WriteOriginalPoint(iv2);
                int u2 = WriteCutPoint(iv0, iv1);
                int u3 = WriteCutPoint(iv0, iv2);
                // The remaining quad (iv1, iv2, cut on iv0-iv2, cut on iv0-iv1) is split into two
                // triangles with the original winding.
                indices.Add(u0);
                indices.Add(u1);
                indices.Add(u3);
                indices.Add(u3);
                indices.Add(u2);
                indices.Add(u0);
                continue;
            }
        }

        return new MeshGeometry
        {
            Points = points.ToArray(),
            Normals = normals.ToArray(),
            UVs = uvs.ToArray(),
            Indices = indices.ToArray(),
            IsDoubleSided = geometry.IsDoubleSided
        };
    }

    public void OnInstanceEnd(InstanceNode node)
    {
        // Searches the subtree recursively for any MeshInstance; lights alone do not count.
        bool HasGeometry(SceneNode x)
        {
            if (x.Content.OfType<MeshInstance>().Any())
                return true;

            return x.Children.Values.Any(HasGeometry);
        }

        try
        {
            var currentNode = nodeStack.Pop();
            // Uses Add, unlike OnElementEnd's indexer, so a second child with the same id under
            // one parent throws and stops the export.
            if (currentNode.Children.Count > 0 || currentNode.Content.Count > 0) nodeStack.Peek().Children.Add(currentNode.Id, currentNode);
            if (HasGeometry(currentNode))
            {
                // The marker goes onto the node object already attached to the parent, so it
                // appears in the final tree.
                currentNode.Content.Add(NodeMarker.Instance);
            }

        } catch ( Exception exception)
        {
            innerException ??= ExceptionDispatchInfo.Capture(exception);
        }
    }

    public RenderNodeAction OnLinkBegin(LinkNode node)
    {
        try
        {
            var doc = node.GetDocument();
            
            // The linked document becomes current, so element lookups and material LinkIds resolve
            // inside the link until OnLinkEnd.
            documentStack.Push((doc, node.SymbolId().Value()));
            var transform = MathHelper.TransformToMatrix4X4(node.GetTransform() );
            var current = new SceneNode
            {
                Id = new SpecialSceneId(){Name ="Link-"+Guid.NewGuid()},
                Transform = transform
            };
            
            nodeStack.Push(current);
            
            return RenderNodeAction.Proceed;
        } catch ( Exception exception)
        {
            innerException ??= ExceptionDispatchInfo.Capture(exception);
            return RenderNodeAction.Skip;
        }
    }

    public void OnLinkEnd(LinkNode node)
    {
        try
        {
            // The link document is popped before the node, so the document stack is restored even
            // if attaching the node fails.
            documentStack.Pop();
            var currentNode = nodeStack.Pop();
            if (currentNode.Children.Count > 0 || currentNode.Content.Count > 0) nodeStack.Peek().Children.Add(currentNode.Id, currentNode);
        } catch ( Exception exception)
        {
            innerException ??= ExceptionDispatchInfo.Capture(exception);
        }
    }

    /// <summary>
    /// A decal placement read from an appearance asset. The corners are in the host face's UV
    /// space, and Material keys the decal material in the material table.
    /// </summary>
    internal class DecalInstance
    {
        public required SceneMaterialId Material { get; init; }
        public required ElementId DecalInstanceId { get; init; }
        public Vector2 TopLeft { get; init; }
        public Vector2 TopRight { get; init; }
        public Vector2 BottomLeft { get; init; }
        public Vector2 BottomRight { get; init; }
    }

    public RenderNodeAction OnFaceBegin(FaceNode node)
    {
        try
        {
            currentFace = node.GetFace();
            // The face was tessellated earlier, so its polymesh is skipped and OnFaceEnd reuses
            // the cached mesh.
            if (cachedMeshes.ContainsKey(currentFace))
            {
                return RenderNodeAction.Skip;
            }

            return RenderNodeAction.Proceed;
        } catch ( Exception exception)
        {
            innerException ??= ExceptionDispatchInfo.Capture(exception);
            return RenderNodeAction.Skip;
        }
    }

    public void OnFaceEnd(FaceNode node)
    {
        try
        {
            if (cachedMeshes.TryGetValue(currentFace, out var mesh))
            {
                // Write decal pseudo-nodes after each quad sub-mesh.
                var lastNode = nodeStack.Peek();
                // The face mesh takes the material from the most recent OnMaterial call.
                lastNode.Content.Add(new MeshInstance{Geometry = mesh, MaterialId = currentMaterialUid});

                if (currentDecals != null)
                {
                    for (int i = 0; i < currentDecals.Length; i++)
                    {
                        var decal = currentDecals[i];
                        // Each later decal sits further out: i = 0, 1, 2 gives multipliers 1.0,
                        // 1.125 and 1.25 of the base offset.
                        var depthIndex = 0.125f * (8 + i);
                        var processedMesh = ProcessDecalGeometry(mesh, decal, DecalDistanceInRevit * depthIndex);
                        if (processedMesh == null)
                        {
                            continue;
                        }
                        var decalId = new DecalSceneId
                        {
                            Id = decal.DecalInstanceId.Value()
                        };
                        SceneNode decalNode = new SceneNode
                        {
                            Transform = Matrix4x4.Identity,
                            Id = decalId,
                            Content = { new MeshInstance { Geometry = processedMesh, MaterialId = decal.Material } }
                        };
                        // Keyed by decal instance id, so a later face with the same decal on this
                        // node replaces the earlier entry.
                        lastNode.Children[decalId] = decalNode;
                    }
                }
            }
            // Cleared so that polymeshes arriving outside a face go straight into the node's
            // content.
            currentFace = null;
        } catch ( Exception exception)
        {
            innerException ??= ExceptionDispatchInfo.Capture(exception);
        }
    }

    public void OnRPC(RPCNode node)
    {
    }

    public void OnLight(LightNode node)
    {
        try
        {
            var transform = MathHelper.TransformToMatrix4X4(node.GetTransform() );
            var asset = node.GetAsset();
            // The light belongs to the innermost open element; ElementAt(1) below means the
            // element one level beneath it.
            var element = elementStack.Peek();
            if (logger.IsEnabled(LogLevel.Trace))
            {
                logger.LogTrace("OnLight: {asset}", asset.Dump());    
            }
            var l = lightExporter.ExportLight(asset, element.Name);
            if (l != null)
            {
                // Example: element "E" with its second light gives "E/1". Inside a link instance
                // that is the only outer element, it becomes "L/E/1", where L is the link
                // instance's UniqueId.
                var persistentId = element.UniqueId + "/" + currentLightIndex;
                if (elementStack.Count == 2 && elementStack.ElementAt(1) is RevitLinkInstance linkInstance)
                {
                    persistentId = linkInstance.UniqueId + "/" + persistentId;
                }
                nodeStack.Peek().Content.Add(new LightInstance {Transform = transform, Light = l, PersistentId = persistentId});    
            }
            // The counter advances even when no light is exported, so ids follow the light's
            // position within the element.
            currentLightIndex++;
        } catch ( Exception exception)
        {
            innerException ??= ExceptionDispatchInfo.Capture(exception);
        }
    }

    

    public void OnMaterial(MaterialNode node)
    {
        try
        {
            // The invalid id selects the exporter's default material and leaves the decal state
            // unchanged.
            if (node.MaterialId == ElementId.InvalidElementId)
            {
                currentMaterialUid = MaterialExporter.DefaultMaterialId;
                return;
            }
            // Including LinkId keeps the same material id from different documents in separate
            // cache entries.
            var matUid = new RevitSceneMaterialId {Id = node.MaterialId.Value(), LinkId = documentStack.Peek().LinkId};
            if (node.HasOverriddenAppearance)
            {
                var appearance = node.GetAppearanceOverride();
                // Decals are read on every override, even when the material id matches the current
                // one, because each face's override can differ.
                currentDecals = ReadDecals(appearance);
                foreach (var d in currentDecals)
                {
                    logger.LogTrace($"Decal: {d.Material} {d.TopLeft}/{d.TopRight}/{d.BottomLeft}/{d.BottomRight}");
                }
            }
            else
            {
                currentDecals = null;
            }

            if (currentMaterialUid == matUid)
            {
                return;
            }

            currentMaterialUid = matUid;
            // Each material key is loaded once per run. A failed load caches the default material,
            // so the failure is logged only once.
            if (!cachedMaterials.ContainsKey(matUid))
            {
                try
                {
                    var doc = documentStack.Peek().Document;
                    var material = (Autodesk.Revit.DB.Material) doc.GetElement(node.MaterialId);
                    var appearance = node.GetAppearance();
                    if (logger.IsEnabled(LogLevel.Trace))
                    {
                        logger.LogTrace("OnMaterial {name}: {appearance}", material.Name, appearance.Dump());
                    }
                    var materialData = materialExporter.LoadAppearanceMaterial(appearance, material, doc);
                    cachedMaterials[matUid] = materialData;
                }
                catch ( Exception e )
                {
                    logger.LogError(e, $"ExportContext.OnMaterial({matUid}) failed");
                    cachedMaterials[matUid] = MaterialExporter.DefaultMaterial;
                }
            }
        } catch ( Exception exception)
        {
            innerException ??= ExceptionDispatchInfo.Capture(exception);
        }
    }

    /// <summary>
    /// Walks the chain of appearance assets linked through surface_material. It collects one decal
    /// per level that has a decal-1 asset, a decal element and its type, and stops at the first
    /// level missing any of these.
    /// </summary>
    private DecalInstance[] ReadDecals(Asset appearance)
    {
        var ret = new List<DecalInstance>();
        var doc = documentStack.Peek().Document;
        for (; appearance != null; appearance = appearance.Get("surface_material")?.GetSingleConnectedAsset())
        {
            var decalAppearance = appearance.Get("decal-1")?.GetSingleConnectedAsset();
            if (decalAppearance == null) break;
            var decalInstanceId = appearance.Get("decalelementId")?.AsElementId() ?? ElementId.InvalidElementId;
            var decalInstance = doc.GetElement(decalInstanceId);
            if (decalInstance == null) break;
            var decalType = (ElementType) doc.GetElement(decalInstance.GetTypeId());
            if (decalType == null) break;
            // Decal materials are keyed by the decal type, so all instances of one type share a
            // material entry.
            var matUid = new RevitSceneMaterialId {Id = decalType.Id.Value(), LinkId = documentStack.Peek().LinkId};
            if (!cachedMaterials.ContainsKey(matUid))
            {
                try
                {
                    if (logger.IsEnabled(LogLevel.Trace))
                    {
                        logger.LogTrace("ReadDecal {name}: {appearance}", decalType.Name, decalAppearance.Dump());    
                    }
                    
                    var materialData = materialExporter.LoadDecalMaterial(decalAppearance, decalType, doc);
                    cachedMaterials[matUid] = materialData;
                }
                catch ( Exception e )
                {
                    logger.LogError(e, $"ExportContext.ReadDecals({matUid}) failed");
                    cachedMaterials[matUid] = MaterialExporter.DefaultMaterial;
                }
            }
            var decal = new DecalInstance
            {
                Material = matUid,
                DecalInstanceId = decalInstance.Id,
                TopLeft = appearance.Get("top_left-1")?.AsVector2() ?? Vector2.Zero,
                TopRight = appearance.Get("top_right-1")?.AsVector2() ?? Vector2.Zero,
                BottomLeft = appearance.Get("bottom_left-1")?.AsVector2() ?? Vector2.Zero,
                BottomRight = appearance.Get("bottom_right-1")?.AsVector2() ?? Vector2.Zero
            };
            ret.Add(decal);
        }

        return ret.ToArray();
    }

    public void OnPolymesh(PolymeshTopology node)
    {
        // These local readers match the internal static Read* helpers below.
        Vector2[] GetUvs(PolymeshTopology topology)
        {
            var revitUvs = CollectionsMarshal.AsSpan((List<UV>)topology.GetUVs());
            var uvs = new Vector2[revitUvs.Length];
            for (int i = 0; i < revitUvs.Length; i++)
            {
                uvs[i] = MathHelper.ToVector(revitUvs[i]);
            }

            return uvs;
        }

        int[] GetIndices(PolymeshTopology topology)
        {
            var revitIndices = CollectionsMarshal.AsSpan((List<PolymeshFacet>)topology.GetFacets());
            var indices = new int[revitIndices.Length * 3];
            for (int i = 0; i < revitIndices.Length; i++)
            {
                var facet = revitIndices[i];
                // V3 and V2 are swapped, which reverses the winding of every facet.
                indices[3 * i] = facet.V1;
                indices[3 * i + 1] = facet.V3;
                indices[3 * i + 2] = facet.V2;
            }

            return indices;
        }

        Vector3[] GetNormalsAtEachPoint(PolymeshTopology topology)
        {
            var revitNormals = CollectionsMarshal.AsSpan((List<XYZ>)topology.GetNormals());
            var normals = new Vector3[revitNormals.Length];
            for (int i = 0; i < revitNormals.Length; i++)
            {
                normals[i] = MathHelper.ToVector(revitNormals[i]);
            }

            return normals;
        }

        Vector3[] GetNormalsOnePerFace(Vector3 normal, int numPoints)
        {
            var normals = new Vector3[numPoints];
            for (int i = 0; i < numPoints; i++)
            {
                normals[i] = normal;
            }

            return normals;
        }

        try
        {
            var points = ReadVertices(node);
            var uvs = GetUvs(node);
            var indices = GetIndices(node);
            Vector3[] normals;
            switch (node.DistributionOfNormals)
            {
                case DistributionOfNormals.AtEachPoint:
                    normals = GetNormalsAtEachPoint(node);
                    break;
                case DistributionOfNormals.OnePerFace:
                    // OnePerFace copies normal 0 to every point.
                    normals = GetNormalsOnePerFace(MathHelper.ToVector(node.GetNormal(0)), points.Length);
                    break;
                case DistributionOfNormals.OnEachFacet:
                    // With one normal per facet, vertices are unwelded so that each corner gets
                    // its facet's normal. The ref arguments replace points, UVs and indices.
                    normals = ReadNormalsOnFaceCorners(node, ref indices, ref points, ref uvs);
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            var mesh = new MeshGeometry
            {
                Points = points,
                Normals = normals,
                UVs = uvs,
                Indices = indices,
                IsDoubleSided = currentFace is not { IsTwoSided: false }
            };

            // Geometry outside a face goes straight into the node. Face geometry is stored for
            // OnFaceEnd, which adds it together with its decals.
            if (currentFace == null)
            {
                nodeStack.Peek().Content.Add( new MeshInstance
                {
                    Geometry = mesh,
                    MaterialId = currentMaterialUid
                } );
            }
            else
            {
                cachedMeshes[currentFace] = mesh;
            }
        } catch ( Exception exception)
        {
            innerException ??= ExceptionDispatchInfo.Capture(exception);
        }
    }

    /// <summary>
    /// Converts the polymesh points to Vector3 in their original order.
    /// </summary>
    internal static Vector3[] ReadVertices(PolymeshTopology node)
    {
        var revitVertices = CollectionsMarshal.AsSpan((List<XYZ>)node.GetPoints());
        var vertices = new Vector3[revitVertices.Length];
        for (int i = 0; i < revitVertices.Length; i++)
        {
            vertices[i] = MathHelper.ToVector(revitVertices[i]);
        }

        return vertices;
    }

    internal static Vector2[] ReadUvs(PolymeshTopology node)
    {
        var revitUvs = CollectionsMarshal.AsSpan((List<UV>)node.GetUVs());
        var uvs = new Vector2[revitUvs.Length];
        for (int i = 0; i < revitUvs.Length; i++)
        {
            uvs[i] = MathHelper.ToVector(revitUvs[i]);
        }

        return uvs;
    }

    /// <summary>
    /// Produces three indices per facet with V2 and V3 swapped, so each facet's winding is
    /// reversed.
    /// </summary>
    internal static int[] ReadIndices(PolymeshTopology node)
    {
        var revitIndices = CollectionsMarshal.AsSpan((List<PolymeshFacet>)node.GetFacets());
        var indices = new int[revitIndices.Length * 3];
        for (int i = 0; i < revitIndices.Length; i++)
        {
            var facet = revitIndices[i];
            indices[3 * i] = facet.V1;
            indices[3 * i + 1] = facet.V3;
            indices[3 * i + 2] = facet.V2;
        }

        return indices;
    }

    internal static Vector3[] ReadNormalsAtEachPoint(PolymeshTopology node)
    {
        var revitNormals = CollectionsMarshal.AsSpan((List<XYZ>)node.GetNormals());
        var normals = new Vector3[revitNormals.Length];
        for (int i = 0; i < revitNormals.Length; i++)
        {
            normals[i] = MathHelper.ToVector(revitNormals[i]);
        }

        return normals;
    }

    /// <summary>
    /// Repeats a single normal for every point.
    /// </summary>
    internal static Vector3[] ReadNormalsOnePerFace(Vector3 normal, int numPoints)
    {
        var normals = new Vector3[numPoints];
        for (int i = 0; i < numPoints; i++)
        {
            normals[i] = normal;
        }

        return normals;
    }

    /// <summary>
    /// Expands a facet-normal mesh into separate corners. Example: 2 facets give 6 normals (each
    /// facet normal three times), 6 points and UVs copied from the corner indices, and indices
    /// 0..5.
    /// </summary>
    internal static Vector3[] ReadNormalsOnFaceCorners(PolymeshTopology node, ref int[] indices, ref Vector3[] points, ref Vector2[] uvs)
    {
        var revitNormals = CollectionsMarshal.AsSpan((List<XYZ>)node.GetNormals());
        var normals = new Vector3[revitNormals.Length *3];
        for (int i = 0; i < revitNormals.Length; i++)
        {
            Vector3 vector = MathHelper.ToVector(revitNormals[i]);

            normals[i * 3] = vector;
            normals[i * 3 + 1] = vector;
            normals[i * 3 + 2] = vector;
        }

        points = RemapArray(indices, points);
        uvs = RemapArray(indices, uvs);
        indices = CreateIndices(indices.Length);
        return normals;
    }

    /// <summary>
    /// Gathers array[indices[i]] for every index, so the result has indices.Length entries.
    /// </summary>
    internal static T[] RemapArray<T>(int[] indices, T[] array)
    {
        var res = new T[indices.Length];
        for (int i = 0; i < indices.Length; i++)
        {
            res[i] = array[indices[i]];
        }

        return res;
    }

    /// <summary>
    /// Returns 0..length-1: a one-to-one index list for unwelded corners.
    /// </summary>
    internal static int[] CreateIndices(int length)
    {
        var res = new int[length];
        for (int i = 0; i < length; i++)
        {
            res[i] = i;
        }
        return res;
    }
}
