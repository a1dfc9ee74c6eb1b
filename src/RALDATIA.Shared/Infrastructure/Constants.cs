/*
 * Holds fixed strings: event type names such as signin, heartbeat, lock and showcode, and one
 * application action name. The event names are all lowercase, while the action name showWindow is
 * camelCase.
 */
namespace RALDATIA.Shared.Infrastructure;

public static class Constants
{
    public static class EventTypes
    {
        public const string SignIn = "signin";
        public const string Heartbeat = "heartbeat";
        public const string ShowMe = "showme";
        public const string HideMe = "hideme";
        public const string SignOut = "signout";
        public const string Lock = "lock";
        public const string Unlock = "unlock";
        public const string ShowCode = "showcode";
    }

    public static class ApplicationActionTypes
    {
        public const string ShowWindow = "showWindow";
    }
}
