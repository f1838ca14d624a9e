using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace SSLMangrComp
{
    [ComVisible(true)]
    [Guid("bb4ac7d2-223e-3d37-973e-dc93f456a062")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ISSLMngrCompFromPatriarch
    {
        // SubscribeConnection gets connecting terminal IP, Port, Saved Cipher Suit from DB and 
        // passes back radio IP and Error category

        int SubscribeConnection(string IP, uint Port, string CipherSuite, int Mode, int EntityType, string EntityValue, string strTimeout, string CACertFile, string ClientCertFile, string PasswordPhrase, out string RadioIP, out uint ErrorCat);
     
        int GetCertificateValidation(string strRawCertData, string strRawCertPass, string strCertPath, string strServerName, bool isClientCertificate);
    }
}
