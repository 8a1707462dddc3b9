/*
 * Stands in for a log data store without keeping anything. Creating or loading only records a name
 * and sets an open flag, and closing clears the flag. Messages are accepted and dropped, updates
 * report that the message does not exist, and queries return null, 0, -1 or empty arrays. The one
 * exception is the id list, which may hold the empty id.
 */
using System;
using System.IO;

namespace EvveVex.Executive.RuntimeSupport
{
	/// <summary>
	/// The stub log data store, for <see cref="LogDataStoreType.Stub"/>: it opens and closes like a
	/// store and takes every message, but keeps nothing, so every query finds nothing.
	/// </summary>
	public class LogDataStoreStub : LogDataStoreBase
	{
		/// <summary>
		/// The name given by the last create or load, kept through a close unless resetName is set.
		/// </summary>
		private String mFullName;
		/// <summary>
		/// Set by create and load, cleared by close, and reported by IsOpenInternal.
		/// </summary>
		private Boolean mIsOpen;

		/// <summary>
		/// No storage is ever reported as existing, whatever the folder and name.
		/// </summary>
		protected override Boolean ExistsInternal( String folderName, String storageName ) { return false; }
		protected override void DeleteInternal( String folderName, String storageName ) { }
		protected override void RenameInternal( String folderName, String oldStorageName, String newStorageName ) { }
		/// <summary>
		/// The full name is the folder and storage name combined, with no extension;
		/// overwriteIfExists and oldServersInfo are ignored.
		/// </summary>
		protected override void CreateInternal( String folderName, String storageName, Boolean overwriteIfExists, ServerInfo[] oldServersInfo ) { Open( Path.Combine( folderName, storageName ) ); }
		protected override void LoadInternal( String folderName, String storageName, Boolean resetName, Boolean createIfNotExist, Boolean repairIfBroken ) { Open( Path.Combine( folderName, storageName ) ); }
		/// <summary>
		/// Opens whether or not the file exists; the create and repair flags are ignored.
		/// </summary>
		protected override void LoadFromFileInternal( String fullFileName, Boolean resetName, Boolean createIfNotExist, Boolean repairIfBroken ) { Open( fullFileName ); }
		protected override void SaveInternal( ) { }
		protected override void CloseInternal( Boolean resetName ) { mIsOpen = false; mFullName = resetName ? null : mFullName; }
		protected override Boolean IsOpenInternal( ) { return mIsOpen; }
		protected override void RepairInternal( String folderName, String storageName ) { }
		protected override void SetServerInfoInternal( ServerInfo si ) { }
		protected override String GetFullNameInternal( ) { return mFullName; }
		/// <summary>
		/// The empty id is the only id ever listed, and only when it is asked for.
		/// </summary>
		protected override String[] GetMachineIdsInternal( Boolean includeEmptyId ) { return includeEmptyId ? new String[] { LogMessageSupport.EmptyId } : new String[ 0 ]; }
		protected override LoggerMachineInfo[] GetMachinesInfoInternal( String[] machineIds, Boolean includeEmptyMachineId ) { return new LoggerMachineInfo[ 0 ]; }
		protected override LogMessage GetFirstMessageInternal( String forMachineId ) { return null; }
		protected override LogMessage GetLastMessageInternal( String forMachineId ) { return null; }
		protected override UInt64 GetLastSequenceNumberInternal( String forMachineId ) { return 0UL; }
		protected override LogMessageId[] GetLastAcknowledgedIdsInternal( ) { return new LogMessageId[ 0 ]; }
		/// <summary>
		/// No id is reported as acknowledged, because no message is stored.
		/// </summary>
		protected override LogMessageId[] AcknowledgeIdsInternal( LogMessageId[] messageIds ) { return new LogMessageId[ 0 ]; }
		protected override DateTime[] GetMessagesTimeRangeInternal( LogFilterExpression[] filter ) { return new DateTime[ 0 ]; }
		protected override Int32 GetMessageCountInternal( LogFilterExpression[] filter, Boolean unacknowledgedOnly ) { return 0; }
		protected override LogMessage[] GetMessagesInternal( LogFilterExpression[] filter, Boolean unacknowledgedOnly, LogSortCriteria[] sortingBy, Int32 startIndex, Int32 limit ) { return new LogMessage[ 0 ]; }
		protected override LogMessage[] GetMessageSequenceInternal( String forMachineId, UInt64 firstSequenceNumber, UInt64 lastSequenceNumber ) { return new LogMessage[ 0 ]; }
		protected override LoggerMessageIdStatistics[] GetMostFrequentMessagesInternal( Int32 limit ) { return new LoggerMessageIdStatistics[ 0 ]; }
		protected override Int32 SearchNextInternal( LogFilterExpression[] filter, LogSortCriteria[] sortBy, LogMessageId currentLogMessageId, String searchString, out LogMessage logMessageFound ) { logMessageFound = null; return -1; }
		protected override Int32 SearchPreviousInternal( LogFilterExpression[] filter, LogSortCriteria[] sortBy, LogMessageId currentLogMessageId, String searchString, out LogMessage logMessageFound ) { logMessageFound = null; return -1; }
		protected override TimeZoneInfo GetLastTimeZoneInfoInternal( ) { return null; }
		protected override TimeZoneInfo GetTimeZoneInfoAtInternal( DateTime utcTime ) { return null; }
		protected override LoggerTimeZones[] GetTimeZoneHistoryInternal( ) { return new LoggerTimeZones[ 0 ]; }
		/// <summary>
		/// Returns false, the value the SQL store gives after adding a zone, although nothing is
		/// kept.
		/// </summary>
		protected override Boolean AddTimeZoneInfoInternal( TimeZoneInfo tzi, DateTime utcTimeOfChange ) { return false; }
		protected override Boolean ShouldBackup( LogMessage[] newMessages ) { return false; }
		/// <summary>
		/// Reports success so that writers go on, but the message is dropped.
		/// </summary>
		protected override LogErrors AddLogMessageInternal( LogMessage message ) { return LogErrors.Success; }
		/// <summary>
		/// Every update finds no message, since none is kept.
		/// </summary>
		protected override LogErrors UpdateLogMessageInternal( LogMessage message ) { return LogErrors.MessageDoesNotExist; }

		/// <summary>
		/// Shared by create and both loads.
		/// </summary>
		private void Open( String fullName )
		{
			mFullName = fullName;
			mIsOpen = true;
		}
	}
}
