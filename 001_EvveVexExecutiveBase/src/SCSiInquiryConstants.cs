namespace EvveVex.Executive.Base
{
	public partial class SCSiInquiry
	{
		/// <summary>
		/// Fits in the 16-bit allocation length and below the 512-byte data buffer.
		/// </summary>
		protected const byte DATA_TRANSFER_LENGTH = 0xff;
		protected const byte SERIAL_NUMBER_LENGTH = 128;
		protected const byte SECURITY_TOKEN_LENGTH = 128;

		protected const byte SCSI_IOCTL_DATA_IN = 1;
		protected const byte SCSIOP_INQUIRY = 0x12;
		
		protected const byte SCSI_CHECK_CONDITION = 2;
		protected const byte SCSI_BUSY = 0x8;
		protected const byte SCSI_QUEUE_FULL = 0x28;

		/// <summary>
		/// Six-byte CDB form used for INQUIRY.
		/// </summary>
		protected const byte SCSI_IOCTL_CDBLEN = 6;

		protected const byte SCSI_UNIT_ATTENTION = 0x6;

		/// <summary>
		/// Bytes before the data of a VPD page, and before the identifier of a page 0x83
		/// descriptor.
		/// </summary>
		protected const int VPD_HEADER_LENGTH = 4;

		/// <summary>
		/// GOOD status; any other value is a failure or a retry candidate.
		/// </summary>
		protected const byte SCSI_RESULT_SUCCESS = 0x00;
	}
}
