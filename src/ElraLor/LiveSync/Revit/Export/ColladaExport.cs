using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Numerics;
using ElraLor.Abstractions.Registry;
using ElraLor.LiveSync.PluginBase;
using ElraLor.LiveSync.PluginBase.Export.Materials;
using ElraLor.LiveSync.PluginBase.LiveSync;
using ElraLor.LiveSync.PluginBase.Model;
using ElraLor.LiveSync.Revit.Export.Materials;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using LiveSyncNET;
using LiveSyncNET.Collada;
using Microsoft.Extensions.Logging;
using Document = Autodesk.Revit.DB.Document;
using View = Autodesk.Revit.DB.View;
using ElraLor.Abstractions.Files;

namespace ElraLor.LiveSync.Revit.Export;

/// <summary>
/// Exports a given Revit document to Collada XML format.
/// </summary>
public class ColladaExport
{
	/// <summary>
	/// Logger factory.
	/// </summary>
	private readonly ILoggerFactory m_loggerFactory;

	/// <summary>
	/// Revit window UI service.
	/// </summary>
	private readonly IRevitLiveUi m_revitLiveUi;

	/// <summary>
	/// File provider.
	/// </summary>
	private readonly IFileProvider m_fileProvider;

	/// <summary>
	/// Registry provider.
	/// </summary>
	private readonly IRegistryProvider m_registryProvider;

	/// <summary>
	/// Additional render appearance paths.
	/// </summary>
	private readonly AdditionalRenderAppearancePaths m_additionalRenderAppearancePaths;

	/// <summary>
	/// Revit version information.
	/// </summary>
	private readonly RevitVersionInformation m_revitVersion;

	/// <summary>
	/// Lordero version information.
	/// </summary>
	private readonly LorderoVersionInformation m_lorderoVersion;

	/// <summary>
	/// RevitWindowUtility handle.
	/// </summary>
	private readonly RevitWindowUtility m_revitWindowUtility;

	/// <summary>
	/// Service for interfacing with the active LiveSync app.
	/// </summary>
	private readonly IActApp m_actApp;


	/// <summary>
	/// Creates new instance of the <see cref="ColladaExport"/> class.
	/// </summary>
	public ColladaExport(ILoggerFactory loggerFactory, IRevitLiveUi revitLiveUi, IFileProvider fileProvider, IRegistryProvider registryProvider, AdditionalRenderAppearancePaths additionalRenderAppearancePaths, RevitVersionInformation revitVersion, LorderoVersionInformation lorderoVersion, RevitWindowUtility revitWindowUtility, IActApp actApp)
	{
		m_loggerFactory = loggerFactory;
		m_revitLiveUi = revitLiveUi;
		m_fileProvider = fileProvider;
		m_registryProvider = registryProvider;
		m_additionalRenderAppearancePaths = additionalRenderAppearancePaths;
		m_revitVersion = revitVersion;
		m_lorderoVersion = lorderoVersion;
		m_revitWindowUtility = revitWindowUtility;
		m_actApp = actApp;
	}

	/// <summary>
	/// Store last used export folder for better UX.
	/// </summary>
	public string? LastExportFolder { get; set; }

	/// <summary>
	/// Exports given document as a Collada.
	/// </summary>
	public Result ExportAsCollada(Document document, bool advanced)
	{
		if (document is null)
		{
			return Result.Cancelled;
		}

		// Only a 3D view can be exported. For any other view, the user is asked to pick one and
		// nothing is written.
		if (document.ActiveView is not View3D view)
		{
			m_revitLiveUi.ShowSelectViewExport();
			return Result.Cancelled;
		}

		if (!TryGetOptionsForExport(document, advanced, out var exportingOptions))
		{
			return Result.Cancelled;
		}

		// Export the view to the intermediate format
		var (scene, materials) = ExportView(view, exportingOptions);

		// The inner block limits the exporter's scope, so only the computed sun stays in use. It
		// uses the same coordinate system as the scene, so both line up.
		SunPosition sun;
		{
			SunPositionExporter sunPositionExporter = new();
			sun = sunPositionExporter.ExportSun(view, CoordinateSystem(exportingOptions));
		}

		// A random file name gives each export its own LiveSync document, and the reader below
		// opens it again through its id.
		using var liveSyncDocument = LiveSyncNET.DocumentCreator.CreateDocument(Guid.NewGuid() + ".dae", DocumentType.LiveSyncSceneInfo, ActAppType.ElralorView);
		using LiveSyncDocumentConnector liveSyncDocumentConnector = new(m_loggerFactory.CreateLogger<LiveSyncDocumentConnector>(), m_fileProvider, m_actApp)
		{
			Document = liveSyncDocument,
			SkipInteriorDetails = exportingOptions.SkipInteriorDetails,
			PushingChanges = (sender, args) =>
			{
				// This thread does soo much behind the scenes.
				ExceptionLogger.SetInsideLorderoCode();
			}
		};
		// The scene must be pushed into the LiveSync document before it is reopened for Collada
		// saving.
		liveSyncDocumentConnector.Send(scene, materials, sun);

		// Failure here is swallowed inside GenerateThumbnail, so a missing thumbnail never stops
		// the export.
		var thumbnail = GenerateThumbnail(document, view);
		ColladaSettings dae = new()
		{
			FilePath = exportingOptions.FilePath,
			CollectTextures = exportingOptions.CollectTextures,
			EmbedTextures = exportingOptions.EmbedTextures,
			ExportNodes = exportingOptions.ExportNodes,
			ExportLights = exportingOptions.ExportLights,
			StrictMode = exportingOptions.StrictMode,
			CreateFakeAlbedo = true,
			PluginName = "LiveSyncForRevit v" + m_lorderoVersion.AssemblyBuildVersion,
			Thumbnail = thumbnail,
		};

		if (exportingOptions.ExportNodes)
		{
			List<Matrix4x4> nodeMarkers = new();
			// Marker collection starts from the identity matrix at the root, and the node
			// transforms are composed on the way down.
			FillNodeMarkers(scene, Matrix4x4.Identity, nodeMarkers);
			dae.LorderoNodes = nodeMarkers;
		}

		dae.SetExtras("insertion_point", exportingOptions.InsertionPoint);
		dae.SetExtras("skip_interior_details", exportingOptions.SkipInteriorDetails);
		dae.SetExtras("view_name", view.Name);
		dae.SetExtras("revit_version", m_revitVersion.RevitNumber);

		using DocumentReader documentReader = DocumentOpener.OpenDocument(liveSyncDocument.DocumentId)!;
		// This waits before reading the document back, so the reader sees the data sent above.
		Monitor.WaitForMonitor();
		Result result = ColladaExporter.SaveAsCollada(dae, documentReader) ? Result.Succeeded : Result.Failed;
		m_revitWindowUtility.SetStatusText("Collada export finished, result: " + (result == Result.Succeeded ? "success" : "failure"));
		return result;
	}

	/// <summary>
	/// Gets export options from user. If cancelled, returns <see langword="false"/>, otherwise returns <see langword="true"/>.
	/// </summary>
	private bool TryGetOptionsForExport(Document document, bool advanced, [MaybeNullWhen(false)] out OptionsExporter exportingOptions)
	{
		var filePath = document.PathName;
		if (string.IsNullOrEmpty(filePath))
		{
			// An unsaved document has no path, so the default dialog name becomes "untitled.dae".
			filePath = "untitled.rvt";
		}

		var fileName = Path.GetFileNameWithoutExtension(filePath) + ".dae";

		var initialFolder = LastExportFolder;
		if (string.IsNullOrEmpty(initialFolder))
		{
			initialFolder = Path.GetDirectoryName(filePath);
		}

		exportingOptions = m_revitLiveUi.ShowOptionsExporter(advanced, fileName, initialFolder);

		// Check if the user clicked the "Export" button
		if (exportingOptions is null)
		{
			return false;
		}

		// This is remembered only after a confirmed choice, so a cancelled dialog keeps the
		// previous folder.
		LastExportFolder = Path.GetDirectoryName(exportingOptions.FilePath);
		return true;
	}

	/// <summary>
	/// Generates the thumbnail for the collada file
	/// </summary>
	private byte[]? GenerateThumbnail(Document document, Element view)
	{
		byte[]? thumbnail = null;
		string path = "";
		try
		{
			// GetTempFileName already creates an empty file. Revit writes the image under a
			// different, derived name.
			path = Path.GetTempFileName();
			ImageExportOptions imageOptions = new()
			{
				ZoomType = ZoomFitType.FitToPage,
				PixelSize = 128,
				ImageResolution = ImageResolution.DPI_72,
				FitDirection = FitDirectionType.Horizontal,
				ExportRange = ExportRange.SetOfViews,
				HLRandWFViewsFileType = ImageFileType.PNG,
				ShadowViewsFileType = ImageFileType.PNG,
				FilePath = path,
			};
			imageOptions.SetViewsAndSheets([view.Id]);
			document.ExportImage(imageOptions);
			// The empty file from GetTempFileName is not the image; it is removed before the
			// path is replaced.
			m_fileProvider.GetFileInfo(path).Delete();
			// Revit appends its own per-view name to the given file path and adds ".png", so the
			// real output path is rebuilt the same way.
			path = Path.Combine(Path.GetDirectoryName(path) ?? string.Empty, Path.GetFileNameWithoutExtension(path) + ImageExportOptions.GetFileName(document, view.Id) + ".png");

			IFileInfo fileInfo = m_fileProvider.GetFileInfo(path);
			if (fileInfo.Exists)
			{
				thumbnail = fileInfo.ReadAllBytes();
				fileInfo.Delete();
				// Clearing the path after deletion keeps the catch block from touching a file that
				// is already removed.
				path = "";
			}
		}
		catch (Exception)
		{
			// On failure the temp file is removed if it exists. With an empty path nothing can
			// exist, so nothing is deleted.
			IFileInfo fileInfo = m_fileProvider.GetFileInfo(path);
			if (fileInfo.Exists)
			{
				fileInfo.Delete();
			}
		}

		return thumbnail;
	}

	/// <summary>
	/// Filters a Revit document to exclude only view-specific information.
	/// </summary>
	private (SceneNode scene, ImmutableDictionary<SceneMaterialId, MaterialData> materials) ExportView(View3D view, OptionsExporter exportingOptions)
	{
		var document = view.Document;

		TextureFileFinder textureFileFinder = new(document, m_loggerFactory.CreateLogger<TextureFileFinder>(), m_registryProvider, m_fileProvider, m_additionalRenderAppearancePaths);
		MaterialExporter materialExporter = new(m_loggerFactory.CreateLogger<MaterialExporter>(), textureFileFinder);
		LightExporter lightExporter = new();
		Dictionary<SceneNodeId, SceneNode> instanceNodes = [];

		// The dictionary is seeded with the default material, so geometry without its own material
		// always resolves to an entry.
		ImmutableDictionary<SceneMaterialId, MaterialData> materials = ImmutableDictionary.CreateRange([new KeyValuePair<SceneMaterialId, MaterialData>(MaterialExporter.DefaultMaterialId, MaterialExporter.DefaultMaterial)]);
		ExportContext context = new(m_loggerFactory.CreateLogger<ExportContext>(), document, materialExporter, lightExporter, instanceNodes, materials, CoordinateSystem(exportingOptions));

		CustomExporter exporter = new(document, context)
		{
			IncludeGeometricObjects = true,
			ShouldStopOnError = true,
			Export2DIncludingAnnotationObjects = false,
			Export2DGeometricObjectsIncludingPatternLines = false,
		};

		exporter.Export(view);

		return context.GetScene();
	}

	/// <summary>
	/// Finds all node's markers from the scene tree.
	/// </summary>
	private void FillNodeMarkers(SceneNode node, Matrix4x4 transform, List<Matrix4x4> nodeMarkers)
	{
		// The child transform is applied before the parent's, the row-vector order used by
		// System.Numerics.
		transform = node.Transform * transform;
		if (node.Content.OfType<NodeMarker>().Any())
		{
			// 3.28084 is feet per meter. The marker matrix is scaled and YZ-swapped in front of
			// the accumulated Revit transform.
			nodeMarkers.Add(Matrix4x4.CreateScale(3.28084f) * RevitCoordinateSystem.SwapYZ * transform);
		}

		foreach (var pair in node.Children)
		{
			FillNodeMarkers(pair.Value, transform, nodeMarkers);
		}
	}

	/// <summary>
	/// Returns coordinate system for export based on the options.
	/// </summary>
	private DocumentCoordinateSystem CoordinateSystem(OptionsExporter options)
	{
		// Any insertion point other than BasePoint, including unknown values, falls back to
		// SurveyPoint.
		return options.InsertionPoint switch
		{
			DocumentCoordinateSystem.BasePoint => DocumentCoordinateSystem.BasePoint,
			_ => DocumentCoordinateSystem.SurveyPoint,
		};
	}
}
