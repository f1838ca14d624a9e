/*
 * Runs the certificate generator as a separate process and checks what it deploys into the shared
 * certificate folder; a third test calls the generator directly to write DH parameters. The first
 * test runs the program twice against one temp folder. It carries the previous passphrase and
 * serial forward, so the second run must produce new values. Between runs it marks every deployed
 * file read-only, so the second run has to replace them. The second test runs a copy of the
 * program without the CA key and expects a failing exit. TestSupport supplies the folder paths and
 * the process runner.
 */
using System;
using System.Formats.Asn1;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Xunit;
using static TestSupport;

public class CertificateGeneratorTests
{
    [Fact]
    public void Program_DeploysASignedClientCertificate_AndReplacesReadOnlyFilesOnASecondRun()
    {
        // The generator gets this folder as TMPDIR, and after each run the client key must not be
        // left in it.
        string tmp = Directory.CreateTempSubdirectory().FullName;
        // Both start null, so on the first run the NotEqual checks pass for any value.
        string oldPassphrase = null, oldSerial = null;
        for (int run = 0; run < 2; run++)
        {
            (int exitCode, string output) = RunGenerator(AppContext.BaseDirectory, tmp);
            Assert.Equal((0, "Success: Certs generating succeeded."), (exitCode, output.Trim()));
            Assert.False(File.Exists(Path.Combine(tmp, "client.pfx")));

            string passphrase = Passphrase;
            Assert.NotEqual(oldPassphrase, passphrase);
            oldPassphrase = passphrase;
            // The passphrase file must be readable and writable by its owner only.
            Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(Path.Combine(CertFolder, "clientPassphrase.pfx.passwd")));
            X509Certificate2 cert = X509CertificateLoader.LoadPkcs12FromFile(Path.Combine(CertFolder, "client.pfx"), passphrase);
            Assert.NotEqual(oldSerial, cert.SerialNumber);
            oldSerial = cert.SerialNumber;
            X509Certificate2 ca = X509Certificate2.CreateFromPem(CACertPem);
            Assert.True(cert.HasPrivateKey);
            // .NET shows the attributes last-encoded first: the encoding holds CN, O, C as "/CN=…/O=…/C=…" does
            Assert.Equal("C=US, O=Pritatro Solutions Inc, CN=Astro Subscriber CPS", cert.Subject);
            // Comparing raw DER bytes rather than formatted names requires the issuer to match the
            // CA subject exactly, including attribute order.
            Assert.Equal(ca.SubjectName.RawData, cert.IssuerName.RawData);
            // This OID is sha256WithRSAEncryption.
            Assert.Equal("1.2.840.113549.1.1.11", cert.SignatureAlgorithm.Value);
            // NotBefore is backdated by about a day, with 0.1 hour of slack either way for the
            // time the run takes.
            Assert.InRange((DateTime.Now - cert.NotBefore).TotalHours, 23.9, 24.1);
            Assert.InRange((cert.NotAfter - cert.NotBefore).TotalDays, 7300.9, 7301.1);
            // The extensions must be key usage, extended key usage and certificate policies, in
            // this order and with no others.
            Assert.Equal(new[] { "2.5.29.15", "2.5.29.37", "2.5.29.32" }, cert.Extensions.Select(e => e.Oid.Value));
            Assert.True(cert.Extensions["2.5.29.15"].Critical);

            X509Chain chain = new X509Chain();
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            chain.ChainPolicy.CustomTrustStore.Add(ca);
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            // The chain has to build with the deployed CA as its only trusted root, and revocation
            // is not checked.
            Assert.True(chain.Build(cert));
            Assert.Equal(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "dhparam.pem")), File.ReadAllBytes(Path.Combine(CertFolder, "dhparam.pem")));

            // After this, the second pass only succeeds if the generator can overwrite read-only
            // files.
            foreach (string file in Directory.GetFiles(CertFolder))
                File.SetAttributes(file, FileAttributes.ReadOnly);
        }
    }

    [Fact]
    public void Program_FailsWithoutTheCAKey_AndLeavesNoKeyInTheTempFolder()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        string tmp = Directory.CreateTempSubdirectory().FullName;
        // Copies every file except cakey.pem, so the program has everything it needs apart from
        // the CA key.
        foreach (string file in Directory.GetFiles(AppContext.BaseDirectory).Where(f => Path.GetFileName(f) != "cakey.pem"))
            File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
        (int exitCode, string output) = RunGenerator(dir, tmp);
        Assert.Equal(255, exitCode);
        Assert.StartsWith("Error: Certs Secure keys not generated. ", output);
        Assert.False(File.Exists(Path.Combine(tmp, "client.pfx")));
    }

    [Fact]
    public void GenerateDHkey_Writes2048BitParametersWithGenerator2()
    {
        string path = Path.GetTempFileName();
        new CertificateGenerator.CertificateGenerator("", "", "", "", "", path, 20).generateDHkey();
        PemFields pem = PemEncoding.Find(File.ReadAllText(path));
        string text = File.ReadAllText(path);
        Assert.Equal("DH PARAMETERS", text[pem.Label]);
        // The DER body is the DH parameter SEQUENCE: the prime first, then the generator.
        AsnReader parameters = new AsnReader(Convert.FromBase64String(text[pem.Base64Data]), AsnEncodingRules.DER).ReadSequence();
        Assert.Equal(2048, (long)parameters.ReadInteger().GetBitLength());
        Assert.Equal(new BigInteger(2), parameters.ReadInteger());
    }
}
