using System;
using SSLMangrComp.Packets;

namespace SSLMangrComp.ConnectionLayer
{
    // What the TLS and UDP listeners share: the registered handlers and the parsing of what arrives
    abstract class ListenerBase
    {
        protected ErrorReporter ER = ErrorReporter.Instance;
        private PacketRecivedHandle m_packetHandler;
        private ErrorReceivedHandle m_errorHandler;

        public void RegisterIncomingPacketHandler(PacketRecivedHandle hdl)
        {
            m_packetHandler = hdl;
        }

        public void RegisterIncomingErrorHandler(ErrorReceivedHandle hdl)
        {
            m_errorHandler = hdl;
        }

        // Parses a received message and hands the packet on, or reports it as unparsable
        protected void HandOn(byte[] data, ushort lengthbytes)
        {
            PacketBase packet = null;
            try
            {
                packet = PacketFactory.GetPacket(data, lengthbytes);
            }
            catch (Exception)
            {
                // Too short for its message ID
            }
            if (packet != null)
            {
                m_packetHandler(packet);
            }
            else
            {
                ReportError(ErrorCategory.InternalError, ErrorID.MessageCouldNotBeParsed);
            }
        }

        protected void ReportError(ErrorCategory category, ErrorID id)
        {
            ER.SetErrorReportCategory(category);
            ER.SetErrorReportId(id);
            m_errorHandler(ER.Report);
        }
    }
}
