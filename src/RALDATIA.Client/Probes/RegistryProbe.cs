/*
 * Splits Key with the file path helpers into a key path and a value name, then reads that value as
 * a string through Registry.GetValue.
 */
using Microsoft.Win32;
using System.IO;

namespace RALDATIA.Client.Probes
{
    /// <summary>
    /// Reads a registry value given as a full path whose last segment is the value name.
    /// </summary>
    public class RegistryProbe : Probe
    {
        public const string ProbeType = "registry";

        public RegistryProbe(string name, string key)
            : base(name)
        {
            Key = key;
        }

        public override string Type => ProbeType;

        public override string Identification => ProbeType;

        public override string Value
        {
            get
            {
                // "HKEY_CURRENT_USER\Software\Foo\Bar" splits into key
                // "HKEY_CURRENT_USER\Software\Foo" and value "Bar". A Key with no backslash gives
                // a blank path and so an empty result. A value that is not a string also ends as
                // empty.
                string? path = Path.GetDirectoryName(Key);
                string? mapping = Path.GetFileName(Key);

                if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(mapping))
                {
                    return string.Empty;
                }

                return Registry.GetValue(path, mapping, string.Empty) as string ?? string.Empty;
            }
        }

        public string Key { get; }
    }
}
