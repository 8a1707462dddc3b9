using System;
using System.IO;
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
}
