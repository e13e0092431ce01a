/*
 * Builds SQLite statement text for the gateway in the shared Statement property. It produces extra
 * column lists, an INSERT with ? markers, and WHERE conditions that find a view row by its
 * position key or by all of its columns. BuildExtraFieldsStmt and BuildInsertStmt replace
 * Statement, while the two WHERE builders append to it, so any leading text must already be in
 * place. Per-cursor state (position key, segment map, position buffer) comes from GatewayCursorTbl
 * and per-table state from DbdTbl. BuildWhereAllViewStmt calls BuildWhereViewStmt for the key part
 * and then adds the remaining columns.
 */
using com.magicsoftware.gatewaytypes;
using com.magicsoftware.gatewaytypes.data;
using util.com.magicsoftware.util;
using AlraVik.src.utilSqlite;
using System;
using System.Collections.Generic;

namespace AlraVik.src
{
    public partial class SQLiteGateway : ISQLGateway
    {

        /// <summary>
        /// Replaces Statement with a comma-separated list of columns to fetch beyond the cursor's
        /// own fields, each written as prefix plus DbName. For a view these are key and
        /// position-key columns the cursor lacks; for a table it is rowid for some cursor types.
        /// </summary>
        public void BuildExtraFieldsStmt(GatewayAdapterCursor db_crsr, string charPrefix)
        {
            GatewayCursor gwCursor;
            int segIdx = 0;
            DBKey k;
            DBSegment seg;
            String prefixSrt = String.Empty;
            String prefix;
            String fldname;
            int prefixLen = prefixSrt.Length;
            SQL3Dbd dbd;
            bool first = true;

            // TryGetValue leaves gwCursor or dbd null when the cursor or data source has no entry.
            this.GatewayCursorTbl.TryGetValue(db_crsr, out gwCursor);
            DbdTbl.TryGetValue(db_crsr.Definition.DataSourceDefinition, out dbd);
            Logger.Instance.WriteDevToLog("BuildExtraFieldsStmt(): >>>>> ");
            this.Statement = String.Empty;

            // With charPrefix "T" each column comes out as "T.col"; with null, prefix is empty and
            // names stay bare.
            if (charPrefix != null)
            {
                prefixLen = SQL3PrefixBuf.Length;
                prefix = String.Format("{0}.", charPrefix);
            } 
            else
                prefix = prefixSrt;

            k = db_crsr.Definition.Key;
            // First pass: segments of the definition's key whose field is not one of the cursor's
            // fields. A TIME field with nonzero PartOfDateTime is never listed, here or in the
            // position-key pass.
            if (k != null && dbd != null && dbd.IsView)
            {
                segIdx = 0;
                for (; segIdx < k.Segments.Count; segIdx++)
                {

                    seg = k.Segments[segIdx];
                    if (!Sql3IsDbCrsrField(db_crsr, seg.Field))
                    {
                        if (seg.Field.Storage != FldStorage.FLD_TIME || seg.Field.PartOfDateTime == 0)
                        {
                            fldname = seg.Field.DbName;
                            Logger.Instance.WriteDevToLog(String.Format("BuildExtraFieldsStmt(): adding extra field {0}", fldname));
                            // The first flag is shared by every pass, so entries get exactly one
                            // comma between them, e.g. key column A then position column B gives
                            // "A,B".
                            if (first)
                            {
                                this.Statement += String.Format("{0}{1}", prefix, fldname);
                                first = false;
                            }
                            else
                            {
                                this.Statement += String.Format(",{0}{1}", prefix, fldname);
                            }
                        }
                    }
                }
            }

            if (dbd.IsView)
            {
                if (gwCursor.PosKey != null)
                {
                    // KeyArray is built on demand by Sql3MakeDbpoSegArray before it is indexed per
                    // segment.
                    if (gwCursor.KeyArray == null)
                        this.Sql3MakeDbpoSegArray(db_crsr);

                    k = gwCursor.PosKey;
                    segIdx = 0;
                    for (; segIdx < k.Segments.Count; segIdx++)
                    {
                        seg = k.Segments[segIdx];
                        // A KeyArray value at or past the cursor's field count marks a segment
                        // whose field is not among the cursor's fields, so its column is added.
                        if (gwCursor.KeyArray[segIdx] >= db_crsr.Definition.FieldsDefinition.Count)
                        {

                            if (seg.Field.Storage != FldStorage.FLD_TIME || seg.Field.PartOfDateTime == 0)
                            {
                                fldname = seg.Field.DbName;
                                Logger.Instance.WriteDevToLog(String.Format("BuildExtraFieldsStmt(): adding extra field {0}", fldname));
                                if (first)
                                {
                                    this.Statement += String.Format("{0}{1}", prefix, fldname);
                                    first = false;
                                }
                                else
                                {
                                    this.Statement += String.Format(",{0}{1}", prefix, fldname);
                                }

                            }
                        }
                    }
                }
            }
            else
            {
                // For a table, rowid is the only extra column and is added only for UPD, RD, INS
                // and RD4UPD cursors; other types leave Statement empty.
                if (db_crsr.CursorType == CursorType.UPD || db_crsr.CursorType == CursorType.RD ||
                    db_crsr.CursorType == CursorType.INS || db_crsr.CursorType == CursorType.RD4UPD)
                {
                    if (first)
                    {
                        this.Statement += String.Format("{0}{1}", prefix, "rowid");
                        first = false;
                    }
                    else
                    {
                        this.Statement += String.Format(",{0}{1}", prefix, "rowid");
                    }
                }
            }

            Logger.Instance.WriteDevToLog("StmtAddExtraFields(): <<<<<");
            return;

        }


        /// <summary>
        /// Replaces Statement with "INSERT INTO table (cols) VALUES (markers)" and returns the
        /// column count, which equals the number of ? markers.
        /// </summary>
        public int BuildInsertStmt(GatewayAdapterCursor dbCrsr)
        {
            DataSourceDefinition dSrc = dbCrsr.Definition.DataSourceDefinition;
            SQL3Dbd dbd;
            DBField field = null;
            int fldIdx = 0;
            string fldname = string.Empty;
            bool first = true;
            List<DBField> fields = dbCrsr.Definition.FieldsDefinition;
            Int16 fldCount = 0;

            DbdTbl.TryGetValue(dbCrsr.Definition.DataSourceDefinition, out dbd);
            Logger.Instance.WriteDevToLog(String.Format("BuildInsertStmt(): >>>>> dbCrsr.Definition.FieldsDefinition.Count = {0}", dbCrsr.Definition.FieldsDefinition.Count));

            this.Statement = String.Empty;

            this.Statement += String.Format("INSERT INTO {0} (", dbd.TableName);
            fldIdx = 0;
            for (; fldIdx < dbCrsr.Definition.FieldsDefinition.Count; fldIdx++)
            {
                field = dbCrsr.Definition.FieldsDefinition[fldIdx];
                // A field is inserted only if it is not a TIME part of a datetime, its db type is
                // not INTEGER PRIMARY KEY, IsFieldUpdated is set for it and its db type is not
                // TIMESTAMP.
                if (field.Storage != FldStorage.FLD_TIME || field.PartOfDateTime == 0)
                {
                    if (!Sql3CheckDbtype(field, "INTEGER PRIMARY KEY"))
                        if (dbCrsr.Definition.IsFieldUpdated[fldIdx])
                            if (!Sql3CheckDbtype(field, "TIMESTAMP"))
                            {

                                fldname = field.DbName;
                                if (first)
                                    first = false;
                                else
                                {
                                    this.Statement += ", ";
                                }
                                // Each name is followed by a space, so fields B and C give "(B , C
                                // )".
                                this.Statement += String.Format("{0} ", fldname);

                                fldCount++;
                            }
                }

            }
            this.Statement += ") VALUES (";
            first = true;
            fldIdx = 0;
            // The value loop repeats the column filter exactly, so markers line up one-to-one with
            // the listed columns.
            for (; fldIdx < dbCrsr.Definition.FieldsDefinition.Count; fldIdx++)
            {
                field = dbCrsr.Definition.FieldsDefinition[fldIdx];
                if (field.Storage != FldStorage.FLD_TIME || field.PartOfDateTime == 0)
                {
                    if (!Sql3CheckDbtype(field, "INTEGER PRIMARY KEY"))
                        if (dbCrsr.Definition.IsFieldUpdated[fldIdx])
                            if (!Sql3CheckDbtype(field, "TIMESTAMP"))
                            {
                                if (!first)
                                    this.Statement += ",";

                                // Date values not stored as SQL text get wrapped in a SQLite date
                                // function: DATETIME for datetime parts, TIME for TIME storage,
                                // DATE otherwise. An updated text field B and such a date field C
                                // give "(B , C ) VALUES (?,DATE (?))" and return 2.
                                if (((field.Storage == FldStorage.FLD_DATETIME) && (Sql3DateType(dSrc, field) != DateType.DATE_TO_SQLCHAR)) ||
                                    ((field.Storage == FldStorage.FLD_TIME) && (Sql3DateType(dSrc, field) == DateType.DATE_TO_DATE)))
                                {
                                    if (field.PartOfDateTime != 0)
                                        this.Statement += String.Format("DATETIME (?)");
                                    else if (field.Storage == FldStorage.FLD_TIME)
                                        this.Statement += String.Format("TIME (?)");
                                    else
                                        this.Statement += String.Format("DATE (?)");
                                }
                                else
                                {
                                    this.Statement += String.Format("?");
                                }

                                first = false;
                            }

                }
            }
            this.Statement += ")";
            Logger.Instance.WriteDevToLog(String.Format("BuildInsertStmt(): <<<<< Stmt = {0}", Statement));

            return fldCount;

        }
        /// <summary>
        /// Appends an AND-joined condition for each position-key segment, reading a length-prefixed
        /// value buffer from dbPos. It returns how many non-empty values it consumed.
        /// </summary>
        public int BuildWhereViewStmt(GatewayAdapterCursor dbCrsr, DbPos dbPos, int stmtOrigPos)
        {

            int dbPosBufPos = 0;
            Int16 colSrtLen = 0;
            DataSourceDefinition dSrc = dbCrsr.Definition.DataSourceDefinition;
            DBField field;
            int segIdx = 0;

            GatewayCursor gwCursor;
            this.GatewayCursorTbl.TryGetValue(dbCrsr, out gwCursor);

            DBKey k;
            DBSegment seg;
            String fldname = " ";
            bool first = true;
            String whrStopPatt = " ";
            string dynaPref = String.Empty;
            int fldCount = 0;

            Logger.Instance.WriteDevToLog("BuildWhereViewStmt(): >>>>> ");
            // Exist cursors qualify columns with SQL3PrefixBuf plus the first DbhPrefix entry and
            // a dot; other cursors put a single space before each name.
            if (dbCrsr.CursorType == CursorType.Exist)
            {
                dynaPref = this.SQL3PrefixBuf;
                dynaPref += String.Format("{0}.", gwCursor.DbhPrefix[0]);
            }
            else
            {
                dynaPref = whrStopPatt;
            }

            // The buffer is kept on the gateway cursor, and dbPosBufPos walks it from the start.
            gwCursor.DbPosBuf = dbPos.Get();

            segIdx = 0;
            k = gwCursor.PosKey;
            Logger.Instance.WriteDevToLog(String.Format("BuildWhereViewStmt(): Regular file, segs = {0}", k.Segments.Count));
            for (; segIdx < k.Segments.Count; segIdx++)
            {
                // Each segment's value is preceded by a two-byte length read with BitConverter in
                // the platform's byte order; the value bytes follow it.
                colSrtLen = BitConverter.ToInt16(GetBytes(gwCursor.DbPosBuf, dbPosBufPos, sizeof(short)), 0);
                dbPosBufPos += sizeof(short);

                seg = k.Segments[segIdx];
                field = seg.Field;

                // A TIME part of a datetime adds no SQL, but its bytes are still skipped to stay
                // aligned. It is counted when its length is nonzero.
                if (field.Storage == FldStorage.FLD_TIME && field.PartOfDateTime != 0)
                {
                    dbPosBufPos += colSrtLen;
                    if (colSrtLen > 0)
                        fldCount++;
                }
                else
                {
                    // " AND " goes before every written condition except the first, so skipped
                    // time parts never leave a stray connector.
                    if (first)
                        first = false;
                    else
                    {
                        this.Statement += String.Format("{0}", " AND ");
                    }

                    fldname = field.DbName;
                    Logger.Instance.WriteDevToLog(String.Format("BuildWhereViewStmt(): field {0}", fldname));

                    // A zero length stands for a null key value, tested with IS NULL and without a
                    // marker or count.
                    if (colSrtLen == 0)
                    {
                        this.Statement += String.Format("{0}{1} IS NULL", dynaPref, fldname);
                        Logger.Instance.WriteDevToLog(String.Format("BuildWhereViewStmt(): doing a NULL segment {0}", fldname));
                    }
                    else
                    {
                        Logger.Instance.WriteDevToLog(String.Format("BuildWhereViewStmt(): doing a NON NULL segment {0}", fldname));
                        // Same wrapping rule as the insert, applied to both sides; a length-2
                        // value for F1 gives " F1 = ?" for a non-Exist cursor.
                        if (((field.Storage == FldStorage.FLD_DATETIME) && (Sql3DateType(dSrc, seg.Field) != DateType.DATE_TO_SQLCHAR)) ||
                            ((field.Storage == FldStorage.FLD_TIME) && (Sql3DateType(dSrc, seg.Field) == DateType.DATE_TO_DATE)))
                        {
                            if (field.PartOfDateTime != 0)
                                this.Statement += String.Format("DATETIME({0}{1}) = DATETIME(?)", dynaPref, fldname);
                            else if (field.Storage == FldStorage.FLD_TIME)
                                this.Statement += String.Format("TIME({0}{1}) = TIME(?)", dynaPref, fldname);
                            else
                                this.Statement += String.Format("DATE({0}{1}) = DATE(?)", dynaPref, fldname);
                        }
                        else
                        {
                            this.Statement += String.Format("{0}{1} = ?", dynaPref, fldname);
                        }

                        // The value bytes are skipped only after a non-null segment; a null
                        // segment has none to skip.
                        dbPosBufPos += colSrtLen;
                        fldCount++;
                    }
                }
            }


            Logger.Instance.WriteDevToLog("BuildWhereViewStmt(): <<<<< ");
            return fldCount;
        }

        /// <summary>
        /// Appends conditions that match the current row on its columns. For a view this starts
        /// with the position-key conditions from BuildWhereViewStmt, and each later column adds "
        /// AND " plus a test. Returns the total count of values to bind.
        /// </summary>
        public int BuildWhereAllViewStmt(GatewayAdapterCursor dbCrsr, int stmtOrigPos)
        {
            DataSourceDefinition dSrc = dbCrsr.Definition.DataSourceDefinition;
            DBField field;
            int fldIdx;
            GatewayCursor gwCursor;
            SQL3Dbd dbd;
            int stmtBufPos = 0;
            DBKey k;
            int keyIdx;
            String prefixSrt = String.Empty;
            String fldname = String.Empty;
            String prefix;
            bool[] used;
            bool dTime;
            int fldCount = 0;

            this.GatewayCursorTbl.TryGetValue(dbCrsr, out gwCursor);
            this.DbdTbl.TryGetValue(dSrc, out dbd);

            Logger.Instance.WriteDevToLog("BuildWhereAllViewStmt(): >>>>> ");

            if (dbCrsr.CursorType == CursorType.Exist)
            {
                prefix = SQL3PrefixBuf;
                prefix += String.Format("{0}.", gwCursor.DbhPrefix[0]);
            }
            else
            {
                prefix = prefixSrt;
            }
            // used marks fields already covered by the position key so they are not compared
            // twice.
            used = new bool[dbCrsr.Definition.FieldsDefinition.Count];
            fldCount = 0;

            if (dbd.IsView)
            {
                if (gwCursor.KeyArray == null)
                    this.Sql3MakeDbpoSegArray(dbCrsr);

                keyIdx = 0;
                k = gwCursor.PosKey;
                while (keyIdx < k.Segments.Count)
                {
                    // Only KeyArray values below the field count map to cursor fields; others have
                    // nothing to mark.
                    if (gwCursor.KeyArray[keyIdx] < dbCrsr.Definition.FieldsDefinition.Count)
                        used[gwCursor.KeyArray[keyIdx]] = true;

                    keyIdx++;
                }
                // The key conditions come from the definition's CurrentPosition buffer, and their
                // count is the starting total. stmtBufPos records the length reached and is only
                // logged.
                fldCount = this.BuildWhereViewStmt(dbCrsr, dbCrsr.Definition.CurrentPosition, stmtOrigPos);
                stmtBufPos = this.Statement.Length;
            }

            fldIdx = 0;
            while (fldIdx < dbCrsr.Definition.FieldsDefinition.Count)
            {
                field = dbCrsr.Definition.FieldsDefinition[fldIdx];
                // Updated fields whose DiffUpdate is 'Y' are left out of the match.
                if (dbCrsr.Definition.IsFieldUpdated[fldIdx] && field.DiffUpdate == 'Y')
                {
                    fldIdx++;
                    continue;
                }

                if (used[fldIdx])
                {
                    fldIdx++;
                    continue;
                }

                // TIME parts of a datetime add no SQL but are counted unless the field allows null
                // and its old value is null.
                if (field.Storage == FldStorage.FLD_TIME && field.PartOfDateTime != 0)
                {
                    if (!field.AllowNull || !dbCrsr.OldRecord.IsNull(fldIdx))
                        fldCount++;

                    fldIdx++;
                    continue;
                }

                if (((field.Storage == FldStorage.FLD_DATETIME) && (Sql3DateType(dSrc, field) != DateType.DATE_TO_SQLCHAR)) ||
                    ((field.Storage == FldStorage.FLD_TIME) && (Sql3DateType(dSrc, field) == DateType.DATE_TO_DATE)))
                    dTime = true;
                else
                    dTime = false;

                fldname = field.DbName;

                // Every remaining column is preceded by " AND ", including the first one when
                // nothing was written before it.
                this.Statement += String.Format("{0}", " AND ");


                // Null tests use OldRecord, the row as it was read. A null value becomes IS NULL
                // and is not counted, since it has no marker.
                if (field.AllowNull && dbCrsr.OldRecord.IsNull(fldIdx))
                {
                    this.Statement += String.Format("{0}{1} IS NULL", prefix, fldname);
                }
                else
                {
                    if (dTime)
                    {
                        if (field.PartOfDateTime != 0)
                            this.Statement += String.Format("DATETIME({0}{1}) = DATETIME(?)", prefix, fldname);
                        else if (field.Storage == FldStorage.FLD_TIME)
                            this.Statement += String.Format("(TIME({0}{1}) = TIME(?))", prefix, fldname);
                        else
                            this.Statement += String.Format("(DATE({0}{1}) == DATE(?))", prefix, fldname);
                    }
                    else
                    {
                        this.Statement += String.Format("{0}{1} = ?", prefix, fldname);
                    }

                    fldCount++;

                }
                fldIdx++;

            } // Field loop


            Logger.Instance.WriteDevToLog(String.Format("SQL3StmtBuildWhereAllView(): <<<<< pos = {0}", stmtBufPos));
            // The total counts key values, non-null compared columns and non-null time parts.
            return fldCount;
        }
    }

}
