/*
 * Adapts Microsoft.Win32 registry keys to IRegistryKey: CurrentUser wraps the current-user hive,
 * and each call on a wrapper passes straight to the wrapped key, with any sub key it returns
 * wrapped in turn.
 */
using Microsoft.Win32;

namespace ElraLor.Abstractions.Registry
{
    /// <summary>
    /// The registry of this machine, through Microsoft.Win32.Registry.
    /// </summary>
    public class RegistryProvider : IRegistryProvider
    {
        public IRegistryKey CurrentUser => new Key(Microsoft.Win32.Registry.CurrentUser);

        private class Key(RegistryKey key) : IRegistryKey
        {
            /// <summary>
            /// A null key from the registry, such as OpenSubKey on a missing name, stays null
            /// rather than becoming a wrapper around null.
            /// </summary>
            private static IRegistryKey Wrap(RegistryKey key) => key != null ? new Key(key) : null;

            public IRegistryKey CreateSubKey(string subkey) => Wrap(key.CreateSubKey(subkey));

            public IRegistryKey CreateSubKey(string subkey, bool writable) => Wrap(key.CreateSubKey(subkey, writable));

            public IRegistryKey OpenSubKey(string name, bool writable) => Wrap(key.OpenSubKey(name, writable));

            public object GetValue(string name, object defaultValue) => key.GetValue(name, defaultValue);

            public void SetValue(string name, object value) => key.SetValue(name, value);

            public void Dispose() => key.Dispose();
        }
    }
}
