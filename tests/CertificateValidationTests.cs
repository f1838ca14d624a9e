/*
 * Checks SSLMangrComp.GetCertificateValidation against the certificates deployed by the generator,
 * passed both as base64 data and as file paths. A return of 0 means valid, and each rejection
 * gives the ErrorID cast to int. The expired and not-yet-active cases use throwaway self-signed
 * certificates built in the test.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using SSLMangrComp;
using Xunit;
using static TestSupport;

public class CertificateValidationTests
{
    private readonly SSLMangrComp.SSLMangrComp component = new SSLMangrComp.SSLMangrComp();

    [Fact]
    public void DeployedCertificates_AreValid_AsRawDataAndAsFiles()
    {
        // The CA PEM body, with its header lines removed, is passed as raw data with no
        // passphrase; the client PFX needs the deployed passphrase and the flag set to true.
        Assert.Equal(0, component.GetCertificateValidation(CACertBase64, "", "", "", false));
        Assert.Equal(0, component.GetCertificateValidation(ClientCertBase64, Passphrase, "", "", true));
        Assert.Equal(0, component.GetCertificateValidation("", "", Path.Combine(CertFolder, "cacert.pem"), "", false));
        Assert.Equal(0, component.GetCertificateValidation("", Passphrase, Path.Combine(CertFolder, "client.pfx"), "", true));
    }

    [Fact]
    public void InvalidCertificates_GiveTheirErrorID()
    {
        Assert.Equal((int)ErrorID.InvalidPhrase, component.GetCertificateValidation(ClientCertBase64, "wrong", "", "", true));
        Assert.Equal((int)ErrorID.CouldNotOpenFile, component.GetCertificateValidation("", "", Path.Combine(CertFolder, "missing.pem"), "", false));
        // With both the data and the path empty, the component reports the path as invalid.
        Assert.Equal((int)ErrorID.InvalidPathString, component.GetCertificateValidation("", "", "", "", false));
        // Three arbitrary bytes are valid base64 but not a certificate.
        Assert.Equal((int)ErrorID.MessageInvalidFormat, component.GetCertificateValidation(Convert.ToBase64String(new byte[] { 1, 2, 3 }), "", "", "", false));
        Assert.Equal((int)ErrorID.CertificateExpired, component.GetCertificateValidation(SelfSigned(-10, -1), "", "", "", false));
        Assert.Equal((int)ErrorID.CertificateNotYetActive, component.GetCertificateValidation(SelfSigned(1, 10), "", "", "", false));
    }

    /// <summary>
    /// Builds a self-signed RSA certificate valid from fromDays to toDays relative to now, and
    /// returns its DER as base64. For example, (-10, -1) ended yesterday and (1, 10) starts
    /// tomorrow.
    /// </summary>
    private static string SelfSigned(int fromDays, int toDays)
    {
        using (RSA key = RSA.Create(2048))
        {
            CertificateRequest request = new CertificateRequest("CN=Test CA", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return Convert.ToBase64String(request.CreateSelfSigned(DateTimeOffset.Now.AddDays(fromDays), DateTimeOffset.Now.AddDays(toDays)).RawData);
        }
    }
}
