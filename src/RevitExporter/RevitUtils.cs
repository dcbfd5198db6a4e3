/*
 * Turns a Revit ElementId into its 64-bit numeric value for building element keys.
 */
using Autodesk.Revit.DB;

namespace RevitExporter
{
	public static class RevitUtils
	{
		/// <summary>
		/// The visibility keys keep only the low 32 bits of this value.
		/// </summary>
		public static long GetElementId(ElementId eId)
		{
			return eId.Value;
		}
	}
}
