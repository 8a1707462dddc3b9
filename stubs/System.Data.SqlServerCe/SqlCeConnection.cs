// Stand-in for SQL Server Compact's SqlCeConnection (System.Data.SqlServerCe, a Windows-only
// engine this machine lacks): opens the database file named by "Data Source" through SQLite
// (Mono.Data.Sqlite). Like the real one it refuses a file that does not exist.
using System.Data.Common;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
	public sealed class SqlCeConnection : IDisposable
	{
		internal readonly SqliteConnection Inner;

		public SqlCeConnection(string connectionString)
		{
			// The real engine writes its changes to disk on a flush interval, not at each
			// statement; Synchronous=Off is SQLite's nearest match. Enlist=False: Mono.Data.Sqlite
			// joins Transaction.Current on Open, and under Mono a thread that has opened a WCF
			// NetTcpBinding host or channel factory keeps an ambient transaction that never ends, so
			// the store's statements, each meant to be committed as it runs, would all be rolled back.
			Inner = new SqliteConnection("Data Source=" + GetDataSource(connectionString) + ";FailIfMissing=True;Synchronous=Off;Enlist=False");
		}

		public void Open()
		{
			Run(() => Inner.Open());
		}

		public void Dispose()
		{
			Inner.Dispose();
		}

		internal static string GetDataSource(string connectionString)
		{
			var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
			return (string)builder["Data Source"];
		}

		/// <summary>Runs a call into SQLite, giving its errors as <see cref="SqlCeException"/>.</summary>
		internal static T Run<T>(Func<T> call)
		{
			try
			{
				return call();
			}
			catch (SqliteException e)
			{
				throw new SqlCeException(e.Message, e);
			}
		}

		internal static void Run(Action call)
		{
			Run(() => { call(); return 0; });
		}
	}
}
