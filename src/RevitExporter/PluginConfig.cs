namespace RevitExporter
{
	// Constants and general global variables
	class PluginConfig
	{
		/// <summary>
		/// Parsed by LorderoVersion, so missing parts count as 0 and this means 8.3.0.0.
		/// </summary>
		public static string MIN_REQ_LORDERO_VERSION = "8.3";
	}
}
