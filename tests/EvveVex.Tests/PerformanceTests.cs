/*
 * Exercises the performance metadata reader, the sample processor and the brand selection through
 * their public members. Samples are built from one fixed UTC instant plus whole seconds, so every
 * rate and average can be traced by hand. A processor is given a record type and counter names,
 * fed samples in time order with SetSample, and then read per counter. The branding tests switch a
 * process-wide static brand through a private initializer reached by reflection, and put the
 * default back afterwards.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using EvveVex.Executive;
using Xunit;

namespace EvveVex.Tests
{
	/// <summary>
	/// A record with the counter kinds DiskPoolPerformance lacks; the processor takes any
	/// PerformanceData type.
	/// </summary>
	public class TestDiskRecord : PerformanceData
	{
		/// <summary>
		/// Cumulative: the processor reports the change per second between paired samples, not the
		/// raw total.
		/// </summary>
		[PerfMemberDescription(PerfCounterType.Cumulative, PerfValueType.Count)]
		public UInt64 Operations { get; set; }

		/// <summary>
		/// Time counter with a dependency: its change is divided by the change in Operations over
		/// the same interval, giving milliseconds per operation.
		/// </summary>
		[PerfMemberDescription(PerfCounterType.Time, PerfValueType.Milliseconds, Dependency = "Operations")]
		public UInt64 OperationTime { get; set; }

		/// <summary>
		/// Time percentage: its change in milliseconds is set against the elapsed wall time, as the
		/// busy-time test traces.
		/// </summary>
		[PerfMemberDescription(PerfCounterType.TimePercentage, PerfValueType.Percentage)]
		public UInt64 BusyTime { get; set; }

		/// <summary>
		/// The metadata reader returns this MaxValue as the counter's constraint; a sample of
		/// UInt64.MaxValue is kept out of the average and the maximum.
		/// </summary>
		[PerfMemberDescription(PerfCounterType.ConstrainedInstantaneous, PerfValueType.Bytes, MaxValue = 100)]
		public UInt64 Quota { get; set; }

		/// <summary>
		/// Names a property the type lacks, so building a processor for this counter throws, as the
		/// dependency test shows.
		/// </summary>
		[PerfMemberDescription(PerfCounterType.Time, PerfValueType.Milliseconds, Dependency = "Missing")]
		public UInt64 BrokenTime { get; set; }
	}

	public class PerformanceTests
	{
		/// <summary>
		/// Fixed UTC base for every sample; the helpers add whole seconds so elapsed times are
		/// exact.
		/// </summary>
		static readonly DateTime T0 = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);

		/// <summary>
		/// MaxPoolBytes is fixed because only BytesAvailable varies in these tests.
		/// </summary>
		static DiskPoolPerformance Pool(int seconds, UInt64 available)
		{
			return new DiskPoolPerformance { CollectionTime = T0.AddSeconds(seconds), BytesAvailable = available, MaxPoolBytes = 1000 };
		}

		/// <summary>
		/// Counters not under test default to zero, so they don't affect the one being read.
		/// </summary>
		static TestDiskRecord Disk(int seconds, UInt64 operations, UInt64 operationTime = 0, UInt64 busy = 0, UInt64 quota = 0)
		{
			return new TestDiskRecord { CollectionTime = T0.AddSeconds(seconds), Operations = operations, OperationTime = operationTime, BusyTime = busy, Quota = quota };
		}

		[Fact]
		public void MetadataReaderDescribesDiskPoolPerformance()
		{
			// Kind to runtime type and back must round-trip.
			var xType = PerformanceMetadataReader.GetPerformanceDataType(PerformanceType.DiskPool);
			Assert.Equal(typeof(DiskPoolPerformance), xType);
			Assert.Equal(PerformanceType.DiskPool, PerformanceMetadataReader.GetPerformanceKind(xType));
			Assert.Equal(1, PerformanceMetadataReader.GetPerformanceDataVersion(xType));
			Assert.Contains(xType, PerformanceMetadataReader.GetSystemHealthPerformanceDataTypes());
			// Only BytesAvailable is flagged for system health; no charge-back or max counters are
			// declared.
			Assert.Equal(new[] { "BytesAvailable" }, PerformanceMetadataReader.GetSystemHealthCounters(xType));
			Assert.Empty(PerformanceMetadataReader.GetChargeBackCounters(xType));
			Assert.Empty(PerformanceMetadataReader.GetMaxCounters(xType));
			Assert.Equal(PerfValueType.Bytes, PerformanceMetadataReader.GetCounterValueType(xType, "MaxPoolBytes"));
			Assert.Equal(PerfCounterType.Instantaneous, PerformanceMetadataReader.GetCounterCounterType(xType, "MaxPoolBytes"));
			// MaxPoolBytes declares no MaxValue, so the reader reports UInt64.MaxValue as its
			// constraint.
			Assert.Equal(UInt64.MaxValue, PerformanceMetadataReader.GetCounterMaxValueConstraint(xType, "MaxPoolBytes"));
			// The inherited CollectionTime is described too.
			var xTime = xType.GetProperty("CollectionTime");
			Assert.True(PerformanceMetadataReader.IsAbsoluteCounter(xTime));
			Assert.False(PerformanceMetadataReader.IsDeltaCounter(xTime));
			Assert.Equal(PerfValueType.Date, PerformanceMetadataReader.GetPropertyValueType(xTime));
		}

		[Fact]
		public void ProcessorReportsDiskPoolValues()
		{
			// NoSuchCounter isn't a property of the type, so it is dropped from the registration
			// without an error.
			var xProcessor = new PerformanceProcessor(typeof(DiskPoolPerformance), "BytesAvailable", "CollectionTime", "NoSuchCounter");
			Assert.Equal(new[] { "BytesAvailable", "CollectionTime" }, xProcessor.GetRegisteredCounters());
			// With no sample yet, the last update time is DateTime.MinValue.
			Assert.Equal(DateTime.MinValue, xProcessor.GetLastUpdateTime());

			var xFirst = Pool(0, 300);
			xProcessor.SetSample(xFirst);
			xProcessor.SetSample(Pool(5, 100));
			xProcessor.SetSample(Pool(10, 200));

			Assert.True(xProcessor.IsReady("BytesAvailable"));
			Assert.Equal(200UL, xProcessor.GetLast("BytesAvailable"));
			Assert.Equal(100UL, xProcessor.GetMin("BytesAvailable"));
			Assert.Equal(300UL, xProcessor.GetMax("BytesAvailable"));
			// All three samples count: (300 + 100 + 200) / 3 = 200.
			Assert.Equal(200UL, xProcessor.GetAvg("BytesAvailable"));
			// Dates are read as ticks.
			Assert.Equal((UInt64)T0.AddSeconds(10).Ticks, xProcessor.GetLast("CollectionTime"));
			// The last update time follows the newest sample's CollectionTime.
			Assert.Equal(T0.AddSeconds(10), xProcessor.GetLastUpdateTime());

			// Resetting clears the collected values, so the counter reads zero until fresh samples
			// arrive.
			xProcessor.ResetCounter("BytesAvailable");
			Assert.False(xProcessor.IsReady("BytesAvailable"));
			Assert.Equal(0UL, xProcessor.GetMin("BytesAvailable"));
		}

		[Fact]
		public void CumulativeCountersGiveRatesOncePaired()
		{
			var xProcessor = new PerformanceProcessor(typeof(TestDiskRecord), "Operations");
			// One sample of a cumulative counter has nothing to pair with, so there is no rate
			// yet.
			xProcessor.SetSample(Disk(0, 1000));
			Assert.False(xProcessor.IsReady("Operations"));

			// The first pair gives a rate, and fixes the baseline of the average, which needs
			// one more sample before the counter is ready.
			xProcessor.SetSample(Disk(2, 1600));
			// (1600 - 1000) / 2 s = 300 per second.
			Assert.Equal(300UL, xProcessor.GetLast("Operations"));
			Assert.False(xProcessor.IsReady("Operations"));

			xProcessor.SetSample(Disk(4, 2600));
			Assert.True(xProcessor.IsReady("Operations"));
			// (2600 - 1600) / 2 s = 500; min and max span the two rates seen.
			Assert.Equal(500UL, xProcessor.GetLast("Operations"));
			Assert.Equal(300UL, xProcessor.GetMin("Operations"));
			Assert.Equal(500UL, xProcessor.GetMax("Operations"));
			// The average is the rate since that baseline: 1000 over 2 s.
			Assert.Equal(500UL, xProcessor.GetAvg("Operations"));

			// A counter that went backwards skips the interval.
			xProcessor.SetSample(Disk(6, 10));
			// 2600 to 10 is a drop, so that interval gives no rate and the last value stays 500.
			Assert.Equal(500UL, xProcessor.GetLast("Operations"));
		}

		[Fact]
		public void CachedSamplesArePairedWithTheLastNewOne()
		{
			var xProcessor = new PerformanceProcessor(typeof(TestDiskRecord), "Operations");
			var xSecond = Disk(2, 1600);
			xProcessor.SetSample(Disk(0, 1000));
			xProcessor.SetSample(xSecond);
			// Passing true marks the repeat as cached: the sample's own CollectionTime is
			// untouched, but the processor's last update time no longer reports it.
			xProcessor.SetSample(xSecond, true);
			Assert.Equal(T0.AddSeconds(2), xSecond.CollectionTime);
			Assert.NotEqual(T0.AddSeconds(2), xProcessor.GetLastUpdateTime());

			xProcessor.SetSample(Disk(4, 2000));
			// Paired with the last new sample (1600 at 2 s), not the cached repeat: (2000 - 1600)
			// / 2 s = 200.
			Assert.Equal(200UL, xProcessor.GetLast("Operations"));
		}

		[Fact]
		public void TimeCountersDivideByTheirDependencyOrByElapsedTime()
		{
			var xProcessor = new PerformanceProcessor(typeof(TestDiskRecord), "OperationTime", "BusyTime");
			xProcessor.SetSample(Disk(0, 100, 1000, 0));
			xProcessor.SetSample(Disk(1, 500, 3000, 450));
			// (3000 - 1000) ms / (500 - 100) operations = 5 ms per operation.
			Assert.Equal(5UL, xProcessor.GetLast("OperationTime"));
			// 450 ms busy in 1000 ms elapsed = 45 percent.
			Assert.Equal(45UL, xProcessor.GetLast("BusyTime"));

			xProcessor.SetSample(Disk(2, 600, 4000, 2450));
			// Rolling: 3000 ms over 500 operations; lifetime from the first paired sample: 1000 over 100.
			Assert.Equal(6UL, xProcessor.GetLast("OperationTime"));
			Assert.Equal(10UL, xProcessor.GetAvg("OperationTime"));
			// The minimum keeps the first value, 5; busy time then rose 2000 ms in 1000 ms, which
			// is 200 percent before the cap.
			Assert.Equal(5UL, xProcessor.GetMin("OperationTime"));
			// Busy time is capped at 100 percent.
			Assert.Equal(100UL, xProcessor.GetLast("BusyTime"));
		}

		[Fact]
		public void ConstrainedValuesKeepTheNoLimitMarkOutOfTheAverage()
		{
			var xProcessor = new PerformanceProcessor(typeof(TestDiskRecord), "Quota");
			// UInt64.MaxValue is the no-limit mark; an instantaneous value is ready from its first
			// sample, and while it is the only one the average is the mark itself.
			xProcessor.SetSample(Disk(0, 0, quota: UInt64.MaxValue));
			Assert.True(xProcessor.IsReady("Quota"));
			Assert.Equal(UInt64.MaxValue, xProcessor.GetAvg("Quota"));

			xProcessor.SetSample(Disk(1, 0, quota: 40));
			xProcessor.SetSample(Disk(2, 0, quota: 60));
			// Once real values arrive the mark drops out: (40 + 60) / 2 = 50, and 60 rather than
			// the mark is the maximum.
			Assert.Equal(50UL, xProcessor.GetAvg("Quota"));
			Assert.Equal(60UL, xProcessor.GetMax("Quota"));
			Assert.Equal(40UL, xProcessor.GetMin("Quota"));
			// The reader returns the MaxValue declared on the Quota attribute.
			Assert.Equal(100UL, PerformanceMetadataReader.GetCounterMaxValueConstraint(typeof(TestDiskRecord), "Quota"));
		}

		[Fact]
		public void DependenciesAreLookedUpByTypeAndKind()
		{
			// Both argument orders resolve the Dependency named on the attribute.
			Assert.Equal("Operations", PerformanceMetadataReader.GetCounterDependency("OperationTime", typeof(TestDiskRecord)));
			Assert.Equal("Operations", PerformanceMetadataReader.GetCounterDependency(typeof(TestDiskRecord), "OperationTime"));
			Assert.Null(PerformanceMetadataReader.GetCounterDependency("BytesAvailable", PerformanceType.DiskPool));
			// Unknown names split the overloads: name first gives null, type first throws
			// ArgumentException naming the property.
			Assert.Null(PerformanceMetadataReader.GetCounterDependency("NoSuchCounter", typeof(TestDiskRecord)));
			var xError = Assert.Throws<ArgumentException>(() => PerformanceMetadataReader.GetCounterDependency(typeof(TestDiskRecord), "NoSuchCounter"));
			Assert.Contains("does not contain the property NoSuchCounter", xError.Message);

			// The dependency is checked when the processor is built, and Missing names no
			// property, so construction throws.
			var xMissing = Assert.Throws<Exception>(() => new PerformanceProcessor(typeof(TestDiskRecord), "BrokenTime"));
			Assert.Equal("Invalid dependency: Missing", xMissing.Message);
		}

		[Fact]
		public void UnknownTypesAndCountersAreRejected()
		{
			// Host has no runtime type; the ArgumentException names the kind and the
			// performanceKind parameter.
			var xKind = Assert.Throws<ArgumentException>(() => PerformanceMetadataReader.GetPerformanceDataType(PerformanceType.Host));
			Assert.Contains("Unable to find runtime type for: Host", xKind.Message);
			Assert.Equal("performanceKind", xKind.ParamName);
			// TestDiskRecord isn't mapped to any kind, so asking for its version fails even though
			// it derives from PerformanceData.
			var xType = Assert.Throws<ArgumentException>(() => PerformanceMetadataReader.GetPerformanceDataVersion(typeof(TestDiskRecord)));
			Assert.Contains("Unable to find runtime type for: EvveVex.Tests.TestDiskRecord", xType.Message);
			// A type outside PerformanceData is rejected by the constructor.
			Assert.Throws<ArgumentException>(() => new PerformanceProcessor(typeof(string)));

			var xProcessor = new PerformanceProcessor(typeof(DiskPoolPerformance), "BytesAvailable");
			// Reading a counter the processor wasn't built with throws a plain Exception naming
			// it.
			Assert.Equal("Counter MaxPoolBytes is not registered.", Assert.Throws<Exception>(() => xProcessor.GetLast("MaxPoolBytes")).Message);
			// A sample of another type is ignored.
			xProcessor.SetSample(Disk(0, 1));
			Assert.False(xProcessor.IsReady("BytesAvailable"));
		}

		[Fact]
		public void DescriptionResourcesHoldEveryString()
		{
			// Every public static property of the four resource classes must give a value; Culture
			// is skipped because in generated resource classes it is null until set.
			foreach (var xClass in new[] { typeof(EnumDescriptions), typeof(PerformanceCounterDescriptions), typeof(PerformanceCounters), typeof(EvvevexBranding) })
			{
				foreach (var xProperty in xClass.GetProperties(BindingFlags.Public | BindingFlags.Static).Where(p => p.Name != "Culture"))
				{
					// The message names class and property, so a missing resource can be found.
					Assert.True(xProperty.GetValue(null) != null, xClass.Name + "." + xProperty.Name);
				}
			}
			// Spot checks that the resources return the text itself.
			Assert.Equal("Read Write", EnumDescriptions.AccessRights_ReadWrite);
			Assert.Equal("The maximum size, in bytes, to which the disk pool can grow.", PerformanceCounterDescriptions.DiskPoolDataMaxPoolBytes);
			Assert.Equal(@"\PhysicalDisk(*)\Avg. Disk Queue Length", PerformanceCounters.AverageQueueLength);
		}
	}

	public class BrandingTests
	{
		/// <summary>
		/// Calls the private static Init by reflection with a product configuration value, which
		/// replaces the brand process-wide for every later Branding read.
		/// </summary>
		static void Select(string productResourceConfig)
		{
			typeof(Branding).GetMethod("Init", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { productResourceConfig });
		}

		[Fact]
		public void DefaultBrandHasItsStringsAndImages()
		{
			// Runs with whatever brand is current, so it relies on the other test restoring the
			// default.
			Assert.Equal(Branding.BrandingType.EvveVex, Branding.CompanyBranding);
			Assert.Equal("EvveVex", Branding.CompanyName);
			Assert.Equal("1.0.0.0", Branding.ProductVersion);
			Assert.Equal(16, Branding.VdiIcon.Width);
			Assert.Equal(16, Branding.SymphonySplash.Height);
		}

		[Fact]
		public void BrandIsChosenByConfigurationAndFallsBackToTheDefault()
		{
			try
			{
				// This configuration value selects a brand other than the default, and the company
				// name follows it.
				Select("4A126B76-678F-4FDD-A7D3-2358D963081A");
				Assert.Equal(Branding.BrandingType.CALLEBEX, Branding.CompanyBranding);
				Assert.Equal("Callebex", Branding.CompanyName);
				// A second value selects yet another brand, with its own server name and perfmon
				// icon.
				Select("cb41c2da-a026-465c-b887-cc8770d0d877");
				Assert.Equal("Evritra Server", Branding.CompanyServerName);
				Assert.NotNull(Branding.PerfmonIcon);
				// A value matching no brand falls back to the default.
				Select("some other brand");
				Assert.Equal(Branding.BrandingType.EvveVex, Branding.CompanyBranding);
				Assert.Equal("EvveVex", Branding.CompanyName);
			}
			finally
			{
				// Init with null restores the default even if an assertion failed, since other
				// tests read the same static brand.
				Select(null);
			}
		}
	}
}
