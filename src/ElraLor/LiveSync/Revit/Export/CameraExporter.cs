using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Numerics;
using ElraLor.LiveSync.PluginBase.Model;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using static ElraLor.LiveSync.PluginBase.Model.MathHelper;

namespace ElraLor.LiveSync.Revit.Export;

/// <summary>
/// Exporter of camera data.
/// </summary>
public class CameraExporter
{
	/// <summary>
	/// Returns camera after transformation to the Lordero coordinate space.
	/// </summary>
				[return: NotNullIfNotNull(nameof(camera))]
				public Camera? ToLorderoCoordinateSystem(Camera? camera, Matrix4x4 locationTransform)
				{
					// Null passes straight through, so the NotNullIfNotNull contract lets callers
					// with a non-null camera skip null checks.
					if (camera is null)
					{
						return null;
					}
	
					// Convert the camera's position to the correct location
					var position = Vector3.Transform(camera.Position, locationTransform);
	
					// Convert into Lordero's system (swap YZ + convert from feet to meters)
					position = new Vector3(position.X, position.Z, position.Y) * 0.3048f;
	
					// Convert the camera's direction and up vector
					var direction = Vector3.TransformNormal(camera.Direction, locationTransform);
					// Direction and up get only the axis swap, no feet-to-meters factor, because
					// they are orientation vectors and TransformNormal ignores the translation
					// part of the matrix.
					direction = new Vector3(direction.X, direction.Z, direction.Y);
					var up = Vector3.TransformNormal(camera.Up, locationTransform);
					up = new Vector3(up.X, up.Z, up.Y);
	
					// The base record is rebuilt first so the derived-type branches below keep the
					// new position and axes when they copy.
					camera = camera with { Position = position, Direction = direction, Up = up };
	
					// Scale distances and sizes from feet to meters
					if (camera is PerspectiveCamera perspective)
					{
						// Example: a near clip of 1 ft becomes 0.3048 m and a far clip of 1000 ft
						// becomes 304.8 m.
						return perspective with
						{
							NearClippingDistance = perspective.NearClippingDistance * 0.3048f,
							FarClippingDistance = perspective.FarClippingDistance * 0.3048f,
						};
					}
					else if (camera is OrthogonalCamera orthogonal)
					{
						return orthogonal with
						{
							OrthogonalSize = orthogonal.OrthogonalSize * 0.3048f,
						};
					}
	
					// Only a camera that is neither perspective nor orthogonal reaches here, with
					// its axes converted but no distances scaled.
					return camera;
				}
	
	/// <summary>
	/// Create camera from the view node of the export.
	/// </summary>
	public Camera? ReadFromExporter(Document document, ViewNode node)
	{
		var cameraInfo = node.GetCameraInfo();
		// A node without camera info yields no camera, even when the view itself exists.
		if (cameraInfo is null)
		{
			return null;
		}

		var view = document.GetElement(node.ViewId) as View3D;
		if (view is null)
		{
			return null;
		}

		var result = ReadFromView(view);
		if (result is PerspectiveCamera perspective)
		{
			// Vertical FOV comes from the visible height at the target distance. Example: an
			// extent of 10 at a distance of 5 gives 2·atan(1) = 90°.
			var verticalFOV = 2 * Math.Atan(cameraInfo.VerticalExtent / (2 * cameraInfo.TargetDistance));
			return perspective with
			{
				NearClippingDistance = cameraInfo.NearDistance,
				FarClippingDistance = cameraInfo.FarDistance,
				VerticalFieldOfViewDeg = verticalFOV / Math.PI * 180.0,
			};
		}
		else if (result is OrthogonalCamera orthogonal)
		{
			// Orthographic size is the full horizontal and vertical extent, cast to float, in
			// Revit units (feet) until ToLorderoCoordinateSystem scales it.
			return orthogonal with
			{
				OrthogonalSize = new(x: (float)cameraInfo.HorizontalExtent, y: (float)cameraInfo.VerticalExtent),
			};
		}

		return result;
	}

	/// <summary>
	/// Returns the top view/FOV corners information.
	/// </summary>
#pragma warning disable CA1822 // Mark members as static
			[SuppressMessage("Code Quality", "IDE0060:Remove unused parameter", Justification = "Keep it as it is now.")]
		public Camera? ReadFromView(Document document, UIView uiView)
			{
				var view = document.GetElement(uiView.ViewId) as View3D;
				if (view is null)
				{
					return null;
				}
	
				var result = ReadFromView(view);
				if (result is PerspectiveCamera perspective)
				{
					// Get the 3D vectors
					var crop = uiView.GetZoomCorners().Select(x => x.ToVector()).ToArray();
					// The math below needs exactly the two zoom corners. With any other count, the
					// camera from the view is returned without a field of view.
					if (crop != null && crop.Length == 2)
					{
						var left = crop[0];
						var right = crop[1];
	
						var position = perspective.Position;
						var direction = perspective.Direction;
						var up = perspective.Up;
	
						// distance from the camera to the top/bottom of the crop (the same for both)
						var dist = Vector3.Dot(direction, right - position);
	
						// a point corresponding to the right corner, but on the camera forward vector
						var newZero = position + (dist * direction);
						// up vectors from the camera and the corner
						var upFromCam = Vector3.Dot(up, right - newZero);
						// The sum of the corner offsets along up is the height of the crop at
						// distance dist. Half of it over dist gives the half-angle, and the factor
						// 2 gives the full angle.
						var upFromCorner = Vector3.Dot(up, newZero - left);
	
						// Example: corner offsets of 1 and 1 at dist 2 give 2·atan2(2, 4) ≈ 53.1°.
						var fov = 2 * Math.Atan2(upFromCam + upFromCorner, 2 * dist);
						return perspective with { VerticalFieldOfViewDeg = fov / Math.PI * 180.0 };
					}
				}
				else if (result is OrthogonalCamera orthogonal)
				{
					// Get the 3D vectors
					var crop = uiView.GetZoomCorners().Select(x => x.ToVector()).ToArray();
					if (crop != null && crop.Length == 2)
					{
						var left = crop[0];
						var right = crop[1];
						// The orthographic camera is moved to the centre of the crop, replacing
						// the eye position from the view orientation.
						var position = (left + right) / 2;
						var deltaPos = left - right;
	
						var direction = orthogonal.Direction;
						var up = orthogonal.Up;
						// Cross(direction, up) is the view's horizontal axis. Projecting the
						// diagonal onto it and onto up gives width and height. Abs keeps both
						// positive whatever the order of the corners.
						var cross = Vector3.Cross(direction, up);
						var height = Math.Abs(Vector3.Dot(deltaPos, up));
						var width = Math.Abs(Vector3.Dot(deltaPos, cross));
	
						return orthogonal with
						{
							Position = position,
							OrthogonalSize = new(x: width, y: height),
						};
					}
				}
	
				return result;
			}
#pragma warning restore CA1822 // Mark members as static
	
	/// <summary>
	/// Create camera from the 3D view
	/// </summary>
	public Camera? ReadFromView(View3D view)
	{
		var orientation = view.GetOrientation();
		var position = orientation.EyePosition.ToVector();
		var direction = orientation.ForwardDirection.ToVector();
		var up = orientation.UpDirection.ToVector();

		// Only the camera type is fixed here. Field of view and sizes stay at their defaults until
		// one of the ReadFromView/ReadFromExporter overloads fills them.
		if (view.IsPerspective)
		{
			return new PerspectiveCamera
			{
				Position = position,
				Direction = direction,
				Up = up,
			};
		}
		else
		{
			return new OrthogonalCamera
			{
				Position = position,
				Direction = direction,
				Up = up,
			};
		}
	}
}
