/*
 * Tests LogDataStoreSqlCompact, the SQL Server Compact log store, through its public lifecycle,
 * write, acknowledgement, time-zone, query and consistency calls. A further test runs a Logger
 * that builds that store itself. Each LogDataStoreTests test gets its own store object and a
 * unique temp folder. Dispose closes the store before deleting the folder, so no file is held
 * open. Msg builds messages that vary only in sequence number, text, level, minute and machine,
 * with message data "d" plus the number, so results can be checked by number.
 * LogDataStoreLoggerTests joins the shared Logger collection and resets the static Logger before
 * and after.
 */
using System;
using System.Data.SqlServerCe;
using System.IO;
using System.Linq;
using EvveVex.Executive;
using EvveVex.Executive.RuntimeSupport;
using Microsoft.Win32;
using Xunit;

namespace EvveVex.Tests
{
	/// <summary>The SQL Server Compact store, each test on its own store in a temp folder.</summary>
	public sealed class LogDataStoreTests : IDisposable
	{
		/// <summary>
		/// Default machine id for Msg; tests that need a second machine pass "m2".
		/// </summary>
		const string Machine = "11111111-1111-1111-1111-111111111111";
		/// <summary>
		/// xUnit creates a new instance for each test, so each test gets a folder of its own and
		/// never shares a store file.
		/// </summary>
		readonly string mFolder = Path.Combine(Path.GetTempPath(), "EvveVexStore-" + Guid.NewGuid().ToString("N"));
		readonly LogDataStoreSqlCompact mStore = new LogDataStoreSqlCompact();

		/// <summary>
		/// The timestamp is a fixed UTC hour plus the given minute, so the minute sets time order
		/// independently of sequence number. The text's {0} is filled from MessageData.
		/// </summary>
		static LogMessage Msg(ulong sequenceNumber, string text = "disk {0}", LogLevel level = LogLevel.Info, int minute = 0, string machine = Machine)
		{
			return LogMessageSupport.CreateLogMessage(new DateTime(2020, 1, 1, 0, minute, 0, DateTimeKind.Utc), machine, "host", sequenceNumber,
				level, LogVisibility.Trace, false, text, new[] { "d" + sequenceNumber }, "uid", "user", "caller",
				new[] { new LogSource("src", LogSourceType.Generic, "Source") });
		}

		static LogFilterExpression Filter(LogMessageField field, LogFilterOperator op, object value)
		{
			return new LogFilterExpression(field, op, value);
		}

		ulong[] Numbers(LogMessage[] messages)
		{
			return messages.Select(m => m.Id.SequenceNumber).ToArray();
		}

		public void Dispose()
		{
			mStore.Dispose();
			// Deleting can fail while files are still locked, so the exception is swallowed and
			// cleanup does not fail a test.
			try { Directory.Delete(mFolder, true); } catch { }
		}

		[Fact]
		public void LifecycleCreatesLoadsPausesResumesAndDeletes()
		{
			// Load with createIfNotExist false throws FileNotFoundException for a missing store;
			// with true it creates log.sdf in the folder and opens it.
			Assert.Throws<FileNotFoundException>(() => mStore.Load(mFolder, "log", false));
			Assert.False(mStore.Exists(mFolder, "log"));
			mStore.Load(mFolder, "log", true);
			Assert.True(mStore.IsOpen());
			Assert.True(mStore.Exists(mFolder, "log"));
			Assert.True(mStore.AddNewLogMessage(Msg(1)));
			mStore.Save();
			mStore.Close();
			Assert.False(mStore.IsOpen());
			// After Close the name is cleared, so GetFullName returns null.
			Assert.Null(mStore.GetFullName());

			// LoadFromFile opens the store by full path. After Repair, the message written before
			// closing is still readable with its data and its source.
			mStore.LoadFromFile(Path.Combine(mFolder, "log.sdf"), false);
			mStore.Repair(mFolder, "log");
			var message = mStore.GetMessages(null, false, null, 0, 10).Single();
			Assert.Equal(new[] { "d1" }, message.MessageData);
			Assert.Equal("Source", message.Sources.Single().Caption);
			Assert.Equal(LogSourceType.Generic, message.Sources.Single().SourceType);
			Assert.True(mStore.IsConsistent());

			// A paused store is closed and refuses reads and writes until it is resumed.
			mStore.Pause();
			Assert.True(mStore.IsPaused());
			Assert.False(mStore.IsOpen());
			Assert.Throws<LoggingStoragePausedException>(() => mStore.AddNewLogMessage(Msg(2)));
			Assert.Throws<LoggingStoragePausedException>(() => mStore.GetMessageCount(null, false));
			mStore.Resume();
			Assert.True(mStore.AddNewLogMessage(Msg(2)));
			Assert.Equal(2, mStore.GetMessageCount(null, false));

			// Create with overwrite replaces the existing file with an empty store.
			mStore.Create(mFolder, "log", true);
			Assert.Equal(0, mStore.GetMessageCount(null, false));
			mStore.Delete(mFolder, "log");
			Assert.False(mStore.IsOpen());
			Assert.False(mStore.Exists(mFolder, "log"));
		}

		[Fact]
		public void BrokenFileIsRefusedAndForceBackupSetsItAside()
		{
			Directory.CreateDirectory(mFolder);
			File.WriteAllText(Path.Combine(mFolder, "log.sdf"), new string('x', 4096));
			// A file of 4096 'x' characters is not a database. With repair turned off Load raises
			// InvalidDataException; the three-argument call lets a SqlCeException through. Both
			// leave the store closed.
			Assert.Throws<InvalidDataException>(() => mStore.Load(mFolder, "log", true, false));
			Assert.Throws<SqlCeException>(() => mStore.Load(mFolder, "log", true));
			Assert.False(mStore.IsOpen());

			// ForceBackup sets the broken file aside under a second log*.sdf name, then opens a
			// new empty store with the machine's last sequence number seeded to 41.
			mStore.ForceBackup(mFolder, "log", Machine, "host", 41);
			Assert.True(mStore.IsOpen());
			Assert.Equal(2, Directory.GetFiles(mFolder, "log*.sdf").Length);
			Assert.Equal(41UL, mStore.GetLastSequenceNumber(Machine));
			Assert.Equal(0, mStore.GetMessageCount(null, false));
		}

		[Fact]
		public void FileOverTheSizeLimitIsBackedUpAndNumbersCarryOn()
		{
			mStore.Create(mFolder, "log", false);
			Assert.Equal(2, mStore.AddNewLogMessages(new[] { Msg(1), Msg(2) }));
			Assert.Single(Directory.GetFiles(mFolder));
			// A limit equal to the current file size makes the next write exceed it, which
			// triggers an automatic backup before message 3 is stored.
			mStore.MaxDatabaseSize = new FileInfo(mStore.GetFullName()).Length;

			Assert.True(mStore.AddNewLogMessage(Msg(3)));
			Assert.Equal(2, Directory.GetFiles(mFolder, "log*.sdf").Length);
			// The new store keeps the original name, the old file becomes the second log*.sdf, and
			// message 3 is the only one in the new file.
			Assert.Equal(Path.Combine(mFolder, "log.sdf"), mStore.GetFullName());
			Assert.Equal(new ulong[] { 3 }, Numbers(mStore.GetMessages(null, false, null, 0, 10)));
			Assert.Equal(3UL, mStore.GetLastSequenceNumber(Machine));
			// The old file's numbers count as acknowledged in the new one.
			Assert.Equal(2UL, mStore.GetLastAcknowledgedIds().Single().SequenceNumber);
			// With 2 as the acknowledged mark, message 3 alone counts as unacknowledged.
			Assert.Equal(1, mStore.GetMessageCount(null, true));
		}

		[Fact]
		public void WritesAddUpdateAndReportTheMessagesTheyMiss()
		{
			mStore.Create(mFolder, "log", false);
			Assert.Equal(2, mStore.AddNewLogMessages(new[] { Msg(1), Msg(2) }));
			// AddNewLogMessage refuses an id that already exists and returns false.
			Assert.False(mStore.AddNewLogMessage(Msg(2, "again")));

			// AddLogMessages returns the messages it did not write. With overwrite true, 2 is
			// replaced and 3 added, so none come back; with false, the existing 3 is returned and
			// keeps its text.
			Assert.Empty(mStore.AddLogMessages(new[] { Msg(2, "changed"), Msg(3) }, true));
			Assert.Single(mStore.AddLogMessages(new[] { Msg(3, "kept") }, false));
			Assert.True(mStore.UpdateExistingLogMessage(Msg(1, "updated", LogLevel.Error)));
			// UpdateExistingLogMessage returns false for an id not in the store and does not add
			// it.
			Assert.False(mStore.UpdateExistingLogMessage(Msg(9)));
			// Updating stops at the first message that does not exist.
			Assert.Equal(1, mStore.UpdateExistingLogMessages(new[] { Msg(3, "third"), Msg(9), Msg(2) }));
			// UpdateLogMessages returns the missing messages when told not to add them. When told
			// to add them, it adds them and returns none.
			Assert.Single(mStore.UpdateLogMessages(new[] { Msg(9) }, false));
			Assert.Empty(mStore.UpdateLogMessages(new[] { Msg(9, "added") }, true));

			// Ascending by sequence number the order is 1, 2, 3, 9, showing each message's final
			// text.
			var messages = mStore.GetMessages(null, false, new[] { new LogSortCriteria(LogMessageField.SequenceNumber, false) }, 0, 10);
			Assert.Equal(new[] { "updated", "changed", "third", "added" }, messages.Select(m => m.MessageText));
			Assert.Equal(LogLevel.Error, messages[0].Level);
		}

		[Fact]
		public void AcknowledgementsServerInfoAndTimeZonesAreKept()
		{
			mStore.Create(mFolder, "log", false);
			mStore.AddNewLogMessages(new[] { Msg(1), Msg(2), Msg(3) });
			// Only ids that were acknowledged come back; 100 does not exist and is left out.
			var acknowledged = mStore.AcknowledgeMessages(new[] { new LogMessageId(Machine, "host", 2), new LogMessageId(Machine, "host", 100) });
			Assert.Equal(2UL, acknowledged.Single().SequenceNumber);
			// Acknowledging 1 after 2 leaves the mark at 2, so the mark does not move backwards.
			mStore.AcknowledgeMessages(new[] { new LogMessageId(Machine, "host", 1) });
			Assert.Equal(2UL, mStore.GetLastAcknowledgedIds().Single().SequenceNumber);
			// Only 3 lies past the mark, so the unacknowledged-only query returns just 3.
			Assert.Equal(new ulong[] { 3 }, Numbers(mStore.GetMessages(null, true, null, 0, 10)));

			// ForceMachineInfo records a machine with its name and last sequence number without
			// any message from it.
			mStore.ForceMachineInfo("m2", "host2", 70);
			var machines = mStore.GetMachinesInfo(null, false).OrderBy(m => m.MachineId).ToArray();
			Assert.Equal(new[] { Machine, "m2" }, machines.Select(m => m.MachineId));
			Assert.Equal(new ulong[] { 3, 70 }, machines.Select(m => m.LastSequenceNumber));
			Assert.Equal(2UL, machines[0].AcknowledgedSequenceNumber);
			Assert.Equal("host2", machines[1].MachineName);
			// With the include flag set, the result also has an entry for
			// LogMessageSupport.EmptyId.
			Assert.Contains(LogMessageSupport.EmptyId, mStore.GetMachinesInfo(null, true).Select(m => m.MachineId));

			var zone = TimeZoneInfo.CreateCustomTimeZone("Test+1", TimeSpan.FromHours(1), "Test+1", "Test+1");
			var start = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
			Assert.False(mStore.AddTimeZoneInfo(zone, start));
			Assert.True(mStore.AddTimeZoneInfo(zone, start.AddDays(1)));
			Assert.False(mStore.AddTimeZoneInfo(TimeZoneInfo.Utc, start.AddDays(2)));
			Assert.Equal(2, mStore.GetTimeZoneHistory().Length);
			// A day before start no zone is known, so GetTimeZoneInfoAt returns null.
			Assert.Null(mStore.GetTimeZoneInfoAt(start.AddDays(-1)));
			Assert.Equal("Test+1", mStore.GetTimeZoneInfoAt(start.AddDays(1)).Id);
			Assert.Equal(TimeZoneInfo.Utc.Id, mStore.GetLastTimeZoneInfo().Id);
		}

		[Fact]
		public void QueriesFilterSortPageAndSearch()
		{
			mStore.Create(mFolder, "log", false);
			mStore.AddNewLogMessages(new[]
			{
				Msg(1, minute: 1), Msg(2, "copy failed", LogLevel.Error, 2), Msg(3, minute: 3),
				Msg(4, level: LogLevel.Warning, minute: 4), Msg(5, "copy failed", LogLevel.Error, 5), Msg(1, minute: 0, machine: "m2"),
			});

			// Two messages have Level Error, at minutes 2 and 5, and the time range reports their
			// first and last timestamps.
			var errors = new[] { Filter(LogMessageField.Level, LogFilterOperator.Equal, LogLevel.Error) };
			Assert.Equal(2, mStore.GetMessageCount(errors, false));
			// DateTime equality compares ticks only, so the expected values need no Kind.
			Assert.Equal(new[] { new DateTime(2020, 1, 1, 0, 2, 0), new DateTime(2020, 1, 1, 0, 5, 0) }, mStore.GetMessagesTimeRange(errors));
			// All filters must hold. Text containing "disk" leaves 1, 3, 4 and m2's 1. Later than
			// minute 0 drops m2's 1, and not Warning drops 4, leaving 1 and 3.
			var disk = new[]
			{
				Filter(LogMessageField.MessageText, LogFilterOperator.Contains, "disk"),
				Filter(LogMessageField.TimeStamp, LogFilterOperator.Greater, new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc)),
				Filter(LogMessageField.Level, LogFilterOperator.NotEqual, LogLevel.Warning),
			};
			Assert.Equal(new ulong[] { 1, 3 }, Numbers(mStore.GetMessages(disk, false, null, 0, 10)));

			// Newest first the order is 5, 4, 3, 2, 1, then m2's 1; skipping one and taking two
			// gives 4 and 3.
			var newestFirst = new[] { new LogSortCriteria(LogMessageField.TimeStamp, true) };
			Assert.Equal(new ulong[] { 4, 3 }, Numbers(mStore.GetMessages(null, false, newestFirst, 1, 2)));
			// Descending level puts the Errors 2 and 5 first, then Warning 4, then the Info
			// messages by ascending number, where a 1 leads.
			var byLevel = new[] { new LogSortCriteria(LogMessageField.Level, true), new LogSortCriteria(LogMessageField.SequenceNumber, false) };
			Assert.Equal(new ulong[] { 2, 5, 4, 1 }, Numbers(mStore.GetMessages(null, false, byLevel, 0, 4)));
			// With no sort criteria m2's message at minute 0 comes first, ahead of the default
			// machine's 1 at minute 1.
			Assert.Equal(new[] { "m2", Machine }, mStore.GetMessages(null, false, null, 0, 2).Select(m => m.Id.MachineId));

			// Ranges include both ends: 2 to 4 yields three messages, while m2 has nothing from 5
			// to 9.
			var sequence = mStore.GetMessageSequences(new[] { new LoggerSequenceRange(Machine, 2, 4), new LoggerSequenceRange("m2", 5, 9) });
			Assert.Equal(new ulong[] { 2, 3, 4 }, Numbers(sequence[0].Messages));
			Assert.Empty(sequence[1].Messages);
			// "disk {0}" is used by four messages, m2's included.
			var frequent = mStore.GetMostFrequentMessages(1).Single();
			Assert.Equal("disk {0}", frequent.MessageText);
			Assert.Equal(4, frequent.Count);
			Assert.Equal(5UL, mStore.GetLastSequenceNumber(Machine));
			Assert.Equal(1UL, mStore.GetLastSequenceNumber("m2"));

			// Time order: m2's 1, then 1 to 5.
			LogMessage found;
			// From 1, at position 1, a search ignoring case finds 2 at position 2. SearchPrevious
			// from 5 finds "d4" in message 4's data at position 4.
			Assert.Equal(2, mStore.SearchNext(null, null, new LogMessageId(Machine, null, 1), "FAILED", out found));
			Assert.Equal(2UL, found.Id.SequenceNumber);
			Assert.Equal(4, mStore.SearchPrevious(null, null, new LogMessageId(Machine, null, 5), "d4", out found));
			// Nothing after 5 matches, so the result is -1 and found is null.
			Assert.Equal(-1, mStore.SearchNext(null, null, new LogMessageId(Machine, null, 5), "failed", out found));
			Assert.Null(found);
			// Within the two Errors, a search with no current message starts from the end and
			// finds 5 at position 1.
			Assert.Equal(1, mStore.SearchPrevious(errors, null, null, "copy", out found));
			Assert.Equal(5UL, found.Id.SequenceNumber);
		}

		[Fact]
		public void IsConsistentFindsAHoleInAMachinesNumbers()
		{
			mStore.Create(mFolder, "log", false);
			// A machine's numbers need not start at 1: 7 to 9 and m2's lone 1 are consistent.
			mStore.AddNewLogMessages(new[] { Msg(7), Msg(8), Msg(9), Msg(1, machine: "m2") });
			Assert.True(mStore.IsConsistent());
			// m2 jumping from 1 to 11 leaves a gap.
			mStore.AddNewLogMessage(Msg(11, machine: "m2"));
			Assert.False(mStore.IsConsistent());
		}
	}

	[Collection("Logger")]
	public class LogDataStoreLoggerTests
	{
		[Fact]
		public void LoggerWithTheDefaultStoreTypeKeepsMessagesInASqlCompactFile()
		{
			// The agent hands in no store, only a Default-type configuration, so the Logger builds
			// a SQL Compact store at the configured path plus ".sdf".
			LoggerFixture.Reset();
			var configuration = new LogDataStoreConfiguration(Path.Combine(LoggerFixture.Folder, "default-store"), LogDataStoreType.Default);
			var agent = new Agent(null, configuration);
			Logger.LinkLogAgent(agent);
			try
			{
				var store = Assert.IsType<LogDataStoreSqlCompact>(Logger.DataStore);
				Assert.Equal(Path.Combine(LoggerFixture.Folder, "default-store.sdf"), store.GetFullName());
				var source = new LogSource("LogDataStoreTests");
				Logger.LogInfo(source, "stored {0}", 1);
				Logger.LogWarning(source, "stored {0}", 2);
				var stored = new[] { new LogFilterExpression(LogMessageField.MessageText, LogFilterOperator.Equal, "stored {0}") };
				// The Logger's pump thread stores the messages, so the test polls for up to ten
				// seconds until both arrive.
				LoggingTests.WaitFor(() => store.GetMessageCount(stored, false) == 2);
				var messages = store.GetMessages(stored, false, null, 0, 10);
				Assert.Equal(new[] { "1", "2" }, messages.SelectMany(m => m.MessageData));
				Assert.All(messages, m => Assert.Equal(agent.MachineId, m.Id.MachineId));
				Assert.True(store.IsConsistent());
			}
			finally
			{
				Logger.UnlinkLogAgent();
				// Removes the agent's HKCU key without throwing when it is absent.
				Registry.CurrentUser.DeleteSubKeyTree(Agent.KEY, false);
				LoggerFixture.Reset();
			}
		}
	}
}
