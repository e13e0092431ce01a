using System;
using System.Collections.Generic;
using com.magicsoftware.gatewaytypes;
using com.magicsoftware.gatewaytypes.data;
using util.com.magicsoftware.util;

namespace AlraVik.src
{
	public partial class SQLiteGateway : ISQLGateway
	{
		// FileOpen - open a table, creating it when it is missing
		// Input:
		// dataSourceDefinition - the table
		// dbDefinition         - the database (Location is the SQLite file)
		public GatewayErrorCode FileOpen(DataSourceDefinition dataSourceDefinition, DatabaseDefinition dbDefinition)
		{
			int retcode = 0;
			GatewayErrorCode result = GatewayErrorCode.NO_ERRORS;
			SQL3Dbd sql3Dbd = new SQL3Dbd();
			SQL3Connection sql3Connect = null;
			string fullTableName = string.Empty;
			string table = string.Empty;
			TableType objectType;

			// The caller's DatabaseDefinition and DataSourceDefinition must be non-null, since
			// their names are read before anything is checked.
			Logger.Instance.WriteSupportToLog(String.Format("FileOpen(): >>>>> database = {0}, file : {1}", dbDefinition.Name, dataSourceDefinition.Name), true);

			// get connection to user database
			retcode = ConnectDb(dbDefinition);
			// ConnectDb's code becomes a gateway error and the method returns before any table
			// work. Only SQL3_OK goes on.
			switch (retcode)
			{
				case 26:
					Logger.Instance.WriteSupportToLog(String.Format("FileOpen(): <<<<< retcode = {0}\n", retcode), true);
					return GatewayErrorCode.INDEX_ERROR;
				case (int)SQLiteErrorCode.SQL3_ERROR:
					Logger.Instance.WriteSupportToLog("FileOpen(): <<<<< no database name given\n", true);
					return GatewayErrorCode.GENERAL_ERROR;
				default:
					if (retcode != (int)SQLiteErrorCode.SQL3_OK)
					{
						Logger.Instance.WriteSupportToLog(String.Format("FileOpen(): <<<<< connection failed, retcode = {0}\n", retcode), true);
						return GatewayErrorCode.CONNECTION_FAILED;
					}
					break;
			}

			// After a successful ConnectDb the connection must be in ConnectionTbl under Location,
			// or the indexer throws. Later calls find it by sql3Dbd.DatabaseName, so both must
			// hold the same string.
			sql3Connect = ConnectionTbl[dbDefinition.Location];
			sql3Dbd.DatabaseName = dbDefinition.Location;
			sql3Dbd.DataSourceDefinition = dataSourceDefinition;
			Sql3GetFullName(out fullTableName, fullTableName.Length, dataSourceDefinition, dbDefinition, dataSourceDefinition.Name);
			sql3Dbd.TableName = dataSourceDefinition.Name;
			sql3Dbd.FullName = fullTableName;
			sql3Dbd.share = DbShare.Write;

			// a view is read by its position key instead of the rowid
			Sql3SeperateTable(sql3Dbd.FullName, out table);
			// If the type lookup fails, for example because the object does not exist yet, IsView
			// keeps its initial value and the object is handled as a table.
			if (SQLiteLow.LibTableType(sql3Connect, table, out objectType) == (int)SQLiteErrorCode.SQL3_OK)
				sql3Dbd.IsView = (objectType == TableType.VIEW);

			// no table: create it, then its secondary indexes
			if (!sql3Dbd.IsView && FileExist(sql3Dbd) != (int)SQLiteErrorCode.SQL3_OK)
			{
				Logger.Instance.WriteDevToLog(String.Format("FileOpen(): table {0} not found, creating it", sql3Dbd.FullName));
				retcode = FilCreate(sql3Dbd, null, dbDefinition);
				// FilCreate may return SQL3_DONE, the step result of a finished statement, and
				// both codes count as success.
				if (retcode == (int)SQLiteErrorCode.SQL3_OK || retcode == (int)SQLiteErrorCode.SQL3_DONE)
				{
					retcode = AddIndexes(sql3Dbd, IndexingMode.CREATE_MODE, false);
					switch (retcode)
					{
						// DUPLICATE_ERROR from index creation is accepted, so an index that
						// already exists does not fail the open.
						case (int)SQLiteErrorCode.SQL3_OK:
						case (int)DB.DUPLICATE_ERROR:
							break;
						default:
							result = GatewayErrorCode.LOCATION_ERROR;       //location error
							break;
					}
				}
				else
				{
					result = GatewayErrorCode.LOCATION_ERROR;       //location error
				}
			}

			// The dbd is registered only when every step succeeded. After LOCATION_ERROR it is not
			// kept, so CrsrPrepare reports the file as not open.
			if (result == GatewayErrorCode.NO_ERRORS)
			{
				GetPosSize(sql3Dbd);
				SQL3CheckIdentityField(sql3Dbd);
				DbdTbl[dataSourceDefinition] = sql3Dbd;
			}

			Logger.Instance.WriteSupportToLog(String.Format("FileOpen(): <<<<< retcode = {0}, view = {1}, poslen = {2}\n", result, sql3Dbd.IsView, sql3Dbd.posLen), true);
			return result;
		}

		// FileClose - close a table: it is no more registered (its database can then be disconnected)
		public GatewayErrorCode FileClose(DataSourceDefinition dataSourceDefinition)
		{
			SQL3Dbd sql3Dbd;

			Logger.Instance.WriteSupportToLog(String.Format("FileClose(): >>>>> file : {0}", dataSourceDefinition.Name), true);
			// Closing a table that is not open still returns NO_ERRORS. Only the log line tells
			// the two cases apart.
			if (DbdTbl.TryGetValue(dataSourceDefinition, out sql3Dbd))
				DbdTbl.Remove(dataSourceDefinition);
			Logger.Instance.WriteSupportToLog(String.Format("FileClose(): <<<<< {0}\n", sql3Dbd != null ? "closed" : "was not open"), true);
			return GatewayErrorCode.NO_ERRORS;
		}

		// CrsrPrepare - build the cursor's field list, FROM text, extra fields, output sqlda and buffers
		// Input:
		// dbCrsr       - GatewayAdapter cursor (its table opened by FileOpen)
		// dbDefinition - the database
		public GatewayErrorCode CrsrPrepare(GatewayAdapterCursor dbCrsr, DatabaseDefinition dbDefinition)
		{
			GatewayCursor gc = new GatewayCursor();
			SQL3Dbd dbd;
			DataSourceDefinition dsd = dbCrsr.Definition.DataSourceDefinition;
			List<DBField> fields = dbCrsr.Definition.FieldsDefinition;
			DBField fld;
			DBField partner;
			string prefix = string.Empty;
			string fldName;
			string column;
			int extraCnt;
			int maxSegs = 0;
			int i;
			int varIdx;

			Logger.Instance.WriteSupportToLog(String.Format("CrsrPrepare(): >>>>> database = {0}, file : {1}, fields = {2}", dbDefinition.Name, dsd.Name, fields.Count), true);

			if (!DbdTbl.TryGetValue(dsd, out dbd))
			{
				Logger.Instance.WriteSupportToLog("CrsrPrepare(): <<<<< file is not open\n", true);
				return GatewayErrorCode.kDataSourceException;
			}

			// the helpers below find the cursor in the table
			GatewayCursorTbl[dbCrsr] = gc;

			// one table: every field comes from table 0
			gc.DbhPrefix = new string[] { dbd.TableName };
			// The new array holds zeros, so every field points at DbhPrefix[0].
			gc.SourceDbh = new int[fields.Count];

			// a view has no rowid: its rows are positioned by its position key
			if (dbd.IsView)
				gc.PosKey = FindPoskey(dsd);

			// field list
			gc.StmtFields = string.Empty;
			for (i = 0; i < fields.Count; i++)
			{
				fld = fields[i];
				if (dbCrsr.CursorType == CursorType.Exist)
					prefix = String.Format("{0}.", gc.DbhPrefix[gc.SourceDbh[i]]);
				fldName = fld.DbName;

				if (fld.Storage == FldStorage.FLD_TIME && fld.PartOfDateTime != 0)
				{
					// time part of a date+time pair: kept in its date's column
					partner = dsd.Fields.Find(f => f.Isn == fld.PartOfDateTime);
					if (partner != null)
						fldName = partner.DbName;
					column = String.Format("TIME({0}{1})", prefix, fldName);
				}
				else
					column = Sql3ColumnExpr(dbCrsr, gc, fld);

				if (i > 0)
					gc.StmtFields += ",";
				gc.StmtFields += column;
			}

			// FROM text
			gc.StmtAllTables = dbd.FullName;
			gc.StmtAllTablesUpdLock = dbd.FullName;
			gc.StmtAllTablesWithOptimizer = dbd.FullName;

			// extra fields: key fields not among the cursor's fields, rowid for a table (a view's KeyArray is made here too)
			extraCnt = CountExtraFlds(dbCrsr);
			// Exist cursors qualify the extra fields like the field list. This call leaves its
			// text in Statement, which the next line reads.
			BuildExtraFieldsStmt(dbCrsr, dbCrsr.CursorType == CursorType.Exist ? gc.DbhPrefix[0] : null);
			gc.StmtExtraFields = Statement;

			// output sqlda: one var per field, then one per extra field
			gc.Output = new Sql3Sqldata(this);
			// extraCnt must cover the vars filled below: the rowid slot at fields.Count for a
			// table, or the missing key fields for a view.
			gc.Output.SQL3SqldaAlloc(fields.Count + extraCnt);
			for (i = 0; i < fields.Count; i++)
			{
				fld = fields[i];
				if (fld.Storage == FldStorage.FLD_TIME && fld.PartOfDateTime != 0)
					SqlvarDescribe(dbCrsr, gc.Output.SqlVars[i], fld, Sql3Sqldata.TIME_BIND);
				else if (fld.PartOfDateTime != 0)
				{
					// A date field paired with a time field records its partner's var index so
					// both are read from one column. Without a partner in the cursor it binds
					// alone.
					varIdx = Sql3Sqldata.PartnerIndex(fields, fld);
					SqlvarDescribe(dbCrsr, gc.Output.SqlVars[i], fld, varIdx >= 0 ? varIdx : Sql3Sqldata.NO_DATE_TIME_BIND);
				}
				else
					SqlvarDescribe(dbCrsr, gc.Output.SqlVars[i], fld, Sql3Sqldata.NO_DATE_TIME_BIND);
			}

			// Extra vars start right after the field vars, in the same order as the extra fields
			// text.
			varIdx = fields.Count;
			if (dbd.IsView)
			{
				// in the order of BuildExtraFieldsStmt: sort key fields, then position key fields
				if (dbCrsr.Definition.Key != null)
				{
					foreach (DBSegment seg in dbCrsr.Definition.Key.Segments)
					{
						// A time field kept in its date's column has no column of its own, so it
						// gets no var.
						if ((seg.Field.Storage != FldStorage.FLD_TIME || seg.Field.PartOfDateTime == 0) &&
							!Sql3IsDbCrsrField(dbCrsr, seg.Field))
							SqlvarDescribe(dbCrsr, gc.Output.SqlVars[varIdx++], seg.Field, Sql3Sqldata.NO_DATE_TIME_BIND);
					}
				}
				if (gc.PosKey != null)
				{
					for (i = 0; i < gc.PosKey.Segments.Count; i++)
					{
						fld = gc.PosKey.Segments[i].Field;
						// KeyArray entries at or past fields.Count point at extra vars. Entries
						// below that are cursor fields, which are already described.
						if (gc.KeyArray[i] >= fields.Count && (fld.Storage != FldStorage.FLD_TIME || fld.PartOfDateTime == 0))
							SqlvarDescribe(dbCrsr, gc.Output.SqlVars[varIdx++], fld, Sql3Sqldata.NO_DATE_TIME_BIND);
					}
				}
			}
			else
				gc.Output.SqlVars[varIdx].SQL3SqlvarTid();   // the rowid

			// positions and buffers
			gc.LastPos = new DbPos(true);
			// The buffer size is posLen, set by GetPosSize in FileOpen, which is the fixed length
			// of every dbpos of this table.
			gc.DbPosBuf = new byte[dbd.posLen];
			gc.NullIndicator = new Sql3BufNullStates[fields.Count];
			gc.Ranges = new Sql3Sqldata(this);

			// one start position phrase per level: the segments of the longest key, and of the position key, and the rowid
			foreach (DBKey key in dsd.Keys)
				maxSegs = Math.Max(maxSegs, key.Segments.Count);
			if (gc.PosKey != null)
				maxSegs += gc.PosKey.Segments.Count;
			// Example: a longest key of 3 segments and a position key of 2 give 3 + 2 + 1 = 6
			// entries, the last one for the rowid.
			gc.StmtStartpos = new string[maxSegs + 1];
			for (i = 0; i < gc.StmtStartpos.Length; i++)
				gc.StmtStartpos[i] = string.Empty;

			Logger.Instance.WriteDevToLog(String.Format("CrsrPrepare(): fields = {0}, extra = {1}, from = {2}", gc.StmtFields, gc.StmtExtraFields, gc.StmtAllTables));
			Logger.Instance.WriteSupportToLog(String.Format("CrsrPrepare(): <<<<< retcode = {0}, vars = {1}\n", GatewayErrorCode.NO_ERRORS, fields.Count + extraCnt), true);
			return GatewayErrorCode.NO_ERRORS;
		}

		// CrsrRelease - close the cursor's statements and forget it
		public GatewayErrorCode CrsrRelease(GatewayAdapterCursor dbCrsr)
		{
			GatewayCursor gc;
			Sql3Stmt stmt;
			SQL3Connection conn;

			Logger.Instance.WriteSupportToLog("CrsrRelease(): >>>>>", true);
			if (!GatewayCursorTbl.TryGetValue(dbCrsr, out gc))
			{
				Logger.Instance.WriteSupportToLog("CrsrRelease(): <<<<< cursor is not prepared\n", true);
				return GatewayErrorCode.kInvalidCursorHandle;
			}

			int[] stmts = { gc.SReadA, gc.SReadD, gc.SRngA, gc.SRngD, gc.SStrt, gc.SGCurr, gc.SGCurrlock, gc.SGKey, gc.SInsert, gc.SUpdate, gc.SDelete };
			foreach (int idx in stmts)
			{
				// 9999 marks a statement slot that was never allocated for this cursor.
				if (idx == 9999)
					continue;
				stmt = StmtTbl[idx];
				// A statement that is still open is closed on its own connection before it is
				// released. If that connection is gone, only the release is done.
				if (stmt.IsOpen && ConnectionTbl.TryGetValue(stmt.DbName, out conn))
					SQLiteLow.LibClose(conn, stmt);
				if (stmt.IsPrepared)
					SQLiteLow.LibReleaseStmt(stmt);
				Logger.Instance.WriteDevToLog(String.Format("CrsrRelease(): released statement {0} ({1})", idx, stmt.Name));
			}

			GatewayCursorTbl.Remove(dbCrsr);
			Logger.Instance.WriteSupportToLog(String.Format("CrsrRelease(): <<<<< retcode = {0}\n", GatewayErrorCode.NO_ERRORS), true);
			return GatewayErrorCode.NO_ERRORS;
		}

		// describe an output sqlvar for its field, as SQL3SqldaGetKey does for a key segment
		private void SqlvarDescribe(GatewayAdapterCursor dbCrsr, Sql3SqlVar sqlVar, DBField fld, int partOfDateTime)
		{
			Sql3Field sqlField = Sql3Sqldata.NewField(sqlVar, dbCrsr, fld, partOfDateTime, null, SQL3NotNull);

			SqlvarFill(ref sqlField, false, false, false);
		}
	}
}
