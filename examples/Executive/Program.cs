using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Xml;
using EvveVex.Executive;
using EvveVex.Executive.Base;
using EvveVex.Executive.RuntimeSupport;

static class Program
{
	static int Main(string[] args)
	{
		LoggingExample();
		LicensingExample();
		PerformanceExample();
		ShowWin32StandIn();
		StoreExample();
		EventsAndServices.Run();

		// The logger's pump thread keeps the process alive until the logger is closed.
		Logger.Close();
		return 0;
	}

	/// <summary>
	/// Logs through a LoggingWrapper to the console listener and takes a SmartLock.
	/// </summary>
	static void LoggingExample()
	{
		// A LoggingWrapper logs under its own source; the console listener prints each line.
		var log = new LoggingWrapper();
		log.InitLogging("Example", LogSourceType.Generic, "Executive example");
		log.LogInfo("Logging through {0} to the console listener.", "LoggingWrapper");
		var smartLock = new SmartLock();
		using (smartLock.Lock)
			log.LogWarning("Holding {0}.", smartLock);
		log.LogError("Caught", new InvalidOperationException("An example exception."));
	}

	/// <summary>
	/// Validates a licence file (the built-in key refuses it) and parses a PowerShell argument string.
	/// </summary>
	static void LicensingExample()
	{
		string path = Path.GetTempFileName();
		try
		{
			File.WriteAllText(path, "<License><Features MaxServers=\"2\" />"
				+ "<Signature xmlns=\"http://www.w3.org/2000/09/xmldsig#\"><SignedInfo>"
				+ "<CanonicalizationMethod Algorithm=\"http://www.w3.org/TR/2001/REC-xml-c14n-20010315\" />"
				+ "<SignatureMethod Algorithm=\"http://www.w3.org/2000/09/xmldsig#rsa-sha1\" />"
				+ "<Reference URI=\"\"><Transforms><Transform Algorithm=\"http://www.w3.org/2000/09/xmldsig#enveloped-signature\" /></Transforms>"
				+ "<DigestMethod Algorithm=\"http://www.w3.org/2000/09/xmldsig#sha1\" /><DigestValue>AAAAAAAAAAAAAAAAAAAAAAAAAAA=</DigestValue></Reference>"
				+ "</SignedInfo><SignatureValue>AAAA</SignatureValue></Signature></License>");
			var license = new XmlDocument();
			license.Load(path);
			string reason;
			bool valid = Licensing.ValidateLicense(license, out reason);
			Console.WriteLine($"License {Path.GetFileName(path)}: valid={valid}, reason: {reason}");
		}
		finally
		{
			File.Delete(path);
		}

		string arguments = "-Name \"Pool 1\" -Servers a, b,c -Force";
		Console.WriteLine($"Parameters of: {arguments}");
		foreach (var parameter in PowershellUtilities.GetParameterArrayFromString(arguments))
		{
			var value = parameter.Value as string[];
			Console.WriteLine($"  {parameter.Name} = {(value != null ? string.Join(" | ", value) : parameter.Value)}");
		}
	}

	// Two disk pool samples through the processor, and the brand's company name.
	static void PerformanceExample()
	{
		var xProcessor = new PerformanceProcessor(typeof(DiskPoolPerformance), "BytesAvailable");
		var xStart = DateTime.UtcNow;
		xProcessor.SetSample(new DiskPoolPerformance { CollectionTime = xStart, BytesAvailable = 4000, MaxPoolBytes = 10000 });
		xProcessor.SetSample(new DiskPoolPerformance { CollectionTime = xStart.AddSeconds(5), BytesAvailable = 3000, MaxPoolBytes = 10000 });
		Console.WriteLine("DiskPool BytesAvailable: last {0}, min {1}, max {2}, avg {3}",
			xProcessor.GetLast("BytesAvailable"), xProcessor.GetMin("BytesAvailable"),
			xProcessor.GetMax("BytesAvailable"), xProcessor.GetAvg("BytesAvailable"));
		Console.WriteLine("Company: {0}", Branding.CompanyName);
	}

	/// <summary>
	/// The Win32 layer on the stand-in namespace: stubs/win32/standin unless EVVEVEX_WIN32_ROOT
	/// names another folder.
	/// </summary>
	static void ShowWin32StandIn()
	{
		if (Environment.GetEnvironmentVariable("EVVEVEX_WIN32_ROOT") == null)
			Environment.SetEnvironmentVariable("EVVEVEX_WIN32_ROOT", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/win32/standin"));
		Console.WriteLine(@"\\.\PhysicalDrive0 serial number: " + new SCSiInquiry(0).GetSerialNumber());
		foreach (var link in WinNtObjectManager.GetGlobalSymbolLinks())
			Console.WriteLine("{0} -> {1}", WinNtObjectManager.CombinePaths(link.DirectoryName, link.Name), link.TargetLink);
	}

	/// <summary>
	/// Links an agent with the default store (EvveVexLog.sdf in the user's local application
	/// data), logs two lines and reads back how many of them the store holds.
	/// </summary>
	static void StoreExample()
	{
		var start = DateTime.UtcNow.AddTicks(-1);
		Logger.LinkLogAgent(new ExampleAgent());
		var source = new LogSource("Example", LogSourceType.Generic, "Executive example");
		Logger.LogInfo(source, "Stored line {0}.", 1);
		Logger.LogWarning(source, "Stored line {0}.", 2);
		var lines = new[]
		{
			new LogFilterExpression(LogMessageField.MessageText, LogFilterOperator.Equal, "Stored line {0}."),
			new LogFilterExpression(LogMessageField.TimeStamp, LogFilterOperator.Greater, start),
		};
		ILogDataStore store = Logger.DataStore;
		// The logger's pump stores the lines in the background.
		var watch = Stopwatch.StartNew();
		while (store.GetMessageCount(lines, false) < 2 && watch.ElapsedMilliseconds < 10000)
			Thread.Sleep(50);
		Console.WriteLine("Store {0}: {1} lines of this run read back, {2} messages in all",
			store.GetFullName(), store.GetMessageCount(lines, false), store.GetMessageCount(null, false));
	}

	/// <summary>The example's side of the logger: one machine and the default store.</summary>
	sealed class ExampleAgent : ILogAgent
	{
		public string MachineId => "0e8a1c52-7f39-4d5b-9a61-3c2f4b8d7e10";
		public LogDataStoreConfiguration DataStoreConfiguration => new LogDataStoreConfiguration(null, LogDataStoreType.Default);
		public ILogDataStore DataStore => null;
		public Microsoft.Win32.RegistryKey GetRegistryKey() => null;
		public bool SendLogMessages(LogMessage[] messages) => true;
		public void SendLogStatus(LogStatus[] statusHistory) { }
	}
}
