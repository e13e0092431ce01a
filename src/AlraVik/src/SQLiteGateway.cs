/*
 * Implements opening, closing, fetching and current-row reading for SQLite gateway cursors. Each
 * adapter cursor is looked up in GatewayCursorTbl, and from there in CursorTbl (SQLite cursors),
 * StmtTbl (statements), DbdTbl and ConnectionTbl. CrsrOpen caches ORDER BY text for both
 * directions and picks a "Range" or "Read" cursor slot depending on whether ranges exist. It then
 * either reuses the open cursor or closes its statement and reopens it through RangeOpen,
 * NoStartPosOpen or StartPosOpen. CrsrFetch depends on flags that CrsrOpen and earlier fetches
 * leave on the cursor (DoDummyFetch, DoOpen, IsStartPos, FirstFetchAfterOpen) and on LastPos, the
 * position of the last delivered row. CrsrGetCurr rereads the row at the current position through
 * its own cursor and statements, and each method ends by translating SQLite return codes into
 * GatewayErrorCode values.
 */
using System;
using com.magicsoftware.gatewaytypes;
using util.com.magicsoftware.util;
using com.magicsoftware.util;
using com.magicsoftware.gatewaytypes.data;

namespace AlraVik.src
{
    public partial class SQLiteGateway: ISQLGateway
    {
        // CrsrOpen - open cursor
        // Input:
        // db_crsr - GatewayAdapter cursor

        public GatewayErrorCode CrsrOpen(GatewayAdapterCursor dbCrsr)
        {
            // Every local starts at its neutral value: retcode 0 lets the open paths run, and
            // mgRetcode NO_ERRORS is what the method returns unless the final switch changes it.
            GatewayCursor crsr;
            SQL3Dbd dbd;
            bool dirIsOrig = true; // whether order by is same as original
            // A non-zero StartPosition later selects StartPosOpen over the range or no-position
            // open paths.
            bool posExist = !dbCrsr.Definition.StartPosition.IsZero;
            bool rangeExist = (dbCrsr.Ranges.Count > 0) || (dbCrsr.SqlRng != null);
            // doRanges is not changed after this line. It selects the Range slot over the Read
            // slot using the same test that CrsrFetch and CrsrClose apply, so all three methods
            // reach the same slot.
            bool doRanges = rangeExist; // decide whether we really have a range or a start pos
            int retcode = 0; // return code of the functions
            GatewayErrorCode mgRetcode = GatewayErrorCode.NO_ERRORS;
            SQL3Cursor cursor = null;
            DBKey tempKey = null;
            DBKey savedKey = null;
            SQL3Connection conn = null;
            Sql3Stmt stmt = null;

            // Cleared first so that the positive-ServerErrCode test in the final switch only sees
            // errors raised during this call.
            ServerErrCode = 0;

            // The lookup result is not checked and crsr is dereferenced below, so the adapter
            // cursor must already have an entry in GatewayCursorTbl; the same precondition holds
            // for dbd in DbdTbl.
            GatewayCursorTbl.TryGetValue(dbCrsr, out crsr); // find the gateway cursor entry in list
            Statement = string.Empty;
            DbdTbl.TryGetValue(dbCrsr.Definition.DataSourceDefinition, out dbd);
            conn = ConnectionTbl[dbd.DatabaseName];
            Logger.Instance.WriteSupportToLog(String.Format("CrsrOpen(): >>>>> db = {0}, table = {1}, dir = {2}, dirRev = {3} , rngs = {4}, Range:{5}, Start Pos:{6}", conn.DbName,
                            dbd.FullName, dbCrsr.Definition.Direction, dbCrsr.Definition.IsFlagSet(CursorProperties.kReverseNatural),
                            dbCrsr.Ranges.Count,
                            rangeExist ? "TRUE" : "FALSE",
                            posExist ? "TRUE" : "FALSE"), logSupport: true);

            // dirIsOrig is true when the requested direction agrees with the natural orientation.
            // Ascending without kReverseNatural and descending with it keep true. Ascending with
            // the flag and descending without it give false.
            if (dbCrsr.Definition.Direction == Order.kAscending && dbCrsr.Definition.IsFlagSet(CursorProperties.kReverseNatural))
                dirIsOrig = false;
            if (dbCrsr.Definition.Direction == Order.kDescending && (!dbCrsr.Definition.IsFlagSet(CursorProperties.kReverseNatural)))
                dirIsOrig = false;

            // create an ORDER BY statement if there isn't one

            if (crsr.StmtOrderBy == null)
            {
                if (dbCrsr.Definition.Key == null)
                    tempKey = null;
                else
                    tempKey = dbCrsr.Definition.Key;

                // BuildOrderByStmt writes its result into the shared Statement field through the
                // ref argument, which is why Statement was emptied just before.
                BuildOrderByStmt(dbCrsr, ref Statement, tempKey);

                if (!string.IsNullOrEmpty(Statement))
                {
                    // The generated text follows the requested direction. For an ascending open it
                    // becomes StmtOrderBy and its reversal becomes StmtOrderByRev. For a
                    // descending open the generated text is stored as StmtOrderByRev and its
                    // reversal as StmtOrderBy, so StmtOrderBy always holds the ascending form.
                    if (dbCrsr.Definition.Direction == Order.kAscending)
                    {
                        crsr.StmtOrderBy = Statement;
                        crsr.StmtOrderByRev = SQL3StmtReverseOrder(Statement);
                    }
                    else
                    {
                        crsr.StmtOrderByRev = Statement;
                        crsr.StmtOrderBy = SQL3StmtReverseOrder(Statement);
                    }
                }
            }

            /* get next index and cursor */
            if (doRanges)
            {
                // Sql3CursorAlloc takes the slot index already held by the gateway cursor and
                // returns the index to use in CursorTbl. The result is stored back so that later
                // calls find the same slot.
                crsr.CRange = Sql3CursorAlloc("Range", crsr.CRange);
                cursor = CursorTbl[crsr.CRange];
            }
            else
            {
                crsr.CRead = Sql3CursorAlloc("Read", crsr.CRead);
                cursor = CursorTbl[crsr.CRead];
            }

            // The cursor is reused only when all these tests pass: the cursor kind (range or read)
            // matches, DoOpen is still false, the direction matches the last open, and a start
            // position is given that equals LastPos. Every other combination falls through to a
            // full close and reopen.
            if (doRanges == cursor.IsRange)
            {
                Logger.Instance.WriteDevToLog("CrsrOpen(): ranges are the same");
                // we don't need to prepare if :
                // 1. we have the same statement 
                // 2. the cursor is prepared and already open
                // 3. if we have start pos, cursor was opened with the same pos and dir is the same
                // 4. if we don't have start pos, cursor was opened without pos and dir is the same
                if (!cursor.DoOpen)
                {
                    Logger.Instance.WriteDevToLog("CrsrOpen(): no need to open cursor");
                    if (dirIsOrig == crsr.DirOrig)
                    {
                        Logger.Instance.WriteDevToLog("CrsrOpen(): same direction");
                        if (!dbCrsr.Definition.StartPosition.IsZero)
                        {
                            Logger.Instance.WriteDevToLog("CrsrOpen(): start position exist");
                            if (crsr.LastPos.Equals(dbCrsr.Definition.StartPosition))
                            {
                                Logger.Instance.WriteSupportToLog(String.Format("CrsrOpen(): <<<<< reusing cursor {0}\n", cursor.Name), logSupport: true);
                                // Both dummy-fetch flags are set and the statement is left open as
                                // it is. The next CrsrFetch then reports LastPos as the current
                                // position without reading from SQLite.
                                cursor.DoDummyFetch = true;
                                cursor.DoDummyFetchBlob = true;
                                return mgRetcode;
                            }
                        }
                    }
                }
            }

            // A non-zero result here skips every open path below. When a statement is closed,
            // LibClose overwrites retcode, so a close failure also prevents the reopen.
            retcode = BeginTransactionIfNeeded(conn);

            // close the current cursor if any
            if (cursor.StmtIdx != 9999)
            {
                // Reached only when the cursor's StmtIdx is not 9999. Otherwise stmt stays null,
                // which the is_open log line below allows for.
                stmt = StmtTbl[cursor.StmtIdx];
                if (stmt.IsOpen)
                {
                    retcode = SQLiteLow.LibClose(ConnectionTbl[dbd.DatabaseName], stmt);
                }
            }

            crsr.Rngs = 0;

            // CrsrFetch continues level by level with StartPosReopen only while IsStartPos is
            // true. The flag and level are therefore cleared here before any open path runs.
            cursor.IsStartPos = false;
            cursor.StartPosLevel = 0;
            Logger.Instance.WriteDevToLog(String.Format("CrsrOpen(): is_open - {0}", stmt != null && stmt.IsOpen ? "TRUE":"FALSE"));
            // A freshly opened cursor has DoOpen false. CrsrFetch sets it to true when SQLite
            // reports SQL3_DONE, which blocks reuse at the next open.
            cursor.DoOpen = false;
            cursor.DoDummyFetch = false;
            cursor.DoDummyFetchBlob = false;
            // Stored so that the next CrsrOpen can compare the new direction against this one when
            // deciding whether to reuse the cursor.
            crsr.DirOrig = dirIsOrig;
            
            // FirstFetchAfterOpen is reset when the open goes ahead. In CrsrFetch, the first
            // successful fetch without a start position then only sets the flag. Later fetches
            // compare each row's position with LastPos and skip the row when they are equal.
            if (retcode == 0)
            {
                // we don't want first fetch after open to do fake fetch
                crsr.FirstFetchAfterOpen = false;

                // There are three open paths. No position with ranges goes to RangeOpen. No
                // position and no ranges goes to NoStartPosOpen. A position always goes to
                // StartPosOpen with lastPos false, whether or not ranges exist.
                if (!posExist)
                {
                    if ((dbCrsr.Ranges.Count > 0) || (dbCrsr.SqlRng != null))
                        retcode = RangeOpen(dbCrsr, dirIsOrig);
                    else
                        retcode = NoStartPosOpen(dbCrsr, dirIsOrig);
                }
                else
                // there is a position
                {
                    // When the definition has no key, the gateway's PosKey is lent to it for the
                    // positioned open. The original value, possibly null, is restored right after,
                    // so the adapter's definition is unchanged on return.
                    savedKey = dbCrsr.Definition.Key;
                    if (savedKey == null && crsr.PosKey != null)
                    {
                        dbCrsr.Definition.Key = crsr.PosKey;
                    }
                    retcode = StartPosOpen(dbCrsr, lastPos: false, dirOrig: dirIsOrig);
                    dbCrsr.Definition.Key = savedKey;
                }
            }

            switch (retcode)
            {
                case 0:  // everything ok
                    mgRetcode = GatewayErrorCode.NO_ERRORS; // Supported
                    break;
                // SQL3_DONE from an open path means no row qualifies, which is reported as
                // kEndOfTable.
                case (int)SQLiteErrorCode.SQL3_DONE:
                    mgRetcode = GatewayErrorCode.kEndOfTable; // Supported
                    break;
                default:
                    // Any other code becomes DATABASE_ERROR only when ServerErrCode is positive;
                    // otherwise mgRetcode keeps NO_ERRORS.
                    if (ServerErrCode > 0)
                        mgRetcode = GatewayErrorCode.DATABASE_ERROR;
                    break;
            }

            // The value logged here is the mapped gateway code, not the raw SQLite retcode.
            Logger.Instance.WriteSupportToLog(String.Format("CrsrOpen(): <<<<< retcode = {0}\n", mgRetcode), logSupport: true);
            return mgRetcode;
        }

        // CrsrClose - close cursor
        // Input:
        // dbCsr - GatewayAdapter cursor

        public GatewayErrorCode CrsrClose(GatewayAdapterCursor dbCsr)
        {
            // The SQLite statement is closed only for cursors limited to one record (LimitTo 1);
            // other cursors keep their statements open. retcode is never reassigned, so the method
            // always returns NO_ERRORS.
            GatewayCursor crsr;

            // The same range test as CrsrOpen and CrsrFetch, so the same Range or Read slot is
            // reached.
            bool doRanges = (dbCsr.Ranges.Count > 0) || (dbCsr.SqlRng != null);
            GatewayErrorCode retcode = GatewayErrorCode.NO_ERRORS;

            Logger.Instance.WriteSupportToLog("CrsrClose(): >>>>>", logSupport: true);
            // find the gateway cursor entry in list
            GatewayCursorTbl.TryGetValue(dbCsr, out crsr);
            SQL3Dbd db;
            // If the data source has no DbdTbl entry, nothing is closed and the method still
            // reports success.
            if (DbdTbl.TryGetValue(dbCsr.Definition.DataSourceDefinition, out db))
            {
                SQL3Connection conn = ConnectionTbl[db.DatabaseName];
                if (dbCsr.Definition.LimitTo == 1)
                { // if it is a one record read, close the cursor
                    SQL3Cursor crsrTmp;
                    if (doRanges)
                    {
                        crsr.CRange = Sql3CursorAlloc("Range", crsr.CRange);
                        crsrTmp = CursorTbl[crsr.CRange];
                    }
                    else
                    {
                        crsr.CRead = Sql3CursorAlloc("Read", crsr.CRead);
                        crsrTmp = CursorTbl[crsr.CRead];
                    }
                    // A statement is looked up only when StmtIdx is not 9999.
                    if (crsrTmp.StmtIdx != 9999)
                    {
                        Sql3Stmt stmt1 = StmtTbl[crsrTmp.StmtIdx];
                        if (stmt1.IsOpen)
                        {
                            // The result of LibClose is discarded, so a failing close does not
                            // change the return value.
                            SQLiteLow.LibClose(ConnectionTbl[db.DatabaseName], stmt1);
                        }
                    }
                }
            }
            Logger.Instance.WriteSupportToLog("CrsrClose(): <<<<< retcode = RET_OK\n", logSupport: true);
            return retcode;
        }

        // CrsrFetch - get next record
        // Input:
        // dbCrsr - GatewayAdapter cursor
        // Notes:
        // If there is a start position and the first fetch succeeds, then:
        // reopen the cursor with a 'greater than' or 'less than'
        // fetch again that record. Retcode TableEof if we
        // get the record that we search for a second time.
        public GatewayErrorCode CrsrFetch(GatewayAdapterCursor dbCrsr)
        {
            // Reads the next row into the adapter's buffers and records its position in both
            // CurrentPosition and LastPos. Along the way it handles the dummy fetch left by a
            // reused open, reopens a closed statement at LastPos, skips a repeated row, and
            // restarts after a -2 from LibFetch. When rows run out at one start-position level, it
            // moves on to the next level.
            GatewayCursor crsr;
            int retcode = 0; // return code of the functions
            GatewayErrorCode mgRetcode = GatewayErrorCode.NO_ERRORS;
            SQL3Dbd db = null;
            bool dirIsOrig = true;
            bool rangeExist =  ((dbCrsr.Ranges.Count > 0) || (dbCrsr.SqlRng != null));
            bool posExist = !dbCrsr.Definition.StartPosition.IsZero;
            
            SQL3Cursor cursor = null;
            Sql3Stmt stmt = null;
            SQL3Connection conn = null;
            // tempDbPos receives the position of a freshly fetched row only for the duplicate
            // check against LastPos.
            DbPos tempDbPos = new DbPos(true);
            DBKey savedKey = null;

            // find the gateway cursor entry in list
            GatewayCursorTbl.TryGetValue(dbCrsr, out crsr);
            Logger.Instance.WriteSupportToLog(string.Format("CrsrFetch(): >>>>> lock = {0}", dbCrsr.Definition.IsFlagSet(CursorProperties.kLocateLocked) ? "TRUE" :"FALSE"), logSupport: true);
            // If the data source is not found, conn stays null and is still passed to
            // BeginTransactionIfNeeded and LibErrorhandler below.
            if (DbdTbl.TryGetValue(dbCrsr.Definition.DataSourceDefinition, out db))
                conn = ConnectionTbl[db.DatabaseName];
            ServerErrCode = 0;
            // Both flags are cleared on every call, so DummyFetchWasDone reports only whether this
            // particular call did the dummy fetch.
            crsr.DummyFetchWasDone = false;
            crsr.CheckForModifiedRow = false;
            if (rangeExist)
            {
                crsr.CRange = Sql3CursorAlloc("Range", crsr.CRange);
                cursor = CursorTbl[crsr.CRange];
            }
            else
            {
                crsr.CRead = Sql3CursorAlloc("Read", crsr.CRead);
                cursor = CursorTbl[crsr.CRead];
            }

            // StmtTbl is indexed without the 9999 test used elsewhere, so the chosen cursor must
            // already have a statement.
            stmt = StmtTbl[cursor.StmtIdx];

            // if we need to skip the first fetch
            if (cursor.DoDummyFetch)
            {
                // The dummy fetch is set by CrsrOpen when it reused the cursor. This call returns
                // NO_ERRORS with LastPos as the current position and kFirstFetchAfterOpen set,
                // without touching SQLite. The flag is cleared so only one call is answered this
                // way.
                dbCrsr.Definition.CurrentPosition.Set(crsr.LastPos.Get());
                cursor.DoDummyFetch = false;
                crsr.DummyFetchWasDone = true;
                dbCrsr.Definition.SetFlag(CursorProperties.kFirstFetchAfterOpen);
                Logger.Instance.WriteSupportToLog("CrsrFetch(): <<<<< done dummy fetch\n", logSupport: true);
                return mgRetcode;
            }

            // Same direction test as CrsrOpen, needed here for any reopen that follows.
            if (dbCrsr.Definition.Direction == Order.kAscending && dbCrsr.Definition.IsFlagSet(CursorProperties.kReverseNatural))
                dirIsOrig = false;
            if (dbCrsr.Definition.Direction == Order.kDescending && !dbCrsr.Definition.IsFlagSet(CursorProperties.kReverseNatural))
                dirIsOrig = false;
            // Any value from here is replaced by the fetch below when the statement is closed and
            // gets reopened.
            retcode = BeginTransactionIfNeeded(conn);

            // The reopen passes lastPos true. The fetch right after it consumes the first row of
            // the reopened statement. When that fetch succeeds, the fetch in the next block
            // overwrites crsr.Output with the following row, so only that row is delivered.
            if (!stmt.IsOpen) // if the cursor is closed, its a first fetch, so we need to open
            {
                // for open start pos we those variables to do a custom seek 
                savedKey = dbCrsr.Definition.Key;
                if (savedKey == null && crsr.PosKey != null)
                {
                    dbCrsr.Definition.Key = crsr.PosKey;
                }
                // open cursor with start pos
                retcode = StartPosOpen(dbCrsr, lastPos: true, dirOrig: dirIsOrig);
                // The borrowed PosKey is taken back off the definition, as in CrsrOpen.
                dbCrsr.Definition.Key = savedKey;
                // The cursor is taken again from CursorTbl through the index currently stored in
                // crsr after the reopen.
                if (rangeExist)
                    cursor = CursorTbl[crsr.CRange];
                else
                    cursor = CursorTbl[crsr.CRead];
           
                retcode = SQLiteLow.LibFetch(cursor, crsr.Output);
            }

            // fetch the next row. Execute step may fail if the cursor
            // is closed (e.g.: with with ranges and don't give Record not Found
            if (retcode == 0)
            {
                retcode = SQLiteLow.LibFetch(cursor, crsr.Output);
                // second fetch after open with no start pos
                if (!posExist && retcode == 0)
                {
                    // Only non-Exist cursors opened without a start position get the duplicate
                    // check. For example, if LastPos holds position P and the next row read again
                    // has position P, one more fetch replaces it, so P is not delivered twice.
                    if ((dbCrsr.CursorType != CursorType.Exist))
                    {
                        if (! crsr.FirstFetchAfterOpen)
                        {
                            crsr.FirstFetchAfterOpen = true;
                        }
                        else
                        {
                            BuildDbPos(tempDbPos, dbCrsr, crsr.Output);
                            if (tempDbPos.Equals(crsr.LastPos))
                            {
                                retcode = SQLiteLow.LibFetch(cursor, crsr.Output); // it is OK if this fails
                            }
                        }
                    }
                }

                // reopen from the last position and fetch again
                if (retcode == -2)
                {
                    // After a -2, the last delivered row becomes the adapter's StartPosition,
                    // which stays set after the call. The cursor is reopened there with lastPos
                    // true, and one more fetch decides the result; a second -2 falls to the
                    // default case.
                    dbCrsr.Definition.StartPosition.Set(crsr.LastPos.Get());
                    StartPosOpen(dbCrsr, lastPos: true, dirOrig: dirIsOrig);
                    if (rangeExist)
                        cursor = CursorTbl[crsr.CRange];
                    else
                        cursor = CursorTbl[crsr.CRead];

                    retcode = SQLiteLow.LibFetch(cursor, crsr.Output);
                }

                if (retcode == 0)
                {
                    // Dumps the output sqlda only at Development log level or above, excluding
                    // Basic.
                    if (Logger.Instance.LogLevel >= Logger.LogLevels.Development && Logger.Instance.LogLevel != Logger.LogLevels.Basic)
                        SQLLogging.SQL3LogSqlda(crsr.Output, "crsr->output - output of fetch");

                    // in case of SMARTBLOB, we do a query for each row, so results are not pending
                    // there will be no problem with reopening the table when it is temporary
                    crsr.Output.SQL3SqldaToBuff(dbCrsr);
                    // The order matters: the buffers are filled from crsr.Output, BuildDbPos
                    // derives the position from the same crsr.Output, and LastPos copies it. Later
                    // duplicate checks, reuse decisions and -2 restarts all depend on that
                    // LastPos.
                    crsr.Output.SQL3SqlindToBuff(dbCrsr, isOutput: true);
                    BuildDbPos(dbCrsr.Definition.CurrentPosition, dbCrsr, crsr.Output);
                    crsr.LastPos.Set(dbCrsr.Definition.CurrentPosition.Get());
                    // One-record cursors close their statement right after the row is read, as
                    // CrsrClose also does for LimitTo 1. When retcode is 0, the close result
                    // becomes the fetch result.
                    if (dbCrsr.Definition.LimitTo == 1)
                    {
                        if (retcode == 0)
                            retcode = SQLiteLow.LibClose(ConnectionTbl[db.DatabaseName], stmt);
                        else
                            SQLiteLow.LibClose(ConnectionTbl[db.DatabaseName], stmt);
                    }
                }
                else
                {
                    // Any failed fetch clears the current position, so no stale position is left
                    // on the adapter cursor.
                    dbCrsr.Definition.CurrentPosition.SetZero();
                }
            }

            Logger.Instance.WriteDevToLog(String.Format("CrsrFetch(): sql3Cursor.IsStartPos = {0}", cursor.IsStartPos));
            switch (retcode)
            {
                case 0:  // everything ok
                    mgRetcode = GatewayErrorCode.NO_ERRORS;
                    break;
                case (int)SQLiteErrorCode.SQL3_FULL:
                    mgRetcode =  GatewayErrorCode.DATABASE_ERROR;// Supported
                    LastErr = "SQL3 Gateway: Insufficient Memory Error.";
                    break;
                case (int)SQLiteErrorCode.SQL3_BUSY:
                case (int)SQLiteErrorCode.SQL3_LOCKED:
                    mgRetcode = GatewayErrorCode.GENERAL; // Conflict Error (SQL3 Busy Error)
                    break;
                case (int)SQLiteErrorCode.SQL3_DONE: // no more rows
                    // DoOpen true stops the next CrsrOpen from reusing this exhausted cursor.
                    cursor.DoOpen = true;
                    Logger.Instance.WriteDevToLog("CrsrFetch(): no more records, do_open = TRUE, results pending = FALSE");
                    // A start-position open can have several levels, counted by StrtposCnt.
                    // Running out of rows at one level moves StartPosLevel up and reopens with
                    // StartPosReopen. A successful reopen recurses into CrsrFetch for the row. For
                    // example, with StrtposCnt 3, exhausting level 0 reopens at level 1,
                    // exhausting that reopens at level 2, and exhausting level 2 yields
                    // kEndOfTable.
                    if (cursor.IsStartPos)
                    {
                        Logger.Instance.WriteDevToLog(String.Format("CrsrFetch(): sql3Cursor.StartPosLevel = {0},  crsr.StrtposCnt = {1}",cursor.StartPosLevel, crsr.StrtposCnt));
                        cursor.StartPosLevel = cursor.StartPosLevel + 1;
                        if (cursor.StartPosLevel < crsr.StrtposCnt)
                        {
                            savedKey = dbCrsr.Definition.Key;
                            if (savedKey == null && crsr.PosKey != null)
                            {
                                dbCrsr.Definition.Key = crsr.PosKey;
                            }
                            // The same PosKey lending as in the open paths applies around the
                            // reopen.
                            retcode = StartPosReopen(dbCrsr, dirIsOrig);
                            dbCrsr.Definition.Key = savedKey;
                            if (retcode == 0)
                            {
                                cursor.DoOpen = false;
                                
                                mgRetcode = CrsrFetch(dbCrsr);
                            }
                            else if (retcode == (int)SQLiteErrorCode.SQL3_DONE)
                            {
                                mgRetcode = GatewayErrorCode.kEndOfTable;
                            }
                            else
                            {
                                // A reopen that fails with anything other than SQL3_DONE is
                                // reported as kDataSourceException, not DATABASE_ERROR.
                                mgRetcode = GatewayErrorCode.kDataSourceException;
                            }
                         
                        }
                        else
                        {
                            mgRetcode = GatewayErrorCode.kEndOfTable;
                        }
                    }
                    else
                    {
                        mgRetcode = GatewayErrorCode.kEndOfTable;
                    }
                    break;
                case (int)SQLiteErrorCode.SQL3_ERROR:
                    // Only SQL3_ERROR passes the connection to LibErrorhandler before
                    // DATABASE_ERROR is reported.
                    SQLiteLow.LibErrorhandler(conn);
                    mgRetcode = GatewayErrorCode.DATABASE_ERROR;
                    break;
                default:  // -1 error
                    mgRetcode = GatewayErrorCode.DATABASE_ERROR;
                    break;
            }
            Logger.Instance.WriteSupportToLog(String.Format("CrsrFetch(): <<<<< returnCode = {0}\n", mgRetcode), logSupport: true);
            return mgRetcode;
        }

        // CrsrGetCurr - get current record
        // Input:
        // dbCrsr   - GatewayAdapter cursor
        // Output:
        // output   - retrieved record
        // Notes:
        // It returns the first record it finds. It may change cr_output.
        public GatewayErrorCode CrsrGetCurr(GatewayAdapterCursor dbCrsr)
        {
            // Rereads the row at the adapter's CurrentPosition through the dedicated "Gcurr"
            // cursor and one of two statements, chosen by kLocateLocked. The SELECT is rebuilt and
            // re-prepared only when the statement is unprepared or the key WHERE text changed;
            // otherwise only the parameters are rebound. The row is then copied into the adapter
            // buffers. Prepare failure gives kInternalError, a failed fetch gives
            // kInvalidCursorHandle, and busy or locked server errors give GENERAL.
            GatewayCursor crsr;
            SQL3Dbd db = null;
            int retcode = 0; // return code of the functions
            GatewayErrorCode mgRetcode = GatewayErrorCode.NO_ERRORS;
            SQL3Cursor cursor;
            Sql3Stmt stmt;
            // Starts as true, so a first call, or one without join ranges, treats the cached join
            // text as changed.
            bool statementHasChanged = true; // true if there has been a change in the statement
            SQL3Connection conn = null;
            int numRanges = 0;
            int k;
            bool isOpenTrans = false;
            string stmtExtraTableAlias = null;
            long saveSqln = 0;

            GatewayCursorTbl.TryGetValue(dbCrsr, out crsr); // find the gateway client cursor entry in list
            Logger.Instance.WriteSupportToLog("CrsrGetCurr(): >>>>>", logSupport: true);

            // Both sqldas are created on first use and kept on the gateway cursor for later calls.
            if (crsr.GcurrOutput == null)
                crsr.GcurrOutput = new Sql3Sqldata(this);
            if (crsr.GcurrInput == null)
                crsr.GcurrInput = new Sql3Sqldata(this);
            // db and conn are dereferenced below without checks, so the data source must be
            // registered.
            if (DbdTbl.TryGetValue(dbCrsr.Definition.DataSourceDefinition, out db))
                conn = ConnectionTbl[db.DatabaseName];
            Logger.Instance.WriteSupportToLog(String.Format("CrsrGetCurr(): database = {0}, table name = {1}, lock = {2}",conn.DbName, db.FullName, 
                dbCrsr.Definition.IsFlagSet(CursorProperties.kLocateLocked) ? "TRUE" : "FALSE" ), logSupport: true);

            ServerErrCode = 0;

            // A separate cursor slot and separate statements, so the Range or Read statement that
            // CrsrFetch reads from is not closed or re-prepared here. The row is still read into
            // the shared crsr.Output.
            crsr.CGcurr = Sql3CursorAlloc("Gcurr", crsr.CGcurr);
            cursor = CursorTbl[crsr.CGcurr];
            stmtExtraTableAlias = string.Empty;
            if (dbCrsr.Definition.IsFlagSet(CursorProperties.kLocateLocked))
            {
                crsr.SGCurrlock = Sql3StmtAlloc("sGcurrlock", crsr.SGCurrlock, db.DatabaseName);
                stmt = StmtTbl[crsr.SGCurrlock];
            }
            else
            {
                crsr.SGCurr = Sql3StmtAlloc("sGcurr", crsr.SGCurr, db.DatabaseName);
                stmt = StmtTbl[crsr.SGCurr];
            }
            crsr.CurrPos = dbCrsr.Definition.CurrentPosition;
            retcode = BeginTransactionIfNeeded(conn);
            // When TransToOpen is false after BeginTransactionIfNeeded, isOpenTrans is set, and
            // the statement is closed as soon as the row has been read.
            if (!TransToOpen)
                isOpenTrans = true;

            // Join ranges are built only for Exist cursors with ranges. The returned numRanges
            // sizes the input sqlda and fixes where the position parameters start.
            if (dbCrsr.CursorType == CursorType.Exist && dbCrsr.Ranges.Count > 0)        // if we have ranges or requested an explicit outer join, need to add joins
            {
                if (crsr.OuterJoin || crsr.JoinStmtBuiltWithInnerJoin)
                { 
                    //we don't want the database to be specified in the range
                    k = 0;
                }
                else
                { 
                    // if we don't have an outer join, we want the options feature to have a say
                    k = -1;
                }

               // This change test only decides whether the cached StmtJoinRanges is replaced.
               // statementHasChanged is computed again from the key WHERE text before the prepare
               // decision.
               numRanges = BuildRangesStmt(dbCrsr, true, k);
                // it is possible that we already have a statement, but for a good one it would have returned 0 ranges
                if (! string.IsNullOrEmpty(crsr.StmtJoinRanges))
                    statementHasChanged = (crsr.StmtJoinRanges == Statement ? false : true);
                // we only use the join in the fields, so that we can set the join ranges pointer to NULL anytime
                if (statementHasChanged)
                {
                    crsr.StmtJoinRanges = string.Empty;
                    if (!string.IsNullOrEmpty(Statement))
                        crsr.StmtJoinRanges = Statement;
                }
            }

            // For a table, no WHERE text is built: Statement stays empty and k is 1, the single
            // rowid parameter. For a view, BuildWhereViewStmt writes the key condition into
            // Statement and its return value is used as k.
            Statement = string.Empty;
            if (db.IsView)
                k = BuildWhereViewStmt(dbCrsr, dbCrsr.Definition.CurrentPosition, 0);
            else
                k = 1;

            // For a table, the first call caches an empty StmtWhereKey. Later calls compare empty
            // with empty, find no change, and reuse the prepared statement by rebinding parameters
            // only.
            if (crsr.StmtWhereKey != null)
                statementHasChanged = (crsr.StmtWhereKey == Statement ? false : true);
            else
                statementHasChanged = true;

            if (statementHasChanged)
            {
                crsr.StmtWhereKey = Statement;
            }

            // Re-preparing needs a closed statement and freed sqldas, because both output and
            // input sqldas are reallocated for the new SELECT.
            if ((!stmt.IsPrepared) || statementHasChanged) // need to prepare the statement again
            {
                // we really need to close the statement in this case
                if (stmt.IsOpen)
                {
                    SQLiteLow.LibClose(ConnectionTbl[db.DatabaseName], stmt);
                }
                // free the sqldas if needed
                if (cursor.OutputSqlda != null)
                    cursor.OutputSqlda.SQL3SqldaFree();
                if (cursor.InputSqlda != null)
                    cursor.InputSqlda.SQL3SqldaFree();

                // Views locate the row through the key condition text in StmtWhereKey, with k key
                // parameters plus numRanges range parameters.
                if (db.IsView)
                {
                    // switch the sqldas to the special gcurr sqlda

                    crsr.GcurrOutput.SQL3SqldaAlloc(dbCrsr.Definition.FieldsDefinition.Count);

                    cursor.OutputSqlda = crsr.GcurrOutput;
                    cursor.OutputSqlda.SQL3SqldaCurrOutput(dbCrsr); // value or this cursor shludn't be changed
                    crsr.CheckForModifiedRow = dbCrsr.Definition.IsFlagSet(CursorProperties.kLocateLocked);

                    // The input sqlda is allocated only when there is at least one parameter.
                    if (k + numRanges > 0)
                    {
                        if (crsr.GcurrInput == null)
                            crsr.GcurrInput = new Sql3Sqldata(this);
                        crsr.GcurrInput.SQL3SqldaAlloc(k + numRanges);
                    }

                    cursor.InputSqlda = crsr.GcurrInput;

                    // build up the complicated SELECT statement

                    if (!string.IsNullOrEmpty(crsr.StmtExtraFields))
                    {
                        // Exist cursors select from StmtAllTablesUpdLock and others from
                        // StmtAllTables; extra fields follow the main fields after a comma.
                        if (dbCrsr.CursorType == CursorType.Exist)
                            Statement = string.Format("SELECT {0},{1} FROM {2} WHERE", crsr.StmtFields, crsr.StmtExtraFields, crsr.StmtAllTablesUpdLock);
                        else
                            Statement = string.Format("SELECT {0},{1} FROM {2} WHERE", crsr.StmtFields, crsr.StmtExtraFields, crsr.StmtAllTables);

                    }
                    else
                    {
                        Statement = string.Format("SELECT {0}{1} FROM {2} WHERE", crsr.StmtFields, crsr.StmtExtraFields, crsr.StmtAllTables);
                    }

                    // For Exist cursors, the join ranges and then the join condition are ANDed
                    // with the key condition.
                    if (dbCrsr.CursorType == CursorType.Exist && crsr.StmtJoinRanges != null)
                    {
                        Statement += string.Format(" ({0}) AND ({1})", crsr.StmtJoinRanges, crsr.StmtWhereKey);
                    }
                    else
                    {
                        Statement += string.Format(" ({0})", crsr.StmtWhereKey);
                    }

                    if (dbCrsr.CursorType == CursorType.Exist && crsr.StmtJoinCond != null)
                    {
                        Statement += string.Format(" AND ({0})", crsr.StmtJoinCond);
                    }
                    
                }
                else    // table
                {
                    // Tables locate the row by rowid. The input sqlda gets numRanges + 1 vars, and
                    // the last var, at index numRanges, is marked by SQL3SqlvarTid. For example,
                    // with 2 ranges there are 3 vars and var 2 carries the rowid.
                    if (dbCrsr.CursorType == CursorType.Exist)
                        crsr.GcurrOutput.SQL3SqldaAlloc(dbCrsr.Definition.FieldsDefinition.Count);
                    else
                        crsr.GcurrOutput.SQL3SqldaAlloc(dbCrsr.Definition.FieldsDefinition.Count);
                    cursor.OutputSqlda = crsr.GcurrOutput;
                    cursor.OutputSqlda.SQL3SqldaCurrOutput(dbCrsr);
                    crsr.GcurrInput.SQL3SqldaAlloc(numRanges + 1);
                    cursor.InputSqlda = crsr.GcurrInput;
                    cursor.InputSqlda.SqlVars[numRanges].SQL3SqlvarTid();
                    // build up the complicated SELECT statement
                    if (dbCrsr.CursorType == CursorType.Exist)
                    {
                        // For Exist cursors the rowid is qualified with the first DbhPrefix entry
                        // followed by a dot, since the FROM list can name several tables.
                        stmtExtraTableAlias = string.Format("{0}.",crsr.DbhPrefix[0]);
                    }
                    if (!string.IsNullOrEmpty(crsr.StmtExtraFields))
                    {
                        if (dbCrsr.CursorType == CursorType.Exist)
                            Statement = string.Format("SELECT {0},{1} FROM {2} WHERE", crsr.StmtFields, crsr.StmtExtraFields, crsr.StmtAllTablesUpdLock);
                        else
                            Statement = string.Format("SELECT {0},{1} FROM {2} WHERE", crsr.StmtFields, crsr.StmtExtraFields, crsr.StmtAllTables);
                    }
                    else
                    {
                        Statement = string.Format("SELECT {0} FROM {1} WHERE",crsr.StmtFields,crsr.StmtAllTables, stmtExtraTableAlias);
                    }

                    if (dbCrsr.CursorType == CursorType.Exist && crsr.StmtJoinRanges != null)
                    {   
                        // The rowid placeholder comes after the join-range text, matching the
                        // sqlda layout of range vars first and the rowid var last.
                        Statement += string.Format(" ({0}) AND {1}rowid = ?",crsr.StmtJoinRanges,stmtExtraTableAlias);
                    }
                    else
                    {
                        Statement += string.Format(" {0}rowid = ?", stmtExtraTableAlias);
                    }

                    if (dbCrsr.CursorType == CursorType.Exist && crsr.StmtJoinCond != null)
                    { 
                        Statement += string.Format(" AND ({0})", crsr.StmtJoinCond);
                    }

                }

                // we don't want to set statment twice 
                //(only if its used, if not we made a mistake with logic in creating statements)

                if ((!stmt.IsPrepared) || statementHasChanged)
                {
                    stmt.Buf = Statement;
                }

                // Links the Gcurr cursor to the statement just chosen, so the prepare and the
                // fetch below use it.
                cursor.StmtIdx = stmt.Idx;
                cursor.InputSqlda = crsr.GcurrInput;    // always use the simple one for GetCurr!

                // Ranges are bound first, and then the position values from CurrentPosition are
                // bound starting at index numRanges. This branch passes false as the last
                // argument, while the reuse branch passes true.
                if (numRanges>0)
                    cursor.InputSqlda.SQL3SqldaRange(dbCrsr, 1, false);
                cursor.InputSqlda.SQL3SqldaFromDbpos(dbCrsr, numRanges, dbCrsr.Definition.CurrentPosition, false, false);
                retcode = SQLiteLow.LibPrepare(ConnectionTbl[db.DatabaseName], stmt, cursor);
            }
            else
            {
                // On reuse only parameters are rebound, and a prepare is still needed when the
                // statement has been closed, for example by the isOpenTrans close of an earlier
                // call.
                if (numRanges>0)
                    cursor.InputSqlda.SQL3SqldaRange(dbCrsr, 1, true);
                cursor.InputSqlda.SQL3SqldaFromDbpos(dbCrsr, numRanges, dbCrsr.Definition.CurrentPosition, false, true);
                if (!stmt.IsOpen)
                {
                    retcode = SQLiteLow.LibPrepare(ConnectionTbl[db.DatabaseName], stmt, cursor);
                }
            }

            // The change count from the execute is not used afterwards.
            int changes = 0;
            if (retcode == 0) // continue only if prepare went ok
            {
                // StmtIdx is set again from the locked or unlocked index so the cursor points at
                // the statement that is executed.
                if (dbCrsr.Definition.IsFlagSet(CursorProperties.kLocateLocked))
                {
                    cursor.StmtIdx = crsr.SGCurrlock;
                }
                else
                {
                    cursor.StmtIdx = crsr.SGCurr;
                }

                retcode = SQLiteLow.LibExecuteWithParams(cursor.InputSqlda, stmt, ConnectionTbl[db.DatabaseName],out changes, DatabaseOperations.ExecuteRangeFetch);

                if (Logger.Instance.LogLevel >= Logger.LogLevels.Support)
                {
                    // The statement text with values filled in is built only for Support-level
                    // logging.
                    SQL3StmtBuildWithValues(stmt.Buf, dbCrsr.Definition.DataSourceDefinition, cursor.InputSqlda, stmt, isClientCursor:false);
                    Logger.Instance.WriteSupportToLog(String.Format("\tSTMT: {0}",stmt.StmtWithValues), logSupport: true);
                }
            }
            else
            {
                // When the prepare fails, the execute is skipped and kInternalError is returned.
                mgRetcode = GatewayErrorCode.kInternalError;
            }

            if (retcode == 0)
            {
                if (!db.IsView)
                {
                    // For tables, Output.Sqln temporarily takes the Gcurr output count while the
                    // row is fetched into crsr.Output. It is restored afterwards so CrsrFetch sees
                    // its own count.
                    saveSqln=crsr.Output.Sqln;
                    crsr.Output.Sqln = cursor.OutputSqlda.Sqln;
                }
                retcode = SQLiteLow.LibFetch(cursor, crsr.Output);
                if (!db.IsView)
                {
                    crsr.Output.Sqln = (int)saveSqln;
                }
                // A fetch that returns no row closes the statement and reports
                // kInvalidCursorHandle.
                if (retcode != 0)
                {
                    SQLiteLow.LibClose(ConnectionTbl[db.DatabaseName], stmt);
                    mgRetcode = GatewayErrorCode.kInvalidCursorHandle;
                }
                if (retcode == 0)
                {
                    crsr.Output.SQL3SqldaToBuff(dbCrsr);
                    crsr.Output.SQL3SqlindToBuff(dbCrsr, isOutput: true);
                }
                if (isOpenTrans)//if we want to commit immediately
                {
                    if (stmt.IsOpen)
                    {
                        // in case of SMARTBLOB, we do a query for each row, so results are not pending
                        // there will be no problem with reopening the table when it is temporary
                        retcode = SQLiteLow.LibClose(ConnectionTbl[db.DatabaseName], stmt);
                    }
                }
            }
            else
            {
                // When the execute fails, the statement is closed if it is still open. mgRetcode
                // keeps its value unless the busy or locked test below applies.
                if (stmt.IsOpen)
                {
                    retcode = SQLiteLow.LibClose(ConnectionTbl[db.DatabaseName], stmt);
                }
            }
            // Busy or locked server errors override any earlier mapping with GENERAL.
            if (ServerErrCode == (int)SQLiteErrorCode.SQL3_BUSY || ServerErrCode == (int)SQLiteErrorCode.SQL3_LOCKED) 
                mgRetcode = GatewayErrorCode.GENERAL;
            if (Logger.Instance.LogLevel >= Logger.LogLevels.Development  && Logger.Instance.LogLevel != Logger.LogLevels.Basic &&retcode==0)
                SQLLogging.SQL3LogSqlda(crsr.Output, " output sqlda for get current");
            Logger.Instance.WriteSupportToLog(String.Format("CrsrGetCurr(): <<<<< returnCode = {0}\n", mgRetcode), logSupport: true);
            return mgRetcode;
        }

        /// <summary>
        /// Reports NO_ERRORS without using the cursor.
        /// </summary>
        public GatewayErrorCode CrsrKeyChk(GatewayAdapterCursor db_crsr)
        {
            return GatewayErrorCode.NO_ERRORS;
        }


    }



}
