using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace EvveVex.Executive.RuntimeSupport
{
	/// <summary>
	/// Writes every logged message to the console, one line each, behind the logger's header.
	/// </summary>
	public class LogSyncListenerConsole : ILogSyncListener
	{
		public void OnNewLogMessage( int externalStackDepth, LogLevel logLevel, DateTime timeStamp, LogSource[] sources, LogVisibility visibility,
			bool highPriority, string messageStringId, object[] args, string[] messageArgs )
		{
			Console.WriteLine( "{0}{1} {2}: {3}", Logger.ConstructHeader( timeStamp, externalStackDepth + 1 ), logLevel,
				string.Join( ", ", sources.Select( s => s.ToString() ) ), Logger.GetFormattedMessage( messageStringId, messageArgs ) );
		}

		public void Dispose()
		{
			Console.Out.Flush();
		}
	}

	/// <summary>
	/// The last resort of the logger when it cannot store messages: lines appended to a file (and
	/// to the Windows application event log, which does nothing under Mono). It never throws and
	/// never calls the Logger. A format that is suspended is not written until it is resumed.
	/// </summary>
	public static class EmergencyLogs
	{
		const string EVENT_SOURCE = "EvveVex";
		static readonly object sLock = new object();
		static readonly HashSet<string> sSuspended = new HashSet<string>();

		/// <summary>The emergency log file; by default EvveVex.Emergency.log in the temp folder.</summary>
		public static string FilePath = Path.Combine( Path.GetTempPath(), "EvveVex.Emergency.log" );

		public static void Log( string format, params object[] args )
		{
			try
			{
				lock ( sLock )
					if ( sSuspended.Contains( format ) )
						return;
				Write( args == null || args.Length == 0 ? format : string.Format( format, args ) );
			}
			catch { }
		}

		public static void Suspend( string format )
		{
			lock ( sLock )
				sSuspended.Add( format );
		}

		public static void Resume( string format )
		{
			lock ( sLock )
				sSuspended.Remove( format );
		}

		/// <summary>Writes messages that no store could take.</summary>
		public static void Flush( IList<LogMessage> messages )
		{
			try
			{
				foreach ( LogMessage message in messages.ToArray() )
					Write( string.Format( "{0:u} {1} {2}: {3}", message.TimeStamp, message.Level,
						string.Join( ", ", ( message.Sources ?? new LogSource[0] ).Select( s => s.ToString() ) ), Text( message ) ) );
			}
			catch { }
		}

		static string Text( LogMessage message )
		{
			try
			{
				return message.MessageData.IsNullOrEmpty() ? message.MessageText : string.Format( message.MessageText, message.MessageData );
			}
			catch ( FormatException )
			{
				return message.MessageText;
			}
		}

		static void Write( string text )
		{
			try
			{
				lock ( sLock )
					File.AppendAllText( FilePath, DateTime.Now.ToString( "yyyy-MM-dd HH:mm:ss.fff " ) + text + Environment.NewLine );
			}
			catch { }
			try
			{
				EventLog.WriteEntry( EVENT_SOURCE, text, EventLogEntryType.Error );
			}
			catch { }
		}
	}

	/// <summary>
	/// Reads application settings (the applicationSettings sections) of the program's
	/// configuration file.
	/// </summary>
	public class ConfigurationReader
	{
		/// <summary>The value of a setting, or null when the section or the setting is missing.</summary>
		public string GetApplicationSetting( string sectionName, string settingName )
		{
			var section = ConfigurationManager.GetSection( "applicationSettings/" + sectionName ) as ClientSettingsSection;
			SettingElement setting = section == null ? null : section.Settings.Get( settingName );
			return setting == null ? null : setting.Value.ValueXml.InnerText;
		}
	}
}
