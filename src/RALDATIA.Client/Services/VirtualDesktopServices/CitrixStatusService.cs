/*
 * Decides whether the Citrix session is active from the SessionState registry value for the
 * current process's session. If that value is missing, it reads a key without the session number
 * instead. Any value other than 3 (Disconnected) counts as active, so 1 or 2 gives true. A missing
 * value or any exception gives false.
 */
using RALDATIA.Shared.Events;
using RALDATIA.Shared.Interfaces;
using Microsoft.Win32;
using System;
using System.Diagnostics;

namespace RALDATIA.Client.Services.VirtualDesktopServices
{
    public class CitrixStatusService : IVirtualDesktopStatusService
    {
        private enum CitrixState
        {
            Unknown = 0,
            Connected = 1,
            Active = 2,
            Disconnected = 3,
        }

        public string Name
        {
            get { return "Citrix"; }
        }
        public Event LockDesktopEvent
        {
            get { return Event.Lock; }
        }

        public Event UnlockDesktopEvent
        {
            get { return Event.Unlock; }
        }

        public bool IsActive()
        {
            try
            {
                var currentSessionKey = $@"HKEY_LOCAL_MACHINE\SOFTWARE\CITRIX\ICA\session\{Process.GetCurrentProcess().SessionId}\connection";
                var fallbackKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Citrix\ICA\session\connection";
                object? sessionStateValue = Registry.GetValue(currentSessionKey, "SessionState", null);
                if (sessionStateValue == null)
                {
                    sessionStateValue = Registry.GetValue(fallbackKey, "SessionState", null);

                }
                // Convert.ToInt16 accepts numeric values and numeric strings. A value it cannot
                // convert throws and lands in the catch, giving false.
                return (sessionStateValue != null && Convert.ToInt16(sessionStateValue) != (int)CitrixState.Disconnected);
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
