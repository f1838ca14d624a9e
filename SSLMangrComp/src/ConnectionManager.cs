using System;
using System.Linq;

namespace SSLMangrComp
{
    public class ConnectionManager:SSLMangrComp
    {
        private static readonly ConnectionManager CMInstance = new ConnectionManager();

        private ConnectionManager()
        {
            m_pCB = new PresenceInfo_CallBack(SetParentDataObjects);
            m_eCB = new ReportOnError_CallBack(SetErrorDataObjects);
            m_linkManager = new LinkManager();
            if (m_linkManager != null)
            {
                m_linkManager.PacketSentOrRecived += new LinkManager.PacketSendOrRecievedHandle(HandlePacket);
                m_linkManager.ErrorReceived += new LinkManager.ErrorRecievedHandle(this.ErrorReceived);
            }

            
        }
        //Error handle
        private void ErrorReceived(ErrorReport errorReport)
        {
            nErrorCategory = (int)errorReport.ErrCat;
            nErrorId = (int)errorReport.ErrorID;

            RemoveHandles();
        }

        // This method gets notification by LinkManager about Recieved packet by TLS client
        private void HandlePacket(Packets.PacketBase packet)
        {
            string desc = packet.getPacketDescription();
           
            if (desc == "Reliable Notify Message" || desc == "Unreliable Notify Message")
            {
                PresenceInfo myPresence = PresenceInfo.Instance;
                // Building the presence object
                PresenceNotification myPresenceNotification = myPresence.SendPresenceNotification(packet);

                if (PacketReceived != null)
                {
                    PacketReceived(packet);
                }
                // Sending presence object to the parent client
                myPresence.SendPresenceInfo(m_pCB);
                // Building the proper data for parent to use
                myPresence.CallPresenceInfoCallback(ref myPresenceNotification);

                RemoveHandles();
            }

        }

        // Removing all registered event handlers related to ConnectionManager
        private void RemoveHandles()
        {
            if (PacketReceived != null)
            {
                PacketReceived -= new ConnectionLayer.PacketRecivedHandle(ConnectionManager_PacketReceived);
            }

            if (HandleError != null)
            {
                HandleError -= new ErrorReceivedHandle(ErrorReceived);
            }
        }

        // Transition method to assign required data to parent caller object
        public void SetParentDataObjects(ref PresenceNotification Pn)
        {
            strRadIP = Pn.IPAddr;
            strSubState = Pn.SubscriptionState;
            strDeviceId = Pn.DeviceId;
            strEntityType = Pn.EntityType;
            reEventValue = Pn.EventValue;
            psPresenceState = Pn.PresenceState;
            nErrorCategory = (int)m_ER.ReportCategory;
            nErrorId =(int)m_ER.ReportId;

        }

        public void ResetParentDataObjects()
        {
            strRadIP = string.Empty;
            strSubState = string.Empty;
            strDeviceId = string.Empty;
            strEntityType = string.Empty;
            reEventValue = 2;
            psPresenceState = 0;
            nErrorCategory = 0;
            nErrorId = 0;
        }

        // Transtition method to pass Error report object data back to parent caller object
        public void SetErrorDataObjects(ref ErrorReport ErrorRep)
        {
            nErrorCategory = (int)ErrorRep.ErrCat;
            nErrorId = (int)ErrorRep.ErrorID;
        }

        //This property is a public property that is exposed to the consumers of ConnectionManager
        
        public static ConnectionManager Instance
        {
            get
            {
                return CMInstance;
            }
        }

        // Some core handling to initiate interaction with LinkManager and receive back the 
        // presence notification result and report of error


        public int InitiateConnection(ref PresenceNotification presNot, ref ErrorReport err)
        {
            int nPresenceType = this.RADIO_STATUS_UNKNOWN;
            bool ReceivedEx = false;
            try
            {
                PrepareForConnection();
            }
            catch
            {
                // Capturing the error occured in LinkManager and pass it to parent caller
                err.ErrCat = m_ER.ReportCategory;
                err.ErrorID = m_ER.ReportId;
                ErrorReceived(err);
                ReceivedEx = true;
            }

            if (ReceivedEx == false)
            {
                try
                {
                    // Registering LinkManager for events and then do a subscribe on underlying LinkManager
                    PacketReceived += new ConnectionLayer.PacketRecivedHandle(ConnectionManager_PacketReceived);
                    HandleError += new ErrorReceivedHandle(ErrorReceived);

                    m_linkManager.Subscribe(mExpire, mEntityType, mEntity, mEvents, mMode);

                    // Wait until the result comes back from LinkManager or will timeout (set on the config)
                    nPresenceType = WaitUntilResultReturnsOrTimeout(ref presNot, ref err);
                    if (nPresenceType == RADIO_STATUS_TIMEOUT)
                    {
                        m_linkManager.shutDownListen(mMode);
                        RemoveHandles();
                    }
                }
                // we do not have handlings in the LinkManager for connection timeout but we can use underlying layers timeout change and check for specific possible exceptions
                catch (Exception ex)
                {
                    if (ex is System.TimeoutException)
                    {
                        m_ER.SetErrorReportCategory(ErrorCategory.ProtocolError);
                        m_ER.SetErrorReportId(ErrorID.PackageTimeout);

                    }
                    else
                    {
                        if (m_ER.ReportCategory == 0)
                        {
                            m_ER.SetErrorReportCategory(ErrorCategory.InternalError);
                            m_ER.SetErrorReportId(ErrorID.UnhandledLinkMgrException);
                        }
                    }

                    err.ErrCat = m_ER.ReportCategory;
                    err.ErrorID = m_ER.ReportId;
                    ErrorReceived(err);
                }
            
            }
            
             return nPresenceType;
        }
        
        

        // This method will make sure every data that need to be prepared intially is properly prepared
        private void PrepareForConnection()
        {
            ResetParentDataObjects();
            mMode = mConnConfig.ConCfgMode;
            mEntityType = mConnConfig.ConCfEntityTypes;
            mEntity = mConnConfig.ConCfEntityValue;
            mTimeout = mConnConfig.ConCfTimeout;

            // Setting up Timeout for Connection Manager comp
            m_linkManager.SetTimeOut(mTimeout);

            // Reset the both presence info objects in case something left over from previous use
            m_PI.ResetPresenceNotification();
            m_ER.ResetErrorReport();
        }

        // Placeholder handler used to register and unregister for the PacketReceived event
        private void ConnectionManager_PacketReceived(Packets.PacketBase packet)
        {
        }

        // Waits until the handlers have been removed by a received result or error, or until the
        // configured timeout (with a two seconds margin) has passed
        private int WaitUntilResultReturnsOrTimeout(ref PresenceNotification myReturnPn, ref ErrorReport myReturnErr)
        {
            int nResult = RADIO_STATUS_TIMEOUT;
            double dTimeout;
            bool bIsDone = false;
            DateTime startTime = DateTime.Now;
            Double.TryParse(mTimeout, out dTimeout);
            TimeSpan margin = new TimeSpan(0, 0, 2);

            while (bIsDone == false)
            {
                if (PacketReceived == null || HandleError == null)
                {
                    bIsDone = true;
                    if (psPresenceState == (uint)PresenceState.Absent)
                    {
                        nResult = RADIO_STATUS_ABSENT;
                    }
                    if (psPresenceState == (uint)PresenceState.Present)
                    {
                        nResult = RADIO_STATUS_PRESENT;
                    }
                    if (psPresenceState == (uint)PresenceState.Unknown)
                    {
                        nResult = RADIO_STATUS_UNKNOWN;
                    }

                    // Passing the stored results back to the caller
                    myReturnPn.DeviceId = strDeviceId;
                    myReturnPn.EntityType = strEntityType;
                    myReturnPn.EventValue = reEventValue;
                    myReturnPn.IPAddr = strRadIP;
                    myReturnPn.PresenceState = psPresenceState;
                    myReturnPn.SubscriptionState = strSubState;
                    myReturnErr.ErrCat = (uint)nErrorCategory;
                    myReturnErr.ErrorID = (uint)nErrorId;
                }

                TimeSpan elapsed = DateTime.Now.Subtract(startTime);
                elapsed = elapsed.Add(margin);
                if (elapsed.TotalSeconds >= dTimeout)
                {
                    bIsDone = true;
                }
            }

            return nResult;
        }

        public int Expire
        {
            get
            {
                return mExpire;
            }
        }

        public Packets.EntitiesTypes EntityType
        {
            get { return mEntityType;}
            set { mEntityType = value;}
        }


        public string Entity
        {

            get { return mEntity; }
            set { mEntity = value; }

        }

        public string subEvents
        {

            get { return mEvents; }
            set { mEvents = value; }

        }

        public Packets.SubscriptionType Mode
        {
            get { return mMode; }
        }

        // Temporary subscription only provide raising event and not a return result
        public delegate void ErrorReceivedHandle(ErrorReport report);
        public event ConnectionLayer.PacketRecivedHandle PacketReceived;
        public event ErrorReceivedHandle HandleError;

        public LinkManager m_linkManager;

        // Sotring the callback delegates
        public PresenceInfo_CallBack m_pCB;
        public ReportOnError_CallBack m_eCB;

        // Basic storage variables
        private int mExpire;
        private Packets.EntitiesTypes mEntityType = Packets.EntitiesTypes.DeviceID;
        private string mEntity = "0";
        private string mEvents = "12";
        private string mTimeout = string.Empty;
        private Packets.SubscriptionType mMode;

        // Storing results
        PresenceInfo m_PI = PresenceInfo.Instance;
        ErrorReporter m_ER = ErrorReporter.Instance;
        private readonly int RADIO_STATUS_UNKNOWN = 0;
        private readonly int RADIO_STATUS_PRESENT = 1;
        private readonly int RADIO_STATUS_ABSENT = 2;
        private readonly int RADIO_STATUS_TIMEOUT = -7;

        // storing parent data
        public string strRadIP = string.Empty ;
        public string strSubState = string.Empty;
        public string strDeviceId = string.Empty;
        public string strEntityType = string.Empty;
        public UInt32 reEventValue = 2;
        public UInt32 psPresenceState = 0;
        public int nErrorCategory = 0;
        public int nErrorId = 0;

    }
}
