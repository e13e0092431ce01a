/*
 * Implements the write side of a SQLite gateway cursor (update, delete and insert of the current
 * row), along with error reporting, BLOB fetching, disconnecting and running a raw SQL statement.
 * Update, delete and insert share one path. Each looks up the cursor state and table descriptor,
 * takes the connection by database name and begins a transaction if needed. It then builds SQL
 * text into the shared Statement field and re-prepares the cursor's statement only when that text
 * changed or it was never prepared. Finally it binds values through a Sql3Sqldata, executes, and
 * maps ServerErrCode plus the return code to a GatewayErrorCode. ServerErrCode, LastErr and
 * Statement are instance state shared by all these calls, so each write method resets
 * ServerErrCode to 0 before returning, except for early exits.
 */
namespace AlraVik.src
{
    using com.magicsoftware.gatewaytypes;
    using com.magicsoftware.gatewaytypes.data;
    using System;
    using System.Collections.Generic;
    using util.com.magicsoftware.util;
    using DatabaseOperations = com.magicsoftware.util.DatabaseOperations;
    using StorageAttribute = com.magicsoftware.util.StorageAttribute;

    public partial class SQLiteGateway: ISQLGateway
    {
        #region Cursor interface

        /// <summary>
        /// Writes the changed fields of the cursor's current row. Success with no database work
        /// when the definition has no fields. When execution reports SQL3_DONE but zero rows
        /// changed, rc becomes SQL3_IOERR, which the final switch turns into
        /// RECORD_ALREADY_UPDATED. For example, rc = SQL3_DONE and recs = 0 give rc = SQL3_IOERR,
        /// and with ServerErrCode still OK the result is RECORD_ALREADY_UPDATED.
        /// </summary>
        public GatewayErrorCode CrsrUpdate(GatewayAdapterCursor dbCrsr)
        {
            // Precondition: the cursor must already be registered in GatewayCursorTbl and its data
            // source in DbdTbl, because both out values are dereferenced below without a check.
            GatewayCursorTbl.TryGetValue(dbCrsr, out GatewayCursor gatewayCursor);
            DbdTbl.TryGetValue(dbCrsr.Definition.DataSourceDefinition, out SQL3Dbd sql3Dbd);

            int rc = 0;
            GatewayErrorCode ret = GatewayErrorCode.NO_ERRORS;
            int i = 0;
            bool posFldUpdated = false;
            SQL3Connection sql3Connection = null;
            int[] isSet;
            bool rebuildStmt = true;
            bool crsrNullInd = false;
            int uniqueKey = 0;
            Sql3Stmt sql3Stmt = null;
            int recs = 0;

            // Position key of the cursor; its segment count drives the view check below.
            DBKey posKey = gatewayCursor.PosKey;

            Logger.Instance.WriteSupportToLog("CrsrUpdate(): >>>>>", true);

            // An empty field list means there is nothing to write, so the call succeeds before any
            // connection or statement is touched.
            if (dbCrsr.Definition.FieldsDefinition.Count == 0)
            {
                return GatewayErrorCode.NO_ERRORS;
            }

            // build update statement
            sql3Connection = this.ConnectionTbl[sql3Dbd.DatabaseName];

            Logger.Instance.WriteSupportToLog(string.Format("CrsrUpdate(): database = {0}, table = {1}", sql3Connection.DbName, sql3Dbd.FullName), true);

            // Cleared here so the error mapping at the end reflects only errors raised during this
            // update.
            ServerErrCode = 0;
            // For views, detects whether any field of the position key is among the updated
            // fields; if so, the position is rebuilt after a successful update at the end of the
            // method.
            if (sql3Dbd.IsView)
            {
                // check if fields of the magic position key are updated
                if (gatewayCursor.KeyArray == null)
                {
                    // KeyArray is built lazily and maps each key segment index to a field number.
                    this.Sql3MakeDbpoSegArray(dbCrsr);
                }
                i = 0;
                for (; i < posKey.Segments.Count; i++)
                {
                    int fieldNo = gatewayCursor.KeyArray[i];
                    // Key fields with a number beyond the definition's field count are skipped.
                    // For example, KeyArray {2, 7} with 5 fields checks only field 2; if
                    // IsFieldUpdated[2] is true, posFldUpdated becomes true.
                    if (fieldNo < dbCrsr.Definition.FieldsDefinition.Count)
                    {
                        if (dbCrsr.Definition.IsFieldUpdated[fieldNo])
                        {
                            posFldUpdated = true;
                            break;
                        }
                    }
                }
            }

            rc = this.BeginTransactionIfNeeded(sql3Connection);

            // The handle already stored on the cursor is passed in and the returned handle is
            // stored back; StmtTbl resolves it to the statement object.
            gatewayCursor.SUpdate = this.Sql3StmtAlloc("sUpdate", gatewayCursor.SUpdate, sql3Dbd.DatabaseName);
            sql3Stmt = StmtTbl[gatewayCursor.SUpdate];

            // Every field is marked as set (1) for the later SQL3SqldaUpdate calls.
            isSet = new int[dbCrsr.Definition.FieldsDefinition.Count];
            for (i = 0; i < dbCrsr.Definition.FieldsDefinition.Count; i++)
            {
                isSet[i] = 1;
            }

            // Returns the number of parameter variables for the update; with 0, nothing is
            // prepared or executed and the outcome comes only from the error mapping.
            int updateSQVarCount = this.BuildUpdateStmt(dbCrsr);
            if (updateSQVarCount > 0)
            {
                // rebuildStmt starts true and becomes false only when the previous text equals the
                // new text and the previous sqlda has the same variable count. For example, a
                // second update of the same three fields (Sqld 3, count 3) reuses the prepared
                // statement and only rebinds values.
                if (!string.IsNullOrEmpty(gatewayCursor.StmtUpdate))
                {
                    if (gatewayCursor.StmtUpdate == this.Statement)
                    {
                        if (gatewayCursor.Update.Sqld == updateSQVarCount)
                        {
                            rebuildStmt = false;
                        }
                        else
                        {
                            rebuildStmt = true;
                        }
                    }
                }

                Logger.Instance.WriteSupportToLog(string.Format("CrsrUpdate(): No of fields to bind = {0}", updateSQVarCount), true);

                // Enters when the statement is unprepared or must be rebuilt; both operands are
                // bools, so the non-short-circuit | gives the same result as ||.
                if (!sql3Stmt.IsPrepared | rebuildStmt)
                {
                    // The old parameter sqlda is freed and replaced by one sized to the new
                    // variable count.
                    if (gatewayCursor.Update != null)
                    {
                        gatewayCursor.Update.SQL3SqldaFree();
                    }

                    gatewayCursor.Update = new Sql3Sqldata(this);
                    gatewayCursor.Update.SQL3SqldaAlloc(updateSQVarCount);

                    this.InitializeCrsrNullIndicator(gatewayCursor, dbCrsr, isRecord: false, out crsrNullInd);
                    // The third argument is false for a freshly allocated sqlda here and true at
                    // the reuse branch below.
                    rc = gatewayCursor.Update.SQL3SqldaUpdate(dbCrsr, isSet, false);
                    if (rc == 0)
                    {
                        // A previously prepared statement is released before its buffer is
                        // replaced and prepared again.
                        if (sql3Stmt.IsPrepared)
                        {
                            SQLiteLow.LibReleaseStmt(sql3Stmt);
                        }
                        // Buf keeps its old text when only the prepared flag forced this branch,
                        // since in that case the text matched.
                        if (rebuildStmt)
                        {
                            gatewayCursor.StmtUpdate = this.Statement;
                            sql3Stmt.Buf = this.Statement;
                        }
                        if (Logger.Instance.LogLevel >= Logger.LogLevels.Development && Logger.Instance.LogLevel != Logger.LogLevels.Basic)
                        {
                            SQLLogging.SQL3LogSqlda(gatewayCursor.Update, "parameter sqlda for update");
                        }
                    }
                    // Prepares only if binding succeeded, so a binding error leaves rc nonzero and
                    // skips execution.
                    if (rc == 0)
                        rc = SQLiteLow.LibPrepare(this.ConnectionTbl[sql3Dbd.DatabaseName], sql3Stmt, null);
                }
                else
                {
                    this.InitializeCrsrNullIndicator(gatewayCursor, dbCrsr, isRecord: false, out crsrNullInd);
                    rc = gatewayCursor.Update.SQL3SqldaUpdate(dbCrsr, isSet, true);
                }

                if (rc == 0)
                {
                    // recs receives the number of rows affected, used by the stale-row check
                    // below.
                    rc = SQLiteLow.LibExecuteWithParams(gatewayCursor.Update, sql3Stmt, ConnectionTbl[sql3Dbd.DatabaseName], out recs, DatabaseOperations.Update);
                }
                // At Support level or above the statement is logged with values substituted,
                // whether or not execution succeeded.
                if (Logger.Instance.LogLevel >= Logger.LogLevels.Support)
                {
                    this.SQL3StmtBuildWithValues(sql3Stmt.Buf, dbCrsr.Definition.DataSourceDefinition, gatewayCursor.Update, sql3Stmt, false);
                    Logger.Instance.WriteSupportToLog(string.Format("\tSTMT: {0}", sql3Stmt.StmtWithValues), true);
                }

                // no record was updated, the record has been changed by another user
                if (rc == (int)SQLiteErrorCode.SQL3_DONE && recs == 0)
                {
                    rc = (int)SQLiteErrorCode.SQL3_IOERR;
                    Logger.Instance.WriteSupportToLog("CrsrUpdate() : Update fail or Record has changed by another user", true);
                }
            }

            // Only a successful SQL3_DONE combined with a changed position-key field triggers
            // rebuilding the position, with uniqueKey left at 0.
            if ((rc == (int)SQLiteErrorCode.SQL3_DONE) & posFldUpdated)
            {
                // MAGIC position key has been changed, build the position only if no error !!!!
                Logger.Instance.WriteDevToLog("CrsrUpdate(): dbpos changed, building new dbpos");
                this.SQL3DbposBuildFromBuf(dbCrsr.Definition.CurrentPosition, dbCrsr, uniqueKey, false);
            }

            // lets map the SQLite error codes to Magic error codes
            switch (this.ServerErrCode)
            {
                case (int)SQLiteErrorCode.SQL3_OK:
                    if (rc == (int)SQLiteErrorCode.SQL3_ERROR)
                    {
                        ret = GatewayErrorCode.DATABASE_ERROR;
                    }
                    else if (rc == (int)SQLiteErrorCode.SQL3_IOERR)
                    {
                        ret = GatewayErrorCode.RECORD_ALREADY_UPDATED;
                    }
                    else
                    {
                        ret = GatewayErrorCode.NO_ERRORS;
                    }

                    break;
                case (int)SQLiteErrorCode.SQL3_FULL:
                    ret = GatewayErrorCode.DATABASE_ERROR;
                    this.LastErr = "SQL3 Gateway: Insufficient Memory Error.";
                    break;
                // Constraint failures are translated by Sql3GetDbError instead of a fixed code.
                case (int)SQLiteErrorCode.SQL3_CONSTRAINT:
                    ret = this.Sql3GetDbError();
                    break;
                case (int)SQLiteErrorCode.SQL3_READONLY:
                    ret = GatewayErrorCode.DUPLICATE_KEY;
                    break;
                case (int)SQLiteErrorCode.SQL3_BUSY:
                case (int)SQLiteErrorCode.SQL3_LOCKED:
                    ret = GatewayErrorCode.GENERAL;
                    break;
                default:
                    ret = GatewayErrorCode.DATABASE_ERROR;
                    break;
            }
            // Reset so the next cursor call starts without this call's server error.
            this.ServerErrCode = 0;
            Logger.Instance.WriteSupportToLog(string.Format("CrsrUpdate(): <<<<< retcode = {0}\n", ret), true);
            return ret;
        }

        /// <summary>
        /// Deletes the cursor's current row. The statement's parameters are filled from the current
        /// position (dbpos), not from field values. When execution reports SQL3_DONE with zero rows
        /// deleted, it returns RECORD_ALREADY_UPDATED at once, skipping the error mapping, the
        /// ServerErrCode reset and the exit log.
        /// </summary>
        public GatewayErrorCode CrsrDelete(GatewayAdapterCursor dbCrsr)
        {
            Logger.Instance.WriteSupportToLog("CrsrDelete() >>>>>", true);

            int rc = 0;
            GatewayErrorCode ret = GatewayErrorCode.NO_ERRORS;
            int recs;

            bool rebuildStmt = true;
            int cntSQLVar;
            SQL3Connection sql3Connection = null;
            int sqlVar = 0;

            // Same precondition as the update path: both lookups must succeed because their
            // results are used unchecked.
            GatewayCursorTbl.TryGetValue(dbCrsr, out GatewayCursor gatewayCursor);
            DbdTbl.TryGetValue(dbCrsr.Definition.DataSourceDefinition, out SQL3Dbd sql3Dbd);

            Sql3Stmt sql3Stmt;

            sql3Connection = this.ConnectionTbl[sql3Dbd.DatabaseName];

            Logger.Instance.WriteSupportToLog(string.Format("CrsrDelete() : database = {0}, table = {1}", sql3Connection.DbName, sql3Dbd.FullName), true);

            rc = this.BeginTransactionIfNeeded(sql3Connection);

            // The cursor's delete handle is passed in and replaced by the returned one; StmtTbl
            // resolves it to the statement.
            gatewayCursor.SDelete = this.Sql3StmtAlloc("sDelete", gatewayCursor.SDelete, sql3Dbd.DatabaseName);
            sql3Stmt = StmtTbl[gatewayCursor.SDelete];

            int[] isSet = new int[dbCrsr.Definition.FieldsDefinition.Count];
            for (int i = 0; i < dbCrsr.Definition.FieldsDefinition.Count; i++)
            {
                isSet[i] = 1;
            }

            // if needed add also ROWID/OID to build dbpos
            cntSQLVar = BuildDeleteStmt(dbCrsr);

            // Unlike the update path, only the statement text is compared here, not the variable
            // count; an empty stored text leaves rebuildStmt true.
            if (!string.IsNullOrEmpty(gatewayCursor.StmtDelete))
            {
                rebuildStmt = gatewayCursor.StmtDelete != this.Statement ? true : false;
            }

            // Enters when the statement is unprepared or its text changed; the parameter sqlda is
            // then reallocated with cntSQLVar slots.
            if (!sql3Stmt.IsPrepared | rebuildStmt)
            {
                if (sql3Stmt.IsPrepared)
                {
                    SQLiteLow.LibReleaseStmt(sql3Stmt);
                }

                if (rebuildStmt)
                {
                    gatewayCursor.StmtDelete = this.Statement;
                    sql3Stmt.Buf = this.Statement;
                }

                if (gatewayCursor.SearchKey != null)
                {
                    gatewayCursor.SearchKey.SQL3SqldaFree();
                }

                gatewayCursor.SearchKey = new Sql3Sqldata(this);
                gatewayCursor.SearchKey.SQL3SqldaAlloc(cntSQLVar);

                sqlVar = 0;

                // sqlVar starts at 0 and receives the value returned after filling parameters from
                // CurrentPosition; it is only logged afterwards.
                sqlVar = gatewayCursor.SearchKey.SQL3SqldaFromDbpos(dbCrsr, sqlVar, dbCrsr.Definition.CurrentPosition, false, false);
                if (Logger.Instance.LogLevel >= Logger.LogLevels.Development)
                {
                    SQLLogging.SQL3LogSqlda(gatewayCursor.SearchKey, "parameter sqlda for delete");
                }

                rc = SQLiteLow.LibPrepare(ConnectionTbl[sql3Dbd.DatabaseName], sql3Stmt, null);
            }
            else
            {
                sqlVar = 0;
                // The reuse branch still refills the parameters from CurrentPosition, because the
                // position differs from row to row.
                sqlVar = gatewayCursor.SearchKey.SQL3SqldaFromDbpos(dbCrsr, sqlVar, dbCrsr.Definition.CurrentPosition, false, false);
            }

            Logger.Instance.WriteDevToLog(string.Format("CrsrDelete(): sqlvars = {0}", sqlVar));

            // rc here is either the prepare result or, on the reuse branch, the transaction-begin
            // result.
            if (rc == 0)
            {
                rc = SQLiteLow.LibExecuteWithParams(gatewayCursor.SearchKey, sql3Stmt, ConnectionTbl[sql3Dbd.DatabaseName], out recs, DatabaseOperations.Delete);

                if (Logger.Instance.LogLevel >= Logger.LogLevels.Support)
                {
                    this.SQL3StmtBuildWithValues(sql3Stmt.Buf, dbCrsr.Definition.DataSourceDefinition, gatewayCursor.SearchKey, sql3Stmt, false);
                    Logger.Instance.WriteSupportToLog(string.Format("\tSTMT: {0}", sql3Stmt.StmtWithValues), true);
                }

                // 101 and 0 recs. deleted
                if (rc == (int)SQLiteErrorCode.SQL3_DONE && recs == 0)
                {
                    Logger.Instance.WriteDevToLog(string.Format("CrsrDelete(): deleted 0 records, the record has been changed by another user"));
                    return GatewayErrorCode.RECORD_ALREADY_UPDATED;
                }
            }
            else
            {
                // When rc is nonzero, nothing is executed and the current position bytes are kept
                // in TID_buf.
                TID_buf = dbCrsr.Definition.CurrentPosition.Get();
            }

            // Same mapping as the update path except that there is no SQL3_IOERR case and a
            // constraint failure maps directly to SQL_ERROR.
            switch (this.ServerErrCode)
            {
                case (int)SQLiteErrorCode.SQL3_OK:
                    if (rc == (int)SQLiteErrorCode.SQL3_ERROR)
                    {
                        ret = GatewayErrorCode.DATABASE_ERROR;
                    }
                    else
                    {
                        ret = GatewayErrorCode.NO_ERRORS;
                    }

                    break;
                case (int)SQLiteErrorCode.SQL3_FULL:
                    ret = GatewayErrorCode.DATABASE_ERROR;
                    this.LastErr = "SQL3 Gateway: Insufficient Memory Error.";
                    break;
                case (int)SQLiteErrorCode.SQL3_CONSTRAINT:
                    ret = GatewayErrorCode.SQL_ERROR;
                    break;
                case (int)SQLiteErrorCode.SQL3_READONLY:
                    ret = GatewayErrorCode.DUPLICATE_KEY;
                    break;
                case (int)SQLiteErrorCode.SQL3_BUSY:
                case (int)SQLiteErrorCode.SQL3_LOCKED:
                    ret = GatewayErrorCode.GENERAL;
                    break;
                default:
                    ret = GatewayErrorCode.DATABASE_ERROR;
                    break;
            }
            this.ServerErrCode = 0;

            Logger.Instance.WriteSupportToLog(string.Format("CrsrDelete(): <<<<< retcode = {0}\n", ret), true);
            return ret;
        }

        /// <summary>
        /// Inserts the record buffer as a new row and then sets the cursor position to it. For
        /// tables, the parameter sqlda gets one extra trailing slot that receives the last inserted
        /// rowid after execution. The position buffer is then written as a 4-byte length followed
        /// by the rowid as a 4-byte int. For views, or when no change is counted, the position is
        /// instead built from the record buffer.
        /// </summary>
        public GatewayErrorCode CrsrInsert(GatewayAdapterCursor dbCrsr)
        {
            GatewayCursorTbl.TryGetValue(dbCrsr, out GatewayCursor gatewayCursor);
            DbdTbl.TryGetValue(dbCrsr.Definition.DataSourceDefinition, out SQL3Dbd sql3dbd);

            Sql3Stmt sql3Stmt = null;

            int rc = 0;
            GatewayErrorCode ret = GatewayErrorCode.NO_ERRORS;
            SQL3Connection sql3Connection = null;
            bool insertNullInd = false;
            long uniqueKey = 0;
            int rowidFldLen;
            int bufpos;
            int rowid;

            Logger.Instance.WriteSupportToLog("CrsrInsert(): >>>>>", true);

            sql3Connection = ConnectionTbl[sql3dbd.DatabaseName];

            Logger.Instance.WriteSupportToLog(string.Format("CrsrInsert(): database = {0}, table name = {1}", sql3Connection.DbName, sql3dbd.FullName), true);

            // Zero fields succeed immediately, before the key-segment check.
            if (dbCrsr.Definition.FieldsDefinition.Count == 0)
            {
                return GatewayErrorCode.NO_ERRORS;
            }

            // InsertAllowed is recomputed on every call, and the insert is refused with
            // DATABASE_ERROR and a LastErr message when a position key segment is missing from the
            // data view.
            if (!this.Sql3AllKeySegmentsInView(dbCrsr))
            {
                Logger.Instance.WriteSupportToLog("CrsrInsert(): Not all position key segments in data view, insert not allowed !!!", true);
                gatewayCursor.InsertAllowed = false;
            }
            else
            {
                gatewayCursor.InsertAllowed = true;
            }

            if (!gatewayCursor.InsertAllowed)
            {
                LastErr = "SQLite: Insert failed, not all position key segments in magic data view";
                Logger.Instance.WriteSupportToLog("CrsrInsert(): <<<<< Not all position key segments in magic data view, insert failed\n", true);
                return GatewayErrorCode.DATABASE_ERROR;
            }

            gatewayCursor.SInsert = this.Sql3StmtAlloc("sInsert", gatewayCursor.SInsert, sql3dbd.DatabaseName);
            sql3Stmt = StmtTbl[gatewayCursor.SInsert];

            rc = this.BeginTransactionIfNeeded(sql3Connection);

            // the fields to insert (IsFieldUpdated) may differ from the prepared statement's
            int cntSqlVar = this.BuildInsertStmt(dbCrsr);
            // Re-prepares when the statement is unprepared or the freshly built text differs from
            // the one last prepared for this cursor.
            if (!sql3Stmt.IsPrepared || gatewayCursor.StmtInsert != this.Statement)
            {
                if (sql3Stmt.IsPrepared)
                {
                    SQLiteLow.LibReleaseStmt(sql3Stmt);
                }
                gatewayCursor.StmtInsert = this.Statement;

                sql3Stmt.Buf = this.Statement;

                if (gatewayCursor.Input != null)
                {
                    gatewayCursor.Input.SQL3SqldaFree();
                }

                gatewayCursor.Input = new Sql3Sqldata(this);
                // Tables get cntSqlVar + 1 slots; the last one, at index Sqld - 1, later receives
                // the rowid. Views get exactly cntSqlVar.
                if (sql3dbd.IsView)
                {
                    gatewayCursor.Input.SQL3SqldaAlloc(cntSqlVar);
                }
                else
                {
                    gatewayCursor.Input.SQL3SqldaAlloc(cntSqlVar + 1);
                }

                // Null indicators are initialised in record mode (isRecord true) before values are
                // copied into the input sqlda on both branches.
                this.InitializeCrsrNullIndicator(gatewayCursor, dbCrsr, isRecord: true, out insertNullInd);

                gatewayCursor.Input.SQL3SqldaInput(dbCrsr, sql3Stmt.IsPrepared);

                rc = this.SQLiteLow.LibPrepare(ConnectionTbl[sql3dbd.DatabaseName], sql3Stmt, null);
            }
            else
            {
                this.InitializeCrsrNullIndicator(gatewayCursor, dbCrsr, isRecord: true, out insertNullInd);

                gatewayCursor.Input.SQL3SqldaInput(dbCrsr, sql3Stmt.IsPrepared);
            }

            // rc is the prepare result on the rebuild branch and the transaction-begin result on
            // the reuse branch.
            if (rc == 0)
            {
                // we have to distinguish between LastInsertRowId and value as limit for rowid is 32
                // bit for INTEGER PRIMARY KEY, but 64 bit for ROWID
                rc = Sql3InsertValuesAndExec(dbCrsr, sql3Stmt, gatewayCursor.Input, out uniqueKey);

                if (Logger.Instance.LogLevel >= Logger.LogLevels.Development && Logger.Instance.LogLevel != Logger.LogLevels.Basic)
                {
                    SQLLogging.SQL3LogSqlda(gatewayCursor.Input, "parameter sqlda for Insert");
                }

                if (Logger.Instance.LogLevel >= Logger.LogLevels.Support)
                {
                    this.SQL3StmtBuildWithValues(gatewayCursor.StmtInsert, dbCrsr.Definition.DataSourceDefinition, gatewayCursor.Input, sql3Stmt, true);
                    Logger.Instance.WriteSupportToLog(string.Format("\tSTMT: {0}", sql3Stmt.StmtWithValues), true);
                }
            }

            // Both SQL3_DONE and SQL3_DONE_PKEY count as a completed insert for position handling.
            if (rc == (int)SQLiteErrorCode.SQL3_DONE || rc == (int)SQLiteErrorCode.SQL3_DONE_PKEY)
            {
                // determine rowid
                if (this.ServerErrCode == (int)SQLiteErrorCode.SQL3_OK)
                {
                    // The rowid path is taken only for a table when the connection reports at
                    // least one change; otherwise the position is built from the buffer using
                    // uniqueKey.
                    if (this.Sql3LibTotalChanges(sql3Connection) > 0 && !sql3dbd.IsView)
                    {
                        this.SQL3InsRowid = this.SQLiteLow.LibGetLastInsertRowId(ConnectionTbl[sql3dbd.DatabaseName]);
                        // The last inserted rowid is stored in the extra trailing slot reserved
                        // when the sqlda was allocated.
                        gatewayCursor.Input.SqlVars[gatewayCursor.Input.Sqld - 1].SqlData = this.SQL3InsRowid;

                        rowidFldLen = 4;
                        // The first 4 bytes of DbPosBuf hold the length 4; CopyBytes' return value
                        // is used as the offset for writing the rowid. For rowid 42 the buffer
                        // holds the int 4 followed by the int 42, in the machine's BitConverter
                        // byte order.
                        bufpos = this.CopyBytes(BitConverter.GetBytes(rowidFldLen), gatewayCursor.DbPosBuf, 0);
                        // The rowid is parsed back as a 32-bit int; int.Parse throws
                        // OverflowException for a value above Int32.MaxValue.
                        rowid = int.Parse(gatewayCursor.Input.SqlVars[gatewayCursor.Input.Sqld - 1].SqlData.ToString());
                        this.CopyBytes(BitConverter.GetBytes(rowid), gatewayCursor.DbPosBuf, bufpos);

                        // set dbpos
                        dbCrsr.Definition.CurrentPosition.Set(gatewayCursor.DbPosBuf);

                        // IDENTITY-stuff
                        if (sql3dbd.identityFld != null)
                        {
                            this.SQL3SetNewIdentity(dbCrsr);
                        }
                    }
                    else
                    {
                        this.SQL3DbposBuildFromBuf(dbCrsr.Definition.CurrentPosition, dbCrsr, uniqueKey, true);
                    }
                }
            }

            // Same mapping as the update path except that there is no SQL3_IOERR case.
            switch (this.ServerErrCode)
            {
                case (int)SQLiteErrorCode.SQL3_OK:
                    if (rc == (int)SQLiteErrorCode.SQL3_ERROR)
                    {
                        ret = GatewayErrorCode.DATABASE_ERROR;
                    }
                    else
                    {
                        ret = GatewayErrorCode.NO_ERRORS;
                    }
                    break;
                case (int)SQLiteErrorCode.SQL3_FULL:
                    ret = GatewayErrorCode.DATABASE_ERROR;
                    this.LastErr = "SQL3 Gateway: Insufficient Memory Error.";
                    break;
                case (int)SQLiteErrorCode.SQL3_CONSTRAINT:
                    ret = this.Sql3GetDbError();
                    break;
                case (int)SQLiteErrorCode.SQL3_READONLY:
                    ret = GatewayErrorCode.DUPLICATE_KEY;
                    break;
                case (int)SQLiteErrorCode.SQL3_BUSY:
                case (int)SQLiteErrorCode.SQL3_LOCKED:
                    ret = GatewayErrorCode.GENERAL;
                    break;
                default:
                    ret = GatewayErrorCode.DATABASE_ERROR;
                    break;
            }
            this.ServerErrCode = 0;

            Logger.Instance.WriteSupportToLog(string.Format("CrsrInsert(): <<<<< retcode = {0}\n", ret), true);
            return ret;
        }

        /// <summary>
        /// Does nothing and always reports NO_ERRORS.
        /// </summary>
        public GatewayErrorCode CrsrUnlock(GatewayAdapterCursor db_crsr)
        {
            GatewayErrorCode retCode = GatewayErrorCode.NO_ERRORS;
            return retCode;
        }

        /// <summary>
        /// Reports the last error through buf and DBMS_code and always returns NO_ERRORS. DBMS_code
        /// gets LastErrCode before any check. With an empty database location, buf gets a fixed
        /// message and nothing is cleared, even when clear is true. Otherwise buf gets LastErr, and
        /// clear resets both error codes and LastErr and sets SaveError.
        /// </summary>
        public GatewayErrorCode LastError(DatabaseDefinition dbDefinition, bool clear, ref int DBMS_code, ref string buf)
        {
            DBMS_code = this.LastErrCode;
            Logger.Instance.WriteSupportToLog(string.Format("LastError(): >>>>> database = {0}", dbDefinition.Name), true);
            if (string.IsNullOrEmpty(dbDefinition.Location))
            {
                buf = "SQLite: Connection to database failed - No database name given";
                Logger.Instance.WriteSupportToLog(string.Format("LastError(): <<<<<  {0}\n", buf), true);
                return GatewayErrorCode.NO_ERRORS;
            }

            buf = this.LastErr;
            if (clear)
            {
                this.LastErrCode = 0;
                this.ServerErrCode = 0;
                this.SaveError = true;
                this.LastErr = string.Empty;
            }
            Logger.Instance.WriteSupportToLog(string.Format("LastError(): <<<<< {0}\n", buf), true);
            return GatewayErrorCode.NO_ERRORS;
        }
        #endregion

        #region Crsr

        /// <summary>
        /// Reads all BLOB fields of the current row unless the relevant cursor is marked for a
        /// dummy fetch. The range cursor is chosen when the cursor has ranges or an SQL range,
        /// otherwise the read cursor. A dummy fetch clears DoDummyFetchBlob and returns without
        /// reading. When the data source is not in DbdTbl, the BLOBs are read with no dummy-fetch
        /// check.
        /// </summary>
        public GatewayErrorCode CrsrFetchBLOBs(GatewayAdapterCursor dbCrsr)
        {
            GatewayErrorCode retCode = GatewayErrorCode.NO_ERRORS;
            GatewayCursorTbl.TryGetValue(dbCrsr, out GatewayCursor gatewayCursor);
            SQL3Dbd sql3Dbd = null;
            bool hasRange = dbCrsr.Ranges.Count > 0 || dbCrsr.SqlRng != null ? true : false;

            Logger.Instance.WriteSupportToLog("CrsrFetchBLOBs(): >>>>>>", true);
            if (this.DbdTbl.TryGetValue(dbCrsr.Definition.DataSourceDefinition, out sql3Dbd))
            {
                SQL3Connection sql3Connection = this.ConnectionTbl[sql3Dbd.DatabaseName];
            }

            if (sql3Dbd != null)
            {
                SQL3Cursor cursor;
                // check Dummy Fetch
                if (hasRange)
                {
                    // Passes the cursor's existing handle and stores the returned one; CursorTbl
                    // resolves it to the cursor object.
                    gatewayCursor.CRange = Sql3CursorAlloc("Range", gatewayCursor.CRange);
                    cursor = this.CursorTbl[gatewayCursor.CRange];
                }
                else
                {
                    gatewayCursor.CRead = Sql3CursorAlloc("Read", gatewayCursor.CRead);
                    cursor = this.CursorTbl[gatewayCursor.CRead];
                }

                if (cursor.DoDummyFetch)
                {
                    cursor.DoDummyFetchBlob = false;
                    Logger.Instance.WriteSupportToLog("CrsrFetchBLOBs(): <<<<< done dummy fetch blob\n", true);
                    return GatewayErrorCode.NO_ERRORS;
                }
            }
            this.Sql3ReadAllBlobs(dbCrsr);

            Logger.Instance.WriteSupportToLog(string.Format("CrsrFetchBLOBs(): <<<<<< returnCode = {0}\n", retCode), true);
            return retCode;
        }

        /// <summary>
        /// Closes the connection whose DbName equals databaseLocation, unless a registered table
        /// still uses that database. In that case nothing is closed, tableName names the first such
        /// table found, and the result is DATABASE_CONNECTED_TO_ANOTHER_TABLE. No matching
        /// connection, or a failed disconnect, gives CONNECTION_FAILED. An empty location only sets
        /// error_code for the exit log, and the returned code stays NO_ERRORS.
        /// </summary>
        public GatewayErrorCode DbDisconnect(string databaseLocation, out string tableName)
        {
            SQL3Connection sql3Connection = null;
            bool dbEntryUsed = false;
            bool keyEntryFound = false;
            tableName = string.Empty;
            GatewayErrorCode gatewayErrorCode = GatewayErrorCode.NO_ERRORS;
            int error_code = 0;

            Logger.Instance.WriteDevToLog(string.Format("DbDisconnect(): >>>>> database = {0} SQL3 connection cnt = {1}", databaseLocation, ConnectionTbl.Count));

            if (string.IsNullOrEmpty(databaseLocation))
            {
                error_code = (int)SQLiteErrorCode.SQL3_ERROR;
            }
            else
            {
                foreach (var entry in this.ConnectionTbl)
                {
                    sql3Connection = entry.Value;
                    if (sql3Connection.DbName == databaseLocation)
                    {
                        // delete only if not in use!!!
                        keyEntryFound = true;
                        foreach (var dbEntry in this.DbdTbl)
                        {
                            var sql3dbd = dbEntry.Value;
                            if (sql3dbd.DatabaseName == sql3Connection.DbName)
                            {
                                dbEntryUsed = true;
                                tableName = sql3dbd.TableName;
                                gatewayErrorCode = GatewayErrorCode.DATABASE_CONNECTED_TO_ANOTHER_TABLE;
                                break;
                            }
                        }

                        if (!dbEntryUsed)
                        {
                            if (this.SQLiteLow.LibDisconnect(sql3Connection) == (int)SQLiteErrorCode.SQL3_OK)
                            {
                                // The entry is removed by databaseLocation and the loop stops
                                // immediately, so the enumeration does not continue over the
                                // changed collection.
                                this.ConnectionTbl.Remove(databaseLocation);
                                break;
                            }
                            else
                            {
                                // A failed disconnect keeps the connection in the table and hands
                                // it to the library error handler.
                                this.SQLiteLow.LibErrorhandler(sql3Connection);
                                gatewayErrorCode = GatewayErrorCode.CONNECTION_FAILED;
                                break;
                            }
                        }
                    }
                }

                if (!keyEntryFound)
                {
                    gatewayErrorCode = GatewayErrorCode.CONNECTION_FAILED;
                }
            }

            Logger.Instance.WriteDevToLog(string.Format("DbDisconnect(): <<<<< connection = {0}", error_code));
            return gatewayErrorCode;
        }
        #endregion

        #region Execute Statement

        /// <summary>
        /// Executes a raw SQL statement on the database of dbDefinition, connecting first if
        /// needed. Returned values are converted by position using storageAttributes and dbFields,
        /// and each field's Storage is updated. The result array is sized to storageAttributes, and
        /// only min(attribute count, returned count) entries are filled. For example, 3 attributes
        /// and 2 returned values leave index 2 null. A failed statement gives SQL_EXECUTION_FAILED,
        /// but any returned values are still converted.
        /// </summary>
        public GatewayErrorCode SQLExecute(DatabaseDefinition dbDefinition, string sqlStatement, StorageAttribute[] storageAttributes, out object[] statementReturnedValues, ref DBField[] dbFields)
        {
            object[] returnedFieldValuesAsArray = null;
            statementReturnedValues = new object[0];
            int rc = 0;
            GatewayErrorCode ret = GatewayErrorCode.NO_ERRORS;

            int connect = this.ConnectDb(dbDefinition);
            // ConnectDb signals a missing database name with SQL3_ERROR, which ends the call
            // before any connection lookup.
            if (connect == (int)SQLiteErrorCode.SQL3_ERROR)
            {
                rc = (int)SQLiteErrorCode.SQL3_ERROR;
                Logger.Instance.WriteSupportToLog("SQLExecute(): <<<<< no database name given", true);
                return GatewayErrorCode.SQL_EXECUTION_FAILED;
            }

            SQL3Connection sql3Connection = this.ConnectionTbl[dbDefinition.Location];
            rc = this.BeginTransactionIfNeeded(sql3Connection);

            // The returned array must be non-null, since its Length is read next; an empty array
            // leaves statementReturnedValues as the empty array set at the start.
            rc = this.SQLiteLow.LibExecuteStatement(sqlStatement, sql3Connection, true, out returnedFieldValuesAsArray);

            if (returnedFieldValuesAsArray.Length != 0)
            {
                statementReturnedValues = new object[storageAttributes.Length];

                for (int i = 0; i < Math.Min(statementReturnedValues.Length, returnedFieldValuesAsArray.Length); ++i)
                {
                    statementReturnedValues[i] = this.ConvertFundamentalDatatypeValueToGatewayValue(returnedFieldValuesAsArray[i], storageAttributes[i], dbFields[i]);
                    // dbFields must have at least as many entries as the loop runs; each entry is
                    // passed by ref so its storage can be adjusted to the converted value.
                    dbFields[i].Storage = this.computeStorageByTargetFieldAttribute(storageAttributes[i], statementReturnedValues[i], ref dbFields[i]);
                }
            }
            if (rc != (int)SQLiteErrorCode.SQL3_OK)
            {
                ret = GatewayErrorCode.SQL_EXECUTION_FAILED;
            }

            return ret;
        }
        #endregion

        #region DB JOIN CRSR Functions

        /// <summary>
        /// Performs no work and returns NO_ERRORS, as do all the join cursor methods below.
        /// </summary>
        public GatewayErrorCode CrsrPrepareJoin(DB_JOIN_CRSR dbJoinCrsr, DatabaseDefinition dbDefinition)
        {
            GatewayErrorCode retCode = GatewayErrorCode.NO_ERRORS;

            return retCode;
        }

        public GatewayErrorCode CrsrBeginJoin(DB_JOIN_CRSR dbJoinCrsr)
        {
            GatewayErrorCode retCode = GatewayErrorCode.NO_ERRORS;
            return retCode;
        }

        public GatewayErrorCode CrsrOpenJoin(DB_JOIN_CRSR dbJoinCrsr)
        {
            GatewayErrorCode retCode = GatewayErrorCode.NO_ERRORS;
            return retCode;
        }

        public GatewayErrorCode CrsrCloseJoin(DB_JOIN_CRSR dbJoinCrsr)
        {
            GatewayErrorCode retCode = GatewayErrorCode.NO_ERRORS;
            return retCode;
        }

        public GatewayErrorCode CrsrEndJoin(DB_JOIN_CRSR dbJoinCrsr)
        {
            GatewayErrorCode retCode = GatewayErrorCode.NO_ERRORS;
            return retCode;
        }

        public GatewayErrorCode CrsrReleaseJoin(DB_JOIN_CRSR dbJoinCrsr)
        {
            GatewayErrorCode retCode = GatewayErrorCode.NO_ERRORS;
            return retCode;
        }

        public GatewayErrorCode CrsrFetchJoin(DB_JOIN_CRSR dbJoinCrsr)
        {
            GatewayErrorCode retCode = GatewayErrorCode.NO_ERRORS;
            return retCode;
        }

        public GatewayErrorCode CrsrGetCurrJoin(DB_JOIN_CRSR dbJoinCrsr)
        {
            GatewayErrorCode retCode = GatewayErrorCode.NO_ERRORS;
            return retCode;
        }

        public GatewayErrorCode CrsrFetchBLOBsJoin(DB_JOIN_CRSR dbJoinCrsr)
        {
            GatewayErrorCode retCode = GatewayErrorCode.NO_ERRORS;
            return retCode;
        }
        #endregion

        #region Parse

        /// <summary>
        /// Has an empty body; calling it leaves the statement unchanged.
        /// </summary>
        public void Sql3StmtFree(Sql3Stmt sql3Stmt)
        {
        }

        /// <summary>
        /// Returns 0 without reading its arguments.
        /// </summary>
        public int AddForKeys(SQL3Dbd sql3Dbd, List<DataSourceDefinition> referencedDbhVec, DatabaseDefinition dbDefinition)
        {
            return 0;
        }

        /// <summary>
        /// Returns 0 without reading its arguments.
        /// </summary>
        public int AddForKey(SQL3Dbd sql3Dbd, int fkeyidx, List<DataSourceDefinition> referencedDbhVec, DatabaseDefinition dbDefinition)
        {
            return 0;
        }

        #endregion
    }
}
