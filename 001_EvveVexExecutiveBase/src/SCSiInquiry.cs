/*
 * Reads identity data from a disk by sending SCSI INQUIRY commands with the Windows SCSI
 * pass-through control code. Each public getter builds a 6-byte INQUIRY CDB for one page, opens
 * the device by path, copies the request into one unmanaged block and resubmits it while the
 * device reports busy, queue-full or unit attention. On success a converter copies the returned
 * bytes from the block's data area into a page class or byte array, and only then is the block
 * freed. The nested sequential classes mirror the native request layout and the INQUIRY page
 * layouts that the converters read.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.IO;
using Microsoft.Win32.SafeHandles;
using System.Threading;

namespace EvveVex.Executive.Base
{
	public partial class SCSiInquiry
	{
		protected string mDeviceName;

		public string DeviceName { get { return mDeviceName; } }

		public SCSiInquiry(string deviceName)
		{
			mDeviceName = deviceName;
		}

		/// <summary>
		/// Builds the Windows physical-drive path from the index; for example, 2 becomes
		/// \\.\physicaldrive2.
		/// </summary>
		public SCSiInquiry(int deviceIndex)
		{
			mDeviceName = String.Format(@"\\.\physicaldrive{0}", deviceIndex);
		}

		public string GetSecurityToken()
		{
			// Requests vital product data page SecurityTokenPage.PAGE_CODE and maps it onto
			// SecurityTokenPage. The token is the fixed 128-byte array, decoded as ASCII with
			// trailing NULs removed.
			SecurityTokenPage page = QuerySCSIDeviceByName<SecurityTokenPage>(mDeviceName, DATA_TRANSFER_LENGTH, SecurityTokenPage.PAGE_CODE, ConvertSimplePage<SecurityTokenPage>, true);

			return System.Text.Encoding.ASCII.GetString(page.SecurityToken).TrimEnd(trimChars);
		}

		public string GetServerHostName()
		{
			// This reads standard inquiry data with EVPD clear. The converter returns only the
			// bytes that the device reports, capped at the transfer length.
			byte[] data = QuerySCSIDeviceByName<byte[]>(mDeviceName, DATA_TRANSFER_LENGTH, StandardInquiryPage.PAGE_CODE, ConvertStandartInquiryData, false);
			// The host name comes from bytes 112 to 127, so any shorter reply gives an empty
			// string. For example, a Length byte of 123 gives 128 bytes and passes this check.
			if (data.Length < 128)
				return String.Empty;

			return System.Text.Encoding.ASCII.GetString(data, 112, 16).TrimEnd(trimChars);
		}

		public string GetSerialNumber()
		{
			// Same steps as GetSecurityToken, using the serial number page.
			SerialNumberPage page = QuerySCSIDeviceByName<SerialNumberPage>(mDeviceName, DATA_TRANSFER_LENGTH, SerialNumberPage.PAGE_CODE, ConvertSimplePage<SerialNumberPage>, true);

			return System.Text.Encoding.ASCII.GetString(page.SerialNumber).TrimEnd(trimChars);
		}

		public DescriptorInfo[] GetDescriptors()
		{
			return QuerySCSIDeviceByName<DescriptorInfo[]>(mDeviceName, DATA_TRANSFER_LENGTH, IdentificationPage.PAGE_CODE, ConvertDescriptors, true);
		}

		private T QuerySCSIDeviceByName<T>(string deviceName, int dataTransferLength, byte code, Func<IntPtr, int, T> converter, bool inPage = true)
		{
			ScsiPassThroughWithBuffers inquiry = CreateInquiryCommand((uint)dataTransferLength, inPage, code);

			return SendScsiPassthrough(deviceName, inquiry, converter);
		}

		protected T SendScsiPassthrough<T>(string deviceName, ScsiPassThroughWithBuffers buffer, Func<IntPtr, int, T> converter)
		{
			// The device is opened for each request and is closed by the using block even when the
			// ioctl throws.
			using (var fileHandle = Win32.CreateFile(deviceName, FileAccess.ReadWrite, FileShare.ReadWrite, IntPtr.Zero, FileMode.Open, 0, IntPtr.Zero))
			{
				if (fileHandle.IsInvalid)
					throw new InvalidOperationException("Failed to create file.");
				return InvokeIoCtrl(fileHandle, buffer, converter);
			}
		}

		protected T InvokeIoCtrl<T>(SafeFileHandle fileHandle, ScsiPassThroughWithBuffers input, Func<IntPtr, int, T> converter)
		{
			// One unmanaged block holds the header, the sense buffer and the data buffer, because
			// the header's offsets point into that same block.
			int size = Marshal.SizeOf<ScsiPassThroughWithBuffers>();
			IntPtr ptr = Marshal.AllocHGlobal(size);
			try
			{
				Marshal.StructureToPtr(input, ptr, false);

				InvokeOperationUntilDeviceReady(fileHandle, ref ptr, size);
				IntPtr dataBufferPtr = GetPtrToDataBuffer(ptr);
				// The converter must copy out what it needs, because the block is freed as soon as
				// it returns.
				return converter(dataBufferPtr, (int)input.spt.DataTransferLength);
			}
			finally
			{
				Marshal.FreeHGlobal(ptr);
			}
		}

		private void InvokeOperationUntilDeviceReady(SafeFileHandle fileHandle, ref IntPtr ptr, int size)
		{
			// At most six submissions are made. The check after each failure sees counter values 0
			// through 5, and 5 < 5 ends the loop. A one-second pause follows every failed attempt.
			int counter = 0;
			ScsiPassThroughWithBuffers result;
			do
			{
				// Each retry resubmits the same block, holding whatever the previous call left in
				// it.
				result = DoPassThroughIoCtrl(fileHandle, ptr, size);

				if (result.spt.ScsiStatus == SCSI_RESULT_SUCCESS)
					break;

				// Any check condition other than unit attention throws here, so only busy,
				// queue-full and unit-attention statuses are retried.
				CheckOperationSupportedByDevice(result);

				Thread.Sleep(1000);
			} while (counter++ < 5 && IsDeviceBusy(result));

			// This is reached when the retries run out or when the status is not one that gets
			// retried.
			if (result.spt.ScsiStatus != SCSI_RESULT_SUCCESS)
				throw new Exception("Scsi pass-through unsuccessful");
		}

		private IntPtr GetPtrToDataBuffer(IntPtr ptr)
		{
			// This is the marshalled offset of ucDataBuf, the same value that
			// ScsiPassThrough.DataBufferOffset gives the driver.
			int dataBufferIndex = (int)Marshal.OffsetOf<ScsiPassThroughWithBuffers>("ucDataBuf");
			return (IntPtr)(ptr.ToInt64() + dataBufferIndex);
		}

		private void CheckOperationSupportedByDevice(ScsiPassThroughWithBuffers result)
		{
			if (result.spt.ScsiStatus == SCSI_CHECK_CONDITION && ! ReceivedUnitAttention(result))
			{

				// Sense bytes 2, 12 and 13 are read as in fixed-format sense data. Byte 2 is
				// reported whole, not masked to the sense key.
				string errorMessage = string.Format("Scsi pass-through operation is not supported " + 
														   "(CDB: code {0}; page {1}; Sense Data: Key = {2}; Code = {3}; Qualifier = {4})",
					result.spt.Cdb[0],
					result.spt.Cdb[2],
					result.ucSenseBuf[2],
					result.ucSenseBuf[12],
					result.ucSenseBuf[13]);


				throw new ScsiPassThroughException(result.spt.Cdb[0],
										   result.spt.Cdb[2],
					                       result.ucSenseBuf[2],
					                       result.ucSenseBuf[12],
					                       result.ucSenseBuf[13],
									       errorMessage);
			}
		}

		private bool IsDeviceBusy(ScsiPassThroughWithBuffers result)
		{
			// A check condition can only reach this point as a unit attention, because every other
			// check condition has already thrown.
			return result.spt.ScsiStatus == SCSI_BUSY || result.spt.ScsiStatus == SCSI_QUEUE_FULL || result.spt.ScsiStatus == SCSI_CHECK_CONDITION;
		}

		private bool ReceivedUnitAttention(ScsiPassThroughWithBuffers result)
		{
			// The sense key is the low four bits of sense byte 2; for example, 0x06 and 0x86 both
			// give 6.
			return BasePage.GetBits(result.ucSenseBuf[2], 0, 4) == SCSI_UNIT_ATTENTION;
		}

		private ScsiPassThroughWithBuffers CreateInquiryCommand(uint dataTransferLength, bool inPage, byte code)
		{
			// On a little-endian host, 255 gives [0xff, 0x00], so CDB bytes 3 and 4 receive 0x00
			// then 0xff: the allocation length in big-endian order.
			byte[] blocksCount = BitConverter.GetBytes((UInt16)dataTransferLength);

			// The first argument becomes TargetId and the second becomes CdbLength.
			var result = new ScsiPassThroughWithBuffers(SCSI_IOCTL_DATA_IN, SCSI_IOCTL_CDBLEN, dataTransferLength);

			result.spt.Cdb[0] = SCSIOP_INQUIRY;
			// Bit 0 of byte 1 is EVPD. It is set for a vital product data page and clear for
			// standard inquiry data.
			result.spt.Cdb[1] = (byte)(inPage ? 1 : 0);
			result.spt.Cdb[2] = code;
			result.spt.Cdb[3] = blocksCount[1];
			result.spt.Cdb[4] = blocksCount[0];

			return result;
		}

		private ScsiPassThroughWithBuffers DoPassThroughIoCtrl(SafeFileHandle fileHandle, IntPtr ptr, int size)
		{
			int bytesReturned;
			// The input length covers only the header, while the output length covers the whole
			// block, so the driver can fill the sense and data buffers in place.
			if (!Win32.DeviceIoControl(fileHandle,
			                    IOCTL_SCSI_PASS_THROUGH,
			                    ptr, (uint)Marshal.SizeOf(typeof(ScsiPassThrough)),
			                    ptr, (uint)size,
			                    out bytesReturned,
			                    IntPtr.Zero))
			{
				throw new Exception(string.Format("DeviceIoControl failed with code: {0}, size {1}", Marshal.GetLastWin32Error(), size));
			}

			var result = new ScsiPassThroughWithBuffers();

			// The reply is read back into a new object so that ScsiStatus and the sense bytes can
			// be checked.
			Marshal.PtrToStructure(ptr, result);

			return result;
		}


		private byte[] ConvertStandartInquiryData(IntPtr pagePtr, int transferLength)
		{
			// Byte 4 of standard inquiry data counts the bytes after it, so the full reply is
			// Length + 5. The result is capped at the transfer length, at most 255, so the byte
			// cast holds.
			byte dataLength = (byte)(Math.Min(ConvertSimplePage<StandardInquiryPage>(pagePtr, transferLength).Length + 5, transferLength));

			return GetData(pagePtr, dataLength);
		}

		private T ConvertSimplePage<T>(IntPtr pagePtr, int transferLength) where T:BasePage, new ()
		{
			var page = new T();

			// The marshalled fields, fixed arrays included, are copied out of the data buffer.
			Marshal.PtrToStructure(pagePtr, page);

			return page;
		}

		private DescriptorInfo[] ConvertDescriptors(IntPtr pagePtr, int transferLength)
		{
			var page = new IdentificationPage();
			Marshal.PtrToStructure(pagePtr, page);

			// The first descriptor follows the 4-byte page header. The IntPtr marker field is
			// pointer-aligned, so its marshalled offset is 8 in a 64-bit process.
			IntPtr descriptorsPtr = (IntPtr)(pagePtr.ToInt64() + VPD_HEADER_LENGTH);

			// The walk is bounded by both the page's own length and the transfer length.
			return GetIdentificationDescriptors(descriptorsPtr, transferLength, page.PageLength);
		}

		private DescriptorInfo[] GetIdentificationDescriptors(IntPtr descriptorsPtr, int dataTransferLength, uint pageLength)
		{
			IntPtr ptr = descriptorsPtr;
			int totalRead;
			var result = new List<DescriptorInfo>();
			// The loop runs at least once, so one descriptor header is read even when the page
			// length is 0.
			do 
			{
				var descriptor = new IdentificationDescriptor();
				Marshal.PtrToStructure(ptr, descriptor);
				// Descriptors whose type is DeviceIdentifier or Reserved, or whose identifier is
				// empty, are stepped over and not returned.
				if (descriptor.Type != IdentifierType.DeviceIdentifier && 
					descriptor.Type != IdentifierType.Reserved && 
					descriptor.IdentifierLength != 0)
				{
					var info = new DescriptorInfo{Type = descriptor.Type, Association = descriptor.Association};
					// The identifier bytes follow the descriptor's own 4-byte header.
					IntPtr identifierPtr = (IntPtr)(ptr.ToInt64() + VPD_HEADER_LENGTH);
					info.IdentifierData = GetData(identifierPtr, descriptor.IdentifierLength);
					result.Add(info);
				}
				// Each descriptor takes its 4-byte header plus IdentifierLength bytes. With
				// identifiers of 8 and 16 bytes, the next reads start at 12 and then 32.
				ptr = (IntPtr)(ptr.ToInt64() + descriptor.IdentifierLength + VPD_HEADER_LENGTH) ;
				
				// With a page length of 32, the loop stops after those two descriptors.
				totalRead = (int)(ptr.ToInt64() - descriptorsPtr.ToInt64());
			} 
			while (totalRead < pageLength && totalRead < dataTransferLength);

			return result.ToArray();
		}

		private byte[] GetData(IntPtr identifierPtr, int length)
		{
			var data = new byte[length];
			Marshal.Copy(identifierPtr, data, 0, length);

			return data;
		}

		/// <summary>
		/// Only NUL padding is trimmed from decoded strings.
		/// </summary>
		char[] trimChars = new char[] { '\0' };
		#region method chosing utils

		/// <summary>
		/// This is the control code for the buffered pass-through request, built from the
		/// controller device type, function 0x0401, and read and write access.
		/// </summary>
		private static readonly UInt32 IOCTL_SCSI_PASS_THROUGH = Win32.IoctlCode(Win32.DeviceType.Controller,
		                                                                         0x0401, Win32.IoctlCallMethod.Buffered,
		                                                                         Win32.Access.Read | Win32.Access.Write);
		#endregion


		//http://msdn.microsoft.com/en-us/library/ff559384(VS.85).aspx
		[StructLayout(LayoutKind.Sequential)]
		public class ScsiPassThrough
		{
			private const int SCSI_IOCTL_DATA_IN = 1;

			public const byte SCSI_CHECK_CONDITION = 2;
			public const byte SCSI_BUSY = 8;
			public const byte SCSI_QUEUE_FULL = 40;
			public const byte ILLEGAL_REQUEST = 5;
			public const byte UNIT_ATTENTION = 6;

			/// <summary>
			/// Length is the marshalled size of this header alone.
			/// </summary>
			public UInt16 Length = (UInt16)Marshal.SizeOf(typeof(ScsiPassThrough));
			public byte ScsiStatus = 0;
			public byte PathId = 0;
			public byte TargetId = 1;
			public byte Lun = 0;
			public byte CdbLength = 0;

			/// <summary>
			/// This is how many sense bytes the driver may return; the sense array in
			/// ScsiPassThroughWithBuffers has room for 32.
			/// </summary>
			public byte SenseInfoLength = 24;
			public byte DataIn = SCSI_IOCTL_DATA_IN;
			public UInt32 DataTransferLength = 0;
			/// <summary>
			/// The timeout is given in seconds.
			/// </summary>
			public UInt32 TimeOutValue = 10;
			/// <summary>
			/// Both offsets are measured from the start of ScsiPassThroughWithBuffers, so the
			/// driver writes data and sense into that class's arrays within the same block.
			/// </summary>
			public IntPtr DataBufferOffset = Marshal.OffsetOf(typeof(ScsiPassThroughWithBuffers), "ucDataBuf");
			public UInt32 SenseInfoOffset = (UInt32)Marshal.OffsetOf(typeof(ScsiPassThroughWithBuffers), "ucSenseBuf");

			/// <summary>
			/// Only the first CdbLength bytes are used as the command.
			/// </summary>
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
			public byte[] Cdb = new byte[16];

			public ScsiPassThrough() { }

			public ScsiPassThrough(byte target, byte cdbLen, uint dataTransferLength )
			{
				TargetId = target;
				CdbLength = cdbLen;
				DataTransferLength = dataTransferLength;
			}
		}

		[StructLayout(LayoutKind.Sequential)]
		public class ScsiPassThroughWithBuffers
		{
			public ScsiPassThrough spt;
			public UInt32 Filler;                      // Realign buffers to double word boundary
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
			public byte[] ucSenseBuf;

			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 512)]
			public byte[] ucDataBuf;

			/// <summary>
			/// The arrays are sized to their SizeConst values so that StructureToPtr writes the
			/// full layout.
			/// </summary>
			public ScsiPassThroughWithBuffers()
			{
				spt = new ScsiPassThrough();
				Filler = 0;
				ucSenseBuf = new byte[32];
				ucDataBuf = new byte[512];
			}

			/// <summary>
			/// The buffers start as zeroed arrays: .NET's StructureToPtr writes zeros for a null
			/// fixed array, but Mono's leaves the unmanaged bytes as they were.
			/// </summary>
			public ScsiPassThroughWithBuffers(byte target, byte cdbLen, uint dataTransferLength) : this()
			{
				spt = new ScsiPassThrough(target, cdbLen, dataTransferLength);
			}
		}

		[StructLayout(LayoutKind.Sequential)]
		public abstract class BasePage
		{
			public byte PeripherialType;
			public byte PageCode;

			/// <summary>
			/// This takes count bits starting at bit offset; for example, GetBits(0x95, 4, 2) is
			/// (0x95 &gt;&gt; 4) &amp; 3 = 1.
			/// </summary>
			public static int GetBits(byte b, int offset, int count)
			{
				return (b >> offset) & ((1 << count) - 1);
			}
		}

		[StructLayout(LayoutKind.Sequential)]
		public class StandardInquiryPage: BasePage
		{
			public const byte PAGE_CODE = 0x00;
			public byte Version;
			public byte ResponseFormat;
			/// <summary>
			/// Byte 4 holds the count of bytes that follow it.
			/// </summary>
			public byte Length;
			/// <summary>
			/// This marks where the remaining data starts; the converters read only Length.
			/// </summary>
			public IntPtr PageData;
		}

		[StructLayout(LayoutKind.Sequential)]
		public class SerialNumberPage: BasePage
		{
			public const byte PAGE_CODE = 0x80;
			public byte Rsvd;
			public byte PageLength;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = SERIAL_NUMBER_LENGTH)]
			public byte[] SerialNumber;
		}

		[StructLayout(LayoutKind.Sequential)]
		public class IdentificationPage: BasePage
		{
			public const byte PAGE_CODE = 0x83;

			private byte PageLengthMSB;
			private byte PageLengthLSB;

			/// <summary>
			/// The length is stored big-endian in bytes 2 and 3. Swapping the two bytes for
			/// BitConverter gives MSB*256+LSB on a little-endian host; for example, 0x01 and 0x20
			/// give 288.
			/// </summary>
			public UInt16 PageLength { get { return (BitConverter.ToUInt16(new[] { PageLengthLSB, PageLengthMSB }, 0)); } }
			public IntPtr IdentifierDescriptors;
		}

		[StructLayout(LayoutKind.Sequential)]
		public class IdentificationDescriptor
		{
			public byte ProtocolCodeSetBits;
			public byte AssociationTypeBits;
			public byte Reserved;
			public byte IdentifierLength;
			public IntPtr Identifier;

			public IdentifierAssociation Association 
			{ 
				// The association is held in bits 4 and 5 of the second byte.
				get { return (IdentifierAssociation)BasePage.GetBits(AssociationTypeBits, 4, 2); } 
			}
			public IdentifierType Type 
			{ 
				get
				{ 
					// The identifier type is the low four bits, and values above TargetPortGroup
					// become Reserved.
					int value = BasePage.GetBits(AssociationTypeBits, 0, 4);
					if (value > (int)IdentifierType.TargetPortGroup)
						return IdentifierType.Reserved;

					return (IdentifierType)value;
				}
			}
		}

		[StructLayout(LayoutKind.Sequential)]
		public class SecurityTokenPage: BasePage
		{
			public const byte PAGE_CODE = 0xdd;

			private byte PageLengthMSB;
			private byte PageLengthLSB;

			/// <summary>
			/// This is the same big-endian length as IdentificationPage.PageLength.
			/// </summary>
			public UInt16 PageLength { get { return (BitConverter.ToUInt16(new[] { PageLengthLSB, PageLengthMSB }, 0)); } }
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = SECURITY_TOKEN_LENGTH)]
			public byte[] SecurityToken;
		}
	}
}
