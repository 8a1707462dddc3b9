// Stand-in for SQL Server Compact's SqlCeCommand and its parameters (System.Data.SqlServerCe, a
// Windows-only engine this machine lacks): runs the statement through SQLite (Mono.Data.Sqlite),
// values bound as @name parameters.
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
	public sealed class SqlCeCommand : IDisposable
	{
		readonly SqliteCommand mInner;

		public SqlCeCommand(string commandText, SqlCeConnection connection)
		{
			mInner = new SqliteCommand(commandText, connection.Inner);
			Parameters = new SqlCeParameterCollection(mInner.Parameters);
		}

		public SqlCeParameterCollection Parameters { get; }

		public int ExecuteNonQuery() => SqlCeConnection.Run(() => mInner.ExecuteNonQuery());

		public object ExecuteScalar() => SqlCeConnection.Run(() => mInner.ExecuteScalar());

		public SqlCeDataReader ExecuteReader() => new SqlCeDataReader(SqlCeConnection.Run(() => mInner.ExecuteReader()));

		public void Dispose()
		{
			mInner.Dispose();
		}
	}

	public sealed class SqlCeParameterCollection
	{
		readonly SqliteParameterCollection mInner;

		internal SqlCeParameterCollection(SqliteParameterCollection inner)
		{
			mInner = inner;
		}

		public SqlCeParameter AddWithValue(string parameterName, object value)
		{
			mInner.AddWithValue(parameterName, value);
			return new SqlCeParameter();
		}
	}

	/// <summary>A bound parameter; the store sets its values through AddWithValue only.</summary>
	public sealed class SqlCeParameter
	{
		internal SqlCeParameter()
		{
		}
	}
}
