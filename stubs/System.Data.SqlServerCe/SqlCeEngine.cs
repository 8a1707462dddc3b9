// Stand-in for SQL Server Compact's SqlCeEngine (System.Data.SqlServerCe, a Windows-only engine
// this machine lacks): creates, verifies and repairs a database file, handing on to SQLite through
// Mono.Data.Sqlite.
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
	public enum RepairOption
	{
		RecoverAllOrFail,
	}

	public sealed class SqlCeEngine : IDisposable
	{
		readonly string mConnectionString;

		public SqlCeEngine(string connectionString)
		{
			mConnectionString = connectionString;
		}

		/// <summary>Creates the empty database file; an existing file is an error.</summary>
		public void CreateDatabase()
		{
			var file = SqlCeConnection.GetDataSource(mConnectionString);
			if (IO.File.Exists(file))
				throw new SqlCeException("The database file already exists: " + file, null);
			SqlCeConnection.Run(() => SqliteConnection.CreateFile(file));
		}

		/// <summary>True when the file opens as a database and its pages and indexes check out.</summary>
		public bool Verify()
		{
			try
			{
				return Check(mConnectionString);
			}
			catch (SqlCeException)
			{
				return false;
			}
		}

		/// <summary>
		/// Rebuilds the indexes and the file in place (connectionString null: the engine's own);
		/// a file that is still broken afterwards, or no database at all, throws.
		/// </summary>
		public void Repair(string connectionString, RepairOption options)
		{
			var cs = connectionString ?? mConnectionString;
			using (var connection = new SqlCeConnection(cs))
			{
				connection.Open();
				new SqlCeCommand("REINDEX", connection).ExecuteNonQuery();
				new SqlCeCommand("VACUUM", connection).ExecuteNonQuery();
			}
			if (!Check(cs))
				throw new SqlCeException("The database cannot be repaired: " + SqlCeConnection.GetDataSource(cs), null);
		}

		static bool Check(string connectionString)
		{
			using (var connection = new SqlCeConnection(connectionString))
			{
				connection.Open();
				return "ok".Equals(new SqlCeCommand("PRAGMA integrity_check", connection).ExecuteScalar());
			}
		}

		public void Dispose()
		{
		}
	}
}
