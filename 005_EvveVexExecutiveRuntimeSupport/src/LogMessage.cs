using System;
using System.IO;
using System.Runtime.Serialization;

namespace EvveVex.Executive.RuntimeSupport
{
	/// <summary>
	/// Identifies a stored log message: the machine that logged it and its number on that machine.
	/// </summary>
	[Serializable]
	public class LogMessageId
	{
		public LogMessageId( string machineId, string machineName, ulong sequenceNumber )
		{
			MachineId      = machineId;
			MachineName    = machineName;
			SequenceNumber = sequenceNumber;
		}

		public string MachineId      { get; private set; }
		public string MachineName    { get; private set; }
		public ulong  SequenceNumber { get; private set; }
	}

	/// <summary>
	/// One log message. The message text is a format string and MessageData holds its arguments,
	/// already rendered as strings.
	/// </summary>
	[Serializable]
	public class LogMessage
	{
		public LogMessageId  Id           { get; internal set; }
		public DateTime      TimeStamp    { get; internal set; }
		public LogLevel      Level        { get; internal set; }
		public LogVisibility Visibility   { get; internal set; }
		public bool          HighPriority { get; internal set; }
		public string        MessageText  { get; internal set; }
		public string[]      MessageData  { get; internal set; }
		public string        UserId       { get; internal set; }
		public string        UserName     { get; internal set; }
		public string        Caller       { get; internal set; }
		public LogSource[]   Sources      { get; internal set; }
	}

	/// <summary>
	/// Builds log messages.
	/// </summary>
	public static class LogMessageSupport
	{
		/// <summary>Machine id of a message that has not been numbered for a machine yet.</summary>
		public static readonly string EmptyId = Guid.Empty.ToString( "D" );

		public static LogMessage CreateLogMessage( DateTime timeStamp, string machineId, string machineName, ulong sequenceNumber,
			LogLevel level, LogVisibility visibility, bool highPriority, string messageText, string[] messageData,
			string userId, string userName, string caller, LogSource[] sources )
		{
			return new LogMessage
			{
				Id           = new LogMessageId( machineId, machineName, sequenceNumber ),
				TimeStamp    = timeStamp,
				Level        = level,
				Visibility   = visibility,
				HighPriority = highPriority,
				MessageText  = messageText,
				MessageData  = messageData,
				UserId       = userId,
				UserName     = userName,
				Caller       = caller,
				Sources      = sources,
			};
		}
	}

	/// <summary>
	/// State of the logging system, as GetStatus reports it and the log agent receives it.
	/// </summary>
	[Flags]
	public enum LogStatus
	{
		Ok            = 0,
		StoragePaused = 1,
		StorageFailed = 2,
		QueueFull     = 4,
		Flooded       = 8,
	}

	/// <summary>
	/// Kind of log data store. Default stands for the logger's default kind.
	/// </summary>
	public enum LogDataStoreType
	{
		Default,
		Stub,
		DbSqlCompact,
	}

	/// <summary>
	/// Where and how the log data store is kept. A storage name without a folder is kept in the
	/// user's local application data, under EvveVex\Logs.
	/// </summary>
	[Serializable]
	public struct LogDataStoreConfiguration
	{
		public const string DEFAULT_STORAGE_NAME = "EvveVexLog";

		public LogDataStoreConfiguration( string storageName, LogDataStoreType storageType )
		{
			if ( string.IsNullOrEmpty( storageName ) )
				storageName = DEFAULT_STORAGE_NAME;
			string folder = Path.GetDirectoryName( storageName );
			BaseFolder  = string.IsNullOrEmpty( folder ) ? DefaultFolder : folder;
			StorageName = Path.GetFileName( storageName );
			StorageType = storageType;
		}

		public static string DefaultFolder
		{
			get { return Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.LocalApplicationData ), "EvveVex", "Logs" ); }
		}

		public string           BaseFolder  { get; private set; }
		public string           StorageName { get; private set; }
		public LogDataStoreType StorageType { get; private set; }

		public static bool operator ==( LogDataStoreConfiguration a, LogDataStoreConfiguration b )
		{
			return a.BaseFolder == b.BaseFolder && a.StorageName == b.StorageName && a.StorageType == b.StorageType;
		}

		public static bool operator !=( LogDataStoreConfiguration a, LogDataStoreConfiguration b )
		{
			return !( a == b );
		}

		public override bool Equals( object obj )
		{
			return obj is LogDataStoreConfiguration && this == (LogDataStoreConfiguration)obj;
		}

		public override int GetHashCode()
		{
			return ( BaseFolder ?? "" ).GetHashCode() ^ ( StorageName ?? "" ).GetHashCode() ^ StorageType.GetHashCode();
		}
	}

	/// <summary>
	/// Settings of the logger: the store, and the limits of the message pump and flood guard
	/// (times in milliseconds).
	/// </summary>
	[Serializable]
	public class LoggingSettings
	{
		public LoggingSettings( string storageName, LogDataStoreType storageType )
		{
			StorageName               = storageName;
			StorageType               = storageType;
			Enabled                   = true;
			TimeResolution            = 10;
			FloodDetectionPeriod      = 50;
			MaxMessagesPerMillisecond = 2;
			MaxDelayBeforeSend        = 100;
			MaxPacketSize             = 50;
			MaxQueueSize              = 10000;
		}

		public string           StorageName               { get; set; }
		public LogDataStoreType StorageType               { get; set; }
		/// <summary>When false, only high-priority messages are logged.</summary>
		public bool             Enabled                   { get; set; }
		/// <summary>Shortest wait of the pump.</summary>
		public int              TimeResolution            { get; set; }
		public int              FloodDetectionPeriod      { get; set; }
		/// <summary>More messages per millisecond over FloodDetectionPeriod count as a flood.</summary>
		public int              MaxMessagesPerMillisecond { get; set; }
		/// <summary>Longest time the pump lets messages gather before it stores them.</summary>
		public int              MaxDelayBeforeSend        { get; set; }
		/// <summary>Most messages stored and sent at once.</summary>
		public int              MaxPacketSize             { get; set; }
		public int              MaxQueueSize              { get; set; }
	}

	/// <summary>
	/// Thrown by a paused log data store that is asked to read or write.
	/// </summary>
	[Serializable]
	public class LoggingStoragePausedException : InvalidOperationException
	{
		public LoggingStoragePausedException( string message ) : base( message )
		{
		}

		protected LoggingStoragePausedException( SerializationInfo info, StreamingContext context ) : base( info, context )
		{
		}
	}

	/// <summary>
	/// A range of sequence numbers logged by one machine.
	/// </summary>
	[Serializable]
	public class LoggerSequenceRange
	{
		public LoggerSequenceRange( string machineId, ulong firstSequenceNumber, ulong lastSequenceNumber )
		{
			MachineId           = machineId;
			FirstSequenceNumber = firstSequenceNumber;
			LastSequenceNumber  = lastSequenceNumber;
		}

		public string MachineId           { get; private set; }
		public ulong  FirstSequenceNumber { get; private set; }
		public ulong  LastSequenceNumber  { get; private set; }
	}

	/// <summary>
	/// The messages of one machine in sequence order.
	/// </summary>
	[Serializable]
	public class LoggerMessageSequence
	{
		public LoggerMessageSequence( string machineId, LogMessage[] messages )
		{
			MachineId = machineId;
			Messages  = messages;
		}

		public string       MachineId { get; private set; }
		public LogMessage[] Messages  { get; private set; }
	}

	// Records that the store queries return; their members come with the stores.

	/// <summary>A machine that contributed messages to a store.</summary>
	[Serializable]
	public class LoggerMachineInfo
	{
	}

	/// <summary>A message text with the number of times it was logged.</summary>
	[Serializable]
	public class LoggerMessageIdStatistics
	{
	}

	/// <summary>A time zone in force on a machine from a point in time.</summary>
	[Serializable]
	public class LoggerTimeZones
	{
	}

	/// <summary>A condition that selects messages in a store query.</summary>
	[Serializable]
	public class LogFilterExpression
	{
	}

	/// <summary>A sort order of a store query.</summary>
	[Serializable]
	public class LogSortCriteria
	{
	}
}
