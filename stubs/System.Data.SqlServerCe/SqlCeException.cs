// Stand-in for SQL Server Compact's SqlCeException (System.Data.SqlServerCe, a Windows-only engine
// this machine lacks): the error of the stand-in engine, with the SQLite error as inner exception.
using System.Data.Common;

namespace System.Data.SqlServerCe
{
	public class SqlCeException : DbException
	{
		public SqlCeException(string message, Exception innerException)
			: base(message, innerException)
		{
		}
	}
}
