using com.magicsoftware.gatewaytypes;
using com.magicsoftware.gatewaytypes.data;
using com.magicsoftware.util;
using System;
using System.Collections.Generic;
using util.com.magicsoftware.util;

namespace AlraVik.src
{
    public partial class SQLiteGateway : ISQLGateway
    {
        /// <summary>
        /// build a dbpos in a buffer out of an sqlda, done in  db field order
        /// </summary>
        /// <param name="dbPos">the dbpos to set</param>
        /// <param name="dbCrsr">cursor/row</param>
        /// <param name="magicKey">used in inserts in case magickey field included</param>
        /// <param name="isInsert">the row about to be inserted/not</param>
        public void SQL3DbposBuildFromBuf(DbPos dbPos, GatewayAdapterCursor dbCrsr, long magicKey, bool isInsert)
        {
            GatewayCursor gCrsrData;
            SQL3Dbd sql3Dbd;
            object data = null;

            Logger.Instance.WriteDevToLog("DbposBuildFromBuf(): >>>>>");

            DataSourceDefinition dbh = dbCrsr.Definition.DataSourceDefinition;
            DBKey key = null;
            DBSegment segment = null;
            DBField fld = null;
            int seg_idx = 0;
            int pos = 0;
            short slen = 0;
            bool checkForNull;
            string strDateVal = string.Empty;
            string dbTypeConvertedVal = string.Empty;
            string dbSize = string.Empty;
            string strOrigVal = string.Empty;
            DateType datypei;
            int qdts;
            TypeAffinity physTypeI;
            Sql3Type dbTypei;
            string strZeroDate = string.Empty;

            // The cursor must already be prepared and its table open. These lookups are not
            // checked, and a missing entry fails on the next lines.
            GatewayCursorTbl.TryGetValue(dbCrsr, out gCrsrData);
            DbdTbl.TryGetValue(dbh, out sql3Dbd);

            // The dbpos is laid out one segment after another: a 2-byte length, then a slot of
            // that many bytes. A NULL segment is just a length of 0. Example: an Alpha 10 segment
            // and a number segment of length 4 take 2+10+2+4 = 18 bytes.
            byte[] dbpos_buf = new byte[sql3Dbd.posLen];
            int pos_len = sql3Dbd.posLen;

            // Only a view with a position key builds a dbpos here. In every other case dbPos is
            // left as it was.
            if (gCrsrData.PosKey != null)
            {
                if (sql3Dbd.IsView)
                {
                    key = gCrsrData.PosKey;

                    // build array of which dbpos segments are part of the dbpos
                    if (gCrsrData.KeyArray == null)
                        Sql3MakeDbpoSegArray(dbCrsr);

                    for (seg_idx = 0; seg_idx < key.Segments.Count; seg_idx++)
                    {
                        segment = key.Segments[seg_idx];
                        fld = segment.Field;
                        checkForNull = false;
                        object tempData = null;
                        

                        // Cursor fields take their value from the current record. Other position
                        // key fields come from the extra output vars fetched with the row.
                        if (Sql3IsDbCrsrField(dbCrsr, fld))
                        {
                            checkForNull = true;

                            if (dbCrsr.Definition.DifferentialUpdate[gCrsrData.KeyArray[seg_idx]] && !isInsert)
                            {
                                tempData = dbCrsr.OldRecord.GetValue(gCrsrData.KeyArray[seg_idx]);
                                data = dbCrsr.CurrentRecord.GetValue(gCrsrData.KeyArray[seg_idx]);
                                Sql3GetType(dbh, fld, out strDateVal, out qdts, out dbTypei, out datypei, out strOrigVal, false, true, out physTypeI);
                            }
                            else
                            {
                                data = dbCrsr.CurrentRecord.GetValue(gCrsrData.KeyArray[seg_idx]);
                            }
                        }
                        else   // field external to DBcursor. hence from the data in the DBsqlda output from the QDBC operation
                            data = gCrsrData.Output.SqlVars[gCrsrData.KeyArray[seg_idx]].SqlData;

                        // if this is an insert and this field from the buffer is an autoincrement then place in last_ai_value
                        if (segment.Field == sql3Dbd.identityFld && isInsert == true)
                            Sql3GetNewIdentity(dbCrsr, (string)data, segment.Field, segment.Field.Length);

                        if( Logger.Instance.LogLevel >= Logger.LogLevels.Development )
                        {
                            Logger.Instance.WriteDevToLog(String.Format("SQL3DbposBuildFromBuf(): using field {0}", dbCrsr.GetFieldIndex(segment.Field)));
                            if( fld.IsNumber() )
                            {
                                // This is for development logging only. Number data must parse as
                                // Int16 or Int64 here, or Parse throws.
                                if( fld.StorageFldSize() == 2 )
                                {
                                    Int16 valueInt16 = Int16.Parse(data.ToString());
                                    Logger.Instance.WriteDevToLog(String.Format("SQL3DbposBuildFromBuf(): data = {0}", valueInt16));
                                }
                                else
                                {
                                    Int64 valueInt64 = Int64.Parse(data.ToString());
                                    Logger.Instance.WriteDevToLog(String.Format("SQL3DbposBuildFromBuf(): data = {0}", valueInt64));
                                }
                            }
                            else
                                Logger.Instance.WriteDevToLog(String.Format("SQL3DbposBuildFromBuf(): data = {0}", data));
                        }

                        // Only cursor fields can be written as NULL. Values taken from the output
                        // sqlda always fill their whole slot.
                        if (checkForNull && dbCrsr.CurrentRecord.IsNull(gCrsrData.KeyArray[seg_idx]))
                        {
                            slen = 0;
                            CopyBytes(BitConverter.GetBytes(slen), dbpos_buf, pos);
                            pos += 2;
                            Logger.Instance.WriteDevToLog(String.Format("SQL3DbposBuildFromBuf(): NULL dbpos field {0}, slen = {1}, psize = {2}",
                                  gCrsrData.KeyArray[seg_idx], slen, pos));
                        }
                        else
                        {
                            // set the length of the data from the segment length or if a DBFLD then the field size - dbpos is alway maxlength
                            if (!fld.DefaultStorage)
                                slen = (short)segment.Field.Length;
                            else
                                slen = (short)fld.Length;

                            // Dates and times kept as database dates get a fixed text width: 19
                            // for a full date and time, 10 for a date alone.
                            if( (fld.Storage == FldStorage.FLD_DATETIME && Sql3DateType(dbh, fld) != DateType.DATE_TO_SQLCHAR) ||
                                (fld.Storage == FldStorage.FLD_TIME && Sql3DateType(dbh, fld) == DateType.DATE_TO_DATE) )
                            {
                                if( fld.PartOfDateTime > 0 || fld.DbType != null && fld.DbType == "DATETIME" )
                                    slen = 19;
                                else
                                    slen = 10;

                                if (fld.Storage == FldStorage.FLD_DATETIME)
                                    Sql3DateToInternal((string)data, out dbTypeConvertedVal, fld.Length);
                                else
                                    Sql3TimeToInternal((string)data, out dbTypeConvertedVal);
                                data = dbTypeConvertedVal;

                                CopyBytes(BitConverter.GetBytes(slen), dbpos_buf, pos);
                                pos += 2;
                                byte[] bytes = ConvertBytes(dbTypeConvertedVal);
                                CopyBytes(bytes, dbpos_buf, pos);
                            }
                            else if(fld.Storage == FldStorage.FLD_TIME && Sql3DateType(dbh, fld) == DateType.DATE_TO_DATE)
                            {
                                Sql3DateToInternal((string)data, out dbTypeConvertedVal, fld.Length);
                                slen = 19;
                                CopyBytes(BitConverter.GetBytes(slen), dbpos_buf, pos);
                                pos += 2;
                                byte[] bytes = ConvertBytes(dbTypeConvertedVal);
                                CopyBytes(bytes, dbpos_buf, pos);
                            }
                            else
                            {
                                // An ALPHA_LSTRING segment reserves one byte more than the field
                                // length.
                                if (fld.Storage == FldStorage.ALPHA_LSTRING)
                                    slen++;
                                byte[] bytes = ConvertBytes(slen);
                                CopyBytes(bytes, dbpos_buf, pos);
                                pos += 2;
                                // A MAGICKEY segment stores the magicKey argument rather than the
                                // buffer value, so an insert can record the key it just made.
                                if (Sql3FieldInfoFlag(dbh, segment.Field, "MAGICKEY"))
                                {
                                    bytes = ConvertBytes(magicKey);
                                    CopyBytes(bytes, dbpos_buf, pos);
                                }
                                else
                                {
                                    bytes = ConvertBytes(data);
                                    CopyBytes(bytes, dbpos_buf, pos);
                                }
                            }
                            // Each slot is always slen bytes wide, whatever number of bytes was
                            // copied into it. This keeps every dbpos of the view in the same
                            // layout.
                            pos += slen;

                            Logger.Instance.WriteDevToLog(String.Format("SQL3DbposBuildFromBuf(): NON NULL dbpos field {0}, slen = {1}, psize = {2}",
                                gCrsrData.KeyArray[seg_idx], slen, pos));
                        }
                    }

                    if (isInsert == true && gCrsrData.CInsert != 9999)
                    {
                        SQL3Cursor insertCrsrData = CursorTbl[gCrsrData.CInsert];
                    }

                    Logger.Instance.WriteDevToLog(String.Format("SQL3DbposBuildFromBuf(): Setting Dbpos,length - {0}", pos));
                    dbPos.Set(dbpos_buf);
                }
                else
                    Logger.Instance.WriteDevToLog("SQL3DbposBuildFromBuf(): THIS MESSAGE SHOULD NOT BE PRINTED");
            }
            Logger.Instance.WriteDevToLog("SQL3DbposBuildFromBuf(): <<<<<");
        }

        /// <summary>
        /// Gets the index of a field in an array of field of a dbCrsr
        /// Used when building sqldas and dbpos's
        /// </summary>
        /// <param name="dbCrsr">cursor/row</param>
        /// <param name="fld">pointer the field</param>
        /// <returns>field's position in dbCrsr, or 9999</returns>
        public int Sql3GetDbCrsrIndex(GatewayAdapterCursor dbCrsr, DBField fld)
        {
            int retVal = 0;

            Logger.Instance.WriteDevToLog(String.Format("Sql3GetDbCrsrIndex(): >>>>> fldName = {0}, dbCrsr.Definition.FieldsDefinition.Count = {1}",
                                      fld.DbName, dbCrsr.Definition.FieldsDefinition.Count));

            for (retVal = 0; retVal < dbCrsr.Definition.FieldsDefinition.Count; retVal++)
            {
                if (dbCrsr.Definition.FieldsDefinition[retVal] == fld)
                    break;
            }

            // 9999 is the "not in this cursor" result, the same mark used for unallocated
            // statement slots.
            if (retVal == dbCrsr.Definition.FieldsDefinition.Count)
                retVal = 9999;

            Logger.Instance.WriteDevToLog(String.Format("Sql3GetDbCrsrIndex(): <<<<< returning  {0}", retVal));
            return retVal;
        }

        /// <summary>
        /// Create an array of indices for the pointers to the fields in a dbCrsr that make up the key
        /// and indices referring to fields in an output sqlda that make up the key.
        /// The SELECT that gets the key is
        /// SELECT keyfields ( unkeyfields in the case of a view cursor/row)
        /// Also used in inserts to work out the field "position" in the buffer ( both in internal and
        /// human readable format)
        /// </summary>
        /// <param name="dbCrsr">cursor/row</param>
        /// <returns>the array</returns>
        public List<int> Sql3MakeDbpoSegArray(GatewayAdapterCursor dbCrsr)
        {
            GatewayCursor gCrsrData;
            int i = 0;
            GatewayCursorTbl.TryGetValue(dbCrsr, out gCrsrData);
            DBKey poskey = gCrsrData.PosKey;
            // Position key fields outside the cursor are read from the output sqlda, after the
            // cursor's fields and the extra sort key fields. Example: 5 fields and 2 extra sort
            // key fields give the first such segment index 7.
            int f_index = dbCrsr.Definition.FieldsDefinition.Count + gCrsrData.XtraSortkeyCnt;

            Logger.Instance.WriteDevToLog(String.Format("Sql3MakeDbpoSegArray(): >>>>> segs - {0}",
                poskey.Segments.Count));

            // The list is built once per cursor. Later calls return the cached list unchanged.
            if (gCrsrData.KeyArray == null)
            {
                gCrsrData.KeyArray = new List<int>();
                for (i = 0; i < poskey.Segments.Count; i++)
                {
                    DBField fld = poskey.Segments[i].Field;
                    if (Sql3IsDbCrsrField(dbCrsr, fld))  // if it is one of the fields for this dbCrsr
                        gCrsrData.KeyArray.Add(Sql3GetDbCrsrIndex(dbCrsr, fld));
                    else  // it is a magickey ref. add the field from the sqlda
                        gCrsrData.KeyArray.Add(f_index++);
                }
            }

            Logger.Instance.WriteDevToLog("Sql3MakeDbpoSegArray(): <<<<< ");
            return gCrsrData.KeyArray;
        }

        /// <summary>
        /// not needed in QDBC SQLite       
        /// </summary>
        public int Sql3ResizeBufferForCrsr(GatewayAdapterCursor db_crsr)
        {
            return 0;
        }

        /// <summary>
        /// Return the value of the info parameter that is part of the DatabaseInfo property of a field
        /// These properties are mostly legacy but are used for Oracle field definitions.
        /// </summary>
        /// <param name="dbh">database handler</param>
        /// <param name="fld">pointer to the field</param>
        /// <param name="param">the parameter</param>
        /// <returns>the translated boolean (TRUE/FALSE) value of the parameter</returns>
        public bool Sql3FieldInfoFlag(DataSourceDefinition dbh, DBField fld, string param)
        {
            bool ret_val = false;
            if (fld.DbInfo != null && !fld.DbInfo.Equals(""))
            {
                string info = fld.DbInfo;
                string value;
                CheckDatabaseInfoFlag(info, param, out value);
                // Only Y or y gives true. A missing, empty or other value gives false.
                if (value != null && !value.Equals(""))
                {
                    if (value.Equals("Y") || value.Equals("y"))
                        ret_val = true;
                    else
                        ret_val = false;
                }
            }
            return ret_val;
        }

        /// <summary>
        /// Key is the sort key
        /// </summary>
        /// <param name="dbCrsr">cursor/row</param>
        /// <param name="lastPos">if last pos required</param>
        public int Sql3GetKeyForStartPos(GatewayAdapterCursor dbCrsr, bool lastPos)
        {
            GatewayCursor gCrsrData;
            SQL3Dbd sql3Dbd;
            int mainRet = 0;
            int inputIdx = 0;
            SQL3Cursor pSQL3Cursor;
            Sql3Stmt pSQL3Stmt = null;
            DBKey sortkey = null;
            DBKey poskey = null;
            bool keyIsUnique = false;
            bool keyIsNullable = false;
            SQL3Connection connection = null;
            int ret_val = 0;
            int endvar = 0;
            int nNullVars = 0;
            int nullSegsCnt = 0;
            string viewOrZero = "";
            String prefix = String.Empty;

            GatewayCursorTbl.TryGetValue(dbCrsr, out gCrsrData);
            DbdTbl.TryGetValue(dbCrsr.Definition.DataSourceDefinition, out sql3Dbd);
            connection = ConnectionTbl[sql3Dbd.DatabaseName];

            Logger.Instance.WriteDevToLog(String.Format("Sql3GetKeyForStartPos(): >>>>> database = {0}, table name = {1}, last_pos = {2}",
                connection.DbName, sql3Dbd.FullName, lastPos));

            /* allocate a cursor entry */
            gCrsrData.CGkey = Sql3CursorAlloc("Gkey", gCrsrData.CGkey);
            pSQL3Cursor = CursorTbl[gCrsrData.CGkey];

            if (gCrsrData.PosKey != null)
            {
                poskey = gCrsrData.PosKey;
                endvar = gCrsrData.PosKey.Segments.Count;
            }

            if (dbCrsr.CursorType == CursorType.Exist)
                prefix += String.Format("{0}.", gCrsrData.DbhPrefix[0]);
            else
                prefix += String.Format("{0}", viewOrZero);
            
            // The key sqlda stays on the cursor and is emptied and refilled on each call.
            if (gCrsrData.Key != null)
                gCrsrData.Key.SQL3SqldaFree();
            else
                gCrsrData.Key = new Sql3Sqldata(this);

            /* build the output sqlda to get the keys from the database */
            if (dbCrsr.Definition.Key != null)
            {
                sortkey = dbCrsr.Definition.Key;
                keyIsUnique = sortkey.CheckMask(KeyMasks.KEY_UNIQUE);
                keyIsNullable = CheckKeyNullable(dbCrsr, true);

                if (!sql3Dbd.IsView)
                {
                    // A unique, non-nullable sort key fixes one row by itself. Otherwise a table
                    // gets one more var, and a view adds its position key segments, which are
                    // counted in nNullVars as not fetched.
                    if (keyIsUnique == true && keyIsNullable == false)
                        gCrsrData.Key.SQL3SqldaAlloc(sortkey.Segments.Count);
                    else
                        gCrsrData.Key.SQL3SqldaAlloc(sortkey.Segments.Count + 1);
                }
                else  // it's a view
                {
                    if (keyIsUnique == true && keyIsNullable == false)
                        gCrsrData.Key.SQL3SqldaAlloc(sortkey.Segments.Count);
                    else
                        if (keyIsUnique == true)
                    {
                        if (sortkey == poskey)
                            gCrsrData.Key.SQL3SqldaAlloc(sortkey.Segments.Count);
                        else
                        {
                            gCrsrData.Key.SQL3SqldaAlloc(sortkey.Segments.Count + poskey.Segments.Count);
                            nNullVars = poskey.Segments.Count;
                        }
                    }
                    else
                    {
                        gCrsrData.Key.SQL3SqldaAlloc(sortkey.Segments.Count + poskey.Segments.Count);
                        nNullVars = poskey.Segments.Count;
                    }
                }
            }
            else    // no sortkey
            {
                // With no sort key, only the position key is read, so PosKey must be set.
                gCrsrData.Key.SQL3SqldaAlloc(poskey.Segments.Count);
                nNullVars = poskey.Segments.Count;
            }
            Logger.Instance.WriteDevToLog(String.Format("Sql3GetKeyForStartPos(): view = {0}, poskey = {1}, sortkey = {2}",
                sql3Dbd.IsView == true ? "TRUE" : "FALSE", poskey != null ? poskey.KeyDBName : "null",
                sortkey != null ? sortkey.KeyDBName : "null"));

            // The else branch runs no query. It is taken only for a view whose cursor has neither
            // a sort key nor a position key.
            if (sql3Dbd.IsView == false || poskey != sortkey || dbCrsr.Definition.Key != null)
            {
                SQL3SqldaGetKey(dbCrsr, sortkey, gCrsrData.Key.SqlVars, false);
                BuildKeyFieldListStmt(dbCrsr, out this.Statement, sortkey, false);
                gCrsrData.StmtKeyFields = string.Empty;
                gCrsrData.StmtKeyFields = this.Statement;
                gCrsrData.SGKey = Sql3StmtAlloc("sGkey", gCrsrData.SGKey, sql3Dbd.DatabaseName);
                pSQL3Stmt = StmtTbl[gCrsrData.SGKey];

                /* build the sql to get the cursor and the output sqlda for the sortkeys */
                if (sql3Dbd.IsView)
                {
                    gCrsrData.StmtWhereKey = string.Empty;
                    this.Statement = string.Empty;

                    if (lastPos)
                        inputIdx = BuildWhereViewStmt(dbCrsr, gCrsrData.LastPos, 0);
                    else
                        inputIdx = BuildWhereViewStmt(dbCrsr, dbCrsr.Definition.StartPosition, 0);

                    gCrsrData.StmtWhereKey = this.Statement;
                    // For a view, the start row is selected by its position key values. The join
                    // ranges come before that condition in WHERE, so their params are bound first.
                    this.Statement = string.Format("SELECT {0} FROM {1} WHERE", gCrsrData.StmtKeyFields, gCrsrData.StmtAllTables);

                    if( dbCrsr.CursorType == CursorType.Exist
                       && string.IsNullOrEmpty(gCrsrData.StmtJoinRanges)==false)
                        this.Statement += string.Format(" {0} AND ({1})", gCrsrData.StmtJoinRanges,
                            gCrsrData.StmtWhereKey);
                    else
                        this.Statement += string.Format(" ({0})", gCrsrData.StmtWhereKey);

                    if (dbCrsr.CursorType == CursorType.Exist 
                        && string.IsNullOrEmpty(gCrsrData.StmtJoinCond)==false)
                        this.Statement += string.Format(" AND ({0})", gCrsrData.StmtJoinCond);
                }
                else  // not a view
                {
                    // A table's start row is selected by rowid, which takes a single param.
                    string wherefld = String.Format("{0}{1}", prefix, "rowid");
                    if (dbCrsr.CursorType == CursorType.Exist && !String.IsNullOrEmpty(gCrsrData.StmtJoinCond))
                        this.Statement = String.Format("SELECT {0} FROM {1} WHERE {2} = ? AND {3}", gCrsrData.StmtKeyFields,
                           gCrsrData.StmtAllTables, wherefld, gCrsrData.StmtJoinCond);
                    else
                        this.Statement = String.Format("SELECT {0} FROM {1} WHERE {2} = ?", gCrsrData.StmtKeyFields,
                            gCrsrData.StmtAllTables, wherefld);
                    if (dbCrsr.CursorType == CursorType.Exist && string.IsNullOrEmpty(gCrsrData.StmtJoinRanges)==false)
                        this.Statement += string.Format(" AND ({0})", gCrsrData.StmtJoinRanges);
                    inputIdx++;
                }
                pSQL3Stmt.Buf = this.Statement;
                pSQL3Cursor.StmtIdx = pSQL3Stmt.Idx;
                pSQL3Cursor.OutputSqlda = gCrsrData.Key;

                int joinRngs = gCrsrData.JoinRngs;
                if (pSQL3Cursor.InputSqlda != null)
                    pSQL3Cursor.InputSqlda.SQL3SqldaFree();
                else
                    pSQL3Cursor.InputSqlda = new Sql3Sqldata(this);


                // Params must follow the placeholder order. For a view, ranges come first and
                // dbpos values start at index joinRngs. For a table with ranges, the rowid comes
                // first and the ranges start at index 1.
                if (inputIdx + joinRngs > 0)
                {
                    if (sql3Dbd.IsView)
                    {
                        // NULL segments of the dbpos take no input var, so they are subtracted
                        // from the count.
                        nullSegsCnt = Sql3NullSegsCountInDbpos(dbCrsr, lastPos ? gCrsrData.LastPos : dbCrsr.Definition.StartPosition);
                        if (lastPos)
                            endvar -= nullSegsCnt;
                        else
                            endvar -= nullSegsCnt;

                        pSQL3Cursor.InputSqlda.SQL3SqldaAlloc(endvar + joinRngs);

                        if (joinRngs != 0)
                        {
                            bool outerJoin = gCrsrData.OuterJoin;
                            inputIdx = pSQL3Cursor.InputSqlda.SQL3SqldaRange(dbCrsr, 1, false);
                        }

                        if (lastPos)
                            inputIdx = pSQL3Cursor.InputSqlda.SQL3SqldaFromDbpos(dbCrsr, joinRngs, gCrsrData.LastPos, false, false);
                        else
                            inputIdx = pSQL3Cursor.InputSqlda.SQL3SqldaFromDbpos(dbCrsr, joinRngs, dbCrsr.Definition.StartPosition, false, false);
                    }
                    else if (dbCrsr.CursorType == CursorType.Exist && string.IsNullOrEmpty(gCrsrData.StmtJoinRanges)==false)
                    {
                        pSQL3Cursor.InputSqlda.SQL3SqldaAlloc(1 + gCrsrData.JoinRngs);
                        if( lastPos )
                            inputIdx = pSQL3Cursor.InputSqlda.SQL3SqldaFromDbpos(dbCrsr, 0, gCrsrData.LastPos, false, false);
                        else
                            inputIdx = pSQL3Cursor.InputSqlda.SQL3SqldaFromDbpos(dbCrsr, 0, dbCrsr.Definition.StartPosition, false, false);

                        if (gCrsrData.JoinRngs > 0)
                            inputIdx = pSQL3Cursor.InputSqlda.SQL3SqldaRange(dbCrsr, 1, false);
                    }
                    else
                    {
                        pSQL3Cursor.InputSqlda.SQL3SqldaAlloc(joinRngs + 1);
                        if( joinRngs > 0)
                            inputIdx = pSQL3Cursor.InputSqlda.SQL3SqldaRange(dbCrsr, 1, false);
                        if (lastPos)
                            inputIdx = pSQL3Cursor.InputSqlda.SQL3SqldaFromDbpos(dbCrsr, joinRngs, gCrsrData.LastPos, false, false);
                        else
                            inputIdx = pSQL3Cursor.InputSqlda.SQL3SqldaFromDbpos(dbCrsr, joinRngs, dbCrsr.Definition.StartPosition, false, false);
                    }
                }

                // The trailing position key vars are hidden during the fetch so only the selected
                // columns are filled. They are then filled from the dbpos and shown again.
                if (nNullVars > 0)
                {
                    gCrsrData.Key.Sqld -= nNullVars;
                    gCrsrData.Key.Sqln -= nNullVars;
                }

                /* execute, skip over nulls in the output, and check that only one row has been fetched */
                ret_val = this.SQLiteLow.LibPrepareAndExecute(ConnectionTbl[sql3Dbd.DatabaseName], pSQL3Stmt, pSQL3Cursor);

                // The statement with its values is rebuilt only when the log level will show it.
                if (ret_val == (int)SQLiteErrorCode.SQL3_OK && Logger.Instance.LogLevel >= Logger.LogLevels.Support)
                {
                    SQL3StmtBuildWithValues(pSQL3Stmt.Buf, dbCrsr.Definition.DataSourceDefinition, pSQL3Cursor.InputSqlda, pSQL3Stmt, false);
                    Logger.Instance.WriteSupportToLog(String.Format("\tSTMT: {0}", pSQL3Stmt.StmtWithValues), true);
                }

                if (ret_val == (int)SQLiteErrorCode.SQL3_OK)
                {
                    ret_val = this.SQLiteLow.LibFetch(pSQL3Cursor, gCrsrData.Key);

                    if (nNullVars > 0)
                    {
                        if (lastPos)
                            inputIdx = gCrsrData.Key.SQL3SqldaFromDbpos(dbCrsr, gCrsrData.Key.Sqld, gCrsrData.LastPos, true, false);
                        else
                            inputIdx = gCrsrData.Key.SQL3SqldaFromDbpos(dbCrsr, gCrsrData.Key.Sqld, dbCrsr.Definition.StartPosition, true, false);
                    }
                    // Restored whether or not the fetch succeeded, so Sqld and Sqln match the
                    // allocation again.
                    gCrsrData.Key.Sqld += nNullVars;
                    gCrsrData.Key.Sqln += nNullVars;

                    if (Logger.Instance.LogLevel >= Logger.LogLevels.Development
                       && Logger.Instance.LogLevel != Logger.LogLevels.Basic && ret_val == (int)SQLiteErrorCode.SQL3_OK)
                        SQLLogging.SQL3LogSqlda(gCrsrData.Key, "output sqlda for the sortkey");

                    if (pSQL3Stmt.IsOpen)
                        this.SQLiteLow.LibClose(ConnectionTbl[sql3Dbd.DatabaseName], pSQL3Stmt);
                }

                if (pSQL3Cursor.InputSqlda != null)
                    pSQL3Cursor.InputSqlda.SQL3SqldaFree();

                mainRet = ret_val;
            }
            else
            {
                Logger.Instance.WriteDevToLog("Sql3GetKeyForStartPos(): view with poskey == sortkey");
                if (lastPos)
                    gCrsrData.Key.Sqld = gCrsrData.Key.SQL3SqldaFromDbpos(dbCrsr, 0, gCrsrData.LastPos, true, false);
                else
                    gCrsrData.Key.Sqld = gCrsrData.Key.SQL3SqldaFromDbpos(dbCrsr, 0, dbCrsr.Definition.StartPosition, true, false);
            }

            if (Logger.Instance.LogLevel >= Logger.LogLevels.Development
                && Logger.Instance.LogLevel != Logger.LogLevels.Basic && ret_val == (int)SQLiteErrorCode.SQL3_OK)
                SQLLogging.SQL3LogSqlda(gCrsrData.Key, "output sqlda for the sortkey");

            Logger.Instance.WriteDevToLog(String.Format("Sql3GetKeyForStartPos(): <<<<< retcode = {0}", mainRet));
            return mainRet;
        }

        /// <summary>
        /// Called for each executable statement
        /// </summary>
        /// <param name="dbCrsr">cursor/row</param>
        /// <param name="endvar">count end vars</param>
        /// <return>the count that is needed</return>
        public int SQL3StartposCountParams(GatewayAdapterCursor dbCrsr, int endvar)
        {
            GatewayCursor gCrsrData;
            GatewayCursorTbl.TryGetValue(dbCrsr, out gCrsrData);
            // The cursor's range params always count. Each key var that is not NULL adds one more.
            int count = gCrsrData.Rngs + gCrsrData.SqlRngs;
            int i = 0;
            int cnt = 0;

            /*count null params in gCrsrData.Key */
            Logger.Instance.WriteDevToLog(String.Format("SQL3StartposCountParams(): >>>>> endvar = {0}", endvar));
            cnt = 0;
            // A TIME_BIND var shares its date's column, so it is stepped over without advancing i.
            // Example: endvar 2 over vars date, time-bind, number stops with cnt = 3.
            while (i < endvar)
            {
                if (gCrsrData.Key.SqlVars[cnt].PartOfDateTime != Sql3Sqldata.TIME_BIND)
                    i++;
                if (gCrsrData.Key.SqlVars[cnt].NullIndicator != Sql3BufNullStates.NULL_IS)
                    count++;
                cnt++;
            }
            // A time-bind var directly after the last counted var belongs to that var and is
            // counted too.
            if (endvar > 0 && cnt < gCrsrData.Key.Sqld && gCrsrData.Key.SqlVars[cnt].PartOfDateTime == Sql3Sqldata.TIME_BIND
                 && gCrsrData.Key.SqlVars[cnt].NullIndicator != Sql3BufNullStates.NULL_IS)
                count++;
            Logger.Instance.WriteDevToLog(String.Format("SQL3StartposCountParams(): <<<<< cnt = {0}", count));
            return count;
        }

        /// <summary>
        /// Create a number (long) to be used to enforce uniqueness of a table containing many
        /// otherwise identical rows so that any row can be deleted without first needing to
        /// place the row in memory
        /// This is used with the magickey field - a reserved name
        /// A uniqueKey to be concatenated with the rowid gives a unique where condition only matching one rows
        /// </summary>
        /// <remarks>If there is concern about non-uniqueness then we need to replace this sample
        /// implementation with something more unique -- maybe use the rowid to insure difference from
        /// all rows in the current database, and an ADO.NET GUID to insure uniqueness across all databases.
        /// The ideal would be some standard way to get a UID (.NET DBMS provider independent, for all .Net
        /// framework implementations).
        /// </remarks>
        /// <returns>the uniqueKey</returns>
        public long Sql3GetUniqueKey()
        {
            Logger.Instance.WriteDevToLog("Sql3GetUniqueKey(): >>>>> ");

            DateTime now = DateTime.Now;
            // This is seconds since midnight, from 0 to 86399.
            long secs = 3600 * now.Hour + 60 * now.Minute + now.Second;
            Random rand = new Random();
            // The seconds are shifted so that noon is 0, scaled by 32768, and a non-negative
            // random int is added. Example: at 13:00:00, secs 46800 gives 3600 * 32768 = 117964800
            // before the random part.
            long uniqueKey = (long)(32768.0 * (secs - 43200.0) + rand.Next());

            Logger.Instance.WriteDevToLog(String.Format("Sql3GetUniqueKey(): <<<<< Unique key - {0}", uniqueKey));
            return uniqueKey;
        }

        /// <summary>
        /// Delete given object(in our case only tables), has to be run in a transaction 
        /// or a transaction-less environ.
        /// </summary>
        /// <param name="connection">sql3 connection</param>
        /// <param name="objectName">object name</param>
        /// <returns></returns>
        public int Sql3DropObject(SQL3Connection connection, string objectName)
        {
            string table = String.Empty;
            TableType objectType;
            int retVal = (int)SQLiteErrorCode.SQL3_OK;

            Logger.Instance.WriteDevToLog(String.Format("Sql3DropObject(): >>>>> object name is {0} ", objectName));

            Sql3SeperateTable(objectName, out table);
            retVal = this.SQLiteLow.LibTableType(connection, table, out objectType);
            // Only tables are dropped. A view returns OK and is left in place, and a missing
            // object returns the lookup's error code.
            if (retVal == (int)SQLiteErrorCode.SQL3_OK)
            {
                Logger.Instance.WriteDevToLog(String.Format("Sql3DropObject(): object type is {0} ", objectType));
                if (objectType == TableType.TABLE)
                    retVal = this.SQLiteLow.LibDrop(connection, table, DropObject.SQL3_DROP_TABLE);
            }
            else
                Logger.Instance.WriteDevToLog("Sql3DropObject(): object does not exist");

            Logger.Instance.WriteDevToLog(String.Format("Sql3DropObject(): <<<<< errorCode = {0}", retVal));
            return retVal;
        }

        /// <summary>
        /// Determine if a field in a dbd is an identity/autoincrement field
        /// </summary>
        /// <param name="sql3Dbd">database stuff</param>
        /// <returns>true/false</returns>
        public bool SQL3CheckIdentityField(SQL3Dbd sql3Dbd)
        {
            for (int i = 0; i < sql3Dbd.DataSourceDefinition.Fields.Count; i++)
            {
                // The first field declared INTEGER PRIMARY KEY is used. identityFld is not cleared
                // when no field matches.
                if (Sql3CheckDbtype(sql3Dbd.DataSourceDefinition.Fields[i], "INTEGER PRIMARY KEY"))
                {
                    sql3Dbd.identityFld = sql3Dbd.DataSourceDefinition.Fields[i];
                    break;
                }
            }
            if (sql3Dbd.identityFld == null)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Called to split a string containing a database name.tabelname or tablename.
        /// </summary>
        /// <param name="fullTableName">string containing the database name seperated by <db>.<tabelname>
        /// or otherwise the table name alone</param>
        /// <param name="tableName">parameter to recieve the table name</param>
        public void Sql3SeperateTable(string fullTableName, out string tableName)
        {
            // The name is returned unchanged, with no database part split off.
            tableName = fullTableName;
        }

        /// <summary>
        /// Split a string containing parameters for creating columns in Oracle
        /// </summary>
        /// <param name="info">string containing attributes</param>
        /// <param name="infoLen">length of the output info</param>
        /// <param name="keyword">attribute to split. </param>
        public void Sql3GetDbInfoStrValue(List<string> info, int infoLen, string keyword)
        {
            return;
        }


        /// <summary>
        /// When estabished that a cursor may write a record for a table,
        /// prepare and execute the insert SQL, and create a dbpos
        /// 
        /// this assumes that the sqda has been filled with the row prior to calling
        /// </summary>
        /// <param name="dbCrsr">cursor/row</param>
        /// <param name="pSQL3Stmt">statement object called used to execute the insert sql</param>
        /// <param name="sqlda">the Sqlda contains the row</param>
        /// <param name="uniqueKey">the magickey value, if one exists.</param>
        /// <returns>database error code</returns>
        public int Sql3InsertValuesAndExec(GatewayAdapterCursor dbCrsr, Sql3Stmt pSQL3Stmt, 
            Sql3Sqldata sqlda, out long uniqueKey)
        {
            int retCode;
            DataSourceDefinition dbh = dbCrsr.Definition.DataSourceDefinition;
            SQL3Dbd Sql3Dbd;
            DBField fld;
            int i = 0;
            List<DBField> fields = dbCrsr.Definition.FieldsDefinition;
            string gatewayName = string.Empty;
            string dbTypeConvertedVal = string.Empty;
            Sql3SqlVar column = null;
            short pos = 0;
            SQL3Connection connection = null;
            bool isTime = false;
            bool pkeyFlag = false;
            int nrowsp = 0;
            uniqueKey = 0;

            DbdTbl.TryGetValue(dbh, out Sql3Dbd);
            Logger.Instance.WriteDevToLog("Sql3InsertValuesAndExec(): >>>>>");
            // The connection is found by the dbd's DatabaseName, and the indexer throws if that
            // database is not connected.
            connection = ConnectionTbl[Sql3Dbd.DatabaseName];
            /* fill in value sqldata */
            for (i = 0; i < dbCrsr.Definition.FieldsDefinition.Count; i++)
            {
                fld = dbCrsr.Definition.FieldsDefinition[i];
                // The time part of a date+time pair has no column of its own. Its value is written
                // together with the date.
                if (fld.Storage == FldStorage.FLD_TIME && fld.PartOfDateTime != 0)
                    continue;
                // An INTEGER PRIMARY KEY field is not bound. It only changes the return code to
                // SQL3_DONE_PKEY.
                if (Sql3CheckDbtype(fld, "INTEGER PRIMARY KEY"))
                    pkeyFlag = true;
                else if (!dbCrsr.Definition.IsFieldUpdated[i] ||
                    Sql3CheckDbtype(fld, "TIMESTAMP"))
                {
                    /* skip timestamp fields - they will be handled by the database */
                    continue;
                }
                else
                {
                    // pos advances only for bound fields, so the sqlda's vars must be in the same
                    // order as the fields that pass these checks.
                    column = sqlda.SqlVars[pos++];

                    // A MAGICKEY field gets a new unique key, which is handed back through
                    // uniqueKey. A NULL value leaves its var untouched.
                    if (Sql3FieldInfoFlag(dbh, fld, "MAGICKEY"))
                        uniqueKey = Sql3GetUniqueKey();
                    else if (!dbCrsr.CurrentRecord.IsNull(i))
                    {
                        if ((fld.Storage == FldStorage.FLD_DATETIME && Sql3DateType(dbh, fld) != DateType.DATE_TO_SQLCHAR)
                            || (fld.Storage == FldStorage.FLD_TIME && Sql3DateType(dbh, fld) == DateType.DATE_TO_DATE))
                        {
                            if (fld.PartOfDateTime != 0)
                            {
                                int timeFldIdx;
                                // Finds the cursor field whose Isn matches the date's
                                // PartOfDateTime. That field's value is the time half.
                                for (timeFldIdx = 0; timeFldIdx < dbCrsr.Definition.FieldsDefinition.Count; timeFldIdx++)
                                {
                                    if (dbh.Fields[dbCrsr.Definition.FieldsDefinition[timeFldIdx].IndexInRecord].Isn
                                        == fld.PartOfDateTime)
                                        break;
                                }

                                string strDateVal, strTimeVal;
                                strDateVal = (string)dbCrsr.CurrentRecord.GetValue(i);
                                strTimeVal = (string)dbCrsr.CurrentRecord.GetValue(timeFldIdx);
                                Sql3DateTimeToInternal(strDateVal, strTimeVal, out dbTypeConvertedVal, fld.Length);
                            }
                            else if (fld.Storage == FldStorage.FLD_TIME)
                                Sql3TimeToInternal((string)dbCrsr.CurrentRecord.GetValue(i), out dbTypeConvertedVal);
                            else
                                Sql3DateToInternal((string)dbCrsr.CurrentRecord.GetValue(i), out dbTypeConvertedVal,
                                    fld.Length);

                            column.SqlData = dbTypeConvertedVal;
                        }
                        else if (fld.IsBlob())
                        {
                            // A blob field binds the raw data held in its GatewayBlob.
                            GatewayBlob blobData = (GatewayBlob)dbCrsr.CurrentRecord.GetValue(i);
                            column.SqlData = blobData.Blob;
                        }
                        else
                        {
                            // The DBTIME flag tells Sql3AddValSqldata to format the value as a
                            // time.
                            if (column.SqlType == Sql3Type.SQL3TYPE_DBTIME)
                                isTime = true;
                            else
                                isTime = false;
                            Sql3AddValSqldata(out column.SqlData, column.SqlLen, column.SqlType, column.SqlLen, fld,
                                     dbCrsr.CurrentRecord.GetValue(i).ToString(), 3, isTime);
                        }
                    }
                }
            }

            ServerErrCode = 0;

            retCode = this.SQLiteLow.LibExecuteWithParams(sqlda, pSQL3Stmt,
                                ConnectionTbl[Sql3Dbd.DatabaseName], out nrowsp, DatabaseOperations.Insert); 

            // The insert succeeds only with SQL3_DONE. Any other code goes to the error handler
            // and is returned unchanged.
            if (retCode != (int)SQLiteErrorCode.SQL3_DONE)
            {
                Logger.Instance.WriteDevToLog("Sql3InsertValuesAndExec(): sqlite3_step() FAILED");
                this.SQLiteLow.LibErrorhandler(connection);
                return retCode;
            }
            // SQL3_DONE_PKEY tells the caller that the table's key is an INTEGER PRIMARY KEY
            // field.
            if (pkeyFlag == true && retCode == (int)SQLiteErrorCode.SQL3_DONE)
            {
                retCode = (int)SQLiteErrorCode.SQL3_DONE_PKEY;
            }
            Logger.Instance.WriteDevToLog("Sql3InsertValuesAndExec(): <<<<<");
            return retCode;
        }
    }   // end of class SQLiteGateway
}   // end of namespace AlraVik.src
