using System.Linq;
using SSLMangrComp.Packets;
using System.Net;

namespace SSLMangrComp.ConnectionLayer
{
    // Delegates used to hand received packets and errors to the registered handlers
    public delegate void PacketRecivedHandle(PacketBase packet);
    public delegate void ErrorReceivedHandle(ErrorReport error);

    // This interface is to unify the implementation of the server role from the client prespective
    interface IServerListener
    {
        /// <summary>
        /// Opens the listener using the given certificates, DH parameter file, cipher suite and
        /// subscription mode.
        /// </summary>
        void StartListener(IPAddress pnIPAddress, string CACertificate, string ClientKey, string DHParamFilePath, string ClientKeyPassphrase, string CipherSuite, SubscriptionType LMode);
        /// <summary>
        /// Opens the listener on the given port only.
        /// </summary>
        void StartListener(int port);
        void ShutdownServer();
        bool IsServerRunning();
        int getPortNumber();
        // Event that is to receive PacketBase object from server typed connections
        void RegisterIncomingPacketHandler(PacketRecivedHandle hdl);
        void RegisterIncomingErrorHandler(ErrorReceivedHandle hdl);
    }

}
