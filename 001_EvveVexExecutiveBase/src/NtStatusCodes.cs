/*
 * Names NT status values. The uint base holds codes with the high bit set, such as 0xC0000001, and
 * WinNtDirectoryEnumerator casts one with unchecked to report it as an int status.
 */
namespace EvveVex.Executive.Base
{
	public enum NtStatusCodes : uint
	{
		STATUS_SUCCESS = 0,
		STATUS_MORE_ENTRIES = 0x00000105,
		STATUS_PENDING = 0x00000103,
		STATUS_REQUEST_NOT_ACCEPTED = 0xc00000d0,
		STATUS_DEVICE_BUSY = 0x80000011,
		STATUS_EVENT_DONE = 0x40000012,
		STATUS_OBJECT_NAME_EXISTS = 0x40000000,
		STATUS_NO_SUCH_DEVICE = 0xc000000e,
		STATUS_NO_MEMORY = 0xc0000017,
		STATUS_OBJECT_TYPE_MISMATCH = 0xc0000024,
		STATUS_INSUFFICIENT_RESOURCES = 0xc000009a,
		STATUS_INVALID_LEVEL = 0xc0000148,
		STATUS_NOT_FOUND = 0xc0000225,
		STATUS_UNSUCCESSFUL = 0xc0000001
	}
}
