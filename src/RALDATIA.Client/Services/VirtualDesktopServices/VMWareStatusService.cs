/*
 * Treats a VMware session as active while a ViewClient_MAC_Address value is present. The value is
 * looked for under the current user's Volatile Environment key or its per-session subkey. The key
 * where it was last found is remembered and read directly on later calls. Once the last search is
 * more than an hour old, the remembered key is dropped and both keys are searched again.
 */
using RALDATIA.Shared.Events;
using RALDATIA.Shared.Interfaces;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace RALDATIA.Client.Services.VirtualDesktopServices
{
    public class VMWareStatusService : IVirtualDesktopStatusService
    {
        private string _VMWareKey = string.Empty;
        private DateTime? _lastUpdateVMWareKey = null;
        public string Name
        {
            get { return "VMWare"; }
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
            // _VMWareKey is cleared when the last key search was more than an hour ago.
            if (_lastUpdateVMWareKey.HasValue &&
                _lastUpdateVMWareKey.Value < DateTime.Now.AddHours(-1))
            {
                _VMWareKey = string.Empty;
            }

            object? vmWareMAC;
            if (!string.IsNullOrEmpty(_VMWareKey))
            {
                vmWareMAC = Registry.GetValue(
                    keyName: _VMWareKey,
                    valueName: "ViewClient_MAC_Address",
                    defaultValue: string.Empty);

                if (vmWareMAC != null &&
                    !string.IsNullOrEmpty(Convert.ToString(vmWareMAC)))
                {
                    return true;
                }
                // If the remembered key's value has gone empty, the result is false without
                // searching the other key, until the hour has passed.
                return false;
            }

            // The search time is stamped even when nothing is found. Without a remembered key,
            // though, every call searches anyway.
            _lastUpdateVMWareKey = DateTime.Now;

            List<string> vmWareKeys = new()
            {
                @"HKEY_CURRENT_USER\Volatile Environment",
                $@"HKEY_CURRENT_USER\Volatile Environment\{Process.GetCurrentProcess().SessionId}",
            };

            foreach (var key in vmWareKeys)
            {
                vmWareMAC = Registry.GetValue(
                    keyName: key,
                    valueName: "ViewClient_MAC_Address",
                    defaultValue: string.Empty);

                if (vmWareMAC != null &&
                    !string.IsNullOrEmpty(Convert.ToString(vmWareMAC)))
                {
                    _VMWareKey = key;
                    return true;
                }
            }

            return false;
        }
    }
}
