using System.Numerics;
using Autodesk.Revit.DB;

namespace ElraLor.LiveSync.Revit.Export;

/// <summary>
/// Utility class to hold <see cref="Color"/> extensions.
/// </summary>
internal static class ColorExtensions
{
	/// <summary>
	/// Converts a Revit color to <see cref="Vector3"/>.
	/// </summary>
	public static Vector3 ToVector(this Color color)
	{
		// Example: a channel value of 255 maps to 1.0 and 128 maps to about 0.502.
		return new Vector3(color.Red / 255.0f, color.Green / 255.0f, color.Blue / 255.0f);
	}
}
