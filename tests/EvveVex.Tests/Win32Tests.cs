using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using EvveVex.Executive.Base;
using Xunit;

namespace EvveVex.Tests
{
	/// <summary>
	/// The Win32 layer of Executive Base on the stubs/win32 stand-in, over a namespace folder made
	/// in a temp folder.
	/// </summary>
	public class Win32Tests
	{
		/// <summary>
		/// The disk's one allocated run starts at 1 MB (1 &lt;&lt; 20) inside a 4 MB (4 &lt;&lt;
		/// 20) disk.
		/// </summary>
		const int DataOffset = 1 << 20;
		const int DiskSize = 4 << 20;
		/// <summary>
		/// A static initializer builds the tree once and shares it across all tests in this class.
		/// </summary>
		static readonly string Root = CreateRoot();

		/// <summary>
		/// libc symlink returns 0 on success, which each call below asserts.
		/// </summary>
		[DllImport("libc", SetLastError = true)]
		static extern int symlink(string target, string path);

		static string CreateRoot()
		{
			// A new GUID makes each run's root unique, so runs do not collide.
			var root = Path.Combine(Path.GetTempPath(), "evvevex-win32-" + Guid.NewGuid().ToString("N"));
			foreach (var dir in new[] { "GLOBAL??", "Device/Harddisk7", "ObjectTypes" })
				Directory.CreateDirectory(Path.Combine(root, dir));
			foreach (var type in new[] { "Directory", "SymbolicLink", "Device" })
				File.WriteAllText(Path.Combine(root, "ObjectTypes", type), "");
			// A sparse disk: 4 MB with one allocated 4 KB run at 1 MB.
			using (var data = new FileStream(Path.Combine(root, "Device/Harddisk7/DR7"), FileMode.Create))
			{
				// Setting the length without writing leaves a hole, so only the 4 KB written at
				// DataOffset counts as allocated.
				data.SetLength(DiskSize);
				data.Position = DataOffset;
				data.Write(new byte[4096].Select(b => (byte)1).ToArray(), 0, 4096);
			}
			// Each id line reads as identifier type, association and hex data; the descriptor test
			// expects types 0 and 7 to be dropped.
			File.WriteAllLines(Path.Combine(root, "Device/Harddisk7/DR7.inquiry"), new[] {
				"vendor=EVVEVEX", "product=TEST DISK", "serial=SN-7", "host=host-name-16-ch", "token=secret token",
				"id=0 0 0102", "id=3 0 600a0b8000112233", "id=7 0 aabb", "id=1 1 4556", "id=2 2 0a0b" });
			File.WriteAllBytes(Path.Combine(root, "Device/Busy"), new byte[512]);
			File.WriteAllLines(Path.Combine(root, "Device/Busy.inquiry"), new[] { "serial=BUSY", "busy=1" });
			Assert.Equal(0, symlink("../Device/Harddisk7/DR7", Path.Combine(root, "GLOBAL??/PhysicalDrive7")));
			Assert.Equal(0, symlink("../Device/Busy", Path.Combine(root, "GLOBAL??/Busy")));
			// Disks that answer their first command with TASK SET FULL (0x28) or RESERVATION CONFLICT (0x18).
			File.WriteAllBytes(Path.Combine(root, "GLOBAL??/Full"), new byte[512]);
			File.WriteAllLines(Path.Combine(root, "GLOBAL??/Full.inquiry"), new[] { "serial=FULL", "busy=1 40" });
			File.WriteAllBytes(Path.Combine(root, "GLOBAL??/Reserved"), new byte[512]);
			File.WriteAllLines(Path.Combine(root, "GLOBAL??/Reserved.inquiry"), new[] { "serial=RESERVED", "busy=1 24" });
			// A link to a link: the object manager follows both.
			Assert.Equal(0, symlink("PhysicalDrive7", Path.Combine(root, "GLOBAL??/Disk")));
			Environment.SetEnvironmentVariable("EVVEVEX_WIN32_ROOT", root);
			// The tree is deleted on domain unload or process exit, because no per-test teardown
			// removes it.
			EventHandler remove = (s, e) => { if (Directory.Exists(root)) Directory.Delete(root, true); };
			AppDomain.CurrentDomain.DomainUnload += remove;
			AppDomain.CurrentDomain.ProcessExit += remove;
			return root;
		}

		public Win32Tests()
		{
			// Reading Root forces the static initializer to run before the first test.
			Assert.NotNull(Root);
		}

		// ---------------------------------------------------------------- SCSI inquiry

		[Fact]
		public void InquiryReadsSerialHostNameAndToken()
		{
			// Drive number 7 reaches DR7 and its inquiry file through the PhysicalDrive7 link.
			var inquiry = new SCSiInquiry(7);
			Assert.Equal("SN-7", inquiry.GetSerialNumber());
			// The host name fills bytes 112..127, the last bytes of a 128-byte answer.
			Assert.Equal("host-name-16-ch", inquiry.GetServerHostName());
			Assert.Equal("secret token", inquiry.GetSecurityToken());
		}

		[Fact]
		public void DescriptorsSkipVendorSpecificAndReservedTypes()
		{
			// The Disk link points at PhysicalDrive7, which points at DR7, so both links are
			// followed to the same inquiry data.
			var descriptors = new SCSiInquiry(@"\\.\Disk").GetDescriptors();
			Assert.Equal(new[] { IdentifierType.NAA, IdentifierType.T10, IdentifierType.EUI64 }, descriptors.Select(d => d.Type).ToArray());
			Assert.Equal(new byte[] { 0x60, 0x0a, 0x0b, 0x80, 0x00, 0x11, 0x22, 0x33 }, descriptors[0].IdentifierData);
			Assert.Equal(IdentifierAssociation.TargetPort, descriptors[1].Association);
			Assert.Equal(new byte[] { 0x45, 0x56 }, descriptors[1].IdentifierData);
			Assert.Equal(IdentifierAssociation.TargetDevice, descriptors[2].Association);
		}

		[Fact]
		public void BusyOrFullDiskIsAskedAgainButAReservationConflictIsNot()
		{
			Assert.Equal("BUSY", new SCSiInquiry(@"\\.\Busy").GetSerialNumber());
			Assert.Equal("FULL", new SCSiInquiry(@"\\.\Full").GetSerialNumber());
			// The reservation conflict is not retried, so the first failure surfaces as an
			// Exception.
			Assert.Throws<Exception>(() => new SCSiInquiry(@"\\.\Reserved").GetSerialNumber());
		}

		[Fact]
		public void MissingDeviceFailsToOpen()
		{
			// There is no PhysicalDrive9 link, so opening the device fails.
			Assert.Throws<InvalidOperationException>(() => new SCSiInquiry(9).GetSerialNumber());
		}

		// ---------------------------------------------------------------- next allocated block

		[Fact]
		public void NextAllocatedOffsetSkipsHoles()
		{
			var command = new GetNextBlockMappedCmd(7);
			// From offset 0, the next allocated data is the run at 1 MB, with Skip 0.
			var first = command.QueryNextAllocatedOffset(0);
			Assert.Equal((ulong)DataOffset, first.NextOffset);
			Assert.Equal(0, first.Skip);
			// Past the run, only the hole to the end of the disk remains, so NextOffset is the
			// disk size and Skip is 1.
			var past = command.QueryNextAllocatedOffset(DataOffset + 4096);
			Assert.Equal((ulong)DiskSize, past.NextOffset);
			Assert.Equal(1, past.Skip);
		}

		[Fact]
		public void SenseDataRaisesScsiPassThroughException()
		{
			// 4 GB travels in the CDB's high word and lies past the end of the disk.
			var ex = Assert.Throws<ScsiPassThroughException>(() => new GetNextBlockMappedCmd(7).QueryNextAllocatedOffset(1UL << 32));
			Assert.Equal(0xDC, ex.Code);
			Assert.Equal(5, ex.SenseDataKey);
			Assert.Equal(0x21, ex.SenseDataCode);
			Assert.Equal(0, ex.SenseDataQualifier);
		}

		// ---------------------------------------------------------------- NT object namespace

		[Fact]
		public void GlobalLinksResolveTheirTargets()
		{
			// Link targets come back as NT paths, and a link to a link keeps its own target and is
			// not followed.
			var links = WinNtObjectManager.GetGlobalSymbolLinks().ToDictionary(l => l.Name, l => l.TargetLink);
			Assert.Equal(@"\Device\Harddisk7\DR7", links["PhysicalDrive7"]);
			Assert.Equal(@"\GLOBAL??\PhysicalDrive7", links["Disk"]);
			Assert.Equal("PhysicalDrive7", WinNtObjectManager.FindGlobalSymbolLink(@"\Device\Harddisk7\DR7").Name);
			// The lookup matches case exactly, so the lowercase path finds nothing.
			Assert.Null(WinNtObjectManager.FindGlobalSymbolLink(@"\device\harddisk7\dr7"));
			// The two backslashes where the paths join collapse to one.
			Assert.Equal(@"\GLOBAL??\C:", WinNtObjectManager.CombinePaths(@"\GLOBAL??\", @"\C:"));
		}

		[Fact]
		public void DirectoryEntriesCarryTheirTypes()
		{
			Assert.Equal(new[] { "Device", "Directory", "SymbolicLink" }, WinNtObjectManager.GetObjectTypes());
			// Opening "\device" succeeds against the "Device" folder, and entries keep the
			// directory name as it was passed.
			using (var directory = new WinNtObjectDirectory(@"\device"))
			{
				var entries = directory.ToDictionary(o => o.Name);
				Assert.Equal(WinNtObjectType.ExplicitlyDefined, entries["Busy"].Type);
				Assert.Equal("Device", entries["Busy"].TypeName);
				Assert.Equal(WinNtObjectType.Directory, entries["Harddisk7"].Type);
				Assert.Equal(@"\device", entries["Harddisk7"].DirectoryName);
				// Only Busy and Harddisk7 are listed; the link files live in GLOBAL??.
				Assert.Equal(2, entries.Count);
			}
		}

		[Fact]
		public void EntryThatCannotBeReadIsReportedAndSkipped()
		{
			Directory.CreateDirectory(Path.Combine(Root, "Links"));
			Assert.Equal(0, symlink("../Device/Busy", Path.Combine(Root, "Links/a")));
			// A target longer than the 1024-byte buffer fails its query.
			Assert.Equal(0, symlink(@"\" + new string('x', 600), Path.Combine(Root, "Links/b")));
			Assert.Equal(0, symlink("../Device/Busy", Path.Combine(Root, "Links/c")));
			int errors = 0;
			// The error callback sees the failed entry, and enumeration goes on to c.
			using (var directory = new WinNtObjectDirectory(@"\Links", (d, status, message) => errors++))
				Assert.Equal(new[] { "a", "c" }, directory.Select(o => o.Name).ToArray());
			Assert.Equal(1, errors);
		}

		[Fact]
		public void DirectoryThatDoesNotOpenIsReported()
		{
			// With no callback, the failure to open surfaces as NtStatusException when enumeration
			// starts, not when the object is constructed.
			Assert.Throws<NtStatusException>(() => new WinNtObjectDirectory(@"\Missing").ToList());
			int errors = 0;
			using (var directory = new WinNtObjectDirectory(@"\Missing", (d, status, message) => errors++))
				Assert.Empty(directory.Take(5).ToList());
			Assert.InRange(errors, 1, 2);
		}

		// ---------------------------------------------------------------- memory mapped files

		[Fact]
		public void NamedMappingIsSharedBetweenOpeners()
		{
			var name = "evvevex-test-" + Guid.NewGuid().ToString("N");
			using (var created = new MemoryMappedFile(name, 4096))
			using (var opened = new MemoryMappedFile(name, Win32.FileMapAccess.FileMapAllAccess))
			using (var writer = created.MapViewOfFile())
			using (var reader = opened.MapViewOfFile(Win32.FileMapAccess.FileMapRead))
			{
				// Three bytes are written at offset 100, and the read below takes them back from
				// the same place.
				writer.Write(new byte[] { 1, 2, 3 }, 3, 100);
				writer.WriteInt64(8, 0x1122334455667788);
				var bytes = new byte[3];
				reader.Read(bytes, 3, 100);
				Assert.Equal(new byte[] { 1, 2, 3 }, bytes);
				Assert.Equal(0x1122334455667788, reader.ReadInt64(8));
			}
			// Once every handle is disposed, the name no longer exists and opening it fails.
			Assert.Throws<InvalidOperationException>(() => new MemoryMappedFile(name, Win32.FileMapAccess.FileMapRead));
		}

		[Fact]
		public void FileMappingViewAtAnOffsetWritesTheFile()
		{
			var file = Path.Combine(Root, "mapped.bin");
			var info = new Win32.SystemInfo();
			Win32.GetNativeSystemInfo(ref info);
			// Granularity plus 4 is not on an allocation boundary, so the view has to map from an
			// unaligned file offset.
			long offset = info.dwAllocationGranularity + 4;
			using (var mapping = new MemoryMappedFile(null, 2 * offset, Win32.FileMapProtection.PageReadWrite, file, FileMode.Create))
			using (var view = mapping.MapViewOfFile(Win32.FileMapAccess.FileMapWrite | Win32.FileMapAccess.FileMapRead, offset, 16))
			{
				view.WriteInt32(0, 0x01020304);
				view.Flush();
				// The view is 16 bytes long, so an Int32 at offset 16 lies past its end.
				Assert.Throws<ArgumentException>(() => view.ReadInt32(16));
			}
			var bytes = File.ReadAllBytes(file);
			Assert.Equal(2 * offset, bytes.Length);
			// The value written at the view's offset 0 is found at file offset "offset", in native
			// little-endian order.
			Assert.Equal(0x01020304, BitConverter.ToInt32(bytes, (int)offset));
		}

		[Fact]
		public void TypedAccessChecksAlignment()
		{
			using (var mapping = new MemoryMappedFile("evvevex-test-" + Guid.NewGuid().ToString("N"), 64))
			using (var view = mapping.MapViewOfFile())
			{
				// Offset 2 is not a multiple of 4, so the default checked write throws; passing
				// false skips the alignment check.
				Assert.Throws<ArgumentException>(() => view.WriteInt32(2, 5));
				view.WriteInt32(2, 5, false);
				Assert.Equal(5, view.ReadInt32(2, false));
				// The same check applies to Int16, which needs an even offset.
				Assert.Throws<ArgumentException>(() => view.ReadInt16(1));
			}
		}

		// ---------------------------------------------------------------- local time

		[Fact]
		public void NonCachingNowIsTheSystemClocksLocalTime()
		{
			// One millisecond of margin on each side allows for clock resolution between the three
			// reads.
			var before = DateTime.Now.AddMilliseconds(-1);
			var now = NonCachingDateTime.Now;
			Assert.InRange(now, before, DateTime.Now.AddMilliseconds(1));
		}
	}
}
