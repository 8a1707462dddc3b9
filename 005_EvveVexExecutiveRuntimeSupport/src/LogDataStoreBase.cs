using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace EvveVex.Executive.RuntimeSupport
{
	/// <summary>
	/// Common interface for logging data storages.
	/// </summary>
	public abstract class LogDataStoreBase : MarshalByRefObject, ILogDataStore, IDisposable
	{
		/// <summary>
		/// Largest sequence-number step read at once during the consistency check; each read covers
		/// COMPARE_BLOCK + 1 numbers.
		/// </summary>
		private const int COMPARE_BLOCK = 1000;
		/// <summary>
		/// Stands in for a null string when encoding, so a null argument comes back from decoding
		/// as this literal text, not as null.
		/// </summary>
		private const String NULL_STRING = "null";

		/// <summary>
		/// Every public call except Interrupt, GetFullName and the first half of Close goes through
		/// this lock. The private *Unsafe methods and EnsureSize expect the caller to hold it
		/// already.
		/// </summary>
		private readonly SmartLock mLock = new SmartLock( TimeSpan.FromSeconds( 30.0 ) );
		/// <summary>
		/// The field is set to 1 when storage is interrupted.
		/// We can't use <see cref="EventWaitHandle"/> because in .NET an operation
		/// may miss being interrupted because the wait handle has been reset before the wait was called.
		/// </summary>
		private int mInterlockedInterrupted;
		/// <summary>
		/// Set once by Dispose; none of the other methods check it.
		/// </summary>
		private bool mIsDisposed;
		/// <summary>
		/// True between Pause and Resume or Close. While it is set, the file is closed but its name
		/// is kept, and most reads and writes throw LoggingStoragePausedException.
		/// </summary>
		private bool mIsPaused;

		public enum LogErrors
		{
			Success,
			Unknown,
			MessageAlreadyExists,
			MessageDoesNotExist,
			MessageTooBig
		}

		/// <summary>
		/// CONSTRUCTOR.
		/// </summary>
		protected LogDataStoreBase( )
		{
		}

		/// <summary>
		/// Release all resources.
		/// </summary>
		public virtual void Dispose( )
		{
			// A second Dispose does nothing; the flag is set before Close so that a Close that
			// throws still counts as disposed, and its exception is swallowed.
			if ( mIsDisposed )
			{
				return;
			}

			mIsDisposed = true;
			try
			{
				Close( );
			}
			catch ( Exception )
			{
			}
		}

		/// <summary>
		/// Per-machine numbering handed to CreateInternal and SetServerInfoInternal, so a new
		/// storage carries on from where the old one stopped.
		/// </summary>
		protected class ServerInfo
		{
			public readonly String ServerId;
			public readonly String ServerName;
			public readonly UInt64 LastSequenceNumber;
			public readonly UInt64 AcknowledgedSequenceNumber;

			public ServerInfo( String serverId, String serverName, UInt64 lastSequenceNumber, UInt64 acknowledgedSequenceNumber )
			{
				ServerId = serverId;
				ServerName = serverName;
				LastSequenceNumber = lastSequenceNumber;
				AcknowledgedSequenceNumber = acknowledgedSequenceNumber;
			}
		}

		#region Abstract
		/// <summary>
		/// Checks if a storage with a given name exists.
		/// </summary>
		/// <param name="folderName">Name of the folder in which the storage file resides.</param>
		/// <param name="storageName">Name of the storage file.</param>
		/// <returns><b>true</b> if the file exists.</returns>
		protected abstract Boolean ExistsInternal( String folderName, String storageName );

		/// <summary>
		/// Deletes a storage file.
		/// </summary>
		/// <param name="folderName">Name of the folder in which the storage file resides.</param>
		/// <param name="storageName">Name of the storage file.</param>
		protected abstract void DeleteInternal( String folderName, String storageName );

		/// <summary>
		/// Renames a closed storage.
		/// </summary>
		/// <param name="folderName">Name of the folder in which the storage file resides.</param>
		/// <param name="oldStorageName">Name of the storage file before rename.</param>
		/// <param name="newStorageName">Name of the storage file after rename.</param>
		protected abstract void RenameInternal( String folderName, String oldStorageName, String newStorageName );

		/// <summary>
		/// Creates a new empty storage file.
		/// </summary>
		/// <param name="folderName">Name of the folder to create the storage file in.</param>
		/// <param name="storageName">Name of the storage file.</param>
		/// <param name="overwriteIfExists"><b>true</b> if the storage should be overwritten if exists.</param>
		/// <param name="oldServersInfo">Server info to insert.</param>
		protected abstract void CreateInternal( String folderName, String storageName, Boolean overwriteIfExists, ServerInfo[] oldServersInfo );

		/// <summary>
		/// Opens the storage file.
		/// </summary>
		/// <param name="folderName">Name of the folder.</param>
		/// <param name="storageName">Name of the storage file.</param>
		/// <param name="resetName"><b>true</b> if the variable that holds name of the opened file is to be reset..</param>
		/// <param name="createIfNotExist"><b>true</b> if the storage should be created if it does not exist.</param>
		/// <param name="repairIfBroken"><b>true</b> if the storage should be repaired, if it's broken.</param>
		protected abstract void LoadInternal( String folderName, String storageName, Boolean resetName, Boolean createIfNotExist, Boolean repairIfBroken );

		/// <summary>
		/// Loads a specified file.
		/// </summary>
		/// <param name="fullFileName">Full file name.</param>
		/// <param name="resetName"><b>true</b> if the variable that holds name of the opened file is to be reset.</param>
		/// <param name="createIfNotExist"><b>true</b> if the storage should be created if it does not exist.</param>
		/// <param name="repairIfBroken"><b>true</b> if the storage should be repaired, if it's broken.</param>
		protected abstract void LoadFromFileInternal( String fullFileName, Boolean resetName, Boolean createIfNotExist, Boolean repairIfBroken );

		/// <summary>
		/// Save the database to the storage.
		/// </summary>
		protected abstract void SaveInternal( );

		/// <summary>
		/// Closes the storage.
		/// </summary>
		/// <param name="resetName"><b>true</b> if the variable that holds name of the opened file is to be reset.</param>
		protected abstract void CloseInternal( Boolean resetName );

		/// <summary>
		/// Checks if storage is open.
		/// </summary>
		/// <returns><b>true</b> if the storage is open.</returns>
		protected abstract Boolean IsOpenInternal( );

		/// <summary>
		/// Repairs a broken storage.
		/// </summary>
		/// <param name="folderName">Name of the folder.</param>
		/// <param name="storageName">Name of the storage file.</param>
		protected abstract void RepairInternal( String folderName, String storageName );

		/// <summary>
		/// Sets the server info for the local server.
		/// </summary>
		/// <param name="si">The si.</param>
		protected abstract void SetServerInfoInternal( ServerInfo si );

		/// <summary>
		/// Gets the full name of the opened storage.
		/// </summary>
		/// <returns>The name.</returns>
		protected abstract String GetFullNameInternal( );

		/// <summary>
		/// Returns the IDs of all participating machines.
		/// </summary>
		/// <param name="includeEmptyId"><b>true</b> if the empty machine ID should be included.</param>
		/// <returns>IDs of all machines contributing to the database.</returns>
		protected abstract String[] GetMachineIdsInternal( Boolean includeEmptyId );

		/// <summary>
		/// Gets the machines info.
		/// </summary>
		/// <param name="machineIds">The machine IDs.</param>
		/// <param name="includeEmptyMachineId"><b>true</b> if the empty machine ID should be included.</param>
		/// <returns>Machines information.</returns>
		protected abstract LoggerMachineInfo[] GetMachinesInfoInternal( String[] machineIds, Boolean includeEmptyMachineId );

		/// <summary>
		/// Returns the first known message.
		/// </summary>
		/// <param name="forMachineId">For which machine to get data, can be an empty string or <b>null</b>.</param>
		/// <returns>The first message.</returns>
		protected abstract LogMessage GetFirstMessageInternal( String forMachineId );

		/// <summary>
		/// Returns the last known message.
		/// </summary>
		/// <param name="forMachineId">For which machine to get data, can be an empty string or <b>null</b>.</param>
		/// <returns>The message.</returns>
		protected abstract LogMessage GetLastMessageInternal( String forMachineId );

		/// <summary>
		/// Returns the last known sequence number.
		/// </summary>
		/// <param name="forMachineId">For which machine to get data, can be an empty string or <b>null</b>.</param>
		/// <returns>The number.</returns>
		protected abstract UInt64 GetLastSequenceNumberInternal( String forMachineId );

		/// <summary>
		/// Returns the IDs of local messages, last known to be acknowledged on servers.
		/// </summary>
		/// <returns>The messages.</returns>
		protected abstract LogMessageId[] GetLastAcknowledgedIdsInternal( );

		/// <summary>
		/// Acknowledges the specified messages.
		/// </summary>
		/// <param name="messageIds">The IDs of the messages to acknowledge.</param>
		/// <returns>The messages for which ID has been set.</returns>
		protected abstract LogMessageId[] AcknowledgeIdsInternal( LogMessageId[] messageIds );

		/// <summary>
		/// Returns the range of times selected by a filter.
		/// </summary>
		/// <param name="filter">The filter.</param>
		/// <returns>The time range.</returns>
		protected abstract DateTime[] GetMessagesTimeRangeInternal( LogFilterExpression[] filter );
		
		/// <summary>
		/// Returns the number of messages selected by a filter.
		/// </summary>
		/// <param name="filter">Filter to apply.</param>
		/// <param name="unacknowledgedOnly"><b>true</b> if only unacknowledged messages are to be returned.</param>
		/// <returns>The number of all messages in the database.</returns>
		protected abstract Int32 GetMessageCountInternal( LogFilterExpression[] filter, Boolean unacknowledgedOnly );

		/// <summary>
		/// Returns messages selected by a filter.
		/// </summary>
		/// <param name="filter">Filter to apply.</param>
		/// <param name="unacknowledgedOnly"><b>true</b> if only unacknowledged messages are to be returned.</param>
		/// <param name="sortingBy">Properties to sort by.</param>
		/// <param name="startIndex">Index of the first message to include.</param>
		/// <param name="limit">Maximum number of messages to retrieve.</param>
		/// <returns>The messages.</returns>
		protected abstract LogMessage[] GetMessagesInternal( LogFilterExpression[] filter, Boolean unacknowledgedOnly, LogSortCriteria[] sortingBy, Int32 startIndex, Int32 limit );

		/// <summary>
		/// Returns log sequence ordered by sequence number.
		/// </summary>
		/// <param name="forMachineId">For which machine to get data, can be an empty string or <b>null</b>.</param>
		/// <param name="firstSequenceNumber">The first sequence number.</param>
		/// <param name="lastSequenceNumber">The last sequence number.</param>
		/// <returns>The messages.</returns>
		protected abstract LogMessage[] GetMessageSequenceInternal( String forMachineId, UInt64 firstSequenceNumber, UInt64 lastSequenceNumber );

		/// <summary>
		/// Gets the most frequent messages with respect to how many times each of these gets repeated.
		/// </summary>
		/// <param name="limit">The maximum number of messages to retrieve.</param>
		/// <returns>The messages and repetition counters.</returns>
		protected abstract LoggerMessageIdStatistics[] GetMostFrequentMessagesInternal( Int32 limit );

		/// <summary>
		/// Searches message database for a message next to the specified one.
		/// </summary>
		/// <param name="filter">Filter to apply.</param>
		/// <param name="sortBy">Listing enumeration order.</param>
		/// <param name="currentLogMessageId">ID of the message to search from.</param>
		/// <param name="searchString">Search string.</param>
		/// <param name="logMessageFound">On return, contains log message that was found.</param>
		/// <returns>
		/// Index of a log message that was found.
		/// </returns>
		protected abstract Int32 SearchNextInternal( LogFilterExpression[] filter, LogSortCriteria[] sortBy, LogMessageId currentLogMessageId, String searchString, out LogMessage logMessageFound );

		/// <summary>
		/// Searches message database for a message preceeding the specified one.
		/// </summary>
		/// <param name="filter">Filter to apply.</param>
		/// <param name="sortBy">Listing enumeration order.</param>
		/// <param name="currentLogMessageId">ID of the message to search from.</param>
		/// <param name="searchString">Search string.</param>
		/// <param name="logMessageFound">On return, contains log message that was found.</param>
		/// <returns>
		/// Index of a log message that was found.
		/// </returns>
		protected abstract Int32 SearchPreviousInternal( LogFilterExpression[] filter, LogSortCriteria[] sortBy, LogMessageId currentLogMessageId, String searchString, out LogMessage logMessageFound );

		/// <summary>
		/// Gets the last time zone info.
		/// </summary>
		/// <returns>Last time zone info object.</returns>
		protected abstract TimeZoneInfo GetLastTimeZoneInfoInternal( );

		/// <summary>
		/// Gets the time zone info at specified UTC time.
		/// </summary>
		/// <param name="utcTime">The UTC time.</param>
		/// <returns>Time zone info object that was valid at that time.</returns>
		protected abstract TimeZoneInfo GetTimeZoneInfoAtInternal( DateTime utcTime );

		/// <summary>
		/// Returns the time zone info history.
		/// </summary>
		/// <returns>Time zone info history.</returns>
		protected abstract LoggerTimeZones[] GetTimeZoneHistoryInternal( );

		/// <summary>
		/// Adds new time zone info record.
		/// </summary>
		/// <param name="tzi">Time zone info.</param>
		/// <param name="utcTimeOfChange">The UTC time of change.</param>
		/// <returns><b>true</b> if the record already existed.</returns>
		protected abstract Boolean AddTimeZoneInfoInternal( TimeZoneInfo tzi, DateTime utcTimeOfChange );
		#endregion

		/// <summary>
		/// Checks if a storage with a given name exists.
		/// </summary>
		/// <param name="folderName">Name of the folder in which the storage file resides.</param>
		/// <param name="storageName">Name of the storage file.</param>
		/// <returns><b>true</b> if the file exists.</returns>
		public Boolean Exists( String folderName, String storageName )
		{
			using ( mLock.Lock )
			{
				return ExistsInternal( folderName, storageName );
			}
		}

		/// <summary>
		/// Creates a new empty storage file.
		/// </summary>
		/// <param name="folderName">Name of the folder to create the storage file in.</param>
		/// <param name="storageName">Name of the storage file.</param>
		/// <param name="overwriteIfExists"><b>true</b> if the storage should be overwritten if exists.</param>
		public void Create( String folderName, String storageName, Boolean overwriteIfExists )
		{
			using ( mLock.Lock )
			{
				if ( mIsPaused )
				{
					throw new LoggingStoragePausedException( "Close or resume the old storage before creating a new one." );
				}

				// Reset the interrupted flag
				Interlocked.Exchange( ref mInterlockedInterrupted, 0 );
				CreateInternal( folderName, storageName, overwriteIfExists, null );
			}
		}

		/// <summary>
		/// Opens the storage file.
		/// </summary>
		/// <param name="folderName">Name of the folder.</param>
		/// <param name="storageName">Name of the storage file.</param>
		/// <param name="createIfNotExist"><b>true</b> if the storage should be created if it does not exist.</param>
		/// <param name="repairIfBroken"><b>true</b> if the storage should be repaired, if it's broken.</param>
		public void Load(String folderName, String storageName, Boolean createIfNotExist, Boolean repairIfBroken = true)
		{
			using ( mLock.Lock )
			{
				if ( mIsPaused )
				{
					throw new LoggingStoragePausedException( "Close or resume the old storage before opening a new one." );
				}

				// Reset the interrupted flag
				Interlocked.Exchange( ref mInterlockedInterrupted, 0 );
				LoadInternal( folderName, storageName, true, createIfNotExist, repairIfBroken );
			}
		}

		/// <summary>
		/// Loads a specified file.
		/// </summary>
		/// <param name="fullFileName">Full file name.</param>
		/// <param name="createIfNotExist"><b>true</b> if the storage should be created if it does not exist.</param>
		/// <param name="repairIfBroken"><b>true</b> if the storage should be repaired, if it's broken.</param>
		public void LoadFromFile( String fullFileName, Boolean createIfNotExist, Boolean repairIfBroken = true)
		{
			using ( mLock.Lock )
			{
				if ( mIsPaused )
				{
					throw new LoggingStoragePausedException( "Close or resume the old storage before opening a new one." );
				}

				// Reset the interrupted flag
				Interlocked.Exchange( ref mInterlockedInterrupted, 0 );
				LoadFromFileInternal( fullFileName, true, createIfNotExist, repairIfBroken );
			}
		}

		/// <summary>
		/// Save the database to the storage.
		/// </summary>
		public void Save( )
		{
			using ( mLock.Lock )
			{
				if ( mIsPaused )
				{
					throw new LoggingStoragePausedException( "Cannot save paused storage." );
				}

				SaveInternal( );
			}
		}

		/// <summary>
		/// Closes the storage.
		/// </summary>
		public void Close( )
		{
			// Reset the interrupted flag
			Interlocked.Exchange( ref mInterlockedInterrupted, 0 );

			using ( mLock.Lock )
			{
				// Close is the only call that clears a pause without reopening the file; after it
				// the storage is neither paused nor open.
				mIsPaused = false;
				CloseInternal( true );
			}
		}

		/// <summary>
		/// Checks if storage is open.
		/// </summary>
		/// <returns><b>true</b> if the storage is open.</returns>
		public Boolean IsOpen( )
		{
			using ( mLock.Lock )
			{
				return IsOpenInternal( );
			}
		}

		/// <summary>
		/// Deletes a storage file.
		/// </summary>
		/// <param name="folderName">Name of the folder in which the storage file resides.</param>
		/// <param name="storageName">Name of the storage file.</param>
		public void Delete( String folderName, String storageName )
		{
			using ( mLock.Lock )
			{
				if ( mIsPaused )
				{
					throw new LoggingStoragePausedException( "Close or resume the old storage before deleting it." );
				}

				if ( IsOpenInternal( ) )
				{
					// Reset the interrupted flag
					Interlocked.Exchange( ref mInterlockedInterrupted, 0 );
					CloseInternal( true );
				}

				DeleteInternal( folderName, storageName );
			}
		}

		/// <summary>
		/// Checks if the storage is paused.
		/// <b>Note</b>: the storage which got closed due to full disk is considered paused.
		/// </summary>
		/// <returns><b>true</b> if the storage is paused.</returns>
		public Boolean IsPaused( )
		{
			using ( mLock.Lock )
			{
				return mIsPaused;
			}
		}

		/// <summary>
		/// Checks if the storage is consistent - all sequence numbers are exact.
		/// </summary>
		/// <returns><b>true</b> if the storage is consistent.</returns>
		public Boolean IsConsistent( )
		{
			using ( mLock.Lock )
			{
				// If the storage is paused, we close it, which abandons state shapshot
				// and all information about what we need to copy over
				if ( mIsPaused )
				{
					throw new LoggingStoragePausedException( "Cannot check paused storage for consistency." );
				}

				List<LoggerSequenceRange> holes = new List<LoggerSequenceRange>( );
				// The empty machine ID is included, so messages without a machine are checked for
				// gaps as well.
				var machineIds = GetMachineIdsInternal( true );
				foreach ( var machineId in machineIds )
				{
					var firstMessage = GetFirstMessageInternal( machineId );
					var lastMessage = GetLastMessageInternal( machineId );
					// A machine with no first or last message has nothing to number and does not
					// count as a gap.
					if ( firstMessage == null || lastMessage == null )
					{
						// No messages
						continue;
					}

					var lastSeqNum = lastMessage.Id.SequenceNumber;
					// Check if all messages in sequence between first and last ones exist
					UInt64 currentSeqNum = firstMessage.Id.SequenceNumber;
					while ( currentSeqNum <= lastSeqNum )
					{
						// Retrieve messages and verify they are sequential
						UInt64 maxSeqNum = System.Math.Min( currentSeqNum + COMPARE_BLOCK, lastSeqNum );
						var messages = GetMessageSequenceInternal( machineId, currentSeqNum, maxSeqNum );
						// The first block with a gap ends the check and returns false at once, so
						// at most one block of holes is ever gathered and holes.Count is only
						// looked at after every block was complete.
						if ( !CheckSequence( machineId, holes, currentSeqNum, maxSeqNum, messages ) )
						{
							// There was a hole - we cannot safely restore this paused storage
							return false;
						}

						// The next block starts just after the current one, so each number is
						// checked exactly once and no blocks overlap.
						currentSeqNum = maxSeqNum + 1;
					}
				}

				return ( holes.Count == 0 );
			}
		}

		/// <summary>
		/// Repairs a broken storage.
		/// </summary>
		/// <param name="folderName">Name of the folder.</param>
		/// <param name="storageName">Name of the storage file.</param>
		public void Repair( String folderName, String storageName )
		{
			using ( mLock.Lock )
			{
				RepairInternal( folderName, storageName );
			}
		}

		/// <summary>
		/// Creates a storage backup if a given number of messages would broke size limits.
		/// </summary>
		public void Backup( )
		{
			using ( mLock.Lock )
			{
				BackupUnsafe( );
			}
		}

		/// <summary>
		/// Forces this storage to be immediately closed, backed up, and a new empty storage created,
		/// no matter how big it is. A closed, stale, or broken storage is backed up by the given name.
		/// </summary>
		/// <param name="folderName">Name of the folder.</param>
		/// <param name="storageName">Name of the storage file.</param>
		/// <param name="localMachineId">ID of the local machine.</param>
		/// <param name="localMachineName">Name of the local machine.</param>
		/// <param name="lastSequenceNumber">The last sequence number.</param>
		public void ForceBackup( String folderName, String storageName, String localMachineId, String localMachineName, UInt64 lastSequenceNumber )
		{
			using ( mLock.Lock )
			{
				// The acknowledged number is 0, so the new storage records nothing for this
				// machine as acknowledged.
				var si = new ServerInfo( localMachineId, localMachineName, lastSequenceNumber, 0UL );
				CloseInternal( true );
				BackupUnsafe( folderName, storageName, new ServerInfo[] { si } );
			}
		}

		/// <summary>
		/// Forces machine information on this storage.
		/// </summary>
		/// <param name="forMachineId">ID of the machine that's being set up.</param>
		/// <param name="machineName">Name of the machine that's being set up.</param>
		/// <param name="lastSequenceNumber">The last sequence number.</param>
		public void ForceMachineInfo( String forMachineId, String machineName, UInt64 lastSequenceNumber )
		{
			using ( mLock.Lock )
			{
				var si = new ServerInfo( forMachineId, machineName, lastSequenceNumber, 0UL );
				SetServerInfoInternal( si );
			}
		}

		/// <summary>
		/// Pauses the database, closing the store and releasing all locks on it.
		/// </summary>
		public void Pause( )
		{
			using ( mLock.Lock )
			{
				PauseUnsafe( );
			}
		}

		/// <summary>
		/// Resumes this instance.
		/// </summary>
		public void Resume( )
		{
			using ( mLock.Lock )
			{
				ResumeUnsafe( );
			}
		}

		/// <summary>
		/// Interrupts a long operation being executed on the storage.
		/// </summary>
		public void Interrupt( )
		{
			// No lock is taken here, so this works while another thread holds mLock inside a long
			// loop; the flag is set to 1 and the loop picks it up before its next message.
			Interlocked.Exchange( ref mInterlockedInterrupted, 1 );
		}

		/// <summary>
		/// Gets the full name of the opened storage.
		/// </summary>
		/// <returns>The name.</returns>
		public String GetFullName( )
		{
			// This is the only public call with no lock and no pause check.
			return GetFullNameInternal( );
		}

		/// <summary>
		/// Gets the machines info.
		/// </summary>
		/// <param name="machineIds">The machine IDs.</param>
		/// <param name="includeEmptyMachineId"><b>true</b> if the empty machine ID should be included.</param>
		public LoggerMachineInfo[] GetMachinesInfo( String[] machineIds, Boolean includeEmptyMachineId )
		{
			using ( mLock.Lock )
			{
				if ( mIsPaused )
				{
					throw new LoggingStoragePausedException( "Cannot read from paused storage." );
				}

				return GetMachinesInfoInternal( machineIds, includeEmptyMachineId );
			}
		}

		/// <summary>
		/// Adds the new log message.
		/// </summary>
		/// <param name="message">The message.</param>
		/// <returns><b>true</b> if the messages has been added.</returns>
		public Boolean AddNewLogMessage( LogMessage message )
		{
			using ( mLock.Lock )
			{
				if ( mIsPaused )
				{
					throw new LoggingStoragePausedException( "Cannot write to paused storage." );
				}

				if ( !EnsureSize( new LogMessage[] { message } ) )
				{
					return false;
				}

				return ( AddLogMessageInternal( message ) == LogErrors.Success );
			}
		}

		/// <summary>
		/// Adds the new log messages.
		/// </summary>
		/// <param name="messages">The messages.</param>
		/// <returns>The number of added messages.</returns>
		/// <remarks>Operation may be canceled by calling <see cref="ILogDataStore.Interrupt"/>; in this
		/// case only some of the messages may be added. IDs of those messages are set normally.
		///</remarks>
		public Int32 AddNewLogMessages( LogMessage[] messages )
		{
			using ( mLock.Lock )
			{
				if ( mIsPaused )
				{
					throw new LoggingStoragePausedException( "Cannot write to paused storage." );
				}

				if ( !EnsureSize( messages ) )
				{
					// A failed backup is a storage failure, not a refused message: the caller
					// keeps the messages (the Logger drops the head of its queue on 0).
					throw new InvalidOperationException( "The automatic backup of the storage failed." );
				}

				// Any interrupt that came in before this call is dropped, so only an interrupt
				// made during the loop cancels it.
				Interlocked.Exchange( ref mInterlockedInterrupted, 0 );

				for ( int i = 0; i < messages.Length; i++ )
				{
					// CompareExchange reads the flag and clears it in one step, so one interrupt
					// cancels exactly one run and leaves the flag at 0 for the next call.
					if ( System.Threading.Interlocked.CompareExchange( ref mInterlockedInterrupted, 0, 1 ) == 1 )
					{
						// Cancelled
						return i;
					}

					if ( AddLogMessageInternal( messages[ i ] ) != LogErrors.Success )
					{
						// Returns at the first failure, so the result counts the messages handled
						// in order before it, not the total added.
						return i;
					}
				}

				return messages.Length;
			}
		}

		/// <summary>
		/// Adds the log messages (can be called instead of both addition/update methods).
		/// </summary>
		/// <param name="messages">The messages to add/update.</param>
		/// <param name="updateExisting">If set to <b>true</b>, existing messages will be updated; if <b>false</b>,
		/// the method will fill their <see cref="LogMessage.Id"/> fields, but not update anything.</param>
		/// <returns>The messages for which insert/update operation has failed.</returns>
		/// <remarks>Operation may be canceled by calling <see cref="ILogDataStore.Interrupt"/>; in this
		/// case only some of the messages may be added/updated. IDs/configs of those messages are set normally.
		///</remarks>
		public LogMessage[] AddLogMessages( LogMessage[] messages, Boolean updateExisting )
		{
			using ( mLock.Lock )
			{
				if ( mIsPaused )
				{
					throw new LoggingStoragePausedException( "Cannot write to paused storage." );
				}

				if ( !EnsureSize( messages ) )
				{
					// The batch is rejected as a whole when the size check fails, so every message
					// is returned as failed.
					return messages;
				}

				List<LogMessage> failedMessages = new List<LogMessage>( messages.Length );
				for ( int i = 0; i < messages.Length; i++ )
				{
					LogMessage msg = messages[ i ];
					LogErrors result = AddLogMessageInternal( msg );
					if ( result == LogErrors.Success )
					{
						continue;
					}

					if ( result == LogErrors.MessageAlreadyExists )
					{
						if ( updateExisting )
						{
							if ( UpdateLogMessageInternal( msg ) != LogErrors.Success )
							{
								failedMessages.Add( msg );
							}
						}
						else
						{
							// This seems like a success
							failedMessages.Add( msg );
						}
					}
					else
					{
						// A failure
						failedMessages.Add( msg );
					}
				}

				return failedMessages.ToArray( );
			}
		}

		/// <summary>
		/// Updates the existing log message.
		///</summary>
		/// <param name="message">The message.</param>
		/// <returns><b>True</b> if the message exists in the database, and the configuration of its ID has been updated
		/// to reflect new acknowledgement state and original client ID (or empty ID if it wasn't acknowledged).
		/// </returns>
		public Boolean UpdateExistingLogMessage( LogMessage message )
		{
			using ( mLock.Lock )
			{
				if ( mIsPaused )
				{
					throw new LoggingStoragePausedException( "Cannot write to paused storage." );
				}

				return ( UpdateLogMessageInternal( message ) == LogErrors.Success );
			}
		}

		/// <summary>
		/// Updates the existing log messages.
		///</summary>
		/// <param name="messages">The messages to update.</param>
		///<returns>The number of updated messages.</returns>
		/// <remarks>Operation may be canceled by calling <see cref="ILogDataStore.Interrupt"/>; in this
		/// case only some of the messages may be updated. IDs of those messages are set normally. If the
		/// message to update does not exist, the method returns immediately with the number of messages
		/// processed (NOT the number of messages updated).
		///</remarks>
		public Int32 UpdateExistingLogMessages( LogMessage[] messages )
		{
			using ( mLock.Lock )
			{
				if ( mIsPaused )
				{
					throw new LoggingStoragePausedException( "Cannot write to paused storage." );
				}

				Interlocked.Exchange( ref mInterlockedInterrupted, 0 );

				for ( int i = 0; i < messages.Length; i++ )
				{
					if ( System.Threading.Interlocked.CompareExchange( ref mInterlockedInterrupted, 0, 1 ) == 1 )
					{
						// Cancelled
						return i;
					}

					if ( UpdateLogMessageInternal( messages[ i ] ) != LogErrors.Success )
					{
						return i;
					}
				}

				return messages.Length;
			}
		}

		/// <summary>
		/// Updates the log messages (can be called instead of both addition/update methods).
		/// </summary>
		/// <param name="messages">The messages to add/update.</param>
		/// <param name="addNonExisting">If set to <b>true</b>, non-existing messages will be added; if <b>false</b>,
		/// the method will fill their <see cref="LogMessage.Id"/> fields, but not update anything.</param>
		/// <returns>The messages for which update operation has failed.</returns>
		/// <remarks>Operation may be canceled by calling <see cref="ILogDataStore.Interrupt"/>; in this
		/// case only some of the messages may be updated/added. IDs/configs of those messages are set normally.
		///</remarks>
		public LogMessage[] UpdateLogMessages( LogMessage[] messages, Boolean addNonExisting )
		{
			using ( mLock.Lock )
			{
				if ( mIsPaused )
				{
					throw new LoggingStoragePausedException( "Cannot write to paused storage." );
				}

				// Unlike the add methods, this path does no size check or backup, even when it
				// ends up adding messages that do not exist yet.
				List<LogMessage> failedMessages = new List<LogMessage>( messages.Length );
				for ( int i = 0; i < messages.Length; i++ )
				{
					LogMessage msg = messages[ i ];
					LogErrors result = UpdateLogMessageInternal( msg );
					if ( result == LogErrors.Success )
					{
						continue;
					}

					if ( result == LogErrors.MessageDoesNotExist )
					{
						if ( addNonExisting )
						{
							if ( AddLogMessageInternal( msg ) != LogErrors.Success )
							{
								failedMessages.Add( msg );
							}
						}
						else
						{
							// This seems like a success
							failedMessages.Add( msg );
						}
					}
					else
					{
						// A failure
						failedMessages.Add( msg );
					}
				}

				return failedMessages.ToArray( );
			}
		}

		/// <summary>
		/// Returns the last known sequence number.
		/// </summary>
		/// <param name="forMachineId">For which machine to get data, can be an empty string or <b>null</b>.</param>
		/// <returns>The number.</returns>
		public UInt64 GetLastSequenceNumber( String forMachineId )
		{
			using ( mLock.Lock )
			{
				if ( mIsPaused )
				{
					throw new LoggingStoragePausedException( "Cannot read from paused storage." );
				}

				return GetLastSequenceNumberInternal( forMachineId );
			}
		}

		/// <summary>
		/// Returns the IDs of local messages, last known to be acknowledged on servers.
		/// </summary>
		/// <returns>The messages.</returns>
		public LogMessageId[] GetLastAcknowledgedIds( )
		{
			using ( mLock.Lock )
			{
				if ( mIsPaused )
				{
					throw new LoggingStoragePausedException( "Cannot read from paused storage." );
				}

				return GetLastAcknowledgedIdsInternal( );
			}
		}

		/// <summary>
		/// Acknowledges the specified messages.
		/// </summary>
		/// <param name="messageIds">The IDs of the messages to acknowledge.</param>
		/// <returns>The messages for which ID has been set.</returns>
		public LogMessageId[] AcknowledgeMessages( LogMessageId[] messageIds )
		{
			using ( mLock.Lock )
			{
				if ( mIsPaused )
				{
					throw new LoggingStoragePausedException( "Cannot write to paused storage." );
				}
				
				return AcknowledgeIdsInternal( messageIds );
			}
		}

		/// <summary>
		/// Returns the range of times selected by a filter.
		/// </summary>
		/// <param name="filter">The filter.</param>
		/// <returns>The time range.</returns>
		public DateTime[] GetMessagesTimeRange( LogFilterExpression[] filter )
		{
			using ( mLock.Lock )
			{
				if ( mIsPaused )
				{
					throw new LoggingStoragePausedException( "Cannot read from paused storage." );
				}

				return GetMessagesTimeRangeInternal( filter );
			}
		}

		/// <summary>
		/// Returns the number of messages selected by a filter.
		/// </summary>
		/// <param name="filter">Filter to apply.</param>
		/// <param name="unacknowledgedOnly"><b>true</b> if only unacknowledged messages are to be returned.</param>
		/// <returns>The number of all messages in the database.</returns>
		public Int32 GetMessageCount( LogFilterExpression[] filter, Boolean unacknowledgedOnly )
		{
			using ( mLock.Lock )
			{
				if ( mIsPaused )
				{
					throw new LoggingStoragePausedException( "Cannot read from paused storage." );
				}

				return GetMessageCountInternal( filter, unacknowledgedOnly );
			}
		}

		/// <summary>
		/// Returns messages selected by a filter.
		/// </summary>
		/// <param name="filter">Filter to apply.</param>
		/// <param name="unacknowledgedOnly"><b>true</b> if only unacknowledged messages are to be returned.</param>
		/// <param name="sortingBy">Properties to sort by.</param>
		/// <param name="startIndex">Index of the first message to include.</param>
		/// <param name="limit">Maximum number of messages to retrieve.</param>
		/// <returns>The messages.</returns>
		public LogMessage[] GetMessages( LogFilterExpression[] filter, Boolean unacknowledgedOnly, LogSortCriteria[] sortingBy, Int32 startIndex, Int32 limit )
		{
			using ( mLock.Lock )
			{
				if ( mIsPaused )
				{
					throw new LoggingStoragePausedException( "Cannot read from paused storage." );
				}

				return GetMessagesInternal( filter, unacknowledgedOnly, sortingBy, startIndex, limit );
			}
		}

		/// <summary>
		/// Returns log sequence ordered by sequence number.
		/// </summary>
		/// <param name="machineSeqNums">Machine ID to sequence range pairs.</param>
		/// <returns>The log sequences.</returns>
		public LoggerMessageSequence[] GetMessageSequences( LoggerSequenceRange[] machineSeqNums )
		{
			using ( mLock.Lock )
			{
				if ( mIsPaused )
				{
					throw new LoggingStoragePausedException( "Cannot read from paused storage." );
				}

				// One result is made for each requested range, in the order asked, even when a
				// range finds no messages.
				List<LoggerMessageSequence> result = new List<LoggerMessageSequence>( machineSeqNums.Length );

				for ( int i = 0; i < machineSeqNums.Length; i++ )
				{
					LoggerSequenceRange seq = machineSeqNums[ i ];
					LogMessage[] messages = GetMessageSequenceInternal( seq.MachineId, seq.FirstSequenceNumber, seq.LastSequenceNumber );
					result.Add( new LoggerMessageSequence( seq.MachineId, messages ) );
				}

				return result.ToArray( );
			}
		}

		/// <summary>
		/// Gets the most frequent messages with respect to how many times each of these gets repeated.
		/// </summary>
		/// <param name="limit">The maximum number of messages to retrieve.</param>
		/// <returns>The messages and repetition counters.</returns>
		public LoggerMessageIdStatistics[] GetMostFrequentMessages( Int32 limit )
		{
			using ( mLock.Lock )
			{
				if ( mIsPaused )
				{
					throw new LoggingStoragePausedException( "Cannot read from paused storage." );
				}

				return GetMostFrequentMessagesInternal( limit );
			}
		}

		/// <summary>
		/// Searches message database for a message next to the specified one.
		/// </summary>
		/// <param name="filter">Filter to apply.</param>
		/// <param name="sortBy">Listing enumeration order.</param>
		/// <param name="currentLogMessageId">ID of the message to search from.</param>
		/// <param name="searchString">Search string.</param>
		/// <param name="logMessageFound">On return, contains log message that was found.</param>
		/// <returns>
		/// Index of a log message that was found.
		/// </returns>
		public Int32 SearchNext( LogFilterExpression[] filter, LogSortCriteria[] sortBy, LogMessageId currentLogMessageId, String searchString, out LogMessage logMessageFound )
		{
			using ( mLock.Lock )
			{
				if ( mIsPaused )
				{
					throw new LoggingStoragePausedException( "Cannot search in paused storage." );
				}

				return SearchNextInternal( filter, sortBy, currentLogMessageId, searchString, out logMessageFound );
			}
		}

		/// <summary>
		/// Searches message database for a message preceeding the specified one.
		/// </summary>
		/// <param name="filter">Filter to apply.</param>
		/// <param name="sortBy">Listing enumeration order.</param>
		/// <param name="currentLogMessageId">ID of the message to search from.</param>
		/// <param name="searchString">Search string.</param>
		/// <param name="logMessageFound">On return, contains log message that was found.</param>
		/// <returns>
		/// Index of a log message that was found.
		/// </returns>
		public Int32 SearchPrevious( LogFilterExpression[] filter, LogSortCriteria[] sortBy, LogMessageId currentLogMessageId, String searchString, out LogMessage logMessageFound )
		{
			using ( mLock.Lock )
			{
				if ( mIsPaused )
				{
					throw new LoggingStoragePausedException( "Cannot search in paused storage." );
				}

				return SearchPreviousInternal( filter, sortBy, currentLogMessageId, searchString, out logMessageFound );
			}
		}
		
		/// <summary>
		/// Gets the last time zone info.
		/// </summary>
		/// <returns>Last time zone info object.</returns>
		public TimeZoneInfo GetLastTimeZoneInfo( )
		{
			using ( mLock.Lock )
			{
				if ( mIsPaused )
				{
					throw new LoggingStoragePausedException( "Cannot read from paused storage." );
				}

				return GetLastTimeZoneInfoInternal( );
			}
		}

		/// <summary>
		/// Gets the time zone info at specified UTC time.
		/// </summary>
		/// <param name="utcTime">The UTC time.</param>
		/// <returns>Time zone info object that was valid at that time.</returns>
		public TimeZoneInfo GetTimeZoneInfoAt( DateTime utcTime )
		{
			using ( mLock.Lock )
			{
				if ( mIsPaused )
				{
					throw new LoggingStoragePausedException( "Cannot read from paused storage." );
				}

				return GetTimeZoneInfoAtInternal( utcTime );
			}
		}

		/// <summary>
		/// Returns the time zone info history.
		/// </summary>
		/// <returns>Time zone info history.</returns>
		public LoggerTimeZones[] GetTimeZoneHistory( )
		{
			using ( mLock.Lock )
			{
				if ( mIsPaused )
				{
					throw new LoggingStoragePausedException( "Cannot read from paused storage." );
				}

				return GetTimeZoneHistoryInternal( );
			}
		}

		/// <summary>
		/// Adds new time zone info record.
		/// </summary>
		/// <param name="tzi">Time zone info.</param>
		/// <param name="utcTimeOfChange">The UTC time of change.</param>
		/// <returns><b>true</b> if the record already existed.</returns>
		public Boolean AddTimeZoneInfo( TimeZoneInfo tzi, DateTime utcTimeOfChange )
		{
			using ( mLock.Lock )
			{
				if ( mIsPaused )
				{
					throw new LoggingStoragePausedException( "Cannot write to paused storage." );
				}

				return AddTimeZoneInfoInternal( tzi, utcTimeOfChange );
			}
		}

		/// <summary>
		/// Should a backup be made?
		/// </summary>
		/// <param name="newMessages">The new messages.</param>
		/// <returns><b>true</b> if the backup should be made.</returns>
		protected abstract Boolean ShouldBackup( LogMessage[] newMessages );

		/// <summary>
		/// Adds the log message.
		/// </summary>
		/// <param name="message">The message.</param>
		/// <returns>Error code.</returns>
		protected abstract LogErrors AddLogMessageInternal( LogMessage message );

		/// <summary>
		/// Updates the log message.
		///</summary>
		/// <param name="message">The message.</param>
		/// <returns>Error code.</returns>
		protected abstract LogErrors UpdateLogMessageInternal( LogMessage message );

		/// <summary>
		/// Ensures the storage may fit new messages.
		/// </summary>
		/// <param name="messages">The messages.</param>
		/// <returns><b>true</b> if the size has been ensured.</returns>
		private Boolean EnsureSize( LogMessage[] messages )
		{
			// EnsureSize runs while the caller already holds mLock; taking it again here means
			// SmartLock has to allow the same thread to enter twice.
			if ( ShouldBackup( messages ) )
			{
				using ( mLock.Lock )
				{
					try
					{
						BackupUnsafe( );
					}
					catch ( Exception )
					{
						return false;
					}
				}
			}

			return true;
		}

		/// <summary>
		/// Makes a backup of this storage and creates a new one.
		/// </summary>
		private void BackupUnsafe( )
		{
			if ( !IsOpenInternal( ) )
			{
				throw new InvalidOperationException( "Backup works only on open storage." );
			}

			// The name and the per-machine sequence numbers have to be read before
			// CloseInternal(true), because that call resets the stored name and the storage can no
			// longer be queried once it is closed.
			var fullName = GetFullNameInternal( );
			var staleServersInfo = CollectServersInfoForBackup( );

			CloseInternal( true );

			// This check comes after the close, so a storage with no name is left closed when the
			// exception is thrown.
			if ( String.IsNullOrEmpty( fullName ) )
			{
				throw new InvalidOperationException( "Cannot backup a storage without a name" );
			}

			var folderName = Path.GetDirectoryName( fullName );
			var storageName = Path.GetFileNameWithoutExtension( fullName );
			BackupUnsafe( folderName, storageName, staleServersInfo );
		}

		/// <summary>
		/// Makes a backup of this storage, renaming all related files and creating a new one.
		/// </summary>
		/// <param name="folderName">Name of the folder.</param>
		/// <param name="storageName">Name of the storage file.</param>
		/// <param name="serversInfoForBackup">The servers information for backup file name.</param>
		private void BackupUnsafe( String folderName, String storageName, ServerInfo[] serversInfoForBackup )
		{
			// Time stamp for the backup file name
			String timestamp = DateTime.Now.ToString( "_yyyy_MM_dd_HH_mm_ss" );

			// Rename closed storage files
			RenameInternal( folderName, storageName, storageName + timestamp );

			// Create a new EDB file
			CreateInternal( folderName, storageName, true, serversInfoForBackup );
		}

		/// <summary>
		/// Pauses this instance unsafely (without obtaining instance lock).
		/// </summary>
		private void PauseUnsafe( )
		{
			// Pausing twice does nothing; pausing a storage that is closed and not paused throws.
			if ( mIsPaused )
			{
				return;
			}

			if ( !IsOpenInternal( ) )
			{
				throw new InvalidOperationException( "Pause works only on open storage." );
			}

			// The flag is set before the close, and CloseInternal(false) keeps the stored name,
			// which ResumeUnsafe needs in order to reopen the same file.
			mIsPaused = true;
			CloseInternal( false );
		}

		/// <summary>
		/// Resumes this instance unsafely (without obtaining instance lock).
		/// </summary>
		private void ResumeUnsafe( )
		{
			// Resuming a storage that is open and not paused does nothing; resuming one that is
			// closed and not paused throws, because there is no kept name to reopen.
			if ( !mIsPaused )
			{
				if ( !IsOpenInternal( ) )
				{
					throw new InvalidOperationException( "Cannot resume closed storage." );
				}

				// Already resumed
				return;
			}

			if ( IsOpenInternal( ) )
			{
				throw new InvalidOperationException( "Inconsistency - the storage is open and paused at the same time." );
			}

			var fullName = GetFullNameInternal( );
			if ( String.IsNullOrEmpty( fullName ) )
			{
				throw new InvalidOperationException( "Cannot resume a storage without a name." );
			}

			// Reopen
			LoadFromFileInternal( fullName, false, true, true );
			mIsPaused = false;
		}

		/// <summary>
		/// For internal check of consistency and copying over machines with no acknowledgment.
		/// </summary>
		/// <param name="sdsId">The SDS id.</param>
		/// <param name="holes">The holes list.</param>
		/// <param name="firstSeqNum">The first seq num.</param>
		/// <param name="lastSeqNum">The last seq num.</param>
		/// <param name="messages">The messages.</param>
		/// <returns><b>True</b> if the sequence was consistent.</returns>
		private Boolean CheckSequence( String sdsId, List<LoggerSequenceRange> holes, UInt64 firstSeqNum, UInt64 lastSeqNum, LogMessage[ ] messages )
		{
			if ( ( messages == null ) || ( messages.Length == 0 ) )
			{
				AddHoleToList( sdsId, holes, firstSeqNum, lastSeqNum );
				return false;
			}

			// The block is inclusive at both ends, so a block from 1 to 1001 asks for 1001
			// messages; the cast to int is fine here because IsConsistent never asks for more than
			// COMPARE_BLOCK + 1 numbers at a time.
			int seqCount = (int)( lastSeqNum - firstSeqNum + 1UL );

			// First check: if the message count is equal to the number of requested messages, and 
			// messages tally exactly against the number of requested messages, then everything is consistent.
			if ( ( ( messages.Length == seqCount ) && ( messages[ 0 ].Id.SequenceNumber == firstSeqNum ) &&
				( messages[ messages.Length - 1 ].Id.SequenceNumber == lastSeqNum ) ) )
			{
				return true;
			}

			// Second check: explicit step by step consistency check
			bool result = true;
			UInt64 prevSeqNum = firstSeqNum;
			for ( int i = 0; i < messages.Length; i++ )
			{
				// A sorted list?!
				if ( messages[ i ].Id.SequenceNumber < prevSeqNum )
				{
					// Very bad, indeed
					return false;
				}

				UInt64 currSeqNum = messages[ i ].Id.SequenceNumber;

				// A hole?
				if ( currSeqNum > prevSeqNum )
				{
					AddHoleToList( sdsId, holes, prevSeqNum, currSeqNum - 1UL );
					result = false;
					// This moves the expected number up to the message just found, and the
					// increment below then makes the next expected number currSeqNum + 1.
					prevSeqNum = currSeqNum;
				}

				prevSeqNum++;
			}

			// Last block
			if ( ( messages.Length > 0 ) && ( messages[ messages.Length - 1 ].Id.SequenceNumber < lastSeqNum ) )
			{
				AddHoleToList( sdsId, holes, messages[ messages.Length - 1 ].Id.SequenceNumber + 1, lastSeqNum );
				result = false;
			}

			return result;
		}

		/// <summary>
		/// Adds the hole to the list.
		/// </summary>
		/// <param name="sdsId">The SDS id.</param>
		/// <param name="holes">The holes.</param>
		/// <param name="firstSeqNum">The first seq num.</param>
		/// <param name="lastSeqNum">The last seq num.</param>
		private static void AddHoleToList( String sdsId, List<LoggerSequenceRange> holes, UInt64 firstSeqNum, UInt64 lastSeqNum )
		{
			// Can we merge it with the previous one?
			if ( ( holes.Count > 0 ) && ( firstSeqNum == ( holes[ holes.Count - 1 ].LastSequenceNumber + 1 ) ) )
			{
				// The merged range keeps the old start and takes the new end, and it carries the
				// sdsId given now rather than the one stored on the old hole.
				LoggerSequenceRange lastHole = new LoggerSequenceRange( sdsId, holes[ holes.Count - 1 ].FirstSequenceNumber, lastSeqNum );
				holes.RemoveAt( holes.Count - 1 );
				holes.Add( lastHole );
				return;
			}

			holes.Add( new LoggerSequenceRange( sdsId, firstSeqNum, lastSeqNum ) );
		}

		/// <summary>
		/// Collects the servers information for backup.
		/// </summary>
		private ServerInfo[] CollectServersInfoForBackup( )
		{
			String[] machineIds = GetMachineIdsInternal( true );
			// A storage with no machines passes null server info to CreateInternal.
			if ( ( machineIds == null ) || ( machineIds.Length == 0 ) )
			{
				return null;
			}

			List<ServerInfo> si = new List<ServerInfo>( machineIds.Length );
			for ( int i = 0; i < machineIds.Length; i++ )
			{
				string machineId = machineIds[ i ];
				var seqNum = GetLastSequenceNumberInternal( machineId );
				// The backup records each machine's last sequence number as both last and
				// acknowledged, so the new storage starts out with everything up to that point
				// counted as acknowledged.
				si.Add( new ServerInfo( machineId, string.Empty, seqNum, seqNum ) );
			}

			return si.ToArray( );
		}

		/// <summary>
		/// Converts an array of UTF 8 bytes to string.
		/// </summary>
		/// <param name="characters">The characters array.</param>
		/// <param name="startIndex">The first byte index.</param>
		/// <param name="count">The byte count.</param>
		/// <returns><see cref="String"/></returns>
		private static string UTF8ByteArrayToString( byte[] characters, int startIndex, int count )
		{
			// A start at or past the end gives an empty string, and the count is cut down to the
			// bytes that are left.
			if ( startIndex >= characters.Length )
			{
				return string.Empty;
			}

			int realCount = Math.Min( count, characters.Length - startIndex );
			return Encoding.UTF8.GetString( characters, startIndex, realCount );
		}

		/// <summary>
		/// Converts a string to UTF8 bytes.
		/// </summary>
		/// <param name="str">The string.</param>
		/// <returns>Byte sequence.</returns>
		private static byte[] StringToUTF8ByteArray( String str )
		{
			if ( str == null )
			{
				return Encoding.UTF8.GetBytes( NULL_STRING );
			}

			return Encoding.UTF8.GetBytes( str );
		}

		/// <summary>
		/// Size of the string in UTF8.
		/// </summary>
		/// <param name="str">The string.</param>
		/// <returns>The number of bytes.</returns>
		private static Int32 StringUTF8Size( String str )
		{
			if ( str == null )
			{
				return Encoding.UTF8.GetByteCount( NULL_STRING );
			}

			return Encoding.UTF8.GetByteCount( str );
		}

		/// <summary>
		/// The private arrays serializer.
		/// </summary>
		/// <param name="args">The arguments.</param>
		/// <returns>Binary data.</returns>
		protected static Byte[] ConvertToBinaryData( String[] args )
		{
			// Null and empty arrays both give null, so an empty array does not come back as an
			// empty array after a round trip.
			if ( ( args == null ) || ( args.Length == 0 ) )
			{
				return null;
			}

			using ( MemoryStream argsMemStream = new MemoryStream( ) )
			{
				// Strings are joined with a single zero byte between them; for example {"a","bc"}
				// becomes a 0 b c, four bytes.
				Byte[] arg = StringToUTF8ByteArray( args[ 0 ] );
				argsMemStream.Write( arg, 0, arg.Length );
				for ( Int32 i = 1; i < args.Length; i++ )
				{
					argsMemStream.WriteByte( 0 );
					arg = StringToUTF8ByteArray( args[ i ] );
					argsMemStream.Write( arg, 0, arg.Length );
				}

				return argsMemStream.ToArray();
			}
		}

		/// <summary>
		/// Deserializes binary data.
		/// </summary>
		/// <param name="data">The data.</param>
		/// <returns>The arguments.</returns>
		protected static String[] ConvertFromBinaryData( Byte[] data )
		{
			if ( data == null )
			{
				return null;
			}

			Char[] zeroChar = new Char[ 1 ] { (Char)0 };
			// Splitting on the zero character brings back each string, but a zero character inside
			// one of the original strings would split it in two.
			return UTF8ByteArrayToString( data, 0, data.Length ).Split( zeroChar );
		}

		/// <summary>
		/// Returns the size that a specific message occupies when saved in JET database.
		/// </summary>
		/// <param name="msg">The message.</param>
		/// <returns>The byte size.</returns>
		public static Int32 GetDataSizeInBytes( LogMessage msg )
		{
			if ( msg == null || ( msg.MessageData.IsNullOrEmpty( ) ) )
			{
				return 0;
			}

			// Matches the layout of ConvertToBinaryData: the UTF-8 size of each string plus one
			// separator byte between them; for example {"a","bc"} gives 1 + 2 + 1 = 4.
			int length = StringUTF8Size( msg.MessageData[ 0 ] );
			for ( int i = 1; i < msg.MessageData.Length; i++ )
			{
				length += StringUTF8Size( msg.MessageData[ i ] ) + 1;
			}

			return length;
		}

		/// <summary>
		/// Returns the size of a string truncated at charLimit characters, with every charater encoded as a 2-byte sequence.
		/// </summary>
		/// <param name="str">The string.</param>
		/// <param name="charLimit">Number of characters to be written; if the string is truncated, terminating 0
		/// is still written.</param>
		/// <returns>The byte size.</returns>
		protected static Int32 GetLimitedStringSize( String str, Int32 charLimit )
		{
			// A null string counts as just the 2-byte terminator.
			if ( str == null )
			{
				return 2;
			}

			// Counts 2 bytes per character up to the limit, plus a 2-byte terminator; for example
			// "hello" with a limit of 3 gives (3 + 1) * 2 = 8.
			return ( Math.Min( str.Length, charLimit ) + 1 ) * 2;
		}

		/// <summary>
		/// Appends the empty ID if not present yet.
		/// </summary>
		/// <param name="ids">The input IDs.</param>
		/// <returns>IDs, or IDs array with empty ID.</returns>
		protected static String[] AppendEmptyIdIfNotPresent( String[] ids )
		{
			if ( ids == null )
			{
				return null;
			}

			// The empty ID is added only once; an array that already has it is returned as it is,
			// and null stays null.
			foreach ( String id in ids )
			{
				if ( id == LogMessageSupport.EmptyId )
				{
					return ids;
				}
			}

			String[] extended = new String[ ids.Length + 1 ];
			ids.CopyTo( extended, 0 );
			extended[ ids.Length ] = LogMessageSupport.EmptyId;
			return extended;
		}

		/// <summary>
		/// Moves a storage file+directory to a new location.
		/// </summary>
		/// <param name="oldFullName">The old full name of the file.</param>
		/// <param name="newFullName">The new full name of the file.</param>
		protected virtual void MoveStorage( string oldFullName, string newFullName )
		{
			// By default, simply move the file, without assuming anything about logging directories and such
			Directory.Move( oldFullName, newFullName );
		}
	}
}
