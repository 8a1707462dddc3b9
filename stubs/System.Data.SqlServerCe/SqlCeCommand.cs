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

		/// <summary>Binds a value; null is bound as a database null.</summary>
		public SqlCeParameter AddWithValue(string parameterName, object value)
		{
			return new SqlCeParameter(mInner.AddWithValue(parameterName, value ?? DBNull.Value));
		}
	}

	public sealed class SqlCeParameter
	{
		readonly SqliteParameter mInner;

		internal SqlCeParameter(SqliteParameter inner)
		{
			mInner = inner;
		}

		public object Value
		{
			get => mInner.Value;
			set => mInner.Value = value ?? DBNull.Value;
		}
	}
}
