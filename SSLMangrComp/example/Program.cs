// The parent program's part: reads the certificates that CertificateGenerator deployed, checks them,
// subscribes to the PN server and prints the outcome.
// Usage: Example <PN address> <port> <mode 0 Secure|1 Reliable|2 Unreliable> <entity type 10 DeviceID|13 IPv4> <entity value> <timeout seconds>
using System;
using System.IO;
using System.Linq;
using SSLAdminTool.CommonResources;

string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
    "Pritatro\\ARSDataAdmin\\Pritatro Default Certificate");
// The base64 lines of the PEM file are the certificate's DER in base64
string caCert = string.Concat(File.ReadAllLines(Path.Combine(folder, "cacert.pem")).Where(line => !line.StartsWith("-----")));
string clientCert = Convert.ToBase64String(File.ReadAllBytes(Path.Combine(folder, "client.pfx")));
string passphrase = File.ReadAllText(Path.Combine(folder, "clientPassphrase.pfx.passwd"));

SSLMangrComp.SSLMangrComp component = new SSLMangrComp.SSLMangrComp();
Console.WriteLine("CA certificate validation: " + component.GetCertificateValidation(caCert, "", "", args[0], false));
Console.WriteLine("Client certificate validation: " + component.GetCertificateValidation(clientCert, passphrase, "", args[0], true));

string radioIP;
uint errorCat;
int result = component.SubscribeConnection(args[0], uint.Parse(args[1]), "TLS_ECDHE_RSA_WITH_AES_256_CBC_SHA:TLS_RSA_WITH_AES_256_CBC_SHA",
    int.Parse(args[2]), int.Parse(args[3]), args[4], args[5], caCert, clientCert, passphrase, out radioIP, out errorCat);
Console.WriteLine("Result: " + result);
Console.WriteLine("RadioIP: " + radioIP);
Console.WriteLine("ErrorCat: " + errorCat);
Console.WriteLine(result == 1 ? AppResources.ARS_Connection_Successful
    : result == 2 ? AppResources.ARS_Connection_Absent
    : result == -7 ? AppResources.ARS_Connection_Timed_Out
    : errorCat == 200 ? AppResources.ARS_Conn_Link_Error
    : errorCat == 300 ? AppResources.ARS_Conn_Protocol_Error
    : errorCat == 400 ? AppResources.ARS_Conn_Cert_Error
    : errorCat != 0 ? AppResources.ARS_Conn_Unknown_Error
    : AppResources.ARS_Conn_Failed);
