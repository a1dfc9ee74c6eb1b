/*
 * Picks the desktop status service from registry and session markers, and the first match wins. A
 * Citrix SessionState value under the current session's key or the fallback key gives the Citrix
 * service. A ViewClient_Machine_Name value under the user's Volatile Environment key or its
 * session subkey gives the VMware service. A terminal server session gives the Remote Desktop
 * service, and anything else gives the Windows desktop service.
 */
using RALDATIA.Shared.Interfaces;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace RALDATIA.Client.Services.VirtualDesktopServices
{
    public class VirtualDesktopFactory : IVirtualDesktopFactory
    {
        private readonly IUsernameService _usernameService;

        public VirtualDesktopFactory(IUsernameService usernameService)
        {
            _usernameService = usernameService;
        }

        public IVirtualDesktopStatusService GetService()
        {
            var currentSessionKey = $@"HKEY_LOCAL_MACHINE\SOFTWARE\CITRIX\ICA\session\{Process.GetCurrentProcess().SessionId}\connection";
            var fallbackKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Citrix\ICA\session\connection";

            object? sessionStateValue = Registry.GetValue(currentSessionKey, "SessionState", null);
            // The value itself is not inspected; any SessionState, including a disconnected one,
            // selects Citrix.
            if (sessionStateValue != null)
            {
                return new CitrixStatusService();
            }

            sessionStateValue = Registry.GetValue(fallbackKey, "SessionState", null);
            if (sessionStateValue != null)
            {
                return new CitrixStatusService();
            }

            object? vmWareMachineName = Registry.GetValue(
                    keyName: "HKEY_CURRENT_USER\\Volatile Environment",
                    valueName: "ViewClient_Machine_Name",
                    defaultValue: null);

            if (vmWareMachineName != null)
            {
                return new VMWareStatusService();
            }

            vmWareMachineName = Registry.GetValue(
                    keyName: $@"HKEY_CURRENT_USER\Volatile Environment\{Process.GetCurrentProcess().SessionId}",
                    valueName: "ViewClient_Machine_Name",
                    defaultValue: null);

            if (vmWareMachineName != null)
            {
                return new VMWareStatusService();
            }

            // This check comes after the Citrix and VMware ones, so a remote session that carries
            // their markers is handled by those services.
            if (SystemInformation.TerminalServerSession)
            {
                return new RemoteDesktopStatusService();
            }

            return new WindowDesktopStatusService(_usernameService);
        }
    }
}
