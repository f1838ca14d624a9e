/*
 * Shared helpers for the test classes: paths to the deployed certificate folder, the deployed
 * certificates read as PEM, base64 and passphrase, a runner for the generator program, a lazily
 * started PN server, and a TLS server that never answers. The static constructor runs the
 * generator once if no client PFX has been deployed. Every property therefore reads files that
 * exist, but they read them on each access rather than caching them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using OpenSSL;
using OpenSSL.X509;

// The subscription tests share the ConnectionManager singleton, ports and the deployed files.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

static class TestSupport
{
    public static readonly string CertFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "Pritatro\\ARSDataAdmin\\Pritatro Default Certificate");
    /// <summary>
    /// Cipher list passed to every SubscribeConnection call.
    /// </summary>
    public const string Ciphers = "TLS_ECDHE_RSA_WITH_AES_256_CBC_SHA:TLS_RSA_WITH_AES_256_CBC_SHA";
    /// <summary>
    /// Stays 0 until PNPort starts the server; after that it holds the port it listens on.
    /// </summary>
    private static int pnPort;

    /// <summary>Runs the CertificateGenerator program in dir with its temp folder at tmp.</summary>
    public static (int ExitCode, string Output) RunGenerator(string dir, string tmp)
    {
        ProcessStartInfo start = new ProcessStartInfo("dotnet", "\"" + Path.Combine(dir, "CertificateGenerator.dll") + "\"") { RedirectStandardOutput = true };
        // On Unix, .NET takes Path.GetTempPath from TMPDIR, so this sets the program's temp
        // folder.
        start.Environment["TMPDIR"] = tmp;
        using (Process p = Process.Start(start))
        {
            // Stdout is read to the end before WaitForExit, so a full output pipe cannot block the
            // child process while the parent waits.
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return (p.ExitCode, output);
        }
    }

    public static string CACertPem => File.ReadAllText(Path.Combine(CertFolder, "cacert.pem"));
    /// <summary>
    /// Drops the PEM header and footer lines and joins the remaining lines into a single base64
    /// string.
    /// </summary>
    public static string CACertBase64 => string.Concat(CACertPem.Split('\n').Where(line => !line.StartsWith("-----")));
    public static string ClientCertBase64 => Convert.ToBase64String(File.ReadAllBytes(Path.Combine(CertFolder, "client.pfx")));
    public static string Passphrase => File.ReadAllText(Path.Combine(CertFolder, "clientPassphrase.pfx.passwd"));

    // Every test that reads the deployed certificates finds them, also on a fresh machine
    static TestSupport()
    {
        if (!File.Exists(Path.Combine(CertFolder, "client.pfx")))
            RunGenerator(AppContext.BaseDirectory, Path.GetTempPath());
    }

    /// <summary>The port of the PN server stand-in, started once after the certificates are deployed.</summary>
    public static int PNPort
    {
        get
        {
            if (pnPort == 0)
            {
                string radios = Path.GetTempFileName();
                // Radio list for the server: a comment line, then device ID, IP and presence on
                // each line.
                File.WriteAllText(radios, "# test radios\n1001 192.0.2.11 present\n1002 192.0.2.12 absent\n");
                pnPort = FreePort();
                // The server runs on a background thread so it does not keep the test process
                // alive, and the one-second sleep gives it time to start listening.
                new Thread(() => PNServer.PNServer.Main(new[] { pnPort.ToString(), radios })) { IsBackground = true }.Start();
                Thread.Sleep(1000);
            }
            return pnPort;
        }
    }

    public static int FreePort()
    {
        // Port 0 lets the OS choose a free port, which is released again so a caller can bind or
        // leave it unused.
        TcpListener l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public static int Subscribe(string ip, uint port, int mode, int entityType, string entity, string timeout, out string radioIP, out uint errorCat, string passphrase = null)
    {
        // Each call uses a new component but always passes the deployed CA and client certificate;
        // only the passphrase can be overridden.
        return new SSLMangrComp.SSLMangrComp().SubscribeConnection(ip, port, Ciphers, mode, entityType, entity, timeout,
            CACertBase64, ClientCertBase64, passphrase ?? Passphrase, out radioIP, out errorCat);
    }

    /// <summary>A TLS server that requires a client certificate from the CA (after the CAs in
    /// otherCAsPem, if any), reads and never answers.</summary>
    public static int StartSilentTlsServer(X509Certificate identity, SslProtocols protocols = SslProtocols.Tls, string otherCAsPem = "")
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // Trusted CAs for client certificates: any in otherCAsPem first, then the deployed CA.
        X509Chain trust = new X509Chain(otherCAsPem + CACertPem);
        new Thread(() =>
        {
            while (true)
            {
                // Connections are accepted one at a time in an endless loop. Exceptions from a
                // failed handshake or a dropped client are swallowed so the loop keeps serving the
                // next test.
                TcpClient client = listener.AcceptTcpClient();
                try
                {
                    SslStream ssl = new SslStream(client.GetStream(), false, null, null);
                    // The true argument requires a client certificate that chains to the trust
                    // list.
                    ssl.AuthenticateAsServer(identity, true, trust, protocols, SslStrength.All, false);
                    // Reads once and never writes, so the client waits until its own timeout.
                    ssl.Read(new byte[256], 0, 256);
                }
                catch (Exception)
                {
                }
            }
        }) { IsBackground = true }.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}
