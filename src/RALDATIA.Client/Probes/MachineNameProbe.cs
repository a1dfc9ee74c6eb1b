/*
 * Reports the local computer name from Environment.MachineName as the value; apart from its name,
 * the probe keeps no state.
 */
using System;
using Microsoft.Win32;

namespace RALDATIA.Client.Probes
{
    public class MachineNameProbe : Probe
    {
        public const string ProbeType = "machineid";

        public MachineNameProbe(string name)
            : base(name)
        {
        }

        public override string Type => ProbeType;

        public override string Identification => ProbeType;

        public override string Value => Environment.MachineName;
    }
}
