using System.Data.SQLite;
using AlraVik.src;

namespace AlraVik.src.utilSqlite
{
	// a connection to one SQLite file
	public class SQL3Connection
	{
		public string DbName;
		public bool InTransaction;
		internal SQLiteConnection Connection;
		internal SQLiteTransaction Transaction;
		internal int ErrCode;      // SQLite's code of the last error on this connection
		internal string ErrMsg;    // and its message
	}

	// a statement: its text, and the command and reader that run it
	public class Sql3Stmt
	{
		public int Idx;
		public string Name;
		public string DbName;
		public string Buf;
		public string StmtWithValues;
		public bool IsPrepared;
		public bool IsOpen;
		internal SQLiteCommand Command;
		internal SQLiteDataReader Reader;
	}

	// a cursor: the statement it runs and the sqldas that feed and take its rows
	public class SQL3Cursor
	{
		public string Name;
		public int StmtIdx = 9999;
		public Sql3Sqldata InputSqlda;
		public Sql3Sqldata OutputSqlda;
		public bool IsStartPos;
		public int StartPosLevel;
		public bool DoOpen;
		public bool IsRange;
		public bool DoDummyFetch;
		public bool DoDummyFetchBlob;
	}
}
