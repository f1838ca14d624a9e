using SSLMangrComp.Packets;

namespace SSLMangrComp
{
    /// <summary>
    /// The arguments of the running subscription, shared by SSLMangrComp, ConnectionManager and LinkManager.
    /// CACert is the CA certificate's DER and ClientCert the PKCS#12 file, both in base64.
    /// </summary>
    public class ConnectionConfig
    {
        private static readonly ConnectionConfig CCInstance = new ConnectionConfig();

        public static ConnectionConfig Instance
        {
            get { return CCInstance; }
        }

        public string ConCfIP;
        public uint ConCfPort;
        public string ConCfCipherSuite;
        public SubscriptionType ConCfgMode;
        public EntitiesTypes ConCfEntityTypes;
        public string ConCfEntityValue;
        public string ConCfTimeout;
        public string ConCfCACert;
        public string ConCfClientCert;
        public string ConCfPassPhrase;
    }
}
