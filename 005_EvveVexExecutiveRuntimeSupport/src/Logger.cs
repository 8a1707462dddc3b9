using System;
using System.Net;
using System.IO;
using System.Text;
using System.Threading;
using System.Diagnostics;
using System.Reflection;
using System.Collections.Generic;
using System.Resources;
using System.Runtime.CompilerServices;
using Microsoft.Win32;
using EvveVex.Executive.BasicTypes;

namespace EvveVex.Executive.RuntimeSupport
{
	//-----------------------------------------------------------------------------
	/// <summary>A static logging class that manages an in-memory log database and 
	/// can be used Instead of Trace, Debug and other similar methods.</summary>
	/// <remarks>This class' thread safe. All methods has be called in balance with 
	/// Close ( may require as much calls to Close as calls to Open depending on configuration ),
	/// in a general case it is enough to call single Close per application periods.</remarks>
	//-----------------------------------------------------------------------------
	public sealed class Logger
	{
		#region Public Constants
		//---------------------------------------------------------------------
		public const string ASSERT_MESSAGES_SOURCE           = "AssertTraceListener";
		public const string EXCEPTION_MESSAGE_PREFIX_DELIMITER = " - ";
		public const string PARTIAL_MESSAGE_BORDER           = "->";
		#endregion

		#region private Constants
		//---------------------------------------------------------------------
		private const string NULL_STRING                     = "null";
		private const string STORAGE_RECOVER_SUFFIX          = "RECOVERED";
		private const string SERVER_SUPPORT_RESOURCE         = "EvveVex.Executive.Host.Properties.Support";
		private const string BASE_REGISTRY_KEY_SETTING       = "BaseRegistryKey";
		private const string SERVER_ID_REGISTRY_VALUE        = "ServerID";
		private const string THREAD_NAME                     = "Logger Message Pump";
		private const string LOGGING_SOURCE_ID               = "Logger";
		private const string NEXT_SEQUENCE_NUMBER_REGVALUE   = "NextAvailableSequenceNumber";
		private const ulong  SEQUENCE_SLOT_SIZE              = 500;
		#endregion

		#region DiagnosticOperation Enumeration
		public enum DiagnosticOperation
		{
			ResetLogging,
			ClearSyncListeners,
			SetDefaultStorageType,
			GetThreadState,
			GetGlobalStorageConfiguration,
			GetTimeResolution,
			GetFloodDetectionPeriod,
			GetMaxDelayBeforeSend,
			GetMaxMessagesPerMs,
			GetMaxPacketSize,
			GetMaxQueueSize,
			GetMessagesCount,
			GetMessages,
			ClearMessagesInTheQueue,
			OpenLogDataStore,
		};
		#endregion

		#region Public Fields
		//---------------------------------------------------------------------
		/// <summary>Gets data store. This property must be used for OBSERVATION only.</summary>
		/// <remarks>This property must be used for OBSERVATION only.</remarks>
		public static ILogDataStore   DataStore             { get { return sLogger.mDataStore; } }
		#endregion

		#region Public Properties
		//---------------------------------------------------------------------
		/// <summary>Gets or sets global settings for the logger.</summary>
		public static LoggingSettings GlobalSettings
		{
			get { using (sLock.Lock)
				  return sLogger.mGlobalSettings;
			}
			set
			{
				using (sLock.Lock)
					sLogger.mGlobalSettings = value;
			}
		}

		//---------------------------------------------------------------------
		/// <summary>Gets current prefilters configuration.</summary>
		/// <remarks>The function returns null if configurations are not set.</remarks>
		//---------------------------------------------------------------------
		public static LogMachinePrefilters  GetPrefilters() 
		{
			using (sLock.Lock)
				return sLogger.mPrefiltersConfiguration == null ? null : new LogMachinePrefilters()
				{
					AllowedPrefilters  = sLogger.mPrefiltersConfiguration.GetIncludeFilters(),
					SuppressedPrefilters = sLogger.mPrefiltersConfiguration.GetExcludeFilters()
				};
		}

		//---------------------------------------------------------------------
		/// <summary>Loads prefilters configuration.</summary>
		/// <remarks>The loaded configuration is merged with the current one if it exists.</remarks>
		//---------------------------------------------------------------------
		public static void LoadPrefilters( bool log, Assembly configurationAssembly ) 
		{
			var configuration = new LogPrefiltersConfiguration();
			configuration.LoadFromConfiguration( configurationAssembly );
			string filter;
			DateTime timeStamp = DateTime.UtcNow;
			using ( sLock.Lock )
			{
				if ( sLogger.mPrefiltersConfiguration != null )
					sLogger.mPrefiltersConfiguration.MergeWith( configuration );
				else
					sLogger.mPrefiltersConfiguration = configuration;
				// The configuration is rendered while the lock is held, but logged after it is
				// released, because Log takes the same lock.
				filter = sLogger.mPrefiltersConfiguration?.ToString() ?? "";
			}
			if ( log )
				sLogger.Log( 1, PREFILTER_SET.Level, timeStamp, PREFILTER_SET.Visibility, PREFILTER_SET.HighPriority,
					PREFILTER_SET.MessageText, new object[] { filter }, PREFILTER_SET.UserId, PREFILTER_SET.UserName, PREFILTER_SET.Sources );
		}

		//---------------------------------------------------------------------
		/// <summary>Writes prefilters configuration.</summary>
		/// <remarks>Writes filters to the configuration of the specified assembly.</remarks>
		//---------------------------------------------------------------------
		public static void StorePrefilters( Assembly configurationAssembly ) 
		{
			LogPrefiltersConfiguration configuration = null;
			using ( sLock.Lock )
				configuration = sLogger.mPrefiltersConfiguration != null ?
						new LogPrefiltersConfiguration( sLogger.mPrefiltersConfiguration ) : new LogPrefiltersConfiguration();
			configuration.SaveToConfiguration( configurationAssembly );
		}

		//---------------------------------------------------------------------
		/// <summary>Resets prefilters using the specified excluding categories.</summary>
		/// <remarks>See LogPrefiltersConfiguration for information on available categories.</remarks>
		//---------------------------------------------------------------------
		public static void ResetPrefilter( bool log, LogPrefilterCategory[] excludeCategories ) 
		{
			string filter;
			DateTime timeStamp = DateTime.UtcNow;
			using ( sLock.Lock )
			{
				sLogger.mPrefiltersConfiguration = new LogPrefiltersConfiguration( excludeCategories );
				filter = sLogger.mPrefiltersConfiguration?.ToString() ?? "";
			}
			if ( log )
				sLogger.Log( 1, PREFILTER_SET.Level, timeStamp, PREFILTER_SET.Visibility, PREFILTER_SET.HighPriority,
					PREFILTER_SET.MessageText, new object[] { filter }, PREFILTER_SET.UserId, PREFILTER_SET.UserName, PREFILTER_SET.Sources );
		}

		//---------------------------------------------------------------------
		/// <summary>Adds a inclusionary filter using the specified categories.</summary>
		/// <remarks>See LogPrefiltersConfiguration for information on available categories.</remarks>
		//---------------------------------------------------------------------
		public static void AddAllowPrefilters( bool log, LogPrefilters prefilters )
		{
			if ( prefilters == null )
				return;
			string filter;
			DateTime timeStamp = DateTime.UtcNow;
			using ( sLock.Lock )
			{
				if ( sLogger.mPrefiltersConfiguration == null )
					sLogger.mPrefiltersConfiguration = new LogPrefiltersConfiguration();
				sLogger.mPrefiltersConfiguration.AddIncludeFilters( 
					prefilters.SourceCaptions,
					prefilters.SourceIds,
					prefilters.SourceTypes,
					prefilters.LogVisibilities, 
					prefilters.LogLevels );
				filter = sLogger.mPrefiltersConfiguration?.ToString() ?? "";
			}
			if ( log )
				sLogger.Log( 1, PREFILTER_SET.Level, timeStamp, PREFILTER_SET.Visibility, PREFILTER_SET.HighPriority,
					PREFILTER_SET.MessageText, new object[] { filter }, PREFILTER_SET.UserId, PREFILTER_SET.UserName, PREFILTER_SET.Sources );
		}

		//---------------------------------------------------------------------
		/// <summary>Adds an exclusion filter using the specified categories.</summary>
		/// <remarks>See LogPrefiltersConfiguration for information on available categories.</remarks>
		//---------------------------------------------------------------------
		public static void AddSuppressPrefilters( bool log, LogPrefilters prefilters ) 
		{
			if ( prefilters == null )
				return;
			string filter;
			DateTime timeStamp = DateTime.UtcNow;
			using ( sLock.Lock )
			{
				if ( sLogger.mPrefiltersConfiguration == null )
					sLogger.mPrefiltersConfiguration = new LogPrefiltersConfiguration();
				sLogger.mPrefiltersConfiguration.AddExcludeFilters( 
					prefilters.SourceCaptions,
					prefilters.SourceIds,
					prefilters.SourceTypes,
					prefilters.LogVisibilities, 
					prefilters.LogLevels );
				filter = sLogger.mPrefiltersConfiguration?.ToString() ?? "";
			}
			if ( log )
				sLogger.Log( 1, PREFILTER_SET.Level, timeStamp, PREFILTER_SET.Visibility, PREFILTER_SET.HighPriority,
					PREFILTER_SET.MessageText, new object[] { filter }, PREFILTER_SET.UserId, PREFILTER_SET.UserName, PREFILTER_SET.Sources );
		}

		//---------------------------------------------------------------------
		/// <summary>Returns true if console output listener is enabled.</summary>
		/// <remarks>The logger stores its records internally and passes it to ILogSyncLister object and ILogAgent
		/// objects that allow to process these records.</remarks>
		//---------------------------------------------------------------------
		private bool mEnableConsoleOutput = true;
		public  static bool ConsoleOutputEnabled
		{
			get { return sLogger.mEnableConsoleOutput; }
			set
			{
				using ( sLock.Lock )
					if ( value != sLogger.mEnableConsoleOutput )
					{
						if ( value )
							Logger.AddSyncListener( sLogger.mConsoleSyncListener );
						else
							Logger.RemoveSyncListener( sLogger.mConsoleSyncListener );
						sLogger.mEnableConsoleOutput = value;
					}
			}
		}

		//---------------------------------------------------------------------
		/// <summary>Returns true if asynchronous listeners are enabled just like data store.</summary>
		/// <remarks>The logger stores its records internally and passes it to ILogSyncLister object and ILogAgent
		/// objects that allow to process these records.</remarks>
		//---------------------------------------------------------------------
		private bool mEnableAsyncListeners = true;
		public  static bool AsyncListenersEnabled
		{
			get { return sLogger.mEnableAsyncListeners; }
			set
			{
				using ( sLock.Lock )
					if ( value != sLogger.mEnableAsyncListeners )
					{
						if ( !value )
							sLogger.mMessagesList.Clear();
						sLogger.mEnableAsyncListeners = value;
					}
			}
		}
		#endregion

		#region Private Data
		//---------------------------------------------------------------------
		private static readonly LogMessage DATABASE_ERROR_MESSAGE = LogMessageSupport.CreateLogMessage( 
			DateTime.MinValue, 
			LogMessageSupport.EmptyId,
			null, 0, LogLevel.Error, LogVisibility.Trace | LogVisibility.ConsoleOnly, false, string.Empty, null, null, null, string.Empty,
			new LogSource[] { new LogSource( LOGGING_SOURCE_ID, LogSourceType.Generic, "Logging database" ) } );

		private static readonly LogMessage FLOOD_MESSAGE          = LogMessageSupport.CreateLogMessage( DateTime.MinValue, LogMessageSupport.EmptyId,
			null, 0, LogLevel.Error, LogVisibility.Trace | LogVisibility.ConsoleOnly, false, "The logging system is flooded", null, null, null, string.Empty,
			new LogSource[] { new LogSource( LOGGING_SOURCE_ID, LogSourceType.Generic, "LogStatus " + LogStatus.Flooded.ToString() ) } );

		private static readonly LogMessage QUEUE_FULL_MESSAGE     = LogMessageSupport.CreateLogMessage( DateTime.MinValue, LogMessageSupport.EmptyId,
			null, 0, LogLevel.Error, LogVisibility.Trace | LogVisibility.ConsoleOnly, false, "The logging queue is full", null, null, null, string.Empty,
			new LogSource[] { new LogSource( LOGGING_SOURCE_ID, LogSourceType.Generic, "LogStatus " + LogStatus.QueueFull.ToString() ) } );

		private static readonly LogMessage ERROR_LOGGING_MESSAGE  = LogMessageSupport.CreateLogMessage( DateTime.MinValue, LogMessageSupport.EmptyId, 
			null, 0, LogLevel.Error, LogVisibility.NoReport, false, "Error when performing a log", null, null, null, string.Empty,
			new LogSource[] { new LogSource( LOGGING_SOURCE_ID, LogSourceType.Generic, "Error when performing a log" ) } );

		private static readonly LogMessage PREFILTER_SET          = LogMessageSupport.CreateLogMessage( DateTime.MinValue, LogMessageSupport.EmptyId,
			null, 0, LogLevel.Info, LogVisibility.Trace | LogVisibility.ConsoleOnly, true, "Prefilter is set to\r\n{0}", null, null, null, string.Empty,
			new LogSource[] { new LogSource( LOGGING_SOURCE_ID, LogSourceType.Generic, "Prefilter" ) } );

		private static LogDataStoreType sDefaultStorageType = LogDataStoreType.DbSqlCompact;

		public static bool    AddTimestamp                  = true;
		public static bool    AddMethodInfo                 = true;
		public static bool    AddFileLineInfo               = false;

		private static readonly bool sSymbolicInfoAvailable = false;
		private static TraceSwitch sGlobalSwitch            = new TraceSwitch( "GlobalSwitch", "Entire Application", "Verbose" );
		#endregion Private Data

		#region Public Data
		//---------------------------------------------------------------------
		/// <summary>Synchronization object to be used in combination with any operations on static lists.</summary>
		//---------------------------------------------------------------------
		private static readonly SmartLock sLock = new SmartLock();
		private static readonly EventWaitHandle sNotifyEvt          = new EventWaitHandle( false, EventResetMode.AutoReset );
		private static readonly EventWaitHandle sLogAgentLinkedEvt  = new EventWaitHandle( false, EventResetMode.ManualReset );
		private static readonly EventWaitHandle sLogAgentUnlinkFinishedEvt   = new EventWaitHandle( false, EventResetMode.AutoReset );

		private static readonly Logger sLogger              = new Logger();

		private           Thread             mLogMessagesThread            = null;
		// threading stuff
		private volatile bool                mIsClearingLogAgent           = false;
		private volatile bool                mIsClosing                    = false;
		private          bool                mIsClosed                     = false;

		private          List<LogMessage>    mMessagesList                 = null;
		private          List<ILogSyncListener> mSyncListeners             = null;

		// members
		private          ILogAgent           mLogAgent                     = null;
		private          HashSet<string>     mFailedLogs                   = new HashSet<string>();
		private          LogDataStoreConfiguration mDataStoreConfiguration;
		private          ILogDataStore       mDataStore                    = null;
		private          ILogSyncListener    mConsoleSyncListener          = null;

		private          LoggingSettings     mGlobalSettings               = null;
		private          LogPrefiltersConfiguration mPrefiltersConfiguration = null;

		private          string              mMachineId                    = null; // can be accessed by the thread at lock

		private          string              mMachineName                  = null; // can be accessed by the thread at lock

		private          string              mUpperSequenceSlotRegistryKey = null;
		private          ulong               mUpperSequenceSlot            = 0;
		private          DateTime?           mLastTimeStamp                 = null;
		private          int                 mBurstMessageCount            = 0;
		private          bool                mIsFlooded                    = false;
		private          bool                mIsQueueFull                  = false;
		private          bool                mIsStorageFailed              = false; // can be accessed by the thread at lock
		private          bool                mIsStoragePaused              = false; // can be accessed by the thread at lock
		private          List<LogStatus>     mLogStatusHistory             = null;

		private          LogStatus           mThOldLogStatus               = LogStatus.Ok;
		private          LogStatus           mThLogStatus                  = LogStatus.Ok;
		private          bool                mThLogStatusChanged           = false;
		private          DateTime            mThTimeMark                   = DateTime.UtcNow;
		#endregion Public Data

		#region Construction and Destruction
		static Logger()
		{
			// symbolic info
			StackFrame f = new StackFrame( 0, true );
			if ( f.GetFileName() != null )
				sSymbolicInfoAvailable = true;

			sGlobalSwitch.Level = TraceLevel.Verbose;

			sLogger.mLogMessagesThread = new Thread( new ParameterizedThreadStart( sLogger.ThreadPump ) );
			sLogger.mLogMessagesThread.Name = Logger.THREAD_NAME;
			// The instance is passed as the thread argument and not read from the static field,
			// which may not be assigned in the expected order during type initialization.
			sLogger.mLogMessagesThread.Start( sLogger );	// use static field does not guarantee the proper order of initialization

			Logger.LogDiagnostic( 1, new LogSource[] {
				new LogSource( LOGGING_SOURCE_ID, LogSourceType.Generic, LOGGING_SOURCE_ID ) },
				LogVisibility.Trace | LogVisibility.ConsoleOnly, false, "Logger opened." );
		}

		//---------------------------------------------------------------------
		/// <summary>default constructor can be enlised.</summary>
		//---------------------------------------------------------------------
		private Logger()
		{
			mLogStatusHistory    = new List<LogStatus>();
			mMessagesList        = new List<LogMessage>();
			mSyncListeners       = new List<ILogSyncListener>();
			mConsoleSyncListener = new LogSyncListenerConsole();
			mSyncListeners.Add( mConsoleSyncListener );

			mGlobalSettings      = new LoggingSettings( string.Empty, LogDataStoreType.Default );
		}
		#endregion

		#region Public Methods
		//---------------------------------------------------------------------
		/// <summary>Closes the logger. This function must be called in balance with each LinkLogAgent,
		/// however multiple calls are allowed (function is idempotent). In specific cases the function
		/// may interact with database. </summary>
		/// <remarks>This function is intended to be called when the application shuts down; it stops the
		/// message pump thread and flushes the remaining messages.</remarks>
		//---------------------------------------------------------------------
		public static void Close()
		{
			Logger.LogDiagnostic( 1, new LogSource[] { 
				new LogSource( LOGGING_SOURCE_ID, LogSourceType.Generic, LOGGING_SOURCE_ID ) },
				LogVisibility.Trace | LogVisibility.ConsoleOnly, false, "Logger closed." );

			string                   machineName     = null;
			ILogDataStore            logDataStore    = null;
			ILogSyncListener[]       syncListeners   = null;
			bool                     enabledAsync    = false;
			bool                     storageFailed   = false;
			bool                     storagePaused   = false;
			using ( sLock.Lock )
			{
				// return silently if multiple destruction attempts
				if ( sLogger.mIsClosing || sLogger.mIsClosed )
					return;

				sLogger.mIsClosing = true;
				machineName        = sLogger.mMachineName;
				logDataStore       = sLogger.mDataStore;
				syncListeners      = sLogger.mSyncListeners.ToArray();
				// Listeners are removed under the lock and disposed outside it, so a slow Dispose
				// cannot block threads that are logging.
				sLogger.mSyncListeners.Clear();
				enabledAsync       = sLogger.mEnableAsyncListeners;
				storageFailed      = sLogger.mIsStorageFailed;
				storagePaused      = sLogger.mIsStoragePaused;
				sLock.Pulse();	// notify thread that we are closing
			}

			sNotifyEvt.Set();	// enforce thread to resume

			for ( int i = 0; i < syncListeners.Length; i++ )
				try { syncListeners[i].Dispose(); }
				catch { } // ignore any error

			// The pump thread must have exited before the remaining queue is read without the lock
			// below.
			sLogger.mLogMessagesThread.Join();	// wait until thread properly dies

			bool newlyCreated        = false;
			ILogDataStore tempStorage = logDataStore;
			// only guarranteed flushes should happen when async listeners are disabled
			if ( enabledAsync )
				tempStorage = ProvideSafeDataStorage( tempStorage, storageFailed, storagePaused, out newlyCreated );

			if ( tempStorage != null )
			{
				FlushMessagesIgnoringErrors( tempStorage, sLogger.mMessagesList, !newlyCreated, machineName );
				if ( newlyCreated )
					tempStorage.Dispose();
			}
			else
			{
				if ( enabledAsync )
					EmergencyFlush( sLogger.mMessagesList, machineName );
			}

			using ( sLock.Lock )
			{
				sLogger.mMessagesList.Clear();
				sLogger.mDataStore = null;
				sLogger.mIsClosed = true;
				sLogger.mIsClosing = false;
			}
			if ( logDataStore != null )
				logDataStore.Dispose(); // can be ignored
		}

		//---------------------------------------------------------------------
		/// <summary>Links data log agent object that provides common GUI access for data stream to logger.</summary>
		//---------------------------------------------------------------------
		public static void LinkLogAgent( ILogAgent logAgent )
		{
			if ( logAgent == null )
				return;

			LogDataStoreConfiguration? logAgentConfiguration = null;

			using ( RegistryKey key = logAgent.GetRegistryKey() )
			using ( sLock.Lock )
			{
				if ( key != null)
					sLogger.mUpperSequenceSlotRegistryKey = key.Name;

				// thread sync: logger can be closed
				if ( sLogger.mIsClosing || sLogger.mIsClosed )
					return;

				// When the configuration is unchanged, only the agent is swapped and the current
				// store is kept.
				if( sLogger.mDataStoreConfiguration != logAgent.DataStoreConfiguration )
					logAgentConfiguration = logAgent.DataStoreConfiguration;
				else
					sLogger.mLogAgent = logAgent;
			}

			if ( logAgentConfiguration == null )
			{
				sLogAgentLinkedEvt.Set();
				return;
			}

			string      machineId = null;
			string      machineName = null;

			using ( sLock.Lock )
			{
				machineId   = logAgent.MachineId;
				if ( string.IsNullOrEmpty( sLogger.mMachineName ) )
					sLogger.mMachineName = Environment.MachineName;
				machineName = sLogger.mMachineName;
			}

			{
				ILogDataStore newLogDataStore = logAgent.DataStore;

				if ( newLogDataStore == null )
					newLogDataStore = OpenAndSyncLogDataStore( logAgentConfiguration.Value, machineId, machineName );

				ILogDataStore oldLogDataStore = null;
				using ( sLock.Lock )
				{
					oldLogDataStore                  = sLogger.mDataStore;
					sLogger.mDataStore               = newLogDataStore;
					sLogger.mDataStoreConfiguration  = logAgentConfiguration.Value;
					sLogger.mLogAgent                = logAgent;
				}

				if ( newLogDataStore != null )
				{
					ulong currentSequenceNumber = GetSequenceNumber( machineId );
					sLogger.UpdateUpperSequenceSlot( currentSequenceNumber );
				}

				if ( oldLogDataStore != null )
				{
					oldLogDataStore.Dispose();
				}
			}

			sLogAgentLinkedEvt.Set();
		}

		//---------------------------------------------------------------------
		/// <summary>Removes a GUI access provider from the logger.</summary>
		//---------------------------------------------------------------------
		public static void UnlinkLogAgent()
		{
			using ( sLock.Lock )
			{
				if ( sLogger.mIsClosing || sLogger.mIsClosed )
					return;

				sLogger.mIsClearingLogAgent = true;
				if ( sLogger.mDataStore != null )	// immidietly break sleeping operation inside DB
					sLogger.mDataStore.Interrupt();

				sLock.Pulse();	// notify thread that the log agent is being cleared
			}
			
			sNotifyEvt.Set();	// enforce thread to resume

			// This blocks until the pump clears the agent. It relies on the pump thread running;
			// if the logger closes first, this wait has nothing to release it.
			sLogAgentUnlinkFinishedEvt.WaitOne(); // block until pump thread clears log agent info
		}

		//---------------------------------------------------------------------
		/// <summary>Adds object for in-thread syncronous notification of incoming debug log messages.</summary>
		//---------------------------------------------------------------------
		public static void AddSyncListener( ILogSyncListener syncListener )
		{
			using ( sLock.Lock )
			{
				if ( sLogger.mIsClosing || sLogger.mIsClosed )
					return;

				sLogger.mSyncListeners.Add( syncListener );
			}
		}

		//---------------------------------------------------------------------
		/// <summary>Removes syncronous notification/listener from the logger. The object must be added by AddSyncListener.</summary>
		//---------------------------------------------------------------------
		public static void RemoveSyncListener( ILogSyncListener syncListener )
		{
			using ( sLock.Lock )
			{
				if ( sLogger.mIsClosing || sLogger.mIsClosed )
					return;

				sLogger.mSyncListeners.Remove( syncListener );
			}
		}

		//---------------------------------------------------------------------
		/// <summary>Modifies the logging level.</summary>
		//---------------------------------------------------------------------
		public static void SetTraceLevel( TraceLevel level )
		{
			using ( sLock.Lock )
			{
				if ( sLogger.mIsClosing || sLogger.mIsClosed )
					return;

				sGlobalSwitch.Level = level;
			}
		}

		//---------------------------------------------------------------------
		/// <summary>Forces storage backup.</summary>
		//---------------------------------------------------------------------
		public static bool BackupStorage()
		{
			ILogDataStore logDataStore = DataStore;

			if (logDataStore != null)
			{
				try
				{
					logDataStore.Backup();
				}
				catch
				{
					return false;
				}
			}

			string                   machineId       = null;
			string                   machineName     = null;
			ulong                    sequenceNumber  = 0;
			bool                     storageFailed   = false;

			using (sLock.Lock)
			{
				machineId = sLogger.mMachineId;
				if (string.IsNullOrEmpty(sLogger.mMachineName))
					sLogger.mMachineName = Environment.MachineName;
				machineName = sLogger.mMachineName;
				sequenceNumber = sLogger.mUpperSequenceSlot * SEQUENCE_SLOT_SIZE;
				storageFailed = sLogger.mIsStorageFailed;
			}

			// A backup store is created only after a failure. When storage is healthy, Backup
			// above is the only action taken, and it has succeeded.
			if (!storageFailed)
				return true;

			LogDataStoreConfiguration logDataStoreConfiguration = GetGlobalStorageConfiguration();

			try
			{
				logDataStore = CreateLogDataStoreInstance(logDataStoreConfiguration);

				// When no slot has been reserved yet, the registry value is used. If reading it
				// fails, backup numbering starts from 0.
				if (sequenceNumber == 0 && !LoadNextAvailbaleSequenceNumber(out sequenceNumber))
					sequenceNumber = 0;

				logDataStore.ForceBackup(logDataStoreConfiguration.BaseFolder, logDataStoreConfiguration.StorageName, machineId, machineName, sequenceNumber);
			}
			catch
			{
				if (logDataStore != null)
					logDataStore.Dispose();
				return false;
			}

			ILogDataStore oldLogDataStore = null;
			using (sLock.Lock)
			{
				oldLogDataStore = sLogger.mDataStore;
				sLogger.mDataStore = logDataStore;
				sLogger.mDataStoreConfiguration = logDataStoreConfiguration;
			}

			if (oldLogDataStore != null)
				oldLogDataStore.Dispose();

			return true;
		}
		#endregion Public Methods

		#region Traces
		[MethodImpl( MethodImplOptions.NoInlining )]
		public static void LogTrace( LogSource source, string messageStringId, params object[] args )
		{
			// timestamp is acquired before TL is called to cover effectively lock section
			DateTime now = DateTime.UtcNow;
			sLogger.Log( 1, LogLevel.Trace, now, LogVisibility.NoReport, false, messageStringId, args, null, null, new LogSource[] { source } );
		}

		[MethodImpl( MethodImplOptions.NoInlining )]
		public static void LogTrace( LogSource source, LogVisibility visibility, bool highPriority, string messageStringId, params object[] args )
		{
			// timestamp is acquired before TL is called to cover effectively lock section
			DateTime now = DateTime.UtcNow;
			sLogger.Log( 1, LogLevel.Trace, now, visibility, highPriority, messageStringId, args, null, null, new LogSource[] { source } );
		}

		[MethodImpl( MethodImplOptions.NoInlining )]
		public static void LogTrace( LogSource[] sources, LogVisibility visibility, bool highPriority, string messageStringId, params object[] args )
		{
			// timestamp is acquired before TL is called to cover effectively lock section
			DateTime now = DateTime.UtcNow;
			sLogger.Log( 1, LogLevel.Trace, now, visibility, highPriority, messageStringId, args, null, null, sources );
		}

		[MethodImpl( MethodImplOptions.NoInlining )]
		public static void LogTrace( int externalStackDepth, LogSource[] sources, LogVisibility visibility, bool highPriority, string messageStringId, params object[] args )
		{
			// timestamp is acquired before TL is called to cover effectively lock section
			DateTime now = DateTime.UtcNow;
			sLogger.Log( externalStackDepth + 1, LogLevel.Trace, now, visibility, highPriority, messageStringId, args, null, null, sources );
		}

		[MethodImpl( MethodImplOptions.NoInlining )]
		public static void LogTrace( LogSource source, Exception e )
		{
			DateTime now = DateTime.UtcNow;
			LogException( LogLevel.Trace, now, 1, new LogSource[] { source }, string.Empty, e );
		}

		[MethodImpl( MethodImplOptions.NoInlining )]
		public static void LogTrace( LogSource source, string messagePrefix, Exception e )
		{
			DateTime now = DateTime.UtcNow;
			LogException( LogLevel.Trace, now, 1, new LogSource[] { source }, messagePrefix, e );
		}

		[MethodImpl( MethodImplOptions.NoInlining )]
		public static void LogTrace( LogSource[] sources, string messagePrefix, Exception e )
		{
			DateTime now = DateTime.UtcNow;
			LogException( LogLevel.Trace, now, 1, sources, messagePrefix, e );
		}

		[MethodImpl( MethodImplOptions.NoInlining )]
		public static void LogTrace( int externalStackDepth, LogSource[] sources, string messagePrefix, Exception e )
		{
			DateTime now = DateTime.UtcNow;
			LogException( LogLevel.Trace, now, externalStackDepth + 1, sources, messagePrefix, e );
		}
		#endregion Traces

		#region Infos
		[MethodImpl( MethodImplOptions.NoInlining )]
		public static void LogInfo( LogSource source, string messageStringId, params object[] args )
		{
			// timestamp is acquired before IL is called to cover effectively lock section
			DateTime now = DateTime.UtcNow;
			sLogger.Log( 1, LogLevel.Info, now, LogVisibility.NoReport, false, messageStringId, args, null, null, new LogSource[] { source } );
		}

		[MethodImpl( MethodImplOptions.NoInlining )]
		public static void LogInfo( LogSource source, LogVisibility visibility, bool highPriority, string messageStringId, params object[] args )
		{
			// timestamp is acquired before IL is called to cover effectively lock section
			DateTime now = DateTime.UtcNow;
			sLogger.Log( 1, LogLevel.Info, now, visibility, highPriority, messageStringId, args, null, null, new LogSource[] { source } );
		}

		[MethodImpl( MethodImplOptions.NoInlining )]
		public static void LogInfo( LogSource[] sources, LogVisibility visibility, bool highPriority, string messageStringId, params object[] args )
		{
			// timestamp is acquired before TL is called to cover effectively lock section
			DateTime now = DateTime.UtcNow;
			sLogger.Log( 1, LogLevel.Info, now, visibility, highPriority, messageStringId, args, null, null, sources );
		}

		[MethodImpl( MethodImplOptions.NoInlining )]
		public static void LogInfo( int externalStackDepth, LogSource[] sources, LogVisibility visibility, bool highPriority, string messageStringId, params object[] args )
		{
			// timestamp is acquired before TL is called to cover effectively lock section
			DateTime now = DateTime.UtcNow;
			sLogger.Log( externalStackDepth + 1, LogLevel.Info, now, visibility, highPriority, messageStringId, args, null, null, sources );
		}

		[MethodImpl( MethodImplOptions.NoInlining )]
		public static void LogInfo( LogSource source, Exception e )
		{
			DateTime now = DateTime.UtcNow;
			LogException( LogLevel.Info, now, 1, new LogSource[] { source }, string.Empty, e );
		}

		[MethodImpl( MethodImplOptions.NoInlining )]
		public static void LogInfo( LogSource source, string messagePrefix, Exception e )
		{
			DateTime now = DateTime.UtcNow;
			LogException( LogLevel.Info, now, 1, new LogSource[] { source }, messagePrefix, e );
		}

		[MethodImpl( MethodImplOptions.NoInlining )]
		public static void LogInfo( LogSource[] sources, string messagePrefix, Exception e )
		{
			DateTime now = DateTime.UtcNow;
			LogException( LogLevel.Info, now, 1, sources, messagePrefix, e );
		}

		[MethodImpl( MethodImplOptions.NoInlining )]
		public static void LogInfo( int externalStackDepth, LogSource[] sources, string messagePrefix, Exception e )
		{
			DateTime now = DateTime.UtcNow;
			LogException( LogLevel.Info, now, externalStackDepth + 1, sources, messagePrefix, e );
		}
		#endregion Infos

		#region Warnings
		[MethodImpl( MethodImplOptions.NoInlining )]
		public static void LogWarning( LogSource source, string messageStringId, params object[] args )
		{
			// timestamp is acquired before TW is called to cover effectively lock section
			DateTime now = DateTime.UtcNow;
			sLogger.Log( 1, LogLevel.Warning, now, LogVisibility.NoReport, false, messageStringId, args, null, null, new LogSource[] { source } );
		}

		[MethodImpl( MethodImplOptions.NoInlining )]
		public static void LogWarning( LogSource source, LogVisibility visibility, bool highPriority, string messageStringId, params object[] args )
		{
			// timestamp is acquired before TW is called to cover effectively lock section
			DateTime now = DateTime.UtcNow;
			sLogger.Log( 1, LogLevel.Warning, now, visibility, highPriority, messageStringId, args, null, null, new LogSource[] { source } );
		}

		[MethodImpl( MethodImplOptions.NoInlining )]
		public static void LogWarning( LogSource[] sources, LogVisibility visibility, bool highPriority, string messageStringId, params object[] args )
		{
			// timestamp is acquired before TL is called to cover effectively lock section
			DateTime now = DateTime.UtcNow;
			sLogger.Log( 1, LogLevel.Warning, now, visibility, highPriority, messageStringId, args, null, null, sources );
		}

		[MethodImpl( MethodImplOptions.NoInlining )]
		public static void LogWarning( int externalStackDepth, LogSource[] sources, LogVisibility visibility, bool highPriority, string messageStringId, params object[] args )
		{
			// timestamp is acquired before TL is called to cover effectively lock section
			DateTime now = DateTime.UtcNow;
			sLogger.Log( externalStackDepth + 1, LogLevel.Warning, now, visibility, highPriority, messageStringId, args, null, null, sources );
		}

		[MethodImpl( MethodImplOptions.NoInlining )]
		public static void LogWarning( LogSource source, Exception e )
		{
			DateTime now = DateTime.UtcNow;
			LogException( LogLevel.Warning, now, 1, new LogSource[] { source }, string.Empty, e );
		}

		[MethodImpl( MethodImplOptions.NoInlining )]
		public static void LogWarning( LogSource source, string messagePrefix, Exception e )
		{
			DateTime now = DateTime.UtcNow;
			LogException( LogLevel.Warning, now, 1, new LogSource[] { source }, messagePrefix, e );
		}

		[MethodImpl( MethodImplOptions.NoInlining )]
		public static void LogWarning( LogSource[] sources, string messagePrefix, Exception e )
		{
			DateTime now = DateTime.UtcNow;
			LogException( LogLevel.Warning, now, 1, sources, messagePrefix, e );
		}

		[MethodImpl( MethodImplOptions.NoInlining )]
		public static void LogWarning( int externalStackDepth, LogSource[] sources, string messagePrefix, Exception e )
		{
			DateTime now = DateTime.UtcNow;
			LogException( LogLevel.Warning, now, externalStackDepth + 1, sources, messagePrefix, e );
		}
		#endregion Warnings

		#region Errors
		[MethodImpl( MethodImplOptions.NoInlining )]
		public static void LogError( LogSource source, string messageStringId, params object[] args )
		{
			// timestamp is acquired before TE is called to cover effectively lock section
			DateTime now = DateTime.UtcNow;
			sLogger.Log( 1, LogLevel.Error, now, LogVisibility.NoReport, false, messageStringId, args, null, null, new LogSource[] { source } );
		}

		[MethodImpl( MethodImplOptions.NoInlining )]
		public static void LogError( LogSource source, LogVisibility visibility, bool highPriority, string messageStringId, params object[] args )
		{
			// timestamp is acquired before TE is called to cover effectively lock section
			DateTime now = DateTime.UtcNow;
			sLogger.Log( 1, LogLevel.Error, now, visibility, highPriority, messageStringId, args, null, null, new LogSource[] { source } );
		}

		[MethodImpl( MethodImplOptions.NoInlining )]
		public static void LogError( LogSource[] sources, LogVisibility visibility, bool highPriority, string messageStringId, params object[] args )
		{
			// timestamp is acquired before TL is called to cover effectively lock section
			DateTime now = DateTime.UtcNow;
			sLogger.Log( 1, LogLevel.Error, now, visibility, highPriority, messageStringId, args, null, null, sources );
		}

		[MethodImpl( MethodImplOptions.NoInlining )]
		public static void LogError( int externalStackDepth, LogSource[] sources, LogVisibility visibility, bool highPriority, string messageStringId, params object[] args )
		{
			// timestamp is acquired before TL is called to cover effectively lock section
			DateTime now = DateTime.UtcNow;
			sLogger.Log( externalStackDepth + 1, LogLevel.Error, now, visibility, highPriority, messageStringId, args, null, null, sources );
		}

		[MethodImpl( MethodImplOptions.NoInlining )]
		public static void LogError( LogSource source, Exception e )
		{
			DateTime now = DateTime.UtcNow;
			LogException( LogLevel.Error, now, 1, new LogSource[] { source }, string.Empty, e );
		}

		[MethodImpl( MethodImplOptions.NoInlining )]
		public static void LogError( LogSource source, string messagePrefix, Exception e )
		{
			DateTime now = DateTime.UtcNow;
			LogException( LogLevel.Error, now, 1, new LogSource[] { source }, messagePrefix, e );
		}

		[MethodImpl( MethodImplOptions.NoInlining )]
		public static void LogError( LogSource[] sources, string messagePrefix, Exception e )
		{
			DateTime now = DateTime.UtcNow;
			LogException( LogLevel.Error, now, 1, sources, messagePrefix, e );
		}

		[MethodImpl( MethodImplOptions.NoInlining )]
		public static void LogError( int externalStackDepth, LogSource[] sources, string messagePrefix, Exception e )
		{
			DateTime now = DateTime.UtcNow;
			LogException( LogLevel.Error, now, externalStackDepth + 1, sources, messagePrefix, e );
		}
		#endregion Errors

		#region Diagnostics
		[MethodImpl( MethodImplOptions.NoInlining )]
		public static void LogDiagnostic( LogSource source, string messageStringId, params object[] args )
		{
			// timestamp is acquired before LD is called to cover effectively lock section
			DateTime now = DateTime.UtcNow;
			sLogger.Log( 1, LogLevel.Diagnostic, now, LogVisibility.NoReport, false, messageStringId, args, null, null, new LogSource[] { source } );
		}

		[MethodImpl( MethodImplOptions.NoInlining )]
		public static void LogDiagnostic( int externalStackDepth, LogSource[] sources, LogVisibility visibility, bool highPriority, string messageStringId, params object[] args )
		{
			// timestamp is acquired before LD is called to cover effectively lock section
			DateTime now = DateTime.UtcNow;
			sLogger.Log( externalStackDepth + 1, LogLevel.Diagnostic, now, visibility, highPriority, messageStringId, args, null, null, sources );
		}
		#endregion Diagnostics

		#region Get Formatted Message
		//---------------------------------------------------------------------
		/// <summary>Returns a string with formatting done, if any available.
		/// For formatting to work args must be initialized.</summary>
		//---------------------------------------------------------------------
		public static string GetFormattedMessage( string messageId, object[] args )
		{
			return GetFormattedMessage( (ResourceManager)null, messageId, args );
		}
		//---------------------------------------------------------------------
		/// <summary>Returns a string with formatting done, if any available.
		/// For formatting to work args must be initialized.</summary>
		//---------------------------------------------------------------------
		public static string GetFormattedMessage( ResourceManager resMgr, string messageId, object[] args )
		{
			string msg = resMgr != null ? resMgr.GetString( messageId ) : messageId;

			// we don't copy any message parameters
			if ( args == null || args.Length == 0 )
				return msg;

			try
			{
				return string.Format( msg, args );
			}
			catch ( FormatException )
			{
			}
			return msg;
		}
		#endregion

		#region Logging Status
		//---------------------------------------------------------------------
		/// <summary>Gets logging status.</summary>
		//---------------------------------------------------------------------
		public static LogStatus  GetStatus()
		{
			using ( sLock.Lock )
				return GetStatusUnsafe();
		}
		private static LogStatus  GetStatusUnsafe()
		{
			LogStatus status = LogStatus.Ok;
			if ( sLogger.mIsStoragePaused )
				status |= LogStatus.StoragePaused;
			if ( sLogger.mIsStorageFailed )
				status |= LogStatus.StorageFailed;
			if ( sLogger.mIsQueueFull )
				status |= LogStatus.QueueFull;
			if ( sLogger.mIsFlooded )
				status |= LogStatus.Flooded;
			return status;
		}
		#endregion

		#region Low Level Diagnostic Interface
		public static object  DiagnosticMethod( DiagnosticOperation operation, params object[] args )
		{
			object result = null;

			switch ( operation )
			{
				case DiagnosticOperation.ResetLogging :
					result = Test_ResetLogging();
					break;

				case DiagnosticOperation.ClearSyncListeners :
					result = Test_ClearSyncListeners();
					break;

				case DiagnosticOperation.SetDefaultStorageType :
					sDefaultStorageType = (LogDataStoreType)args[0];
					break;

				case DiagnosticOperation.GetThreadState :
					result = Test_GetThreadState();
					break;

				case DiagnosticOperation.GetGlobalStorageConfiguration :
					result = GetGlobalStorageConfiguration();
					break;

				case DiagnosticOperation.GetTimeResolution :
					result = sLogger.mGlobalSettings.TimeResolution;
					break;

				case DiagnosticOperation.GetFloodDetectionPeriod :
					result = sLogger.mGlobalSettings.FloodDetectionPeriod;
					break;

				case DiagnosticOperation.GetMaxDelayBeforeSend :
					result = sLogger.mGlobalSettings.MaxDelayBeforeSend;
					break;

				case DiagnosticOperation.GetMaxMessagesPerMs :
					result = sLogger.mGlobalSettings.MaxMessagesPerMillisecond;
					break;

				case DiagnosticOperation.GetMaxPacketSize :
					result = sLogger.mGlobalSettings.MaxPacketSize;
					break;

				case DiagnosticOperation.GetMaxQueueSize :
					result = sLogger.mGlobalSettings.MaxQueueSize;
					break;

				case DiagnosticOperation.GetMessagesCount :
					result = Test_GetMessagesCount();
					break;

				case DiagnosticOperation.GetMessages :
					result = Test_GetMessages( args );
					break;

				case DiagnosticOperation.ClearMessagesInTheQueue :
					result = Test_ClearMessagesInTheQueue();
					break;

				case DiagnosticOperation.OpenLogDataStore :
					// With exactly one argument, that argument is used as the configuration.
					// Otherwise the global settings are used.
					result = OpenLogDataStore( args.Length == 1 ? (LogDataStoreConfiguration)args[0] : GetGlobalStorageConfiguration() );
					break;
			}

			return result;
		}
		#endregion Low Level Diagnostic Interface

		static LogMessage[] Test_ResetLogging()
		{
			LogMessage[] messages = null;
			using ( sLock.Lock )
				messages = sLogger.mMessagesList.ToArray();
			
			// Close log agent
			UnlinkLogAgent();
			Close();

			sLogger.mLastTimeStamp            = null;
			sLogger.mLogStatusHistory.Clear();
			sLogger.mBurstMessageCount        = 0;
			sLogger.mIsFlooded                = false;
			sLogger.mIsStorageFailed          = false;
			sLogger.mIsStoragePaused          = false;
			sLogger.mIsQueueFull              = false;
			sLogger.mIsClosing                = false;
			sLogger.mIsClosed                 = false;

			sLogger.mDataStoreConfiguration   = new LogDataStoreConfiguration();

			sLogger.mLogMessagesThread           = new Thread( new ParameterizedThreadStart( sLogger.ThreadPump ) );
			sLogger.mLogMessagesThread.Name      = Logger.THREAD_NAME;
			sLogger.mLogMessagesThread.Start( sLogger );	// use static field does not guarantee the proper order of initialization

			// This short sleep gives the new pump thread time to start before callers go on.
			Thread.Sleep( 10 );
			return messages;
		}

		private static ILogSyncListener[] Test_ClearSyncListeners()
		{
			ILogSyncListener[] listeners = null;
			using ( sLock.Lock )
			{
				listeners = sLogger.mSyncListeners.ToArray();
				sLogger.mSyncListeners.Clear();
			}
			return listeners;
		}

		private static System.Threading.ThreadState  Test_GetThreadState()
		{
			using ( sLock.Lock )
				return sLogger.mLogMessagesThread.ThreadState;
		}

		private static int  Test_GetMessagesCount()
		{
			using ( sLock.Lock )
				return sLogger.mMessagesList.Count;
		}

		private static LogMessage[] Test_GetMessages( object[] args )
		{
			using ( sLock.Lock )
			{
				List<LogMessage> messages = null;

				// Three or more arguments give a count and a start index. One argument gives a
				// count from the head. Zero or two arguments return the whole queue.
				if ( args.Length > 2 )
				{
					int numMessages = (int)args[0];
					int indexStart  = (int)args[1];
					messages = sLogger.mMessagesList.GetRange( indexStart, numMessages );
				}
				else if ( args.Length == 1 )
				{
					int numMessages = (int)args[0];
					messages = sLogger.mMessagesList.GetRange( 0, numMessages );
				}
				else
					messages = sLogger.mMessagesList;

				return messages == null ? null : messages.ToArray();
			}
		}

		private static int  Test_ClearMessagesInTheQueue()
		{
			int count = 0;
			using ( sLock.Lock )
			{
				count = sLogger.mMessagesList.Count;
				sLogger.mMessagesList.Clear();
			}

			return count;
		}

		private void ThreadPump( object obj )
		{
			// axiom: log agent can't appear again when data log is missing
			mThOldLogStatus = LogStatus.Ok;
			mThLogStatus    = LogStatus.Ok;

			using ( sLock.Lock )
				if ( string.IsNullOrEmpty( mMachineName ) )
					mMachineName = Environment.MachineName;

			mThTimeMark = DateTime.UtcNow;

			while ( !mIsClosing )
			{
				try
				{
					// sLogAgentLinkedEvt is manual-reset, so once an agent is linked the pump
					// wakes on every loop until the event is reset on unlink.
					WaitHandle.WaitAny( new WaitHandle[] { sNotifyEvt, sLogAgentLinkedEvt } );

					if ( !mIsClosing && !mIsClearingLogAgent )
					{
						bool preventCpuLoad = ThreadPump_ProcessMessages();

						if ( preventCpuLoad )
						{
							LoggingSettings globalSettings;
							using ( sLock.Lock )
								globalSettings = mGlobalSettings;
							
							sNotifyEvt.WaitOne( globalSettings.MaxDelayBeforeSend );
						}

						// Each clean pass resumes emergency logging that an earlier pump exception
						// suspended.
						EmergencyLogs.Resume( "Exception in the thread pump: {0}" );
					}
				}
				catch ( Exception e )
				{
					EmergencyLogs.Log( "Exception in the thread pump: {0}", e );
					EmergencyLogs.Suspend( "Exception in the thread pump: {0}" );
				}

				if ( mIsClearingLogAgent )
				{
					// The event is reset before the agent is cleared, so the pump sleeps until an
					// agent is linked again.
					sLogAgentLinkedEvt.Reset();

					using ( sLock.Lock )
					{
						mLogAgent               = null;

						mIsClearingLogAgent = false;
					}

					// notify UnlinkLogAgent caller that log agent has been successfully cleared
					sLogAgentUnlinkFinishedEvt.Set();
				}
			}
		}

		private bool ThreadPump_ProcessMessages()
		{
			// Step 1: get thread consumer and data store loan;
			ILogAgent     logAgent   = null;
			ILogDataStore logDataStore = null;

			using ( sLock.Lock )
			{
				logAgent        = mLogAgent;
				logDataStore    = mDataStore;
			}
			
			// Without an agent there is no machine id, so messages stay queued until an agent is
			// linked.
			if ( logAgent == null )
				return false;	// no LA attached so no log messages can be pulled from queue and processed (including internal ones)

			// Step 2: wait for any messages to arrive or for any settings to be changed, with some delay
			string machineId = logAgent.MachineId;
			bool preventCpuLoad = false;
			LogMessage[] messages = ThreadPump_WaitForMessages( machineId, out preventCpuLoad );

			bool isStoragePaused = logDataStore != null ? logDataStore.IsPaused() : false;

			using ( sLock.Lock )
			{
				mMachineId        = machineId;
				mIsStoragePaused  = isStoragePaused;
			}

			if ( mIsClosing || mIsClearingLogAgent)
				return false;

			// Step 3.1: if no messages were pulled from queue -> return because there is nothing to store
			if ( messages == null )
			{
				if ( mThLogStatusChanged )
					ThreadPump_SendStatusAndMessages( logAgent, null, 0 );
				return preventCpuLoad;
			}

			// Step 3.1: if storage is paused -> return because we can't store log messages
			if ( isStoragePaused )
			{
				if ( mThLogStatusChanged )
					ThreadPump_SendStatusAndMessages( logAgent, null, 0 );
				// Returning true makes the pump wait MaxDelayBeforeSend before it polls the paused
				// storage again.
				return true;	// waiting for storage resume
			}

			// Step 3.2: if we are here -> we have messages;
			int numSavedEntries = ThreadPump_StoreMessages( logDataStore, messages, out preventCpuLoad );

			// Step 4: store num entries in queue to be confirmed when we manage to send log messages and current log status
			ThreadPump_SendStatusAndMessages( logAgent, messages, numSavedEntries );

			return preventCpuLoad;
		}

		private LogMessage[] ThreadPump_WaitForMessages( string machineId, out bool preventCpuLoad )
		{
			preventCpuLoad = false;
			List<LogMessage> messages = null;
			bool     isSequentialOfflineTime = false;
			string   machineName             = string.Empty;

			double elapsedMilliseconds = DateTime.UtcNow.Subtract( mThTimeMark ).TotalMilliseconds;

			using ( sLock.Lock )
			{
				LoggingSettings globalSettings = mGlobalSettings;

				int numQueueMessages = mMessagesList.Count;

				// The pump blocks here while the queue is empty, or while the packet is still
				// filling and the delay has not run out. For example, with MaxDelayBeforeSend =
				// 100 and MaxPacketSize = 50, ten queued messages at 30 ms wait about 70 ms more,
				// and fifty queued messages end the wait at once.
				while ( numQueueMessages == 0 || ( elapsedMilliseconds < globalSettings.MaxDelayBeforeSend && numQueueMessages < globalSettings.MaxPacketSize ) )
				{
					// messages could appear in a queue or to tune up some process interaction settings;
					// while there are no messages and MaxDelayBeforeSend exceeded we wait for them
					// while there are messages:
					//    -> and message queue size < MaxPacketSize we give a chance to accumulate more messages;
					//    -> and message queue size >= MaxPacketSize we dequeue to give a chance to the log agent processing the messages, see case 1-3 for details

					// case 1: queue is empty nothing to do: wait until something appears for max flooding time
					int timeToWait = globalSettings.MaxDelayBeforeSend;

					// case 2: queue is not empty but number of pushed entries don't exceed MaxPacketSize: wait until either max flooding or max accumulation time is exceeded
					if ( mMessagesList.Count > 0 )
					{
						// Waiting for less than TimeResolution would spin on the lock, so the
						// remaining delay has that as its floor. For example, 100 - 98 = 2 ms is
						// raised to TimeResolution.
						if ( elapsedMilliseconds < globalSettings.MaxDelayBeforeSend )
							timeToWait =  Math.Max( globalSettings.MaxDelayBeforeSend - (int)elapsedMilliseconds, globalSettings.TimeResolution );
						else
							// case 3: the accumulation time is exceeded: wait for the time resolution only
							timeToWait = globalSettings.TimeResolution;
					}

					sLock.Wait( timeToWait );

					// OFFLINE TIME HANDLING:
					if ( numQueueMessages == 0 && mMessagesList.Count > 0 )
					{
						mThTimeMark = DateTime.UtcNow;
						elapsedMilliseconds = 0;
					}
					else // TIMING WORKAROUND: a real time cost for wait
						elapsedMilliseconds = DateTime.UtcNow.Subtract( mThTimeMark ).TotalMilliseconds;
					numQueueMessages = mMessagesList.Count;

					if ( mIsClosing || mIsClearingLogAgent )
						return null;

					bool logStatusDetectedChanged = false;
					if ( mIsFlooded && mLastTimeStamp.HasValue )
					{
						int floodElapsedMilliseconds = (int)DateTime.UtcNow.Subtract( mLastTimeStamp.Value ).TotalMilliseconds;
						// Flood state is cleared here only after twice the detection period passes
						// with no in-bounds message. Without this, a flood that ends with silence
						// would never reset, because IsFlooded runs only when a message arrives.
						if ( floodElapsedMilliseconds > ( 2 * mGlobalSettings.FloodDetectionPeriod ) )
						{
							mIsFlooded = false;
							logStatusDetectedChanged = true;
						}
					}

					// The full flag clears one below MaxQueueSize - 1, which is the same threshold
					// LogUnsafe uses to set it. This leaves room for the single "queue is full"
					// notice.
					if ( mIsQueueFull && numQueueMessages < ( mGlobalSettings.MaxQueueSize - 1 ) )	// allow some size for a message when flooding detected to notify that log queue is full
					{
						mIsQueueFull = false;
						logStatusDetectedChanged = true;
					}

					mThOldLogStatus = mThLogStatus;
					mThLogStatus = GetStatusUnsafe();
					if ( logStatusDetectedChanged )
						mLogStatusHistory.Add( mThLogStatus );	// mark where log status was changed

					// Once a status change is seen it stays latched until
					// ThreadPump_SendStatusAndMessages reports it. A later poll that reads the
					// same status again does not erase it.
					if ( !mThLogStatusChanged )
						mThLogStatusChanged = mThLogStatus != mThOldLogStatus;
					if ( mThLogStatusChanged )
						break;
				}

				if ( !mThLogStatusChanged )
				{
					mThOldLogStatus = mThLogStatus;
					mThLogStatus = GetStatusUnsafe();
					mThLogStatusChanged = mThLogStatus != mThOldLogStatus;
				}

				// The messages are copied and not removed here. They leave the queue only after
				// the store confirms them in ThreadPump_StoreMessages, so a failed store keeps
				// them for the next round.
				messages = mMessagesList.GetRange( 0, Math.Min( mMessagesList.Count, globalSettings.MaxPacketSize ) );
				globalSettings = mGlobalSettings;
				isSequentialOfflineTime = mIsStoragePaused;
				machineName = mMachineName;
			}

			// The clock is reset after each packet is taken, so the next packet's delay is
			// measured from this send.
			mThTimeMark = DateTime.UtcNow;

			if ( isSequentialOfflineTime )
			{
				preventCpuLoad = true;	// storage is paused so we will loop until it is resumed
				return null;
			}

			try
			{
				ulong sequenceNumber = GetSequenceNumber( machineId );

				// The registry high-water mark is moved ahead before numbers are handed out. If
				// the process dies mid-store, the next run starts past every number that may
				// already have been used.
				if ( DataStore != null )
				{
					// GetSequenceNumber returns either 0 in case of error, or existed stored sequence number,
					// there is no chance to get numbers that higher that the fresh sequence number
					UpdateUpperSequenceSlot( sequenceNumber + (ulong)messages.Count );
				}

				LogMessage[] msgs = FillArrayToStore( messages, ref sequenceNumber, machineId, machineName );
				EmergencyLogs.Resume( "Error when preparing logs to be stored: {0}" );

				return msgs;
			}
			catch ( LoggingStoragePausedException )
			{
				using ( sLock.Lock )
					mIsStoragePaused = true;

				preventCpuLoad = true;	// further actions are in the loop, so we need to prevent CPU load
				return null;
			}
			catch ( Exception ex )
			{
				using ( sLock.Lock )
					mIsStorageFailed = true;

				preventCpuLoad = true;	// further actions are in the loop, so we need to prevent CPU load

				EmergencyLogs.Log( "Error when preparing logs to be stored: {0}", ex );
				EmergencyLogs.Suspend( "Error when preparing logs to be stored: {0}" );
				return null;
			}
		}

		private int  ThreadPump_StoreMessages( ILogDataStore logDataStore, LogMessage[] messages, out bool preventCpuLoad )
		{
			preventCpuLoad = false;
			int numSavedEntries = 0;

			if ( messages == null )
				return numSavedEntries;

			bool storageFailed = false;
			bool storagePaused = false;
			Exception error = null;

			try
			{
				if ( logDataStore != null )
					numSavedEntries = logDataStore.AddNewLogMessages( messages );
				else
					storageFailed = true;
			}
			catch ( ThreadInterruptedException )
			{
				throw;	// pass the exception thrown by the storage func, even if we don't use it
			}
			catch ( LoggingStoragePausedException )
			{
				storagePaused = true;
			}
			catch ( Exception ex )
			{
				error = ex;	// close database, report error and use emergency logs
				storageFailed = true;
			}

			using ( sLock.Lock )
			{
				if ( storageFailed )
				{
					preventCpuLoad = true;	// further actions are in the loop, so we need to prevent CPU load
					numSavedEntries = 0;

					// The failure is written to the emergency log only on the transition into the
					// failed state, so a storage that stays down does not repeat it on every pump
					// cycle.
					if ( !mIsStorageFailed )
					{
						EmergencyLogs.Log( "Error storing logs (storage failure): {0}", error != null ? error.ToString() : "No storage" );
						EmergencyLogs.Suspend( "Error storing logs (storage failure): {0}" );
					}

					mIsStorageFailed = true;
				}
				else
				{
					mIsStoragePaused = storagePaused;

					if ( storagePaused )
					{
						preventCpuLoad = true;	// further actions are in the loop, so we need to prevent CPU load
						numSavedEntries = 0;
					}
					else
					{
						if ( numSavedEntries > 0 )
						{
							// Only the count the store reports as saved is removed from the head.
							// This relies on the store saving a prefix of the packet in order.
							mMessagesList.RemoveRange( 0, numSavedEntries );

							if ( mIsStorageFailed )
							{
								EmergencyLogs.Log( "Storage restored after failure." );
								EmergencyLogs.Resume( "Error storing logs (storage failure): {0}" );
							}
							mIsStorageFailed = false;
						}
					}
				}
			}

			return numSavedEntries;
		}

		//---------------------------------------------------------------------
		/// <summary>Sends log status and messages requests to the log agent.</summary>
		//---------------------------------------------------------------------
		private bool  ThreadPump_SendStatusAndMessages( ILogAgent logAgent, LogMessage[] messages, int savedMessages )
		{
			LogStatus[] newLogStatusHistory = null;
			LogStatus  newLogStatus = mThLogStatus;

			using ( sLock.Lock )
			{
				if ( !mIsClosing && !mIsClearingLogAgent )
				{
					// The store succeeded but saved nothing, so the head entry is dropped. Without
					// this, a message the store always refuses would block the queue forever.
					if ( messages != null && savedMessages == 0 && !mIsStoragePaused && !mIsStorageFailed )
					{
						if ( mMessagesList.Count > 0 )
							mMessagesList.RemoveAt( 0 );
					}

					if ( mThLogStatusChanged )
					{
						newLogStatus = GetStatusUnsafe();
						int numStatusChanges = mLogStatusHistory.Count;
						if ( numStatusChanges > 0 )
						{
							LogStatus lastStatus = mLogStatusHistory[numStatusChanges - 1];
							if ( newLogStatus != lastStatus )
								mLogStatusHistory.Add( newLogStatus );
						}
						else
							mLogStatusHistory.Add( newLogStatus );

						newLogStatusHistory = mLogStatusHistory.ToArray();
						mLogStatusHistory.Clear();
					}
				}
			}

			// to disable locking at thread sending messages
			bool forceMoreProcessing = false;
			// The agent is called outside the lock, so a slow agent cannot stall threads that are
			// logging.
			if ( !mIsClosing && !mIsClearingLogAgent )
			{
				if ( mThLogStatusChanged )
				{
					if ( newLogStatusHistory == null )
						newLogStatusHistory = new LogStatus[] { newLogStatus };

					logAgent.SendLogStatus( newLogStatusHistory );	// for real-time UI update
					mThLogStatus = newLogStatus;
					mThLogStatusChanged = false;
				}


				if ( messages != null && savedMessages > 0 )
					forceMoreProcessing = SendMessages( logAgent, messages, savedMessages );
			}
			return forceMoreProcessing;
		}

		private void UpdateUpperSequenceSlot( ulong currentSequenceNumber )
		{
			// Sequence numbers are reserved in slots of 500, so the registry is written once per
			// slot and not once per message. For example, number 1234 gives slot 1234 / 500 + 1 =
			// 3, and 1500 is stored as the next available number.
			ulong nextSlot = currentSequenceNumber / SEQUENCE_SLOT_SIZE + 1;
			using ( sLock.Lock )
			{
				// The registry write happens outside the lock. Two threads could both write the
				// same slot; that is harmless because the value written is identical.
				if ( mUpperSequenceSlot == nextSlot )
					return;
			}

			SaveNextAvailbaleSequenceNumber( nextSlot * SEQUENCE_SLOT_SIZE );
			using ( sLock.Lock )
				mUpperSequenceSlot = nextSlot;
		}

		private static bool  SendMessages( ILogAgent logAgent, LogMessage[] msgs, int numMessagesToSend )
		{
			List<LogMessage> list = new List<LogMessage>();
			int length = Math.Min( msgs.Length, numMessagesToSend );
			for ( int i = 0; i < length; i++ )
			{
				LogMessage msg = msgs[i];
				// Messages with an empty machine GUID are not forwarded to the agent. Returning
				// true when nothing is sent counts as a successful send.
				if ( msg.Id.MachineId.IsNonEmptyGuid() )
					list.Add( msg );
			}

			return list.Count <= 0 || logAgent.SendLogMessages( list.ToArray() );
		}

		private static LogMessage[]  FillArrayToStore( IList<LogMessage> queueMessages, ref ulong sequenceNumber, string machineId, string machineName )
		{
			LogMessage[] messages = new LogMessage[queueMessages.Count];

			for ( int i = 0; i < queueMessages.Count; i++ )
			{
				LogMessage queuedMessage = queueMessages[i];
				// The number is incremented before it is assigned, so the first message gets last
				// + 1, and on return sequenceNumber holds the highest number assigned.
				sequenceNumber++;
				LogMessage message = LogMessageSupport.CreateLogMessage(
					queuedMessage.TimeStamp, machineId, machineName, sequenceNumber,
					queuedMessage.Level, queuedMessage.Visibility, queuedMessage.HighPriority,
					queuedMessage.MessageText, queuedMessage.MessageData, queuedMessage.UserId, queuedMessage.UserName,
					queuedMessage.Caller, queuedMessage.Sources );

				messages[i] = message;
			}

			return messages;
		}

		[MethodImpl( MethodImplOptions.NoInlining )]
		private void Log( int externalStackDepth, LogLevel logLevel, DateTime timeStamp, LogVisibility visibility, bool highPriority, string messageStringId, object[] args, string userId, string userName, LogSource[] sources )
		{
			try
			{
				LogUnsafe( externalStackDepth + 1, logLevel, timeStamp, visibility, highPriority, messageStringId, args, userId, userName, sources );
			}
			catch ( Exception e )
			{
				string logStringId = messageStringId != null ? messageStringId : Logger.NULL_STRING;

				// Each failing message id is reported to the emergency log only once. This keeps a
				// log call that fails repeatedly from flooding that log. The set is guarded by its
				// own lock, as several threads may fail at once.
				lock ( mFailedLogs )
					if ( !mFailedLogs.Contains( logStringId ) )
					{
						EmergencyLogs.Log( "Exception when performing a log with ID: {0}\r\n{1}", logStringId, e );
						mFailedLogs.Add( logStringId );
					}
			}
		}

		[MethodImpl( MethodImplOptions.NoInlining )]
		private void LogUnsafe( int externalStackDepth, LogLevel logLevel, DateTime timeStamp, LogVisibility visibility, bool highPriority, string messageStringId, object[] args, string userId, string userName, LogSource[] sources )
		{
			// Only the first source is required to be non-null. The other null entries are
			// filtered out on the next line.
			if ( sources == null || sources.Length == 0 || sources[0] == null )
				return;

			sources = Array.FindAll( sources, ( LogSource s ) => { return s != null; } );

			bool isFlooded = false;
			bool floodStateChanged = false;
			ILogSyncListener[] syncListeners = null;
			int numMessages = 0;
			bool queueIsFull = false;
			bool queueStateChanged = false;

			using ( sLock.Lock )
			{
				if ( mIsClosing || mIsClosed )
					return;

				// thread sync: ShouldLog is called under lock to prevent from changing included / excluded rules at the very moment when we are logging because sources and logLevel variables usually refers to a static array defined in the code;
				// ShouldLog can be moved before lock okay but then we need to create a copy of sources and logLevel variables, which is usually not required;
				if ( !highPriority && !ShouldLog( sources, logLevel, visibility ) )
					return;

				bool oldIsFlooded = mIsFlooded;
				isFlooded = IsFlooded( timeStamp, mGlobalSettings );
				floodStateChanged = isFlooded != oldIsFlooded;

				syncListeners = sLogger.mSyncListeners.ToArray();

				numMessages = mMessagesList.Count;
				bool oldIsQueueFull = mIsQueueFull;
				// The queue counts as full one entry below MaxQueueSize, which keeps a slot for
				// QUEUE_FULL_MESSAGE itself.
				mIsQueueFull = numMessages >= ( mGlobalSettings.MaxQueueSize - 1 );
				queueStateChanged = mIsQueueFull != oldIsQueueFull;
				queueIsFull = mIsQueueFull;

				// to log status changes in the GUI
				if ( queueStateChanged || floodStateChanged )
					mLogStatusHistory.Add( GetStatusUnsafe() );
			}

			// While the queue is full or flooded, ordinary messages are dropped. Only the one-time
			// transition notice is logged, and it bypasses the filters through its own PerformLog
			// call.
			if ( queueIsFull )
			{
				if ( queueStateChanged )
					PerformLog( 1, syncListeners, QUEUE_FULL_MESSAGE.Level, DateTime.UtcNow, QUEUE_FULL_MESSAGE.Visibility, QUEUE_FULL_MESSAGE.HighPriority, QUEUE_FULL_MESSAGE.MessageText, new object[] { }, QUEUE_FULL_MESSAGE.UserId, QUEUE_FULL_MESSAGE.UserName, QUEUE_FULL_MESSAGE.Sources );
			}
			else if ( isFlooded )
			{
				if ( floodStateChanged )	// message would be cut off due to flood anyway, so only the flood notification is logged
					PerformLog( 1, syncListeners, FLOOD_MESSAGE.Level, DateTime.UtcNow, FLOOD_MESSAGE.Visibility, FLOOD_MESSAGE.HighPriority, FLOOD_MESSAGE.MessageText, new object[] { }, FLOOD_MESSAGE.UserId, FLOOD_MESSAGE.UserName, FLOOD_MESSAGE.Sources );
			}
			else
				PerformLog( externalStackDepth + 1, syncListeners, logLevel, timeStamp, visibility, highPriority, messageStringId, args, userId, userName, sources );
		}

		//---------------------------------------------------------------------
		/// <summary>Checks if specified source for few specified or generally specified log/trace level can be logged;
		/// policy independent on CLR 'Trace'. User can override this filter by high priority flag.</summary>
		//---------------------------------------------------------------------
		private bool ShouldLog( LogSource[] sources, LogLevel logLevel, LogVisibility logVisibility )
		{
			if ( !mGlobalSettings.Enabled )
				return false;

			if ( mPrefiltersConfiguration != null && !mPrefiltersConfiguration.CanLogMessage( sources, logLevel, logVisibility ) )
				return false;

			switch ( logLevel )
			{
				case LogLevel.Trace:
					return sGlobalSwitch.TraceVerbose;
				case LogLevel.Info:
					return sGlobalSwitch.TraceInfo;
				case LogLevel.Warning:
					return sGlobalSwitch.TraceWarning;
				case LogLevel.Error:
					return sGlobalSwitch.TraceError;
				default:
					return true;
			}
		}

		private bool IsFlooded( DateTime timeStamp, LoggingSettings globalSettings )
		{
			bool isLogInBounds = true;

			// mBurstMessageCount counts messages since the last in-bounds timestamp. Flooding
			// starts when MaxMessagesPerMillisecond * FloodDetectionPeriod messages arrive within
			// one period. For example, 2 per ms over 50 ms means 100 messages.
			if ( mLastTimeStamp != null )
			{
				mBurstMessageCount++;

				double spentTime = (timeStamp.Subtract( mLastTimeStamp.Value )).TotalMilliseconds;

				if ( !mIsFlooded )
				{
					// A message inside the period does not move the timestamp, so the burst keeps
					// accumulating against the same start time.
					if ( spentTime <= globalSettings.FloodDetectionPeriod )
					{
						// large number of messages within the flood detection period indicates flood start
						if ( mBurstMessageCount >= ( globalSettings.MaxMessagesPerMillisecond * globalSettings.FloodDetectionPeriod ) )
							mIsFlooded = true;
						else
							isLogInBounds = false;
					}
				}
				else
				{
					isLogInBounds = false;

					// flood state when number of messages in time exceeds limits until some big delay handled
					if ( spentTime >= globalSettings.FloodDetectionPeriod )
					{
						// modulate a bit the algo, so a condition could not change quickly when flood occurs or remains without messages
						if ( ( mBurstMessageCount / spentTime ) < globalSettings.MaxMessagesPerMillisecond )
						{
							isLogInBounds = true;
							mIsFlooded = false;
						}
					}
				}
			}

			if ( isLogInBounds )
			{
				mLastTimeStamp = timeStamp;
				mBurstMessageCount = 1;
			}

			return mIsFlooded;
		}

		[MethodImpl( MethodImplOptions.NoInlining )]
		private void PerformLog( int externalStackDepth, ILogSyncListener[] syncListeners, LogLevel logLevel,
			DateTime timeStamp, LogVisibility visibility, bool highPriority, string messageStringId, object[] args, string userId, string userName, LogSource[] sources )
		{
			// A null args array becomes one null element, so listeners always receive a non-empty
			// array.
			if ( args == null )
				args = new object[1];

			// convert message parameters (possible class instances provided by the user) to strings
			string[] messageArgs = new string[args.Length];
			for ( int i = 0; i < args.Length; i++ )
			{
				object arg = args[i];
				try
				{
					messageArgs[i] = arg != null ? arg.ToString() : null;
				}
				catch ( Exception e )
				{
					// log directly to circumvent exception and impact our logic;
					LogException( LogLevel.Error, timeStamp, externalStackDepth + 1, ERROR_LOGGING_MESSAGE.Sources, ERROR_LOGGING_MESSAGE.MessageText, e );
					// A failing ToString is replaced with a placeholder, so one bad argument does
					// not lose the whole message.
					messageArgs[i] = "<Error in " + arg.GetType().Name + ">";
				}
			}

			// pass sync listener messages if any
			if ( syncListeners != null )
				for ( int i = 0; i < syncListeners.Length; i++ )
				{
					try
					{
						syncListeners[i].OnNewLogMessage( externalStackDepth + 1, logLevel, timeStamp, sources, visibility, highPriority, messageStringId, args, messageArgs );
					}
					catch { } // allow user-defined errors, but do not allow break a chain of notifications
				}

			// construct an object and store it in the queue
			LogMessage messageToStore = LogMessageSupport.CreateLogMessage(
				timeStamp, LogMessageSupport.EmptyId, null, 0, logLevel, visibility, highPriority,
				messageStringId, messageArgs, userId, userName, ConstructMethodInfo( externalStackDepth + 1 ), sources );

			using ( sLock.Lock )
			{
				// thread sync: it is not possible to enqueue a notification when log is closing
				if ( mIsClosing || mIsClosed )
					return;

				// When async listeners are off, messages reach only the sync listeners and are
				// never queued for storage.
				if ( mEnableAsyncListeners )
				{
					mMessagesList.Add( messageToStore );
					sLock.Pulse();	// thread is waiting for new entries
				}
			}
		}

		private static ILogDataStore ProvideSafeDataStorage( ILogDataStore presentLogDataStore, bool isStorageFailed, bool isStoragePaused, out bool newLogDataStore )
		{
			newLogDataStore = false;
			ILogDataStore logDataStore = presentLogDataStore;

			// given storage is paused, try to resume
			if ( !isStorageFailed && isStoragePaused )
				try
				{
					logDataStore.Resume();
				}
				catch
				{
					isStorageFailed = true;
				}

			LogDataStoreConfiguration dataStoreConfiguration = GetGlobalStorageConfiguration();

			if ( isStorageFailed )
			{
				// previous logging storage may be corrupted or undefined in configuration file, so we simply create a new storage
				StringBuilder sb = new StringBuilder( Path.Combine( dataStoreConfiguration.BaseFolder, dataStoreConfiguration.StorageName ) );
				// When storage has failed, a fresh store with a timestamp and a RECOVERED suffix
				// is created beside it, so the remaining messages are not written into a store that
				// may be corrupt.
				sb.Append( DateTime.Now.ToString( "_yyyy_MM_dd_HH_mm_ss" ) );
				sb.Append('_');
				sb.Append( STORAGE_RECOVER_SUFFIX );
				logDataStore = OpenLogDataStore( new LogDataStoreConfiguration( sb.ToString(), dataStoreConfiguration.StorageType ) );
				newLogDataStore = true;
			}
			else if ( logDataStore == null )
			{
				// database was not inistantiated
				logDataStore = OpenLogDataStore( dataStoreConfiguration );
				newLogDataStore = true;
			}

			return logDataStore;
		}

		private static string EmergencyGetMachineId()
		{
			try
			{
				ConfigurationReader configurationReader = new ConfigurationReader();
				string basekey = configurationReader.GetApplicationSetting( SERVER_SUPPORT_RESOURCE, BASE_REGISTRY_KEY_SETTING );
				using ( RegistryKey key = Registry.LocalMachine.OpenSubKey( basekey, true ) )
				{
					return (string) key.GetValue( SERVER_ID_REGISTRY_VALUE );
				}
			}
			catch
			{
			}

			// When the registry lookup fails, this falls back to the empty GUID in "D" format.
			return Guid.Empty.ToString( "D" );
		}

		private static string EmergencyGetMachineName()
		{
			try
			{
				// This uses only the short host name, the part before the first dot.
				return Dns.GetHostEntry( Dns.GetHostName() ).HostName.Split( '.' )[0];
			}
			catch
			{
				return string.Empty;
			}
		}

		private static void EmergencyFlush( IList<LogMessage> messageList, string machineName )
		{
			EmergencyLogs.Flush( messageList );
		}

		//---------------------------------------------------------------------
		/// <summary>Wraps log messages by failure information.</summary>
		//---------------------------------------------------------------------
		[MethodImpl( MethodImplOptions.NoInlining )]
		public static LogMessage WrapFailedLog( LogMessage msg, string error )
		{
			LogMessage message = LogMessageSupport.CreateLogMessage( msg.TimeStamp,
				EmergencyGetMachineId(), EmergencyGetMachineName(), msg.Id.SequenceNumber,
				msg.Level, LogVisibility.Trace | LogVisibility.ConsoleOnly, /*high*/ false,
				"Failed storing log \"{0}\" with error {1}",
				new string[] { msg.MessageText, error },
				DATABASE_ERROR_MESSAGE.UserId, DATABASE_ERROR_MESSAGE.UserName,
				Logger.ConstructMethodInfo( 1 ), DATABASE_ERROR_MESSAGE.Sources );
			return message;
		}

		private static void  FlushMessagesIgnoringErrors( ILogDataStore logDataStore, IList<LogMessage> messageList, bool saveNextAvailableSequenceNumber, string machineName )
		{
			string machineId = sLogger.mMachineId;
			if ( machineId.IsNullOrEmpty() )
				machineId = EmergencyGetMachineId();
			if ( machineName.IsNullOrEmpty() )
				machineName = EmergencyGetMachineName();

			ulong sequenceNumber = 0;
			try
			{
				sequenceNumber = GetSequenceNumber( machineId );
				// A sequence number of 0 means the live store has no number. The larger of the
				// flushing store's last number and the reserved slot start is then used, which
				// keeps numbers from going backwards.
				if ( sequenceNumber == 0 )
					sequenceNumber = Math.Max( logDataStore.GetLastSequenceNumber( machineId ), sLogger.mUpperSequenceSlot * SEQUENCE_SLOT_SIZE );
			}
			catch
			{
				// If the sequence number could not be read, the registry is not updated, so an
				// unreliable number is never saved as the high-water mark.
				saveNextAvailableSequenceNumber = false;
			}

			LogMessage[] messages = FillArrayToStore( messageList, ref sequenceNumber, machineId, machineName );

			try
			{
				logDataStore.AddNewLogMessages( messages );
				if ( saveNextAvailableSequenceNumber )
					sLogger.UpdateUpperSequenceSlot( sequenceNumber );
				return;
			}
			catch ( Exception e )
			{
				EmergencyLogs.Log( "Exception when flushing last logs: {0}", e.ToString() );
			}

			EmergencyFlush( sLogger.mMessagesList, machineName );
		}

		[MethodImpl( MethodImplOptions.NoInlining )]
		private static void LogException( LogLevel level, DateTime timeStamp, int externalStackDepth, LogSource[] sources, string messagePrefix, Exception e )
		{
			// Inner exceptions are logged first, so the deepest cause appears earliest in the log.
			if ( e.InnerException != null )
				LogException( level, timeStamp, externalStackDepth + 1, sources, messagePrefix, e.InnerException );

			string messageHeader = string.Empty;
			// Braces in the prefix are doubled because the prefix becomes part of a format string
			// with "{0}".
			if ( !string.IsNullOrEmpty( messagePrefix ) )
				messageHeader = messagePrefix.Replace( "{", "{{" ).Replace( "}", "}}" ) + EXCEPTION_MESSAGE_PREFIX_DELIMITER;

			// The text is capped at 7500 UTF-8 bytes per entry. The details that follow are split
			// into chunks of that size and marked with "->" at each border.
			string exceptionMessage = LimitUtf8String( Logger.GetExceptionMessage( e ), 7500 );
			sLogger.Log( externalStackDepth + 1, level, timeStamp, LogVisibility.Trace | LogVisibility.ConsoleOnly, false, messageHeader + "{0}", new object[] { exceptionMessage }, null, null, sources );

			string exceptionDetails = e.InnerException == null ? e.ToString() : exceptionMessage + Logger.GetExceptionDetails( e );

			if ( exceptionDetails == null )
			{
				sLogger.Log( externalStackDepth + 1, level, timeStamp, LogVisibility.NoReport, false, "{0}", new object[] { Logger.NULL_STRING }, null, null, sources );
			}
			else
			{
				string[] lines = SplitUtf8String( exceptionDetails, 7500 );
				foreach ( string s in lines )
					sLogger.Log( externalStackDepth + 1, level, timeStamp, LogVisibility.NoReport, false, "{0}", new object[] { s }, null, null, sources );
			}

			if ( e is ReflectionTypeLoadException )
			{
				ReflectionTypeLoadException typeLoadEx = (ReflectionTypeLoadException)e;
				Exception[] loaderExceptions = typeLoadEx.LoaderExceptions;
				if ( loaderExceptions != null )
					foreach ( Exception loaderEx in loaderExceptions )
						LogException( level, timeStamp, externalStackDepth + 1, sources, "LoaderExceptions: " + messagePrefix, loaderEx );
			}
		}

		private static string  GetExceptionMessage( Exception e )
		{
			StringBuilder builder = new StringBuilder( e.GetType().FullName );
			builder.Append( ": " );

			string exceptionMessage = e.Message;
			if ( string.IsNullOrEmpty( exceptionMessage ) )
				builder.Append( "No exception message" );
			else
				builder.Append( exceptionMessage );

			// do a bit better for WMI exceptions
			System.Management.ManagementException mgmtEx = e as System.Management.ManagementException;
			if ( mgmtEx != null )
			{
				try
				{
					builder.Append( Logger.EXCEPTION_MESSAGE_PREFIX_DELIMITER );
					builder.Append( mgmtEx.ErrorCode.ToString() );
					System.Management.PropertyData description = null;
					if ( mgmtEx.ErrorInformation != null )
						description = mgmtEx.ErrorInformation.Properties["Description"];
					if ( description != null && description.Value != null )
					{
						builder.Append( ": " );
						builder.Append( description.Value );
					}
				}
				catch
				{
				}
			}

			return builder.ToString();
		}

		private static string  GetExceptionDetails( Exception e )
		{
			string res = string.Empty;
			if ( e.InnerException != null )
				res += @" ---> " + Logger.GetExceptionMessage( e.InnerException );
			if ( e.StackTrace != null )
				res += System.Environment.NewLine + e.StackTrace;
			return res;
		}

		//---------------------------------------------------------------------
		/// <summary>Trims a string to a specified UTF-8 byte size.</summary>
		//---------------------------------------------------------------------
		private static string  LimitUtf8String( string str, int byteLimit )
		{
			return str.Limit( Encoding.UTF8, byteLimit );
		}

		//---------------------------------------------------------------------
		/// <summary>Splits the string to a set of UTF-8 strings.
		/// Every string in a set should suit maximum byteLimit bytes at most.</summary>
		//---------------------------------------------------------------------
		private static string[] SplitUtf8String( string input, int byteLimit )
		{
			return input.Split( Encoding.UTF8, byteLimit, Logger.PARTIAL_MESSAGE_BORDER, Logger.PARTIAL_MESSAGE_BORDER );
		}

		private static ILogDataStore  CreateLogDataStoreInstance( LogDataStoreConfiguration config )
		{
			ILogDataStore logDataStore = null;
			LogDataStoreType storageType = config.StorageType;

			if ( config.StorageType == LogDataStoreType.Default )
				storageType = sDefaultStorageType;

			switch ( storageType )
			{
				case LogDataStoreType.Stub:
					logDataStore = new LogDataStoreStub();
					break;
				case LogDataStoreType.DbSqlCompact:
					logDataStore = new LogDataStoreSqlCompact();
					break;
			}

			return logDataStore;
		}

		private static ILogDataStore  OpenLogDataStore( LogDataStoreConfiguration config )
		{
			ILogDataStore logDataStore = CreateLogDataStoreInstance( config );
			if ( logDataStore == null )
				return null;

			try
			{
				// The store is loaded with both flags true. On failure it is disposed and null is
				// returned, so the caller falls back to emergency logs.
				logDataStore.Load( config.BaseFolder, config.StorageName, true, true );
			}
			catch ( System.Exception e )
			{
				LogException( DATABASE_ERROR_MESSAGE.Level, DateTime.UtcNow, 1, DATABASE_ERROR_MESSAGE.Sources,
					string.Format( "Failed to load or create logging database {0} in \"{1}\"", config.StorageName, config.BaseFolder ), e );
				logDataStore.Dispose();
				logDataStore = null;
			}

			return logDataStore;
		}

		private static ILogDataStore  OpenAndSyncLogDataStore( LogDataStoreConfiguration config, string machineId, string machineName )
		{
			ILogDataStore logDataStore = CreateLogDataStoreInstance( config );
			if ( logDataStore == null )
				return null;

			ulong sequenceNumber;

			// A store that exists but will not load is backed up under the registry sequence
			// number. If the backup also fails, a new store is created.
			if ( logDataStore.Exists( config.BaseFolder, config.StorageName ) )
			{
				try
				{
					logDataStore.Load( config.BaseFolder, config.StorageName, false, true );
					return logDataStore;
				}
				catch ( System.Exception e )
				{
					// database corrupted perform erase;
					try
					{
						LogException( DATABASE_ERROR_MESSAGE.Level, DateTime.UtcNow, 1, DATABASE_ERROR_MESSAGE.Sources,
							string.Format( "Failed to open logging database {0} in \"{1}\"; forced backup will be performed.", config.StorageName, config.BaseFolder ), e );
						logDataStore.Close();
						LoadNextAvailbaleSequenceNumber( out sequenceNumber );
						logDataStore.ForceBackup( config.BaseFolder, config.StorageName, machineId, machineName, sequenceNumber );
						return logDataStore;
					}
					catch { }

					// DB backup failed; a new database will be created
				}
			}

			// create a database, store machine/system name;
			try
			{
				logDataStore.Create( config.BaseFolder, config.StorageName, true );
				LoadNextAvailbaleSequenceNumber( out sequenceNumber );
				logDataStore.ForceMachineInfo( machineId, machineName, sequenceNumber );
			}
			catch ( System.Exception e )
			{
				LogException( DATABASE_ERROR_MESSAGE.Level, DateTime.UtcNow, 1, DATABASE_ERROR_MESSAGE.Sources,
					string.Format( "Failed to create logging database {0} in \"{1}\".", config.StorageName, config.BaseFolder ), e );
				// storage will be marked as failed by the thread, so we pass it to the logger as closed
				logDataStore.Dispose();
				return null;
			}

			return logDataStore;
		}

		internal static LogDataStoreConfiguration GetGlobalStorageConfiguration()
		{
			string storageName;
			LogDataStoreType storageType;

			using ( sLock.Lock )
			{
				storageName = sLogger.mGlobalSettings.StorageName;
				storageType = sLogger.mGlobalSettings.StorageType;
			}

			return new LogDataStoreConfiguration( storageName, storageType );
		}

		private static ulong  GetSequenceNumber( string machineId )
		{
			ulong sequenceNumber = 0;
			ILogDataStore logDataStore = DataStore;

			if ( logDataStore != null )
				sequenceNumber = logDataStore.GetLastSequenceNumber( machineId );

			return sequenceNumber;
		}

		[MethodImpl( MethodImplOptions.NoInlining )]
		internal static string  ConstructFileLineInfo( int externalStackDepth )
		{
			if ( sSymbolicInfoAvailable )
			{
				try
				{
					StackFrame sf = new StackFrame( externalStackDepth + 1, true );
					StringBuilder builder = new StringBuilder();
					builder.AppendFormat( "{0}:{1}",
						Path.GetFileName( sf.GetFileName() ),
						sf.GetFileLineNumber() );
					return builder.ToString();
				}
				catch { }
			}

			return string.Empty;
		}

		[MethodImpl( MethodImplOptions.NoInlining )]
		internal static string  ConstructMethodInfo( int externalStackDepth )
		{
			try
			{
				// One is added to the depth to skip this method's own frame. NoInlining on the
				// callers keeps these frame counts accurate.
				StackFrame sf = new StackFrame( externalStackDepth + 1, false );
				StringBuilder builder = new StringBuilder();
				System.Reflection.MethodBase mb = sf.GetMethod();

				// In WinCE there is no symbolic information, MethodType has null type and the .NET CF isn't allowed to retrieve the MethodInfo
				if ( mb != null )
					if ( mb.DeclaringType != null && mb.DeclaringType.Name != null && mb != null && mb.Name != null ) // safety check anyway
						builder.AppendFormat( "{0}.{1}",
							mb.DeclaringType.Name,
							mb.Name );

				return builder.ToString();
			}
			catch {	}

			return string.Empty;
		}

		[MethodImpl( MethodImplOptions.NoInlining )]
		internal static string  ConstructHeader( DateTime timeStamp, int externalStackDepth )
		{
			StringBuilder builder = new StringBuilder( "" );

			bool firstData = true;
			if ( AddTimestamp )
			{
				builder.Append( firstData ? "[" : " " );
				builder.Append( Logger.TimeToString( timeStamp.ToLocalTime() ) );
				firstData = false;
			}

			if ( AddFileLineInfo )
			{
				builder.Append( firstData ? "[" : " " );
				builder.Append( ConstructFileLineInfo( externalStackDepth + 1 ) );
				firstData = false;
			}

			if ( AddMethodInfo )
			{
				builder.Append( firstData ? "[" : " " );
				builder.Append( ConstructMethodInfo( externalStackDepth + 1 ) );
				firstData = false;
			}

			if ( !firstData )
				builder.Append( "] " );
			return builder.ToString();
		}

		private static string TimeToString( DateTime t )
		{
			return t.ToString( "HH:mm:ss.fff" );
		}

		private static bool  SaveNextAvailbaleSequenceNumber( ulong nextAvailbaleSequenceNumber )
		{
			string registryKey = null;

			using ( sLock.Lock )
			{
				// Nothing is saved until LinkLogAgent has supplied a registry key. Without it, the
				// method returns false.
				if ( string.IsNullOrEmpty( sLogger.mUpperSequenceSlotRegistryKey ) )
					return false;
				registryKey = sLogger.mUpperSequenceSlotRegistryKey;
			}

			try
			{
				// The value is stored as a signed QWORD. Values above long.MaxValue would read
				// back through the cast in LoadNextAvailbaleSequenceNumber.
				Registry.SetValue( registryKey, Logger.NEXT_SEQUENCE_NUMBER_REGVALUE, (long)nextAvailbaleSequenceNumber, RegistryValueKind.QWord );
			}
			catch { return false; }

			return true;
		}

		private static bool  LoadNextAvailbaleSequenceNumber( out ulong nextAvailbaleSequenceNumber )
		{
			nextAvailbaleSequenceNumber = 0;
			string registryKey = null;

			using ( sLock.Lock )
			{
				if ( string.IsNullOrEmpty( sLogger.mUpperSequenceSlotRegistryKey ) )
					return false;
				registryKey = sLogger.mUpperSequenceSlotRegistryKey;
			}

			try
			{
				long val = (long)Registry.GetValue( registryKey, Logger.NEXT_SEQUENCE_NUMBER_REGVALUE, (long)nextAvailbaleSequenceNumber );
				nextAvailbaleSequenceNumber = (ulong)val;
			}
			catch { return false; }

			return true;
		}
	}
}
