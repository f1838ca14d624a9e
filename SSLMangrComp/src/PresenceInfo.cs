/*
 * Copies a Notify's fields into the single shared PresenceNotification and passes that object to
 * the callback stored by SendPresenceInfo. SendPresenceNotification overwrites the shared object
 * and returns it, so every holder sees the latest Notify. ResetPresenceNotification puts back the
 * same values the fields start with.
 */
using System;
using System.Collections.Generic;
using SSLMangrComp.Packets;

namespace SSLMangrComp
{
    /// <summary>
    /// Builds the presence notification from a received Notify and hands it to the registered callback.
    /// </summary>
    public class PresenceInfo
    {
        private static readonly PresenceInfo PIInstance = new PresenceInfo();
        private PresenceInfo_CallBack m_callBack;

        public static PresenceInfo Instance
        {
            get { return PIInstance; }
        }

        public PresenceNotification SendPresenceNotification(PacketBase packet)
        {
            // The packet must be a Notify; any other type throws InvalidCastException.
            Notify notify = (Notify)packet;
            PresenceNotification pn = PresenceNotification.Instance;
            pn.SubscriptionState = notify.SubState.ToString();
            pn.EntityType = notify.EntityType.ToString();
            pn.EventValue = (UInt32)notify.Event;
            // Attributes missing from the Notify become empty strings, and a missing Presence
            // becomes 0.
            pn.DeviceId = notify.Attributes.GetValueOrDefault(AttributeTypes.DeviceID, string.Empty);
            pn.IPAddr = notify.Attributes.GetValueOrDefault(AttributeTypes.IPv4, string.Empty);
            pn.PresenceState = UInt32.Parse(notify.Attributes.GetValueOrDefault(AttributeTypes.Presence, "0"));
            return pn;
        }

        public void SendPresenceInfo(PresenceInfo_CallBack callBack)
        {
            m_callBack = callBack;
        }

        public void CallPresenceInfoCallback(ref PresenceNotification pn)
        {
            // SendPresenceInfo must have run first; with no callback stored, this call throws
            // NullReferenceException.
            m_callBack(ref pn);
        }

        public void ResetPresenceNotification()
        {
            PresenceNotification pn = PresenceNotification.Instance;
            pn.IPAddr = string.Empty;
            pn.SubscriptionState = string.Empty;
            pn.DeviceId = string.Empty;
            pn.EntityType = string.Empty;
            pn.EventValue = 2;
            pn.PresenceState = 0;
        }
    }
}
