/*
 * Treats the Remote Desktop session as active only while the current terminal services session,
 * read through Cassia, is in the Active connection state. Locking and unlocking are reported as
 * sign-out and sign-in events.
 */
using Cassia;
using RALDATIA.Shared.Events;
using RALDATIA.Shared.Interfaces;

namespace RALDATIA.Client.Services.VirtualDesktopServices
{
    public class RemoteDesktopStatusService : IVirtualDesktopStatusService
    {
        public string Name
        {
            get { return "RDP"; }
        }

        public Event LockDesktopEvent
        {
            get { return Event.SignOut; }
        }

        public Event UnlockDesktopEvent
        {
            get { return Event.SignIn; }
        }

        public bool IsActive()
        {
            var manager = new TerminalServicesManager();
            return (manager.CurrentSession.ConnectionState == ConnectionState.Active);
        }
    }
}
