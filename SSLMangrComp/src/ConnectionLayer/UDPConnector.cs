/*
 * Sends the Subscribe as one datagram to the PN server and receives Notify datagrams on a separate
 * socket, taking each datagram as one whole message. The sending socket comes from Connect and is
 * used by WriteData until ShutdownClient. The receiving socket comes from StartListener and is
 * read on a background thread until ShutdownServer or a receive timeout. SetTimeOutVal must run
 * before StartListener, because the timeout is applied only when the socket is created.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using SSLMangrComp.Connectors;
using SSLMangrComp.Packets;

using Exceptions = SSLMangrComp.Connectors.ClientConnectionException;

namespace SSLMangrComp.ConnectionLayer
{
    // Clear UDP for Reliable and Unreliable subscriptions: sends the Subscribe to the PN server and
    // listens on an ephemeral port for its Notify datagrams, which carry no length prefix.
    class UDPConnector : ListenerBase, IClientServerConnector
    {
        private UdpClient m_client;
        private UdpClient m_listener;
        private int m_timeoutMs;

        public void Connect(IPAddress pnIPAddress, int portNumber)
        {
            try
            {
                m_client = new UdpClient();
                // Setting a default remote lets WriteData send with no endpoint; a bad address or
                // port is recorded as LinkEstablishmentError and rethrown.
                m_client.Connect(pnIPAddress, portNumber);
            }
            catch (Exception ex)
            {
                ER.SetErrorReportCategory(ErrorCategory.LinkEstablishmentError);
                ER.SetErrorReportId(ErrorID.UDPArgumentException);
                throw new Exceptions("UDP connect failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Does nothing; UDP carries no certificates.
        /// </summary>
        public void Connect(IPAddress pnIPAddress, int portNumber, string CACertificate, string ClientKey, string ClientKeyPassphrase, string CipherSuite)
        {
            // Empty
        }

        public void ShutdownClient()
        {
            if (m_client != null)
            {
                m_client.Close();
                m_client = null;
            }
        }

        public void WriteData(byte[] dataToWrite)
        {
            try
            {
                // Requires Connect first; a send failure is recorded as ProtocolError.
                m_client.Send(dataToWrite, dataToWrite.Length);
            }
            catch (Exception ex)
            {
                ER.SetErrorReportCategory(ErrorCategory.ProtocolError);
                ER.SetErrorReportId(ErrorID.UDPDataSendFail);
                throw new Exceptions("UDP send failed: " + ex.Message);
            }
        }

        // Listens on the port (0: an ephemeral one) until shut down or until nothing came within the timeout
        public void StartListener(int port)
        {
            ShutdownServer();
            m_listener = new UdpClient(port);
            // ReceiveTimeout is in milliseconds and 0 means no limit, so with no timeout set the
            // thread waits until ShutdownServer.
            m_listener.Client.ReceiveTimeout = m_timeoutMs;
            new Thread(Listen) { IsBackground = true }.Start(m_listener);
        }

        public void StartListener(IPAddress pnIPAddress, string CACertificate, string ClientKey, string DHParamFilePath, string ClientKeyPassphrase, string CipherSuite, SubscriptionType LMode)
        {
            // Empty
        }

        private void Listen(object state)
        {
            UdpClient listener = (UdpClient)state;
            IPEndPoint from = null;
            while (true)
            {
                byte[] data;
                try
                {
                    // The sender's endpoint is not checked, so a datagram from any address is
                    // handed on. A timeout throws and ends the thread without calling the error
                    // handler.
                    data = listener.Receive(ref from);
                }
                catch (Exception)
                {
                    // Shut down, or timed out
                    return;
                }
                // After ShutdownServer the field is null or holds a newer socket, so the thread of
                // a replaced socket stops here instead of handing on.
                if (listener != m_listener)
                {
                    // Closing the socket ends the blocked Receive with no data
                    return;
                }
                // Offset 0, because UDP messages carry no length prefix.
                HandOn(data, 0);
            }
        }

        public void ShutdownServer()
        {
            UdpClient listener = m_listener;
            // The field is cleared before Close so that the Listen thread, woken by the close,
            // sees that it no longer owns the current socket.
            m_listener = null;
            if (listener != null)
            {
                listener.Close();
            }
        }

        public bool IsServerRunning()
        {
            return m_listener != null;
        }

        public int getPortNumber()
        {
            return ((IPEndPoint)m_listener.Client.LocalEndPoint).Port;
        }

        // The timeout in seconds, for the listener
        public void SetTimeOutVal(string strTime)
        {
            double seconds;
            // A value that fails to parse leaves 0 seconds, which means no timeout. Example: "2.5"
            // gives 2500 ms.
            Double.TryParse(strTime, out seconds);
            m_timeoutMs = (int)(seconds * 1000);
        }
    }
}
