using System.Collections.Generic;
using com.magicsoftware.gatewaytypes;
using com.magicsoftware.gatewaytypes.data;

namespace AlraVik.src
{
	public partial class SQLiteGateway : ISQLGateway
	{
		#region Properties
		internal Dictionary<GatewayAdapterCursor, GatewayCursor> GatewayCursorTbl = new Dictionary<GatewayAdapterCursor, GatewayCursor>();
		internal Dictionary<DataSourceDefinition, SQL3Dbd> DbdTbl = new Dictionary<DataSourceDefinition, SQL3Dbd>();
		internal List<SQL3Cursor> CursorTbl = new List<SQL3Cursor>();
		internal List<Sql3Stmt> StmtTbl = new List<Sql3Stmt>();
		internal int ServerErrCode;         // SQLite's code of the last error
		internal string LastErr = string.Empty;
		internal int LastErrCode;
		internal bool SaveError;
		internal string SQL3PrefixBuf = string.Empty;
		internal readonly Sql3BufNullStates SQL3NotNull = (Sql3BufNullStates)0;
		internal long SQL3InsRowid;
		internal byte[] TID_buf;
		#endregion

		// range types of a field, as Sql3GetFieldRangeType returns them
		internal const char RANGE_TYPE_ASCENDING = '\u0001';        // col >= min
		internal const char RANGE_TYPE_DESCENDING = '\u0002';       // col <= max
		internal const char RANGE_TYPE_BETWEEN = '\u0003';          // min <= col <= max
		internal const char RANGE_TYPE_CONST = '\u0004';            // col = value
		internal const char RANGE_TYPE_NULL = '\u0005';             // col IS NULL
		internal const char RANGE_TYPE_SET_TIME_CONST = '\u0006';   // min given, max null
		internal const char RANGE_TYPE_SET_CONSTR_CONST = '\u0007'; // min null, max given
		internal const char RANGE_TYPE_EMPTY = '\u0008';            // no range

		public SQLiteGateway()
		{
			SQLiteLow = new SQLiteLow(this);
			ConnectionTbl = new Dictionary<string, SQL3Connection>();
		}
	}
}
