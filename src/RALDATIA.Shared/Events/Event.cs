/*
 * Events are identified by a lowercase name taken from their runtime class name, and equality,
 * hashing and string conversion all go through ToString. One shared instance of each nested
 * subtype is exposed as a static property, and All gathers those eight into a new EventSet on
 * every call.
 */
using System;

namespace RALDATIA.Shared.Events
{
    // Define the Event class for event handling
    public class Event : IEquatable<Event?>
    {
        public bool Equals(Event? e) => this == e;

        /// <summary>
        /// A null event converts to an empty string, not to null.
        /// </summary>
        public static implicit operator string?(Event? e) => e?.ToString() ?? string.Empty;
        
        /// <summary>
        /// Two nulls compare equal through ReferenceEquals, while exactly one null compares
        /// unequal.
        /// </summary>
        public static bool operator ==(Event? e1, Event? e2) => ReferenceEquals(e1, e2) || (e1 is not null && e2 is not null && e1.ToString() == e2.ToString());

        public static bool operator !=(Event? e1, Event? e2) => !(e1 == e2);
        
        // Static properties for each event type
        public static SignInEvent SignIn { get; } = new ();
        public static HeartbeatEvent Heartbeat { get; } = new ();
        public static LockEvent Lock { get; } = new ();
        public static UnlockEvent Unlock { get; } = new ();
        public static ShowMeEvent ShowMe { get; } = new ();
        public static HideMeEvent HideMe { get; } = new ();
        public static ShowCodeEvent ShowCode { get; } = new ();
        public static SignOutEvent SignOut { get; } = new ();

        public static EventSet All() => new() { SignIn, Heartbeat, Lock, Unlock, ShowMe, HideMe, ShowCode, SignOut };

        // Nested classes for each event type
        public class SignInEvent : Event { }
        public class HeartbeatEvent : Event { }
        public class LockEvent : Event { }
        public class UnlockEvent : Event { }
        public class ShowMeEvent : Event { }
        public class HideMeEvent : Event { }
        public class ShowCodeEvent : Event { }
        public class SignOutEvent : Event { }

        public override bool Equals(object? obj) => obj is Event e && Equals(e);

        /// <summary>
        /// Hashing the same name used by == keeps equal events in the same hash bucket.
        /// </summary>
        public override int GetHashCode() => ToString().GetHashCode();

        // String representation of the event
        public override string ToString() {
            string typeName = GetType().Name;
            
            // HeartbeatEvent loses its suffix to give "heartbeat". A class name without the suffix
            // stays whole.
            if (typeName.EndsWith(typeof(Event).Name))
                typeName = typeName[0..^typeof(Event).Name.Length];

            return typeName.ToLower();
        }
    }
}
