// Stand-in for the OpenSSL.NET wrapper (namespace OpenSSL.X509): only the members that this
// project calls, handing the work on to System.Security.Cryptography(.Pkcs).
using System;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using OpenSSL.Core;
using OpenSSL.Crypto;

namespace OpenSSL.X509
{
    /// <summary>OpenSSL's X509_V_* verification results.</summary>
    public enum VerifyResult
    {
        X509_V_OK = 0,
        X509_V_ERR_UNSPECIFIED = 1,
        X509_V_ERR_UNABLE_TO_GET_ISSUER_CERT = 2,
        X509_V_ERR_CERT_SIGNATURE_FAILURE = 7,
        X509_V_ERR_CERT_NOT_YET_VALID = 9,
        X509_V_ERR_CERT_HAS_EXPIRED = 10,
        X509_V_ERR_ERROR_IN_CERT_NOT_BEFORE_FIELD = 13,
        X509_V_ERR_ERROR_IN_CERT_NOT_AFTER_FIELD = 14,
        X509_V_ERR_DEPTH_ZERO_SELF_SIGNED_CERT = 18,
        X509_V_ERR_SELF_SIGNED_CERT_IN_CHAIN = 19,
        X509_V_ERR_UNABLE_TO_GET_ISSUER_CERT_LOCALLY = 20,
        X509_V_ERR_UNABLE_TO_VERIFY_LEAF_SIGNATURE = 21,
        X509_V_ERR_CERT_UNTRUSTED = 27
    }

    /// <summary>A distinguished name, written in OpenSSL's one-line form "/CN=…/O=…/C=…".</summary>
    public class X509Name : IDisposable
    {
        private static readonly Dictionary<string, string> Oids = new Dictionary<string, string>
        {
            { "CN", "2.5.4.3" }, { "O", "2.5.4.10" }, { "C", "2.5.4.6" }
        };

        internal readonly X500DistinguishedName Name;

        public X509Name(string oneLine)
        {
            // The builder encodes the attribute added last first.
            X500DistinguishedNameBuilder builder = new X500DistinguishedNameBuilder();
            // Only CN, O and C are known here, so any other attribute, or a part without '=',
            // throws; OpenSSL accepts every short name it defines.
            foreach (string part in oneLine.Split('/', StringSplitOptions.RemoveEmptyEntries).Reverse())
            {
                string[] kv = part.Split('=', 2);
                builder.Add(Oids[kv[0]], kv[1], kv[0] == "C" ? UniversalTagNumber.PrintableString : null);
            }
            Name = builder.Build();
        }

        internal X509Name(X500DistinguishedName name)
        {
            Name = name;
        }

        public static implicit operator X509Name(string oneLine)
        {
            return new X509Name(oneLine);
        }

        public override string ToString()
        {
            return string.Concat(Name.EnumerateRelativeDistinguishedNames(false).Select(rdn =>
            {
                string oid = rdn.GetSingleElementType().Value;
                return "/" + (Oids.FirstOrDefault(o => o.Value == oid).Key ?? oid) + "=" + rdn.GetSingleElementValue();
            }));
        }

        public int CompareTo(X509Name other)
        {
            return string.CompareOrdinal(ToString(), other.ToString());
        }

        /// <summary>
        /// Does nothing in this stub, unlike OpenSSL.NET, where Dispose frees the native name.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class X509Certificate : IDisposable
    {
        internal X509Certificate2 Cert;
        private readonly int serial;
        private readonly X509Name subject, issuer;
        private readonly CryptoKey publicKey;
        private readonly DateTime notBefore, notAfter;
        private readonly List<X509Extension> extensions = new List<X509Extension>();

        internal X509Certificate(X509Certificate2 cert)
        {
            Cert = cert;
        }

        /// <summary>Reads a PEM certificate.</summary>
        public X509Certificate(BIO bio)
            : this(X509Certificate2.CreateFromPem(System.Text.Encoding.ASCII.GetString(bio.ReadAll())))
        {
        }

        /// <summary>A new certificate, to be completed with AddExtension and Sign.</summary>
        public X509Certificate(int serial, X509Name subject, X509Name issuer, CryptoKey pubkey, DateTime start, DateTime end)
        {
            // Cert stays null until Sign runs, so PEM, Issuer, NotBefore and NotAfter throw
            // NullReferenceException before then; the OpenSSL.NET certificate holds these values
            // from construction.
            this.serial = serial;
            this.subject = subject;
            this.issuer = issuer;
            publicKey = pubkey;
            notBefore = start;
            notAfter = end;
        }

        public static X509Certificate FromDER(BIO bio)
        {
            return new X509Certificate(X509CertificateLoader.LoadCertificate(bio.ReadAll()));
        }

        /// <summary>Reads the certificate and its private key from a PKCS#12 file.</summary>
        public static X509Certificate FromPKCS12(BIO bio, string password)
        {
            return new X509Certificate(X509CertificateLoader.LoadPkcs12(bio.ReadAll(), password));
        }

        public void AddExtension(X509Extension ext)
        {
            extensions.Add(ext);
        }

        /// <summary>Signs with the issuer's RSA key and the given digest (PKCS#1 v1.5).</summary>
        public void Sign(CryptoKey key, MessageDigest digest)
        {
            CertificateRequest request = new CertificateRequest(subject.Name, publicKey.Key, digest.Name, RSASignaturePadding.Pkcs1);
            foreach (X509Extension ext in extensions)
                request.CertificateExtensions.Add(ext.Extension);
            byte[] serialNumber = new System.Numerics.BigInteger(serial).ToByteArray(false, true);
            Cert = request.Create(issuer.Name, X509SignatureGenerator.CreateForRSA(key.Key, RSASignaturePadding.Pkcs1), notBefore, notAfter, serialNumber);
        }

        public string PEM { get { return PemEncoding.WriteString("CERTIFICATE", Cert.RawData) + "\n"; } }
        public X509Name Issuer { get { return new X509Name(Cert.IssuerName); } }
        public DateTime NotBefore { get { return Cert.NotBefore; } }
        public DateTime NotAfter { get { return Cert.NotAfter; } }

        public void Dispose()
        {
            Cert?.Dispose();
        }
    }

    /// <summary>keyUsage (names), extendedKeyUsage and certificatePolicies (OIDs), comma-separated.</summary>
    public class X509Extension
    {
        internal readonly System.Security.Cryptography.X509Certificates.X509Extension Extension;

        /// <summary>
        /// issuer and subject are ignored, and only these three names are handled; OpenSSL.NET
        /// passes name and value to OpenSSL's extension configuration, which knows many more
        /// extensions and also takes purpose names such as serverAuth.
        /// </summary>
        public X509Extension(X509Certificate issuer, X509Certificate subject, string name, bool critical, string value)
        {
            string[] values = value.Split(',');
            switch (name)
            {
                case "keyUsage":
                    X509KeyUsageFlags flags = values.Aggregate(X509KeyUsageFlags.None, (f, v) => f | Enum.Parse<X509KeyUsageFlags>(v, true));
                    Extension = new X509KeyUsageExtension(flags, critical);
                    break;
                case "extendedKeyUsage":
                    OidCollection oids = new OidCollection();
                    foreach (string v in values)
                        oids.Add(new Oid(v));
                    Extension = new X509EnhancedKeyUsageExtension(oids, critical);
                    break;
                case "certificatePolicies":
                    AsnWriter writer = new AsnWriter(AsnEncodingRules.DER);
                    using (writer.PushSequence())
                    {
                        foreach (string v in values)
                            using (writer.PushSequence())
                                writer.WriteObjectIdentifier(v);
                    }
                    Extension = new System.Security.Cryptography.X509Certificates.X509Extension("2.5.29.32", writer.Encode(), critical);
                    break;
                default:
                    throw new NotSupportedException("Extension " + name);
            }
        }
    }

    public class X509List : List<X509Certificate>
    {
    }

    /// <summary>A list of certificates, read from PEM text.</summary>
    public class X509Chain : List<X509Certificate>
    {
        public X509Chain(string pem)
        {
            X509Certificate2Collection certs = new X509Certificate2Collection();
            certs.ImportFromPem(pem);
            foreach (X509Certificate2 c in certs)
                Add(new X509Certificate(c));
        }
    }

    /// <summary>A PKCS#12 file holding a key and its certificate, with a friendly name.</summary>
    public class PKCS12 : IDisposable
    {
        public enum PBE { SHA1_3DES }

        private readonly byte[] data;

        public PKCS12(string password, string name, CryptoKey key, X509Certificate cert, Core.Stack<X509Certificate> ca, PBE keyPbe, PBE certPbe, int iterations)
        {
            Pkcs9LocalKeyId keyId = new Pkcs9LocalKeyId(cert.Cert.GetCertHash());
            AsnWriter friendlyName = new AsnWriter(AsnEncodingRules.DER);
            friendlyName.WriteCharacterString(UniversalTagNumber.BMPString, name);
            AsnEncodedData nameAttribute = new AsnEncodedData("1.2.840.113549.1.9.20", friendlyName.Encode());

            Pkcs12SafeContents keys = new Pkcs12SafeContents();
            Pkcs12SafeBag keyBag = keys.AddShroudedKey(key.Key, password, Parameters(keyPbe, iterations));
            Pkcs12SafeContents certs = new Pkcs12SafeContents();
            Pkcs12SafeBag certBag = certs.AddCertificate(cert.Cert);
            foreach (Pkcs12SafeBag bag in new[] { keyBag, certBag })
            {
                bag.Attributes.Add(keyId);
                bag.Attributes.Add(nameAttribute);
            }
            foreach (X509Certificate c in ca)
                certs.AddCertificate(c.Cert);

            Pkcs12Builder builder = new Pkcs12Builder();
            builder.AddSafeContentsEncrypted(certs, password, Parameters(certPbe, iterations));
            builder.AddSafeContentsUnencrypted(keys);
            builder.SealWithMac(password, HashAlgorithmName.SHA1, iterations);
            data = builder.Encode();
        }

        /// <summary>
        /// pbe is ignored, so 3DES with SHA-1 is always used; that is the only choice this stub's
        /// enum offers.
        /// </summary>
        private static PbeParameters Parameters(PBE pbe, int iterations)
        {
            return new PbeParameters(PbeEncryptionAlgorithm.TripleDes3KeyPkcs12, HashAlgorithmName.SHA1, iterations);
        }

        public void Write(BIO bio)
        {
            bio.Write(data);
        }

        /// <summary>
        /// Does nothing in this stub, unlike OpenSSL.NET, where Dispose frees the native PKCS12
        /// structure.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
