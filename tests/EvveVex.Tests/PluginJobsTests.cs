/*
 * Runs the storage plugin's jobs end to end against a storage service hosted in this process on a
 * free loopback port, loaded from an edited copy of seed.json. StorageFixture starts the service,
 * hands out clients made by the plugin's activator, and reads nine lists straight from the
 * service's REST interface as one string. Tests take that string before a flow, run create,
 * export, unexport and delete calls through the client, and compare it afterwards, so any leftover
 * object fails the test. Refusals surface as the plugin's internal exception type and are matched
 * by its name and message.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using Veeam.Backup.PublicStoragePlugin.Interaction;
using Xunit;

namespace EvveVex.Tests
{
	/// <summary>
	/// The storage stand-in, hosted in this process on a free loopback port, fresh from its seed.
	/// </summary>
	public sealed class StorageFixture : IDisposable
	{
		/// <summary>
		/// Chosen by the OS when the fixture starts, and used both by the plugin's connection and
		/// by State.
		/// </summary>
		public readonly int Port;
		/// <summary>
		/// The in-process storage service; it runs until Dispose.
		/// </summary>
		private readonly StorageServer.StorageService mService;

		/// <summary>
		/// The default fixture leaves the seed unchanged; xUnit builds this one for the test class.
		/// </summary>
		public StorageFixture() : this(seed => { })
		{
		}

		/// <summary>
		/// A stand-in of its own, from the seed as edited.
		/// </summary>
		internal StorageFixture(Action<JObject> edit)
		{
			// Binding to port 0 lets the OS choose a free loopback port; the listener is stopped
			// at once so the service can bind that port.
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			Port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			// seed.json is read from the test output folder and edited as JSON before the service
			// sees it.
			var seed = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "seed.json")));
			edit(seed);
			// The edited seed goes through a temp file, which is deleted once the service is
			// constructed and before Start.
			var file = Path.GetTempFileName();
			File.WriteAllText(file, seed.ToString());
			mService = new StorageServer.StorageService(file);
			File.Delete(file);
			mService.Start(Port);
		}

		/// <summary>
		/// Connects as the backup server does: through the activator's plugin.
		/// </summary>
		public IStorageClient Connect(string password = "secret")
		{
			// A fresh activator per call, so each client comes through the same path the host
			// uses.
			var plugin = new EvveVex.VeeamPlugin.CActivator().CreateInstance();
			// Username backup with the default password matches the Basic credentials State sends;
			// any other password lets a test check the refusal.
			return plugin.Connect("http://127.0.0.1", Port, new Login { Username = "backup", Password = password }, new Log());
		}

		/// <summary>
		/// The lists a job may change, read from the stand-in.
		/// </summary>
		public string State()
		{
			using (var web = new WebClient())
			{
				// Basic authentication is the Base64 of user:password in ASCII.
				web.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes("backup:secret"));
				// Nine lists are fetched in a fixed order and joined by newlines, so two results
				// compare equal only if every list's JSON text matches.
				return string.Join("\n", new[] { "virtualdisks", "logicaldisks", "snapshots", "virtuallogicalunits", "targetdevices", "physicaldisks", "hosts", "ports", "ownerships" }
					.Select(list => web.DownloadString(string.Format("http://127.0.0.1:{0}/RestService/rest.svc/1.0/{1}", Port, list))));
			}
		}

		public void Dispose()
		{
			// Stops the service; a test that builds its own fixture disposes it with using.
			mService.Dispose();
		}

		private sealed class Login : IStorageCredentials
		{
			public string Username { get; set; }
			public string Password { get; set; }
		}

		/// <summary>
		/// Discards every log call, so the plugin can log without output.
		/// </summary>
		private sealed class Log : IStoragePluginLogger
		{
			public void Message(string format, params object[] args) { }
			public void Message(EStoragePluginLogLevels level, string format, params object[] args) { }
			public void Warning(string format, params object[] args) { }
			public void Error(string format, params object[] args) { }
			public void Exception(Exception exception, string format, params object[] args) { }
		}
	}

	/// <summary>
	/// xUnit creates one StorageFixture for all tests in this class, so state left by one test is
	/// seen by the next; most tests compare State before and after to show that their flow undoes
	/// itself.
	/// </summary>
	public class PluginJobsTests : IClassFixture<StorageFixture>
	{
		/// <summary>
		/// An IQN the seeded storage already knows, so asking about it leaves State unchanged.
		/// </summary>
		private const string Iqn = "iqn.1991-05.com.microsoft:proxy1";
		private readonly StorageFixture mStorage;

		public PluginJobsTests(StorageFixture storage)
		{
			mStorage = storage;
		}

		private sealed class IScsiHost : IISCSIHost
		{
			public string Name { get; set; }
			public string IQN { get; set; }
			public string[] IpAddresses { get; set; }
		}

		private sealed class FcAdapter : IFibreChannelAdapter
		{
			public string NodeWWN { get; set; }
			public string PortWWN { get; set; }
		}

		private sealed class FcHost : IFibreChannelHost
		{
			public string Name { get; set; }
			public IFibreChannelAdapter[] Adapters { get; set; }
		}

		/// <summary>
		/// The host name is the IQN's text after the last colon in upper case, e.g. PROXY1 for the
		/// default; no IP addresses are given.
		/// </summary>
		private static IISCSIHost Proxy(string iqn = Iqn)
		{
			return new IScsiHost { Name = iqn.Split(':').Last().ToUpper(), IQN = iqn, IpAddresses = new string[0] };
		}

		/// <summary>
		/// By default ESX1 with both its adapters; only the first is cabled to the storage.
		/// </summary>
		private static IFibreChannelHost Esx(params string[] wwns)
		{
			// The default WWNs come in two spellings, colon-separated and plain hex, so both forms
			// must match the storage's ports.
			wwns = wwns.Length > 0 ? wwns : new[] { "21:00:00:24:ff:4b:1c:2d", "21000024ff4b1c2e" };
			// Node WWN is left empty; only port WWNs are given.
			return new FcHost { Name = "esx1", Adapters = wwns.Select(w => (IFibreChannelAdapter)new FcAdapter { NodeWWN = "", PortWWN = w }).ToArray() };
		}

		/// <summary>
		/// The plugin's own refusal, CStorageException, is internal to it.
		/// </summary>
		private static void Refused(Action call, string text)
		{
			// ThrowsAny with a check on the type name, since the exception type can't be named
			// here; the message must contain the given text.
			var error = Assert.ThrowsAny<Exception>(call);
			Assert.Equal("CStorageException", error.GetType().Name);
			Assert.Contains(text, error.Message);
		}

		[Fact]
		public void InfoNamesOurGroupItsNewestBuildAndBothProtocols()
		{
			using (var client = mStorage.Connect())
			{
				Assert.Equal("EvveVex Group", client.GetStorageName());
				Assert.Equal("15.0.1400.11", client.GetStorageOsVersion());
				Assert.Equal(EStorageProtocols.iSCSI | EStorageProtocols.FC, client.GetSupportedProtocols());
			}
		}

		[Fact]
		public void VolumesLunsAndTargetsComeFromTheServedDisks()
		{
			using (var client = mStorage.Connect())
			{
				// Ids are sorted before comparing, so the listing order doesn't matter.
				Assert.Equal(new[] { "vd-1", "vd-2" }, client.GetVolumes().Select(v => v.Id).OrderBy(i => i));
				Assert.Equal("vd-1", client.GetLUNs("vd-1").Single().Id);
				// An unknown volume gives an empty list rather than an error.
				Assert.Empty(client.GetLUNs("vd-9"));
				// One iSCSI target carries both LUNs.
				var target = client.GetiSCSILUNsTargetInfo().Single();
				Assert.Equal(new[] { "127.0.0.1" }, target.ISCSITargetIPs);
				Assert.Equal(new[] { "vd-1", "vd-2" }, target.LunIds.OrderBy(i => i));
			}
		}

		[Fact]
		public void KnownHostsMayAccessEveryLunAndAnUnknownFcHostNone()
		{
			var before = mStorage.State();
			using (var client = mStorage.Connect())
			{
				Assert.Equal(2, client.GetLUNsThatMayBeAccessedByIScsiHost(Proxy()).Length);
				Assert.Equal(2, client.GetLUNsThatMayBeAccessedByFcHost(Esx()).Length);
				// A WWN that matches no port gets no LUNs.
				Assert.Empty(client.GetLUNsThatMayBeAccessedByFcHost(Esx("21:00:00:24:ff:00:00:00")));
			}
			// Access queries for known hosts leave every list unchanged.
			Assert.Equal(before, mStorage.State());
		}

		[Fact]
		public void BackupFlowOverIScsiLeavesTheStorageAsFound()
		{
			var before = mStorage.State();
			using (var client = mStorage.Connect())
			{
				var snapshot = client.CreateBackupLUNSnapshot(client.GetLUN("vd-1"), "Nightly Exchange");
				// The space in the job name becomes an underscore after the fixed prefix.
				Assert.StartsWith("VeeamBackup-Nightly_Exchange-", snapshot.Name);
				// Backup snapshots are not among the volume's listed snapshots.
				Assert.Empty(client.GetSnapshots("vd-1"));
				// LUN 0 on this path holds the volume itself; the port without portals is served but not listed.
				var export = client.ExportBackupLUNSnapshot(snapshot.Id, Proxy()).Single();
				Assert.Equal(new object[] { "127.0.0.1", "iqn.2000-08.com.evvevex:sds1-fe1", 1 }, new object[] { export.IPAddress, export.IQN, export.LUNNumber });
				// While exported, the storage holds a logical unit with read-only access, found by
				// its numeric enum value in the JSON.
				Assert.Contains("\"Access\":" + (int)EvveVex.Executive.Scsi.LogicalUnitAccess.ReadOnly, mStorage.State());
				// Unexport comes before delete, and together they return every list to its
				// starting text.
				client.UnexportBackupLUNSnapshot(snapshot.Id, Proxy());
				client.DeleteBackupLUNSnapshot(snapshot.Id);
			}
			Assert.Equal(before, mStorage.State());
		}

		[Fact]
		public void BackupFlowOverFcTakesAFreeLunAndGivesColonWwns()
		{
			var before = mStorage.State();
			using (var client = mStorage.Connect())
			{
				var snapshot = client.CreateBackupLUNSnapshot(client.GetLUN("vd-2"), "SQL");
				// Given LUN numbers 1 and 2, the export comes back on 3.
				var export = client.ExportBackupLUNSnapshot(snapshot.Id, Esx(), new[] { 1, 2 }).Single();
				// WWNs are returned in colon-separated form.
				Assert.Equal(new object[] { "50:00:00:00:00:00:00:00", "50:00:00:00:00:00:00:01", 3 }, new object[] { export.NodeWWN, export.PortWWN, export.LUNNumber });
				client.UnexportBackupLUNSnapshot(snapshot.Id, Esx());
				client.DeleteBackupLUNSnapshot(snapshot.Id);
			}
			Assert.Equal(before, mStorage.State());
		}

		[Fact]
		public void RestoreFlowClonesThroughALoopbackAndLeavesTheStorageAsFound()
		{
			var before = mStorage.State();
			using (var client = mStorage.Connect())
			{
				var snapshot = client.CreateBackupLUNSnapshot(client.GetLUN("vd-1"), "Restore");
				// The clone records both the source LUN and the snapshot it was made from.
				var clone = client.CreateRestoreLUNSnapshotClone(snapshot.Id, "vd-1");
				Assert.Equal(new[] { "vd-1", snapshot.Id }, new[] { clone.LunId, clone.SnapshotId });
				Assert.StartsWith("VeeamClone-Exchange-", clone.Name);
				// Looking the clone up by id returns the same name.
				Assert.Equal(clone.Name, client.GetLunClone(clone.Id).Name);
				// The clone isn't listed among the volumes.
				Assert.DoesNotContain(client.GetVolumes(), v => v.Name.StartsWith("VeeamClone"));
				Assert.Equal(1, client.ExportRestoreLUNSnapshotClone(clone.Id, Proxy()).Single().LUNNumber);
				// Teardown runs in reverse order: unexport, delete the clone, then delete the
				// snapshot it came from.
				client.UnexportRestoreLUNSnapshotClone(clone.Id, Proxy());
				client.DeleteRestoreLUNSnapshotClone(clone.Id);
				client.DeleteBackupLUNSnapshot(snapshot.Id);
			}
			Assert.Equal(before, mStorage.State());
		}

		[Fact]
		public void ProductionSnapshotsAreListedUntilDeleted()
		{
			using (var client = mStorage.Connect())
			{
				// No before/after comparison here; the delete is what cleans up for the shared
				// fixture.
				var snapshot = client.CreateProductionSnapshot("vd-2", "Job");
				Assert.Equal(snapshot.Id, client.GetProductionSnapshots("vd-2").Single().Id);
				client.DeleteProductionSnapshot("vd-2", snapshot.Id);
				Assert.Empty(client.GetProductionSnapshots("vd-2"));
			}
		}

		[Fact]
		public void VolumeSnapshotIsListedExportedReadOnlyAndDeleted()
		{
			var before = mStorage.State();
			using (var client = mStorage.Connect())
			{
				// A free name passes validation before the snapshot exists.
				client.ValidateSnapshotName("vd-1", "Before upgrade");
				var snapshot = client.CreateVolumeSnapshot("vd-1", "Before upgrade", "manual");
				Assert.Equal("Before upgrade", client.GetSnapshots("vd-1").Single().Name);
				// Once the snapshot is created, the same name in another case is refused, so names
				// compare case-insensitively.
				Refused(() => client.ValidateSnapshotName("vd-1", "BEFORE UPGRADE"), "existing snapshot or virtual disk name");
				// The snapshot is exported on LUN 1.
				Assert.Equal(1, client.ExportLUNSnapshot(snapshot.Id, "vd-1", Proxy()).Exports.Single().LUNNumber);
				client.UnexportLUNSnapshot(snapshot.Id, "vd-1", Proxy());
				client.DeleteVolumeSnapshot("vd-1", snapshot.Id);
			}
			Assert.Equal(before, mStorage.State());
		}

		[Fact]
		public void CleanupRemovesTheRegisteredProxyAndItsExportedBackup()
		{
			var before = mStorage.State();
			using (var client = mStorage.Connect())
			{
				// An IQN the seed doesn't know: asking for its LUNs registers it as a new host,
				// visible in State by its description.
				var proxy = Proxy("iqn.1991-05.com.microsoft:proxy2");
				Assert.Equal(2, client.GetLUNsThatMayBeAccessedByIScsiHost(proxy).Length);
				Assert.Contains("\"Veeam proxy server\"", mStorage.State());
				var snapshot = client.CreateBackupLUNSnapshot(client.GetLUN("vd-1"), "Left over");
				// The client is closed with the export still in place.
				client.ExportBackupLUNSnapshot(snapshot.Id, proxy);
			}
			// A new session's cleanup removes the registered host and the exported backup,
			// returning every list to the start.
			using (var client = mStorage.Connect())
				client.DeleteTempStorageInfrastructure();
			Assert.Equal(before, mStorage.State());
		}

		[Fact]
		public void BadLoginIsRefusedAndAnOpenClientKeepsWorking()
		{
			using (var client = mStorage.Connect())
			{
				// A second connection with the wrong password is refused, while the open client
				// still lists both volumes.
				Refused(() => mStorage.Connect("wrong"), "Authorization failed");
				Assert.Equal(2, client.GetVolumes().Count());
			}
		}

		[Fact]
		public void BackupSnapshotGoesToAPoolThatReportsItsSpace()
		{
			// Its own fixture, whose first pool lacks MaxPoolBytes, so the shared one stays
			// unchanged; create and delete must still succeed.
			using (var storage = new StorageFixture(seed => ((JObject)seed["pools"][0]).Remove("MaxPoolBytes")))
			using (var client = storage.Connect())
				client.DeleteBackupLUNSnapshot(client.CreateBackupLUNSnapshot(client.GetLUN("vd-1"), "Nightly").Id);
		}

		[Fact]
		public void SnapshotOfAnUnknownVolumeIsRefused()
		{
			using (var client = mStorage.Connect())
			{
				// An unknown volume id is refused with the id quoted.
				Refused(() => client.CreateVolumeSnapshot("vd-9", "x", "x"), "'vd-9' doesn't exist");
			}
		}

		[Fact]
		public void SnapshotNamesMustBeGivenShortAndUnused()
		{
			using (var client = mStorage.Connect())
			{
				// Whitespace counts as blank.
				Refused(() => client.ValidateSnapshotName("vd-1", " \t"), "cannot be blank");
				// 63 characters is the longest accepted name; 64 is refused.
				Refused(() => client.ValidateSnapshotName("vd-1", new string('n', 64)), "exceeds limit of 63");
				client.ValidateSnapshotName("vd-1", new string('n', 63));
			}
		}

		[Fact]
		public void NfsIsNotSupported()
		{
			using (var client = mStorage.Connect())
			{
				// NFS shares list empty, and NFS export throws NotSupportedException.
				Assert.Empty(client.GetNFSShares("vd-1"));
				Assert.Throws<NotSupportedException>(() => client.ExportBackupNFSShareSnapshot("x", null));
			}
		}
	}
}
