using System;
using EvveVex.Executive;
using EvveVex.Executive.Base;
using EvveVex.Executive.RuntimeSupport;

static class Program
{
	static int Main(string[] args)
	{
		// Logging: a LoggingWrapper logs under its own source; the console listener prints each line.
		var log = new LoggingWrapper();
		log.InitLogging("Example", LogSourceType.Generic, "Executive example");
		log.LogInfo("Logging through {0} to the console listener.", "LoggingWrapper");
		var smartLock = new SmartLock();
		using (smartLock.Lock)
			log.LogWarning("Holding {0}.", smartLock);
		log.LogError("Caught", new InvalidOperationException("An example exception."));

		// The logger's pump thread keeps the process alive until the logger is closed.
		Logger.Close();
		return 0;
	}
}
