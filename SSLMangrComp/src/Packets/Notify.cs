/*
 * Parses a Notify from a byte array, starting after lengthbytes bytes of length prefix, into the
 * subscription state, entity type, event and an attribute map. Take reads the fields in sequence,
 * while InRange and the Presence check reject values outside their enums. Each failure records
 * InternalError with an ErrorID in ErrorReporter and throws FormatException, so a short or
 * out-of-range message yields no Notify object.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace SSLMangrComp.Packets
{
    /// <summary>
    /// Notify from the PN server: 0x02 Reliable or 0x04 Unreliable Notify Message. Body:
    /// [SubscriptionState 1][EntitiesTypes 1][RequestEvent 1][count 1], then count attributes
    /// [AttributeTypes 1][n 1][value, n ASCII bytes]; the Presence value is a PresenceState number.
    /// </summary>
    public class Notify : PacketBase
    {
        public SubscriptionState SubState;
        public EntitiesTypes EntityType;
        public RequestEvent Event;
        public Dictionary<AttributeTypes, string> Attributes = new Dictionary<AttributeTypes, string>();

        private ErrorReporter ER = ErrorReporter.Instance;

        public Notify(byte[] data, ushort lengthbytes)
        {
            // lengthbytes is 2 for a TLS message and 0 for a UDP datagram.
            int pos = lengthbytes;
            MessageID = Take(data, ref pos, 1)[0];
            DialogID = BitConverter.ToUInt16(Take(data, ref pos, 2), 0);
            SubState = (SubscriptionState)InRange<SubscriptionState>(Take(data, ref pos, 1)[0]);
            EntityType = (EntitiesTypes)InRange<EntitiesTypes>(Take(data, ref pos, 1)[0]);
            Event = (RequestEvent)InRange<RequestEvent>(Take(data, ref pos, 1)[0]);
            // A count of 0 leaves Attributes empty, and the Presence check below then passes.
            int count = Take(data, ref pos, 1)[0];
            for (int i = 0; i < count; i++)
            {
                AttributeTypes type = (AttributeTypes)InRange<AttributeTypes>(Take(data, ref pos, 1)[0]);
                int length = Take(data, ref pos, 1)[0];
                // A repeated attribute type replaces the earlier value.
                Attributes[type] = Encoding.ASCII.GetString(Take(data, ref pos, length));
            }

            string presence;
            int presenceState;
            // Presence must be integer text that names a PresenceState member; a Notify without a
            // Presence attribute passes.
            if (Attributes.TryGetValue(AttributeTypes.Presence, out presence)
                && !(int.TryParse(presence, out presenceState) && Enum.IsDefined(typeof(PresenceState), presenceState)))
            {
                Fail(ErrorID.NotiyfyParametersOutOfRange, "Presence value out of range: " + presence);
            }
        }

        public override string getPacketDescription()
        {
            return MessageID == 0x04 ? "Unreliable Notify Message" : "Reliable Notify Message";
        }

        private byte[] Take(byte[] data, ref int pos, int count)
        {
            // Example: with a 10-byte array, pos 9 and count 2 fail, since 11 > 10.
            if (pos + count > data.Length)
            {
                Fail(ErrorID.IncompleteNotify, "Notify ends at byte " + data.Length);
            }
            byte[] part = new byte[count];
            Array.Copy(data, pos, part, 0, count);
            pos += count;
            return part;
        }

        private int InRange<T>(int value) where T : struct, Enum
        {
            if (!Enum.IsDefined(typeof(T), value))
            {
                Fail(ErrorID.NotiyfyParametersOutOfRange, typeof(T).Name + " out of range: " + value);
            }
            return value;
        }

        private void Fail(ErrorID id, string message)
        {
            ER.SetErrorReportCategory(ErrorCategory.InternalError);
            // ErrorReporter keeps the first error since its reset, so this id stays even when the
            // caller reports again.
            ER.SetErrorReportId(id);
            throw new FormatException(message);
        }
    }
}
