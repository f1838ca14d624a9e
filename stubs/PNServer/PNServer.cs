// Stand-in for the Presence Notifier (PN) server: answers each Subscribe with one Notify, as
// ../shared/DESIGN.md lays out. Usage: PNServer <port> <radios file>. It listens on 127.0.0.1 for
// TLS on TCP and for clear UDP on that port; its TLS identity and trust are the client.pfx,
// passphrase and cacert.pem that CertificateGenerator deployed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using OpenSSL;
using OpenSSL.Core;
using OpenSSL.X509;

namespace PNServer
{
    public static class PNServer
    {
        private static readonly string CertFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Pritatro\\ARSDataAdmin\\Pritatro Default Certificate");
        private static X509Certificate identity;
        private static X509Chain trust;
        private static List<string[]> radios;

        public static void Main(string[] args)
        {
            int port = int.Parse(args[0]);
            radios = File.ReadAllLines(args[1]).Select(l => l.Split('#')[0].Split(' ', StringSplitOptions.RemoveEmptyEntries))
                .Where(f => f.Length == 3).ToList();
            identity = X509Certificate.FromPKCS12(BIO.File(Path.Combine(CertFolder, "client.pfx"), "r"),
                File.ReadAllText(Path.Combine(CertFolder, "clientPassphrase.pfx.passwd")));
            trust = new X509Chain(File.ReadAllText(Path.Combine(CertFolder, "cacert.pem")));

            TcpListener tcp = new TcpListener(IPAddress.Loopback, port);
            tcp.Start();
            UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
            new Thread(() => ServeUdp(udp)) { IsBackground = true }.Start();
            Console.WriteLine("PN server on 127.0.0.1:" + port + " (TLS and UDP), " + radios.Count + " radios");
            while (true)
            {
                TcpClient client = tcp.AcceptTcpClient();
                ThreadPool.QueueUserWorkItem(_ => ServeTls(client));
            }
        }

        // Secure: reads the framed Subscribe, then connects with TLS to the subscriber's listen port
        // and sends a framed Reliable Notify Message
        private static void ServeTls(TcpClient client)
        {
            try
            {
                byte[] subscribe;
                IPAddress subscriber = ((IPEndPoint)client.Client.RemoteEndPoint).Address;
                using (client)
                {
                    SslStream ssl = new SslStream(client.GetStream(), false, null, null);
                    ssl.AuthenticateAsServer(identity, true, trust, SslProtocols.Tls, SslStrength.All, false);
                    byte[] prefix = Read(ssl, 2);
                    subscribe = Read(ssl, BitConverter.ToUInt16(prefix, 0));
                    ssl.Close();
                }
                int listenPort;
                byte[] notify = Answer(subscribe, 0x02, out listenPort);
                if (notify == null)
                    return;
                using (TcpClient back = new TcpClient(subscriber.ToString(), listenPort))
                {
                    SslStream ssl = new SslStream(back.GetStream(), false, null, null);
                    ssl.AuthenticateAsClient(subscriber.ToString(), new X509List { identity }, trust, SslProtocols.Tls, SslStrength.All, false);
                    byte[] framed = BitConverter.GetBytes((ushort)notify.Length).Concat(notify).ToArray();
                    ssl.Write(framed, 0, framed.Length);
                    ssl.Close();
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("TLS subscription failed: " + e.Message);
            }
        }

        // Reliable and Unreliable: one datagram, 0x02 or 0x04, to the subscriber's listen port
        private static void ServeUdp(UdpClient udp)
        {
            while (true)
            {
                IPEndPoint from = null;
                byte[] subscribe = udp.Receive(ref from);
                try
                {
                    int listenPort;
                    byte[] notify = Answer(subscribe, (byte)(subscribe[3] == 2 ? 0x04 : 0x02), out listenPort);
                    if (notify != null)
                        udp.Send(notify, notify.Length, new IPEndPoint(from.Address, listenPort));
                }
                catch (Exception e)
                {
                    Console.WriteLine("UDP subscription failed: " + e.Message);
                }
            }
        }

        private static byte[] Read(SslStream ssl, int count)
        {
            byte[] buffer = new byte[count];
            for (int offset = 0, read; offset < count; offset += read)
            {
                read = ssl.Read(buffer, offset, count - offset);
                if (read == 0)
                    throw new EndOfStreamException();
            }
            return buffer;
        }

        // Subscribe: [0x01][DialogID 2][mode 1][expire 4][listen port 2][entity type 1][n 1][entity][m 1][events].
        // Returns the Notify, or null when the radio's event is not among the subscribed events.
        private static byte[] Answer(byte[] subscribe, byte messageId, out int listenPort)
        {
            listenPort = BitConverter.ToUInt16(subscribe, 8);
            byte entityType = subscribe[10];
            string entity = Encoding.ASCII.GetString(subscribe, 12, subscribe[11]);
            string events = Encoding.ASCII.GetString(subscribe, 13 + subscribe[11], subscribe[12 + subscribe[11]]);
            string[] radio = radios.FirstOrDefault(r => (entityType == 10 && r[0] == entity) || (entityType == 13 && r[1] == entity));
            Console.WriteLine("Subscribe " + entityType + " " + entity + " (mode " + subscribe[3] + "): " + (radio == null ? "unknown" : radio[2]));

            List<byte> notify = new List<byte> { messageId, subscribe[1], subscribe[2] };
            if (radio == null)
            {
                // Rejected, event Unknown, no attributes
                notify.AddRange(new byte[] { 1, entityType, 3, 0 });
                return notify.ToArray();
            }
            byte presence = (byte)(radio[2] == "present" ? 1 : 2);
            if (!events.Contains(presence.ToString()))
                return null;
            // Accepted, event Presence or Absence, attributes DeviceID, IPv4 and Presence
            notify.AddRange(new byte[] { 2, entityType, presence, 3 });
            foreach (KeyValuePair<byte, string> attribute in new Dictionary<byte, string> { { 10, radio[0] }, { 13, radio[1] }, { 14, presence.ToString() } })
            {
                notify.Add(attribute.Key);
                notify.Add((byte)attribute.Value.Length);
                notify.AddRange(Encoding.ASCII.GetBytes(attribute.Value));
            }
            return notify.ToArray();
        }
    }
}
