/*
 * Reads one string value from the Windows registry. The key and the value name come from a single
 * backslash path, and its last segment is the value name. A configured Key is used as given. When
 * Key is blank, the probe's Name picks a Citrix ICA connection path. For "device", a second path
 * without the session number is tried when the first yields nothing. "%SESSIONID%" in the path is
 * replaced with the current process's session number before the split.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;

namespace RALDATIA.Client.Probes
{
    public class CitrixProbe : Probe
    {
        public const string ProbeType = "citrix";
        private const string KeyIdentifier = "key";
        private const string VariableSessionId = "%SESSIONID%";
        private readonly ILogger _logger;

        public CitrixProbe(string name, string key, ILogger logger)
            : base(name)
        {
            Key = key;
            _logger = logger;
        }

        public override string Type => ProbeType;

        public override string Identification => ProbeType;

        public override string Value
        {
            get
            {
                string key = Key;
                string fallBackKey = string.Empty;

                // If Key is blank and the name is neither "userid" nor "device", the path stays
                // empty, and the check below turns that into an empty result.
                if (string.IsNullOrWhiteSpace(key))
                {
                    if (Name == "userid")
                    {
                        key = @"HKEY_LOCAL_MACHINE\SOFTWARE\CITRIX\ICA\session\%SESSIONID%\connection\UserName";
                    }
                    else if (Name == "device")
                    {
                        key = @"HKEY_LOCAL_MACHINE\SOFTWARE\CITRIX\ICA\session\%SESSIONID%\connection\ClientName";
                        fallBackKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Citrix\ICA\session\ClientName";
                    }
                }

                key = ReplaceSessionId(key);
                // The registry path is split like a file path: "...\session\2\connection\UserName"
                // gives path "...\session\2\connection" and mapping "UserName".
                string? path = Path.GetDirectoryName(key);
                string? mapping = Path.GetFileName(key);

                if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(mapping))
                {
                    return string.Empty;
                }

                // A missing key, a missing value, or a value that is not a string all end up as an
                // empty string here.
                string value = Registry.GetValue(path, mapping, string.Empty) as string ?? string.Empty;

                if (string.IsNullOrEmpty(value) && Name == "device")
                {
                    path = Path.GetDirectoryName(fallBackKey);

                    if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(mapping))
                    {
                        return string.Empty;
                    }
                    mapping = Path.GetFileName(fallBackKey);
                    value = Registry.GetValue(path, mapping, string.Empty) as string ?? string.Empty;
                }
                return value;
            }
        }

        public string Key { get; }

        private string ReplaceSessionId(string key)
        {
            int sessionId;
            try
            {
                sessionId = Process.GetCurrentProcess().SessionId;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "CitrixProbe: Error while getting sessionId");
                // Because the exception is rethrown, a failure to read the session number surfaces
                // from the Value getter instead of becoming an empty value.
                throw;
            }
            key = key.Replace(VariableSessionId, sessionId.ToString());
            return key;
        }
    }
}
