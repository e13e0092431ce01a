/*
 * Builds the SQL condition text that the SQLite gateway later binds values into. BuildRangesStmt
 * turns a cursor's range filters into column conditions joined by AND, using '?' placeholders.
 * BuildStartPosStmt builds one positioning condition per key level for a record position. Both
 * look up the cursor's GatewayCursor in GatewayCursorTbl, so the cursor must already be
 * registered, and both write through the shared Statement property, which each clears when it
 * starts. BuildRangesStmt leaves its result in Statement and returns how many placeholders it
 * wrote; BuildStartPosStmt stores each level's text in gc.StmtStartpos, records the level count in
 * gc.StrtposCnt and returns a variable count. For Exist cursors, column names carry a table
 * prefix, and date/time columns compared natively are wrapped in DATE, TIME or DATETIME on both
 * sides of the comparison.
 */
using System;
using System.Collections.Generic;
using com.magicsoftware.util;
using util.com.magicsoftware.util;
using com.magicsoftware.gatewaytypes.data;
using com.magicsoftware.gatewaytypes;

namespace AlraVik.src
{
    /// <summary>
    /// SQLite gateway
    /// </summary>
    public partial class SQLiteGateway : ISQLGateway
    {
        /// <summary>
        /// Builds first sql statement (range statement) for the opened cursor
        /// </summary>
        /// <param name="dbCrsr">dbCrsr - the input cursor</param>
        /// <param name="onlyLinks">onlyLinks - build statement only for links (cannot be set for cursors without link)</param>
        /// <param name="crsrHdl">crsrHdl - build statement to each handle interpretation ( possible values -1, 0, 1</param>
        /// <returns>number of segments on which RS is built</returns>
        public int BuildRangesStmt(GatewayAdapterCursor dbCrsr, bool onlyLinks, int crsrHdl)
        {
            // cnt is the method's return value. It rises by one for each placeholder appended to
            // Statement, and falls in the few branches that write fewer placeholders than they
            // first counted, so the caller can bind exactly that many values.
            int cnt = 0;
            int i;
            int fldSize = 0;
            DBField fld;
            string complname;
            DataSourceDefinition dsd = dbCrsr.Definition.DataSourceDefinition;
            GatewayCursor gc;
            // Holds one DT_CONSTR value cast to char and is reset for every range. NO_CONSTR
            // compares the column as is, SET_TIME compares only TIME(column), and SET_CONSTR
            // selects the branches below that consult prvRngType.
            char dt_constr_state = (char) DT_CONSTR.NO_CONSTR;
            int dbcIdx;
            string prefix = string.Empty;
            string prefix_tmp = string.Empty;
            // Never filled in. It serves only as a reference for the bound types of a freshly
            // constructed RangeData in the partner check further down.
            RangeData emptyRange = new RangeData();
            RangeData range;
            bool nt_type = false;
            char rng_type;
            // Starting value before any range has been classified. It is overwritten only when a
            // range reaches the SET_CONSTR state, and only the SET_CONSTR branches read it.
            char prvRngType = '\u00FF';
            bool correlated;
            string maxSaved;
            // Placeholder text written after each operator. It is rebuilt for every included range
            // as either "? " or a date/time function around the placeholder, such as "TIME(?) ".
            string qmarks = "?";

            // gc is dereferenced further down (SourceDbh, DbhPrefix) without a null check, so the
            // cursor must already have an entry in GatewayCursorTbl.
            GatewayCursorTbl.TryGetValue(dbCrsr, out gc);
            Logger.Instance.WriteDevToLog("BuildRangesStmt(): >>>>> number = " + dbCrsr.Ranges.Count);

            // The conditions are accumulated here rather than returned. Clearing the property
            // first keeps text from an earlier build out of this one.
            this.Statement = string.Empty;

            // For Exist cursors, column references need a table qualifier. For Exist cursors that
            // qualifier is recomputed per field at the DbhPrefix lookup below; for other cursors
            // it starts and normally stays empty.
            if (dbCrsr.CursorType == CursorType.Exist)
            {
                prefix_tmp = SQL3PrefixBuf;
            }
            else
            {
                prefix_tmp = prefix;
            }

            // add one parameter for each filter
            // set the filter parameter to the corresponding field and operator
            for (i = 0; i < dbCrsr.Ranges.Count; i++)
            {
                // The restore step at the end of the loop body runs only when this variable is
                // non-empty. Clearing it on every pass stops one range's saved max from being
                // written into the next range.
                maxSaved = string.Empty; // we have to ensure that if not explicitly set it's found empty in this variable's cycle phases
                range = dbCrsr.Ranges[i];
                // The level check skips the cost of formatting the range details when development
                // logging is off.
                if (Logger.Instance.LogLevel >= Logger.LogLevels.Development)
                    SQLLogging.LogRngSlct(range);

                // Each range starts with no date/time construction. Only the part-of-datetime
                // classification below changes this.
                dt_constr_state = (char) DT_CONSTR.NO_CONSTR;

                // range.FieldIndex indexes the cursor's field definitions. It must be in range for
                // every entry in Ranges.
                fld = dbCrsr.Definition.FieldsDefinition[range.FieldIndex];

                // A nonzero PartOfDateTime marks a field paired with another date/time field.
                // DATETIME storage becomes SET_CONSTR, a range with DatetimeRangeIdx 0 becomes
                // SET_TIME, storage that is not TIME is skipped, and a TIME part is kept only if a
                // partner range has a bound.
                if (fld.PartOfDateTime != 0)
                {
                    nt_type = true;

                    if (fld.Storage == FldStorage.FLD_DATETIME)
                    {
                        dt_constr_state = (char) DT_CONSTR.SET_CONSTR;
                    }
                    else if (range.DatetimeRangeIdx == 0)
                    {
                        dt_constr_state = (char) DT_CONSTR.SET_TIME;
                    }
                    else if (fld.Storage != FldStorage.FLD_TIME)
                    {
                        // A skipped range writes no text and counts no placeholder.
                        continue;
                    }
                    else
                    {
                        correlated = false;

                        // Scans every range for the partner whose field Isn equals this field's
                        // PartOfDateTime. The first partner that passes the bound test switches
                        // this field to SET_TIME comparison and stops the scan.
                        for (var g = 0; g < dbCrsr.Ranges.Count; g++)
                        {
                            var r = dbCrsr.Ranges[g];

                            if (dbCrsr.Definition.FieldsDefinition[r.FieldIndex].Isn == fld.PartOfDateTime)
                            {
                                // By operator precedence this is (min check) OR (max check). The
                                // emptyRange side of each check is the same for every partner, so
                                // in effect only the partner's own bound types vary.
                                if ((r.Min.Type == RangeType.RANGE_VALUE && emptyRange.Min.Type == RangeType.RANGE_UNBOUND ||
                                    r.Max.Type == RangeType.RANGE_VALUE && emptyRange.Max.Type == RangeType.RANGE_UNBOUND))
                                {
                                    dt_constr_state = (char) DT_CONSTR.SET_TIME;
                                    correlated = true;
                                    break;
                                }
                            }
                        }

                        // A TIME part whose partner has no qualifying bound contributes nothing,
                        // exactly like the skip above.
                        if (!correlated)
                        {
                            continue;
                        }
                    }
                }

                // find the database handle index - index in source_dbh[], based on the current cursor & the field isn in SystemDBD
                dbcIdx = Sql3GetDbCrsrIndex(dbCrsr, fld);

                // we want cnt to be the same as the number of '?' in the statement (that we are building).
                // if we are on a link cursor (RT work), we only include the fields whose range we have to check or whose link isn't first

                // BuildRTLinkStmt() calls this function with crsr_hdl = -1; we want to build a one-table-statement. on server, even if source cursor is a
                // link, so is RL, so source_dbh indicates a link like for any other link. anyway, we want this cursor's field.
                if ((crsrHdl == -1) || gc.SourceDbh == null || gc.SourceDbh[dbcIdx] == crsrHdl)
                {
                    // Reached when crsrHdl is -1, when no SourceDbh map exists, or when the
                    // field's source handle equals crsrHdl. For Exist cursors, onlyLinks drops
                    // fields on handle 0; any other field takes that handle's alias as its prefix.
                    if (dbCrsr.CursorType == CursorType.Exist)
                    {
                        if (onlyLinks && gc.SourceDbh[dbcIdx] == 0)
                        {
                            continue;
                        }
                        else
                        {
                            // If SourceDbh[dbcIdx] is 2 and DbhPrefix[2] is "B", the prefix
                            // becomes "B.". It stays in force for the rest of this range's text.
                            prefix_tmp = string.Format ("{0}.", gc.DbhPrefix[gc.SourceDbh[dbcIdx]]);
                        }
                    }

                    // complname starts as the bare database column name. The prefix is added
                    // separately where each condition is written, except in the CAST case below.
                    complname = fld.DbName;

                    // in the upper three conditions, sql3_datetime_to_char isn't relevant, since we construct the condition
                    // differently than the DT field itself
                    if (fld.Storage == FldStorage.FLD_DATETIME && Sql3DateType(dsd, fld) != DateType.DATE_TO_SQLCHAR ||
                        fld.Storage == FldStorage.FLD_TIME && Sql3DateType(dsd, fld) == DateType.DATE_TO_DATE)
                    {
                        // Native date/time comparison: placeholders are wrapped in a date/time
                        // function so that SQLite compares like with like. nt_type is recomputed
                        // here, so the value set earlier for paired fields does not survive this
                        // test.
                        nt_type = true;

                        if (fld.PartOfDateTime != 0)
                        {
                            // Paired fields use TIME(?) for TIME storage and DATETIME(?) for
                            // anything else. For example, a DATETIME part produces "DATETIME(?) ".
                            qmarks = string.Format("{0} ", fld.Storage == FldStorage.FLD_TIME ? "TIME(?)" : "DATETIME(?)");
                        }
                        else
                        {
                            dt_constr_state = (char) DT_CONSTR.NO_CONSTR;

                            // A standalone TIME column gets "TIME(?) " and a standalone date gets
                            // "DATE(?) ". The column itself is only wrapped in the SET_TIME
                            // branches below.
                            if (fld.Storage == FldStorage.FLD_TIME)
                            {
                                qmarks = string.Format("{0} ", "TIME(?)");
                            }
                            else
                            {
                                qmarks = string.Format("{0} ", "DATE(?)");
                            }
                        }
                    }
                    else
                    {
                        // Every other field is compared as stored with a plain "? ". Resetting
                        // nt_type keeps an earlier range's date/time flag from steering the
                        // Max-discard and BETWEEN choices below.
                        nt_type = false;
                        qmarks = string.Format("{0} ", "?");
                    }

                    // Binary BLOB columns from non-SQLite sources are compared as text. With
                    // prefix "A." and column "DATA" this yields "CAST(A.DATA as TEXT)", and
                    // prefix_tmp is emptied so the prefix is not written a second time in front of
                    // the CAST.
                    if (fld.Storage == FldStorage.FLD_BLOB && fld.DataSourceDefinition != DatabaseDefinitionType.DB_TYPE_SQLITE && fld.DbType.Contains("BINARY"))
                    {
                        complname = string.Format("CAST({0}{1} as TEXT)", prefix_tmp, complname);
                        prefix_tmp = string.Empty; // the prefix is inside the CAST
                    }
                    else
                    {
                        // The name is left unchanged here; the prefix is added by the
                        // condition-writing code below.
                        complname = string.Format("{0}", complname);
                    }

                    // Joins this range to the previous conditions. If this range then writes
                    // nothing (the RANGE_TYPE_EMPTY case), that case strips the dangling "AND ".
                    if (!string.IsNullOrEmpty(this.Statement))
                    {
                        this.Statement = string.Format ("{0} AND ", this.Statement);
                    }

                    // Passed to SQL3ChangeToMaxSortChar so that the adjusted max string is sized
                    // to the column's storage.
                    fldSize = fld.StorageFldSize(); // the size of the field, according to its type
                    // The max adjustment applies when DBH_OPTIMIZED_CHAR_COMPARE is off, or when
                    // the field is at index 0 of the cursor.
                    if (!dsd.CheckMask(DbhMask.DBH_OPTIMIZED_CHAR_COMPARE) || dbCrsr.GetFieldIndex(fld) == 0)
                    {
                        // Only alpha fields with a non-null max value are adjusted. The range
                        // object is modified in place, which is why the original is saved and
                        // restored at the end of this iteration.
                        if (fld.Attr == 'A' && range.Max.Value.Value != null)
                        {
                            // save the original SQL3 max string so that later he will be possible to restore it
                            maxSaved = (string)range.Max.Value.Value;
                            range.Max.Value.Value = SQL3ChangeToMaxSortChar ((string)range.Max.Value.Value, fldSize);
                        }
                    }

                    // Example: a DATE range with NO_CONSTR and Max "99991231" gets Max.Discard =
                    // true. With SET_CONSTR only "99991231" counts, and "235959" is checked only
                    // for TIME storage in NO_CONSTR. SET_TIME leaves the bound untouched. The
                    // tests compare ToString() text, so the value must format as exactly those
                    // digits.
                    if (nt_type)
                    {
                        // for Date/Times values, discard the max. boundary when having a max.Date/Time value
                        // the max. Date value is 99991231, the max. Time value is 235959
                        switch (dt_constr_state)
                        {
                            case (char) DT_CONSTR.NO_CONSTR:
                                if (range.Max.Value.Value != null && !range.Max.Value.IsNull &&
                                    (range.Max.Value.Value.ToString() == "99991231" ||
                                     (fld.Storage == FldStorage.FLD_TIME && range.Max.Value.Value.ToString() == "235959")))
                                {
                                    range.Max.Discard = true;
                                }

                                break;

                            case (char) DT_CONSTR.SET_CONSTR:
                                if (range.Max.Value.Value != null && !range.Max.Discard && !range.Max.Value.IsNull && range.Max.Value.Value.ToString() == "99991231")
                                {
                                    range.Max.Discard = true;
                                }

                                break;

                            default:
                                break;
                        }
                    }

                    // Classifies the range into one of the RANGE_TYPE_* characters. The value
                    // chosen here, possibly adjusted in the SET_CONSTR block, selects which
                    // condition shape the switch below writes and how many placeholders it counts.
                    rng_type = Sql3GetFieldRangeType(dbCrsr, range, fld, nt_type, dt_constr_state);

                    if (dt_constr_state == (char) DT_CONSTR.SET_CONSTR)
                    {
                        // prvRngType is taken from this range's own type before the combining
                        // switch, and it is this value that the SET_CONSTR branches of the writing
                        // switch consult.
                        prvRngType = rng_type;

                        // Combining table keyed on the pair (rng_type, prvRngType). An ascending,
                        // descending or constant type paired with another bounded type becomes
                        // BETWEEN, a NULL or set-const partner replaces the type, and EMPTY takes
                        // the partner's type.
                        switch (rng_type)
                        {
                            case RANGE_TYPE_ASCENDING:
                                switch (prvRngType)
                                {
                                    case RANGE_TYPE_ASCENDING: /* same, no change needed */
                                    case RANGE_TYPE_EMPTY:
                                        break;

                                    case RANGE_TYPE_DESCENDING:
                                    case RANGE_TYPE_BETWEEN:
                                    case RANGE_TYPE_CONST:
                                        rng_type = RANGE_TYPE_BETWEEN;
                                        break;

                                    case RANGE_TYPE_NULL:
                                    case RANGE_TYPE_SET_TIME_CONST:
                                    case RANGE_TYPE_SET_CONSTR_CONST:
                                        rng_type = prvRngType;
                                        break;
                                }

                                break;

                            case RANGE_TYPE_DESCENDING:
                                switch (prvRngType)
                                {
                                    case RANGE_TYPE_DESCENDING: /* same, no change needed */
                                    case RANGE_TYPE_EMPTY:
                                        break;

                                    case RANGE_TYPE_ASCENDING:
                                    case RANGE_TYPE_BETWEEN:
                                    case RANGE_TYPE_CONST:
                                        rng_type = RANGE_TYPE_BETWEEN;
                                        break;

                                    case RANGE_TYPE_NULL:
                                    case RANGE_TYPE_SET_TIME_CONST:
                                    case RANGE_TYPE_SET_CONSTR_CONST:
                                        rng_type = prvRngType;
                                        break;
                                }

                                break;

                            case RANGE_TYPE_BETWEEN:
                                switch (prvRngType)
                                {
                                    case RANGE_TYPE_ASCENDING:
                                    case RANGE_TYPE_DESCENDING:
                                    case RANGE_TYPE_BETWEEN: /* same, no change needed */
                                    case RANGE_TYPE_CONST:
                                    case RANGE_TYPE_EMPTY:
                                        break;

                                    case RANGE_TYPE_NULL:
                                    case RANGE_TYPE_SET_TIME_CONST:
                                    case RANGE_TYPE_SET_CONSTR_CONST:
                                        rng_type = prvRngType;
                                        break;
                                }

                                break;

                            case RANGE_TYPE_CONST:
                                switch (prvRngType)
                                {
                                    case RANGE_TYPE_ASCENDING:
                                    case RANGE_TYPE_DESCENDING:
                                    case RANGE_TYPE_BETWEEN:
                                    case RANGE_TYPE_EMPTY:
                                        rng_type = RANGE_TYPE_BETWEEN;
                                        break;

                                    case RANGE_TYPE_CONST:
                                    case RANGE_TYPE_NULL:
                                    case RANGE_TYPE_SET_TIME_CONST:
                                    case RANGE_TYPE_SET_CONSTR_CONST:
                                        rng_type = prvRngType;
                                        break;
                                }

                                break;

                            case RANGE_TYPE_NULL:
                                break;

                            case RANGE_TYPE_SET_TIME_CONST:
                                switch (prvRngType)
                                {
                                    case RANGE_TYPE_ASCENDING:
                                    case RANGE_TYPE_DESCENDING:
                                    case RANGE_TYPE_BETWEEN:
                                    case RANGE_TYPE_CONST:
                                    case RANGE_TYPE_EMPTY:
                                        break;

                                    case RANGE_TYPE_NULL:
                                    case RANGE_TYPE_SET_CONSTR_CONST:
                                        rng_type = RANGE_TYPE_NULL;
                                        break;
                                }

                                break;

                            case RANGE_TYPE_SET_CONSTR_CONST:
                                switch (prvRngType)
                                {
                                    case RANGE_TYPE_ASCENDING:
                                    case RANGE_TYPE_DESCENDING:
                                    case RANGE_TYPE_BETWEEN:
                                    case RANGE_TYPE_CONST:
                                    case RANGE_TYPE_SET_CONSTR_CONST:
                                    case RANGE_TYPE_EMPTY:
                                        break;

                                    case RANGE_TYPE_NULL:
                                    case RANGE_TYPE_SET_TIME_CONST:
                                        rng_type = RANGE_TYPE_NULL;
                                        break;
                                }

                                break;

                            case RANGE_TYPE_EMPTY:
                                rng_type = prvRngType;
                                break;
                        }
                    }

                    // Writes the condition for the final range type. Each case appends
                    // "prefix+column", an operator and qmarks, and adjusts cnt so that it matches
                    // the placeholders actually written.
                    switch (rng_type)
                    {
                        // Lower bound only. With empty prefix, column QTY and qmarks "? ",
                        // NO_CONSTR writes "QTY >= ? " and cnt rises by one.
                        case RANGE_TYPE_ASCENDING:
                            cnt++;

                            // Only the time part is compared. For a TIME-storage part this writes
                            // "TIME(COL)>= TIME(?) ".
                            if (dt_constr_state == (char) DT_CONSTR.SET_TIME)
                            {
                                this.Statement += string.Format ("TIME({0}{1})", prefix_tmp, complname);
                                this.Statement += string.Format ("{0} {1}", ">=", qmarks);
                            }
                            else if (dt_constr_state == (char) DT_CONSTR.NO_CONSTR)
                            {
                                this.Statement += string.Format ("{0}{1} >= {2}", prefix_tmp, complname, qmarks);
                            }
                            else
                            {
                                // SET_CONSTR lower bound. The text depends on prvRngType, and the
                                // descending, between and const previous types count one extra
                                // placeholder.
                                switch (prvRngType)
                                {
                                    case RANGE_TYPE_ASCENDING:
                                    case RANGE_TYPE_EMPTY:
                                        this.Statement += string.Format ("{0}{1} >= {2} ", prefix_tmp, complname, qmarks);
                                        break;

                                    case RANGE_TYPE_DESCENDING:
                                    case RANGE_TYPE_BETWEEN:
                                    case RANGE_TYPE_CONST:
                                        this.Statement += string.Format ("({0}{1} >= {2} AND ", prefix_tmp, complname, qmarks);
                                        this.Statement += string.Format ("TIME({0}{1})", prefix_tmp, complname);
                                        cnt++;
                                        break;

                                    case RANGE_TYPE_NULL:
                                    case RANGE_TYPE_SET_TIME_CONST:
                                    case RANGE_TYPE_SET_CONSTR_CONST:
                                        this.Statement += string.Format ("({0}{1} >= {2} AND ", prefix_tmp, complname, qmarks);
                                        this.Statement += string.Format ("TIME({0}{1})", prefix_tmp, complname);
                                        this.Statement += string.Format ("{0}", " IS NULL) ");
                                        break;
                                }
                            }

                            break;

                        // Upper bound only, for example "QTY <= ? " in NO_CONSTR, with one
                        // placeholder counted.
                        case RANGE_TYPE_DESCENDING:
                            cnt++;

                            if (dt_constr_state == (char) DT_CONSTR.SET_TIME)
                            {
                                this.Statement += string.Format ("TIME({0}{1})", prefix_tmp, complname);
                                this.Statement += string.Format ("{0} {1}", "<=", qmarks);
                            }
                            else if (dt_constr_state == (char) DT_CONSTR.NO_CONSTR)
                            {
                                this.Statement += string.Format ("{0}{1} <= {2} ", prefix_tmp, complname, qmarks);
                            }
                            else
                            {
                                // SET_CONSTR upper bound. After an ascending or between/const
                                // previous type it writes a parenthesised TIME(column) >= ? pair
                                // plus a column comparison, counting two placeholders; NULL-type
                                // previous types write IS NULL plus one comparison.
                                switch (prvRngType)
                                {
                                    case RANGE_TYPE_ASCENDING:
                                        this.Statement += "(";
                                        this.Statement += string.Format ("TIME({0}{1})", prefix_tmp, complname);
                                        this.Statement += string.Format (" >= {0} AND {1}{2} < {3}) ", qmarks, prefix_tmp, complname, qmarks);
                                        cnt++;
                                        break;

                                    case RANGE_TYPE_DESCENDING:
                                    case RANGE_TYPE_EMPTY:
                                        this.Statement += string.Format ("{0}{1} <= {2} ", prefix_tmp, complname, qmarks);
                                        break;

                                    case RANGE_TYPE_BETWEEN:
                                    case RANGE_TYPE_CONST:
                                        this.Statement += string.Format ("{0}", "(");
                                        this.Statement += string.Format ("TIME({0}{1})", prefix_tmp, complname);
                                        this.Statement += string.Format (" >= {0} AND {1}{2} <= {3}) ", qmarks, prefix_tmp, complname, qmarks);
                                        cnt++;
                                        break;

                                    case RANGE_TYPE_NULL:
                                    case RANGE_TYPE_SET_TIME_CONST:
                                    case RANGE_TYPE_SET_CONSTR_CONST:
                                        this.Statement += string.Format ("{0}", "(");
                                        this.Statement += string.Format ("{0}{1} ", prefix_tmp, complname);
                                        this.Statement += string.Format ("IS NULL AND {0}{1} < {2}) ", prefix_tmp, complname, qmarks);
                                        break;
                                }
                            }

                            break;

                        // Both bounds are bound, so two placeholders are counted before the text
                        // is chosen. The one SET_CONSTR branch that writes a single placeholder
                        // takes one back off.
                        case RANGE_TYPE_BETWEEN:
                            cnt++;
                            cnt++;

                            if (dt_constr_state != (char) DT_CONSTR.SET_CONSTR)
                            {
                                // A native date/time field in NO_CONSTR gets an explicit pair,
                                // such as "(D >= DATE(?) AND D <= DATE(?)) ". SET_TIME uses
                                // TIME(column) BETWEEN, and non-native fields use "QTY BETWEEN ?
                                // AND ? ".
                                if (nt_type)
                                {
                                    if (dt_constr_state == (char) DT_CONSTR.NO_CONSTR)
                                    {
                                        this.Statement += string.Format ("({0}{1} >= {2} ", prefix_tmp, complname, qmarks);
                                        this.Statement += string.Format ("AND {0}{1} <= {2}) ", prefix_tmp, complname, qmarks);
                                    }
                                    else
                                    {
                                        this.Statement += string.Format ("TIME({0}{1}) BETWEEN {2} AND {3} ", prefix_tmp, complname, qmarks, qmarks);
                                    }
                                }
                                else
                                {
                                    if (dt_constr_state == (char) DT_CONSTR.SET_TIME)
                                    {
                                        this.Statement += string.Format ("TIME({0}{1})", prefix_tmp, complname);
                                        this.Statement += string.Format ("BETWEEN {0} AND {1} ", qmarks, qmarks);
                                    }
                                    else
                                    {
                                        this.Statement += string.Format ("{0}{1} BETWEEN {2} AND {3} ", prefix_tmp, complname, qmarks, qmarks);
                                    }
                                }
                            }
                            else
                            {
                                // SET_CONSTR BETWEEN, chosen by prvRngType. The NULL and set-const
                                // previous types write only one placeholder, so cnt-- brings the
                                // net count for this range to one.
                                switch (prvRngType)
                                {
                                    case RANGE_TYPE_ASCENDING:
                                        this.Statement += string.Format ("{0}{1} >= {2} ", prefix_tmp, complname, qmarks);
                                        this.Statement += string.Format ("AND {0}{1} < {2}) ", prefix_tmp, complname, qmarks);
                                        break;

                                    case RANGE_TYPE_DESCENDING:
                                    case RANGE_TYPE_BETWEEN:
                                    case RANGE_TYPE_CONST:
                                    case RANGE_TYPE_EMPTY:
                                        this.Statement += string.Format ("({0}{1} >= {2} ", prefix_tmp, complname, qmarks);
                                        this.Statement += string.Format ("AND {0}{1} <= {2}) ", prefix_tmp, complname, qmarks);
                                        break;

                                    case RANGE_TYPE_NULL:
                                    case RANGE_TYPE_SET_TIME_CONST:
                                    case RANGE_TYPE_SET_CONSTR_CONST:
                                        this.Statement += string.Format ("({0}{1} >= {2} AND ", prefix_tmp, complname, qmarks);
                                        this.Statement += string.Format ("TIME({0}{1})", prefix_tmp, complname);
                                        this.Statement += string.Format ("{0}", " IS NULL) ");
                                        cnt--;
                                        break;
                                }
                            }

                            break;

                        // Exact match, for example "CODE = ? " in NO_CONSTR, with one placeholder.
                        case RANGE_TYPE_CONST:
                            cnt++;
                            if (dt_constr_state == (char) DT_CONSTR.SET_TIME)
                            {
                                this.Statement += string.Format ("TIME({0}{1})", prefix_tmp, complname);
                                this.Statement += string.Format ("= {0}", qmarks);
                            }
                            else if (dt_constr_state == (char) DT_CONSTR.NO_CONSTR)
                            {
                                this.Statement += string.Format ("{0}{1} = {2} ", prefix_tmp, complname, qmarks);
                            }
                            else
                            {
                                // SET_CONSTR constant. An ascending, descending or between
                                // previous type turns it into a two-placeholder >= / < pair, const
                                // or empty keeps "=", and NULL-type previous types add an IS NULL
                                // test.
                                switch (prvRngType)
                                {
                                    case RANGE_TYPE_ASCENDING:
                                        this.Statement += string.Format ("{0}{1} >= {2} ", prefix_tmp, complname, qmarks);
                                        this.Statement += string.Format ("AND {0}{1} < {2}) ", prefix_tmp, complname, qmarks);
                                        cnt++;
                                        break;

                                    case RANGE_TYPE_DESCENDING:
                                    case RANGE_TYPE_BETWEEN:
                                        this.Statement += string.Format ("({0}{1} >= {2} ", prefix_tmp, complname, qmarks);
                                        this.Statement += string.Format ("AND {0}{1} < {2}) ", prefix_tmp, complname, qmarks);
                                        cnt++;
                                        break;

                                    case RANGE_TYPE_CONST:
                                    case RANGE_TYPE_EMPTY:
                                        this.Statement += string.Format ("{0}{1} = {2} ", prefix_tmp, complname, qmarks);
                                        break;

                                    case RANGE_TYPE_NULL:
                                    case RANGE_TYPE_SET_TIME_CONST:
                                    case RANGE_TYPE_SET_CONSTR_CONST:
                                        this.Statement += string.Format ("({0}{1} >= {2} AND ", prefix_tmp, complname, qmarks);
                                        this.Statement += string.Format ("TIME({0}{1})", prefix_tmp, complname);
                                        this.Statement += string.Format ("{0}", " IS NULL) ");
                                        break;
                                }
                            }

                            break;

                        // Writes "COL IS NULL " and binds nothing, so cnt is unchanged.
                        case RANGE_TYPE_NULL:
                            this.Statement += string.Format ("{0}{1} IS NULL ", prefix_tmp, complname);

                            break;

                        // Lower bound combined with an IS NULL test on the same column. One
                        // placeholder is counted.
                        case RANGE_TYPE_SET_TIME_CONST:
                            cnt++;
                            if (dt_constr_state == (char) DT_CONSTR.SET_TIME)
                            {
                                this.Statement += string.Format ("TIME({0}{1})", prefix_tmp, complname);
                                this.Statement += string.Format (" >= {0} ", qmarks);
                            }
                            else
                            {
                                this.Statement += string.Format ("{0}{1} >= {2} ", prefix_tmp, complname, qmarks);
                            }
                            this.Statement += string.Format ("AND {0}{1} IS NULL ", prefix_tmp, complname);

                            break;

                        // IS NULL test combined with one bound. Native date/time in NO_CONSTR uses
                        // "<", SET_TIME compares TIME(column) with "<=", and everything else uses
                        // "<=". One placeholder in each case.
                        case RANGE_TYPE_SET_CONSTR_CONST:
                            cnt++;
                            if (nt_type && dt_constr_state == (char) DT_CONSTR.NO_CONSTR)
                            {
                                this.Statement += string.Format ("{0}{1} IS NULL AND {2} < {3} ", prefix_tmp, complname, complname, qmarks);
                            }
                            else if (dt_constr_state == (char) DT_CONSTR.SET_TIME)
                            {
                                this.Statement += string.Format ("{0}{1} IS NULL AND ", prefix_tmp, complname);
                                this.Statement += string.Format ("TIME({0}{1})", prefix_tmp, complname);
                                this.Statement += string.Format ("<= {0}", qmarks);
                            }
                            else
                            {
                                this.Statement += string.Format ("{0}{1} IS NULL AND {2} <= {3} ", prefix_tmp, complname, complname, qmarks);
                            }

                            break;

                        // Outside SET_CONSTR, an empty range writes nothing. Inside SET_CONSTR, a
                        // condition is written from prvRngType: NULL nets zero placeholders (++
                        // then --), BETWEEN nets two, and the others net one.
                        case RANGE_TYPE_EMPTY:
                            if (dt_constr_state == (char) DT_CONSTR.SET_CONSTR)
                            {
                                cnt++;

                                switch (prvRngType)
                                {
                                    case RANGE_TYPE_EMPTY:
                                        break;

                                    case RANGE_TYPE_ASCENDING:
                                        this.Statement += string.Format ("TIME({0}{1})", prefix_tmp, complname);
                                        this.Statement += string.Format (" >= {0} ", qmarks);
                                        break;

                                    case RANGE_TYPE_DESCENDING:
                                        this.Statement += string.Format ("TIME({0}{1})", prefix_tmp, complname);
                                        this.Statement += string.Format (" <= {0} ", qmarks);
                                        break;

                                    case RANGE_TYPE_BETWEEN:
                                        this.Statement += string.Format ("{0}", "(");
                                        this.Statement += string.Format ("TIME({0}{1})", prefix_tmp, complname);
                                        this.Statement += string.Format (" >= {0} AND ", qmarks);
                                        this.Statement += string.Format ("TIME({0}{1})", prefix_tmp, complname);
                                        this.Statement += string.Format (" <= {0}) ", qmarks);
                                        cnt++;
                                        break;

                                    case RANGE_TYPE_CONST:
                                        this.Statement += string.Format ("TIME({0}{1})", prefix_tmp, complname);
                                        this.Statement += string.Format (" = {0} ", qmarks);
                                        break;

                                    case RANGE_TYPE_NULL:
                                        this.Statement += string.Format ("{0}{1} IS NULL ", prefix_tmp, complname);
                                        cnt--;
                                        break;

                                    case RANGE_TYPE_SET_TIME_CONST:
                                        this.Statement += string.Format ("TIME({0}{1})", prefix_tmp, complname);
                                        this.Statement += string.Format (" >= {0} AND ", qmarks);
                                        this.Statement += string.Format ("TIME({0}{1})", prefix_tmp, complname);
                                        this.Statement += string.Format ("{0}", " IS NULL ");
                                        break;

                                    case RANGE_TYPE_SET_CONSTR_CONST:
                                        this.Statement += string.Format ("{0}", "(");
                                        this.Statement += string.Format ("TIME({0}{1})", prefix_tmp, complname);
                                        this.Statement += string.Format ("{0}", " IS NULL AND ");
                                        this.Statement += string.Format ("TIME({0}{1})", prefix_tmp, complname);
                                        this.Statement += string.Format (" <= {0}) ", qmarks);
                                        break;
                                }
                            }
                            else
                            {
                                // Removes the "AND " appended before this range, so "A = ? AND "
                                // becomes "A = ? " and the statement never ends in a bare AND.
                                if (this.Statement.EndsWith("AND "))
                                {
                                    this.Statement = this.Statement.Remove(this.Statement.Length - 4);
                                }
                            }

                            break;
                    }

                    // restore max validator string back (if set)
                    if (!string.IsNullOrEmpty(maxSaved))
                    {
                        // Puts back the original max string that was replaced for alpha
                        // comparison, so later users of this RangeData see the caller's value.
                        range.Max.Value.Value = maxSaved;
                    }
                }
            }

            Logger.Instance.WriteDevToLog("BuildRangesStmt(): <<<<< " + Statement);

            // The count of placeholders written across all included ranges. The matching condition
            // text stays in this.Statement.
            return cnt;
        }

        /// <summary>
        /// Statement builder procedure for the beginning position.
        /// </summary>
        /// <param name="dbCrsr">dbCrsr - the input cursor</param>
        /// <param name="reverse">true/false - do we need to update in reverse.</param>
        /// <returns>number of sql variables used by the start position statements</returns>
        /// <remarks>
        /// our statement is: ((seg1 cond val1) && (seg2 cond val2) && .... (segn cond valn))
        /// where seg1...segn are segm2varNo values - gateway support, and cond is one of [< <= > >= =]
        /// which we support due to the record position
        /// Built from the END to the START.
        /// </remarks>
        public int BuildStartPosStmt(GatewayAdapterCursor dbCrsr, bool reverse)
        {
            // Number of SQL variables walked for this cursor: key segments, plus either posKey
            // segments (views) or one extra variable (non-unique or nullable keys), depending on
            // the branches below.
            int tot_vars;
            GatewayCursor gc;
            DBKey key = null, posKey = null;
            DBSegment dbSeg = null;
            int seg;
            bool key_is_unique = false;
            bool segment_is_asc = false;
            bool seg_is_asc_check = false;
            bool key_has_segs = false;
            bool key_nullable = false;
            bool fld_null = false;
            DataSourceDefinition dsd = dbCrsr.Definition.DataSourceDefinition;
            SQL3Dbd dbd;
            DBField fld = null;
            List<Sql3SqlVar> sql3_vars = null;
            string fld_name = string.Empty;
            int cnt = 0;
            int i = 0, j = 0;
            // Level bounds. last_lvl is derived from the real segment count, and first_lvl stays 0
            // throughout this method.
            int k = 0, last_lvl = 0;
            int first_lvl = 0;
            int segs = 0;
            int virtual_segs = 0;
            string prefix = string.Empty;
            string prefix_tmp = string.Empty;
            bool prefix_needed;
            // Starting value only; it is overwritten by Sql3GetDbCrsrIndex before use when a
            // prefix is needed.
            int dbc_index = 255;
            string prev_stmt = string.Empty;
            bool nullable;

            // Reset to "?" for every variable, and replaced by a DATE/TIME/DATETIME wrapper for
            // native date/time columns.
            string qMarks = "?";
            // Joiner placed before every variable's condition except the first, which gets an
            // empty string.
            string search_stmt_str = " AND";
            string stmt_tmp = string.Empty;

            // Initialization
            Statement = string.Empty;
            // As in BuildRangesStmt, gc is used without a null check, so the cursor must already
            // be registered in GatewayCursorTbl.
            GatewayCursorTbl.TryGetValue(dbCrsr, out gc);

            Logger.Instance.WriteDevToLog("BuildStartPosStmt(): >>>>> " + (reverse ? "REVERSE" : "ORIGINAL"));

            // get info about the key from SQL3_dbd_tbl table
            DbdTbl.TryGetValue(dsd, out dbd);

            // Exist cursors qualify column names; prefix_needed makes each key field pick its own
            // handle's alias below.
            if (dbCrsr.CursorType == CursorType.Exist)
            {
                prefix_tmp = SQL3PrefixBuf;
                prefix_needed = true;
            }
            else
            {
                prefix_needed = false;
                prefix_tmp = prefix;
            }

            // A cursor with a key, or any view, gets one condition per key level. Otherwise a
            // single rowid condition is built in the else branch.
            if (dbCrsr.Definition.Key != null || dbd.IsView)
            {
                if (dbCrsr.Definition.Key != null)
                {
                    key = dbCrsr.Definition.Key;
                    // A unique key with no nullable segment identifies a row by itself, so no
                    // extra variables are needed.
                    key_is_unique = key.CheckMask(KeyMasks.KEY_UNIQUE);
                    key_nullable = CheckKeyNullable(dbCrsr, true);
                }
                else
                {
                    // A keyless view positions on gc.PosKey, which also serves as key for the
                    // segment lookups below.
                    posKey = gc.PosKey;
                    key = posKey;
                }

                if (dbCrsr.Definition.Key != null)
                {
                    // The variable list comes from gc.Key.SqlVars and must hold at least tot_vars
                    // entries for the indexing below.
                    sql3_vars = gc.Key.SqlVars;

                    if (dbd.IsView)
                    {
                        // For views, a non-unique or nullable key is extended with posKey's
                        // segments unless posKey is the key itself. Example: a non-unique key with
                        // 2 segments and a posKey with 1 gives tot_vars = 3.
                        if (key_is_unique && !key_nullable)
                        {
                            tot_vars = key.Segments.Count;
                        }
                        else
                        {
                            posKey = gc.PosKey;

                            if (!key_is_unique)
                            {
                                tot_vars = key.Segments.Count + posKey.Segments.Count;
                            }
                            else if (key == posKey)
                            {
                                tot_vars = key.Segments.Count;
                            }
                            else
                            {
                                tot_vars = key.Segments.Count + posKey.Segments.Count;
                            }
                        }
                    }
                    else
                    {
                        // When using a partial key, we need
                        // to add a pConstraint the keys dbctx_vars[i] and dbctx_vars[i+1]
                        // (i.e. first not used column and rowid)
    
                        if (key_is_unique && !key_nullable)
                        {
                            // A unique non-nullable key needs only its own segments. Otherwise one
                            // more variable follows them, so a 2-segment non-unique key gives 3.
                            tot_vars = key.Segments.Count;
                        }
                        else
                        { 
                            tot_vars = key.Segments.Count + 1;
                        }
                    }
                }
                else
                {
                    sql3_vars = gc.Key.SqlVars;
                    // A keyless view walks only posKey's segments.
                    tot_vars = posKey.Segments.Count; // do it on abstract
                }
               
                Logger.Instance.WriteDevToLog("BuildStartPosStmt(): segs = " + tot_vars);

                // build a list of the indexes of the real (non virtual) variables
                List<int> originalSegIndexes = new List<int>(tot_vars);
                // Variables with PartOfDateTime -2 are virtual and never get a level; the indexes
                // of the others are kept in order. Example: [real, virtual, real] gives
                // originalSegIndexes [0, 2] and virtual_segs = 1.
                for (i = 0; i < tot_vars; i++)
                {
                    if (sql3_vars[i].PartOfDateTime == (-2))
                    {
                        virtual_segs++;
                    }
                    else
                    {
                        originalSegIndexes.Add(i);
                    }
                }

                // segs counts real variables, and levels run from 0 to segs - 1. In the example
                // above, segs = 2 and last_lvl = 1.
                segs = tot_vars - virtual_segs;
                last_lvl = segs - 1;
                j = first_lvl;

                // We need to work from the END to the LEFT
                for (i = first_lvl; i < tot_vars; i++)
                {
                    // Each level builds its own statement from empty. Only the text kept in
                    // gc.StmtStartpos survives across levels.
                    Statement = string.Empty;

                    // Variables are visited from the last one backwards. A virtual variable adds
                    // to cnt but produces no level, so j does not advance.
                    if (sql3_vars[tot_vars - i - 1].PartOfDateTime == (-2))
                    {
                        cnt++;
                    }
                    else
                    {
                        // Level j pivots on the real variable that is j places from the end. With
                        // originalSegIndexes [0, 2], level 0 uses variable 2 and level 1 uses
                        // variable 0.
                        var realSegmentIndex = originalSegIndexes[segs - j - 1];

                        // Finds the pivot segment in the key, or past its end in posKey, and flips
                        // its direction for reverse. Example: SEGM_ASC set and reverse true gives
                        // a descending pivot.
                        if (dbd.IsView || realSegmentIndex < key.Segments.Count)
                        {
                            // Key's segments
                            if (realSegmentIndex < key.Segments.Count)
                            {
                                dbSeg = key.Segments[realSegmentIndex];
                            }
                            // Extended key's segments
                            else
                            {
                                dbSeg = posKey.Segments[realSegmentIndex - key.Segments.Count];
                            }
                            
                            segment_is_asc = dbSeg.CheckMask(SegMasks.SEGM_ASC);
                            segment_is_asc = reverse != segment_is_asc;
                        }
                        
                        // A null pivot that sorts descending, on any level after the first, gets
                        // an empty level statement.
                        if (sql3_vars[realSegmentIndex].NullIndicator == Sql3BufNullStates.NULL_IS && i != 0 && !segment_is_asc)
                        {
                            Statement = string.Empty;    // set up a statement with all zeros

                            Logger.Instance.WriteDevToLog("BuildStartPosStmt(): zeros SQL3_stmt");
                        }
                        else
                        {
                            // Otherwise the level is a conjunction over variables 0 up to the
                            // current position. seg counts the real variables written so far.
                            seg_is_asc_check = false;
                            seg = first_lvl;

                            for (k = first_lvl; k < (tot_vars - i); k++)
                            {
                                // Keep virtual variables from using

                                if (sql3_vars[k].PartOfDateTime != (-2))
                                {
                                    // Becomes true once the count of real variables written
                                    // reaches segs - j; from then on the pivot test in the next
                                    // condition can exclude a variable.
                                    if (seg == (segs - j))
                                    {
                                        seg_is_asc_check = true;
                                    }

                                    // A variable is written when any of these hold: this is level
                                    // 0, it is the first variable, it is not at the pivot
                                    // position, it has PartOfDateTime -1, or the check flag is
                                    // still off.
                                    if (i == 0 || (k == first_lvl) || (k != (tot_vars - i - 1)) || (sql3_vars[k].PartOfDateTime == (-1)) || !seg_is_asc_check)
                                    {
                                        fld_name = sql3_vars[k].SqlName;
                                        fld_null = sql3_vars[k].NullIndicator == Sql3BufNullStates.NULL_IS;
                                        fld = sql3_vars[k].Fld;
                                       
                                        // Starting parameters for cursor variables in the
                                        // Start Position statement
                                        qMarks = string.Format("{0}", "?");

                                        // The first variable starts the statement and so gets no
                                        // leading " AND".
                                        if (k == first_lvl)
                                        {
                                            search_stmt_str = string.Empty;
                                        }
                                        else
                                        {
                                            search_stmt_str = " AND";
                                        }

                                        // key_has_segs is false for every variable here, so the
                                        // prefix and nullability below come from the field's own
                                        // handle and AllowNull.
                                        key_has_segs = false;

                                        // A rowid variable is always treated as ascending. For
                                        // Exist cursors it is qualified with handle 0's alias.
                                        if (sql3_vars[k].SqlType == Sql3Type.SQL3TYPE_ROWID)
                                        {
                                            segment_is_asc = true;

                                            if (dbCrsr.CursorType == CursorType.Exist)
                                            {
                                                prefix_tmp = string.Format ("{0}.", gc.DbhPrefix[0]);
                                            }
                                            
                                            stmt_tmp = string.Format("{0}{1}", prefix_tmp, fld_name);
                                        }
                                        else
                                        {
                                            // For keyed cursors, direction and field come from key
                                            // segment k, or from posKey once k passes the key's
                                            // segment count. Keyless views index posKey directly.
                                            if (dbCrsr.Definition.Key != null)
                                            {
                                                if (k < key.Segments.Count)
                                                {
                                                    var keySegs = key.Segments;
                                                    segment_is_asc = keySegs[k].CheckMask(SegMasks.SEGM_ASC);
                                                    fld = keySegs[k].Field;
                                                }
                                                else
                                                {
                                                    var posKeySegs = posKey.Segments;
                                                    segment_is_asc = posKeySegs[k - key.Segments.Count].CheckMask(SegMasks.SEGM_ASC);
                                                    fld = posKeySegs[k - key.Segments.Count].Field;
                                                }
                                            }
                                            else
                                            {
                                                var posKeySegs = posKey.Segments;
                                                segment_is_asc = posKeySegs[k].CheckMask(SegMasks.SEGM_ASC);
                                                fld = posKeySegs[k].Field;
                                            }

                                            // For Exist cursors the prefix is the alias of the
                                            // handle the field comes from. Sql3GetDbCrsrIndex
                                            // returning 9999 falls back to handle 0's alias.
                                            if (prefix_needed)
                                            {
                                                if (!key_has_segs)
                                                {
                                                    dbc_index = Sql3GetDbCrsrIndex(dbCrsr, fld);
                                                }

                                                if (key_has_segs || dbc_index == 9999)
                                                {
                                                    prefix_tmp = string.Format ("{0}.", gc.DbhPrefix[0]);
                                                }
                                                else
                                                {
                                                    prefix_tmp = string.Format ("{0}.", gc.DbhPrefix[gc.SourceDbh[dbc_index]]);
                                                }
                                            }
                                            stmt_tmp = string.Format("{0}{1}", prefix_tmp, fld_name);

                                            // Same text comparison for binary BLOBs of non-SQLite
                                            // sources as in BuildRangesStmt. The prefix sits
                                            // inside the CAST.
                                            if (fld.Storage == FldStorage.FLD_BLOB && fld.DataSourceDefinition != DatabaseDefinitionType.DB_TYPE_SQLITE && fld.DbType.Contains("BINARY"))
                                            {
                                                stmt_tmp = string.Format("CAST({0}{1} as TEXT)", prefix_tmp, fld_name);
                                            }
                                            else 
                                            {
                                                stmt_tmp = string.Format("{0}{1}", prefix_tmp, fld_name);
                                            }

                                            // Native date/time comparison wraps both sides.
                                            // Example: a TIME field with PartOfDateTime 0 and
                                            // prefix "A." gives "TIME(A.T1)" against "TIME(?) ".
                                            if ((fld.Storage == FldStorage.FLD_DATETIME && Sql3DateType(dsd, fld) != DateType.DATE_TO_SQLCHAR) ||
                                                (fld.Storage == FldStorage.FLD_TIME && Sql3DateType (dsd, fld) == DateType.DATE_TO_DATE))
                                            {
                                                if (fld.PartOfDateTime != 0)
                                                {
                                                    qMarks = string.Format("{0} ", "DATETIME(?)");
                                                    stmt_tmp = string.Format("DATETIME({0}{1})", prefix_tmp, fld_name);
                                                }
                                                else if (fld.Storage == FldStorage.FLD_TIME)
                                                {
                                                    qMarks = string.Format("{0} ", "TIME(?)");
                                                    stmt_tmp = string.Format("TIME({0}{1})", prefix_tmp, fld_name);
                                                }
                                                else
                                                {
                                                    qMarks = string.Format("{0} ", "DATE(?)");
                                                    stmt_tmp = string.Format("DATE({0}{1})", prefix_tmp, fld_name);
                                                }
                                            }
                                        }

                                        // Final direction for this variable: the segment's ASC
                                        // flag flipped when reverse is true.
                                        segment_is_asc = reverse != segment_is_asc;

                                        // rowid is never null. Other fields count as nullable when
                                        // the field allows null or the cursor uses an outer join.
                                        if (fld_name == "rowid")
                                        {
                                            nullable = false;
                                        }
                                        else if (!key_has_segs)
                                        {
                                            nullable = fld.AllowNull || gc.OuterJoin;
                                        }
                                        else
                                        {
                                            nullable = false;
                                        }

                                        Logger.Instance.WriteDevToLog("BuildStartPosStmt(): fld_name = " + fld_name + ", nullable = " + (nullable ? "TRUE" : "FALSE") +
                                                                    ", fld_null = " + (fld_null ? "TRUE" : "FALSE") + ", seg_asc = " + (segment_is_asc ? "TRUE" : "FALSE"));

                                        // The last level (when there is more than one) compares
                                        // only the first real variable, strictly. Descending uses
                                        // <, ascending uses >, and a null current value gives "1 =
                                        // 2 " or IS NOT NULL.
                                        if (j == last_lvl && j != first_lvl) /* last level */
                                        {
                                            if (!segment_is_asc)
                                            {
                                                if (nullable)
                                                {
                                                    if (fld_null)
                                                    {
                                                        // "1 = 2" is always false, so this level matches no
                                                        // rows.
                                                        Statement += "1 = 2 ";
                                                    }
                                                    else
                                                    {
                                                        // Nullable descending keeps null rows alongside
                                                        // those below the value, for example "(A.K < ? OR
                                                        // A.K IS NULL)".
                                                        Statement += string.Format("({0} < {1}", stmt_tmp, qMarks);
                                                        Statement += string.Format(" OR {0} IS NULL)", stmt_tmp);
                                                    }
                                                }
                                                else
                                                {
                                                    Statement += string.Format("{0} < {1}", stmt_tmp, qMarks);
                                                }
                                            }
                                            else
                                            {
                                                if (nullable)
                                                {
                                                    if (fld_null)
                                                    {
                                                        Statement += string.Format("{0} IS NOT NULL ", stmt_tmp);
                                                    }
                                                    else
                                                    {
                                                        Statement += string.Format("{0} {1} > {2}", search_stmt_str, stmt_tmp, qMarks);
                                                    }
                                                }
                                                else
                                                {
                                                    Statement += string.Format("{0} > {1}", stmt_tmp, qMarks);
                                                }
                                            }
                                        }
                                        else if (seg < (segs - j - 1)) // one of the middle segments
                                        {
                                            // Earlier variables on a level are fixed to the
                                            // current record's values, for example " AND K1 = ?",
                                            // or to " AND K1 IS NULL " when that value is null.
                                            if (nullable && fld_null)
                                            {
                                                Statement += string.Format ("{0} {1} IS NULL ", search_stmt_str, stmt_tmp);
                                            }
                                            else
                                            {
                                                Statement += string.Format ("{0} {1} = {2}", search_stmt_str, stmt_tmp, qMarks);
                                            }
                                        }
                                        else if (j == first_lvl) // first level
                                        {
                                            // Level 0 ends with an inclusive comparison (<= or >=)
                                            // on its last variable, so the current record itself
                                            // still qualifies.
                                            if (!segment_is_asc)
                                            {
                                                if (nullable)
                                                {
                                                    if (fld_null)
                                                    {
                                                        if (first_lvl != last_lvl)
                                                        {
                                                            // With more than one level, a null descending
                                                            // nullable variable writes nothing at level 0;
                                                            // skipping to the next k also leaves seg and cnt
                                                            // unchanged.
                                                            continue;
                                                        }

                                                        // With a single level, the literal NULLWHERE is
                                                        // stored in place of a condition.
                                                        Statement += "NULLWHERE";
                                                    }
                                                    else
                                                    {
                                                        Statement += string.Format("{0} ({1} <= {2} ", search_stmt_str, stmt_tmp, qMarks);
                                                        Statement += string.Format(" OR {0} IS NULL)", stmt_tmp);
                                                    }
                                                }
                                                else
                                                {
                                                    Statement += string.Format("{0} {1} <= {2}", search_stmt_str, stmt_tmp, qMarks);
                                                }
                                            }
                                            else
                                            {
                                                if (nullable)
                                                {
                                                    if (fld_null)
                                                    {
                                                        Statement += string.Format("{0} {1} IS NULL", search_stmt_str, stmt_tmp);
                                                    }
                                                    else
                                                    {
                                                        Statement += string.Format("{0} {1} >= {2}", search_stmt_str, stmt_tmp, qMarks);
                                                    }
                                                }
                                                else
                                                {
                                                    Statement += string.Format("{0} {1} >= {2}", search_stmt_str, stmt_tmp, qMarks);
                                                }
                                            }
                                        }
                                        else // last position segment
                                        {
                                            // The pivot on levels between the first and the last
                                            // is strict, moving past the current record; a null
                                            // current value turns into IS NOT NULL.
                                            if (!segment_is_asc)
                                            {
                                                if (nullable)
                                                {
                                                    if (fld_null)
                                                    {
                                                        Statement += string.Format("{0} {1} IS NOT NULL ", search_stmt_str, stmt_tmp);
                                                    }
                                                    else
                                                    {
                                                        Statement += string.Format("{0} ({1} < {2}", search_stmt_str, stmt_tmp, qMarks);
                                                        Statement += string.Format(" OR {0} IS NULL)", stmt_tmp);
                                                    }
                                                }
                                                else
                                                {
                                                    Statement += string.Format ("{0} {1} < {2}", search_stmt_str, stmt_tmp, qMarks);
                                                }
                                            }
                                            else
                                            {
                                                if (nullable)
                                                {
                                                    if (fld_null)
                                                    {
                                                        Statement += string.Format ("{0} {1} IS NOT NULL ", search_stmt_str, stmt_tmp);
                                                    }
                                                    else
                                                    Statement += string.Format ("{0} {1} > {2}", search_stmt_str, stmt_tmp, qMarks);
                                                }
                                                else
                                                {
                                                    Statement += string.Format ("{0} {1} > {2}", search_stmt_str, stmt_tmp, qMarks);
                                                }
                                            }
                                        }

                                        // cnt counts only level-0 variables. Each append lengthens
                                        // Statement, so the count rises by one for every variable
                                        // written at level 0, including IS NULL ones.
                                        if (!Statement.Equals(prev_stmt) && (j == first_lvl))
                                        {
                                            cnt++;
                                        }

                                        prev_stmt = Statement;

                                        seg++;
                                    }
                                }
                            } // for
                        }

                        // Each level's text is stored under its level index, so StmtStartpos must
                        // have room for segs entries.
                        gc.StmtStartpos[j] = Statement;

                        Logger.Instance.WriteDevToLog("BuildStartPosStmt(): level: " + j + " = " + gc.StmtStartpos[j]);
                        j++;
                    }
                } // for level
            }
            else
            {
                // a rowid stat must be built and updated only once, since its values are strings, not pointers.
                // is also has no Exact
                if (reverse)
                {
                    // With neither key nor view, one rowid condition is built: "<=" when reverse
                    // is set and ">=" otherwise.
                    gc.StmtStartpos[0] = "rowid <= ? ";
                }
                else
                {
                    gc.StmtStartpos[0] = "rowid >= ? ";
                }

                // i is still 0 here, so this logs level 0.
                Logger.Instance.WriteDevToLog("BuildStartPosStmt(): level: " + i + " = " + gc.StmtStartpos[i]);
                // Setting i to 1 makes StrtposCnt equal 1 below, and the one rowid variable is
                // counted.
                i = 1;
                cnt++; 
            }

            // Level count. In the key branch i ends at tot_vars, so 3 variables with 1 virtual
            // give 2 levels.
            gc.StrtposCnt = i - virtual_segs;

            Logger.Instance.WriteDevToLog("BuildStartPosStmt(): <<<<< sqlvars = " + cnt);

            // Returns the variables counted at level 0 plus one for each virtual variable, or 1
            // for the rowid form.
            return cnt;
        }
    }
}
