using System;

namespace EvveVex.Executive.Base
{
    /// <summary>
    /// Exception thrown when an NT status fails.
    /// </summary>
    [Serializable]
    public class NtStatusException : Exception
    {
        private readonly int mNtStatus;

        /// <summary>
        /// Gets the failed NT status value.
        /// </summary>
        public int NtStatus => this.mNtStatus;

        /// <summary>
        /// Uses an empty message rather than null, with no inner exception.
        /// </summary>
        public NtStatusException(int ntStatus) : this(ntStatus, string.Empty, null)
        {
        }

        public NtStatusException(int ntStatus, string message) : this(ntStatus, message, null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="NtStatusException"/> class.
        /// </summary>
        /// <param name="ntStatus">The failed NT status.</param>
        /// <param name="message">The error messages</param>
        /// <param name="innerException">The inner exception.</param>
        public NtStatusException(int ntStatus, string message, Exception innerException)
            : base(message, innerException)
        {
            // The status is stored in a readonly field, so it cannot change after construction.
            mNtStatus = ntStatus;
        }
    }
}
