using System;
using System.Management;
using System.Management.Automation;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

using EvveVex.Executive.RuntimeSupport;

namespace EvveVex.Executive.Base
{
    /// <summary>
    /// Wrapper class for building the command to inquire the virtual block map.
    /// </summary>
    public class GetNextBlockMappedCmd
        : SCSiInquiry
    {
        /// <summary>
        /// Volume size too big or the query returns an error.
        /// </summary>
        public const ulong MAX_VOLUME_SIZE = 1125899906580480UL;

        /// <summary>
        /// The size of one disk block.  We need this for jumping to next block boundary if result row is not found.
        /// </summary>
        public const ulong BLOCK_SIZE = 512;

        /// <summary>
        /// Vendor opcode placed in CDB byte 0; 0xDC lies in the vendor-specific opcode range of the
        /// SCSI standard.
        /// </summary>
        private const byte SCSIOP_DCS_IOCTL = 0xDC;   // Parent command

        //Sub commands
        private const byte DCS_IOCTL_DATAIN = 0x00;
        /// <summary>
        /// Passed as the direction argument to ScsiPassThroughWithBuffers.
        /// </summary>
        private const byte DCS_IOCTL_DATAOUT = 0x01;

        /// <summary>
        /// Command to be used to find out next allocated offset within a volume.
        /// </summary>
        private const short DCS_IOCTL_NEXT_BLOCK_MAPPED = 0xCB;


        /// <summary>
        /// Initializes a new instance of the <see cref="GetNextBlockMappedCmd"/> class.
        /// </summary>
        /// <param name="deviceName">Device that this inquiry is to be sent to.</param>
        /// <exception cref="System.ArgumentNullException">Thrown when input arguments are null.</exception>
        /// <exception cref="System.UnauthorizedAccessException">Thrown when process does not have the 'Manage Volume' privilege.</exception>
        /// <exception cref="System.InvalidOperationException">Thrown if device name is invalid.</exception>
        public GetNextBlockMappedCmd(string deviceName)
            : base(deviceName)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GetNextBlockMappedCmd"/> class.
        /// </summary>
        /// <param name="deviceIndex">Index into the '\\.\PHYSICALDRIVE#' device namespace [0..N].</param>
        /// <exception cref="System.UnauthorizedAccessException">Thrown when process does not have the 'Manage Volume' privilege.</exception>
        public GetNextBlockMappedCmd(int deviceIndex)
            : base(deviceIndex)
        {
        }

        /// <summary>
        /// Find out next allocated offset within a volume, given a starting point in the input offset argument.
        /// </summary>
        /// <param name="offset">Starting point to be used to find out next allocated offset.</param>
        /// <returns>Returns a non-null structure with the data containing the response from the SCSI Inquiry command.</returns>
        public NextAllocatedBlockOffset QueryNextAllocatedOffset(ulong offset)
        {
            // Format the command structure to send down
            var command = CreateDcCommand(offset);

            // Send and convert out the result
            return SendScsiPassthrough<NextAllocatedBlockOffset>(this.mDeviceName, command, ConvertResult);
        }

        /// <summary>
        /// Convert returned output nptr into a NextAllocatedBlockOffset structure.
        /// </summary>
        /// <param name="ptr">Native pointer to the output buffer.</param>
        /// <param name="dataTransferLength">Length of the output buffer.</param>
        /// <returns></returns>
        private NextAllocatedBlockOffset ConvertResult(IntPtr ptr, int dataTransferLength)
        {
            NextAllocatedBlockOffset result = new NextAllocatedBlockOffset();
            // Marshal.PtrToStructure fills the existing instance, which works because
            // NextAllocatedBlockOffset is a class with sequential layout; dataTransferLength is
            // not checked against the struct size.
            Marshal.PtrToStructure(ptr, result);
            return result;
        }

        /// <summary>
        /// Create the 'Get Next Block Mapped' command.
        /// </summary>
        /// <param name="offset">The input offset to be used by the query.</param>
        /// <returns>Returns a non-null ScsiPassThroughWithBuffers structure with the command to be sent.</returns>
        private ScsiPassThroughWithBuffers CreateDcCommand(ulong offset)
        {
            // Get the direction of the command here, the opcode will be the same in both cases.
            var command = new ScsiPassThroughWithBuffers(DCS_IOCTL_DATAOUT, 16, DATA_TRANSFER_LENGTH);

            // Set parameters
            byte[] CDB = new byte[16];

            // Set opcode
            CDB[0] = SCSIOP_DCS_IOCTL;     // Byte1
            
            // Service Action                 Byte2
            CDB[1] = 0xC9;
            
            // Set reserved bits to 0
            CDB[2] = 0x00;

            // Reserved
            CDB[3] = 0x00;

            // Generic command
            CDB[4] = (byte)DCS_IOCTL_NEXT_BLOCK_MAPPED;

            // Set the data transfer length
            long dataTransferLength = Marshal.SizeOf(typeof(NextAllocatedBlockOffset));
            // The length is big-endian over three bytes, so lengths up to 16 MB fit.
            // Marshal.SizeOf of this layout is the native size with padding, for example 16 rather
            // than 9.
            CDB[5] = (byte)((dataTransferLength & 0xff0000) >> 16);
            CDB[6] = (byte)((dataTransferLength & 0x00ff00) >> 8);
            CDB[7] = (byte)(dataTransferLength & 0x0000ff);

            // Low part of the offset
            CDB[8] = (byte)((offset & 0xff000000) >> 24);
            // Bytes 8 to 11 carry the low 32 bits of the offset, big-endian.
            CDB[9] = (byte)((offset & 0x00ff0000) >> 16);
            CDB[10] = (byte)((offset & 0x0000ff00) >> 8);
            CDB[11] = (byte)(offset & 0x000000ff);

            // Get next part of the input buffer
            offset >>= 32;
            // Bytes 12 to 15 carry the high 32 bits, so the 64-bit offset is sent low word first
            // with each word big-endian. Example: offset 0x1_0000_0200 gives bytes 8-11 = 00 00 02
            // 00 and bytes 12-15 = 00 00 00 01.
            CDB[12] = (byte)((offset & 0xff000000) >> 24);
            CDB[13] = (byte)((offset & 0x00ff0000) >> 16);
            CDB[14] = (byte)((offset & 0x0000ff00) >> 8);
            CDB[15] = (byte)(offset & 0x000000ff);

            // Format the command to be compatible with the Inquiry command.
            command.spt.Cdb = CDB;

            // Return the command
            return command;
        }

        /// <summary>
        /// Structure to hold the raw output of the 'Get Next Block Allocated' command
        /// Note: Fields are alphabetical order (must be)
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class NextAllocatedBlockOffset
        {
            /// <summary>
            /// Field order sets the marshalled layout, so reordering these fields changes how the
            /// device response is read.
            /// </summary>
            public ulong NextOffset;
            public byte Skip;
        }
    }
}
