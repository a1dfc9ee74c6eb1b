/*
 * Reports the Event assigned from outside through the settable Event property, converted with an
 * explicit string cast, or an empty string while no event is set.
 */
using RALDATIA.Shared.Events;

namespace RALDATIA.Client.Probes
{
    public class EventProbe : Probe
    {
        public const string ProbeType = "eventname";

        public EventProbe(string name)
            : base(name)
        {
        }
        public override string Type => ProbeType;
        public override string Identification => ProbeType;

        public override string Value
        {
            get { return Event is null ? string.Empty : (string)Event; }
        }

        public Event? Event { get; set; }
    }
}
