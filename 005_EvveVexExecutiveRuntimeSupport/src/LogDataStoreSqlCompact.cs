/*
 * Keeps log messages, each machine's sequence bookkeeping and the time-zone history in one SQL
 * Server Compact database file, behind the overrides of LogDataStoreBase. Creating or loading a
 * file opens one connection, held in mConnection, and the file's path goes into mFullName. Every
 * statement runs through Execute, ExecuteScalar or Query, and those go through CreateCommand,
 * which throws while no connection is open, so a create or load must come first. Filters and sort
 * criteria become SQL text whose column names come only from LogMessageField names, while their
 * values travel as parameters @p0, @p1 and so on. ReadMessage turns rows back into messages by
 * column positions that follow MESSAGE_COLUMNS.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlServerCe;
using System.IO;
using System.Linq;
using System.Text;

namespace EvveVex.Executive.RuntimeSupport
{
	/// <summary>
	/// The log data store over SQL Server Compact, the logger's default store. One database file,
	/// the storage name with the extension ".sdf", holds the messages, the machines that logged
	/// them with their last and acknowledged sequence numbers, and the time-zone history.
	/// </summary>
	public class LogDataStoreSqlCompact : LogDataStoreBase
	{
		private const String FILE_EXTENSION = ".sdf";
		/// <summary>Characters of the machine id column; longer values are cut.</summary>
		private const Int32 ID_LENGTH = 64;
		/// <summary>Characters of the name columns; longer values are cut.</summary>
		private const Int32 NAME_LENGTH = 256;
		/// <summary>Characters of the message text and caller columns; longer values are cut.</summary>
		private const Int32 TEXT_LENGTH = 4000;
		/// <summary>Bytes a message row takes besides its strings and data.</summary>
		private const Int32 ROW_OVERHEAD = 64;

		/// <summary>
		/// The message columns in the order of <see cref="GetMessageValues"/>; the names of
		/// <see cref="LogMessageField"/> are column names.
		/// </summary>
		private static readonly String[] MESSAGE_COLUMNS = { "MachineId", "SequenceNumber", "MachineName", "[TimeStamp]", "[Level]", "Visibility",
			"HighPriority", "MessageText", "MessageData", "UserId", "UserName", "Caller", "Sources" };

		/// <summary>Reads every message column, for <see cref="ReadMessage"/>.</summary>
		private static readonly String SELECT_MESSAGES = "SELECT " + String.Join( ", ", MESSAGE_COLUMNS ) + " FROM Messages";

		/// <summary>
		/// Run in this order by CreateFile on a new, empty database. The nvarchar sizes match
		/// ID_LENGTH, NAME_LENGTH and TEXT_LENGTH, so a change to one of those constants needs the
		/// same change here. Times are kept as DateTime ticks in bigint columns. The key of
		/// Messages is machine id plus sequence number. TimeZones has no key, so two rows may share
		/// a change time.
		/// </summary>
		private static readonly String[] SCHEMA =
		{
			"CREATE TABLE Messages (MachineId nvarchar(64) NOT NULL, SequenceNumber bigint NOT NULL, MachineName nvarchar(256), [TimeStamp] bigint NOT NULL, " +
				"[Level] int NOT NULL, Visibility int NOT NULL, HighPriority bit NOT NULL, MessageText nvarchar(4000), MessageData image, " +
				"UserId nvarchar(256), UserName nvarchar(256), Caller nvarchar(4000), Sources image, CONSTRAINT PK_Messages PRIMARY KEY (MachineId, SequenceNumber))",
			"CREATE INDEX IX_Messages_TimeStamp ON Messages ([TimeStamp])",
			"CREATE TABLE Servers (ServerId nvarchar(64) NOT NULL PRIMARY KEY, ServerName nvarchar(256), LastSequenceNumber bigint NOT NULL, AcknowledgedSequenceNumber bigint NOT NULL)",
			"CREATE TABLE TimeZones (UtcTimeOfChange bigint NOT NULL, TimeZone ntext NOT NULL)",
		};

		/// <summary>Selects the messages acknowledged by no server yet.</summary>
		private const String UNACKNOWLEDGED = "NOT EXISTS (SELECT ServerId FROM Servers WHERE Servers.ServerId = Messages.MachineId AND Servers.AcknowledgedSequenceNumber >= Messages.SequenceNumber)";

		/// <summary>
		/// Null while the store is closed; IsOpenInternal reports this, and CreateCommand refuses
		/// to run without it.
		/// </summary>
		private SqlCeConnection mConnection;
		/// <summary>
		/// Path of the file opened last. CloseInternal keeps it unless resetName is set, and
		/// ShouldBackup reads the file size through it.
		/// </summary>
		private String mFullName;

		/// <summary>
		/// Size in bytes the database file may reach before it is backed up and started anew; SQL
		/// Server Compact's own default limit, 256 MB.
		/// </summary>
		public Int64 MaxDatabaseSize { get; set; } = 256L * 1024 * 1024;

		protected override Boolean ExistsInternal( String folderName, String storageName )
		{
			return File.Exists( GetFileName( folderName, storageName ) );
		}

		protected override void DeleteInternal( String folderName, String storageName )
		{
			File.Delete( GetFileName( folderName, storageName ) );
		}

		/// <summary>
		/// File.Move throws if a file with the new name already exists.
		/// </summary>
		protected override void RenameInternal( String folderName, String oldStorageName, String newStorageName )
		{
			File.Move( GetFileName( folderName, oldStorageName ), GetFileName( folderName, newStorageName ) );
		}

		protected override void CreateInternal( String folderName, String storageName, Boolean overwriteIfExists, ServerInfo[] oldServersInfo )
		{
			CreateFile( GetFileName( folderName, storageName ), overwriteIfExists, oldServersInfo );
		}

		protected override void LoadInternal( String folderName, String storageName, Boolean resetName, Boolean createIfNotExist, Boolean repairIfBroken )
		{
			LoadFromFileInternal( GetFileName( folderName, storageName ), resetName, createIfNotExist, repairIfBroken );
		}

		/// <summary>
		/// Closes any open database first, so a failure further down leaves the store closed. A
		/// missing file is created empty when createIfNotExist allows it. An existing file is
		/// verified and, if it is broken and repairIfBroken is set, repaired in place before it is
		/// opened.
		/// </summary>
		protected override void LoadFromFileInternal( String fullFileName, Boolean resetName, Boolean createIfNotExist, Boolean repairIfBroken )
		{
			CloseInternal( resetName );
			if ( !File.Exists( fullFileName ) )
			{
				if ( !createIfNotExist )
				{
					throw new FileNotFoundException( "The log storage does not exist.", fullFileName );
				}

				// A file made here has no earlier machines to carry over, hence the null.
				CreateFile( fullFileName, false, null );
				return;
			}

			using ( SqlCeEngine engine = new SqlCeEngine( GetConnectionString( fullFileName ) ) )
			{
				if ( !engine.Verify( ) )
				{
					if ( !repairIfBroken )
					{
						throw new InvalidDataException( "The log storage is broken: " + fullFileName );
					}

					// RecoverAllOrFail throws rather than drop damaged rows, so a repair that
					// cannot keep every row makes the load fail.
					engine.Repair( null, RepairOption.RecoverAllOrFail );
				}
			}

			Open( fullFileName );
			try
			{
				// A database without this store's tables is no log storage.
				ExecuteScalar( "SELECT COUNT(*) FROM Servers" );
			}
			catch ( Exception )
			{
				// Closes again so that a database without these tables is not left open as the
				// store; the error then goes on to the caller.
				CloseInternal( resetName );
				throw;
			}
		}

		protected override void SaveInternal( )
		{
			// Every statement is committed as it runs; nothing is left to write.
		}

		/// <summary>
		/// Only the connection is dropped unless resetName is set, so GetFullNameInternal can still
		/// report the last file.
		/// </summary>
		protected override void CloseInternal( Boolean resetName )
		{
			if ( mConnection != null )
			{
				mConnection.Dispose( );
				mConnection = null;
			}

			if ( resetName )
			{
				mFullName = null;
			}
		}

		protected override Boolean IsOpenInternal( )
		{
			return ( mConnection != null );
		}

		protected override void RepairInternal( String folderName, String storageName )
		{
			// Works on the file by itself, through its own engine rather than the open connection,
			// with the same RecoverAllOrFail rule as loading.
			using ( SqlCeEngine engine = new SqlCeEngine( GetConnectionString( GetFileName( folderName, storageName ) ) ) )
			{
				engine.Repair( null, RepairOption.RecoverAllOrFail );
			}
		}

		protected override void SetServerInfoInternal( ServerInfo si )
		{
			Object[] values = { Cut( si.ServerId, ID_LENGTH ), Cut( si.ServerName, NAME_LENGTH ), (Int64)si.LastSequenceNumber, (Int64)si.AcknowledgedSequenceNumber };
			if ( Execute( "UPDATE Servers SET ServerName = @p1, LastSequenceNumber = @p2, AcknowledgedSequenceNumber = @p3 WHERE ServerId = @p0", values ) == 0 )
			{
				Execute( "INSERT INTO Servers (ServerId, ServerName, LastSequenceNumber, AcknowledgedSequenceNumber) VALUES (@p0, @p1, @p2, @p3)", values );
			}
		}

		protected override String GetFullNameInternal( )
		{
			return mFullName;
		}

		protected override String[] GetMachineIdsInternal( Boolean includeEmptyId )
		{
			// UNION drops duplicates, so each id appears once, whether it has messages, a Servers
			// row, or both.
			String[] ids = Query( "SELECT MachineId FROM Messages UNION SELECT ServerId FROM Servers", r => r.GetString( 0 ) ).ToArray( );
			// With includeEmptyId the list goes through AppendEmptyIdIfNotPresent; without it,
			// LogMessageSupport.EmptyId is filtered out.
			return includeEmptyId ? AppendEmptyIdIfNotPresent( ids ) : ids.Where( id => id != LogMessageSupport.EmptyId ).ToArray( );
		}

		/// <summary>
		/// A null id list stands for every known machine. For each machine the name comes from
		/// Servers or, when that is missing or empty, from its newest message. The last number is
		/// the larger of the Messages and Servers values. The acknowledged number is 0 when there
		/// is no Servers row.
		/// </summary>
		protected override LoggerMachineInfo[] GetMachinesInfoInternal( String[] machineIds, Boolean includeEmptyMachineId )
		{
			if ( machineIds == null )
			{
				machineIds = GetMachineIdsInternal( includeEmptyMachineId );
			}
			else if ( includeEmptyMachineId )
			{
				machineIds = AppendEmptyIdIfNotPresent( machineIds );
			}

			List<LoggerMachineInfo> result = new List<LoggerMachineInfo>( machineIds.Length );
			foreach ( String machineId in machineIds )
			{
				// LastSequenceNumber is not read here; this ServerInfo holds 0 for it, and the
				// real value comes from GetLastSequenceNumberInternal below.
				ServerInfo server = Query( "SELECT ServerName, AcknowledgedSequenceNumber FROM Servers WHERE ServerId = @p0",
					r => new ServerInfo( machineId, GetString( r, 0 ), 0UL, (UInt64)r.GetInt64( 1 ) ), machineId ).FirstOrDefault( );
				String machineName = ( server != null ) ? server.ServerName : null;
				if ( machineName.IsNullOrEmpty( ) )
				{
					LogMessage last = GetLastMessageInternal( machineId );
					machineName = ( last != null ) ? last.Id.MachineName : machineName;
				}

				result.Add( new LoggerMachineInfo( machineId, machineName, GetLastSequenceNumberInternal( machineId ),
					( server != null ) ? server.AcknowledgedSequenceNumber : 0UL ) );
			}

			return result.ToArray( );
		}

		protected override LogMessage GetFirstMessageInternal( String forMachineId )
		{
			// For a null or empty id this is the lowest-numbered message across all machines.
			return GetMessagesOf( forMachineId, "SequenceNumber" ).FirstOrDefault( );
		}

		protected override LogMessage GetLastMessageInternal( String forMachineId )
		{
			return GetMessagesOf( forMachineId, "SequenceNumber DESC" ).FirstOrDefault( );
		}

		protected override UInt64 GetLastSequenceNumberInternal( String forMachineId )
		{
			// A new storage carries the numbers of the old one in Servers before it holds messages.
			Object lastMessage = ExecuteScalar( "SELECT MAX(SequenceNumber) FROM Messages" + MachineCondition( "MachineId", forMachineId ), forMachineId );
			// A null or empty id takes the maximum over all machines. MAX over no rows yields
			// NULL, which ToUInt64 turns into 0. For example, messages numbered up to 40 and a
			// Servers row holding 55 give 55.
			Object lastServer = ExecuteScalar( "SELECT MAX(LastSequenceNumber) FROM Servers" + MachineCondition( "ServerId", forMachineId ), forMachineId );
			return Math.Max( ToUInt64( lastMessage ), ToUInt64( lastServer ) );
		}

		protected override LogMessageId[] GetLastAcknowledgedIdsInternal( )
		{
			// Machines whose acknowledged number is 0 are left out.
			return Query( "SELECT ServerId, ServerName, AcknowledgedSequenceNumber FROM Servers WHERE AcknowledgedSequenceNumber > 0",
				r => new LogMessageId( r.GetString( 0 ), GetString( r, 1 ), (UInt64)r.GetInt64( 2 ) ) ).ToArray( );
		}

		protected override LogMessageId[] AcknowledgeIdsInternal( LogMessageId[] messageIds )
		{
			// A machine's acknowledged number covers its messages up to that number.
			List<LogMessageId> acknowledged = new List<LogMessageId>( messageIds.Length );
			foreach ( LogMessageId id in messageIds )
			{
				// An id with no stored message is skipped and left out of the result.
				if ( !MessageExists( id ) )
				{
					continue;
				}

				Object current = ExecuteScalar( "SELECT AcknowledgedSequenceNumber FROM Servers WHERE ServerId = @p0", id.MachineId );
				// No Servers row yet: one is made with last number 0 and this id's number as the
				// acknowledged one.
				if ( current == null )
				{
					SetServerInfoInternal( new ServerInfo( id.MachineId, id.MachineName, 0UL, id.SequenceNumber ) );
				}
				else if ( ToUInt64( current ) < id.SequenceNumber )
				{
					// The acknowledged number only moves forward. An older id still counts as
					// acknowledged and is returned; for example, with 20 stored, id 15 leaves 20
					// in place.
					Execute( "UPDATE Servers SET AcknowledgedSequenceNumber = @p1 WHERE ServerId = @p0", id.MachineId, (Int64)id.SequenceNumber );
				}

				acknowledged.Add( id );
			}

			return acknowledged.ToArray( );
		}

		protected override DateTime[] GetMessagesTimeRangeInternal( LogFilterExpression[] filter )
		{
			List<Object> values = new List<Object>( );
			String where = GetWhere( filter, false, values );
			// The aggregate without GROUP BY always returns exactly one row, so First finds it. On
			// an empty match both values are NULL, which gives the empty array.
			return Query( "SELECT MIN([TimeStamp]), MAX([TimeStamp]) FROM Messages" + where,
				r => r.IsDBNull( 0 ) ? new DateTime[ 0 ] : new DateTime[] { ToDateTime( r.GetInt64( 0 ) ), ToDateTime( r.GetInt64( 1 ) ) }, values.ToArray( ) ).First( );
		}

		protected override Int32 GetMessageCountInternal( LogFilterExpression[] filter, Boolean unacknowledgedOnly )
		{
			List<Object> values = new List<Object>( );
			String where = GetWhere( filter, unacknowledgedOnly, values );
			return Convert.ToInt32( ExecuteScalar( "SELECT COUNT(*) FROM Messages" + where, values.ToArray( ) ) );
		}

		protected override LogMessage[] GetMessagesInternal( LogFilterExpression[] filter, Boolean unacknowledgedOnly, LogSortCriteria[] sortingBy, Int32 startIndex, Int32 limit )
		{
			List<Object> values = new List<Object>( );
			String where = GetWhere( filter, unacknowledgedOnly, values );
			// Without sort criteria, messages come in time-stamp order. Each criterion's column
			// goes in brackets, with DESC when descending.
			String orderBy = sortingBy.IsNullOrEmpty( )
				? "[TimeStamp]"
				: String.Join( ", ", sortingBy.Select( s => "[" + GetColumn( s.Field ) + "]" + ( s.Descending ? " DESC" : String.Empty ) ) );
			// Machine and number last, so equal keys keep one order from page to page.
			String sql = SELECT_MESSAGES + where + " ORDER BY " + orderBy + ", MachineId, SequenceNumber";
			// Paging happens in memory: every matching row is read, then Skip and Take pick the
			// page. For example, startIndex 100 and limit 50 read all the rows and keep positions
			// 100 to 149.
			return Query( sql, ReadMessage, values.ToArray( ) ).Skip( startIndex ).Take( limit ).ToArray( );
		}

		protected override LogMessage[] GetMessageSequenceInternal( String forMachineId, UInt64 firstSequenceNumber, UInt64 lastSequenceNumber )
		{
			// Both bounds are inclusive. The numbers are cast to Int64 to match the bigint column.
			return Query( SELECT_MESSAGES + " WHERE MachineId = @p0 AND SequenceNumber >= @p1 AND SequenceNumber <= @p2 ORDER BY SequenceNumber",
				ReadMessage, forMachineId, (Int64)firstSequenceNumber, (Int64)lastSequenceNumber ).ToArray( );
		}

		protected override LoggerMessageIdStatistics[] GetMostFrequentMessagesInternal( Int32 limit )
		{
			// Groups by exact text, so all NULL texts form one group. Ties in count are ordered by
			// text, which keeps the order the same from call to call. All groups are read, and
			// then the first limit of them are kept.
			return Query( "SELECT MessageText, COUNT(*) FROM Messages GROUP BY MessageText ORDER BY COUNT(*) DESC, MessageText",
				r => new LoggerMessageIdStatistics( GetString( r, 0 ), Convert.ToInt32( r.GetValue( 1 ) ) ) ).Take( limit ).ToArray( );
		}

		protected override Int32 SearchNextInternal( LogFilterExpression[] filter, LogSortCriteria[] sortBy, LogMessageId currentLogMessageId, String searchString, out LogMessage logMessageFound )
		{
			return Search( filter, sortBy, currentLogMessageId, searchString, 1, out logMessageFound );
		}

		protected override Int32 SearchPreviousInternal( LogFilterExpression[] filter, LogSortCriteria[] sortBy, LogMessageId currentLogMessageId, String searchString, out LogMessage logMessageFound )
		{
			return Search( filter, sortBy, currentLogMessageId, searchString, -1, out logMessageFound );
		}

		protected override TimeZoneInfo GetLastTimeZoneInfoInternal( )
		{
			LoggerTimeZones[] history = GetTimeZoneHistoryInternal( );
			// The history is ordered by change time, so its last entry is the current zone; null
			// when there is no history.
			return ( history.Length > 0 ) ? history[ history.Length - 1 ].TimeZone : null;
		}

		protected override TimeZoneInfo GetTimeZoneInfoAtInternal( DateTime utcTime )
		{
			// The newest change at or before utcTime; null when utcTime comes before every change.
			LoggerTimeZones zone = GetTimeZoneHistoryInternal( ).LastOrDefault( z => z.UtcTimeOfChange <= utcTime );
			return ( zone != null ) ? zone.TimeZone : null;
		}

		protected override LoggerTimeZones[] GetTimeZoneHistoryInternal( )
		{
			// Times come back as UTC DateTimes built from ticks, and zones are rebuilt from
			// TimeZoneInfo's serialized string.
			return Query( "SELECT UtcTimeOfChange, TimeZone FROM TimeZones ORDER BY UtcTimeOfChange",
				r => new LoggerTimeZones( ToDateTime( r.GetInt64( 0 ) ), TimeZoneInfo.FromSerializedString( r.GetString( 1 ) ) ) ).ToArray( );
		}

		protected override Boolean AddTimeZoneInfoInternal( TimeZoneInfo tzi, DateTime utcTimeOfChange )
		{
			// A zone already in force at that time is no change.
			TimeZoneInfo current = GetTimeZoneInfoAtInternal( utcTimeOfChange );
			// Zones are compared by their serialized strings. The method returns true when nothing
			// was added and false after an insert.
			if ( ( current != null ) && ( current.ToSerializedString( ) == tzi.ToSerializedString( ) ) )
			{
				return true;
			}

			// Stores the ticks whatever the Kind of the DateTime; reading labels them UTC.
			Execute( "INSERT INTO TimeZones (UtcTimeOfChange, TimeZone) VALUES (@p0, @p1)", utcTimeOfChange.Ticks, tzi.ToSerializedString( ) );
			return false;
		}

		/// <summary>
		/// Estimates the file size after the batch: the current file length plus, for each message,
		/// ROW_OVERHEAD, its data size, and its strings limited to their column sizes. For example,
		/// a 255 MB file plus a batch estimated at 2 MB passes the 256 MB default, and the method
		/// returns true.
		/// </summary>
		protected override Boolean ShouldBackup( LogMessage[] newMessages )
		{
			// A closed store never asks for a backup, and mFullName below is read only while the
			// store is open.
			if ( !IsOpenInternal( ) )
			{
				return false;
			}

			Int64 size = new FileInfo( mFullName ).Length;
			foreach ( LogMessage msg in newMessages )
			{
				size += ROW_OVERHEAD + GetDataSizeInBytes( msg ) + GetLimitedStringSize( msg.Id.MachineName, NAME_LENGTH ) +
					GetLimitedStringSize( msg.MessageText, TEXT_LENGTH ) + GetLimitedStringSize( msg.UserId, NAME_LENGTH ) +
					GetLimitedStringSize( msg.UserName, NAME_LENGTH ) + GetLimitedStringSize( msg.Caller, TEXT_LENGTH );
			}

			return ( size > MaxDatabaseSize );
		}

		protected override LogErrors AddLogMessageInternal( LogMessage message )
		{
			// A message with the same machine id and sequence number is refused here, before the
			// INSERT would hit the primary key.
			if ( MessageExists( message.Id ) )
			{
				return LogErrors.MessageAlreadyExists;
			}

			// The parameters @p0 to @p12 follow MESSAGE_COLUMNS, which is also the order of
			// GetMessageValues.
			Execute( "INSERT INTO Messages (" + String.Join( ", ", MESSAGE_COLUMNS ) + ") VALUES (" +
				String.Join( ", ", MESSAGE_COLUMNS.Select( ( c, i ) => "@p" + i ) ) + ")", GetMessageValues( message ) );
			return LogErrors.Success;
		}

		protected override LogErrors UpdateLogMessageInternal( LogMessage message )
		{
			// The index is taken before Skip(2), so the parameter numbers keep their places in
			// MESSAGE_COLUMNS: MachineName = @p2 through Sources = @p12. The two key columns leave
			// the SET list and stay as @p0 and @p1 in the WHERE clause.
			String assignments = String.Join( ", ", MESSAGE_COLUMNS.Select( ( c, i ) => c + " = @p" + i ).Skip( 2 ) );
			Int32 updated = Execute( "UPDATE Messages SET " + assignments + " WHERE MachineId = @p0 AND SequenceNumber = @p1", GetMessageValues( message ) );
			// Zero affected rows means no message had that key.
			return ( updated == 0 ) ? LogErrors.MessageDoesNotExist : LogErrors.Success;
		}

		/// <summary>
		/// Creates the database file with this store's tables and the given machines, and keeps it open.
		/// </summary>
		private void CreateFile( String fileName, Boolean overwriteIfExists, ServerInfo[] serversInfo )
		{
			// Closes the current store and forgets its name before anything else.
			CloseInternal( true );
			Directory.CreateDirectory( Path.GetDirectoryName( fileName ) );
			if ( overwriteIfExists )
			{
				// File.Delete does nothing when the file is missing. Without overwriteIfExists, an
				// existing file makes CreateDatabase throw.
				File.Delete( fileName );
			}

			using ( SqlCeEngine engine = new SqlCeEngine( GetConnectionString( fileName ) ) )
			{
				engine.CreateDatabase( );
			}

			// The tables are created over the new connection, which stays open as the store.
			Open( fileName );
			foreach ( String sql in SCHEMA )
			{
				Execute( sql );
			}

			// Copies the machines' numbers into the new file, so GetLastSequenceNumberInternal and
			// the acknowledgements go on from them before any message arrives.
			if ( serversInfo != null )
			{
				foreach ( ServerInfo si in serversInfo )
				{
					SetServerInfoInternal( si );
				}
			}
		}

		/// <summary>
		/// The fields are set only after the connection opens, so a failed open leaves them as they
		/// were.
		/// </summary>
		private void Open( String fileName )
		{
			SqlCeConnection connection = new SqlCeConnection( GetConnectionString( fileName ) );
			connection.Open( );
			mConnection = connection;
			mFullName = fileName;
		}

		/// <summary>
		/// Loads the whole filtered, sorted list, then walks from the current message by step (1
		/// forward, -1 back). Returns the index of the first message whose text or data contains
		/// the string, or -1. A current id that is not in the list counts as no id. For example,
		/// with 10 messages, no current id and step -1, the walk starts at 10, so index 9 is
		/// checked first.
		/// </summary>
		private Int32 Search( LogFilterExpression[] filter, LogSortCriteria[] sortBy, LogMessageId currentLogMessageId, String searchString, Int32 step, out LogMessage logMessageFound )
		{
			LogMessage[] messages = GetMessagesInternal( filter, false, sortBy, 0, Int32.MaxValue );
			Int32 current = ( currentLogMessageId == null ) ? -1 : Array.FindIndex( messages, m => IsSameId( m.Id, currentLogMessageId ) );
			// Without a current message the search starts at the first message, or at the last going back.
			if ( ( current < 0 ) && ( step < 0 ) )
			{
				current = messages.Length;
			}

			for ( Int32 i = current + step; ( i >= 0 ) && ( i < messages.Length ); i += step )
			{
				// The match ignores case. A null or empty search string matches any message with
				// text, since IndexOf of an empty string is 0.
				if ( Contains( messages[ i ].MessageText, searchString ) || ( messages[ i ].MessageData ?? new String[ 0 ] ).Any( d => Contains( d, searchString ) ) )
				{
					logMessageFound = messages[ i ];
					return i;
				}
			}

			logMessageFound = null;
			return -1;
		}

		private Boolean MessageExists( LogMessageId id )
		{
			return ( Convert.ToInt32( ExecuteScalar( "SELECT COUNT(*) FROM Messages WHERE MachineId = @p0 AND SequenceNumber = @p1", id.MachineId, (Int64)id.SequenceNumber ) ) > 0 );
		}

		/// <summary>The messages of a machine, or of all machines for a null or empty id, in the given order.</summary>
		private IEnumerable<LogMessage> GetMessagesOf( String forMachineId, String orderBy )
		{
			// The machine id is passed as @p0 even when no condition uses it.
			return Query( SELECT_MESSAGES + MachineCondition( "MachineId", forMachineId ) + " ORDER BY " + orderBy,
				ReadMessage, forMachineId );
		}

		/// <summary>
		/// The WHERE clause of a filter, every expression on one column and all of them together;
		/// the values are added to the parameters.
		/// </summary>
		private static String GetWhere( LogFilterExpression[] filter, Boolean unacknowledgedOnly, List<Object> values )
		{
			List<String> conditions = new List<String>( );
			foreach ( LogFilterExpression expression in filter ?? new LogFilterExpression[ 0 ] )
			{
				String column = "[" + GetColumn( expression.Field ) + "]";
				// Each parameter number is the count of values so far, so numbering stays in step
				// with the values list.
				String parameter = "@p" + values.Count;
				Object value = expression.Value;
				// DateTimes compare as ticks, and enums and UInt64 as Int64, matching the stored
				// bigint and int columns.
				if ( value is DateTime )
				{
					value = ( (DateTime)value ).Ticks;
				}
				else if ( value is Enum || value is UInt64 )
				{
					value = Convert.ToInt64( value );
				}

				switch ( expression.Operator )
				{
					case LogFilterOperator.Contains:
						conditions.Add( column + " LIKE " + parameter );
						// The value's text is wrapped in % wildcards; any % or _ inside it also
						// acts as a LIKE wildcard.
						value = "%" + value + "%";
						break;
					case LogFilterOperator.NotEqual:
						conditions.Add( column + " <> " + parameter );
						break;
					case LogFilterOperator.Less:
						conditions.Add( column + " < " + parameter );
						break;
					case LogFilterOperator.Greater:
						conditions.Add( column + " > " + parameter );
						break;
					// Any other operator compares for equality.
					default:
						conditions.Add( column + " = " + parameter );
						break;
				}

				values.Add( value );
			}

			if ( unacknowledgedOnly )
			{
				conditions.Add( UNACKNOWLEDGED );
			}

			// Empty when there are no conditions, so callers can append the result as it is.
			return ( conditions.Count == 0 ) ? String.Empty : " WHERE " + String.Join( " AND ", conditions );
		}

		/// <summary>The column of a message field; only the fields' own names reach the SQL.</summary>
		private static String GetColumn( LogMessageField field )
		{
			// Rejects values that are not defined members, so only the enum's own names can become
			// column text.
			if ( !Enum.IsDefined( typeof( LogMessageField ), field ) )
			{
				throw new ArgumentOutOfRangeException( "field" );
			}

			return field.ToString( );
		}

		private static String MachineCondition( String column, String forMachineId )
		{
			// The condition always uses @p0, so callers must pass the id as the first value.
			return forMachineId.IsNullOrEmpty( ) ? String.Empty : " WHERE " + column + " = @p0";
		}

		private static Object[] GetMessageValues( LogMessage msg )
		{
			// The values follow MESSAGE_COLUMNS. Each source is flattened into three strings (id,
			// type number, caption) before the binary conversion.
			return new Object[]
			{
				Cut( msg.Id.MachineId, ID_LENGTH ), (Int64)msg.Id.SequenceNumber, Cut( msg.Id.MachineName, NAME_LENGTH ), msg.TimeStamp.Ticks,
				(Int32)msg.Level, (Int32)msg.Visibility, msg.HighPriority, Cut( msg.MessageText, TEXT_LENGTH ), ConvertToBinaryData( msg.MessageData ),
				Cut( msg.UserId, NAME_LENGTH ), Cut( msg.UserName, NAME_LENGTH ), Cut( msg.Caller, TEXT_LENGTH ),
				( msg.Sources == null ) ? null : ConvertToBinaryData( msg.Sources.SelectMany( s => new String[] { s.Id, ( (Int32)s.SourceType ).ToString( ), s.Caption } ).ToArray( ) ),
			};
		}

		private static LogMessage ReadMessage( SqlCeDataReader r )
		{
			// The positions follow MESSAGE_COLUMNS, from 0 for MachineId to 12 for Sources.
			// Sources are rebuilt from the stored triples, and the integer division drops a
			// trailing incomplete triple.
			String[] sources = r.IsDBNull( 12 ) ? null : ConvertFromBinaryData( (Byte[])r.GetValue( 12 ) );
			return LogMessageSupport.CreateLogMessage( ToDateTime( r.GetInt64( 3 ) ), r.GetString( 0 ), GetString( r, 2 ), (UInt64)r.GetInt64( 1 ),
				(LogLevel)r.GetInt32( 4 ), (LogVisibility)r.GetInt32( 5 ), r.GetBoolean( 6 ), GetString( r, 7 ),
				r.IsDBNull( 8 ) ? null : ConvertFromBinaryData( (Byte[])r.GetValue( 8 ) ), GetString( r, 9 ), GetString( r, 10 ), GetString( r, 11 ),
				( sources == null ) ? null : Enumerable.Range( 0, sources.Length / 3 )
					.Select( i => new LogSource( sources[ 3 * i ], (LogSourceType)Int32.Parse( sources[ 3 * i + 1 ] ), sources[ 3 * i + 2 ] ) ).ToArray( ) );
		}

		private Int32 Execute( String sql, params Object[] values )
		{
			using ( SqlCeCommand command = CreateCommand( sql, values ) )
			{
				return command.ExecuteNonQuery( );
			}
		}

		private Object ExecuteScalar( String sql, params Object[] values )
		{
			using ( SqlCeCommand command = CreateCommand( sql, values ) )
			{
				return command.ExecuteScalar( );
			}
		}

		private List<T> Query<T>( String sql, Func<SqlCeDataReader, T> read, params Object[] values )
		{
			// All rows are read into a list before the reader and command are disposed, so the
			// result can be used after this call.
			List<T> result = new List<T>( );
			using ( SqlCeCommand command = CreateCommand( sql, values ) )
			using ( SqlCeDataReader reader = command.ExecuteReader( ) )
			{
				while ( reader.Read( ) )
				{
					result.Add( read( reader ) );
				}
			}

			return result;
		}

		/// <summary>A command on the open storage with the values as parameters @p0, @p1...</summary>
		private SqlCeCommand CreateCommand( String sql, Object[] values )
		{
			if ( mConnection == null )
			{
				throw new InvalidOperationException( "The log storage is not open." );
			}

			SqlCeCommand command = new SqlCeCommand( sql, mConnection );
			for ( Int32 i = 0; i < values.Length; i++ )
			{
				// Null values go in as DBNull.Value. Each name is @p followed by the value's
				// index.
				command.Parameters.AddWithValue( "@p" + i, values[ i ] ?? DBNull.Value );
			}

			return command;
		}

		private static String GetFileName( String folderName, String storageName )
		{
			return Path.Combine( folderName, storageName + FILE_EXTENSION );
		}

		private static String GetConnectionString( String fileName )
		{
			return "Data Source=" + fileName;
		}

		private static String GetString( SqlCeDataReader r, Int32 ordinal )
		{
			return r.IsDBNull( ordinal ) ? null : r.GetString( ordinal );
		}

		/// <summary>The start of the string that fits a column of that many characters.</summary>
		private static String Cut( String value, Int32 length )
		{
			// The limit is given in UTF-16 bytes, two per character; for example, 64 characters
			// allow 128 bytes.
			return value.Limit( Encoding.Unicode, 2 * length );
		}

		private static UInt64 ToUInt64( Object value )
		{
			// A NULL from an aggregate, or no row at all, gives 0.
			return ( value is DBNull || value == null ) ? 0UL : (UInt64)Convert.ToInt64( value );
		}

		private static DateTime ToDateTime( Int64 ticks )
		{
			return new DateTime( ticks, DateTimeKind.Utc );
		}

		private static Boolean IsSameId( LogMessageId a, LogMessageId b )
		{
			// The machine name is not compared.
			return ( a.MachineId == b.MachineId ) && ( a.SequenceNumber == b.SequenceNumber );
		}

		private static Boolean Contains( String text, String searchString )
		{
			return ( text != null ) && ( text.IndexOf( searchString ?? String.Empty, StringComparison.OrdinalIgnoreCase ) >= 0 );
		}
	}
}
