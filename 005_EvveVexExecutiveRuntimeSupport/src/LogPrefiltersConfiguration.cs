/*
 * Keeps an allow set and a suppress set of LogPrefilters that only grow: the constructors, the Add
 * methods, MergeWith and LoadFromConfiguration all union new values into the held arrays, and no
 * member takes a value out. SaveToConfiguration writes each set as one XML string under its own
 * key, and LoadFromConfiguration reads those strings back through the same serializer.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;
using EvveVex.Executive.BasicTypes;

namespace EvveVex.Executive.RuntimeSupport
{
	/// <summary>
	/// The logger's prefilters: a message is logged when no allowing filter is set or it matches
	/// one, and it matches no suppressing filter. They are kept in the appSettings of an
	/// assembly's configuration file.
	/// </summary>
	public class LogPrefiltersConfiguration
	{
		const string ALLOWED_SETTING    = "EvveVex.Logging.AllowedPrefilters";
		const string SUPPRESSED_SETTING = "EvveVex.Logging.SuppressedPrefilters";
		/// <summary>
		/// Built once and shared by Read and Write, so both settings use the same XML form.
		/// </summary>
		static readonly XmlSerializer sSerializer = new XmlSerializer( typeof( LogPrefilters ) );

		/// <summary>
		/// Never null; a set whose arrays are all null matches nothing, and an empty include set
		/// lets every message past the first test in CanLogMessage.
		/// </summary>
		LogPrefilters mInclude = new LogPrefilters();
		LogPrefilters mExclude = new LogPrefilters();

		public LogPrefiltersConfiguration()
		{
		}

		/// <summary>
		/// other must not be null, because MergeWith reads its fields directly.
		/// </summary>
		public LogPrefiltersConfiguration( LogPrefiltersConfiguration other )
		{
			MergeWith( other );
		}

		/// <summary>Suppresses the messages of the given categories.</summary>
		public LogPrefiltersConfiguration( LogPrefilterCategory[] excludeCategories )
		{
			// Each category has the same value as its log level, so the cast maps Warning to
			// LogLevel.Warning; a null array leaves both sets empty.
			if ( excludeCategories != null )
				AddExcludeFilters( null, null, null, null, excludeCategories.Select( c => (LogLevel)c ).ToArray() );
		}

		public LogPrefilters GetIncludeFilters()
		{
			// Copy builds new arrays, so changing the returned object leaves the held set alone.
			return Copy( mInclude );
		}

		public LogPrefilters GetExcludeFilters()
		{
			return Copy( mExclude );
		}

		public void AddIncludeFilters( string[] captions, string[] ids, LogSourceType[] types, LogVisibility[] visibilities, LogLevel[] levels )
		{
			Add( mInclude, captions, ids, types, visibilities, levels );
		}

		public void AddExcludeFilters( string[] captions, string[] ids, LogSourceType[] types, LogVisibility[] visibilities, LogLevel[] levels )
		{
			Add( mExclude, captions, ids, types, visibilities, levels );
		}

		public void MergeWith( LogPrefiltersConfiguration other )
		{
			Add( mInclude, other.mInclude );
			Add( mExclude, other.mExclude );
		}

		public bool CanLogMessage( LogSource[] sources, LogLevel level, LogVisibility visibility )
		{
			// Example: include levels [Error], exclude ids [db]; an Error from source db passes
			// this test but is dropped below, and a Warning from any source fails here.
			if ( !mInclude.IsEmpty && !mInclude.Matches( sources, level, visibility ) )
				return false;
			return !mExclude.Matches( sources, level, visibility );
		}

		public void LoadFromConfiguration( Assembly assembly )
		{
			var settings = Open( assembly ).AppSettings.Settings;
			// Loaded values are merged into what is held, not put in its place; a missing or empty
			// setting adds nothing.
			Add( mInclude, Read( settings[ALLOWED_SETTING] ) );
			Add( mExclude, Read( settings[SUPPRESSED_SETTING] ) );
		}

		public void SaveToConfiguration( Assembly assembly )
		{
			var configuration = Open( assembly );
			var settings = configuration.AppSettings.Settings;
			// Removed first so each key ends up holding only the freshly written XML.
			settings.Remove( ALLOWED_SETTING );
			settings.Remove( SUPPRESSED_SETTING );
			settings.Add( ALLOWED_SETTING, Write( mInclude ) );
			settings.Add( SUPPRESSED_SETTING, Write( mExclude ) );
			configuration.Save( ConfigurationSaveMode.Modified );
		}

		public override string ToString()
		{
			return "Allowed: " + mInclude + "\r\nSuppressed: " + mExclude;
		}

		static Configuration Open( Assembly assembly )
		{
			return ConfigurationManager.OpenExeConfiguration( ( assembly ?? Assembly.GetEntryAssembly() ).Location );
		}

		static LogPrefilters Read( KeyValueConfigurationElement setting )
		{
			if ( setting == null || string.IsNullOrEmpty( setting.Value ) )
				return null;
			// Malformed XML throws out of LoadFromConfiguration; since the allowed setting is
			// merged first, a bad suppressed setting leaves the allowed values already added.
			using ( var reader = new StringReader( setting.Value ) )
				return (LogPrefilters)sSerializer.Deserialize( reader );
		}

		static string Write( LogPrefilters filters )
		{
			using ( var writer = new StringWriter() )
			{
				sSerializer.Serialize( writer, filters );
				return writer.ToString();
			}
		}

		static LogPrefilters Copy( LogPrefilters filters )
		{
			var copy = new LogPrefilters();
			Add( copy, filters );
			return copy;
		}

		static void Add( LogPrefilters target, LogPrefilters source )
		{
			if ( source != null )
				Add( target, source.SourceCaptions, source.SourceIds, source.SourceTypes, source.LogVisibilities, source.LogLevels );
		}

		static void Add( LogPrefilters target, string[] captions, string[] ids, LogSourceType[] types, LogVisibility[] visibilities, LogLevel[] levels )
		{
			target.SourceCaptions  = Union( target.SourceCaptions, captions );
			target.SourceIds       = Union( target.SourceIds, ids );
			target.SourceTypes     = Union( target.SourceTypes, types );
			target.LogVisibilities = Union( target.LogVisibilities, visibilities );
			target.LogLevels       = Union( target.LogLevels, levels );
		}

		static T[] Union<T>( T[] current, T[] added )
		{
			// Returning current when nothing is added keeps a null field null. Example: current
			// [a, b] and added [b, c] give [a, b, c], with duplicates dropped and first-seen order
			// kept.
			if ( added == null || added.Length == 0 )
				return current;
			return ( current ?? new T[0] ).Union( added ).ToArray();
		}
	}
}
