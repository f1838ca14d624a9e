using System.Linq;
using SSLMangrComp.Connectors;

namespace SSLMangrComp.ConnectionLayer
{
    // This interface is to unify the implementation of the server role from the client prespective
    interface IClientServerConnector : IClientConnector, IServerListener
    {
        /// <summary>
        /// The timeout is passed as a string, so any parsing of it happens in the implementing
        /// class.
        /// </summary>
        void SetTimeOutVal(string strTime);
    }

}
