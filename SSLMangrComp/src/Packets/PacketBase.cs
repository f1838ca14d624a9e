/*
 * Declares the protocol's enums and the abstract message type that PacketFactory builds from
 * received bytes. The factory reads MessageID just after the length prefix and DialogID from the
 * two bytes after that.
 */
using System;
using System.Runtime.InteropServices;

namespace SSLMangrComp.Packets
{
    [ComVisible(true)]
    public enum SubscriptionType
    {
        Secure = 0,
        Reliable = 1,
        Unreliable = 2
    };

    public enum AttributeTypes { DeviceID = 10, DeviceName = 11, UserName = 12, IPv4 = 13, Presence = 14, TalkGroupID = 15 };
    /// <summary>
    /// enum EntitiesTypes
    /// </summary>
    [ComVisible(true)]
    public enum EntitiesTypes { DeviceID = 10, DeviceName = 11, UserName = 12, IPv4 = 13, TalkGroupID = 15 };
    public enum SubscriptionState { Rejected = 1, Accepted = 2, Terminated = 3, RefreshAccepted = 4 };

    public enum KeepAliveType { Request = 0, Ack = 1 };

    /// <summary>
    /// A message of the PN protocol: [MessageID 1][DialogID 2][body].
    /// </summary>
    public abstract class PacketBase
    {
        public byte MessageID;
        public ushort DialogID;
        public DateTime PacketDataTime = DateTime.Now;

        /// <summary>
        /// ConnectionManager's HandlePacket acts only on the two Notify descriptions.
        /// </summary>
        public abstract string getPacketDescription();
    }
}
