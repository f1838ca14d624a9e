/*
 * Defines the KeepAlive packet, which only supplies its own description text.
 */
namespace SSLMangrComp.Packets
{
    /// <summary>
    /// KeepAlive 0x0B: [KeepAliveType 1].
    /// </summary>
    public class KeepAlive : PacketBase
    {
        public override string getPacketDescription()
        {
            // ConnectionManager.HandlePacket acts only on Notify descriptions, so it ignores this
            // packet.
            return "KeepAlive Message";
        }
    }
}
