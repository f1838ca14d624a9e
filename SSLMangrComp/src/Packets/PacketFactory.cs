using System;

namespace SSLMangrComp.Packets
{
    /// <summary>
    /// Turns received bytes into a PacketBase according to the message ID that follows the length
    /// prefix.
    /// </summary>
    public static class PacketFactory
    {
        /// <summary>
        /// This method sorts the first value of the byte array to decide which 
        /// object it has to instantiate. Each message type has separate class to 
        /// handle it to reduce complexity in the class.
        /// </summary>
        /// <param name="data">byte array of data that has been recieved.</param>
        /// <param name="lengthbytes">number of length-prefix bytes before the message</param>
        /// <returns>object of packetbase</returns>
        public static PacketBase GetPacket(byte[] data, ushort lengthbytes)
        {
            PacketBase resultPacket = null;
            // The message ID sits right after the length-prefix bytes, so lengthbytes is used as
            // the offset. Callers must handle a null result for an unknown ID or a Notify that
            // fails to parse.
            switch (data[lengthbytes])
            {
                case 0x04:
                case 0x02:
                    try
                    {
                        resultPacket = new Notify(data, lengthbytes);
                    }
                    catch (Exception ex)
                    {
                        Console.Write("Invalid Notify packet recived!\n\nDetails: " + ex.Message, "Error");
                        resultPacket = null;
                    }
                    break;
                case 0x0B:
                    KeepAlive tempKeepAlive = new KeepAlive();
                    tempKeepAlive.MessageID = data[lengthbytes];
                    // BitConverter reads in host byte order. For example, with lengthbytes 2, data
                    // [x, x, 0x0B, 0x05, 0x00] gives DialogID 5 on a little-endian host. The array
                    // needs at least lengthbytes + 3 bytes.
                    tempKeepAlive.DialogID = BitConverter.ToUInt16(data, lengthbytes + 1);
                    return tempKeepAlive;
                default:
                    break;
            }
            return resultPacket;
        }
    }
}
