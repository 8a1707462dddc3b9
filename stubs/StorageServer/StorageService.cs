// Stand-in for the storage array's REST service: the state and the requests of the service that
// Program.cs starts. Its paths, keys and enum numbers are those the plugin's CRESTClient and
// InfrastructureModel send and read; it shares no code with them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StorageServer
{
	/// <summary>
	/// The array's state: one JSON list per REST collection, named as its path in lower case.
	/// Requests are served one at a time on one thread. Mappings run from a virtual logical unit
	/// (a LUN number) to a target device (a target and initiator port pair) to the initiator
	/// port's host.
	/// </summary>
	public sealed class StorageService : IDisposable
	{
		private const string Root = "/restservice/rest.svc/1.0/";
		// Wire numbers of the enums this service sets or tests itself.
		private const int PortTypeFibreChannel = 0;
		private const int PortTypeIScsi = 1;
		private const int RoleFrontend = 1;
		private const int SubTypeStandard = 0;

		private readonly JObject mState;
		private readonly HttpListener mListener = new HttpListener();
		private int mNextId = 1000;

		public StorageService(string seedFile)
		{
			mState = JObject.Parse(File.ReadAllText(seedFile));
		}

		public void Start(int port)
		{
			mListener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
			mListener.Start();
			new Thread(Serve) { IsBackground = true }.Start();
		}

		public void Dispose()
		{
			mListener.Close();
		}

		private sealed class Refusal : Exception
		{
			public readonly HttpStatusCode Status;

			public Refusal(HttpStatusCode status, string format, params object[] args) : base(string.Format(format, args))
			{
				Status = status;
			}

			public Refusal(string format, params object[] args) : this(HttpStatusCode.BadRequest, format, args)
			{
			}
		}

		/// <summary>
		/// An error goes out as {"Message": ...}, never as status 500: the client retries a 500.
		/// </summary>
		private void Serve()
		{
			while (true)
			{
				HttpListenerContext context;
				try
				{
					context = mListener.GetContext();
				}
				catch (Exception)
				{
					return; // closed
				}
				string reply;
				var status = HttpStatusCode.OK;
				try
				{
					using (var reader = new StreamReader(context.Request.InputStream))
						reply = Handle(context.Request, reader.ReadToEnd());
				}
				catch (Exception e)
				{
					status = e is Refusal ? ((Refusal)e).Status : HttpStatusCode.BadRequest;
					reply = Json(new JObject { ["Message"] = e.Message });
				}
				try
				{
					var bytes = Encoding.UTF8.GetBytes(reply);
					context.Response.StatusCode = (int)status;
					context.Response.ContentType = "application/json";
					context.Response.ContentLength64 = bytes.Length;
					context.Response.OutputStream.Write(bytes, 0, bytes.Length);
					context.Response.Close();
				}
				catch (Exception)
				{
					// the client went away
				}
			}
		}

		private string Handle(HttpListenerRequest request, string body)
		{
			var user = Login(request.Headers["Authorization"]);
			var path = request.Url.AbsolutePath;
			if (!path.StartsWith(Root, StringComparison.OrdinalIgnoreCase))
				throw new Refusal(HttpStatusCode.NotFound, "No resource at {0}", path);
			var parts = path.Substring(Root.Length).Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
			var name = parts[0].ToLowerInvariant();
			var id = parts.Length > 1 ? parts[1] : null;
			var input = body.Trim().Length > 0 ? JObject.Parse(body) : new JObject();
			switch (request.HttpMethod + " " + name + (id == null ? "" : "/id"))
			{
				case "GET performance/id":
					var pool = Find("pools", id);
					// A pool without counters in the seed reports none, as a pool may that has no performance data yet.
					return Json(pool["MaxPoolBytes"] == null ? new JArray() : new JArray(new JObject { ["BytesAvailable"] = pool["BytesAvailable"], ["MaxPoolBytes"] = pool["MaxPoolBytes"] }));
				case "GET users":
					return Json(new JArray(List("users").Select(u => { var copy = (JObject)u.DeepClone(); copy.Remove("Password"); return copy; })));
				case "POST snapshots":
					return Json(CreateSnapshot(input, user));
				case "POST virtualdisks":
					return Json(new JArray(CreatePassThrough(input)));
				case "POST virtualdisks/id":
					var disk = Find("virtualdisks", id);
					if ((string)input["Operation"] == "UnServe")
					{
						Unserve(disk, FindHost((string)input["Host"]));
						return "";
					}
					if ((string)input["Operation"] == "Serve")
						return Json(Serve(disk, input));
					break;
				case "POST hosts":
					return Json(RegisterHost((string)input["Name"], input));
				case "POST hosts/id":
					return Json(HostPort(Find("hosts", id), input));
				case "POST servers/id":
					if ((string)input["Operation"] == "SetMapStore")
						return Json(SetMapStore(Find("servers", id), Find("pools", (string)input["Pool"])));
					break;
				case "PUT virtuallogicalunits/id":
					var unit = Find("virtuallogicalunits", id);
					unit["Access"] = input["Access"];
					unit["Preferred"] = input["PreferredPath"];
					return Json(unit);
				case "DELETE virtuallogicalunits/id":
					RemoveUnit(Find("virtuallogicalunits", id));
					return "";
				case "DELETE virtualdisks/id":
					DeleteVirtualDisk(Find("virtualdisks", id));
					return "";
				case "DELETE hosts/id":
					DeleteHost(Find("hosts", id));
					return "";
				default:
					if (request.HttpMethod == "GET" && id == null && mState[name] is JArray)
						return Json(List(name));
					break;
			}
			throw new Refusal(HttpStatusCode.NotFound, "{0} {1} with operation '{2}' is not served", request.HttpMethod, path, input["Operation"]);
		}

		/// <summary>
		/// Basic authentication against the seed's users; the user found is the one a new object
		/// is assigned to.
		/// </summary>
		private JObject Login(string header)
		{
			var pair = "";
			try
			{
				pair = Encoding.GetEncoding("ISO-8859-1").GetString(Convert.FromBase64String(header.Substring("Basic ".Length)));
			}
			catch (Exception)
			{
			}
			var colon = pair.IndexOf(':');
			var user = colon < 0 ? null : Where("users", u => string.Equals((string)u["Name"], pair.Substring(0, colon), StringComparison.OrdinalIgnoreCase) && (string)u["Password"] == pair.Substring(colon + 1)).FirstOrDefault();
			if (user == null)
				throw new Refusal(HttpStatusCode.Unauthorized, "The user is not authenticated by the service.");
			return user;
		}

		private JObject CreateSnapshot(JObject input, JObject user)
		{
			var source = Find("virtualdisks", (string)input["VirtualDisk"]);
			var name = CheckName((string)input["Name"]);
			// Without a destination pool the array picks the roomiest pool of the disk's first server.
			var pool = !string.IsNullOrEmpty((string)input["DestinationPool"]) ? Find("pools", (string)input["DestinationPool"])
				: Where("pools", p => (string)p["ServerId"] == (string)source["FirstHostId"]).OrderByDescending(p => (ulong)p["BytesAvailable"]).FirstOrDefault();
			if (pool == null)
				throw new Refusal("No pool on the server of virtual disk '{0}'", source["Alias"]);
			var server = Find("servers", (string)pool["ServerId"]);
			if (string.IsNullOrEmpty((string)server["SnapshotMapStorePoolId"]))
				throw new Refusal("No snapshot map store is set on server '{0}'", server["HostName"]);
			var sourceDisk = Where("logicaldisks", l => (string)l["VirtualDiskId"] == (string)source["Id"]).OrderBy(l => (string)l["ServerHostId"] == (string)source["FirstHostId"] ? 0 : 1).FirstOrDefault();
			if (sourceDisk == null)
				throw new Refusal("Virtual disk '{0}' has no logical disk", source["Alias"]);
			var disk = AddDisk(name, input["Description"], source["Type"], server["Id"], source);
			var destination = Add("logicaldisks", new JObject { ["Id"] = NewId("ld"), ["Caption"] = name, ["VirtualDiskId"] = disk["Id"], ["ServerHostId"] = server["Id"], ["Internal"] = false, ["PoolId"] = pool["Id"] });
			if ((bool?)input["AssignToCurrentUser"] == true)
				Add("ownerships", new JObject { ["Id"] = NewId("own"), ["IdentifiableId"] = disk["Id"], ["UserId"] = user["Id"] });
			return Add("snapshots", new JObject
			{
				["Id"] = NewId("snap"), ["Caption"] = name, ["ExtendedCaption"] = name + " of " + source["Alias"], ["Type"] = input["Type"],
				["SourceLogicalDiskId"] = sourceDisk["Id"], ["DestinationLogicalDiskId"] = destination["Id"],
				["TimeStamp"] = DateTime.UtcNow, ["SequenceNumber"] = mNextId, ["Internal"] = false,
			});
		}

		/// <summary>
		/// A pass-through virtual disk takes the whole physical disk, on the physical disk's server.
		/// </summary>
		private JObject CreatePassThrough(JObject input)
		{
			var physical = Find("physicaldisks", (string)input["PhysicalDisk"]);
			if (Where("logicaldisks", l => (string)l["PhysicalDiskId"] == (string)physical["Id"]).Any())
				throw new Refusal("Physical disk '{0}' is already in use", physical["Alias"]);
			var disk = AddDisk(CheckName((string)input["Name"]), input["Description"], input["Type"], physical["HostId"], physical);
			Add("logicaldisks", new JObject { ["Id"] = NewId("ld"), ["Caption"] = disk["Alias"], ["VirtualDiskId"] = disk["Id"], ["ServerHostId"] = physical["HostId"], ["Internal"] = false, ["PhysicalDiskId"] = physical["Id"] });
			return disk;
		}

		private JObject AddDisk(string name, JToken description, JToken type, JToken serverId, JObject sizeFrom)
		{
			return Add("virtualdisks", new JObject
			{
				["Id"] = NewId("vd"), ["Alias"] = name, ["Caption"] = name, ["Description"] = description, ["Type"] = type, ["SubType"] = SubTypeStandard,
				["FirstHostId"] = serverId, ["Size"] = sizeFrom["Size"], ["SectorSize"] = sizeFrom["SectorSize"], ["ScsiDeviceId"] = Convert.ToBase64String(Guid.NewGuid().ToByteArray()),
			});
		}

		private string CheckName(string name)
		{
			if (string.IsNullOrWhiteSpace(name))
				throw new Refusal("A name is required");
			if (Where("virtualdisks", d => string.Equals((string)d["Alias"], name, StringComparison.OrdinalIgnoreCase)).Any())
				throw new Refusal("The name '{0}' is already in use", name);
			return name;
		}

		/// <summary>
		/// To a host: every port of the host, to each front-end port of the same type on a server
		/// holding the disk; a server's own non-front-end ports are a loopback, target and initiator
		/// at once, and the disk then shows there as a physical disk naming it. To a port pair:
		/// that pair, at the LUN asked for or the lowest free one.
		/// </summary>
		private JArray Serve(JObject disk, JObject input)
		{
			var units = new JArray();
			if (input["Host"] == null)
			{
				var target = Find("ports", (string)input["TargetPort"]);
				if (!IsFrontEnd(target))
					throw new Refusal("Port '{0}' is not a front-end port", target["Alias"]);
				units.Add(Map(disk, target, Find("ports", (string)input["InitiatorPort"]), (int?)input["LUN"]));
				return units;
			}
			var host = FindHost((string)input["Host"]);
			var isServer = List("servers").Contains(host);
			foreach (var initiator in Where("ports", p => (string)p["HostId"] == (string)host["Id"] && !IsFrontEnd(p)))
			{
				var targets = isServer ? new List<JObject> { initiator } : Where("ports", p => IsFrontEnd(p) && (int)p["PortType"] == (int)initiator["PortType"] && LogicalDisk(disk, (string)p["HostId"]) != null);
				foreach (var target in targets)
					units.Add(Map(disk, target, initiator, (int?)input["LUN"]));
			}
			if (units.Count == 0)
				throw new Refusal("No path serves virtual disk '{0}' to host '{1}'", disk["Alias"], host["HostName"]);
			if (isServer)
			{
				var index = Where("physicaldisks", p => (string)p["HostId"] == (string)host["Id"]).Select(p => (int)p["DiskIndex"]).DefaultIfEmpty(-1).Max() + 1;
				Add("physicaldisks", new JObject
				{
					["Id"] = NewId("pd"), ["Alias"] = disk["Alias"], ["Caption"] = disk["Alias"] + " on " + host["HostName"], ["HostId"] = host["Id"],
					["DiskIndex"] = index, ["Size"] = disk["Size"], ["SectorSize"] = disk["SectorSize"], ["VirtualDiskId"] = disk["Id"],
				});
			}
			return units;
		}

		private JObject Map(JObject disk, JObject target, JObject initiator, int? lun)
		{
			var logical = LogicalDisk(disk, (string)target["HostId"]);
			if (logical == null)
				throw new Refusal("Virtual disk '{0}' has no logical disk on the server of port '{1}'", disk["Alias"], target["Alias"]);
			var device = Where("targetdevices", d => (string)d["TargetPortId"] == (string)target["Id"] && (string)d["InitiatorPortId"] == (string)initiator["Id"]).FirstOrDefault();
			var units = device == null ? new List<JObject>() : Where("virtuallogicalunits", u => (string)u["VirtualTargetDeviceId"] == (string)device["Id"]);
			if (units.Any(u => (string)u["LogicalDiskId"] == (string)logical["Id"]))
				throw new Refusal("Virtual disk '{0}' is already served on this path", disk["Alias"]);
			var used = units.Select(u => (int)u["Lun"]["Quad"]).ToList();
			var number = lun ?? Enumerable.Range(0, 256).FirstOrDefault(n => !used.Contains(n));
			if (used.Contains(number))
				throw new Refusal("LUN {0} is in use on this path", number);
			if (device == null)
				device = Add("targetdevices", new JObject { ["Id"] = NewId("vtd"), ["Caption"] = initiator["Alias"] + " to " + target["Alias"], ["TargetPortId"] = target["Id"], ["InitiatorPortId"] = initiator["Id"] });
			return Add("virtuallogicalunits", new JObject
			{
				["Id"] = NewId("vlun"), ["Caption"] = disk["Alias"] + " LUN " + number, ["LogicalDiskId"] = logical["Id"], ["VirtualTargetDeviceId"] = device["Id"],
				["Lun"] = new JObject { ["Quad"] = number },
			});
		}

		private void Unserve(JObject disk, JObject host)
		{
			var units = Units((string)disk["Id"], (string)host["Id"]);
			if (units.Count == 0)
				throw new Refusal("Virtual disk '{0}' is not served to host '{1}'", disk["Alias"], host["HostName"]);
			foreach (var unit in units)
				RemoveUnit(unit);
		}

		/// <summary>
		/// An emptied target device goes too, and so does a loopback physical disk once its disk
		/// has no mapping left to that server.
		/// </summary>
		private void RemoveUnit(JObject unit)
		{
			var device = Find("targetdevices", (string)unit["VirtualTargetDeviceId"]);
			var diskId = (string)Find("logicaldisks", (string)unit["LogicalDiskId"])["VirtualDiskId"];
			var hostId = (string)Find("ports", (string)device["InitiatorPortId"])["HostId"];
			unit.Remove();
			if (!Where("virtuallogicalunits", u => (string)u["VirtualTargetDeviceId"] == (string)device["Id"]).Any())
				device.Remove();
			if (Units(diskId, hostId).Count == 0)
				Remove("physicaldisks", p => (string)p["VirtualDiskId"] == diskId && (string)p["HostId"] == hostId);
		}

		/// <summary>
		/// Refused while the disk is served or has snapshots; its logical disks, ownerships and the
		/// snapshot records it is the destination of go with it.
		/// </summary>
		private void DeleteVirtualDisk(JObject disk)
		{
			var id = (string)disk["Id"];
			if (Units(id, null).Count > 0)
				throw new Refusal("Virtual disk '{0}' is served", disk["Alias"]);
			var logical = Where("logicaldisks", l => (string)l["VirtualDiskId"] == id).Select(l => (string)l["Id"]).ToList();
			if (Where("snapshots", s => logical.Contains((string)s["SourceLogicalDiskId"])).Any())
				throw new Refusal("Virtual disk '{0}' has snapshots", disk["Alias"]);
			Remove("snapshots", s => logical.Contains((string)s["DestinationLogicalDiskId"]));
			Remove("logicaldisks", l => logical.Contains((string)l["Id"]));
			Remove("ownerships", o => (string)o["IdentifiableId"] == id);
			disk.Remove();
		}

		private JObject RegisterHost(string name, JObject input)
		{
			if (Where("hosts", h => string.Equals((string)h["HostName"], name, StringComparison.OrdinalIgnoreCase)).Any())
				throw new Refusal("Host '{0}' already exists", name);
			return Add("hosts", new JObject
			{
				["Id"] = NewId("host"), ["HostName"] = name, ["Caption"] = name, ["Alias"] = name, ["Description"] = input["Description"],
				["OperatingSystem"] = input["OperatingSystem"], ["MPIO"] = input["MPIO"], ["Alua"] = input["Alua"],
			});
		}

		/// <summary>
		/// A registered port is named and identified by its IQN or WWN.
		/// </summary>
		private JObject HostPort(JObject host, JObject input)
		{
			var name = (string)input["Port"];
			switch ((string)input["Operation"])
			{
				case "RegisterPort":
					if (Where("ports", p => string.Equals((string)p["PortName"], name, StringComparison.OrdinalIgnoreCase)).Any())
						throw new Refusal("Port '{0}' already exists", name);
					return Add("ports", new JObject
					{
						["Id"] = name, ["PortName"] = name, ["Alias"] = name, ["Caption"] = name, ["HostId"] = host["Id"],
						["PortType"] = (string)input["PortType"] == "FibreChannel" ? PortTypeFibreChannel : PortTypeIScsi,
					});
				case "AssignPort":
					var port = Find("ports", name);
					if (!string.IsNullOrEmpty((string)port["HostId"]) && (string)port["HostId"] != (string)host["Id"])
						throw new Refusal("Port '{0}' belongs to another host", name);
					port["HostId"] = host["Id"];
					return port;
			}
			throw new Refusal("Operation '{0}' is not known", input["Operation"]);
		}

		/// <summary>
		/// Refused while the host has mappings; its ports go with it.
		/// </summary>
		private void DeleteHost(JObject host)
		{
			if (Units(null, (string)host["Id"]).Count > 0)
				throw new Refusal("Host '{0}' has mappings", host["HostName"]);
			Remove("ports", p => (string)p["HostId"] == (string)host["Id"]);
			host.Remove();
		}

		private JObject SetMapStore(JObject server, JObject pool)
		{
			if ((string)pool["ServerId"] != (string)server["Id"])
				throw new Refusal("Pool '{0}' is not on server '{1}'", pool["Alias"], server["HostName"]);
			server["SnapshotMapStorePoolId"] = pool["Id"];
			return server;
		}

		/// <summary>
		/// The mappings of a disk (any when null) to a host (any when null).
		/// </summary>
		private List<JObject> Units(string diskId, string hostId)
		{
			return Where("virtuallogicalunits", u =>
				(diskId == null || (string)Find("logicaldisks", (string)u["LogicalDiskId"])["VirtualDiskId"] == diskId) &&
				(hostId == null || (string)Find("ports", (string)Find("targetdevices", (string)u["VirtualTargetDeviceId"])["InitiatorPortId"])["HostId"] == hostId));
		}

		private JObject LogicalDisk(JObject disk, string serverId)
		{
			return Where("logicaldisks", l => (string)l["VirtualDiskId"] == (string)disk["Id"] && (string)l["ServerHostId"] == serverId).FirstOrDefault();
		}

		private static bool IsFrontEnd(JObject port)
		{
			return (((int?)port["ServerPortProperties"]?["Role"] ?? 0) & RoleFrontend) != 0;
		}

		private JObject FindHost(string id)
		{
			var host = Where("hosts", h => (string)h["Id"] == id).Concat(Where("servers", s => (string)s["Id"] == id)).FirstOrDefault();
			if (host == null)
				throw new Refusal(HttpStatusCode.NotFound, "Host '{0}' not found", id);
			return host;
		}

		private JObject Find(string list, string id)
		{
			var item = Where(list, o => (string)o["Id"] == id).FirstOrDefault();
			if (item == null)
				throw new Refusal(HttpStatusCode.NotFound, "{0} '{1}' not found", list, id);
			return item;
		}

		private JArray List(string name)
		{
			return (JArray)mState[name];
		}

		private List<JObject> Where(string list, Func<JObject, bool> test)
		{
			return List(list).Cast<JObject>().Where(test).ToList();
		}

		private JObject Add(string list, JObject item)
		{
			List(list).Add(item);
			return item;
		}

		private void Remove(string list, Func<JObject, bool> test)
		{
			foreach (var item in Where(list, test))
				item.Remove();
		}

		private string NewId(string kind)
		{
			return kind + "-" + (++mNextId);
		}

		private static string Json(JToken token)
		{
			return token.ToString(Formatting.None);
		}
	}
}
