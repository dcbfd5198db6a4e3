namespace ElraLor.Abstractions.Registry
{
    /// <summary>
    /// Gives the registry hives the options are read from and written to.
    /// </summary>
    public interface IRegistryProvider
    {
        IRegistryKey CurrentUser { get; }
    }
}
