using System;

namespace EvveVex.Executive.RuntimeSupport
{
	/// <summary>
	/// The log data store over SQL Server Compact, the logger's default store. A shell until the store is written.
	/// </summary>
	public class LogDataStoreSqlCompact : LogDataStoreBase
	{
		protected override Boolean ExistsInternal( String folderName, String storageName ) { throw new NotImplementedException(); }
		protected override void DeleteInternal( String folderName, String storageName ) { throw new NotImplementedException(); }
		protected override void RenameInternal( String folderName, String oldStorageName, String newStorageName ) { throw new NotImplementedException(); }
		protected override void CreateInternal( String folderName, String storageName, Boolean overwriteIfExists, ServerInfo[] oldServersInfo ) { throw new NotImplementedException(); }
		protected override void LoadInternal( String folderName, String storageName, Boolean resetName, Boolean createIfNotExist, Boolean repairIfBroken ) { throw new NotImplementedException(); }
		protected override void LoadFromFileInternal( String fullFileName, Boolean resetName, Boolean createIfNotExist, Boolean repairIfBroken ) { throw new NotImplementedException(); }
		protected override void SaveInternal( ) { throw new NotImplementedException(); }
		protected override void CloseInternal( Boolean resetName ) { throw new NotImplementedException(); }
		protected override Boolean IsOpenInternal( ) { throw new NotImplementedException(); }
		protected override void RepairInternal( String folderName, String storageName ) { throw new NotImplementedException(); }
		protected override void SetServerInfoInternal( ServerInfo si ) { throw new NotImplementedException(); }
		protected override String GetFullNameInternal( ) { throw new NotImplementedException(); }
		protected override String[] GetMachineIdsInternal( Boolean includeEmptyId ) { throw new NotImplementedException(); }
		protected override LoggerMachineInfo[] GetMachinesInfoInternal( String[] machineIds, Boolean includeEmptyMachineId ) { throw new NotImplementedException(); }
		protected override LogMessage GetFirstMessageInternal( String forMachineId ) { throw new NotImplementedException(); }
		protected override LogMessage GetLastMessageInternal( String forMachineId ) { throw new NotImplementedException(); }
		protected override UInt64 GetLastSequenceNumberInternal( String forMachineId ) { throw new NotImplementedException(); }
		protected override LogMessageId[] GetLastAcknowledgedIdsInternal( ) { throw new NotImplementedException(); }
		protected override LogMessageId[] AcknowledgeIdsInternal( LogMessageId[] messageIds ) { throw new NotImplementedException(); }
		protected override DateTime[] GetMessagesTimeRangeInternal( LogFilterExpression[] filter ) { throw new NotImplementedException(); }
		protected override Int32 GetMessageCountInternal( LogFilterExpression[] filter, Boolean unacknowledgedOnly ) { throw new NotImplementedException(); }
		protected override LogMessage[] GetMessagesInternal( LogFilterExpression[] filter, Boolean unacknowledgedOnly, LogSortCriteria[] sortingBy, Int32 startIndex, Int32 limit ) { throw new NotImplementedException(); }
		protected override LogMessage[] GetMessageSequenceInternal( String forMachineId, UInt64 firstSequenceNumber, UInt64 lastSequenceNumber ) { throw new NotImplementedException(); }
		protected override LoggerMessageIdStatistics[] GetMostFrequentMessagesInternal( Int32 limit ) { throw new NotImplementedException(); }
		protected override Int32 SearchNextInternal( LogFilterExpression[] filter, LogSortCriteria[] sortBy, LogMessageId currentLogMessageId, String searchString, out LogMessage logMessageFound ) { throw new NotImplementedException(); }
		protected override Int32 SearchPreviousInternal( LogFilterExpression[] filter, LogSortCriteria[] sortBy, LogMessageId currentLogMessageId, String searchString, out LogMessage logMessageFound ) { throw new NotImplementedException(); }
		protected override TimeZoneInfo GetLastTimeZoneInfoInternal( ) { throw new NotImplementedException(); }
		protected override TimeZoneInfo GetTimeZoneInfoAtInternal( DateTime utcTime ) { throw new NotImplementedException(); }
		protected override LoggerTimeZones[] GetTimeZoneHistoryInternal( ) { throw new NotImplementedException(); }
		protected override Boolean AddTimeZoneInfoInternal( TimeZoneInfo tzi, DateTime utcTimeOfChange ) { throw new NotImplementedException(); }
		protected override Boolean ShouldBackup( LogMessage[] newMessages ) { throw new NotImplementedException(); }
		protected override LogErrors AddLogMessageInternal( LogMessage message ) { throw new NotImplementedException(); }
		protected override LogErrors UpdateLogMessageInternal( LogMessage message ) { throw new NotImplementedException(); }
	}
}
