using System;
using System.Linq;
using System.Net.Sockets;
using System.Net.Security;
using System.Net;
using System.IO;
using SSLMangrComp.Connectors;
using OpenSSL;
using OpenSSL.X509;
using OpenSSL.Core;

using Exceptions  = SSLMangrComp.Connectors.ClientConnectionException;

namespace SSLMangrComp.ConnectionLayer
{
    /// <summary>
    /// Opens a TLS client connection with OpenSSL and rejects any session that is not mutually
    /// authenticated TLS using AES-256.
    /// </summary>
    class TLSClientConnector : IClientConnector
    {
        public TLSClientConnector()
        {
        }
        //This class represent client TLS connector
        private static TcpClient client = null;
        private OpenSSL.SslStream sslStream = null;
        // TLS 1.0 up to 1.2; OpenSSL allows no gap between the versions that it offers
        internal const SslProtocols TlsProtocols = SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12;
        // The trusted CA certificates that Connect was given
        private X509Chain caCerts = null;

        /// <summary>
        /// A category and ID are recorded here before each failure is thrown, so callers read the
        /// reason from this object rather than from the exception.
        /// </summary>
        ErrorReporter ER = ErrorReporter.Instance;

        /// <summary>
        /// Does nothing; only the overload that takes certificates opens a connection.
        /// </summary>
        public void Connect(System.Net.IPAddress pnIPAddress, int portNumber)
        {
            // Empty
        }
        
        //This method is used to connect to the server and to establish a 
        //secure connetion. The calling applciation passes in the Server's Ip address 
        //and port number.
        //Calling application also pass in the certificate file and certificate passhphrase.
        
        //All the negotiated data are refer to what the client support against the 
        //server.
        //If client couldn't get all the requirments stated in the above parameters 
        //connection will be termainted.
        public void Connect(System.Net.IPAddress pnIPAddress,int portNumber,
                            string CACertificate, 
                            string ClientKey,
                            string ClientKeyPassphrase,
                            string CipherSuite)
        {
            // While a stream is open, a second Connect keeps the existing session and ignores the
            // new arguments.
            if (sslStream != null)
            {
                return;
            }

            try
            {
                // We are creating the client's certificate list, and the CA certificate that OpenSsl Library validates the server's cert against
                X509List clientCerts = new X509List();
                // CACertificate must be base64 DER and ClientKey base64 PKCS#12. A bad encoding or
                // a wrong passphrase throws here and is reported as UnableToOpenSocket.
                X509Certificate caCert = X509Certificate.FromDER(new BIO(Convert.FromBase64String(CACertificate)));
                X509Certificate cert = X509Certificate.FromPKCS12(new BIO(Convert.FromBase64String(ClientKey)), ClientKeyPassphrase);
                clientCerts.Add(cert);
                caCerts = new X509Chain(caCert.PEM);
                // We are creating a TcpClient given by the .NET library
                client = new TcpClient(pnIPAddress.ToString(), portNumber);
                // We pass the TcpClient to SslStream for securly sending bytes over the TcpClient
                sslStream = new OpenSSL.SslStream(client.GetStream(), false, new RemoteCertificateValidationHandler(ValidateRemoteCert), new LocalCertificateSelectionHandler(clientCertificateSelectionCallback));

                // The cipher list must be set before AuthenticateAsClient so that it applies to
                // the handshake.
                sslStream.SetCipherList(CipherSuite);

                // The IP address string is used as the target host name.
                sslStream.AuthenticateAsClient(pnIPAddress.ToString(), clientCerts, caCerts, TlsProtocols, SslStrength.All, false);

                 // Mutually Authenticated client or not
                if (sslStream.IsMutuallyAuthenticated == false)
                {
                    ShutdownClient();
                    ER.SetErrorReportCategory(ErrorCategory.ProtocolError);
                    ER.SetErrorReportId(ErrorID.MutualAuthenticationFail);
                    throw new Exceptions("failed - Stream is not mutally authenticated");
                }
                
                // TLS or not
                if ((sslStream.SslProtocol & TlsProtocols) == SslProtocols.None)
                {
                    ShutdownClient();
                    ER.SetErrorReportCategory(ErrorCategory.ProtocolError);
                    ER.SetErrorReportId(ErrorID.TLSProtocolFailed);
                    throw new Exceptions("failed - negotiated a non Tls connection");
                }

                // 256bit encryption or not
                if (sslStream.CipherStrength < 256)
                {
                    ShutdownClient();
                    ER.SetErrorReportCategory(ErrorCategory.ProtocolError);
                    ER.SetErrorReportId(ErrorID.CipherStrengthFail);
                    throw new Exceptions("failed - negotiated less that 256bit cipher");
                }

                // Aes256 or not
                if (sslStream.CipherAlgorithm != CipherAlgorithmType.Aes256)
                {
                    ShutdownClient();
                    ER.SetErrorReportCategory(ErrorCategory.ProtocolError);
                    ER.SetErrorReportId(ErrorID.AESCipherFail);
                    throw new Exceptions("failed - negotiatied cipher wasn't Aes256");
                }
            }
            catch (ClientConnectionException ccx)
            {
                throw ccx;
            }
            catch (Exception ex)
            {
                // Every other failure, such as a certificate parse, TCP connect or handshake
                // error, is reported as a link establishment error.
                ShutdownClient();
                ER.SetErrorReportCategory(ErrorCategory.LinkEstablishmentError);
                ER.SetErrorReportId(ErrorID.UnableToOpenSocket);
                throw new Exceptions("Connetion Failed: " + ex.Message);
            }
        }

        // This method is used by the client to shutdown the connection .In the 
        // connect method calls this method in case of connection failure
        // or after writing the package.
        public void ShutdownClient()
        {   
            if (sslStream != null)
            {
                sslStream.Close();
                sslStream = null;
            }

            if (client != null)
            {
                client.Close();
            }
        }

        //Write Data method is called to write the byte array 
        //to stream.
        public void WriteData(byte[] dataToWrite)
        {
            // Writing before a successful Connect is reported as InternalError /
            // MessageCouldNotBeParsed.
            if(sslStream != null)
            {
                sslStream.Write(dataToWrite,0, dataToWrite.Length);
            }
            else
            {
                ER.SetErrorReportCategory(ErrorCategory.InternalError);
                ER.SetErrorReportId(ErrorID.MessageCouldNotBeParsed);
                throw new Exceptions("Connection is not opened!");
            }
        }

        // This method will check a validation of the exsisiting certification and show an error if 
        // certification is expired or not yet active
        public bool ValidateRemoteCert(object obj, X509Certificate cert, X509Chain chain, int depth, VerifyResult result)
        {
            bool bIsValid = false;
            switch (result)
            {
                case VerifyResult.X509_V_OK:
                    bIsValid = true;
                    break;

                case VerifyResult.X509_V_ERR_CERT_NOT_YET_VALID:
                case VerifyResult.X509_V_ERR_ERROR_IN_CERT_NOT_BEFORE_FIELD:
                    ER.SetErrorReportCategory(ErrorCategory.CertificateError);
                    ER.SetErrorReportId(ErrorID.CertificateNotYetActive);
                    bIsValid = false;
                    break;

                case VerifyResult.X509_V_ERR_CERT_HAS_EXPIRED:
                case VerifyResult.X509_V_ERR_ERROR_IN_CERT_NOT_AFTER_FIELD:
                    ER.SetErrorReportCategory(ErrorCategory.CertificateError);
                    ER.SetErrorReportId(ErrorID.CertificateExpired);
                    bIsValid = false;
                    break;

                // When the issuer cannot be found or trusted, the certificate is accepted only if
                // it is itself one of the CA certificates passed to Connect.
                case VerifyResult.X509_V_ERR_UNABLE_TO_GET_ISSUER_CERT:
                case VerifyResult.X509_V_ERR_UNABLE_TO_VERIFY_LEAF_SIGNATURE:
                case VerifyResult.X509_V_ERR_UNABLE_TO_GET_ISSUER_CERT_LOCALLY:
                case VerifyResult.X509_V_ERR_CERT_UNTRUSTED:
                    bIsValid = CheckCert(cert, caCerts);
                    break;
                case VerifyResult.X509_V_ERR_DEPTH_ZERO_SELF_SIGNED_CERT:
                    bIsValid = CheckCert(cert, caCerts);
                    if (bIsValid == false)
                    {
                        ER.SetErrorReportCategory(ErrorCategory.CertificateError);
                        ER.SetErrorReportId(ErrorID.CertificateNotSigned);
                    }
                    break;
                case VerifyResult.X509_V_ERR_SELF_SIGNED_CERT_IN_CHAIN:
                    bIsValid = CheckCert(cert, caCerts);
                    break;
                // Any other verification error is rejected without recording an error report.
                default:
                    bIsValid = false;
                    break;
            }
            return bIsValid;
        }

        // This method will allow us to choose the certification to authenticate a trusted connection, choose the certification 
        // based on it's subject name and the issuer name, also the acceptable Certification by the server.
        public X509Certificate clientCertificateSelectionCallback(object sender, string targetHost, X509List localCerts, X509Certificate remoteCert, string[] acceptableIssuers)
        {
            X509Certificate SelectedCert = null;
            // The break only ends the scan of localCerts, so a match under a later issuer replaces
            // an earlier one. The last matching issuer in the list wins.
            for (int i = 0; i < acceptableIssuers.GetLength(0); i++)
            {
                X509Name issuer = new X509Name(acceptableIssuers[i]);
                foreach (X509Certificate cert in localCerts)
                {
                    if (cert.Issuer.CompareTo(issuer) == 0)
                    {
                        // This client certificate is one that the server is accepting.
                        SelectedCert = cert;
                        break;
                    }
                }

                // X509Name holds a native handle, so it is released on every pass.
                issuer.Dispose();
            }

            return SelectedCert;
        }

        // This method will check our own certification against the exsisting one and authenticate a successful message
        // if the certification are matching if not match, returns false.
        public bool CheckCert(X509Certificate cert, X509Chain chain)
        {
            bool bIsValid = false;
            if (cert != null && chain != null)
            {
                foreach (X509Certificate CheckedCert in chain)
                {
                    if (cert.PEM == CheckedCert.PEM)
                    {
                        bIsValid = true;
                        break;
                    }
                }
            }
            return bIsValid;
        }
    }
}
