namespace RevitExporter
{
    /// <summary>
    /// Options shared by every document: the range of the level of detail.
    /// </summary>
    public static class OptionsGlobal
    {
        /// <summary>
        /// Highest level of detail; the options take 1 to MAX_LOD.
        /// </summary>
        public static int MAX_LOD = 10;

        /// <summary>
        /// Turns the level of detail into Face.Triangulate's 0-1 level.
        /// </summary>
        public static double ManualTessellatorDivider = 10.0;

        public static void LoadDefaults()
        {
            MAX_LOD = 10;
            ManualTessellatorDivider = MAX_LOD;
        }
    }
}
