using System.Net;

namespace SSLMangrComp.Connectors
{
    //This is interface used by C# TCP client to make a connection
    //disconnection and write
    interface IClientConnector
    {
        void Connect(IPAddress pnIPAddress, int portNumber, string CACertificate, string ClientKey, string ClientKeyPassphrase, string CipherSuite);
        void Connect(IPAddress pnIPAddress, int portNumber);
        void ShutdownClient();
        void WriteData(byte[] dataToWrite);
    }
}
