/*
 * Lists the MAC addresses of the machine's wireless, Ethernet and type 53 network interfaces as
 * one comma-separated string. The scan result lives in static fields, so every instance shares it.
 * A new scan runs only when the last one is at least 30 seconds old. Each instance then filters
 * the shared list by its own upper-cased Prefix, so probes with different prefixes see different
 * subsets of the same scan.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;

namespace RALDATIA.Client.Probes
{
    public partial class MacAddressProbe : Probe
    {
        public const string ProbeType = "mac";
        private const int MinMacAddressLength = 12;
        private const string MacListDelimiter = ",";
        private static List<string> _lastMacAddresses = new();
        private static DateTime _lastVisit = DateTime.MinValue;

        public MacAddressProbe(string name, string prefix = "")
            : base(name)
        {
            Prefix = prefix;
        }

        public override string Type => ProbeType;

        /// <summary>
        /// The prefix is part of the identification, so probes that differ only in prefix are told
        /// apart.
        /// </summary>
        public override string Identification => "mac " + Prefix;

        public override string Value
        {
            get
            {
                var macs = new List<string>();

                if (_lastVisit.AddSeconds(30) > DateTime.Now)
                {
                    macs = _lastMacAddresses;
                }
                else
                {
                    foreach (var networkInterface in NetworkInterface.GetAllNetworkInterfaces())
                    {
                        // PhysicalAddress.ToString gives upper-case hex digits without separators,
                        // such as "00155D01AB02". This is why there is a 12 character minimum and
                        // why the prefix is upper-cased.
                        var mac = networkInterface.GetPhysicalAddress().ToString();
                        if (!string.IsNullOrWhiteSpace(mac)
                            && !macs.Contains(mac)
                            && IsValidNetworkInterfaceType(networkInterface.NetworkInterfaceType, networkInterface.OperationalStatus))
                        {
                            // Interfaces that are up count as active. Wireless interfaces that are
                            // down are dropped. Ethernet and type 53 interfaces that are down
                            // count only when IsDockingStationNic returns true.
                            var isActive = (networkInterface.OperationalStatus == OperationalStatus.Up);
                            if (networkInterface.OperationalStatus == OperationalStatus.Down)
                            {
                                if (networkInterface.NetworkInterfaceType == NetworkInterfaceType.Ethernet ||
                                    networkInterface.NetworkInterfaceType == (NetworkInterfaceType)53)
                                {
                                    isActive = IsDockingStationNic(networkInterface);
                                }
                            }

                            if (isActive && mac.Length >= MinMacAddressLength)
                            {
                                macs.Add(mac);
                            }
                        }

                        _lastMacAddresses = macs;
                        _lastVisit = DateTime.Now;
                    }
                }

                // This builds a new list, so the prefix filter never changes the cached list that
                // other instances share.
                macs = macs.Where(mac => mac.Length >= MinMacAddressLength
                        && mac.IndexOf((Prefix ?? string.Empty).ToUpper(), StringComparison.Ordinal) == 0).ToList();
                return string.Join(MacListDelimiter, macs);
            }
        }

        public string Prefix { get; }

        /// <summary>
        /// Only these three types pass, and only while up or down; any other status, such as
        /// testing or dormant, rejects the interface.
        /// </summary>
        private static bool IsValidNetworkInterfaceType(NetworkInterfaceType type, OperationalStatus operationalStatus)
        {
            switch (type)
            {
                case NetworkInterfaceType.Wireless80211:
                    return (operationalStatus == OperationalStatus.Up) ||
                        (operationalStatus == OperationalStatus.Down);

                case NetworkInterfaceType.Ethernet:
                case (NetworkInterfaceType)53:
                    return (operationalStatus == OperationalStatus.Up) ||
                        (operationalStatus == OperationalStatus.Down);

                default:
                    return false;
            }
        }
    }
}
