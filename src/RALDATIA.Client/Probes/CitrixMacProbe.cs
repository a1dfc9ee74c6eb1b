using Microsoft.Extensions.Logging;
using System;
using System.Diagnostics;

namespace RALDATIA.Client.Probes
{
    /// <summary>
    /// Runs a PowerShell script and returns its output only when the output starts with the
    /// upper-cased Prefix.
    /// </summary>
    public class CitrixMacProbe : Probe
    {
        public const string ProbeType = "citrixmac";
        public string Prefix { get; }
        private readonly ILogger _logger;

        public CitrixMacProbe(
            string name,
            string prefix,
            ILogger logger)
            : base(name)
        {
            _logger = logger;
            Prefix = prefix;
        }

        public override string Type => ProbeType;

        public override string Identification => ProbeType;

        public override string Value
        {
            get
            {
                try
                {
                    using Process cmd = new()
                    {
                        StartInfo =
                        {
                            UseShellExecute = false,
                            RedirectStandardOutput = true,
                            RedirectStandardError= true,
                            FileName = @"C:\windows\system32\windowspowershell\v1.0\powershell.exe",
                            Arguments = @"-WindowStyle Hidden c:\XdClientIdTools\wfapi_psaccess\getClientIpAddr.ps1",
                            WindowStyle = ProcessWindowStyle.Hidden,
                            CreateNoWindow = true
                        }
                    };

                    cmd.Start();
                    // Standard error is read alongside standard output, so that neither pipe fills
                    // up and blocks the script, and then discarded.
                    var error = cmd.StandardError.ReadToEndAsync();
                    // Line breaks are removed so that a trailing newline does not end up in the
                    // value. Standard output is read to the end before waiting for exit.
                    string result = cmd.StandardOutput.ReadToEnd().Replace("\n", "").Replace("\r", "");
                    cmd.WaitForExit();

                    // An empty or null Prefix matches any output, including empty output.
                    return result.IndexOf((Prefix ?? string.Empty).ToUpper(), StringComparison.Ordinal) == 0 ? result : string.Empty;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "CitrixMacProbe: Error while getting value");
                    return string.Empty;
                }
            }
        }
    }
}
