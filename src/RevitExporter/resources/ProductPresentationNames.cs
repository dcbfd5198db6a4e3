namespace RevitExporter.resources
{
    /// <summary>
    /// Names under which the plugin presents itself.
    /// </summary>
    public static class ProductPresentationNames
    {
        /// <summary>
        /// Product name in plain characters, as in box captions.
        /// </summary>
        public const string PLUGIN_PRODUCT_NAME_NORMALIZED = "Lordero LiveSync";
    }
}
