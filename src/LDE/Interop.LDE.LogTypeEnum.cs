namespace LDE
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// Specifies the type for a log entry.
    /// </summary>
    public enum LogTypeEnum
    {        
        /// <summary>
        /// The log entry contains no data (used for formatting in the log viewer)
        /// </summary>
        lkLogTypeNone = -1,        
        /// <summary>
        /// The log entry contains informative data.
        /// </summary>
        lkLogTypeInformation = 0,        
        /// <summary>
        /// The log entry contains warning data.
        /// </summary>
        lkLogTypeWarning = 1,        
        /// <summary>
        /// The log entry contains error data.
        /// </summary>
        lkLogTypeError = 2,        
        /// <summary>
        /// The log entry contains an audit success data.
        /// </summary>
        lkLogTypeAuditSuccess = 4,        
        /// <summary>
        /// The log entry contains an audit failure data.
        /// </summary>
        lkLogTypeAuditFailure = 6,
    }
}
