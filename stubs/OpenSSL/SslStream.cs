// Stand-in for the OpenSSL.NET wrapper (namespace OpenSSL): a TLS stream that hands the
// connection on to System.Net.Security.SslStream and verifies peers the way OpenSSL does.
using System;
using System.IO;
using System.Linq;
using System.Net.Security;
using OpenSSL.X509;
using Net = System.Security.Authentication;
using Sys = System.Security.Cryptography.X509Certificates;

namespace OpenSSL
{
    [Flags]
    public enum SslProtocols
    {
        None = 0,
        Tls = (int)Net.SslProtocols.Tls,
        Tls11 = (int)Net.SslProtocols.Tls11,
        Tls12 = (int)Net.SslProtocols.Tls12,
        Tls13 = (int)Net.SslProtocols.Tls13
    }

    /// <summary>All: no cipher class is left out beyond what SetCipherList sets.</summary>
    public enum SslStrength { All }

    public enum CipherAlgorithmType
    {
        None = 0,
        Aes128 = (int)Net.CipherAlgorithmType.Aes128,
        Aes256 = (int)Net.CipherAlgorithmType.Aes256
    }

    /// <summary>Called once per depth of the peer's chain, from the top down to the peer's own
    /// certificate (depth 0); chain is the trusted CA list. Returning false ends the handshake.</summary>
    public delegate bool RemoteCertificateValidationHandler(object sender, X509Certificate cert, X509Chain chain, int depth, VerifyResult result);
    public delegate X509Certificate LocalCertificateSelectionHandler(object sender, string targetHost, X509List localCerts, X509Certificate remoteCert, string[] acceptableIssuers);

    public class SslStream
    {
        private readonly System.Net.Security.SslStream ssl;
        private readonly RemoteCertificateValidationHandler remoteHandler;
        private readonly LocalCertificateSelectionHandler localHandler;
        private CipherSuitesPolicy cipherPolicy;

        public SslStream(Stream stream, bool leaveInnerStreamOpen, RemoteCertificateValidationHandler remoteHandler, LocalCertificateSelectionHandler localHandler)
        {
            ssl = new System.Net.Security.SslStream(stream, leaveInnerStreamOpen);
            this.remoteHandler = remoteHandler;
            this.localHandler = localHandler;
        }

        /// <summary>Takes ':'-separated suite names as TlsCipherSuite spells them; false when one is unknown.</summary>
        public bool SetCipherList(string list)
        {
            string[] names = list.Split(':');
            TlsCipherSuite[] suites = new TlsCipherSuite[names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                if (!Enum.TryParse(names[i], out suites[i]))
                    return false;
            }
            cipherPolicy = new CipherSuitesPolicy(suites);
            return true;
        }

        /// <summary>
        /// sslStrength is not used in this stub, and only SetCipherList narrows the suites;
        /// OpenSSL.NET builds its cipher string from the strength.
        /// </summary>
        public void AuthenticateAsClient(string targetHost, X509List certificates, X509Chain caCertificates, SslProtocols enabledSslProtocols, SslStrength sslStrength, bool checkCertificateRevocation)
        {
            SslClientAuthenticationOptions options = new SslClientAuthenticationOptions
            {
                TargetHost = targetHost,
                ClientCertificates = new Sys.X509CertificateCollection(certificates.Select(c => c.Cert).ToArray()),
                EnabledSslProtocols = (Net.SslProtocols)enabledSslProtocols,
                CipherSuitesPolicy = cipherPolicy,
                CertificateRevocationCheckMode = checkCertificateRevocation ? Sys.X509RevocationMode.Online : Sys.X509RevocationMode.NoCheck,
                RemoteCertificateValidationCallback = (s, cert, chain, errors) => Verify(cert, chain, caCertificates)
            };
            if (localHandler != null)
            {
                options.LocalCertificateSelectionCallback = (s, host, local, remote, issuers) => localHandler(this, host, certificates,
                    remote == null ? null : new X509Certificate(new Sys.X509Certificate2(remote)),
                    issuers.Select(i => new X509Name(new Sys.X500DistinguishedName(i)).ToString()).ToArray())?.Cert;
            }
            ssl.AuthenticateAsClient(options);
        }

        /// <summary>Sends caCertificates as the acceptable issuers and, where a client certificate is
        /// required, accepts only one that verifies against them.</summary>
        public void AuthenticateAsServer(X509Certificate serverCertificate, bool clientCertificateRequired, X509Chain caCertificates, SslProtocols enabledSslProtocols, SslStrength sslStrength, bool checkCertificateRevocation)
        {
            Sys.X509Certificate2Collection trust = new Sys.X509Certificate2Collection(caCertificates.Select(c => c.Cert).ToArray());
            ssl.AuthenticateAsServer(new SslServerAuthenticationOptions
            {
                ServerCertificateContext = SslStreamCertificateContext.Create(serverCertificate.Cert, null, true, SslCertificateTrust.CreateForX509Collection(trust, true)),
                ClientCertificateRequired = clientCertificateRequired,
                EnabledSslProtocols = (Net.SslProtocols)enabledSslProtocols,
                CipherSuitesPolicy = cipherPolicy,
                CertificateRevocationCheckMode = checkCertificateRevocation ? Sys.X509RevocationMode.Online : Sys.X509RevocationMode.NoCheck,
                RemoteCertificateValidationCallback = (s, cert, chain, errors) => cert == null ? !clientCertificateRequired : Verify(cert, chain, caCertificates)
            });
        }

        // Builds the peer's chain up to the trusted CAs and calls the handler for each depth, as
        // OpenSSL's verify callback is called; without a handler the result alone decides.
        private bool Verify(Sys.X509Certificate cert, Sys.X509Chain sent, X509Chain caCertificates)
        {
            if (cert == null)
                return false;
            using (Sys.X509Chain chain = new Sys.X509Chain())
            {
                chain.ChainPolicy.TrustMode = Sys.X509ChainTrustMode.CustomRootTrust;
                chain.ChainPolicy.CustomTrustStore.AddRange(caCertificates.Select(c => c.Cert).ToArray());
                chain.ChainPolicy.RevocationMode = Sys.X509RevocationMode.NoCheck;
                if (sent != null)
                    chain.ChainPolicy.ExtraStore.AddRange(sent.ChainPolicy.ExtraStore);
                chain.Build(new Sys.X509Certificate2(cert));
                for (int depth = chain.ChainElements.Count - 1; depth >= 0; depth--)
                {
                    Sys.X509ChainElement element = chain.ChainElements[depth];
                    VerifyResult result = Result(element, depth == chain.ChainElements.Count - 1, chain.ChainElements.Count);
                    bool ok = remoteHandler == null ? result == VerifyResult.X509_V_OK
                        : remoteHandler(this, new X509Certificate(element.Certificate), caCertificates, depth, result);
                    if (!ok)
                        return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Only these statuses get their own code, and any other chain problem comes out as
        /// X509_V_ERR_UNSPECIFIED, whereas OpenSSL reports a specific error.
        /// </summary>
        private static VerifyResult Result(Sys.X509ChainElement element, bool top, int length)
        {
            Sys.X509ChainStatusFlags status = element.ChainElementStatus.Aggregate(Sys.X509ChainStatusFlags.NoError, (f, s) => f | s.Status);
            if (status.HasFlag(Sys.X509ChainStatusFlags.NotTimeValid))
                return DateTime.Now < element.Certificate.NotBefore ? VerifyResult.X509_V_ERR_CERT_NOT_YET_VALID : VerifyResult.X509_V_ERR_CERT_HAS_EXPIRED;
            if (status.HasFlag(Sys.X509ChainStatusFlags.NotSignatureValid))
                return VerifyResult.X509_V_ERR_CERT_SIGNATURE_FAILURE;
            if (top && status.HasFlag(Sys.X509ChainStatusFlags.UntrustedRoot))
                return length == 1 ? VerifyResult.X509_V_ERR_DEPTH_ZERO_SELF_SIGNED_CERT : VerifyResult.X509_V_ERR_SELF_SIGNED_CERT_IN_CHAIN;
            if (top && status.HasFlag(Sys.X509ChainStatusFlags.PartialChain))
                return VerifyResult.X509_V_ERR_UNABLE_TO_GET_ISSUER_CERT_LOCALLY;
            return status == Sys.X509ChainStatusFlags.NoError ? VerifyResult.X509_V_OK : VerifyResult.X509_V_ERR_UNSPECIFIED;
        }

        public bool IsMutuallyAuthenticated { get { return ssl.IsMutuallyAuthenticated; } }
        public SslProtocols SslProtocol { get { return (SslProtocols)ssl.SslProtocol; } }
        public int CipherStrength { get { return ssl.CipherStrength; } }
        public CipherAlgorithmType CipherAlgorithm { get { return (CipherAlgorithmType)ssl.CipherAlgorithm; } }

        public void Write(byte[] buffer, int offset, int count)
        {
            ssl.Write(buffer, offset, count);
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            return ssl.Read(buffer, offset, count);
        }

        public void Close()
        {
            ssl.Close();
        }
    }
}
