/*
 * Turns the settings held in ConnectionConfig into a subscription. Subscribe validates the
 * address, mode and port, starts the listener for the mode, builds a Subscribe message carrying
 * that listener's port and sends it once through a client that is closed right afterwards. The TLS
 * pair serves Secure mode, and one UDPConnector serves the other modes as both client and
 * listener. Packets and errors from both listeners are forwarded through the PacketSentOrRecived
 * and ErrorReceived events. The listener keeps running after Subscribe returns, until
 * shutDownListen stops it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using SSLMangrComp.ConnectionLayer;
using SSLMangrComp.Connectors;
using SSLMangrComp.Packets;

namespace SSLMangrComp
{
    /// <summary>
    /// Subscribes to the PN server: starts the listener for the mode, sends the Subscribe with the
    /// listener's port, and hands every received packet and every listener failure on.
    /// </summary>
    public class LinkManager
    {
        public delegate void PacketSendOrRecievedHandle(PacketBase packet);
        public delegate void ErrorRecievedHandle(ErrorReport error);
        public event PacketSendOrRecievedHandle PacketSentOrRecived;
        public event ErrorRecievedHandle ErrorReceived;

        // The DH parameters that CertificateGenerator deployed
        private static readonly string DHParamPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Pritatro\\ARSDataAdmin\\Pritatro Default Certificate", "dhparam.pem");

        /// <summary>
        /// Shared with SSLMangrComp, which fills it before a subscription.
        /// </summary>
        private ConnectionConfig m_config = ConnectionConfig.Instance;
        private ErrorReporter ER = ErrorReporter.Instance;
        private TLSClientConnector m_tlsClient = new TLSClientConnector();
        private TLSServerConnector m_tlsListener = new TLSServerConnector();
        private UDPConnector m_udpConnector = new UDPConnector();
        /// <summary>
        /// Incremented before each Subscribe message, so the first one carries 1; as a ushort it
        /// wraps from 65535 to 0.
        /// </summary>
        private ushort m_dialogID;

        public LinkManager()
        {
            foreach (IServerListener listener in new IServerListener[] { m_tlsListener, m_udpConnector })
            {
                // The lambdas read the events only when something arrives, so handlers added after
                // construction still receive it; with no handler, ?.Invoke drops it.
                listener.RegisterIncomingPacketHandler(packet => PacketSentOrRecived?.Invoke(packet));
                listener.RegisterIncomingErrorHandler(error => ErrorReceived?.Invoke(error));
            }
        }

        public void SetTimeOut(string strTimeout)
        {
            // Only the UDP listener uses a timeout, and it takes effect at the next StartListener.
            m_udpConnector.SetTimeOutVal(strTimeout);
        }

        public void Subscribe(int expire, EntitiesTypes entityType, string entity, string events, SubscriptionType mode)
        {
            IPAddress pnAddress;
            // Fail throws, so a failed check stops Subscribe before any socket is opened. The
            // checks run in the order address, mode, port, and ErrorReporter keeps only the first
            // failure.
            if (!IPAddress.TryParse(m_config.ConCfIP, out pnAddress))
            {
                Fail(ErrorID.InvalidIP, "Invalid PN server IP: " + m_config.ConCfIP);
            }
            if (!Enum.IsDefined(typeof(SubscriptionType), mode))
            {
                Fail(ErrorID.InvalidSubscriptionType, "Invalid subscription type: " + mode);
            }
            // ConCfPort is unsigned, so only 0 and values above 65535 fail, e.g. 70000.
            if (m_config.ConCfPort < 1 || m_config.ConCfPort > 65535)
            {
                Fail(mode == SubscriptionType.Secure ? ErrorID.TCPPortOutOfRange : ErrorID.UDPPortOutOfRange, "Port out of range: " + m_config.ConCfPort);
            }

            IClientConnector client;
            IServerListener listener;
            if (mode == SubscriptionType.Secure)
            {
                // The listener starts before the client connects, because the Subscribe has to
                // carry its port.
                m_tlsListener.StartListener(pnAddress, m_config.ConCfCACert, m_config.ConCfClientCert, DHParamPath, m_config.ConCfPassPhrase, m_config.ConCfCipherSuite, mode);
                m_tlsClient.Connect(pnAddress, (int)m_config.ConCfPort, m_config.ConCfCACert, m_config.ConCfClientCert, m_config.ConCfPassPhrase, m_config.ConCfCipherSuite);
                client = m_tlsClient;
                listener = m_tlsListener;
            }
            else
            {
                // Port 0 lets the system pick the listen port.
                m_udpConnector.StartListener(0);
                m_udpConnector.Connect(pnAddress, (int)m_config.ConCfPort);
                client = m_udpConnector;
                listener = m_udpConnector;
            }

            try
            {
                // The port is read from whichever listener was started. The client is closed after
                // this single send, even when the send fails, while the listener stays open for
                // Notify messages.
                client.WriteData(SubscribeMessage(expire, entityType, entity, events, mode, listener.getPortNumber()));
            }
            finally
            {
                client.ShutdownClient();
            }
        }

        public void shutDownListen(SubscriptionType mode)
        {
            if (mode == SubscriptionType.Secure)
            {
                m_tlsListener.ShutdownServer();
            }
            else
            {
                m_udpConnector.ShutdownServer();
            }
        }

        // Subscribe 0x01: [MessageID 1][DialogID 2][mode 1][expire 4][listen port 2][entity type 1]
        // [n 1][entity][m 1][events]; over TLS behind a 2-byte length prefix
        private byte[] SubscribeMessage(int expire, EntitiesTypes entityType, string entity, string events, SubscriptionType mode, int listenPort)
        {
            List<byte> message = new List<byte> { 0x01 };
            // BitConverter writes in the machine's byte order, which is also the order the TLS
            // listener reads its prefix in.
            message.AddRange(BitConverter.GetBytes(++m_dialogID));
            message.Add((byte)mode);
            message.AddRange(BitConverter.GetBytes(expire));
            message.AddRange(BitConverter.GetBytes((ushort)listenPort));
            message.Add((byte)entityType);
            // Lengths are single bytes. ASCII encoding writes one byte for each character,
            // non-ASCII ones included, so the length matches the bytes that follow.
            message.Add((byte)entity.Length);
            message.AddRange(Encoding.ASCII.GetBytes(entity));
            message.Add((byte)events.Length);
            message.AddRange(Encoding.ASCII.GetBytes(events));
            if (mode == SubscriptionType.Secure)
            {
                // The prefix counts the message without itself, which matches TLSServerConnector
                // reading 2 bytes plus the prefix value.
                message.InsertRange(0, BitConverter.GetBytes((ushort)message.Count));
            }
            return message.ToArray();
        }

        private void Fail(ErrorID id, string message)
        {
            // Every validation failure in Subscribe is filed as InternalError.
            ER.SetErrorReportCategory(ErrorCategory.InternalError);
            ER.SetErrorReportId(id);
            throw new ClientConnectionException(message);
        }
    }
}
