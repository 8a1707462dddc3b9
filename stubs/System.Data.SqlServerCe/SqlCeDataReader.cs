// Stand-in for SQL Server Compact's SqlCeDataReader (System.Data.SqlServerCe, a Windows-only
// engine this machine lacks): a forward-only reader over a SQLite result (Mono.Data.Sqlite).
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
	public sealed class SqlCeDataReader : IDisposable
	{
		readonly SqliteDataReader mInner;

		internal SqlCeDataReader(SqliteDataReader inner)
		{
			mInner = inner;
		}

		public bool Read() => SqlCeConnection.Run(() => mInner.Read());

		public bool IsDBNull(int ordinal) => mInner.IsDBNull(ordinal);

		public long GetInt64(int ordinal) => mInner.GetInt64(ordinal);

		public int GetInt32(int ordinal) => mInner.GetInt32(ordinal);

		public bool GetBoolean(int ordinal) => mInner.GetBoolean(ordinal);

		public string GetString(int ordinal) => mInner.GetString(ordinal);

		public object GetValue(int ordinal) => mInner.GetValue(ordinal);

		public void Dispose()
		{
			mInner.Dispose();
		}
	}
}
