/*
 * Reports the value of the environment variable named by Var, read again on every access, or an
 * empty string when that variable is not set.
 */
using System;

namespace RALDATIA.Client.Probes
{
    public class EnvironmentVariableProbe : Probe
    {
        public const string ProbeType = "env";
        private const string VarIdentifier = "var";

        public EnvironmentVariableProbe(string name, string var)
            : base(name)
        {
            Var = var;
        }
        public override string Type => ProbeType;

        public override string Identification => ProbeType;

        public override string Value
        {
            get { return Environment.GetEnvironmentVariable(Var) ?? string.Empty; }
        }

        public string Var { get; }
    }
}
