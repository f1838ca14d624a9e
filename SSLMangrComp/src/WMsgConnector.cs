/*
 * Declares the by-ref callbacks through which ConnectionManager receives presence and error
 * results.
 */
namespace SSLMangrComp
{
    public delegate void PresenceInfo_CallBack(ref PresenceNotification Pn);
    public delegate void ReportOnError_CallBack(ref ErrorReport ErrorRep);
}
