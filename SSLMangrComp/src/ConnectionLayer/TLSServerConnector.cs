/*
 * Accepts TLS connections from the PN server on a port the system picks, and turns each
 * length-prefixed message into a packet through HandOn. StartListener checks the DH parameter
 * file, loads the CA and client certificates from base64, opens the socket and starts a background
 * thread. getPortNumber then gives the port that LinkManager puts into the Subscribe. The thread
 * serves one connection at a time: handshake, read messages until the peer closes, then accept the
 * next. Failures before the thread starts are recorded in ErrorReporter and thrown; failures on
 * the thread go to the registered error handler.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using OpenSSL;
using OpenSSL.Core;
using OpenSSL.Crypto;
using OpenSSL.X509;
using SSLMangrComp.Packets;

namespace SSLMangrComp.ConnectionLayer
{
    // TLS listener on an ephemeral port for Secure subscriptions: the PN server connects to it with a
    // certificate from the CA and sends its Notify messages, each behind a 2-byte length prefix.
    class TLSServerConnector : ListenerBase, IServerListener
    {
        private TcpListener m_listener;
        private X509Certificate m_cert;
        private X509Chain m_caCerts;
        private string m_cipherSuite;

        public void StartListener(IPAddress pnIPAddress, string CACertificate, string ClientKey, string DHParamFilePath, string ClientKeyPassphrase, string CipherSuite, SubscriptionType LMode)
        {
            // Stopping any earlier listener first ends its accept thread and frees its port before
            // a new one is opened.
            ShutdownServer();
            // The deployed DH parameters must be there; the .NET TLS behind the wrapper takes none
            try
            {
                // The file is read and parsed only to prove that it holds DH parameters, and the
                // object is disposed at once. A missing or malformed file lands in the catch as
                // CertificateError with DHNotFound.
                DH.FromParametersPEM(BIO.File(DHParamFilePath, "r")).Dispose();
            }
            catch (Exception ex)
            {
                ER.SetErrorReportCategory(ErrorCategory.CertificateError);
                ER.SetErrorReportId(ErrorID.DHNotFound);
                throw new Connectors.ClientConnectionException("DH parameters not found: " + ex.Message);
            }
            try
            {
                // The CA certificate arrives as base64 DER. It is decoded, turned into PEM text
                // and wrapped as the chain that connecting clients' certificates are checked
                // against.
                m_caCerts = new X509Chain(X509Certificate.FromDER(new BIO(Convert.FromBase64String(CACertificate))).PEM);
                m_cert = X509Certificate.FromPKCS12(new BIO(Convert.FromBase64String(ClientKey)), ClientKeyPassphrase);
                m_cipherSuite = CipherSuite;
                // Port 0 on all interfaces lets the system choose a free port, which getPortNumber
                // reads back.
                m_listener = new TcpListener(IPAddress.Any, 0);
                m_listener.Start();
            }
            catch (Exception ex)
            {
                ER.SetErrorReportCategory(ErrorCategory.InternalError);
                ER.SetErrorReportId(ErrorID.TLSServerInternalfailure);
                throw new Connectors.ClientConnectionException("TLS listener failed: " + ex.Message);
            }
            // The listener object is passed to the thread as its state, so the thread keeps using
            // it after ShutdownServer clears the field; Stop then makes its AcceptTcpClient throw.
            // A background thread does not keep the process alive.
            new Thread(Listen) { IsBackground = true }.Start(m_listener);
        }

        /// <summary>
        /// Does nothing; this connector starts only through the overload that carries the
        /// certificates.
        /// </summary>
        public void StartListener(int port)
        {
            // Empty
        }

        private void Listen(object state)
        {
            TcpListener listener = (TcpListener)state;
            while (true)
            {
                TcpClient tcp;
                try
                {
                    tcp = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    // Stopped by ShutdownServer
                    return;
                }
                using (tcp)
                {
                    // Receive runs on this thread, so the next connection is accepted only after
                    // the current peer has closed or failed. The using then closes the socket.
                    Receive(tcp);
                }
            }
        }

        private void Receive(TcpClient tcp)
        {
            OpenSSL.SslStream ssl = new OpenSSL.SslStream(tcp.GetStream(), false, null, null);
            try
            {
                ssl.SetCipherList(m_cipherSuite);
                // Handshakes as server with a client certificate required and checked against the
                // CA chain; the cipher list has to be set before this. A failed handshake is
                // reported as ProtocolError and drops the connection.
                ssl.AuthenticateAsServer(m_cert, true, m_caCerts, TLSClientConnector.TlsProtocols, SslStrength.All, false);
            }
            catch (Exception)
            {
                ReportError(ErrorCategory.ProtocolError, ErrorID.TLSProtocolFailed);
                return;
            }
            try
            {
                byte[] prefix = new byte[2];
                while (Fill(ssl, prefix, 0))
                {
                    // The prefix is the body length in the machine's byte order, as
                    // LinkManager.SubscribeMessage writes it. Example: prefix bytes 0A 00 on a
                    // little-endian machine give 10, so data is 12 bytes with the prefix kept in
                    // front.
                    byte[] data = new byte[2 + BitConverter.ToUInt16(prefix, 0)];
                    prefix.CopyTo(data, 0);
                    // A peer that closes between messages ends the loop with no error. One that
                    // closes inside a body raises EndOfStreamException, which is reported below as
                    // Disconnected.
                    if (!Fill(ssl, data, 2))
                    {
                        throw new System.IO.EndOfStreamException();
                    }
                    HandOn(data, 2);
                }
            }
            catch (Exception)
            {
                // Any exception from reading, or from the packet handler that HandOn calls, ends
                // the connection here.
                ReportError(ErrorCategory.LinkEstablishmentError, ErrorID.Disconnected);
            }
            finally
            {
                ssl.Close();
            }
        }

        // Reads until the buffer is full from offset on; false when the peer closed first
        private static bool Fill(OpenSSL.SslStream ssl, byte[] buffer, int offset)
        {
            while (offset < buffer.Length)
            {
                // Read may return fewer bytes than asked for, so the offset advances and the loop
                // keeps filling the rest.
                int read = ssl.Read(buffer, offset, buffer.Length - offset);
                if (read == 0)
                {
                    return false;
                }
                offset += read;
            }
            return true;
        }

        public void ShutdownServer()
        {
            if (m_listener != null)
            {
                // Stop makes the blocked AcceptTcpClient in Listen throw, which ends that thread;
                // clearing the field makes IsServerRunning report false.
                m_listener.Stop();
                m_listener = null;
            }
        }

        public bool IsServerRunning()
        {
            return m_listener != null;
        }

        public int getPortNumber()
        {
            // Valid only while the listener runs, because after ShutdownServer the field is null.
            return ((IPEndPoint)m_listener.LocalEndpoint).Port;
        }
    }
}
