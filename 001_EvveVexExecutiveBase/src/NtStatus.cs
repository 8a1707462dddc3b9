namespace EvveVex.Executive.Base
{
    /// <summary>
    /// Helper methods for NtStatus.h section values.
    /// </summary>
    public static class NtStatus
    {
        /// <summary>
        /// Check if status code value indicates success.
        /// </summary>
        /// <param name="status">Status code value.</param>
        public static bool NT_SUCCESS(int status)
        {
            // Any value with the sign bit clear counts as success. This covers the success and
            // informational severities, 0 and 1 in the top two bits.
            return status >= 0;
        }

        /// <summary>
        /// Check if status code value indicates a informational warning.
        /// </summary>
        /// <param name="status">Status code value.</param>
        public static bool NT_INFORMATION(int status)
        {
            // The top two bits hold the severity. The cast to uint gives a logical shift, so
            // 0x40000005 shifts to 1. An arithmetic shift of a negative int would spread the sign
            // bit.
            return (int)((uint)status >> 30) == 1;
        }

        /// <summary>
        /// Check if status code value indicates a warning.
        /// </summary>
        /// <param name="status">Status code value.</param>
        public static bool NT_WARNING(int status)
        {
            // Severity 2, for example 0x80000005, counts as a warning. NT_SUCCESS is false for it,
            // because the sign bit is set.
            return (int)((uint)status >> 30) == 2;
        }

        /// <summary>
        /// Check if status code value indicates an error.
        /// </summary>
        /// <param name="status">Status code value.</param>
        public static bool NT_ERROR(int status)
        {
            // Severity 3, for example 0xC0000001, shifts to 3.
            return (int)((uint)status >> 30) == 3;
        }
    }
}
