/*
 * Turns a stream of sampled PerformanceData objects of one exact runtime type into per-counter
 * statistics: last, minimum, maximum, average and a ready flag. Callers register counter property
 * names, and RegisterCounter reads each property's counter type through PerformanceMetadataReader
 * to create a matching private context that holds that counter's running state. Each SetSample
 * call keeps a clone of the new sample next to the previous one, then recalculates every
 * registered counter. Rate and ratio counters use the pair of samples, while instantaneous and
 * date counters use only the current one. Getters look up contexts by name and throw for
 * unregistered counters.
 */
namespace EvveVex.Executive
{
	using System;
	using System.Collections.Generic;
	using System.Reflection;

	//*************************************************************************

	/// <summary>
	/// A tool for processing performance data and calculating counter values.
	/// </summary>
	public class PerformanceProcessor
	{
		//*********************************************************************

		public PerformanceProcessor(Type performanceType, params String[] monitoredCounters)
		{
			// The accessor comes from a factory shared by all instances, and GetPropValue uses it
			// to read every counter and dependency value as UInt64.
			mPropertyAccessor = sPropertyAccessorFactory[performanceType];
			mOurType = performanceType;
			mCounters = new Dictionary<String, CounterContext>();
			// A null list is allowed and registers nothing. Names go through RegisterCounter, so
			// duplicates and names that are not properties of the type are skipped quietly.
			if (monitoredCounters != null)
			{
				foreach (String xCounter in monitoredCounters)
				{
					this.RegisterCounter(xCounter);
				}
			}
		}

		//*********************************************************************
		/// <summary>
		/// Gets the type that this gets data for.
		/// </summary>
		public Type PerformanceType
		{
			get
			{
				return mOurType;
			}
		}

		//*********************************************************************
		/// <summary>
		/// Gets the last time that this data was updated.
		/// </summary>
		/// <returns>The last time that this data was updated.</returns>
		public DateTime GetLastUpdateTime()
		{
			// Before the first accepted sample, DateTime.MinValue marks "never updated". While
			// cached samples are in use, this returns the UtcNow stamp that SetSample writes, not
			// the time in the sampled data.
			if (mCurrentSample == null)
			{
				return DateTime.MinValue;
			}

			return mCurrentSample.CollectionTime;
		}

		//*********************************************************************
		/// <summary>
		/// Gets a list of counters that can be processed for a given type of performance data
		/// </summary>
		/// <returns>A string array containing a list of counters.</returns>
		public String[] GetAvailableCounters()
		{
			// Lists every public property of the type, whether or not it is registered, so the
			// list can include names RegisterCounter would reject later.
			return Array.ConvertAll<PropertyInfo, String>(mOurType.GetProperties(), x => x.Name);
		}
	


		//*********************************************************************
		/// <summary>
		/// Gets a list of currently monitored counters.
		/// </summary>
		/// <returns>A string array containing a list of registered counters.</returns>
		public String[] GetRegisteredCounters()
		{
			// Returns a new array, so callers cannot change the registration dictionary through
			// it.
			return new List<String>(mCounters.Keys).ToArray();
		}
	

		//*********************************************************************
		/// <summary>
		/// Resets the counter if it is already registered.
		/// </summary>
		/// <param name="counter">The counter to reset.</param>
		public void ResetCounter(String counter)
		{
			// Unregistering first makes RegisterCounter build a fresh context, which drops all
			// accumulated min, max, average and baselines. If the counter was not registered, this
			// simply registers it.
			this.UnregisterCounter(counter);
			this.RegisterCounter(counter);
		}



		//*********************************************************************
		/// <summary>
		/// Registers a counter so that it can be monitored.
		/// </summary>
		/// <param name="counter">The counter to register.</param>
		public void RegisterCounter(String counter)
		{
			// A duplicate registration is a no-op and keeps the existing statistics, which is why
			// ResetCounter must unregister first.
			if (mCounters.ContainsKey(counter))
			{
				return;
			}

			// A name that matches no property is ignored without error. A matching property
			// without a PerfMemberDescriptionAttribute makes the metadata calls below throw,
			// because the reader indexes the first attribute directly.
			PropertyInfo xPropInfo = mOurType.GetProperty(counter);
			if (xPropInfo != null)
			{
				PerfCounterType xCounterType = PerformanceMetadataReader.GetPropertyCounterType(xPropInfo);
				String xDependency = PerformanceMetadataReader.GetPropertyDependency(xPropInfo);
				CounterContext xContext = null;

				// The context subclass chosen here must match the cast in SetSample's switch for
				// the same counter type, or that cast fails at sample time.
				if (xCounterType == PerfCounterType.Cumulative)
				{
					xContext = new CumulativeCounterContext(xPropInfo.Name, xCounterType, xDependency);
				}
				else if ((xCounterType == PerfCounterType.Instantaneous) ||
						 (xCounterType == PerfCounterType.Maximum) ||
						 (xCounterType == PerfCounterType.ConstrainedInstantaneous))
				{
					xContext = new InstantaneousCounterContext(xPropInfo.Name, xCounterType, xDependency);
				}
				else if (xCounterType == PerfCounterType.Time)
				{
					// Time counters read their dependency property on every sample, so a missing
					// dependency is rejected at registration instead of failing later inside
					// SetSample.
					if (mOurType.GetProperty(xDependency) == null)
					{
						throw new Exception(
							String.Format("Invalid dependency: {0}", xDependency));
					}
					xContext = new TimeCounterContext(xPropInfo.Name, xCounterType, xDependency);
				}
				else if (xCounterType == PerfCounterType.TimePercentage)
				{
					// The dependency is kept but not used. CalculateTimePercentage compares the
					// counter with the elapsed collection time instead.
					xContext = new TimePercentageCounterContext(xPropInfo.Name, xCounterType, xDependency);
				}
				else if (xCounterType == PerfCounterType.AverageQueueLength)
				{
					if (mOurType.GetProperty(xDependency) == null)
					{
						throw new Exception(
							String.Format("Invalid dependency: {0}", xDependency));
					}
					xContext = new AverageQueueLengthCounterContext(xPropInfo.Name, xCounterType, xDependency);
				}
				else if (xCounterType == PerfCounterType.Date)
				{
					// Date counters need no extra running state, so the base context is enough.
					xContext = new CounterContext(xPropInfo.Name, xCounterType, xDependency);
				}

				// The context is stored under the name exactly as the caller passed it. GetContext
				// and UnregisterCounter look it up under that same key.
				mCounters.Add(counter, xContext);
			}
		}

		//*********************************************************************
		/// <summary>
		/// Unregisters a registered counter so that it is no longer monitored.
		/// </summary>
		/// <param name="counter">The counter to unregister.</param>
		public void UnregisterCounter(String counter)
		{
			if (mCounters.ContainsKey(counter))
			{
				mCounters.Remove(counter);
			}
		}




		//*********************************************************************
		/// <summary>
		/// Records a performance data sample. When the second consecutive sample is given to this 
		/// method, performance counters will be updated.
		/// </summary>
		/// <param name="perfObject">The performance data that was just sampled.</param>
		public void SetSample(PerformanceData perfObject)
		{
			SetSample(perfObject, false);
		}

		//*********************************************************************
		/// <summary>
		/// Records a performance data sample. When the second consecutive sample is given to this 
		/// method, performance counters will be updated.
		/// </summary>
		/// <param name="perfObject">The performance data that was just sampled.</param>
		/// <param name="updateCachedTimes"><see langword="true"/> to use the cached samples again.</param>
		public void SetSample(PerformanceData perfObject, bool updateCachedTimes = false)
		{
			// Null samples and samples whose runtime type is not exactly the registered type are
			// ignored. Derived types count as different.
			if ((perfObject == null) || (mOurType != perfObject.GetType()))
			{
				return;
			}

			// Cached mode is entered only in the branch below, when updateCachedTimes is set and
			// the new sample repeats the previous collection time. While in it, further repeats
			// just refresh the timestamp and skip recalculation.
			if (mUsingCachedSamples)
			{
				if (mPreviousSample.CollectionTime == perfObject.CollectionTime)
				{
					mCurrentSample.CollectionTime = DateTime.UtcNow;
					return;
				}
				else
				{
					// A sample with a new collection time ends cached mode. Only the current
					// sample is replaced, so the next deltas run from the last distinct sample
					// across the whole cached interval.
					mCurrentSample = perfObject.Clone();
					mUsingCachedSamples = false;
				}
			}
			else
			{
				if (mCurrentSample != null)
				{
					// The old current sample becomes the baseline for delta counters. A clone is
					// stored rather than the caller's object.
					mPreviousSample = mCurrentSample;
				}
				mCurrentSample = perfObject.Clone();

				// Example: samples A(t1) then B(t1) with the flag set. B becomes current, stamped
				// with UtcNow, and counters are left untouched. A later C(t2) then gets compared
				// with A. Without the flag, a repeated time falls through, and the rate
				// calculators skip on zero elapsed time.
				if ((mPreviousSample != null) && (mCurrentSample.CollectionTime == mPreviousSample.CollectionTime) && updateCachedTimes)
				{
					mCurrentSample.CollectionTime = DateTime.UtcNow;
					mUsingCachedSamples = true;
					return;
				}
			}

			// On the first sample mPreviousSample is still null. Delta-based counters return
			// early, but instantaneous and date counters become ready at once.
			foreach (String xCounter in mCounters.Keys)
			{
				CounterContext xContext = mCounters[xCounter];

				// Each cast relies on the subclass RegisterCounter created for that counter type.
				switch (xContext.CounterType)
				{
					case PerfCounterType.Cumulative:
						CalculateCumulative((CumulativeCounterContext)xContext);
						break;

					case PerfCounterType.Instantaneous:
					case PerfCounterType.Maximum:
						CalculateInstantaneous((InstantaneousCounterContext)xContext);
						break;

					case PerfCounterType.Time:
						CalculateTime((TimeCounterContext)xContext);
						break;

					case PerfCounterType.TimePercentage:
						CalculateTimePercentage((TimePercentageCounterContext)xContext);
						break;

					case PerfCounterType.AverageQueueLength:
						CalculateAverageQueueLength((AverageQueueLengthCounterContext)xContext);
						break;

					case PerfCounterType.Date:
						SetDate(xContext);
						break;

					case PerfCounterType.ConstrainedInstantaneous:
						CalculateConstrainedInstantaneous((InstantaneousCounterContext)xContext);
						break;
				}
			}
		}
	

		//*********************************************************************
		/// <summary>
		/// Determines if a counter is ready. Counters that are ready will have the correct
		/// values. Unready counters will not have correct values. (For most counter types, it
		/// will take two samples to determine how the counters value should be updated.)
		/// </summary>
		/// <param name="counter">The counter to check.</param>
		/// <returns><see langword="true"/> if the counter is ready; otherwise, <see langword="false"/>.</returns>
		public Boolean IsReady(String counter)
		{
			// Unregistered names throw through GetContext and are not reported as not ready.
			return this.GetContext(counter).Ready;
		}

		//*********************************************************************
		/// <summary>
		/// Gets the last value that a counter was recalculated with.
		/// </summary>
		/// <param name="counter">The counter to get the last value of.</param>
		/// <returns>The last recorded value for this counter.</returns>
		public UInt64 GetLast(String counter)
		{
			return GetContext(counter).Last;
		}

		//*********************************************************************
		/// <summary>
		/// Gets the average value for a counter.
		/// </summary>
		/// <param name="counter">The counter to get the value of.</param>
		/// <returns>The average value for this counter.</returns>
		public UInt64 GetAvg(String counter)
		{
			return GetContext(counter).Avg;
		}

		//*********************************************************************
		/// <summary>
		/// Gets the minimum value for a counter.
		/// </summary>
		/// <param name="counter">The counter to get the value of.</param>
		/// <returns>The minimum value for this counter.</returns>
		public UInt64 GetMin(String counter)
		{
			var xContext = GetContext(counter);
			// Min starts at UInt64.MaxValue as a "no value yet" marker. MinInitialized hides it
			// and reports 0 until a calculation has assigned Min.
			return xContext.MinInitialized ? xContext.Min : 0;
		}

		//*********************************************************************
		/// <summary>
		/// Gets the max value for a counter.
		/// </summary>
		/// <param name="counter">The counter to get the value of.</param>
		/// <returns>The maximum value for this counter.</returns>
		public UInt64 GetMax(String counter)
		{
			// Max starts at 0, so before any update this reads 0.
			return GetContext(counter).Max;
		}

		//*********************************************************************
		private CounterContext GetContext(String counter)
		{
			CounterContext xContext;
			if (!mCounters.TryGetValue(counter, out xContext))
			{
				// All public getters share this lookup, so each of them throws the same general
				// Exception for an unknown name.
				throw new Exception(String.Format("Counter {0} is not registered.", counter));
			}

			return xContext;
		}

		//*********************************************************************
		private void CalculateTime(TimeCounterContext context)
		{
			// A time counter needs two samples, because it works on the increase of both the
			// counter and its dependency.
			if (mPreviousSample == null)
			{
				return;
			}

			String xCounter = context.PropertyName;
			String xDependency = context.Dependency;

			UInt64 xPrevCounterProp = GetPropValue(xCounter, mPreviousSample);
			UInt64 xCurrentCounterProp = GetPropValue(xCounter, mCurrentSample);
			UInt64 xPrevDependencyProp = GetPropValue(xDependency, mPreviousSample);
			UInt64 xCurrentDependencyProp = GetPropValue(xDependency, mCurrentSample);


			// A drop in either raw value, such as a reset, skips this sample without changing any
			// statistic.
			if (xPrevCounterProp > xCurrentCounterProp || xPrevDependencyProp > xCurrentDependencyProp)
			{
				return;
			}

			UInt64 xCounterDiff = GetDifference(xCurrentCounterProp, xPrevCounterProp);
			UInt64 xDependencyDiff = GetDifference(xCurrentDependencyProp, xPrevDependencyProp);

			// Raw values below the stored baseline mean the source restarted. The baseline moves
			// to the current values, and the long-run average starts over from there.
			if (context.InitialValue > xCurrentCounterProp || context.InitialDependency > xCurrentDependencyProp)
			{
				context.InitialValue = xCurrentCounterProp;
				context.InitialDependency = xCurrentDependencyProp;
				return;
			}

			// Example: the counter rose 500 and the dependency rose 10. The point (500, 10) is
			// added, and UpdateMetrics sums the ring buffer. With only this slot filled, Last
			// becomes 500/10 = 50.
			context.AddSamplePoint(xCounterDiff, xDependencyDiff);
			context.UpdateMetrics(xCurrentCounterProp, xCurrentDependencyProp);
			context.Ready = true;
		}

		//*********************************************************************
		private void CalculateTimePercentage(TimePercentageCounterContext context)
		{
			if (mPreviousSample == null)
			{
				return;
			}

			String xCounter = context.PropertyName;

			UInt64 xPrevCounterProp = GetPropValue(xCounter, mPreviousSample);
			UInt64 xCurrentCounterProp = GetPropValue(xCounter, mCurrentSample);

			if (xPrevCounterProp > xCurrentCounterProp)
			{
				return;
			}

			UInt64 xCounterDiff = GetDifference(xCurrentCounterProp, xPrevCounterProp);
			// Elapsed time is truncated to whole milliseconds. So the counter's increase is
			// treated as milliseconds of time against wall-clock milliseconds.
			UInt64 xTimeDiff = (UInt64)(mCurrentSample.CollectionTime - mPreviousSample.CollectionTime).TotalMilliseconds;

			if (xTimeDiff == 0 || (mPreviousSample.CollectionTime == mCurrentSample.CollectionTime))
			{
				return;
			}
			// Example: the counter rose 250 over 1000 ms, giving 100*250/1000 = 25 percent.
			// Integer division truncates, and results above 100 are capped at 100.
			UInt64 xTimePercentage = Math.Min(100, (100 * xCounterDiff) / xTimeDiff);

			context.Last = xTimePercentage;

			// The first value always replaces the MaxValue starting point. Using >= also sets
			// MinInitialized when the value equals it.
			if (context.Min >= xTimePercentage)
			{
				context.Min = xTimePercentage;
			}

			if (context.Max < xTimePercentage)
			{
				context.Max = xTimePercentage;
			}

			// Avg is the rounded mean of every percentage computed since registration, not a
			// windowed average.
			context.Total += xTimePercentage;
			context.Updates++;
			context.Avg = CalculateAverage(context.Total, context.Updates);
			context.Ready = true;
		}

		//*********************************************************************
		private void CalculateAverageQueueLength(AverageQueueLengthCounterContext context)
		{
			if (mPreviousSample == null)
			{
				return;
			}

			String xCounter = context.PropertyName;
			String xDependency = context.Dependency;

			UInt64 xPrevDependencyProp = GetPropValue(xDependency, mPreviousSample);
			UInt64 xCurrentDependencyProp = GetPropValue(xDependency, mCurrentSample);

			if (xPrevDependencyProp > xCurrentDependencyProp)
			{
				return;
			}

			if (mPreviousSample.CollectionTime == mCurrentSample.CollectionTime)
			{
				return;
			}

			// The queue length comes from the current sample only. The dependency's increase is
			// divided among those items.
			UInt64 xQueueLength = GetPropValue(xCounter, mCurrentSample);
			UInt64 xAvgQueueLength = 0;

			if (xQueueLength > 0)
			{
				Double xSeconds = (mCurrentSample.CollectionTime - mPreviousSample.CollectionTime).TotalSeconds;
				Double xArrivalRate = xQueueLength / xSeconds;
				// This follows Little's law: average length = arrival rate × average time per
				// item. The item count cancels, so the result is the dependency's increase in ms
				// divided by the elapsed ms. Example: 20 items over 2 s with a 4000 ms increase
				// gives 10/s × 0.2 s = 2.
				Double xAvgOperationTimeInMilliseconds = (double)GetDifference(xCurrentDependencyProp, xPrevDependencyProp) / xQueueLength;
				xAvgQueueLength = (ulong)(xArrivalRate * TimeSpan.FromMilliseconds(xAvgOperationTimeInMilliseconds).TotalSeconds);
			}

			context.Last = xAvgQueueLength;

			if (context.Min >= xAvgQueueLength)
			{
				context.Min = xAvgQueueLength;
			}

			if (context.Max < xAvgQueueLength)
			{
				context.Max = xAvgQueueLength;
			}

			context.Total += xAvgQueueLength;
			context.Updates++;
			context.Avg = CalculateAverage(context.Total, context.Updates);
			context.Ready = true;
		}

		//*********************************************************************
		private void CalculateInstantaneous(InstantaneousCounterContext context)
		{
			// No previous sample is needed, so these counters become ready on the first accepted
			// sample.
			String xCounter = context.PropertyName;
			UInt64 xCounterValue = GetPropValue(xCounter, mCurrentSample);

			context.Last = xCounterValue;

			if (context.Min >= xCounterValue)
			{
				context.Min = xCounterValue;
			}

			if (context.Max < xCounterValue)
			{
				context.Max = xCounterValue;
			}

			// Total is Decimal, so adding many large UInt64 readings keeps the running sum exact
			// for the average.
			context.Total += xCounterValue;
			context.Updates += 1;
			context.Avg = CalculateAverage(context.Total, context.Updates);
			context.Ready = true;
		}

		//*********************************************************************
		private void CalculateConstrainedInstantaneous(InstantaneousCounterContext context)
		{
			var xCounter = context.PropertyName;
			var xCounterValue = GetPropValue(xCounter, mCurrentSample);

			context.Last = xCounterValue;

			// A reading of UInt64.MaxValue is kept out of Total and the average. It fills Min, Max
			// and Avg only where they still hold their untouched starting values, 0 for Max and
			// Avg.
			if (xCounterValue == UInt64.MaxValue)
			{
				if (context.Min == UInt64.MaxValue)
				{
					context.Min = xCounterValue;
				}

				if (context.Max == 0)
				{
					context.Max = xCounterValue;
				}

				if (context.Avg == 0)
				{
					context.Avg = xCounterValue;
				}
			}
			else
			{
				if (context.Min >= xCounterValue)
				{
					context.Min = xCounterValue;
				}

				// A Max left at UInt64.MaxValue by an earlier such reading is replaced by the
				// first ordinary value, even when that value is smaller.
				if (context.Max == UInt64.MaxValue ||
					context.Max < xCounterValue)
				{
					context.Max = xCounterValue;
				}


				context.Total += xCounterValue;
				context.Updates += 1;
				context.Avg = CalculateAverage(context.Total, context.Updates);
			}

			context.Ready = true;
		}

		//*********************************************************************
		private void SetDate(CounterContext context)
		{
			String xCounter = context.PropertyName;
			UInt64 xValue = GetPropValue(xCounter, mCurrentSample);

			context.Last = xValue;
			// A date is not averaged. Avg simply mirrors the latest value, while Max and Min track
			// the extremes seen.
			context.Avg = context.Last;

			if (context.Max < context.Last)
			{
				context.Max = context.Last;
			}

			if (context.Min >= context.Last)
			{
				context.Min = context.Last;
			}

			context.Ready = true;
		}

		//*********************************************************************
		private void CalculateCumulative(CumulativeCounterContext context)
		{
			if (mPreviousSample == null)
			{
				return;
			}

			String xCounter = context.PropertyName;
			UInt64 xPrevAmount = GetPropValue(xCounter, mPreviousSample);
			UInt64 xCurrentAmount = GetPropValue(xCounter, mCurrentSample);

			// StartTime starts at DateTime.MaxValue, so the first pass sets the long-run baseline
			// to the current sample. A current time earlier than the baseline also resets it.
			if (context.StartTime > mCurrentSample.CollectionTime)
			{
				context.StartTime = mCurrentSample.CollectionTime;
				context.InitialValue = xCurrentAmount;
			}

			// A decrease, such as a counter reset, skips the sample. Last, Min and Max keep their
			// old values.
			if (xPrevAmount > xCurrentAmount)
			{
				return;
			}

			UInt64 xAmountDiff = GetDifference(xCurrentAmount, xPrevAmount);

			Double xSeconds = (mCurrentSample.CollectionTime - mPreviousSample.CollectionTime).TotalSeconds;
			if (xSeconds <= 0)
			{
				return;
			}

			// Example: an increase of 300 over 5 s gives Last = 60 per second, truncated by the
			// cast.
			UInt64 xAveragePerSecond = (UInt64)(xAmountDiff / xSeconds);
			context.Last = xAveragePerSecond;

			if (context.Min >= xAveragePerSecond)
			{
				context.Min = xAveragePerSecond;
			}

			if (context.Max < xAveragePerSecond)
			{
				context.Max = xAveragePerSecond;
			}

			// Right after the baseline is set this is zero and the method returns before Ready. So
			// Last, Min and Max move from the second sample, but Ready and Avg only from the
			// third.
			xSeconds = (mCurrentSample.CollectionTime - context.StartTime).TotalSeconds;
			if (xSeconds <= 0)
			{
				return;
			}

			// The counter fell below its long-run baseline, so the baseline restarts at this
			// sample and Avg is left unchanged until the next one.
			if (context.InitialValue > xCurrentAmount)
			{
				context.InitialValue = xCurrentAmount;
				context.StartTime = mCurrentSample.CollectionTime;
				return;
			}

			xAmountDiff = GetDifference(xCurrentAmount, context.InitialValue);
			// Avg is the overall rate since the baseline: total increase divided by total seconds.
			context.Avg = CalculateAverage(xAmountDiff, (Decimal)xSeconds);
			context.Ready = true;
		}

		//*********************************************************************
		private static UInt64 CalculateAverage(Decimal numerator, Decimal denominator)
		{
			// Decimal Math.Round uses banker's rounding, so 2.5 becomes 2 and 3.5 becomes 4. Every
			// caller keeps the denominator above zero.
			return (UInt64)Math.Round(numerator / denominator);
		}

		//*********************************************************************
		private UInt64 GetPropValue(String propertyName, PerformanceData sample)
		{
			return mPropertyAccessor.GetValue(sample, propertyName);
		}

		//*********************************************************************
		private static UInt64 GetDifference(UInt64 current, UInt64 previous)
		{
			// A drop yields INVALID_VALUE instead of wrapping around. Each caller in this class
			// compares the values before calling.
			if (current > previous)
				return current - previous;
			if (current == previous)
				return 0;

			return INVALID_VALUE;
		}

		//*********************************************************************
		private class CounterContext
		{
			/// <summary>
			/// A separate backing field lets the Min setter flag MinInitialized, while the
			/// constructor sets the starting value without flagging it.
			/// </summary>
			private UInt64 mMin;

			//*****************************************************************

			public CounterContext(String propertyName, PerfCounterType counterType, String dependency)
			{
				this.PropertyName = propertyName;
				this.CounterType = counterType;
				this.Dependency = dependency;
				// MaxValue and 0 are starting points that any real first value replaces through
				// the >= and < comparisons in the calculators.
				mMin = UInt64.MaxValue;
				this.Max = 0;
			}

			//*****************************************************************
			public readonly String PropertyName;
			public readonly PerfCounterType CounterType;
			public readonly String Dependency;

			//*****************************************************************
			public UInt64 Max { get; set; }

			//*****************************************************************
			public UInt64 Min
			{
				get
				{
					return mMin;
				}
				set
				{
					mMin = value;
					MinInitialized = true;
				}
			}

			//*****************************************************************
			public Boolean MinInitialized { get; private set; }

			//*****************************************************************
			public UInt64 Avg { get; set; }

			//*****************************************************************
			public UInt64 Last { get; set; }

			//*****************************************************************
			public Boolean Ready { get; set; }
		}

		//*********************************************************************
		private class InstantaneousCounterContext : CounterContext
		{
			public InstantaneousCounterContext(String propertyName, PerfCounterType counterType, String dependency)
				: base(propertyName, counterType, dependency)
			{
				// Updates counts the values added to Total. Their ratio gives Avg.
				Updates = 0;
				Total = 0;
			}


			//*****************************************************************
			public UInt64 Updates;
			public Decimal Total;
		}

		//*********************************************************************
		private class CumulativeCounterContext : CounterContext
		{
			public CumulativeCounterContext(String propertyName, PerfCounterType counterType, String dependency)
				: base(propertyName, counterType, dependency)
			{
				// DateTime.MaxValue makes the first CalculateCumulative pass adopt the current
				// sample as the long-run baseline.
				StartTime = DateTime.MaxValue;
				InitialValue = 0;
			}

			//*****************************************************************
			public DateTime StartTime;
			public UInt64 InitialValue;
		}

		//*********************************************************************
		private class TimeCounterContext : CounterContext
		{
			/// <summary>
			/// mAvgDenominator carries the mean dependency increase per slot. It stands in for idle
			/// intervals whose increase was zero.
			/// </summary>
			private UInt64 mAvgDenominator = 0;
			private Int32 mSampleIndex = 0;
			/// <summary>
			/// The ring buffer holds the last ten sample points. Last and Min/Max come from this
			/// window, while Avg comes from the raw baselines.
			/// </summary>
			private const Int32 SAMPLE_COUNT = 10;
			private Boolean mBufferInitialized = false;

			public TimeCounterContext(String propertyName, PerfCounterType counterType, String dependency)
				: base(propertyName, counterType, dependency)
			{
				InitialValue = 0;
				InitialDependency = 0;

				mSamples = new SamplePoint[SAMPLE_COUNT];
				for (Int32 i = 0; i < SAMPLE_COUNT; ++i)
				{
					mSamples[i] = new SamplePoint();
				}
			}

			//*****************************************************************
			public void AddSamplePoint(UInt64 numerator, UInt64 denominator)
			{
				// Time spent with no dependency increase is dropped, so it cannot count without
				// any divisor.
				if (denominator == 0 && numerator != 0)
				{
					return;
				}

				if (mSampleIndex >= SAMPLE_COUNT)
				{
					mSampleIndex = 0;
				}

				// Indexing the struct array updates the stored element in place, not a copy.
				mSamples[mSampleIndex].Numerator = numerator;
				// An interval where both values are zero is stored with the typical denominator.
				// It then counts as that many items taking no time, which lowers the window
				// average.
				mSamples[mSampleIndex].Denominator = denominator > 0 ? denominator : mAvgDenominator;
				mSampleIndex += 1;

				// Once the index wraps the first time, the buffer counts as full, and later points
				// overwrite the oldest slot.
				if (mSampleIndex >= SAMPLE_COUNT)
				{
					mBufferInitialized = true;
				}
			}

			//*****************************************************************
			public void UpdateMetrics(UInt64 rawValue, UInt64 rawDependency)
			{
				if (!mBufferInitialized)
				{
					Last = 0;
				}

				// Zero means no baseline yet. The first update records the current raw values as
				// the base for the long-run Avg.
				if (InitialValue == 0)
				{
					InitialValue = rawValue;
					InitialDependency = rawDependency;
				}

				UInt64 xTotal = 0;
				UInt64 xTotalDenominator = 0;

				// All ten slots are summed. Slots not yet written hold zeros and add nothing.
				for (Int32 i = 0; i < mSamples.Length; ++i)
				{
					xTotal += mSamples[i].Numerator;
					xTotalDenominator += mSamples[i].Denominator;
				}
				// The sum is divided by ten even while fewer slots are filled. Example: three
				// slots of 10 give 30/10 = 3.
				mAvgDenominator = (xTotalDenominator > 0) ? CalculateAverage(xTotalDenominator, SAMPLE_COUNT) : 0;

				UInt64 xAvgTimeMilliseconds = (xTotalDenominator > 0) ? CalculateAverage(xTotal, xTotalDenominator) : 0;

				Last = xAvgTimeMilliseconds;

				if (Min >= xAvgTimeMilliseconds)
				{
					Min = xAvgTimeMilliseconds;
				}

				if (Max < xAvgTimeMilliseconds)
				{
					Max = xAvgTimeMilliseconds;
				}

				// The baseline never exceeds the raw values here, because CalculateTime rebases
				// first and the zero case above sets it equal.
				xTotal = GetDifference(rawValue, InitialValue);
				xTotalDenominator = GetDifference(rawDependency, InitialDependency);

				if (xTotalDenominator != 0)
				{
					Avg = CalculateAverage(xTotal, xTotalDenominator);
				}
			}

			//*****************************************************************
			private struct SamplePoint
			{
				public SamplePoint(UInt64 numerator, UInt64 denominator)
				{
					Numerator = numerator;
					Denominator = denominator;
				}
				//*************************************************************
				public UInt64 Numerator;
				public UInt64 Denominator;
			}
			public UInt64 InitialValue;
			public UInt64 InitialDependency;
			private SamplePoint[] mSamples;
		}

		//*********************************************************************
		private class TimePercentageCounterContext : CounterContext
		{
			public TimePercentageCounterContext(String propertyName, PerfCounterType counterType, String dependency)
				: base(propertyName, counterType, dependency)
			{
				Updates = 0;
				Total = 0;
			}

			//*****************************************************************
			public UInt64 Updates;
			public UInt64 Total;
		}

		//*********************************************************************
		private class AverageQueueLengthCounterContext : CounterContext
		{
			public AverageQueueLengthCounterContext(String propertyName, PerfCounterType counterType, String dependency)
				: base(propertyName, counterType, dependency)
			{
				Updates = 0;
				Total = 0;
			}

			//*****************************************************************
			public UInt64 Updates;
			public UInt64 Total;
		}

		//*********************************************************************

		private readonly GenericPropertyAccessor<PerformanceData> mPropertyAccessor;
		private readonly Type mOurType;
		private readonly Dictionary<String, CounterContext> mCounters;
		/// <summary>
		/// The previous and current samples are both clones. Delta calculators compare them, so the
		/// previous sample stays null until the second accepted sample.
		/// </summary>
		private PerformanceData mPreviousSample;
		private PerformanceData mCurrentSample;
		/// <summary>
		/// Set only when a repeated collection time arrives with updateCachedTimes. It changes how
		/// SetSample treats the next samples.
		/// </summary>
		private Boolean mUsingCachedSamples = false;
		private const UInt64 INVALID_VALUE = 10000000000000000000;
		/// <summary>
		/// Static, so every processor shares one factory and receives its accessor by performance
		/// type.
		/// </summary>
		private static readonly PropertyAccessorFactory<PerformanceData> sPropertyAccessorFactory = new PropertyAccessorFactory<PerformanceData>(null, null);
	}
}
