namespace ElraLor.Abstractions.Registry
{
    /// <summary>
    /// One open registry key; the sub key methods return null where the registry does.
    /// </summary>
    public interface IRegistryKey : IDisposable
    {
        IRegistryKey CreateSubKey(string subkey);

        IRegistryKey CreateSubKey(string subkey, bool writable);

        IRegistryKey OpenSubKey(string name, bool writable);

        object GetValue(string name, object defaultValue);

        void SetValue(string name, object value);
    }
}
