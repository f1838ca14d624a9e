/*
 * Loads a password-protected CA RSA private key and a CA certificate from PEM files, creates a
 * fresh 2048-bit RSA key pair, and issues a certificate for it that the CA key signs with SHA-256.
 * The new key and certificate are then written as a passphrase-protected PKCS #12 file. The
 * constructor stores every path, password and the lifetime in fields, and no other code here
 * writes them. The two public methods only read those fields, so they can run in either order.
 * generateDHkey separately writes 2048-bit Diffie-Hellman parameters as PEM.
 */
using System;
using System.Collections.Generic;
using OpenSSL.X509;
using OpenSSL.Core;
using OpenSSL.Crypto;

namespace CertificateGenerator
{
    public class CertificateGenerator
    {
        /// <summary>
        /// Password for the CA key file, handed to the key loader through passwordHandler.
        /// </summary>
        private string CAprivateKeyPassword = "";
        private string passPhrase = "";
        private string pathToCACert = "";
        private string pathToCAKey = "";
        /// <summary>
        /// Destination of the PKCS #12 output; mode "w+" creates the file or truncates an existing
        /// one.
        /// </summary>
        private string generatedKeyFilePath = "";
        private int validYears = 20;
        private string DHkeyPath = "";

        public CertificateGenerator(string sCAprivateKeyPassword, string sPassPhrase, string sPathToCACert, string sPathToCAKey, string sGeneratedKeyFilePath, string sDHkeyPath, int nValidYears)
        {
            validYears = nValidYears;
            CAprivateKeyPassword = sCAprivateKeyPassword;
            passPhrase = sPassPhrase;
            pathToCACert = sPathToCACert;
            pathToCAKey = sPathToCAKey;
            generatedKeyFilePath = sGeneratedKeyFilePath;
            DHkeyPath = sDHkeyPath;
        }

        /// <summary>
        /// Password callback for RSA.FromPrivateKey; it ignores both arguments and returns the same
        /// CA password for every request.
        /// </summary>
        private string passwordHandler(bool verify, Object userdata)
        {
            return CAprivateKeyPassword;
        }

        public void generateCerts()
        {
            // Initialize CA key
            using BIO caKeyFile = BIO.File(pathToCAKey, "r");
            // The passwordHandler callback supplies the password that decrypts the PEM key; keyCA
            // is used only at the end to sign the new certificate.
            CryptoKey keyCA = new CryptoKey(RSA.FromPrivateKey(caKeyFile, passwordHandler, null));
    
            // Initialize CA certificate
            using BIO caCertFile = BIO.File(pathToCACert, "r");
            // certCA is passed to each X509Extension as the issuer context alongside the new
            // certificate as subject.
            X509Certificate certCA = new X509Certificate(caCertFile);
    
            // Generate a new key pair for client certificate
            RSA rsa = new RSA();
            // 2048-bit modulus with public exponent 65537 and no progress callback.
            rsa.GenerateKeys(2048, 65537, null, null);
            CryptoKey key = new CryptoKey(rsa);
    
            // Make client certificate
            X509Name name = new X509Name("/CN=Astro Subscriber CPS/O=Pritatro Solutions Inc/C=US");
            // The serial is random. The start date is backdated by one day to allow for clock
            // differences between machines. With the default of 20 years the lifetime is 7300
            // days, which ignores leap days.
            X509Certificate cert = new X509Certificate(System.Security.Cryptography.RandomNumberGenerator.GetInt32(1, int.MaxValue), name, "/CN=Astro Data Applications 3.0, Presence Notifier, Virtual CA/O=Pritatro_LMR_Customer/C=US", key, DateTime.Now - TimeSpan.FromDays(1), DateTime.Now + TimeSpan.FromDays(validYears * 365));
            // Only keyUsage is marked critical (true); the two extensions below are non-critical.
            cert.AddExtension(new X509Extension(certCA, cert, "keyUsage", true, "digitalSignature,keyEncipherment,keyAgreement"));
            cert.AddExtension(new X509Extension(certCA, cert, "extendedKeyUsage", false, "1.3.6.1.5.5.7.3.1,1.3.6.1.5.5.7.3.2"));
            cert.AddExtension(new X509Extension(certCA, cert, "certificatePolicies", false, "1.3.6.1.4.1.19718.1000.0.1.1.0"));
            // Signing comes after all AddExtension calls, because extensions added later would not
            // be covered by the signature.
            cert.Sign(keyCA, MessageDigest.SHA256);
    
            // Export certificate to PKCS #12 file
            using(PKCS12 p12 = new PKCS12(passPhrase, "NorleFen", key, cert, new OpenSSL.Core.Stack<X509Certificate>(), PKCS12.PBE.SHA1_3DES, PKCS12.PBE.SHA1_3DES, 1))
            {
                // The bundle holds only the new key and certificate, since the CA stack is empty,
                // under passPhrase and a fixed friendly name; both parts use SHA1-3DES encryption.
                using (BIO file = OpenSSL.Core.BIO.File(generatedKeyFilePath, "w+")) 
                {
                    // With Close set, disposing the BIO also closes the underlying file.
                    file.SetClose(BIO.CloseOption.Close);
                    p12.Write(file);
                }
            }
        }

        /// <summary>
        /// Generates fresh parameters with generator 2 and a key pair, but writes only the
        /// parameters to DHkeyPath; the generated key pair is not saved.
        /// </summary>
        public void generateDHkey()
        {
            DH dh = new DH(2048, 2);
            dh.GenerateKeys();

            // Mode "w" creates DHkeyPath or truncates it.
            BIO b = BIO.File(DHkeyPath, "w");
            dh.WriteParametersPEM(b);
            
            // The close option is set before Dispose so that disposing the BIO closes the written
            // file.
            b.SetClose(OpenSSL.Core.BIO.CloseOption.Close);
            b.Dispose();
            dh.Dispose();
        }
    }
}
