// Stands in for the host program's gateway interface (the host program is not available here).
// Holds only the jobs the host calls on the gateway: SQLiteGateway's methods that return GatewayErrorCode,
// and the file open/close and cursor prepare/release jobs that register what the others use.
using com.magicsoftware.gatewaytypes.data;
using com.magicsoftware.util;

namespace com.magicsoftware.gatewaytypes
{
	public interface ISQLGateway
	{
		// files
		GatewayErrorCode FileOpen(DataSourceDefinition dataSourceDefinition, DatabaseDefinition dbDefinition);
		GatewayErrorCode FileClose(DataSourceDefinition dataSourceDefinition);
		GatewayErrorCode FileRename(DataSourceDefinition sourceDbh, DataSourceDefinition destinationDbh, DatabaseDefinition dbDefinition);

		// cursors
		GatewayErrorCode CrsrPrepare(GatewayAdapterCursor dbCrsr, DatabaseDefinition dbDefinition);
		GatewayErrorCode CrsrRelease(GatewayAdapterCursor dbCrsr);
		GatewayErrorCode CrsrOpen(GatewayAdapterCursor dbCrsr);
		GatewayErrorCode CrsrClose(GatewayAdapterCursor dbCsr);
		GatewayErrorCode CrsrFetch(GatewayAdapterCursor dbCrsr);
		GatewayErrorCode CrsrGetCurr(GatewayAdapterCursor dbCrsr);
		GatewayErrorCode CrsrKeyChk(GatewayAdapterCursor db_crsr);
		GatewayErrorCode CrsrUpdate(GatewayAdapterCursor dbCrsr);
		GatewayErrorCode CrsrDelete(GatewayAdapterCursor dbCrsr);
		GatewayErrorCode CrsrInsert(GatewayAdapterCursor dbCrsr);
		GatewayErrorCode CrsrUnlock(GatewayAdapterCursor db_crsr);
		GatewayErrorCode CrsrFetchBLOBs(GatewayAdapterCursor dbCrsr);

		// errors, connections, statements
		GatewayErrorCode LastError(DatabaseDefinition dbDefinition, bool clear, ref int DBMS_code, ref string buf);
		GatewayErrorCode DbDisconnect(string databaseLocation, out string tableName);
		GatewayErrorCode SQLExecute(DatabaseDefinition dbDefinition, string sqlStatement, StorageAttribute[] storageAttributes, out object[] statementReturnedValues, ref DBField[] dbFields);

		// join cursors
		GatewayErrorCode CrsrPrepareJoin(DB_JOIN_CRSR dbJoinCrsr, DatabaseDefinition dbDefinition);
		GatewayErrorCode CrsrBeginJoin(DB_JOIN_CRSR dbJoinCrsr);
		GatewayErrorCode CrsrOpenJoin(DB_JOIN_CRSR dbJoinCrsr);
		GatewayErrorCode CrsrCloseJoin(DB_JOIN_CRSR dbJoinCrsr);
		GatewayErrorCode CrsrEndJoin(DB_JOIN_CRSR dbJoinCrsr);
		GatewayErrorCode CrsrReleaseJoin(DB_JOIN_CRSR dbJoinCrsr);
		GatewayErrorCode CrsrFetchJoin(DB_JOIN_CRSR dbJoinCrsr);
		GatewayErrorCode CrsrGetCurrJoin(DB_JOIN_CRSR dbJoinCrsr);
		GatewayErrorCode CrsrFetchBLOBsJoin(DB_JOIN_CRSR dbJoinCrsr);
	}
}
