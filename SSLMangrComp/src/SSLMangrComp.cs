/*
 * Entry points for the parent program, exposed to COM. SubscribeConnection stores its arguments in
 * the shared ConnectionConfig and runs ConnectionManager.InitiateConnection with the shared
 * PresenceNotification and an empty ErrorReport. It returns that result, with the IP address and
 * error category read from those two objects. GetCertificateValidation loads one certificate from
 * base64 or a file, checks only that the current time lies within its validity period, and returns
 * 0 or an ErrorID value.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.Pkcs;
using OpenSSL.Core;
using OpenSSL.X509;
using SSLMangrComp.Packets;

namespace SSLMangrComp
{
    /// <summary>
    /// The component that the parent program creates and calls.
    /// </summary>
    [ComVisible(true)]
    public class SSLMangrComp : ISSLMngrCompFromPatriarch
    {
        protected ConnectionConfig mConnConfig = ConnectionConfig.Instance;

        // Subscribes to the PN server and returns 1 present, 2 absent, 0 unknown or -7 timeout;
        // strTimeout is in seconds
        public int SubscribeConnection(string IP, uint Port, string CipherSuite, int Mode, int EntityType, string EntityValue, string strTimeout, string CACertFile, string ClientCertFile, string PasswordPhrase, out string RadioIP, out uint ErrorCat)
        {
            // Every holder of ConnectionConfig.Instance sees these writes, so each call replaces
            // the settings of any earlier one.
            mConnConfig.ConCfIP = IP;
            mConnConfig.ConCfPort = Port;
            mConnConfig.ConCfCipherSuite = CipherSuite;
            // These casts do not check range; LinkManager.Subscribe is where an undefined mode is
            // rejected.
            mConnConfig.ConCfgMode = (SubscriptionType)Mode;
            mConnConfig.ConCfEntityTypes = (EntitiesTypes)EntityType;
            mConnConfig.ConCfEntityValue = EntityValue;
            mConnConfig.ConCfTimeout = strTimeout;
            mConnConfig.ConCfCACert = CACertFile;
            mConnConfig.ConCfClientCert = ClientCertFile;
            mConnConfig.ConCfPassPhrase = PasswordPhrase;

            PresenceNotification presNot = PresenceNotification.Instance;
            ErrorReport err = new ErrorReport();
            int result = ConnectionManager.Instance.InitiateConnection(ref presNot, ref err);
            RadioIP = presNot.IPAddr;
            ErrorCat = err.ErrCat;
            return result;
        }

        // Returns 0 for a certificate that is valid now, else the ErrorID value. The certificate is
        // strRawCertData in base64 (the CA's DER, or the client's PKCS#12), else the file at
        // strCertPath (a PEM or DER CA certificate, or a PKCS#12 client certificate).
        public int GetCertificateValidation(string strRawCertData, string strRawCertPass, string strCertPath, string strServerName, bool isClientCertificate)
        {
            byte[] data;
            // Raw data wins: the path is used only when strRawCertData is null or empty.
            if (!string.IsNullOrEmpty(strRawCertData))
            {
                try
                {
                    data = Convert.FromBase64String(strRawCertData);
                }
                catch (FormatException)
                {
                    return (int)ErrorID.MessageInvalidFormat;
                }
            }
            else
            {
                if (string.IsNullOrEmpty(strCertPath) || strCertPath.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
                {
                    return (int)ErrorID.InvalidPathString;
                }
                try
                {
                    data = File.ReadAllBytes(strCertPath);
                }
                catch (Exception)
                {
                    return (int)ErrorID.CouldNotOpenFile;
                }
            }

            X509Certificate cert;
            try
            {
                if (isClientCertificate)
                {
                    cert = X509Certificate.FromPKCS12(new BIO(data), strRawCertPass);
                }
                else if (System.Text.Encoding.ASCII.GetString(data).Contains("-----BEGIN CERTIFICATE-----"))
                {
                    cert = new X509Certificate(new BIO(data));
                }
                else
                {
                    cert = X509Certificate.FromDER(new BIO(data));
                }
            }
            catch (Exception)
            {
                // When a client certificate fails to load but still decodes as PKCS#12, the
                // failure is put down to the passphrase; any other failure is a format error.
                return (int)(isClientCertificate && IsPkcs12(data) ? ErrorID.InvalidPhrase : ErrorID.MessageInvalidFormat);
            }

            using (cert)
            {
                // Compared with local time. A certificate that is not yet active is reported
                // before the expiry check runs.
                if (DateTime.Now < cert.NotBefore)
                {
                    return (int)ErrorID.CertificateNotYetActive;
                }
                if (DateTime.Now > cert.NotAfter)
                {
                    return (int)ErrorID.CertificateExpired;
                }
            }
            return 0;
        }

        private static bool IsPkcs12(byte[] data)
        {
            try
            {
                // Decodes only the PKCS#12 structure, with no passphrase, which tells a wrong
                // passphrase apart from bad data.
                Pkcs12Info.Decode(data, out _);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
