using System;
using System.Diagnostics;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using SSLMangrComp;
using Xunit;
using static TestSupport;

public class SubscribeTests
{
    [Fact]
    public void Secure_ReportsPresenceOfEachRadioInARow()
    {
        string radioIP;
        uint errorCat;
        // Entity type 10 looks up by device ID; 1001 returns 1 with its IP and category 0, 1002
        // returns 2, and an unlisted ID returns 0.
        Assert.Equal(1, Subscribe("127.0.0.1", (uint)PNPort, 0, 10, "1001", "10", out radioIP, out errorCat));
        Assert.Equal(("192.0.2.11", 0u), (radioIP, errorCat));
        Assert.Equal(2, Subscribe("127.0.0.1", (uint)PNPort, 0, 10, "1002", "10", out radioIP, out errorCat));
        Assert.Equal("192.0.2.12", radioIP);
        Assert.Equal(0, Subscribe("127.0.0.1", (uint)PNPort, 0, 10, "9999", "10", out radioIP, out errorCat));
        // With entity type 13, the entity string is an IP address, and it resolves to the same
        // radio as 1001.
        Assert.Equal(1, Subscribe("127.0.0.1", (uint)PNPort, 0, 13, "192.0.2.11", "10", out radioIP, out errorCat));
        Assert.Equal("192.0.2.11", radioIP);
    }

    [Fact]
    public void Secure_TimesOutWhenNotNotified_AndTheNextSubscriptionStillWorks()
    {
        // The silent server presents the client certificate as its own identity, so it is issued
        // by the deployed CA.
        int silent = StartSilentTlsServer(OpenSSL.X509.X509Certificate.FromPKCS12(new OpenSSL.Core.BIO(Convert.FromBase64String(ClientCertBase64)), Passphrase));
        string radioIP;
        uint errorCat;
        Stopwatch watch = Stopwatch.StartNew();
        // With the timeout string "4", the call returns -7, and the stopwatch check requires that
        // it waited at least two seconds.
        Assert.Equal(-7, Subscribe("127.0.0.1", (uint)silent, 0, 10, "1001", "4", out radioIP, out errorCat));
        Assert.True(watch.Elapsed.TotalSeconds >= 2);
        Assert.Equal(1, Subscribe("127.0.0.1", (uint)PNPort, 0, 10, "1001", "10", out radioIP, out errorCat));
    }

    // The handshake succeeds, so the silent server lets the subscription time out
    [Theory]
    [InlineData(OpenSSL.SslProtocols.Tls12, false)]
    [InlineData(OpenSSL.SslProtocols.Tls, true)]
    public void Secure_HandshakesOverTls12_AndWhenAnotherCAIsNamedFirst(OpenSSL.SslProtocols protocols, bool otherCAFirst)
    {
        using (RSA key = RSA.Create(2048))
        {
            // When otherCAFirst is set, an unrelated CA's PEM is put in front of the deployed CA
            // in the server's trust list, so the client certificate must still be accepted.
            string otherCA = otherCAFirst ? new CertificateRequest("CN=Other CA", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1)).ExportCertificatePem() + "\n" : "";
            int silent = StartSilentTlsServer(OpenSSL.X509.X509Certificate.FromPKCS12(new OpenSSL.Core.BIO(Convert.FromBase64String(ClientCertBase64)), Passphrase), protocols, otherCA);
            string radioIP;
            uint errorCat;
            // Category 0 alongside -7 shows that the failure came only from the timeout, not from
            // the handshake.
            Assert.Equal((-7, 0u), (Subscribe("127.0.0.1", (uint)silent, 0, 10, "1001", "3", out radioIP, out errorCat), errorCat));
        }
    }

    [Fact]
    public void Secure_ReportsLinkAndArgumentErrors()
    {
        string radioIP;
        uint errorCat;
        Stopwatch watch = Stopwatch.StartNew();
        // Nothing listens on a freshly freed port. The call returns 0 with category 200, and it
        // must fail well within the 30-second timeout.
        Assert.Equal(0, Subscribe("127.0.0.1", (uint)FreePort(), 0, 10, "1001", "30", out radioIP, out errorCat));
        Assert.Equal(200u, errorCat);
        Assert.True(watch.Elapsed.TotalSeconds < 10);
        // An octet of 300 is not a valid IPv4 address, so the call gives argument category 100 and
        // ErrorID InvalidIP.
        Subscribe("127.0.0.300", (uint)PNPort, 0, 10, "1001", "10", out radioIP, out errorCat);
        Assert.Equal((100u, (uint)ErrorID.InvalidIP), (errorCat, (uint)ConnectionManager.Instance.nErrorId));
        // 65536 is one past the largest TCP port.
        Subscribe("127.0.0.1", 65536, 0, 10, "1001", "10", out radioIP, out errorCat);
        Assert.Equal((100u, (uint)ErrorID.TCPPortOutOfRange), (errorCat, (uint)ConnectionManager.Instance.nErrorId));
    }

    [Fact]
    public void Secure_WrongPassphraseFailsWithoutHanging()
    {
        string radioIP;
        uint errorCat;
        Stopwatch watch = Stopwatch.StartNew();
        // The last argument overrides the deployed passphrase, so the client PFX cannot be opened.
        Subscribe("127.0.0.1", (uint)PNPort, 0, 10, "1001", "30", out radioIP, out errorCat, "wrong");
        Assert.NotEqual(0u, errorCat);
        Assert.True(watch.Elapsed.TotalSeconds < 10);
    }

    [Fact]
    public void Secure_RefusesServerWhoseCertificateIsNotFromTheCA()
    {
        using (RSA key = RSA.Create(2048))
        {
            CertificateRequest request = new CertificateRequest("CN=Impostor PN", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            X509Certificate2 self = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
            // The impostor server's certificate is self-signed, not issued by the deployed CA, so
            // the client must refuse it.
            int impostor = StartSilentTlsServer(OpenSSL.X509.X509Certificate.FromPKCS12(new OpenSSL.Core.BIO(self.Export(X509ContentType.Pfx, "pw")), "pw"));
            string radioIP;
            uint errorCat;
            Assert.Equal(0, Subscribe("127.0.0.1", (uint)impostor, 0, 10, "1001", "10", out radioIP, out errorCat));
            // Either category 300 or 400 is accepted for this refusal.
            Assert.Contains(errorCat, new[] { 300u, 400u });
        }
    }

    [Theory]
    [InlineData(1, "Reliable Notify Message")]
    [InlineData(2, "Unreliable Notify Message")]
    public void Udp_ReportsPresenceThroughTheModesNotify(int mode, string notify)
    {
        string received = null;
        // The handler records the description of a packet sent or received by the link manager, so
        // the test can see which notify type the mode produced.
        LinkManager.PacketSendOrRecievedHandle capture = packet => received = packet.getPacketDescription();
        ConnectionManager.Instance.m_linkManager.PacketSentOrRecived += capture;
        try
        {
            string radioIP;
            uint errorCat;
            Assert.Equal(1, Subscribe("127.0.0.1", (uint)PNPort, mode, 10, "1001", "10", out radioIP, out errorCat));
            // The capture runs after ConnectionManager's own handler has released the result
            SpinWait.SpinUntil(() => received != null, 1000);
            Assert.Equal(("192.0.2.11", 0u, notify), (radioIP, errorCat, received));
            Assert.Equal(2, Subscribe("127.0.0.1", (uint)PNPort, mode, 10, "1002", "10", out radioIP, out errorCat));
        }
        finally
        {
            // Detached in finally so the capture does not outlive this test on the shared link
            // manager.
            ConnectionManager.Instance.m_linkManager.PacketSentOrRecived -= capture;
        }
    }

    [Fact]
    public void Udp_ReportsArgumentErrorsAndTimesOutWhenNotAnswered()
    {
        string radioIP;
        uint errorCat;
        // In mode 1, port 0 is out of range for UDP.
        Subscribe("127.0.0.1", 0, 1, 10, "1001", "10", out radioIP, out errorCat);
        Assert.Equal((100u, (uint)ErrorID.UDPPortOutOfRange), (errorCat, (uint)ConnectionManager.Instance.nErrorId));
        Subscribe("127.0.0.1", (uint)PNPort, 7, 10, "1001", "10", out radioIP, out errorCat);
        Assert.Equal((100u, (uint)ErrorID.InvalidSubscriptionType), (errorCat, (uint)ConnectionManager.Instance.nErrorId));
        // Binds an ephemeral UDP port that never answers, so an unreliable subscription with
        // timeout "3" returns -7.
        using (UdpClient silent = new UdpClient(0))
        {
            int port = ((System.Net.IPEndPoint)silent.Client.LocalEndPoint).Port;
            Assert.Equal(-7, Subscribe("127.0.0.1", (uint)port, 2, 10, "1001", "3", out radioIP, out errorCat));
        }
    }
}
