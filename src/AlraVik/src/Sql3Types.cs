using System;
using System.Collections.Generic;
using com.magicsoftware.gatewaytypes;
using com.magicsoftware.gatewaytypes.data;
using com.magicsoftware.util;

namespace AlraVik.src
{
	// SQLite result codes as the gateway's callers test them (0 ok, 101 done), with the gateway's own 44
	public enum SQLiteErrorCode
	{
		SQL3_OK = 0,
		SQL3_ERROR = 1,
		SQL3_BUSY = 5,
		SQL3_LOCKED = 6,
		SQL3_READONLY = 8,
		SQL3_IOERR = 10,
		SQL3_FULL = 13,
		SQL3_CONSTRAINT = 19,
		SQL3_DONE_PKEY = 44,     // an insert done on a table with an INTEGER PRIMARY KEY field
		SQL3_DONE = 101
	}

	// the gateway's private results of its table operations
	public enum DB
	{
		/// <summary>
		/// These lie above 255, so they never clash with a code Run returns, which keeps only
		/// SQLite's low byte.
		/// </summary>
		DUPLICATE_ERROR = 2001,
		DSC_DOESNT_EXIST = 2002,
		TRANSACTION_ERROR = 2003
	}

	// date/time range state of a field while building the range statement
	public enum DT_CONSTR
	{
		NO_CONSTR = 0,
		SET_CONSTR = 1,
		SET_TIME = 2
	}

	public enum Sql3BufNullStates
	{
		/// <summary>
		/// A value that is not NULL has state 0, which has no name here; ReadColumn sets it by a
		/// cast.
		/// </summary>
		NULL_IS = 1
	}

	// how a date/time field is kept in the database
	public enum DateType
	{
		DATE_TO_SQLCHAR,
		DATE_TO_DATE
	}

	// the SQL types a sqlvar is bound or read as
	public enum Sql3Type
	{
		SQL3TYPE_STR,
		SQL3TYPE_WSTR,
		SQL3TYPE_I2,
		SQL3TYPE_I4,
		SQL3TYPE_I8,
		SQL3TYPE_R8,
		SQL3TYPE_DECIMAL,
		SQL3TYPE_NUMERIC,
		SQL3TYPE_BOOL,
		SQL3TYPE_DBDATE,
		SQL3TYPE_DBTIME,
		SQL3TYPE_DBTIMESTAMP,
		SQL3TYPE_BLOB,
		SQL3TYPE_ROWID
	}

	// SQLite column affinities
	public enum TypeAffinity
	{
		TYPE_AFFINITY_NONE,
		TYPE_AFFINITY_INTEGER,
		TYPE_AFFINITY_REAL,
		TYPE_AFFINITY_NUMERIC,
		TYPE_AFFINITY_TEXT
	}

	public enum TableType
	{
		TABLE,
		VIEW
	}

	public enum DropObject
	{
		SQL3_DROP_TABLE,
		SQL3_DROP_INDEX,
		SQL3_DROP_PRMKEY
	}

	public enum IndexingMode
	{
		CREATE_MODE,
		REINDEX_OPEN_MODE
	}

	// an open table
	public class SQL3Dbd
	{
		public string DatabaseName;
		public string TableName;
		public string FullName;
		public DataSourceDefinition DataSourceDefinition;
		public bool IsView;
		public int posLen;
		public DBField identityFld;
		public int flds;
		public DbOpen mode;
		public DbShare share;
	}

	// a prepared cursor: its statements, sqldas and buffers
	public class GatewayCursor
	{
		// cursor and statement handles (9999 = not allocated)
		public int CRange = 9999, CRead = 9999, CGcurr = 9999, CGkey = 9999, CInsert = 9999;
		public int SReadA = 9999, SReadD = 9999, SRngA = 9999, SRngD = 9999, SStrt = 9999, SGCurr = 9999,
			SGCurrlock = 9999, SGKey = 9999, SInsert = 9999, SUpdate = 9999, SDelete = 9999;

		// statement parts
		public string StmtFields, StmtExtraFields, StmtAllTables, StmtAllTablesUpdLock, StmtAllTablesWithOptimizer;
		public string StmtOrderBy, StmtOrderByRev, StmtRanges, StmtJoinRanges, StmtJoinCond, StmtSqlRng;
		public string StmtWhereKey, StmtKeyFields, StmtUpdate, StmtDelete, StmtInsert;
		public string[] StmtStartpos;
		public int StrtposCnt;
		public int Rngs, SqlRngs, JoinRngs;

		// sqldas
		public Sql3Sqldata Key, StartPos, Output, Ranges, Input, Update, SearchKey, GcurrOutput, GcurrInput;

		public DBKey PosKey;
		public List<int> KeyArray;
		public string[] DbhPrefix;
		public int[] SourceDbh;
		public bool OuterJoin, JoinStmtBuiltWithInnerJoin;
		public DbPos LastPos, CurrPos;
		public byte[] DbPosBuf;
		public Sql3BufNullStates[] NullIndicator;
		public bool DirOrig, FirstFetchAfterOpen, DummyFetchWasDone, CheckForModifiedRow, InsertAllowed;
		public int XtraSortkeyCnt, XtraPoskeyCnt;
	}

	// a parameter or result descriptor: carries one value between the host's record and SQL
	public partial class Sql3SqlVar
	{
		/// <summary>
		/// After LibFetch this holds a long for integer, bool and rowid types, and a long, double
		/// or string as stored for R8, DECIMAL and NUMERIC. It holds byte[] for BLOB, a string for
		/// the rest, and null when the value is NULL.
		/// </summary>
		public object SqlData;
		public int SqlLen;
		public Sql3Type SqlType;
		public DateType dateType;
		public TypeAffinity typeAffinity;
		public string SqlName;
		public Sql3BufNullStates NullIndicator;
		/// <summary>
		/// Sql3Sqldata.TIME_BIND marks the time half of a date+time pair; Bind gives such a var no
		/// parameter.
		/// </summary>
		public int PartOfDateTime;
		public DBField Fld;
		public bool IsBlob;
		public string DataSourceType;
		public int DataPrecision;
		public int DataScale;
		public bool IsMinRange;
	}

	// a list of sqlvars (Sqln allocated, Sqld in use)
	public partial class Sql3Sqldata
	{
		/// <summary>
		/// Bind reads vars 0..Sqld-1 and LibFetch fills 0..Sqln-1. Both also stop at SqlVars.Count,
		/// so a count past the list's end is not an error.
		/// </summary>
		public int Sqld;
		public int Sqln;
		public List<Sql3SqlVar> SqlVars = new List<Sql3SqlVar>();
		internal SQLiteGateway gateway;

		public Sql3Sqldata(SQLiteGateway gateway)
		{
			this.gateway = gateway;
		}
	}

	// a field while its sqlvar is described
	public class Sql3Field
	{
		public string Name;
		public int FieldLen;
		public Sql3SqlVar SqlVar;
		public DBField Fld;
		public GatewayAdapterCursor GatewayAdapterCursor;
		public DataSourceDefinition DataSourceDefinition;
		public FldStorage Storage;
		public int Whole;
		public int Dec;
		public bool AllowNull;
		public int PartOfDateTime;
		public Sql3BufNullStates NullIndicator;
		public object Buf;

		/// <summary>
		/// False, without an exception, when the field has no DBField.
		/// </summary>
		public bool IsBlob()
		{
			return Fld != null && Fld.IsBlob();
		}
	}
}
