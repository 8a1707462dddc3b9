/*
 * Tests the static Logger: sync and console listeners, level and Enabled filtering, prefilters,
 * queue-full and flood detection, the pump that numbers messages and hands them to a store and an
 * agent, backup failure, the emergency log, and the splitting of long exception text. Every class
 * that logs joins the "Logger" collection, so xUnit runs them one after another and shares one
 * LoggerFixture. Capture records level plus formatted text from the sync listener calls.
 * MemoryStore and Agent let a test supply its own store and see what the pump sends. Tests that
 * change settings or link an agent restore them in finally blocks, and Reset clears queue and
 * status between tests.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using EvveVex.Executive;
using EvveVex.Executive.Base;
using EvveVex.Executive.BasicTypes;
using EvveVex.Executive.RuntimeSupport;
using Microsoft.Win32;
using Xunit;

namespace EvveVex.Tests
{
	/// <summary>
	/// The Logger is static and its pump thread keeps the process alive: every test that logs
	/// belongs to this collection, whose fixture keeps stores and emergency logs in a temp folder
	/// and closes the Logger at the end.
	/// </summary>
	[CollectionDefinition("Logger")]
	public class LoggerCollection : ICollectionFixture<LoggerFixture>
	{
	}

	public sealed class LoggerFixture : IDisposable
	{
		/// <summary>
		/// Static, so helpers and other test classes can build paths under it without the fixture
		/// instance.
		/// </summary>
		public static readonly string Folder = Path.Combine(Path.GetTempPath(), "EvveVexTests-" + Guid.NewGuid().ToString("N"));

		public LoggerFixture()
		{
			Directory.CreateDirectory(Folder);
			// Off by default, so that only the console test turns on console output.
			Logger.ConsoleOutputEnabled = false;
			EmergencyLogs.FilePath = Path.Combine(Folder, "emergency.log");
			Logger.GlobalSettings = Settings();
		}

		/// <summary>The fixture's settings: the default store type, kept in the temp folder.</summary>
		public static LoggingSettings Settings()
		{
			return new LoggingSettings(Path.Combine(Folder, "log"), LogDataStoreType.Default);
		}

		/// <summary>Closes and reopens the Logger: no agent, an empty queue, no flood or failure.</summary>
		public static void Reset()
		{
			Logger.DiagnosticMethod(Logger.DiagnosticOperation.ResetLogging);
		}

		public void Dispose()
		{
			Logger.Close();
			// A still-locked file would make the delete throw; the error is swallowed.
			try { Directory.Delete(Folder, true); } catch { }
		}
	}

	/// <summary>Collects the messages that reach the sync listeners while it is open.</summary>
	sealed class Capture : ILogSyncListener
	{
		public readonly List<string> Lines = new List<string>();
		public readonly List<LogSource[]> Sources = new List<LogSource[]>();

		public static Capture Start()
		{
			var capture = new Capture();
			Logger.AddSyncListener(capture);
			return capture;
		}

		public void OnNewLogMessage(int externalStackDepth, LogLevel logLevel, DateTime timeStamp, LogSource[] sources, LogVisibility visibility,
			bool highPriority, string messageStringId, object[] args, string[] messageArgs)
		{
			// Sync listeners can be called from several threads, so Lines and Sources are updated
			// under one lock and stay paired by index.
			lock (Lines)
			{
				// Level name, a space, then the message formatted from its string arguments.
				Lines.Add(logLevel + " " + Logger.GetFormattedMessage(messageStringId, messageArgs));
				Sources.Add(sources);
			}
		}

		public string[] Snapshot()
		{
			lock (Lines)
				return Lines.ToArray();
		}

		public void Dispose()
		{
			Logger.RemoveSyncListener(this);
		}
	}

	/// <summary>An in-memory store that an agent hands to the Logger.</summary>
	sealed class MemoryStore : LogDataStoreBase
	{
		public readonly List<LogMessage> Messages = new List<LogMessage>();
		/// <summary>
		/// The last sequence number: a test can seed it, and each add updates it.
		/// GetLastSequenceNumberInternal reports it to the Logger.
		/// </summary>
		public ulong Last;
		/// <summary>
		/// When set, ShouldBackup asks for a backup before each write, and RenameInternal throws,
		/// so that backup fails.
		/// </summary>
		public bool BackupFails;

		/// <summary>
		/// Reports itself as existing and open, so writes go straight to AddLogMessageInternal.
		/// </summary>
		protected override bool ExistsInternal(string folderName, string storageName) { return true; }
		protected override bool IsOpenInternal() { return true; }
		protected override void CloseInternal(bool resetName) { }
		protected override string GetFullNameInternal() { return Path.Combine(LoggerFixture.Folder, "memory.store"); }
		protected override string[] GetMachineIdsInternal(bool includeEmptyId) { return new string[0]; }
		protected override ulong GetLastSequenceNumberInternal(string forMachineId) { return Last; }
		protected override bool ShouldBackup(LogMessage[] newMessages) { return BackupFails; }
		protected override void RenameInternal(string folderName, string oldStorageName, string newStorageName) { throw new IOException("The disk is full."); }
		protected override LogErrors AddLogMessageInternal(LogMessage message)
		{
			lock (Messages)
				Messages.Add(message);
			Last = message.Id.SequenceNumber;
			return LogErrors.Success;
		}
		/// <summary>
		/// The remaining operations throw NotImplementedException; these tests add messages and
		/// read the last sequence number only.
		/// </summary>
		protected override LogErrors UpdateLogMessageInternal(LogMessage message) { throw new NotImplementedException(); }
		protected override void DeleteInternal(string folderName, string storageName) { throw new NotImplementedException(); }
		protected override void CreateInternal(string folderName, string storageName, bool overwriteIfExists, ServerInfo[] oldServersInfo) { throw new NotImplementedException(); }
		protected override void LoadInternal(string folderName, string storageName, bool resetName, bool createIfNotExist, bool repairIfBroken) { throw new NotImplementedException(); }
		protected override void LoadFromFileInternal(string fullFileName, bool resetName, bool createIfNotExist, bool repairIfBroken) { throw new NotImplementedException(); }
		protected override void SaveInternal() { throw new NotImplementedException(); }
		protected override void RepairInternal(string folderName, string storageName) { throw new NotImplementedException(); }
		protected override void SetServerInfoInternal(ServerInfo si) { throw new NotImplementedException(); }
		protected override LoggerMachineInfo[] GetMachinesInfoInternal(string[] machineIds, bool includeEmptyMachineId) { throw new NotImplementedException(); }
		protected override LogMessage GetFirstMessageInternal(string forMachineId) { throw new NotImplementedException(); }
		protected override LogMessage GetLastMessageInternal(string forMachineId) { throw new NotImplementedException(); }
		protected override LogMessageId[] GetLastAcknowledgedIdsInternal() { throw new NotImplementedException(); }
		protected override LogMessageId[] AcknowledgeIdsInternal(LogMessageId[] messageIds) { throw new NotImplementedException(); }
		protected override DateTime[] GetMessagesTimeRangeInternal(LogFilterExpression[] filter) { throw new NotImplementedException(); }
		protected override int GetMessageCountInternal(LogFilterExpression[] filter, bool unacknowledgedOnly) { throw new NotImplementedException(); }
		protected override LogMessage[] GetMessagesInternal(LogFilterExpression[] filter, bool unacknowledgedOnly, LogSortCriteria[] sortingBy, int startIndex, int limit) { throw new NotImplementedException(); }
		protected override LogMessage[] GetMessageSequenceInternal(string forMachineId, ulong firstSequenceNumber, ulong lastSequenceNumber) { throw new NotImplementedException(); }
		protected override LoggerMessageIdStatistics[] GetMostFrequentMessagesInternal(int limit) { throw new NotImplementedException(); }
		protected override int SearchNextInternal(LogFilterExpression[] filter, LogSortCriteria[] sortBy, LogMessageId currentLogMessageId, string searchString, out LogMessage logMessageFound) { throw new NotImplementedException(); }
		protected override int SearchPreviousInternal(LogFilterExpression[] filter, LogSortCriteria[] sortBy, LogMessageId currentLogMessageId, string searchString, out LogMessage logMessageFound) { throw new NotImplementedException(); }
		protected override TimeZoneInfo GetLastTimeZoneInfoInternal() { throw new NotImplementedException(); }
		protected override TimeZoneInfo GetTimeZoneInfoAtInternal(DateTime utcTime) { throw new NotImplementedException(); }
		protected override LoggerTimeZones[] GetTimeZoneHistoryInternal() { throw new NotImplementedException(); }
		protected override bool AddTimeZoneInfoInternal(TimeZoneInfo tzi, DateTime utcTimeOfChange) { throw new NotImplementedException(); }
	}

	/// <summary>A log agent that hands in a store and keeps the sequence number under HKCU.</summary>
	sealed class Agent : ILogAgent
	{
		public const string KEY = @"Software\EvveVex\Tests\Logger";
		public readonly List<LogMessage> Sent = new List<LogMessage>();
		public readonly List<LogStatus> Statuses = new List<LogStatus>();

		public Agent(ILogDataStore store, LogDataStoreConfiguration? configuration = null)
		{
			DataStore = store;
			// A new configuration each time, so the Logger takes this agent's store.
			DataStoreConfiguration = configuration ?? new LogDataStoreConfiguration(Guid.NewGuid().ToString("N"), LogDataStoreType.Stub);
		}

		/// <summary>
		/// A fresh id per agent, so the machine id checks match only messages numbered for this
		/// agent.
		/// </summary>
		public string MachineId { get; } = Guid.NewGuid().ToString("D");
		public LogDataStoreConfiguration DataStoreConfiguration { get; }
		public ILogDataStore DataStore { get; }

		public RegistryKey GetRegistryKey()
		{
			// The Logger keeps NextAvailableSequenceNumber under this key, and the tests delete
			// the tree afterwards.
			return Registry.CurrentUser.CreateSubKey(KEY);
		}

		/// <summary>
		/// Returning true reports the messages as delivered.
		/// </summary>
		public bool SendLogMessages(LogMessage[] messages)
		{
			lock (Sent)
				Sent.AddRange(messages);
			return true;
		}

		public void SendLogStatus(LogStatus[] statusHistory)
		{
			lock (Statuses)
				Statuses.AddRange(statusHistory);
		}
	}

	[Collection("Logger")]
	public class LoggingTests
	{
		static readonly LogSource Source = new LogSource("LoggingTests", LogSourceType.Generic, "Logging tests");

		/// <summary>
		/// Polls every 20 ms for up to ten seconds, then asserts once more, so a timeout fails as a
		/// normal assertion.
		/// </summary>
		internal static void WaitFor(Func<bool> condition)
		{
			var watch = Stopwatch.StartNew();
			while (!condition() && watch.ElapsedMilliseconds < 10000)
				Thread.Sleep(20);
			Assert.True(condition());
		}

		/// <summary>
		/// CallerLineNumber fills in the caller's line, so Line() on the same line as a log call
		/// gives the line the console should print.
		/// </summary>
		static int Line([CallerLineNumber] int line = 0)
		{
			return line;
		}

		[Fact]
		public void LoggingWrapperLogsUnderItsSourcesToSyncListeners()
		{
			var wrapper = new LoggingWrapper();
			var extra = new LogSource("extra");
			using (var capture = Capture.Start())
			{
				// Before InitLogging the wrapper has no source and this message reaches no
				// listener.
				wrapper.LogInfo("not initialised");
				wrapper.InitLogging("wrapper", LogSourceType.Service, "Wrapper");
				// The wrapper's own source comes first, then the extra one. The null argument
				// formats as empty, hence the trailing space in "warned 1 ".
				wrapper.LogWarning(new[] { extra }, false, LogVisibility.Default, "warned {0} {1}", 1, null);
				wrapper.LogError("Failed", new InvalidOperationException("boom", new IOException("inner")));

				var lines = capture.Snapshot();
				Assert.DoesNotContain(lines, l => l.Contains("not initialised"));
				Assert.Equal("Warning warned 1 ", lines[0]);
				Assert.Equal(new[] { "wrapper", "extra" }, capture.Sources[0].Select(s => s.Id));
				// The inner exception comes first, each message behind the prefix.
				Assert.Equal("Error Failed - System.IO.IOException: inner", lines[1]);
				Assert.Contains("Error Failed - System.InvalidOperationException: boom", lines);
			}
		}

		[Fact]
		public void ConsoleListenerPrintsTheHeaderWithTheCallersLine()
		{
			var output = new StringWriter();
			TextWriter console = Console.Out;
			Console.SetOut(output);
			// AddFileLineInfo adds the caller's file and line to the console header.
			Logger.AddFileLineInfo = true;
			int line;
			try
			{
				Logger.ConsoleOutputEnabled = true;
				line = Line(); Logger.LogInfo(Source, "to the console {0}", 42);
				Logger.ConsoleOutputEnabled = false;
				Logger.LogInfo(Source, "not to the console");
			}
			finally
			{
				Logger.ConsoleOutputEnabled = false;
				Logger.AddFileLineInfo = false;
				Console.SetOut(console);
			}

			string text = output.ToString();
			Assert.Contains("Info Logging tests: to the console 42", text);
			Assert.DoesNotContain("not to the console", text);
			// File names are there only when the runtime has the symbols.
			if (new StackFrame(0, true).GetFileName() != null)
				Assert.Contains("LoggingTests.cs:" + line + " ", text);
		}

		[Fact]
		public void LevelSwitchAndEnabledSettingFilterAllButHighPriority()
		{
			using (var capture = Capture.Start())
			{
				try
				{
					// At Warning level Info is dropped unless high priority; once Enabled is false
					// even errors need high priority.
					Logger.SetTraceLevel(TraceLevel.Warning);
					Logger.LogInfo(Source, "info dropped");
					Logger.LogInfo(Source, LogVisibility.Default, true, "info kept by priority");
					Logger.LogWarning(Source, "warning kept");
					var disabled = LoggerFixture.Settings();
					disabled.Enabled = false;
					Logger.GlobalSettings = disabled;
					Logger.LogError(Source, "error dropped");
					Logger.LogError(Source, LogVisibility.Default, true, "error kept by priority");
				}
				finally
				{
					// Verbose and the fixture's settings are restored so later tests log
					// unfiltered.
					Logger.SetTraceLevel(TraceLevel.Verbose);
					Logger.GlobalSettings = LoggerFixture.Settings();
				}

				Assert.Equal(new[] { "Info info kept by priority", "Warning warning kept", "Error error kept by priority" }, capture.Snapshot());
			}
		}

		[Fact]
		public void PrefiltersAllowSuppressResetAndPersist()
		{
			var other = new LogSource("other", LogSourceType.Service, "Other");
			var assembly = typeof(Logger).Assembly;
			string config = assembly.Location + ".config";
			using (var capture = Capture.Start())
			{
				try
				{
					// No prefilters are loaded yet, as at start: adding one must not throw.
					typeof(Logger).GetField("mPrefiltersConfiguration", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
						.SetValue(typeof(Logger).GetField("sLogger", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null), null);
					Assert.Null(Logger.GetPrefilters());
					Logger.AddSuppressPrefilters(false, new LogPrefilters { SourceIds = new[] { "other" } });
					Logger.LogInfo(other, "suppressed source");
					Logger.LogInfo(Source, "kept 1");

					Logger.AddAllowPrefilters(false, new LogPrefilters { LogLevels = new[] { LogLevel.Error } });
					Logger.LogInfo(Source, "not allowed");
					Logger.LogError(Source, "kept 2");
					Logger.LogError(other, "suppressed beats allowed");

					LogMachinePrefilters set = Logger.GetPrefilters();
					Assert.Equal(new[] { "other" }, set.SuppressedPrefilters.SourceIds);
					Assert.Equal(new[] { LogLevel.Error }, set.AllowedPrefilters.LogLevels);

					// StorePrefilters writes the set to the assembly's .config file, which
					// LoadPrefilters reads back later and the finally block deletes.
					Logger.StorePrefilters(assembly);
					// After this reset a warning from other is still dropped, while an info from
					// other is kept as "kept 3".
					Logger.ResetPrefilter(false, new[] { LogPrefilterCategory.Warning });
					Logger.LogWarning(other, "warning category suppressed");
					Logger.LogInfo(other, "kept 3");

					// Reloading from the config restores the error-only allow rule, so Info from
					// Source is dropped again.
					Logger.LoadPrefilters(false, assembly);
					Logger.LogInfo(Source, "not allowed after load");
					Logger.LogError(Source, "kept 4");
				}
				finally
				{
					// Null categories reset all prefilters before the next test.
					Logger.ResetPrefilter(false, null);
					File.Delete(config);
				}

				Assert.Equal(new[] { "Info kept 1", "Error kept 2", "Info kept 3", "Error kept 4" }, capture.Snapshot());
			}
		}

		[Fact]
		public void FullQueueAndFloodAreReportedOnceAndShownInStatus()
		{
			try
			{
				// With a queue of five, ten messages overflow it: the queue-full error is logged
				// once and four of the ten reach the listener.
				var settings = LoggerFixture.Settings();
				settings.MaxQueueSize = 5;
				var lines = LogWithSettings(settings, 10, "queued");
				Assert.Equal(LogStatus.QueueFull, Logger.GetStatus());
				Assert.Equal(1, lines.Count(l => l == "Error The logging queue is full"));
				Assert.Equal(4, lines.Count(l => l.StartsWith("Info queued")));

				settings = LoggerFixture.Settings();
				// One message per millisecond over 1000 ms: 1500 quick messages exceed it. The 999
				// infos plus the one flood error make 1000, the limit for the period.
				settings.FloodDetectionPeriod = 1000;
				settings.MaxMessagesPerMillisecond = 1;
				lines = LogWithSettings(settings, 1500, "burst");
				Assert.Equal(LogStatus.Flooded, Logger.GetStatus());
				Assert.Equal(1, lines.Count(l => l == "Error The logging system is flooded"));
				Assert.Equal(999, lines.Count(l => l.StartsWith("Info burst")));
			}
			finally
			{
				Logger.GlobalSettings = LoggerFixture.Settings();
				LoggerFixture.Reset();
			}
			// Reset returns the status to Ok.
			Assert.Equal(LogStatus.Ok, Logger.GetStatus());
		}

		static string[] LogWithSettings(LoggingSettings settings, int count, string text)
		{
			// Resetting first keeps the previous run's status and queue out of this one; the
			// settings are applied before any message.
			LoggerFixture.Reset();
			Logger.GlobalSettings = settings;
			using (var capture = Capture.Start())
			{
				for (int i = 0; i < count; i++)
					Logger.LogInfo(Source, text + " {0}", i);
				return capture.Snapshot();
			}
		}

		[Fact]
		public void PumpNumbersMessagesPerMachineAndHandsThemToStoreAndAgent()
		{
			LoggerFixture.Reset();
			// Numbering continues after Last: 1234 leads to 1235 and 1236.
			var store = new MemoryStore { Last = 1234 };
			var agent = new Agent(store);
			Logger.LinkLogAgent(agent);
			try
			{
				Logger.LogInfo(Source, "first");
				Logger.LogWarning(Source, "second {0}", 2);
				WaitFor(() => { lock (agent.Sent) return agent.Sent.Count == 2; });

				Assert.Equal(new ulong[] { 1235, 1236 }, agent.Sent.Select(m => m.Id.SequenceNumber));
				Assert.All(agent.Sent, m => Assert.Equal(agent.MachineId, m.Id.MachineId));
				Assert.Equal(new[] { "first", "second {0}" }, store.Messages.Select(m => m.MessageText));
				Assert.Equal(new[] { "2" }, store.Messages[1].MessageData);
				// The high-water mark is the end of the slot of 500 the numbers are taken from.
				Assert.Equal(1500L, Registry.GetValue(@"HKEY_CURRENT_USER\" + Agent.KEY, "NextAvailableSequenceNumber", 0L));
				Assert.Same(store, Logger.DataStore);
			}
			finally
			{
				Logger.UnlinkLogAgent();
				Registry.CurrentUser.DeleteSubKeyTree(Agent.KEY, false);
			}

			// With no agent linked the message reaches no store and stays queued: the store still
			// has two messages and the queue count is 1.
			Logger.LogInfo(Source, "after unlink");
			Thread.Sleep(300);
			Assert.Equal(2, store.Messages.Count);
			Assert.Equal(1, Logger.DiagnosticMethod(Logger.DiagnosticOperation.GetMessagesCount));
			LoggerFixture.Reset();
		}

		[Fact]
		public void FailedAutomaticBackupKeepsTheQueueAndReportsStorageFailed()
		{
			LoggerFixture.Reset();
			// Every write asks for a backup whose rename throws, so nothing is stored or sent.
			var agent = new Agent(new MemoryStore { BackupFails = true });
			Logger.LinkLogAgent(agent);
			try
			{
				for (int i = 0; i < 3; i++)
					Logger.LogInfo(Source, "kept {0}", i);
				WaitFor(() => { lock (agent.Statuses) return agent.Statuses.Contains(LogStatus.StorageFailed); });
				// The extra wait gives the pump time to act; the three messages are still counted
				// in the queue afterwards.
				Thread.Sleep(500);

				Assert.Equal(LogStatus.StorageFailed, Logger.GetStatus());
				Assert.Equal(3, Logger.DiagnosticMethod(Logger.DiagnosticOperation.GetMessagesCount));
				Assert.Empty(agent.Sent);
			}
			finally
			{
				Logger.UnlinkLogAgent();
				Registry.CurrentUser.DeleteSubKeyTree(Agent.KEY, false);
				LoggerFixture.Reset();
			}
		}

		[Fact]
		public void MessagesNoStoreTakesGoToTheEmergencyLogOnClose()
		{
			LoggerFixture.Reset();
			// A storage under a plain file can be neither opened nor created.
			string blocker = Path.Combine(LoggerFixture.Folder, "blocker");
			File.WriteAllText(blocker, "");
			// A unique token picks out this run's line in an emergency log file shared by the
			// whole collection.
			string token = Guid.NewGuid().ToString("N");
			try
			{
				Logger.GlobalSettings = new LoggingSettings(Path.Combine(blocker, "log"), LogDataStoreType.Default);
				Logger.LogWarning(Source, "rescued {0}", token);
				// Reset closes the Logger, which writes the messages no store took to the
				// emergency log with level, source caption and text.
				LoggerFixture.Reset();
			}
			finally
			{
				Logger.GlobalSettings = LoggerFixture.Settings();
			}

			Assert.Contains("Warning Logging tests: rescued " + token, File.ReadAllText(EmergencyLogs.FilePath));
		}

		[Fact]
		public void LongExceptionDetailsAreSplitIntoBoundedParts()
		{
			// 10000 'é' characters take two UTF-8 bytes each: 20000 bytes of message alone, far
			// over the 7500-byte bound each part must keep.
			var e = new InvalidOperationException(new string('é', 10000));
			using (var capture = Capture.Start())
			{
				Logger.LogError(Source, e);
				var lines = capture.Snapshot().Select(l => l.Substring("Error ".Length)).ToArray();

				Assert.All(lines, l => Assert.True(Encoding.UTF8.GetByteCount(l) <= 7500));
				// The first line stands apart. The other three carry ToString in parts, since over
				// 20000 bytes need three parts of at most 7500.
				Assert.Equal(4, lines.Length);
				Assert.EndsWith("->", lines[1]);
				Assert.StartsWith("->", lines[2]);
				// Joining the parts and removing the "->" continuation markers gives back the
				// whole ToString text, so nothing is lost at the cuts.
				Assert.Equal(e.ToString(), string.Concat(lines.Skip(1)).Replace("->", ""));
			}
		}
	}
}
