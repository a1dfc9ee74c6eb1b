/*
 * Runs a fixed PowerShell script when it exists on disk and takes its whole standard output, with
 * line breaks removed, as one value. When that value is not blank, it tags the values as virtual
 * with the Citrix probe type and adds the value to Mac.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using RALDATIA.Shared.Extensions;

namespace RALDATIA.Shared.Devices
{
    /// <summary>
    /// Reports the Citrix client's address through the Citrix client id script, when it is
    /// installed.
    /// </summary>
    public class CitrixMacAddressDeviceProbeVisitor : IDeviceProbeVisitor
    {
        /// <summary>
        /// An absolute path. When the file is missing, no process is started and the visit only
        /// logs that there is no value.
        /// </summary>
        private const string Script = @"c:\XdClientIdTools\wfapi_psaccess\getClientIpAddr.ps1";

        private readonly ILogger<CitrixMacAddressDeviceProbeVisitor> _logger;

        public CitrixMacAddressDeviceProbeVisitor(ILogger<CitrixMacAddressDeviceProbeVisitor> logger)
        {
            _logger = logger;
        }

        public void Visit(DeviceProbeValues probeValues)
        {
            _logger.LogDebug("Visit: {deviceProbeVisitor}", nameof(CitrixMacAddressDeviceProbeVisitor));

            var value = string.Empty;
            if (File.Exists(Script))
            {
                using Process cmd = new()
                {
                    StartInfo =
                    {
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        FileName = @"C:\windows\system32\windowspowershell\v1.0\powershell.exe",
                        Arguments = $@"-WindowStyle Hidden {Script}",
                        WindowStyle = ProcessWindowStyle.Hidden,
                        CreateNoWindow = true
                    }
                };

                cmd.Start();
                // Output is read to the end before WaitForExit, since waiting first could block
                // once the redirected pipe fills. Output "AB\r\nCD\r\n" becomes "ABCD".
                value = cmd.StandardOutput.ReadToEnd().Replace("\n", "").Replace("\r", "");
                cmd.WaitForExit();
            }

            if (!string.IsNullOrWhiteSpace(value))
            {
                probeValues.Virtual ??= [];
                // The Citrix computer visitor's constant is reused, so both Citrix visitors record
                // the same virtual type.
                probeValues.Virtual.TryAdd(CitrixComputerDeviceProbeVisitor.ProbeType);

                probeValues.Mac ??= [];
                probeValues.Mac.TryAdd(value);

                _logger.LogDebug("Visit: {deviceProbeVisitor} => {value}", nameof(CitrixMacAddressDeviceProbeVisitor), value);
            }
            else
            {
                _logger.LogDebug("Visit: {deviceProbeVisitor} => No value", nameof(CitrixMacAddressDeviceProbeVisitor));
            }
        }
    }
}
