using System;

namespace EvveVex.Executive.Base
{
    /// <summary>
    /// Exception thrown when a passthrough error occurs.
    /// </summary>
    public class ScsiPassThroughException : Exception
    {
        /// <summary>
        /// Gets the error code associated with the exception.
        /// </summary>
        public int Code { get; private set; }
        /// <summary>
        /// Gets the VPD page associated with the exception.
        /// </summary>
        public int Page { get; private set; }
        /// <summary>
        /// Gets the sense data key associated with the exception.
        /// </summary>
        public int SenseDataKey { get; private set; }
        /// <summary>
        /// Gets the sense data code associated with the exception.
        /// </summary>
        public int SenseDataCode { get; private set; }
        /// <summary>
        /// Gets the sense data qualifier associated with the exception.
        /// </summary>
        public int SenseDataQualifier { get; private set; }

        /// <summary>
        /// Initializes a new instance of the ScsiPassThroughException class.
        /// </summary>
        public ScsiPassThroughException(int code, int page, int senseDataKey, int senseDataCode, int senseDataQualifier, string message)
            : base(message)
        {
            // Stores the failing page together with the sense key, code and qualifier so callers
            // can inspect them without parsing the message.
            this.Code = code;
            this.Page = page;
            this.SenseDataKey = senseDataKey;
            this.SenseDataCode = senseDataCode;
            this.SenseDataQualifier = senseDataQualifier;
        }
    }
}
