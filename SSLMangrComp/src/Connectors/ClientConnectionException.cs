using System;

namespace SSLMangrComp.Connectors
{
    // This is just to provide more understanding on potential connection exception (Exception overwritten)
    class ClientConnectionException : System.Exception
    {
        public ClientConnectionException()
        {
            
        }
        public ClientConnectionException(string message)
        {
            m_message = message;
        }

        string m_message = null;
        public override string Message
        {
            get
            {
                return m_message;
            }
        }
    }
}
