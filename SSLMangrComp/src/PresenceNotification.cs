using System;

namespace SSLMangrComp
{
    /// <summary>
    /// The presence of the subscribed entity, as the last Notify gave it.
    /// </summary>
    public class PresenceNotification
    {
        private static readonly PresenceNotification PNInstance = new PresenceNotification();

        public static PresenceNotification Instance
        {
            get { return PNInstance; }
        }

        public string IPAddr = string.Empty;
        public string SubscriptionState = string.Empty;
        public string DeviceId = string.Empty;
        public string EntityType = string.Empty;
        public UInt32 EventValue = 2;
        public UInt32 PresenceState = 0;
    }
}
