// Stand-in for the storage array's REST service (<root>/RestService/rest.svc/1.0/<command>), which
// the plugin's CRESTClient talks to; no array is on this machine. Start: StorageServer.exe <port>
// [seed.json]. It listens on 127.0.0.1 only, keeps its state in memory, seeded from seed.json
// beside it, and computes every reply from that state.
using System;
using System.IO;
using System.Threading;

static class Program
{
	static int Main(string[] args)
	{
		if (args.Length < 1)
		{
			Console.Error.WriteLine("usage: StorageServer.exe <port> [seed.json]");
			return 2;
		}
		var seed = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "seed.json");
		using (var service = new StorageServer.StorageService(seed))
		{
			service.Start(int.Parse(args[0]));
			Console.WriteLine("Storage stand-in listening on http://127.0.0.1:{0}/RestService/rest.svc/1.0/", args[0]);
			Thread.Sleep(Timeout.Infinite);
		}
		return 0;
	}
}
