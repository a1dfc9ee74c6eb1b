/*
 * Reads and writes string values under one fixed key in the current user's Windows registry. Each
 * call opens that key and disposes it, so no handle is held between calls.
 */
using RALDATIA.Shared.Interfaces;
using Microsoft.Win32;

namespace RALDATIA.Shared.Platform.Windows
{
    public class ApplicationStorage : IApplicationStorage
    {
        private const string registryKeyPath = "SOFTWARE\\BelveLia\\GarleVik";

        public string? GetValue(string key, string? defaultValue = null)
        {
            using var registry = Registry.CurrentUser.OpenSubKey(registryKeyPath, false);
            if (registry != null)
            {
                // A missing key, a non-string value or an empty string all return defaultValue.
                if (registry.GetValue(key) is string value && !string.IsNullOrEmpty(value))
                {
                    return value;
                }
            }
            return defaultValue;
        }

        public void SetValue(string key, string value)
        {
            // CreateSubKey opens the key for writing and creates it if it is absent, so the first
            // SetValue on a fresh profile still stores the value.
            using var registry = Registry.CurrentUser.CreateSubKey(registryKeyPath);
            if (registry == null)
                return;

            registry.SetValue(key, value);
        }
    }
}
