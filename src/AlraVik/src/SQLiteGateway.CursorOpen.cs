/*
 * Opens SQLite select statements for gateway cursors. StartPosOpen and StartPosReopen read from a
 * start position, NoStartPosOpen reads without ranges, and RangeOpen reads within range and
 * SQL-range conditions. Each open looks up the cursor's GatewayCursor and SQL3Dbd, allocates a
 * SQL3Cursor and a statement slot for the direction, and assembles SELECT text from field, table,
 * WHERE and ORDER BY pieces kept on the GatewayCursor. It then fills parameter areas and hands the
 * statement to SQLiteLow. The shared Statement property also receives the text built by helpers
 * such as BuildRangesStmt, so each result is copied into the cursor before the next build
 * overwrites it. CountExtraFlds and GetPosSize size the extra columns and the position buffer,
 * using rowid on tables and the position key on views.
 */
using System;
using com.magicsoftware.gatewaytypes;
using com.magicsoftware.gatewaytypes.data;
using com.magicsoftware.util;
using Logger = util.com.magicsoftware.util.Logger;

namespace AlraVik.src
{
	public partial class SQLiteGateway : ISQLGateway
	{
		/// <summary>
		/// Prepares a read from the definition's start position, or from LastPos when lastPos is
		/// set. It builds the join, start-position, SQL-range and range texts in that order and
		/// fills the StartPos parameter area, then calls StartPosReopen. It returns SQL3_DONE early
		/// when the key lookup finds no record; otherwise it returns the code from the key lookup
		/// or from StartPosReopen.
		/// </summary>
		public int StartPosOpen(GatewayAdapterCursor dbCrsr, bool lastPos, bool dirOrig)
		{
			int retCode = 0;
			int nAssignments = 0;
			GatewayCursor gatewayCursor;
			SQL3Cursor sql3Csr;
			SQL3Dbd sql3Dbd;
			int startPosRows = 0;
			// A cursor counts as a range cursor when it has range entries or an SQL range. This
			// choice selects the Range or the Read SQL3Cursor everywhere below.
			bool isCRange = (dbCrsr.Ranges.Count > 0 || dbCrsr.SqlRng != null); // is it a range cursor ?
			bool isKey = (dbCrsr.Definition.Key != null); // is there a key ?
			GatewayCursorTbl.TryGetValue(dbCrsr, out gatewayCursor);
			DbdTbl.TryGetValue(dbCrsr.Definition.DataSourceDefinition, out sql3Dbd);
			Logger.Instance.WriteDevToLog(String.Format("StartPosOpen(): >>>>> crsr.StrtposCnt = {0}, lastPos = {1}", gatewayCursor.StrtposCnt, lastPos));
			if (isCRange) // is it a range cursor ?
				gatewayCursor.CRange = Sql3CursorAlloc("Range", gatewayCursor.CRange);
			else
				gatewayCursor.CRead = Sql3CursorAlloc("Read", gatewayCursor.CRead);

			int outer_join = (gatewayCursor.OuterJoin) ? 0 : -1;
			if (isCRange && // is it a range cursor ?
				dbCrsr.CursorType == CursorType.Exist) // is it an Exist cursor ?
			{
				// Exist range cursors build their join ranges first. The count goes to JoinRngs
				// only when the join is not outer, and the text left in Statement is saved as
				// StmtJoinRanges before later builders overwrite Statement.
				nAssignments = BuildRangesStmt(dbCrsr, true, outer_join);  // create Join index
				if (!gatewayCursor.OuterJoin)
					gatewayCursor.JoinRngs = nAssignments;
				gatewayCursor.StmtJoinRanges = string.Empty;
				if (!string.IsNullOrEmpty(this.Statement))
					gatewayCursor.StmtJoinRanges = this.Statement;
			}
			// Key cursors and views locate the start row by key values. An SQL3_DONE result means
			// no row matches, and the method stops before any statement is built.
			if ( (isKey || // to support row position
					sql3Dbd.IsView) ) // a db view=> calculate StartPosition by row position
			{
				retCode = Sql3GetKeyForStartPos(dbCrsr, lastPos);
				if (retCode == (int)SQLiteErrorCode.SQL3_DONE) // record not found
					return retCode;
			}
			// The SQL3Cursor fetched here is the one allocated above. It is flagged as a
			// start-position cursor before the statements are built.
			if (isCRange) // is it a range cursor ?
				sql3Csr = CursorTbl[gatewayCursor.CRange];
			else
				sql3Csr = CursorTbl[gatewayCursor.CRead];
			//
			// Open select statement for the calculation of the start position.
			//
			sql3Csr.IsStartPos = true;
			// The second argument asks for the reverse direction, so it is the negation of
			// dirOrig. The returned row count sizes the key part of the StartPos parameter area
			// below.
			if (dirOrig)
				startPosRows = BuildStartPosStmt(dbCrsr, false);
			else
				startPosRows = BuildStartPosStmt(dbCrsr, true);
			// SqlRngs counts the SQL-range parameters. The built text is cached in StmtSqlRng for
			// the WHERE clause that StartPosReopen assembles.
			if (dbCrsr.SqlRng == null)
				gatewayCursor.SqlRngs = 0;
			else
			{
				Sql3ResizeBufferForWhereClause(dbCrsr);
				gatewayCursor.SqlRngs = SQL3StmtBuildSqlRngs(dbCrsr, this.Statement);
				if (string.IsNullOrEmpty(gatewayCursor.StmtSqlRng) ||
					gatewayCursor.StmtSqlRng != this.Statement)
				{
					gatewayCursor.StmtSqlRng = string.Empty;
					gatewayCursor.StmtSqlRng = this.Statement;
				}
			}
			if (isCRange) // is it a range cursor ?
			{
				// A result of -1 marks a range build error. It is only logged and leaves
				// StmtRanges untouched.
				gatewayCursor.Rngs = BuildRangesStmt(dbCrsr, false, outer_join);
				if (gatewayCursor.Rngs == -1)
					Logger.Instance.WriteDevToLog("StartPosOpen(): <<<<< range statement error");
				else
				{
					gatewayCursor.StmtRanges = string.Empty;
					if (!string.IsNullOrEmpty(this.Statement))
						gatewayCursor.StmtRanges = this.Statement;
				}

				// StartPos is reused across opens. An existing area is freed and refilled, and a
				// missing one is created.
				if (gatewayCursor.StartPos != null)
					gatewayCursor.StartPos.SQL3SqldaFree();
				else
					gatewayCursor.StartPos = new Sql3Sqldata(this);
				if (isKey || sql3Dbd.IsView) // to support row position
				{
					// Slots are laid out with range values first, SQL-range values from slot Rngs,
					// then key values after the count already assigned. Example: 2 ranges, 1 SQL
					// range and 3 key columns give 6 slots, with the SQL range at slot 2. Key
					// values are copied only when the start-position text has rows and the key
					// lookup returned 0.
					gatewayCursor.StartPos.SQL3SqldaAlloc(gatewayCursor.Rngs + gatewayCursor.SqlRngs + startPosRows);
					// Copy ranges.
					if (gatewayCursor.Rngs > 0)
						nAssignments = gatewayCursor.StartPos.SQL3SqldaAllRanges(dbCrsr, gatewayCursor, false);
					// Copy sql ranges.
					if (gatewayCursor.SqlRngs > 0)
						nAssignments += gatewayCursor.StartPos.SQL3SqldaSqlRange(dbCrsr, gatewayCursor.StartPos.SqlVars[gatewayCursor.Rngs], false);
					// copy the key values
					if (startPosRows > 0 && retCode == 0)
						nAssignments += gatewayCursor.Key.SQL3SqldaNoNullCopy(gatewayCursor.StartPos.SqlVars, nAssignments);
				}
				else // no support row position (not row position and no db_view )
				{
					// Without a key or a view, the start row is identified by one position value,
					// so a single slot follows the ranges. It comes from LastPos when lastPos is
					// set, else from the definition's StartPosition.
					gatewayCursor.StartPos.SQL3SqldaAlloc(gatewayCursor.Rngs + gatewayCursor.SqlRngs + 1);
					// Copy ranges.
					if (gatewayCursor.Rngs > 0)
						nAssignments = gatewayCursor.StartPos.SQL3SqldaAllRanges(dbCrsr, gatewayCursor, false);
					// Copy sql ranges.
					if (gatewayCursor.SqlRngs > 0)
						nAssignments += gatewayCursor.StartPos.SQL3SqldaSqlRange(dbCrsr, gatewayCursor.StartPos.SqlVars[gatewayCursor.Rngs], false);
					if (retCode == 0)
					{
						if (lastPos)
							nAssignments += gatewayCursor.StartPos.SQL3SqldaFromDbpos(dbCrsr, nAssignments, gatewayCursor.LastPos, false, false);
						else
							nAssignments += gatewayCursor.StartPos.SQL3SqldaFromDbpos(dbCrsr, nAssignments, dbCrsr.Definition.StartPosition, false, false);
					}
				}
			}
			else if (startPosRows > 0) // no range and row position support
			{
				// Non-range cursors need a StartPos area only when the start-position text has
				// parameters. Its slots hold either the non-null key values or one position value.
				if (gatewayCursor.StartPos != null)
					gatewayCursor.StartPos.SQL3SqldaFree();
				else
					gatewayCursor.StartPos = new Sql3Sqldata(this);
				if (isKey || sql3Dbd.IsView) // to support row position
				{
					gatewayCursor.StartPos.SQL3SqldaAlloc(startPosRows);
					nAssignments = gatewayCursor.Key.SQL3SqldaNoNullCopy(gatewayCursor.StartPos.SqlVars, 0);
				}
				else
				{
					gatewayCursor.StartPos.SQL3SqldaAlloc(1);
					if (lastPos)
						nAssignments = gatewayCursor.StartPos.SQL3SqldaFromDbpos(dbCrsr, 0, gatewayCursor.LastPos, false, false);
					else
						nAssignments = gatewayCursor.StartPos.SQL3SqldaFromDbpos(dbCrsr, 0, dbCrsr.Definition.StartPosition, false, false);
				}
			}
			//
			// Open select statement for gatewayCursor.Start.
			//
			sql3Csr.StartPosLevel = 0;
			// StartPosLevel was reset just above, so StartPosReopen scans phrase levels from the
			// first one. A non-zero code from the key lookup skips the reopen and is returned as
			// is.
			if (retCode == 0)
				retCode = StartPosReopen(dbCrsr, dirOrig);

			Logger.Instance.WriteDevToLog(String.Format("StartPosOpen(): <<<<< errcode = {0}", retCode));
			return retCode;
		}

		/// <summary>
		/// Builds and executes the start-position SELECT for the cursor's current phrase level. It
		/// moves StartPosLevel past empty StmtStartpos entries and combines the chosen phrase with
		/// ranges, SQL ranges and, for Exist cursors, the join condition. It then binds StartPos
		/// and runs the statement. It returns SQL3_DONE when no level below StrtposCnt has a
		/// phrase.
		/// </summary>
		public int StartPosReopen(GatewayAdapterCursor dbCrsr, bool dirOrig)
		{
			int retCode = (int)SQLiteErrorCode.SQL3_DONE; // record not found
			bool isCRange = (dbCrsr.Ranges.Count > 0 || dbCrsr.SqlRng != null); // is it a range cursor ?
			// forward is true when the definition has a non-zero StartPosition. Cursors with
			// neither key values nor a view bind that position when forward is true, and LastPos
			// otherwise.
			bool forward = !dbCrsr.Definition.StartPosition.IsZero;
			string rowidField = string.Empty;
			bool isKey = (dbCrsr.Definition.Key != null); // is there a key ?  (can be null in case of 0 key or empty key)
			int i;
			int startPosStmtCurr; 
			bool whereExist;
			string tableName = string.Empty;
			string tableNameSep = string.Empty;
			GatewayCursorTbl.TryGetValue(dbCrsr, out GatewayCursor gatewayCursor);
			string stmtOrderBy = gatewayCursor.StmtOrderBy;
			DbdTbl.TryGetValue(dbCrsr.Definition.DataSourceDefinition, out SQL3Dbd sql3Dbd);
			Logger.Instance.WriteDevToLog(String.Format("StartPosReopen(): >>>>> crsr.StrtposCnt = {0}", gatewayCursor.StrtposCnt));
			if (dbCrsr.CursorType == CursorType.Exist)
			{
				tableName = SQL3PrefixBuf;
				tableNameSep = String.Format("{0}.", gatewayCursor.DbhPrefix[0]);
			}
			else
				tableNameSep = tableName;
			if (isCRange) // is it a range cursor ?
			{
				gatewayCursor.CRange = Sql3CursorAlloc("Range", gatewayCursor.CRange);
			}
			else
			{
				gatewayCursor.CRead = Sql3CursorAlloc("Read", gatewayCursor.CRead);
			}
			SQL3Cursor sql3Csr;
			if(isCRange) // is it a range cursor ?
				sql3Csr=CursorTbl[gatewayCursor.CRange];
			else
				sql3Csr = CursorTbl[gatewayCursor.CRead];
			Logger.Instance.WriteDevToLog(String.Format("StartPosReopen(): sql3Cursor.StartPosLevel = {0}, stmt = {1}:", sql3Csr.StartPosLevel, gatewayCursor.StmtStartpos[sql3Csr.StartPosLevel]));

			// Specify the select statement.
			// Select all non blob fields.
			if (sql3Dbd.IsView) // for some unknown reason db_view fails from rowid on.
				rowidField = string.Empty;

			startPosStmtCurr = 0;
			// Empty phrases are skipped, so StartPosLevel ends at the first non-empty phrase or at
			// StrtposCnt. Each call continues from the level already stored on the SQL3Cursor
			// rather than from 0.
			while (sql3Csr.StartPosLevel < gatewayCursor.StrtposCnt)
			{
				Logger.Instance.WriteDevToLog(String.Format("StartPosReopen(): looping level {0}", sql3Csr.StartPosLevel));
				if (gatewayCursor.StmtStartpos[sql3Csr.StartPosLevel].Length != 0)
					break;
				sql3Csr.StartPosLevel++;
			}

			if (sql3Csr.StartPosLevel < gatewayCursor.StrtposCnt)
			{
				retCode = 0;
				Logger.Instance.WriteDevToLog(String.Format("StartPosReopen(): using phrase level {0} = {1}", sql3Csr.StartPosLevel, gatewayCursor.StmtStartpos[sql3Csr.StartPosLevel]));
				if (dirOrig)
					stmtOrderBy = gatewayCursor.StmtOrderBy;
				else
					stmtOrderBy = gatewayCursor.StmtOrderByRev;
				// Tables get rowid as an extra selected column. It is left out for views and for
				// Exist cursors.
				if (!sql3Dbd.IsView)
				{
					if (dbCrsr.CursorType == CursorType.Exist)
					{
						// skip rowid field
						rowidField = string.Empty;
					}
					else
					{
						// For non-Exist cursors tableNameSep is empty, so this yields plain rowid.
						// A comma comes before it only when other columns come first.
						string tableNameWithRowid = string.Format("{0}{1}", tableNameSep, "rowid");
						if (dbCrsr.Definition.FieldsDefinition.Count == 0 && gatewayCursor.StmtExtraFields.Length == 0)
							// no field selected
							rowidField = String.Format(" {0}", tableNameWithRowid);
						else
							// fields selected
							rowidField = String.Format(", {0}", tableNameWithRowid);
					}
				}
				// The sStrt text is rebuilt on every call, so a handle that is still open is
				// closed before the new text is built.
				gatewayCursor.SStrt = Sql3StmtAlloc("sStrt", gatewayCursor.SStrt, sql3Dbd.DatabaseName);
				var sStrt = StmtTbl[gatewayCursor.SStrt];
				sql3Csr.StmtIdx = sStrt.Idx;
				if (sStrt.IsOpen)
					this.SQLiteLow.LibClose(ConnectionTbl[sql3Dbd.DatabaseName], sStrt);
				Statement = String.Format("SELECT {0} ", gatewayCursor.StmtFields);
				if (gatewayCursor.StmtExtraFields.Length != 0)
				{
					if (dbCrsr.Definition.FieldsDefinition.Count == 0)
						Statement += String.Format("{0}", gatewayCursor.StmtExtraFields);
					else
						Statement += String.Format(",{0}", gatewayCursor.StmtExtraFields);
				}
				Statement += String.Format("{0} FROM {1}", rowidField, gatewayCursor.StmtAllTablesWithOptimizer);
				whereExist = false;
				// The marker NULLWHERE means the phrase adds no condition. In that case the range
				// text is left out as well, and only SQL-range and join conditions can start the
				// WHERE clause.
				if (!gatewayCursor.StmtStartpos[sql3Csr.StartPosLevel].Equals("NULLWHERE"))
				{
					if (isCRange && // is it a range cursor ?
						!String.IsNullOrEmpty(gatewayCursor.StmtRanges))
					{
						whereExist = true;
						Statement += String.Format(" WHERE ({0}) AND ({1})", gatewayCursor.StmtRanges, gatewayCursor.StmtStartpos[sql3Csr.StartPosLevel]);
					}
					else
						Statement += String.Format(" WHERE ({0})", gatewayCursor.StmtStartpos[sql3Csr.StartPosLevel]);
					whereExist = true;
				}

				// Each later condition is joined with AND when a WHERE already exists, and opens
				// one otherwise. Example: ranges r, phrase p and SQL range s give WHERE (r) AND
				// (p) AND (s).
				if (!String.IsNullOrEmpty(gatewayCursor.StmtSqlRng) &&
					gatewayCursor.StmtSqlRng.Trim().Length != 0)
				{
					if (whereExist)
						Statement += String.Format(" AND ({0})", gatewayCursor.StmtSqlRng);
					else
						Statement += String.Format(" WHERE ({0})", gatewayCursor.StmtSqlRng);
					whereExist = true;
				}
				if (dbCrsr.CursorType == CursorType.Exist &&
					!String.IsNullOrEmpty(gatewayCursor.StmtJoinCond))
				{
					if (whereExist)
						Statement += String.Format(" AND ({0})", gatewayCursor.StmtJoinCond);
					else
						Statement += String.Format(" WHERE ({0})", gatewayCursor.StmtJoinCond);
					whereExist = true;
				}
				if (!String.IsNullOrEmpty(stmtOrderBy))
					Statement += String.Format(" ORDER BY {0}", stmtOrderBy);
				sStrt.Buf = Statement;
				// i is the number of key variables; a cursor without a key gives 0.
				i = isKey ? gatewayCursor.Key.Sqld : 0;
				if (isCRange) // is it a range cursor ?
				{
					if (i > 0 || sql3Dbd.IsView) // are there key values to be copied?
					{
						// The parameter count drops by one per phrase level and by one per key
						// variable that is the time half of a date-time pair. Example: 3 key
						// variables at level 1 with one TIME_BIND variable give 3 - 1 - 1 = 1,
						// which SQL3StartposCountParams turns into StartPos.Sqld.
						startPosStmtCurr = i - sql3Csr.StartPosLevel;
						// We are skipping timestamp fields joint to one in ISO format
						// so we must reduce number of properties.
						for (short j = 0; j < i; j++)
						{
							if (gatewayCursor.Key.SqlVars[j].PartOfDateTime == Sql3Sqldata.TIME_BIND)
								startPosStmtCurr--;
						}
						gatewayCursor.StartPos.Sqld = SQL3StartposCountParams(dbCrsr, startPosStmtCurr);
					}
					else if (forward)
					{
						// Without key values, one position value is written after the range slots.
						gatewayCursor.StartPos.SQL3SqldaFromDbpos(dbCrsr, gatewayCursor.Rngs, dbCrsr.Definition.StartPosition, false, false);
					}
					else
					{
						gatewayCursor.StartPos.SQL3SqldaFromDbpos(dbCrsr, gatewayCursor.Rngs, gatewayCursor.LastPos, false, false);
					}
				}
				else // is not a range cursor ?
				{
					// Counts parameters the same way as the range branch, for cursors without
					// ranges.
					if (i > 0 || sql3Dbd.IsView) // there is a key to be copied or it is a db view ?
					{
						startPosStmtCurr = i - sql3Csr.StartPosLevel;
						// We are skipping timestamp fields joint to one in ISO format
						// so we must reduce number of properties.
						for (short j = 0; j < i; j++)
						{
							if (gatewayCursor.Key.SqlVars[j].PartOfDateTime == Sql3Sqldata.TIME_BIND)
								startPosStmtCurr--;
						}
						gatewayCursor.StartPos.Sqld = SQL3StartposCountParams(dbCrsr, startPosStmtCurr);
					}
					else if (forward)
					{
						gatewayCursor.StartPos.SQL3SqldaFromDbpos(dbCrsr, gatewayCursor.Rngs, dbCrsr.Definition.StartPosition, false, false);
					}
					else
					{
						gatewayCursor.StartPos.SQL3SqldaFromDbpos(dbCrsr, gatewayCursor.Rngs, gatewayCursor.LastPos, false, false);
					}
				}
				// Output lands in the cursor's Output area and StartPos supplies the parameters.
				// The input link is cleared after execution, while the output link stays on the
				// SQL3Cursor.
				if (retCode == 0)
				{
					sql3Csr.OutputSqlda = gatewayCursor.Output;
					sql3Csr.InputSqlda = gatewayCursor.StartPos;
					retCode = SQLiteLow.LibPrepareAndExecute(ConnectionTbl[sql3Dbd.DatabaseName], sStrt, sql3Csr);
					// At Support level the text is rebuilt with its values filled in, for the log
					// only.
					if (Logger.Instance.LogLevel >= Logger.LogLevels.Support)
					{
						int retCode2 = SQL3StmtBuildWithValues(sStrt.Buf, dbCrsr.Definition.DataSourceDefinition, sql3Csr.InputSqlda, sStrt, false);
						Logger.Instance.WriteSupportToLog(String.Format("\tSTMT: {0}", sStrt.StmtWithValues), true);
					}
					sql3Csr.InputSqlda = null;
				}
			}
			Logger.Instance.WriteDevToLog(String.Format("StartPosReopen(): <<<<< errcode = {0}, level = {1}", retCode, sql3Csr.StartPosLevel));
			return retCode;
		}

		/// <summary>
		/// Opens a plain read without ranges or a start position, using sReadA for the original
		/// direction and sReadD for the reverse. A statement that is already prepared is reused and
		/// executed only when it is not open. Otherwise the SELECT text is built, prepared and
		/// executed.
		/// </summary>
		public int NoStartPosOpen(GatewayAdapterCursor dbCrsr, bool dirOrig)
		{
			int retCode = 0;
			GatewayCursor gatewayCursor;
			SQL3Cursor sql3Csr;
			Sql3Stmt readStmt = null;
			SQL3Dbd sql3Dbd = null;
			string stmtOrderBy = null;
			GatewayCursorTbl.TryGetValue(dbCrsr, out gatewayCursor);
			DbdTbl.TryGetValue(dbCrsr.Definition.DataSourceDefinition, out sql3Dbd);
			Logger.Instance.WriteDevToLog(String.Format("NoStartPosOpen(): >>>>> sql3Dbd.IsView = {0}, crsr.Rngs = {1}", sql3Dbd.IsView, gatewayCursor.Rngs));
			// Plain reads always use the Read SQL3Cursor.
			gatewayCursor.CRead = Sql3CursorAlloc("Read", gatewayCursor.CRead);
			sql3Csr = CursorTbl[gatewayCursor.CRead];
			if (dirOrig)
			{
				gatewayCursor.SReadA = Sql3StmtAlloc("sReadA", gatewayCursor.SReadA, sql3Dbd.DatabaseName);
				readStmt = StmtTbl[gatewayCursor.SReadA];
				stmtOrderBy = gatewayCursor.StmtOrderBy;
			}
			else
			{
				gatewayCursor.SReadD = Sql3StmtAlloc("sReadD", gatewayCursor.SReadD, sql3Dbd.DatabaseName);
				readStmt = StmtTbl[gatewayCursor.SReadD];
				stmtOrderBy = gatewayCursor.StmtOrderByRev;
			}
			Logger.Instance.WriteDevToLog("NoStartPosOpen(): no ranges");
			if (!readStmt.IsPrepared) {
				sql3Csr.StmtIdx = readStmt.Idx;
				Statement = String.Format("SELECT {0} ", gatewayCursor.StmtFields);
				if (!string.IsNullOrEmpty(gatewayCursor.StmtExtraFields) )
				{
					if (dbCrsr.Definition.FieldsDefinition.Count > 0)
						Statement += String.Format(", {0}", gatewayCursor.StmtExtraFields);
					else
						Statement += String.Format("{0}", gatewayCursor.StmtExtraFields);
				}
				// in SQL3 we add also rowid column
				if (!sql3Dbd.IsView) // for some unknown reason db_view fails from rowid on.
				{
					// On tables, rowid follows the other columns, or forms the whole column list
					// when there are none. Exist cursors that have columns get no rowid.
					if (dbCrsr.Definition.FieldsDefinition.Count == 0 && gatewayCursor.StmtExtraFields.Length == 0)
						Statement += String.Format("{0}", "rowid");
					else if (dbCrsr.CursorType != CursorType.Exist)
						Statement += String.Format(", {0}", "rowid");
				}
				Statement += String.Format(" FROM {0}", gatewayCursor.StmtAllTablesWithOptimizer);
				// Only Exist cursors get a WHERE clause here, and it holds the join condition.
				if (dbCrsr.CursorType == CursorType.Exist &&
					gatewayCursor.StmtJoinCond != null)
				{
					Statement += String.Format(" WHERE {0}", gatewayCursor.StmtJoinCond);
				}
				if (stmtOrderBy != null)
					Statement += String.Format(" ORDER BY {0}", stmtOrderBy);
				readStmt.Buf = Statement;
				sql3Csr.OutputSqlda = gatewayCursor.Output;
				retCode = SQLiteLow.LibPrepareAndExecute(ConnectionTbl[sql3Dbd.DatabaseName], readStmt, sql3Csr);
			}
			else
			{
				sql3Csr.StmtIdx = readStmt.Idx;
				if (!readStmt.IsOpen)
					retCode = SQLiteLow.LibPrepareAndExecute(ConnectionTbl[sql3Dbd.DatabaseName], readStmt, sql3Csr);
			}
			Logger.Instance.WriteDevToLog("NoStartPosOpen(): <<<<<");
			return retCode;
		}

		/// <summary>
		/// Opens a range read. The SQL-range, join and range texts are rebuilt on every call. The
		/// SELECT is rebuilt and prepared only when one of them changed or the direction's
		/// statement is not prepared; otherwise the prepared statement is refilled with fresh range
		/// values. In both cases it is then executed as a range fetch.
		/// </summary>
		public int RangeOpen(GatewayAdapterCursor db_crsr, bool dirOrig)
		{
			int retCode = 0;
			GatewayCursor gatewayCursor;
			SQL3Cursor sql3Cursor;
			Sql3Stmt rangeStmt;
			SQL3Dbd sql3Dbd;
			string rowidField = "rowid";
			string whereClause = "WHERE";
			string andClause = "AND";
			string stmtOrderBy = string.Empty;
			bool stmtChanged = false;
			bool whereExist= false;
			int outer_join;
			int nAssignments = 0;
			GatewayCursorTbl.TryGetValue(db_crsr, out gatewayCursor);
			DbdTbl.TryGetValue(db_crsr.Definition.DataSourceDefinition, out sql3Dbd);
			Logger.Instance.WriteDevToLog(String.Format("RangeOpen(): >>>>> sql3Dbd.IsView = {0}, crsr->rngs = {1}", sql3Dbd.IsView, gatewayCursor.Rngs));

			// Range reads always use the Range SQL3Cursor, flagged with IsRange.
			gatewayCursor.CRange = Sql3CursorAlloc("Range", gatewayCursor.CRange);
			sql3Cursor = CursorTbl[gatewayCursor.CRange];
			sql3Cursor.IsRange = true;
			// A changed SQL-range text marks the statement as changed and is cached for the WHERE
			// clause.
			if (db_crsr.SqlRng == null)
				gatewayCursor.SqlRngs = 0;
			else
			{
				Sql3ResizeBufferForWhereClause(db_crsr);
				gatewayCursor.SqlRngs = SQL3StmtBuildSqlRngs(db_crsr, this.Statement);
				if (string.IsNullOrEmpty(gatewayCursor.StmtSqlRng) ||
					gatewayCursor.StmtSqlRng != this.Statement)
				{
					stmtChanged = true;
					gatewayCursor.StmtSqlRng = this.Statement;
				}
			}

			outer_join = (gatewayCursor.OuterJoin) ? 0 : -1;
			// Exist cursors build their join ranges first and save that text, because the next
			// BuildRangesStmt call overwrites Statement.
			if (db_crsr.CursorType == CursorType.Exist)
			{
				nAssignments =  BuildRangesStmt(db_crsr, true, outer_join);  // create Join index
				if (!gatewayCursor.OuterJoin)
					gatewayCursor.JoinRngs = nAssignments;
				gatewayCursor.StmtJoinRanges = string.Empty;
				if (!String.IsNullOrEmpty(Statement))
					gatewayCursor.StmtJoinRanges = Statement;
				else
					gatewayCursor.StmtJoinRanges = string.Empty;
			}
			gatewayCursor.Rngs = BuildRangesStmt(db_crsr, false, outer_join);
			// A range build error is only logged, and 0 is returned without opening a statement.
			if (gatewayCursor.Rngs == -1)
			{
				Logger.Instance.WriteDevToLog("RangeOpen(): <<<<< range statement error");
				return 0;
			}
			// Statement now holds the new range text. A difference from the cached StmtRanges, or
			// a start-position phrase still present at level 0, forces a rebuild.
			if ( gatewayCursor.StmtRanges != null)
			{
				if (!gatewayCursor.StmtRanges.Equals(Statement) || 
					!string.IsNullOrEmpty(gatewayCursor.StmtStartpos[0]))
					stmtChanged = true; // ranges changed
			}

			/* start assignment of SQL statement */
			if (dirOrig)
			{
				// The direction picks both the statement slot and the ORDER BY text used below.
				gatewayCursor.SRngA = Sql3StmtAlloc("sRngA", gatewayCursor.SRngA, sql3Dbd.DatabaseName);
				rangeStmt = StmtTbl[gatewayCursor.SRngA];
				stmtOrderBy = gatewayCursor.StmtOrderBy;
			}
			else
			{
				gatewayCursor.SRngD = Sql3StmtAlloc("sRngD", gatewayCursor.SRngD, sql3Dbd.DatabaseName);
				rangeStmt = StmtTbl[gatewayCursor.SRngD];
				stmtOrderBy = gatewayCursor.StmtOrderByRev;
			}
			if (stmtChanged || !StmtTbl[rangeStmt.Idx].IsPrepared)
			{
				if (rangeStmt.IsOpen)
					this.SQLiteLow.LibClose(ConnectionTbl[sql3Dbd.DatabaseName], rangeStmt);
				// the other direction's statement holds the ranges before: it is prepared anew when it is next used
				int otherStmt = dirOrig ? gatewayCursor.SRngD : gatewayCursor.SRngA;
				if (stmtChanged && otherStmt != 9999)
					this.SQLiteLow.LibReleaseStmt(StmtTbl[otherStmt]);

				sql3Cursor.StmtIdx = rangeStmt.Idx;
				// The WHERE keyword is dropped only when there is no range text and, for Exist
				// cursors, no join condition either.
				if (string.IsNullOrEmpty(this.Statement) && // no ranges
					(
						(db_crsr.CursorType != CursorType.Exist) || 
						((db_crsr.CursorType == CursorType.Exist) && string.IsNullOrEmpty(gatewayCursor.StmtJoinCond)))) // no ranges nor join condition
				{
					whereClause = string.Empty;
				}
				else
					whereExist = true;

				Logger.Instance.WriteDevToLog(String.Format("RangeOpen(): crsr->rngs = {0}", gatewayCursor.Rngs));
				gatewayCursor.StmtRanges = this.Statement;
				// AND is kept only when both the range text and the join condition are present.
				// Example: ranges r and join j give WHERE r AND j; with no ranges the clause is
				// just WHERE j.
				if (string.IsNullOrEmpty(gatewayCursor.StmtJoinCond)  ||
					string.IsNullOrEmpty(this.Statement))
				{
					andClause = string.Empty;
				}
				if (string.IsNullOrEmpty(gatewayCursor.StmtJoinCond))
				{
					gatewayCursor.StmtJoinCond = string.Empty;
				}
				if (db_crsr.CursorType == CursorType.Exist)
				{
					/* first table allocated only for cross instance purposes */
					rowidField = String.Empty;
				}
				// The column list follows NoStartPosOpen: fields, then extra fields, then rowid
				// for tables. For Exist cursors rowidField is empty, so no rowid follows other
				// columns.
				Statement = String.Format("SELECT {0}", gatewayCursor.StmtFields);
				if (!string.IsNullOrEmpty(gatewayCursor.StmtExtraFields))
				{
					if (db_crsr.Definition.FieldsDefinition.Count == 0)
						Statement += String.Format("{0}", gatewayCursor.StmtExtraFields);
					else
						Statement += String.Format(", {0} ", gatewayCursor.StmtExtraFields);
				}
				if (!sql3Dbd.IsView)
				{
					// for some unknown reason db_view fails from rowid on.
					if (db_crsr.Definition.FieldsDefinition.Count == 0 && gatewayCursor.StmtExtraFields.Length == 0)
					{
						Statement += String.Format(" {0} ", "rowid");
					}
					else
						// sqlite3 does not know rowid field for exist
						// join. each table has its own subfield rowid.
						Statement += String.Format(" {0}{1} ", string.IsNullOrEmpty(rowidField) ? "" : ",", rowidField);
				}
				Statement += String.Format(" FROM {0} ", gatewayCursor.StmtAllTablesWithOptimizer);
				if (whereExist)
				{
					Statement += String.Format("{0} {1} {2} {3} ", whereClause, gatewayCursor.StmtRanges, andClause, gatewayCursor.StmtJoinCond);
				}

				if (!String.IsNullOrEmpty(gatewayCursor.StmtSqlRng) &&
					gatewayCursor.StmtSqlRng.Trim().Length != 0)
				{
					if (whereExist)
						Statement += String.Format(" AND ({0}) ", gatewayCursor.StmtSqlRng);
					else
						Statement += String.Format(" WHERE ({0}) ", gatewayCursor.StmtSqlRng);
					whereExist = true;
				}

				if (stmtOrderBy != null)
				{
					Statement += String.Format(" ORDER BY {0}", stmtOrderBy);
				}

				/* finished assignment of SQL statement */
				if (string.IsNullOrEmpty(gatewayCursor.StmtJoinCond))
				{
					gatewayCursor.StmtJoinCond = string.Empty;
				}
				rangeStmt.Buf = Statement;

				/* allocate sqlda for ranges before preparation */
				/* saves additional memory reallocation steps   */
				if (gatewayCursor.Rngs + gatewayCursor.SqlRngs > 0)
					gatewayCursor.Ranges.SQL3SqldaAlloc(gatewayCursor.Rngs + gatewayCursor.SqlRngs);
				/* ranges are start values like: for upper and lower bounds */
				if (gatewayCursor.Rngs > 0) /* count of ranges */
					gatewayCursor.Ranges.SQL3SqldaAllRanges(db_crsr, gatewayCursor, false);
				// The Ranges area has Rngs + SqlRngs slots, with range values first and SQL-range
				// values from slot Rngs.
				if (gatewayCursor.SqlRngs > 0) /* sql ranges */
					nAssignments +=
						gatewayCursor.Ranges.SQL3SqldaSqlRange(db_crsr,
							gatewayCursor.Ranges.SqlVars[gatewayCursor.Rngs], false);

				// The parameter area is dumped only at Development level or higher, but never at
				// Basic.
				if (gatewayCursor.Ranges != null &&
					(Logger.Instance.LogLevel >= Logger.LogLevels.Development && Logger.Instance.LogLevel != Logger.LogLevels.Basic))
				{
					SQLLogging.SQL3LogSqlda(gatewayCursor.Ranges, "parameter sqlda for ranges");
				}

				// prepare the range statement
				sql3Cursor.InputSqlda = gatewayCursor.Ranges;
				sql3Cursor.OutputSqlda = gatewayCursor.Output;

				retCode = SQLiteLow.LibPrepare(ConnectionTbl[sql3Dbd.DatabaseName], rangeStmt, sql3Cursor);

			}
			else
			{
				// On the reuse path the prepared statement is kept and its range values are
				// refilled. Here true is passed where the build path passes false, and the
				// statement is prepared again only when it is not open.
				sql3Cursor.StmtIdx = rangeStmt.Idx;
				sql3Cursor.InputSqlda = gatewayCursor.Ranges;

				if (gatewayCursor.Rngs > 0)
					nAssignments =
						gatewayCursor.Ranges.SQL3SqldaAllRanges(db_crsr, gatewayCursor, true);
				if (gatewayCursor.SqlRngs > 0 && retCode == 0)
					nAssignments +=
						gatewayCursor.Ranges.SQL3SqldaSqlRange(db_crsr,
							gatewayCursor.Ranges.SqlVars[gatewayCursor.Rngs], true);

				if (!rangeStmt.IsOpen)
					// prepare the range statement
					retCode = SQLiteLow.LibPrepare(ConnectionTbl[sql3Dbd.DatabaseName], rangeStmt, sql3Cursor);
				// otherwise the statement handle from the previous usage is reused
			}
			int changes = 0;
			if (retCode == 0)
			{
				// The range statement runs with its parameter area as a range fetch.
				retCode = SQLiteLow.LibExecuteWithParams(sql3Cursor.InputSqlda, rangeStmt, ConnectionTbl[sql3Dbd.DatabaseName], out changes, DatabaseOperations.ExecuteRangeFetch);
				if (Logger.Instance.LogLevel >= Logger.LogLevels.Support)
				{
					int retCode2 = SQL3StmtBuildWithValues(
						rangeStmt.Buf,
						db_crsr.Definition.DataSourceDefinition,
						sql3Cursor.InputSqlda,
						rangeStmt,
						false);
					Logger.Instance.WriteSupportToLog(String.Format("\tSTMT: {0}", rangeStmt.StmtWithValues), true);
				}
			}
			Logger.Instance.WriteDevToLog("RangeOpen(): <<<<<");
			return retCode;
		}

		//
		// run-time function for the gateway interface
		//
		public int CountExtraFlds(GatewayAdapterCursor dbCrsr)
		{
			// Counts the columns selected beyond the cursor's own fields. For views it counts key
			// segments missing from the cursor, skipping the time half of a date-time pair, and
			// stores that count in XtraSortkeyCnt. It then adds position-key segments whose
			// KeyArray index lies past the field count, both to the result and to XtraPoskeyCnt.
			// Tables add one for rowid. Example: a view with one missing key segment and two such
			// position segments stores 1 and 2 and returns 3.
			GatewayCursor gatewayCursor;
			SQL3Dbd sql3Dbd;
			int i = 0;
			int extraSortkey = 0;
			int extraPoskey = 0;
			DBKey dbKey = null;
			DataSourceDefinition dataSourceDefinition = dbCrsr.Definition.DataSourceDefinition;
			GatewayCursorTbl.TryGetValue(dbCrsr, out gatewayCursor);
			DbdTbl.TryGetValue(dataSourceDefinition, out sql3Dbd);
			Logger.Instance.WriteDevToLog(String.Format("CountExtraFlds(): >>>>>"));

			// count extra sort keys
			gatewayCursor.XtraSortkeyCnt = 0;
			if (dbCrsr.Definition.Key != null)
			{
				Logger.Instance.WriteDevToLog(String.Format("CountExtraFlds(): key_idx is not null"));
				if (sql3Dbd != null && sql3Dbd.IsView) // a db view
				{
					dbKey = dbCrsr.Definition.Key;
					for (i = 0; i < dbKey.Segments.Count; i++)
					{
						DBField field = dbKey.Segments[i].Field;
						if (field.Storage != FldStorage.FLD_TIME ||
							field.PartOfDateTime == 0)
							if (!Sql3IsDbCrsrField(dbCrsr, field))
								extraSortkey++;
					}
				}
				gatewayCursor.XtraSortkeyCnt = extraSortkey;
				Logger.Instance.WriteDevToLog(String.Format("CountExtraFlds(): meanwhile cnt = {0}", extraSortkey));
			}

			if (sql3Dbd.IsView) // a db view
			{
				// count extra poskeys (sort key is poskey)
				if (gatewayCursor.KeyArray == null)
					Sql3MakeDbpoSegArray(dbCrsr);
				dbKey = gatewayCursor.PosKey;
				for (i = 0; i < dbKey.Segments.Count; i++)
				{
					if (gatewayCursor.KeyArray[i] >= dbCrsr.Definition.FieldsDefinition.Count)
					{
						extraSortkey++;
						extraPoskey++;
					}
				}
				gatewayCursor.XtraPoskeyCnt = extraPoskey;
			}
			else // no db_view => add rowid
			{
				extraSortkey++;
			}
			Logger.Instance.WriteDevToLog(String.Format("CountExtraFlds(): <<<<< count = {0}", extraSortkey));
			return extraSortkey;
		}

		/// <summary>
		/// Long fields are never reported, for any cursor or field index.
		/// </summary>
		public bool LongFldsInCrsr(GatewayAdapterCursor db_crsr)
		{
			return false;
		}
		public bool IsLongFld(int fldIdx)
		{
			return false;
		}

		// Returns the size of the position of a data source (in nr chars).
		// For a view it is computed from the position key, otherwise from the rowid.

		public int GetPosSize(SQL3Dbd sql3Dbd)
		{
			// Stores the size in posLen as well as returning it. For views, each position-key
			// segment adds 2 plus its value size: 19 for timestamps, 10 for other date-times,
			// length + 1 for ALPHA_LSTRING, else length. Tables use 4 + 4 = 8. Example: an
			// ALPHA_LSTRING segment of length 10 and a numeric segment of length 4 give 2+11 + 2+4
			// = 19.
			int i;
			DataSourceDefinition dataSourceDefinition = sql3Dbd.DataSourceDefinition;
			DBField field = null;
			DBKey poskey = null;
			DBSegment segment = null;
			Logger.Instance.WriteDevToLog("GetPosSize(): >>>>> ");
			sql3Dbd.posLen = 0;
			if (sql3Dbd.IsView)
			{
				poskey = FindPoskey(sql3Dbd.DataSourceDefinition);
				for (i = 0; i < poskey.Segments.Count; i++)
				{
					segment = poskey.Segments[i];
					field = segment.Field;
					int length =
						(!field.DefaultStorage) ? (short)segment.Field.Length : (short)field.Length;
					sql3Dbd.posLen += 2; // B+S
					// The fixed sizes apply to DATETIME storage not mapped to SQL char and to TIME
					// storage mapped to DATE. The size 19 is used when the field is part of a
					// date-time pair or its DbType is DATETIME.
					if ((field.Storage == FldStorage.FLD_DATETIME
							&& Sql3DateType(dataSourceDefinition, field) != DateType.DATE_TO_SQLCHAR)
						||
						(field.Storage == FldStorage.FLD_TIME
							&& Sql3DateType(dataSourceDefinition, field) == DateType.DATE_TO_DATE))
					{
						// for date/time values with given nanoseconds
						if (field.PartOfDateTime > 0 || ((!string.IsNullOrEmpty(field.DbType) && field.DbType.Equals("DATETIME"))))
							sql3Dbd.posLen += 19; // timestamp field
						else
							sql3Dbd.posLen += 10; // datetime field
					}
					else if (field.Storage == FldStorage.ALPHA_LSTRING)
						sql3Dbd.posLen += (length + 1); // terminating null
					else
						sql3Dbd.posLen += length;
				}
			}
			else
			{
				sql3Dbd.posLen += 4; // B+S
				sql3Dbd.posLen += 4;
			}
			Logger.Instance.WriteDevToLog(String.Format("GetPosSize(): <<<<< possize = {0}", sql3Dbd.posLen));
			return sql3Dbd.posLen;
		}
	}
}
