/*
 * Treats a plain Windows desktop as active when the last user shown at the logon screen matches
 * one of the names from the username service.
 */
using RALDATIA.Shared.Events;
using RALDATIA.Shared.Interfaces;
using Microsoft.Win32;
using System.Linq;


namespace RALDATIA.Client.Services.VirtualDesktopServices
{
    public class WindowDesktopStatusService : IVirtualDesktopStatusService
    {
        private readonly IUsernameService _usernameService;

        public WindowDesktopStatusService(IUsernameService usernameService)
        {
            _usernameService = usernameService;
        }

        public string Name
        {
            get { return "Windows Desktop"; }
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
            string keyName = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\LogonUI";
            string lastLoggedOnUser = Registry.GetValue(keyName, "LastLoggedOnUser", string.Empty) as string ?? string.Empty;
            // A missing value or a value that is not a string gives false at once.
            if (string.IsNullOrEmpty(lastLoggedOnUser))
            {
                return false;
            }

            // "DOMAIN\Alice" becomes "alice": the segment after the first backslash is kept, then
            // lower-cased before it is compared with the username list.
            if (lastLoggedOnUser.Contains('\\'))
            {
                lastLoggedOnUser = lastLoggedOnUser.Split(@"\")[1];
            }

            lastLoggedOnUser = lastLoggedOnUser.ToLower();

            var usernames = _usernameService.GetUsernames();
            return !string.IsNullOrEmpty(lastLoggedOnUser) && usernames!.Contains(lastLoggedOnUser);
        }
    }
}
