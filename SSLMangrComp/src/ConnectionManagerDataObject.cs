/*
 * Declares COM-visible enums for presence states and request event kinds.
 */
using System.Runtime.InteropServices;

namespace SSLMangrComp
{
    [ComVisible(true)]
    public enum PresenceState { Unknown = 0, Present = 1, Absent = 2 };
    [ComVisible(true)]
    public enum RequestEvent { Ack = 0, Presence = 1, Absence = 2, Unknown = 3 };
}
