using System;
using System.IO;
using EvveVex.Executive.Base;

static class Program
{
	static int Main(string[] args)
	{
		ShowWin32StandIn();
		return 0;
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
