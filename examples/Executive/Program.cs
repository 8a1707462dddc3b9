using System;
using EvveVex.Executive;

static class Program
{
	static int Main(string[] args)
	{
		PerformanceExample();
		return 0;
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
}
