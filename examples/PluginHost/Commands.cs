/*
 * Turns a command line into storage client calls. TryGet gives Program a delegate that captures
 * the command name. Run connects once, splits the words into commands at " + ", replaces "-" with
 * the last Id seen, runs each command's Table entry and prints the result through Print and
 * Describe. IScsi and Fc build host objects from the words, and Either and IsIqn choose between
 * them by the form of the first address. Only the first command name is checked before connecting;
 * later names are looked up only when they are reached.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Veeam.Backup.PublicStoragePlugin.Interaction;

/// <summary>
/// The host's part of each plugin job: connect to the storage on this machine, call the client,
/// print the result, dispose. Commands joined by "+" run on one connection, as the backup server
/// runs the calls of one job; an argument "-" stands for the id the previous command returned. A
/// host is given as its name and then its IQN, or its port WWNs.
/// </summary>
static class Commands
{
	/// <summary>
	/// Each entry gets the client and the words after its name, and returns something Print can
	/// show; void calls go through Done. Too few words make a[n] throw IndexOutOfRangeException,
	/// which Program's Main reports. Lookups here are case-sensitive, unlike Program's own table,
	/// so "Volumes" is an unknown command. The NFS entries pass null for the host argument.
	/// </summary>
	private static readonly Dictionary<string, Func<IStorageClient, string[], object>> Table = new Dictionary<string, Func<IStorageClient, string[], object>>
	{
		["info"] = (c, a) => new { Name = c.GetStorageName(), OsVersion = c.GetStorageOsVersion(), Protocols = c.GetSupportedProtocols() },
		["volumes"] = (c, a) => c.GetVolumes(),
		["luns"] = (c, a) => c.GetLUNs(a[0]),
		["snapshots"] = (c, a) => c.GetSnapshots(a[0]),
		["targets"] = (c, a) => c.GetiSCSILUNsTargetInfo(),
		["accessible-iscsi"] = (c, a) => c.GetLUNsThatMayBeAccessedByIScsiHost(IScsi(a, 0)),
		["accessible-fc"] = (c, a) => c.GetLUNsThatMayBeAccessedByFcHost(Fc(a, 0)),
		["backup"] = (c, a) => c.CreateBackupLUNSnapshot(c.GetLUN(a[0]), a[1]),
		["export-iscsi"] = (c, a) => c.ExportBackupLUNSnapshot(a[0], IScsi(a, 1)),
		["export-fc"] = (c, a) => c.ExportBackupLUNSnapshot(a[0], Fc(a, 1), new int[0]),
		["unexport"] = (c, a) => Either(a, 1, h => c.UnexportBackupLUNSnapshot(a[0], h), h => c.UnexportBackupLUNSnapshot(a[0], h)),
		["delete-backup"] = (c, a) => Done(() => c.DeleteBackupLUNSnapshot(a[0])),
		["snapshot-export-iscsi"] = (c, a) => c.ExportLUNSnapshot(a[0], a[1], IScsi(a, 2)),
		["snapshot-export-fc"] = (c, a) => c.ExportLUNSnapshot(a[0], a[1], Fc(a, 2), new int[0]),
		["snapshot-unexport"] = (c, a) => Either(a, 2, h => c.UnexportLUNSnapshot(a[0], a[1], h), h => c.UnexportLUNSnapshot(a[0], a[1], h)),
		["clone-create"] = (c, a) => c.CreateRestoreLUNSnapshotClone(a[0], a[1]),
		["clone-get"] = (c, a) => c.GetLunClone(a[0]),
		["clone-export"] = (c, a) => IsIqn(a[2]) ? (object)c.ExportRestoreLUNSnapshotClone(a[0], IScsi(a, 1)) : c.ExportRestoreLUNSnapshotClone(a[0], Fc(a, 1)),
		["clone-unexport"] = (c, a) => Either(a, 1, h => c.UnexportRestoreLUNSnapshotClone(a[0], h), h => c.UnexportRestoreLUNSnapshotClone(a[0], h)),
		["clone-delete"] = (c, a) => Done(() => c.DeleteRestoreLUNSnapshotClone(a[0])),
		["production-create"] = (c, a) => c.CreateProductionSnapshot(a[0], a[1]),
		["production-list"] = (c, a) => c.GetProductionSnapshots(a[0]),
		["production-delete"] = (c, a) => Done(() => c.DeleteProductionSnapshot(a[0], a[1])),
		["volume-snapshot-validate"] = (c, a) => Done(() => c.ValidateSnapshotName(a[0], a[1])),
		["volume-snapshot-create"] = (c, a) => c.CreateVolumeSnapshot(a[0], a[1], a[2]),
		["volume-snapshot-delete"] = (c, a) => Done(() => c.DeleteVolumeSnapshot(a[0], a[1])),
		["cleanup"] = (c, a) => Done(c.DeleteTempStorageInfrastructure),
		["nfs-shares"] = (c, a) => c.GetNFSShares(a[0]),
		["nfs-share"] = (c, a) => c.GetNFSShare(a[0]),
		["nfs-targets"] = (c, a) => c.GetNFSSharesTargetInfo(),
		["nfs-snapshot-export"] = (c, a) => c.ExportNFSShareSnapshot(a[0], a[1], null),
		["nfs-snapshot-unexport"] = (c, a) => Done(() => c.UnexportNFSShareSnapshot(a[0], a[1], null)),
		["nfs-backup"] = (c, a) => c.CreateBackupNFSShareSnapshot(null, a[0]),
		["nfs-delete-backup"] = (c, a) => Done(() => c.DeleteBackupNFSShareSnapshot(a[0])),
		["nfs-export"] = (c, a) => c.ExportBackupNFSShareSnapshot(a[0], null),
		["nfs-unexport"] = (c, a) => Done(() => c.UnexportBackupNFSShareSnapshot(a[0], null)),
		["nfs-clone-create"] = (c, a) => c.CreateRestoreNFSShareClone(a[0], a[1]),
		["nfs-clone-get"] = (c, a) => c.GetNfsShareClone(a[0]),
		["nfs-clone-export"] = (c, a) => c.ExportRestoreNFSShareClone(a[0], null),
		["nfs-clone-unexport"] = (c, a) => Done(() => c.UnexportRestoreNFSShareClone(a[0], null)),
		["nfs-clone-delete"] = (c, a) => Done(() => c.DeleteRestoreNFSShareClone(a[0])),
	};

	/// <summary>
	/// Listed after Program's own commands in the unknown-command message.
	/// </summary>
	public static IEnumerable<string> Names
	{
		get { return Table.Keys; }
	}

	/// <summary>
	/// The storage commands take the connection first: &lt;port&gt; &lt;user&gt; &lt;password&gt;.
	/// </summary>
	public static bool TryGet(string command, out Action<IStoragePlugin, string[]> run)
	{
		// The lambda captures the command name because the delegate Program calls receives only
		// the words after it.
		run = Table.ContainsKey(command) ? (plugin, args) => Run(plugin, command, args) : (Action<IStoragePlugin, string[]>)null;
		return run != null;
	}

	private static void Run(IStoragePlugin plugin, string first, string[] args)
	{
		// The three connection words must be present before anything connects; the
		// ArgumentException reaches Main's catch and gives exit code 1.
		if (args.Length < 3)
			throw new ArgumentException("usage: PluginHost.exe <command> <port> <user> <password> [arguments] [+ <command> [arguments]]...");
		string lastId = null;
		// A port that is not a number makes int.Parse throw before any connection is made. The one
		// client serves every command in the chain and is disposed after the last one.
		using (var client = plugin.Connect("http://127.0.0.1", int.Parse(args[0]), new Credentials(args[1], args[2]), new ConsoleLogger()))
		{
			// For "luns 8080 u p vd-1 + snapshots -", first is "luns" and the rest after the
			// credentials is "vd-1 + snapshots -". Joined, this is "luns vd-1 + snapshots -", and
			// splitting it gives "luns vd-1" and "snapshots -". A "+" only separates commands when
			// it stands alone as a word.
			var commands = string.Join(" ", new[] { first }.Concat(args.Skip(3))).Split(new[] { " + " }, StringSplitOptions.None);
			// Words are split on single spaces, so no argument can itself contain a space. A "-"
			// before any command has returned an Id becomes null.
			foreach (var command in commands.Select(c => c.Split(' ').Select(a => a == "-" ? lastId : a).ToArray()))
			{
				Console.WriteLine("> " + string.Join(" ", command));
				// A later command whose name is not in Table throws KeyNotFoundException here,
				// after the earlier commands have already run against the storage.
				var result = Table[command[0]](client, command.Skip(1).ToArray());
				Print(result);
				// Only a result with a public Id property whose value is not null changes lastId.
				// Lists, "done" and null results keep the previous id, so "-" can refer back past
				// them.
				lastId = (string)result?.GetType().GetProperty("Id")?.GetValue(result) ?? lastId;
			}
		}
	}

	private static void Print(object result)
	{
		// A string is itself IEnumerable of char, so it is tested first to print it whole rather
		// than one character per line.
		var list = result as IEnumerable;
		if (list == null || result is string)
			Console.WriteLine(Describe(result));
		else if (!list.Cast<object>().Any())
			Console.WriteLine("(none)");
		else
			foreach (var item in list)
				Console.WriteLine(Describe(item));
	}

	private static string Describe(object value)
	{
		// Null gives "(null)"; strings and value types print through ToString.
		if (value == null || value is string || value is ValueType)
			return value?.ToString() ?? "(null)";
		if (value is IEnumerable)
			return "[" + string.Join("; ", ((IEnumerable)value).Cast<object>().Select(Describe)) + "]";
		// Any other object prints as its public properties, for example "Name=x, OsVersion=y,
		// Protocols=[...]" for the info command's anonymous object.
		return string.Join(", ", value.GetType().GetProperties().Select(p => p.Name + "=" + Describe(p.GetValue(value))));
	}

	/// <summary>
	/// Any exception from the call propagates to Main; "done" is printed only after the call
	/// returns.
	/// </summary>
	private static object Done(Action call)
	{
		call();
		return "done";
	}

	private static bool IsIqn(string address)
	{
		// The test ignores case. Any other address is taken as a Fibre Channel port WWN.
		return address.StartsWith("iqn.", StringComparison.OrdinalIgnoreCase) || address.StartsWith("eui.", StringComparison.OrdinalIgnoreCase);
	}

	private static object Either(string[] a, int at, Action<IISCSIHost> iscsi, Action<IFibreChannelHost> fc)
	{
		// The word after the host name decides the host type. For "unexport id h1 iqn.x", at is 1
		// and a[2] is "iqn.x", so the iSCSI action runs with host h1.
		if (IsIqn(a[at + 1]))
			return Done(() => iscsi(IScsi(a, at)));
		return Done(() => fc(Fc(a, at)));
	}

	private static IISCSIHost IScsi(string[] a, int at)
	{
		// Only the one IQN right after the name is used; any further words are ignored, and no IP
		// addresses are given.
		return new IScsiHost { Name = a[at], IQN = a[at + 1], IpAddresses = new string[0] };
	}

	/// <summary>
	/// The plugin matches adapters by port WWN only.
	/// </summary>
	private static IFibreChannelHost Fc(string[] a, int at)
	{
		// Every word after the host name becomes one adapter, so "h1 w1 w2" gives two adapters.
		return new FcHost { Name = a[at], Adapters = a.Skip(at + 1).Select(w => (IFibreChannelAdapter)new FcAdapter { NodeWWN = "", PortWWN = w }).ToArray() };
	}

	private sealed class Credentials : IStorageCredentials
	{
		public Credentials(string username, string password)
		{
			Username = username;
			Password = password;
		}

		public string Username { get; }
		public string Password { get; }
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
	/// The host's log, on standard error; server text comes as a format with no arguments.
	/// </summary>
	private sealed class ConsoleLogger : IStoragePluginLogger
	{
		public void Message(string format, params object[] args)
		{
			Write("info", format, args);
		}

		public void Message(EStoragePluginLogLevels level, string format, params object[] args)
		{
			// The level is not used; every Message call is written as "info".
			Write("info", format, args);
		}

		public void Warning(string format, params object[] args)
		{
			Write("warning", format, args);
		}

		public void Error(string format, params object[] args)
		{
			Write("error", format, args);
		}

		public void Exception(Exception exception, string format, params object[] args)
		{
			// The message is formatted here and an empty argument array is passed on, so Write
			// does not format it again after the exception text has been appended.
			Write("error", (args.Length == 0 ? format : string.Format(format, args)) + " " + exception.Message, new object[0]);
		}

		private static void Write(string level, string format, object[] args)
		{
			// Formatting only when arguments are present lets text containing braces print as it
			// is, instead of making string.Format throw FormatException.
			Console.Error.WriteLine("{0}: {1}", level, args.Length == 0 ? format : string.Format(format, args));
		}
	}
}
