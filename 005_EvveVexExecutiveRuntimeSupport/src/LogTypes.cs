using System;
using System.Linq;

namespace EvveVex.Executive
{
	/// <summary>
	/// Level of a log message. This public enum also hides mscorlib's internal System.LogLevel from
	/// the code in the EvveVex.Executive namespaces.
	/// </summary>
	public enum LogLevel
	{
		Trace,
		Info,
		Warning,
		Error,
		Diagnostic,
	}

	/// <summary>
	/// Where a log message may be shown. The zero value is the plain one, used when nothing is set.
	/// </summary>
	[Flags]
	public enum LogVisibility
	{
		Default       = 0,
		Trace         = 1,
		ConsoleOnly   = 2,
		NoReport      = 4,
		AlwaysVisible = 8,
		Hide          = 16,
	}

	/// <summary>
	/// Kind of the part that logs a message.
	/// </summary>
	public enum LogSourceType
	{
		Undefined,
		Default,
		Generic,
		Service,
		System,
	}

	/// <summary>
	/// The part that logs a message: its id, kind and caption.
	/// </summary>
	[Serializable]
	public class LogSource
	{
		public LogSource( string id ) : this( id, LogSourceType.Default, string.Empty )
		{
		}

		public LogSource( string id, LogSourceType sourceType, string caption )
		{
			Id         = id;
			SourceType = sourceType;
			Caption    = caption;
		}

		public string        Id         { get; private set; }
		public LogSourceType SourceType { get; private set; }
		public string        Caption    { get; private set; }

		public override string ToString()
		{
			return string.IsNullOrEmpty( Caption ) ? Id : Caption;
		}
	}
}

namespace EvveVex.Executive.BasicTypes
{
	/// <summary>
	/// Groups of messages that ResetPrefilter can suppress as a whole: one per log level.
	/// </summary>
	public enum LogPrefilterCategory
	{
		Trace      = LogLevel.Trace,
		Info       = LogLevel.Info,
		Warning    = LogLevel.Warning,
		Error      = LogLevel.Error,
		Diagnostic = LogLevel.Diagnostic,
	}

	/// <summary>
	/// One set of prefilters. A message matches it when any of its sources has one of the
	/// captions, ids or types listed, or its visibility or level is listed.
	/// </summary>
	[Serializable]
	public class LogPrefilters
	{
		public string[]        SourceCaptions  { get; set; }
		public string[]        SourceIds       { get; set; }
		public LogSourceType[] SourceTypes     { get; set; }
		public LogVisibility[] LogVisibilities { get; set; }
		public LogLevel[]      LogLevels       { get; set; }

		public bool IsEmpty
		{
			get
			{
				return SourceCaptions.IsNullOrEmpty() && SourceIds.IsNullOrEmpty() && SourceTypes.IsNullOrEmpty()
					&& LogVisibilities.IsNullOrEmpty() && LogLevels.IsNullOrEmpty();
			}
		}

		public bool Matches( LogSource[] sources, LogLevel level, LogVisibility visibility )
		{
			foreach ( LogSource source in sources )
				if ( ( SourceCaptions != null && SourceCaptions.Contains( source.Caption ) )
					|| ( SourceIds != null && SourceIds.Contains( source.Id ) )
					|| ( SourceTypes != null && SourceTypes.Contains( source.SourceType ) ) )
					return true;

			return ( LogLevels != null && LogLevels.Contains( level ) )
				|| ( LogVisibilities != null && LogVisibilities.Any( v => v == visibility || ( v != LogVisibility.Default && ( visibility & v ) == v ) ) );
		}

		public override string ToString()
		{
			return string.Format( "captions [{0}], ids [{1}], types [{2}], visibilities [{3}], levels [{4}]",
				Join( SourceCaptions ), Join( SourceIds ), Join( SourceTypes ), Join( LogVisibilities ), Join( LogLevels ) );
		}

		static string Join<T>( T[] values )
		{
			return values == null ? string.Empty : string.Join( ", ", values );
		}
	}

	/// <summary>
	/// The prefilters in force on a machine: the allowed and the suppressed messages.
	/// </summary>
	[Serializable]
	public class LogMachinePrefilters
	{
		public LogPrefilters AllowedPrefilters    { get; set; }
		public LogPrefilters SuppressedPrefilters { get; set; }
	}
}
