using System;
using Microsoft.Win32;

namespace EvveVex.Executive.RuntimeSupport
{
	/// <summary>
	/// A store of log messages; LogDataStoreBase implements it and documents each member.
	/// </summary>
	public interface ILogDataStore : IDisposable
	{
		Boolean Exists( String folderName, String storageName );
		void Create( String folderName, String storageName, Boolean overwriteIfExists );
		void Load( String folderName, String storageName, Boolean createIfNotExist, Boolean repairIfBroken = true );
		void LoadFromFile( String fullFileName, Boolean createIfNotExist, Boolean repairIfBroken = true );
		void Save();
		void Close();
		Boolean IsOpen();
		void Delete( String folderName, String storageName );
		Boolean IsPaused();
		Boolean IsConsistent();
		void Repair( String folderName, String storageName );
		void Backup();
		void ForceBackup( String folderName, String storageName, String localMachineId, String localMachineName, UInt64 lastSequenceNumber );
		void ForceMachineInfo( String forMachineId, String machineName, UInt64 lastSequenceNumber );
		void Pause();
		void Resume();
		/// <summary>Interrupts a long operation being executed on the storage.</summary>
		void Interrupt();
		String GetFullName();
		LoggerMachineInfo[] GetMachinesInfo( String[] machineIds, Boolean includeEmptyMachineId );
		Boolean AddNewLogMessage( LogMessage message );
		Int32 AddNewLogMessages( LogMessage[] messages );
		LogMessage[] AddLogMessages( LogMessage[] messages, Boolean updateExisting );
		Boolean UpdateExistingLogMessage( LogMessage message );
		Int32 UpdateExistingLogMessages( LogMessage[] messages );
		LogMessage[] UpdateLogMessages( LogMessage[] messages, Boolean addNonExisting );
		UInt64 GetLastSequenceNumber( String forMachineId );
		LogMessageId[] GetLastAcknowledgedIds();
		LogMessageId[] AcknowledgeMessages( LogMessageId[] messageIds );
		DateTime[] GetMessagesTimeRange( LogFilterExpression[] filter );
		Int32 GetMessageCount( LogFilterExpression[] filter, Boolean unacknowledgedOnly );
		LogMessage[] GetMessages( LogFilterExpression[] filter, Boolean unacknowledgedOnly, LogSortCriteria[] sortingBy, Int32 startIndex, Int32 limit );
		LoggerMessageSequence[] GetMessageSequences( LoggerSequenceRange[] machineSeqNums );
		LoggerMessageIdStatistics[] GetMostFrequentMessages( Int32 limit );
		Int32 SearchNext( LogFilterExpression[] filter, LogSortCriteria[] sortBy, LogMessageId currentLogMessageId, String searchString, out LogMessage logMessageFound );
		Int32 SearchPrevious( LogFilterExpression[] filter, LogSortCriteria[] sortBy, LogMessageId currentLogMessageId, String searchString, out LogMessage logMessageFound );
		TimeZoneInfo GetLastTimeZoneInfo();
		TimeZoneInfo GetTimeZoneInfoAt( DateTime utcTime );
		LoggerTimeZones[] GetTimeZoneHistory();
		Boolean AddTimeZoneInfo( TimeZoneInfo tzi, DateTime utcTimeOfChange );
	}

	/// <summary>
	/// Receives every logged message synchronously, on the thread that logs it.
	/// </summary>
	public interface ILogSyncListener : IDisposable
	{
		/// <param name="externalStackDepth">Frames between this call and the code that logged.</param>
		/// <param name="args">The arguments as given.</param>
		/// <param name="messageArgs">The arguments rendered as strings.</param>
		void OnNewLogMessage( int externalStackDepth, LogLevel logLevel, DateTime timeStamp, LogSource[] sources, LogVisibility visibility,
			bool highPriority, string messageStringId, object[] args, string[] messageArgs );
	}

	/// <summary>
	/// The program's side of the logger, linked by Logger.LinkLogAgent: it names the machine, the
	/// store and the registry key that keeps the sequence numbers, and receives the stored
	/// messages and status changes.
	/// </summary>
	public interface ILogAgent
	{
		/// <summary>Id of this machine, a GUID string; messages are numbered per machine.</summary>
		string MachineId { get; }
		LogDataStoreConfiguration DataStoreConfiguration { get; }
		/// <summary>An open store to use, or null to let the logger open the configured one.</summary>
		ILogDataStore DataStore { get; }
		/// <summary>The key where the next free sequence number is kept, or null; the caller disposes it.</summary>
		RegistryKey GetRegistryKey();
		/// <summary>Receives the messages just stored; returns true when it took them.</summary>
		bool SendLogMessages( LogMessage[] messages );
		void SendLogStatus( LogStatus[] statusHistory );
	}
}
