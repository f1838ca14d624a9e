namespace SSLMangrComp
{
    /// <summary>
    /// Holds the error of the running subscription. The first error reported since the last reset
    /// stays: it is the cause, and the failures that follow from it do not replace it.
    /// </summary>
    public class ErrorReporter
    {
        private static readonly ErrorReporter ERInstance = new ErrorReporter();

        public static ErrorReporter Instance
        {
            get { return ERInstance; }
        }

        public uint ReportCategory { get; private set; }
        public uint ReportId { get; private set; }

        public ErrorReport Report
        {
            get { return new ErrorReport { ErrCat = ReportCategory, ErrorID = ReportId }; }
        }

        public void SetErrorReportCategory(ErrorCategory category)
        {
            if (ReportCategory == 0)
            {
                ReportCategory = (uint)category;
            }
        }

        public void SetErrorReportId(ErrorID id)
        {
            if (ReportId == 0)
            {
                ReportId = (uint)id;
            }
        }

        public void ResetErrorReport()
        {
            ReportCategory = 0;
            ReportId = 0;
        }
    }
}
