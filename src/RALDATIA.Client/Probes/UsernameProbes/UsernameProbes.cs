using Cassia;
using Microsoft.Win32;
using RALDATIA.Shared.Interfaces;
using System;
using System.Diagnostics;
using System.Linq;

namespace RALDATIA.Client.Probes.UsernameProbes
{
    // Each probe reports the names it finds for the current user, comma-separated, or an empty
    // string; UsernameService lower-cases and merges them, and skips a probe that throws.

    /// <summary>
    /// The Windows account name of this process.
    /// </summary>
    public class WindowsUsernameProbe : IUsernameProbe
    {
        public string Username => Environment.UserName;
    }

    /// <summary>
    /// The user name of the Citrix ICA session.
    /// </summary>
    public class CitrixUsernameProbe : IUsernameProbe
    {
        public string Username =>
            Registry.GetValue($@"HKEY_LOCAL_MACHINE\SOFTWARE\CITRIX\ICA\session\{Process.GetCurrentProcess().SessionId}\connection", "UserName", string.Empty) as string
            ?? string.Empty;
    }

    /// <summary>
    /// The user principal name that "whoami /upn" prints, asked once.
    /// </summary>
    public class WhoAmIupnUsernameProbe : IUsernameProbe
    {
        private readonly Lazy<string> _upn = new(() =>
        {
            using var whoami = Process.Start(new ProcessStartInfo("whoami", "/upn")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true
            })!;
            var output = whoami.StandardOutput.ReadToEnd().Trim();
            whoami.WaitForExit();
            return whoami.ExitCode == 0 ? output : string.Empty;
        });

        public string Username => _upn.Value;
    }

    /// <summary>
    /// The user name the VMware Horizon client logged on with.
    /// </summary>
    public class VMWareUsernameProbe : IUsernameProbe
    {
        public string Username =>
            new[] { @"HKEY_CURRENT_USER\Volatile Environment", $@"HKEY_CURRENT_USER\Volatile Environment\{Process.GetCurrentProcess().SessionId}" }
                .Select(key => Registry.GetValue(key, "ViewClient_LoggedOn_Username", string.Empty) as string)
                .FirstOrDefault(name => !string.IsNullOrEmpty(name)) ?? string.Empty;
    }

    /// <summary>
    /// The user of the current terminal services session.
    /// </summary>
    public class RDPUsernameProbe : IUsernameProbe
    {
        public string Username => new TerminalServicesManager().CurrentSession.UserName;
    }

    /// <summary>
    /// The account Microsoft Teams signed in with.
    /// </summary>
    public class TeamsUsernameProbe : IUsernameProbe
    {
        public string Username =>
            Registry.GetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Office\Teams", "HomeUserUpn", string.Empty) as string ?? string.Empty;
    }

    /// <summary>
    /// The Microsoft accounts known to Windows' identity store, one subkey each.
    /// </summary>
    public class WindowsIdentityCRLProbe : IUsernameProbe
    {
        public string Username
        {
            get
            {
                using var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\IdentityCRL\UserExtendedProperties");
                return string.Join(",", key?.GetSubKeyNames() ?? []);
            }
        }
    }
}
