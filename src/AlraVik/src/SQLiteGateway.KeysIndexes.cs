/*
 * Classifies field ranges for query building, binds key segments into SQL variables, and builds
 * and drops table and index DDL for the SQLite gateway. SQL3SqldaGetKey walks a key's segments and
 * fills one Sql3SqlVar per segment through SqlvarFill or SqlvarValFill, and may add a rowid slot
 * after them. FilCreate assembles CREATE TABLE text in the shared Statement property. AddIndexes
 * and AddIndex then append a PRIMARY KEY constraint into that same text before FilCreate closes
 * and executes it. When AddIndexes runs without the primary-key-only flag, it clears Statement
 * before each key, so each CREATE INDEX executes on its own; DropIndexes and DropIndex remove
 * indexes key by key.
 */
namespace AlraVik.src
{
   using com.magicsoftware.gatewaytypes;
   using com.magicsoftware.gatewaytypes.data;
   using System;
   using System.Collections.Generic;
   using util.com.magicsoftware.util; 




   public partial class SQLiteGateway : ISQLGateway
   {
      /// <summary>
      /// Returns a range-type character for one field's range. It starts from RANGE_TYPE_EMPTY,
      /// which is what comes back when no branch below matches, for instance when both ends are
      /// unbound. The range's types and discard flags may be changed while classifying, but they
      /// are put back before returning.
      /// </summary>
      public char Sql3GetFieldRangeType(GatewayAdapterCursor dbCrsr, RangeData range, DBField fld, bool dateFl, char datetimeRange)
      {

         char rangeType = RANGE_TYPE_EMPTY;
         int rangeLen = fld.StorageFldSize();
         bool checkEqual = false;
         System.Collections.Generic.List<RangeData> rangesVec;
         RangeData existing_range;
         bool oldMinDiscard = false;
         bool oldMaxDiscard = false;
         bool modifyRanges = false;
         bool genFinalType = false;
         DataSourceDefinition pDta = dbCrsr.Definition.DataSourceDefinition;

         // checkEqual marks a single-value range: both ends hold equal non-null value objects with
         // the same null flag. It stays false for a datetime-storage field when dateFl is set and
         // datetimeRange is SET_CONSTR.
         if (range.Min.Value.Value != null && range.Max.Value.Value != null)
         {
            if (range.Min.Value.Value.Equals(range.Max.Value.Value) && range.Min.Value.IsNull == range.Max.Value.IsNull)
            {
               if (!dateFl || datetimeRange != (char)DT_CONSTR.SET_CONSTR || fld.Storage != FldStorage.FLD_DATETIME)
               {
                  checkEqual = true;
               }
               else
               {
                  checkEqual = false;
               }
               
            }
            else
            {
               checkEqual = false;
            }
         }
         else
         {
            checkEqual = false;
         }
         
         // A field whose PartOfDateTime is set is tied to another field whose Isn equals that
         // value, and its range is adjusted before classification.
         if (fld.PartOfDateTime > 0)
         {
            if (fld.Storage == FldStorage.FLD_DATETIME)
            {
               // For a datetime field an exact match is not reported as CONST. A parameter range
               // is switched to value bounds so it falls into the value branch below, and
               // genFinalType restores both types to RANGE_PARAM at the end. Trace: min = max =
               // parameter X, both non-null; types become VALUE and checkEqual is false, so unless
               // the string tests apply, the result is BETWEEN.
               if (checkEqual)
               {
                  checkEqual = false;
                  if (range.Min.Type == RangeType.RANGE_PARAM)
                  {
                     range.Min.Type = range.Max.Type = RangeType.RANGE_VALUE;
                     genFinalType = true;
                  }
               }
            }
            // For a time field, find the first existing cursor range on the linked field (Isn
            // equal to PartOfDateTime). Where both that range and this one bound the same side,
            // this side is marked discarded so it is not classified again. The previous flags are
            // saved and restored after classification.
            if (fld.Storage == FldStorage.FLD_TIME)
            {
               rangesVec = dbCrsr.Ranges;
               for (int i = 0; i < dbCrsr.Ranges.Count; i++)
               {
                  existing_range = rangesVec[i];
                  if (dbCrsr.Definition.FieldsDefinition[existing_range.FieldIndex].Isn == fld.PartOfDateTime)
                  {
                     oldMinDiscard = range.Min.Discard;
                     oldMaxDiscard = range.Max.Discard;
                     modifyRanges = true;
                     if (existing_range.Min.Type != RangeType.RANGE_UNBOUND && range.Min.Type != RangeType.RANGE_UNBOUND)
                     {
                        range.Min.Discard = true;
                     }
                     if (existing_range.Max.Type != RangeType.RANGE_UNBOUND && range.Max.Type != RangeType.RANGE_UNBOUND)
                     {
                        range.Max.Discard = true;
                     }
                     break;
                  }
               }
            }
         }

         // A parameter lower bound outside the SET_CONSTR date case decides the type alone: NULL
         // when its value is null, otherwise CONST. The upper bound is not looked at here.
         if (range.Min.Type == RangeType.RANGE_PARAM && 
             (!dateFl || datetimeRange != (char)DT_CONSTR.SET_CONSTR) && 
              (! range.Min.Discard))
         {
            if (range.Min.Value.IsNull)
            {
               rangeType = RANGE_TYPE_NULL;
            }
            else
            {
               rangeType = RANGE_TYPE_CONST;
            }
         } 
         else if (((range.Min.Type == RangeType.RANGE_VALUE && range.Max.Type == RangeType.RANGE_VALUE) || 
             (range.Min.Type == RangeType.RANGE_PARAM && dateFl == true && datetimeRange == (char)DT_CONSTR.SET_CONSTR)) &&
             (! range.Min.Discard) && (! range.Max.Discard))
         {
            // Reached with two usable value bounds, or a parameter bound in the SET_CONSTR date
            // case, and neither end discarded.
            if (!range.Min.Value.IsNull && !range.Max.Value.IsNull)
            {
               // With both values non-null, an exact match is CONST. For string fields an empty
               // upper value means open above (ASCENDING) and an empty lower value means open
               // below (DESCENDING). Example: min "A", max "" gives ASCENDING; min "A", max "M"
               // gives BETWEEN.
               if (checkEqual)
               {
                  rangeType = RANGE_TYPE_CONST;
               } 
               else if (fld.IsString() && !string.IsNullOrEmpty(range.Min.Value.Value.ToString()) && string.IsNullOrEmpty(range.Max.Value.Value.ToString()))
               {
                  rangeType = RANGE_TYPE_ASCENDING;
               }
               else if (fld.IsString() && string.IsNullOrEmpty(range.Min.Value.Value.ToString()) && !string.IsNullOrEmpty(range.Max.Value.Value.ToString()))
               {
                  rangeType = RANGE_TYPE_DESCENDING;
               }
               else
               {
                  rangeType = RANGE_TYPE_BETWEEN;
               }
            } else
            {
               // When a null is involved: null lower only gives SET_CONSTR_CONST, null upper only
               // gives SET_TIME_CONST, and both null give NULL.
               if (range.Min.Value.IsNull && !range.Max.Value.IsNull)
               {
                  rangeType = RANGE_TYPE_SET_CONSTR_CONST;
               }
               else if (!range.Min.Value.IsNull && range.Max.Value.IsNull)
               {
                  rangeType = RANGE_TYPE_SET_TIME_CONST;
               }
               else
               {
                  rangeType = RANGE_TYPE_NULL;
               }
            }
         }
         
         else if (range.Min.Type == RangeType.RANGE_VALUE && (! range.Min.Discard) && 

                  (range.Max.Type != RangeType.RANGE_VALUE || (range.Max.Type == RangeType.RANGE_VALUE && range.Max.Discard)))
         {
            // Only the lower bound is a usable, non-discarded value here: null gives NULL,
            // anything else gives ASCENDING (open above).
            if (range.Min.Value.IsNull)
            {
               rangeType = RANGE_TYPE_NULL;
            } 
            else
            {
               rangeType = RANGE_TYPE_ASCENDING;
            }
         }
         else if (range.Max.Type == RangeType.RANGE_VALUE && (! range.Max.Discard) && 
                  (range.Min.Type != RangeType.RANGE_VALUE || (range.Min.Type == RangeType.RANGE_VALUE && range.Min.Discard)))
         {
            // Mirror case where only the upper bound is usable: null gives NULL, otherwise
            // DESCENDING (open below).
            if (range.Max.Value.IsNull)
            {
               rangeType = RANGE_TYPE_NULL;
            } 
            else
            {
               rangeType = RANGE_TYPE_DESCENDING;
            }
         }

         // Restores the caller's range so the temporary discard flags and type switch above do not
         // carry into later use of the same RangeData.
         if (modifyRanges)
         {
            range.Min.Discard = oldMinDiscard;
            range.Max.Discard = oldMaxDiscard;
         }
         if (genFinalType)
         {
            range.Min.Type = range.Max.Type = RangeType.RANGE_PARAM;
         }
         return (rangeType);
      }

      public long SQL3UpdateWhereFromDbpos(GatewayAdapterCursor db_crsr, DbPos dbPos, string stmt, int stmtSizeInChars, long pos)
      { return 0; }
      
      /// <summary>
      /// Fills sqlVar in order: one entry per key segment starting at index 0, then one more when a
      /// rowid is needed. The caller's list must hold at least Segments.Count entries, plus one
      /// when the rowid slot is added. With setValue, the current record's values are bound as
      /// well; without it, only names, types and lengths are set.
      /// </summary>
      public void SQL3SqldaGetKey(GatewayAdapterCursor dbCrsr, DBKey sortkey, List<Sql3SqlVar> sqlVar, bool setValue)
      {
         // TIME_BIND marks a time field linked to a datetime field. NO_DATE_TIME_BIND marks a
         // field with no linked segment in this key. Both are negative, so they never clash with a
         // segment index.
         const int TIME_BIND = -2;
         const int NO_DATE_TIME_BIND = -1;
         const int SQL_FREE = 3;
         GatewayCursor gatewayCursor;
         int i = 0;
         short pSqlVarIdx = 0;
         DBField pDmlFld = null;
         DataSourceDefinition pDta = dbCrsr.Definition.DataSourceDefinition;
         DBSegment seg;
         Sql3Field sqlField = new Sql3Field();
         
         bool hasTid;
         bool noKeyInTable;
         SQL3Dbd sql3Dbd;
         String name;
         bool movedTillFileStatus = false;

         // TryGetValue leaves gatewayCursor or sql3Dbd null when the table has no entry for the
         // cursor or definition.
         GatewayCursorTbl.TryGetValue(dbCrsr, out gatewayCursor);
         DbdTbl.TryGetValue(pDta, out sql3Dbd);
   
         Logger.Instance.WriteDevToLog("SQL3SqldaGetKey(): >>>>> ");

         // A unique key can identify rows by itself. Otherwise, or when CheckKeyNullable reports
         // true, the rowid is appended after the segments (see below).
         hasTid = sortkey.CheckMask(KeyMasks.KEY_UNIQUE);
         noKeyInTable = CheckKeyNullable(dbCrsr, true);

         // The null-indicator array is initialized before the loop, which reads it by field index
         // when binding values.
         if (setValue)
         {
            InitializeCrsrNullIndicator(gatewayCursor, dbCrsr, false, out movedTillFileStatus);
         }

         for (i = 0; i < sortkey.Segments.Count; i++)
         {
            seg = sortkey.Segments[i];
            name = seg.Field.DbName;
            sqlField.Name = name;

            pDmlFld = seg.Field;
            Logger.Instance.WriteDevToLog(String.Format("SQL3SqldaGetKey(): fld_idx = {0}, name = {1}", dbCrsr.GetFieldIndex(seg.Field), sqlField.Name));
            sqlField.FieldLen = pDmlFld.Length;

            // The bind length drops by one for AlphaZString and by two for UnicodeZString. For
            // example, a field of Length 10 binds as 9 or 8.
            if (pDmlFld.Storage == FldStorage.AlphaZString)
            {
               sqlField.FieldLen--;
            }
            if (pDmlFld.Storage == FldStorage.UnicodeZString)
            {
               sqlField.FieldLen -= 2;
            }
            // Each segment takes the next sqlVar entry, so entries line up with segment order.
            sqlField.SqlVar = sqlVar[pSqlVarIdx++];
            sqlField.Fld = seg.Field;
            sqlField.GatewayAdapterCursor = dbCrsr;
            sqlField.DataSourceDefinition = dbCrsr.Definition.DataSourceDefinition;
            sqlField.Storage = pDmlFld.Storage;
            sqlField.Whole = pDmlFld.Whole;
            sqlField.Dec = pDmlFld.Dec;
            sqlField.AllowNull = pDmlFld.AllowNull;
            // Sets PartOfDateTime for the bind. Time fields tied to a datetime field get
            // TIME_BIND. Other tied fields get the index of the segment in this key whose field
            // Isn matches, or NO_DATE_TIME_BIND when none matches. Example: segments [D with Isn
            // 5, X] and a field with PartOfDateTime 5 give 0.
            if (pDmlFld.PartOfDateTime != 0)
            {
               if (pDmlFld.Storage == FldStorage.FLD_TIME)
               {
                  sqlField.PartOfDateTime = TIME_BIND;
               }
               else
               {
                  int partOfDateTimeIdx;

                  for (partOfDateTimeIdx = 0; partOfDateTimeIdx < sortkey.Segments.Count; partOfDateTimeIdx++)
                  {
                     if (sortkey.Segments[partOfDateTimeIdx].Field.Isn == pDmlFld.PartOfDateTime)
                        break;
                  }
                  if (partOfDateTimeIdx < sortkey.Segments.Count)
                  {
                     sqlField.PartOfDateTime = partOfDateTimeIdx;
                  }
                  else
                  {
                     sqlField.PartOfDateTime = NO_DATE_TIME_BIND;
                  }
               }
            }
            else
            {
               sqlField.PartOfDateTime = NO_DATE_TIME_BIND;
            }
            if (setValue)
            {
               bool fldIsDate;

               // Dates bound as date values rather than SQL character text are datetime fields
               // unless their date type is DATE_TO_SQLCHAR, and time fields whose date type is
               // DATE_TO_DATE. These are converted to the internal string form instead of going
               // through SqlvarValFill.
               if ((pDmlFld.Storage == FldStorage.FLD_DATETIME && Sql3DateType(pDta, pDmlFld) != DateType.DATE_TO_SQLCHAR) ||
                        (pDmlFld.Storage == FldStorage.FLD_TIME && Sql3DateType(pDta, pDmlFld) == DateType.DATE_TO_DATE))
               {
                  fldIsDate = true;
               }
               else
               {
                  fldIsDate = false;
               }
   
               int seg_idx = Sql3GetDbCrsrIndex(dbCrsr, seg.Field);

               // Both the null indicator and the buffer are read at the cursor's field index of
               // the segment's field, not at the segment position.
               sqlField.NullIndicator = gatewayCursor.NullIndicator[dbCrsr.GetFieldIndex(seg.Field)];
               sqlField.Buf = dbCrsr.CurrentRecord.GetValue(dbCrsr.GetFieldIndex(pDmlFld)); 
            
               if (fldIsDate)
               {
                  String tmpStr;

                  // SqlvarFill sets the sqlvar's type and length and copies Buf into SqlData; the
                  // converted string then replaces SqlData. The string casts below require Buf to
                  // hold a string.
                  SqlvarFill(ref sqlField, true, true, false);
                  if (pDmlFld.PartOfDateTime != 0)
                  {
                     Sql3DateToInternal((string)sqlField.Buf, out tmpStr, pDmlFld.StorageFldSize());
                  }
                  else if (pDmlFld.Storage == FldStorage.FLD_TIME)
                  {
                     Sql3TimeToInternal((string)sqlField.Buf, out tmpStr);
                  }
                  else
                  {
                     Sql3DateToInternal((string)sqlField.Buf, out tmpStr, pDmlFld.StorageFldSize());
                  }
                  sqlField.SqlVar.SqlData = tmpStr;
               }
               else 
               {
                  // varIdx is the slot just taken, because pSqlVarIdx was already advanced.
                  SqlvarValFill(sqlField.SqlVar, sqlField, (pSqlVarIdx - 1), false, SQL_FREE);
               }
            }
            else
            {
               // Without setValue, only the descriptive part of the sqlvar is filled and no value
               // conversion happens.
               SqlvarFill(ref sqlField, false, false, false);
            }
         }

         // Adds a rowid slot when the key is not unique or CheckKeyNullable returned true, and the
         // table is not a view. The slot takes the next sqlVar entry after the segments.
         if (!hasTid || (hasTid && noKeyInTable))
         {
            if (! sql3Dbd.IsView)
            {
               Logger.Instance.WriteDevToLog(String.Format("SQL3SqldaGetKey(): using sqlvar[{0}] for TID", pSqlVarIdx));
               sqlField.SqlVar = sqlVar[pSqlVarIdx++];
               sqlField.Name = "rowid";
               sqlField.Storage = default(FldStorage);
               sqlField.Whole = 0;
               sqlField.Dec = 0;
               sqlField.GatewayAdapterCursor = dbCrsr;
               sqlField.DataSourceDefinition = dbCrsr.Definition.DataSourceDefinition;
               sqlField.AllowNull = false;
   
               sqlField.FieldLen = 4;
               sqlField.PartOfDateTime = NO_DATE_TIME_BIND;
        
               // special case for view - fld can be find using ALIAS
               if (dbCrsr.CursorType == CursorType.VIEW)
               {
                  // For a view cursor, the null indicator is read at the rowid slot's position,
                  // one past the last segment.
                  sqlField.NullIndicator = gatewayCursor.NullIndicator[pSqlVarIdx - 1];
               }
               else
               {
                  sqlField.NullIndicator = SQL3NotNull;
               }
               // Setting SqlType to ROWID before SqlvarFill makes it skip Sql3GetType and the
               // numeric precision step, so the length stays the 4 set above.
               sqlField.SqlVar.SqlType = Sql3Type.SQL3TYPE_ROWID;
               sqlField.SqlVar.IsBlob = false;
               sqlField.SqlVar.DataSourceType = Convert.ToString(Sql3Type.SQL3TYPE_ROWID);
               sqlField.SqlVar.typeAffinity = TypeAffinity.TYPE_AFFINITY_INTEGER;
               SqlvarFill(ref sqlField, false, false, false);
               Logger.Instance.WriteDevToLog("SQL3SqldaGetKey():  table with non unique sort key - using TID as unique rowid");
            }
         }

         Logger.Instance.WriteDevToLog("SQL3SqldaGetKey(): <<<<< ");
      }
   
      /// <summary>
      /// Copies a Sql3Field's description into its SqlVar: name, types, affinity, length, data,
      /// null indicator, field and PartOfDateTime link. The length starts from FieldLen, is
      /// replaced by the size from the type lookup, and is then padded per type.
      /// </summary>
      public void SqlvarFill(ref Sql3Field sql3Field, bool bindVar, bool charDateBind, bool forInsert)
      {
         const int TIME_BIND = -2;
         GatewayCursor dataset;
         string fldSignature;
         int fldSignatureSize;
         string dataSourceType = string.Empty;
      
         fldSignatureSize = sql3Field.FieldLen;
         
         GatewayCursorTbl.TryGetValue(sql3Field.GatewayAdapterCursor, out dataset);
         Logger.Instance.WriteDevToLog(String.Format( "SqlvarFill(): >>>>> sql3Field.Name = {0}, sql3Field.Storage = {1}, sql3Field.FieldLen = {2}", sql3Field.Name, sql3Field.Storage, sql3Field.FieldLen));

         sql3Field.SqlVar.SqlName = sql3Field.Name;
         
         // Blob fields use the blob type lookup only for inserts, and the size it reports is then
         // replaced by FieldLen. Other non-rowid fields go through Sql3GetType, which alone sets
         // dataSourceType, so rowid and blob binds end with it empty.
         if (forInsert && sql3Field.IsBlob())
         {
            Sql3GetBlobType(sql3Field.Fld, out fldSignature,  out fldSignatureSize, out sql3Field.SqlVar.SqlType, out sql3Field.SqlVar.dateType, out sql3Field.SqlVar.typeAffinity);
            sql3Field.SqlVar.IsBlob = true;

            if (forInsert)
            {
               fldSignatureSize = sql3Field.FieldLen;
            }
         }
         else 
         {
            if (sql3Field.SqlVar.SqlType != Sql3Type.SQL3TYPE_ROWID)
            {
               Sql3GetType(sql3Field.DataSourceDefinition, sql3Field.Fld, out fldSignature, out fldSignatureSize, out sql3Field.SqlVar.SqlType, out sql3Field.SqlVar.dateType, out dataSourceType, charDateBind, bindVar, out sql3Field.SqlVar.typeAffinity);
            }
         }
         
         
         // Extra length per type is one for DECIMAL, NUMERIC and STR, and two for WSTR. For
         // example, a STR signature size of 20 gives SqlLen 21.
         if (sql3Field.SqlVar.SqlType == Sql3Type.SQL3TYPE_DECIMAL || sql3Field.SqlVar.SqlType == Sql3Type.SQL3TYPE_NUMERIC)
         {
            fldSignatureSize++;
         }
         
         if (sql3Field.SqlVar.SqlType == Sql3Type.SQL3TYPE_STR)
         {
            fldSignatureSize++;
         }
         
       
         if (sql3Field.SqlVar.SqlType == Sql3Type.SQL3TYPE_WSTR)
         {
            fldSignatureSize = fldSignatureSize + 2;
         }
            
         
         if (sql3Field.SqlVar.SqlType != Sql3Type.SQL3TYPE_ROWID)
         {
            // Numeric fields (Attr 'N') get precision Whole + Dec and scale Dec. For example,
            // Whole 7 and Dec 2 give precision 9 and scale 2.
            if (sql3Field.Fld.Attr == 'N')
            {
               sql3Field.SqlVar.DataPrecision = sql3Field.Whole + sql3Field.Dec;
               sql3Field.SqlVar.DataScale = sql3Field.Dec;
            }
         }
         sql3Field.SqlVar.SqlData = sql3Field.Buf;
         // A NumericString field whose definition is marked sqlServer is bound as STR and gets one
         // more length unit.
         if (sql3Field.Storage == FldStorage.NumericString && sql3Field.Fld.DataSourceDefinition == DatabaseDefinitionType.sqlServer)
         {
            sql3Field.SqlVar.SqlType = Sql3Type.SQL3TYPE_STR;
            fldSignatureSize++;
         }
         
         // A time field linked to a datetime field binds a blank string of the final length
         // instead of Buf.
         if (sql3Field.Storage == FldStorage.FLD_TIME && sql3Field.PartOfDateTime == TIME_BIND)
         {
            sql3Field.SqlVar.SqlData = new String(' ', fldSignatureSize);
         }
        
         sql3Field.SqlVar.SqlLen = fldSignatureSize;
         sql3Field.SqlVar.NullIndicator = sql3Field.NullIndicator;
         sql3Field.SqlVar.DataSourceType = dataSourceType;
         sql3Field.SqlVar.Fld = sql3Field.Fld;
         sql3Field.SqlVar.PartOfDateTime = sql3Field.PartOfDateTime;
         Logger.Instance.WriteDevToLog("SqlvarFill(): <<<<<");
      }

      /// <summary>
      /// Fills the sqlvar's descriptive fields unless prepared is set, and optionally logs numeric
      /// details. Sql3AddValSqldata then writes the value from Buf's string form into
      /// sqlVar.SqlData, using the computed SqlLen and SqlType.
      /// </summary>
      public void SqlvarValFill(Sql3SqlVar sqlVar, Sql3Field pSQL3Field, int varIdx, bool prepared, int quotes)
      { 
         const int SQL_FREE = 3;
         Logger.Instance.WriteDevToLog("SqlvarValFill(): >>>>>");
         if (!prepared)
         {
            SqlvarFill(ref pSQL3Field, true, true, false);
         }
         // Numeric field details are logged only at Development level or above, and not at Basic.
         if (Logger.Instance.LogLevel >= Logger.LogLevels.Development && Logger.Instance.LogLevel != Logger.LogLevels.Basic) 
            SQLLogging.SQL3LogNumberFld(sqlVar); 
         Sql3AddValSqldata(out sqlVar.SqlData, sqlVar.SqlLen, sqlVar.SqlType, sqlVar.SqlLen, pSQL3Field.Fld, pSQL3Field.Buf.ToString(), SQL_FREE, sqlVar.IsMinRange);
         Logger.Instance.WriteDevToLog(String.Format("SqlvarValFill(): <<<<< ind - {0}" , pSQL3Field.SqlVar.NullIndicator));
      }

      /// <summary>
      /// Builds and runs CREATE TABLE for sql3Dbd and returns 0 or an error code. A failure in
      /// AddIndexes or AddForKeys becomes B_ILL, and the statement is then not executed. Example
      /// text: CREATE TABLE T (A &lt;type&gt; NOT NULL,B &lt;type&gt; NULL DEFAULT 'x', CONSTRAINT
      /// k PRIMARY KEY (A)).
      /// </summary>
      public int FilCreate(SQL3Dbd sql3Dbd, List<DataSourceDefinition> referencedDbhVec, DatabaseDefinition dbDefinition)
      {
         const int B_ILL = 51;
         int error = 0;
         DBField pFld = null;
         String fldName = null;
         String fldSignature;
         String pFldTypeVar = null;
         int fldSignatureSize = 0;
         DataSourceDefinition dataSourceDefinition = sql3Dbd.DataSourceDefinition;
         int i = 0;
         Sql3Type sqlTypeFldType;
         DateType sqlDateFldType;
         int sqlLength;
         String defaultValue;
         bool hasDefault;
         SQL3Connection sql3Con;
         int defaultValueLength;
         const String NO_DEFAULT = "NO DEFAULT";
         Boolean firstField = true;

         Logger.Instance.WriteDevToLog(String.Format("FilCreate(): >>>>> table name - {0}", sql3Dbd.FullName));
         
         sql3Con = ConnectionTbl[sql3Dbd.DatabaseName];
         String sql3Stmt = String.Format("CREATE TABLE {0} (", sql3Dbd.TableName);
         
         // flds counts every field, including linked time fields that get no column below.
         sql3Dbd.flds = dataSourceDefinition.Fields.Count;
         for (i = 0; i < dataSourceDefinition.Fields.Count; i++)
         {
            pFld = dataSourceDefinition.Fields[i];
      
            // A time field tied to a datetime field gets no column of its own. firstField places
            // commas only between emitted columns, so skipped fields leave no stray separator.
            if ((pFld.Storage != FldStorage.FLD_TIME) || (pFld.PartOfDateTime == 0))
            {
               fldName = dataSourceDefinition.Fields[i].DbName;
               
               fldSignatureSize = pFld.Length;

               if (!firstField)
               {
                  sql3Stmt += ",";
               }
               else
               {
                  firstField = false;
               }
               Logger.Instance.WriteDevToLog(String.Format("FilCreate(): idx = {0}, field_type[0] = {1},len = {2}", i, pFld.Storage, fldSignatureSize));
               sql3Stmt += String.Format("{0} ", fldName);
               // An explicit DbType is used verbatim; otherwise the type signature comes from
               // Sql3GetType with both bind flags off.
               pFldTypeVar = pFld.DbType;
               if (String.IsNullOrEmpty(pFldTypeVar))
               {
                  string extraParams;
                  TypeAffinity typeAffinity;
                  Sql3GetType(dataSourceDefinition, pFld, out fldSignature, out sqlLength, out sqlTypeFldType, out sqlDateFldType, out extraParams, false, false, out typeAffinity);
                  sql3Stmt += fldSignature;
               }
               else
               {
                  sql3Stmt += pFldTypeVar;
               }
               
               if (!pFld.AllowNull)
               {
                  sql3Stmt += " NOT NULL";
               }
               else
               {
                  sql3Stmt += " NULL";
               }

               if (String.IsNullOrEmpty(pFld.DbDefaultValue))
               {
                  defaultValueLength = 0;
               } 
               else
               {
                  defaultValueLength = pFld.DbDefaultValue.Length;
               }
               
               if (defaultValueLength > 0)
               {
                  hasDefault = true;
                  defaultValue = pFld.DbDefaultValue;
                  
               
                  // A default equal to NO DEFAULT, compared case-insensitively, suppresses the
                  // DEFAULT clause; the length check only skips the comparison for longer values.
                  // Attr 'U' values are quoted unless they already contain a quote, so abc becomes
                  // DEFAULT 'abc'. Other values are inserted as written.
                  if (!String.IsNullOrEmpty(defaultValue))
                  {
                     if (defaultValueLength <= NO_DEFAULT.Length)
                     {
                        if (defaultValue.ToUpper() == NO_DEFAULT)
                        {
                           hasDefault = false;
                        }
                        else
                        {
                           hasDefault = true;
                        }
                     }
                     
                     if (hasDefault)
                     {
                        if (pFld.Attr == 'U')
                        {
                           if (defaultValue.Contains("\'"))
                           {
                              sql3Stmt += String.Format(" DEFAULT {0}", defaultValue);
                           } 
                           else
                           {
                              sql3Stmt += String.Format(" DEFAULT '{0}'", defaultValue);
                           }
                        }
                        else
                        {
                           sql3Stmt += String.Format(" DEFAULT {0}", defaultValue);
                        }
                     }  
                  }
               }
            }
         }

         // Statement is the shared buffer: AddIndexes with primaryKeyOnly true appends the PRIMARY
         // KEY constraint into it before the closing parenthesis. REINDEX mode uses
         // REINDEX_OPEN_MODE, which leaves constraint keys out.
         this.Statement = sql3Stmt;
         if (sql3Dbd.mode != DbOpen.REINDEX)
         {
            error = AddIndexes(sql3Dbd, IndexingMode.CREATE_MODE, true); 
         }
         else
         {
            error = AddIndexes(sql3Dbd, IndexingMode.REINDEX_OPEN_MODE, true); 
         }
         
         if (error != 0)
         {
            error = B_ILL;
         } 
         else
         {
            error = AddForKeys (sql3Dbd, referencedDbhVec, dbDefinition);
         }

         if (error != 0)
         {
            error = B_ILL;
         }

         // The closing parenthesis is appended even after a failure, but the statement runs only
         // when error is 0.
         this.Statement += ")";
       
         Logger.Instance.WriteDevToLog(String.Format("FilCreate(): <<<<< sql3_stmt = {0}", this.Statement));

         if (error != 0)
         {
            error = B_ILL;
         }
         else
        error = SQLiteLow.LibExecuteStatement(this.Statement, sql3Con); 
   
         Logger.Instance.WriteDevToLog(String.Format("FilCreate(): <<<<< errcode = {0}", error));
         return (error);
      }

      /// <summary>
      /// Asks the low-level library whether the table named FullName exists on the connection
      /// registered for the database name, and returns its code unchanged.
      /// </summary>
      public int FileExist(SQL3Dbd sql3Dbd)
      {
         int errCode = 0;

         Logger.Instance.WriteDevToLog("FileExist(): >>>>>");
         errCode = SQLiteLow.LibFilExist(ConnectionTbl[sql3Dbd.DatabaseName], sql3Dbd.FullName);
         Logger.Instance.WriteDevToLog(String.Format( "FileExist(): <<<<< errcode = {0}", errCode));
         return (errCode);
      }


      /// <summary>
      /// Runs AddIndex for every key marked KEY_STATIC and stops at the first nonzero code. With
      /// primaryKeyOnly true, only the primary key constraint text is appended to Statement. With
      /// false, each non-primary key is created by its own CREATE INDEX.
      /// </summary>
      public int AddIndexes(SQL3Dbd sql3Dbd, IndexingMode indexingMode, bool primaryKeyOnly)
      {
         int errCode = 0;
         int i = 0;
         // 9999 stands for no clustered key. It is replaced by the index of the first key that is
         // both static and clustered.
         int clusteredIndexIdx = 9999;

         SQL3Connection sql3Con = ConnectionTbl[sql3Dbd.DatabaseName];

         Logger.Instance.WriteDevToLog(String.Format("AddIndexes(): >>>>> number = {0}", sql3Dbd.DataSourceDefinition.Keys.Count));
         for (i = 0; i < sql3Dbd.DataSourceDefinition.Keys.Count; i++) 
         {
            if (sql3Dbd.DataSourceDefinition.Keys[i].CheckMask(KeyMasks.KEY_STATIC) && sql3Dbd.DataSourceDefinition.Keys[i].CheckMask(KeyMasks.KEY_CLUSTERED))
            {
               clusteredIndexIdx = i;
               break;
            }
         }

         if (errCode == 0) 
         {
            for (i = 0; i < sql3Dbd.DataSourceDefinition.Keys.Count; i++) 
            {
               if (sql3Dbd.DataSourceDefinition.Keys[i].CheckMask(KeyMasks.KEY_STATIC))
               {
                  // Clearing Statement per key keeps each CREATE INDEX separate. In
                  // primary-key-only mode, Statement still holds the CREATE TABLE text and must
                  // not be cleared.
                  if (! primaryKeyOnly)
                  {
                     Statement = String.Empty;
                  }
                  errCode = AddIndex(sql3Dbd, i, (i == clusteredIndexIdx), indexingMode, primaryKeyOnly);
               }
               if (errCode != 0)
               {
                  break;
               }
            }
         }
      
         Logger.Instance.WriteDevToLog(String.Format("AddIndexes(): <<<<< errorCode = {0}", errCode));
         return (errCode);
      }

      /// <summary>
      /// Appends or runs DDL for key idx. Constraint keys are handled only in CREATE_MODE, other
      /// keys in CREATE_MODE or REINDEX_OPEN_MODE, and any other combination only logs. A primary
      /// key with primaryKeyOnly adds CONSTRAINT name PRIMARY KEY (cols) to Statement without
      /// executing. A non-primary key without primaryKeyOnly builds and executes CREATE [UNIQUE]
      /// INDEX. Other combinations change nothing and return 0.
      /// </summary>
      public int AddIndex(SQL3Dbd sql3Dbd, int idx, bool clusteredIndex, IndexingMode indexingMode, bool primaryKeyOnly)
      {
         const int NO_RECORD = (int)SQLiteErrorCode.SQL3_DONE;
         int errCode = 0;
         String fld1Name;
         int segNumber;
         DBSegment seg;
         DBKey key = sql3Dbd.DataSourceDefinition.Keys[idx];
         String SQL3_UNIQUE = "UNIQUE";
         String SQL3_NON_UNIQUE = "";
         String keyName = string.Empty;
      
         SQL3Connection sql3Con = ConnectionTbl[sql3Dbd.DatabaseName];

         Logger.Instance.WriteDevToLog(String.Format("AddIndex(): >>>>> number = {0}", idx));
      
         if ((key.CheckMask(KeyMasks.KEY_CONSTRAINT) && indexingMode == IndexingMode.CREATE_MODE) ||
            (!key.CheckMask(KeyMasks.KEY_CONSTRAINT) && ((indexingMode == IndexingMode.REINDEX_OPEN_MODE) || (indexingMode == IndexingMode.CREATE_MODE))))
         {
            if ((key.CheckMask(KeyMasks.KEY_PRIM) & primaryKeyOnly)) 
            {
               keyName = Sql3GetKeyName(sql3Dbd.DataSourceDefinition.Name, key);
               Statement += String.Format(", CONSTRAINT {0} PRIMARY KEY (", keyName);
            
               for (segNumber = 0; segNumber < key.Segments.Count; segNumber++)
               {
                  seg = key.Segments[segNumber];
                  // Time fields linked to a datetime field have no column, so they are left out of
                  // the column list. ASC_DESC adds DESC after a column.
                  if (seg.Field.Storage != FldStorage.FLD_TIME || seg.Field.PartOfDateTime == 0)
                  {
                     if (segNumber > 0)
                     {
                        Statement += ", ";
                     }
                     fld1Name = seg.Field.DbName;
                     Statement += fld1Name;
                     if (seg.CheckMask(SegMasks.ASC_DESC))
                     {
                        Statement += " DESC";
                     }
                  }
               }
               Statement += ")";

               if (errCode == NO_RECORD)
               {
                  errCode = 0;
               }
            }
            else if (!key.CheckMask(KeyMasks.KEY_PRIM) && !primaryKeyOnly)
            {
               String indexType;
               if (key.CheckMask(KeyMasks.KEY_UNIQUE))   
               {
                  indexType = SQL3_UNIQUE;
               }
               else 
               {
                  indexType = SQL3_NON_UNIQUE;
               }

               keyName = Sql3GetKeyName(sql3Dbd.DataSourceDefinition.Name, key);
               // create index syntax in SQLITE is: Create [unique] index  iDX on tableName (col1, col2)
               Statement += String.Format("CREATE {0} INDEX {1} ", indexType, keyName);
               // Example text: CREATE UNIQUE INDEX k1 ON T (A, B DESC). A non-unique key leaves
               // the type word empty.
               Statement += String.Format("ON {0} (", sql3Dbd.TableName);
               for (segNumber = 0; segNumber < key.Segments.Count; segNumber++)
               {
                  seg = key.Segments[segNumber];
                  if (seg.Field.Storage != FldStorage.FLD_TIME || seg.Field.PartOfDateTime == 0)
                  {
                     if (segNumber > 0)
                     {
                        Statement += ", ";
                     }
                     fld1Name = seg.Field.DbName;
                     Statement += fld1Name;
                     if (seg.CheckMask(SegMasks.ASC_DESC))
                     {
                        Statement += " DESC";
                     }
                  }
               }
               Statement += ")"; 
               errCode = SQLiteLow.LibExecuteStatement(Statement, sql3Con); 

               // SQL3_DONE from execution counts as success and is reported as 0.
               if (errCode == NO_RECORD)
               {
                  errCode = 0;
               }
            }
         }
         else 
         {
            Logger.Instance.WriteDevToLog("AddIndex(): found CONSTRAINT - not added");
         }

         Logger.Instance.WriteDevToLog(String.Format("AddIndex(): <<<<< errorCode = {0}", errCode));
         return (errCode);
      }

      /// <summary>
      /// Calls DropIndex for each KEY_STATIC key in order and stops at the first nonzero code,
      /// returning it. Returns 0 when all succeed or no key is static.
      /// </summary>
      public int DropIndexes(SQL3Dbd sql3Dbd)
      {
         int error_code = 0;
         short keyNumber = 0;
      
         Logger.Instance.WriteDevToLog(String.Format("DropIndexes(): >>>>> number of indexes to drop : {0}", sql3Dbd.DataSourceDefinition.Keys.Count));
         for (keyNumber = 0; keyNumber < sql3Dbd.DataSourceDefinition.Keys.Count; keyNumber++)
         {
            if (sql3Dbd.DataSourceDefinition.Keys[keyNumber].CheckMask(KeyMasks.KEY_STATIC))
            {
               error_code = DropIndex(sql3Dbd, keyNumber);
            }
            if (error_code != 0)
            {
               break;
            }
         }
      
         Logger.Instance.WriteDevToLog(String.Format("DropIndexes(): <<<<< errorCode = {0}", error_code));
         return (error_code);
      }
     
      /// <summary>
      /// Drops key idx when it is a constraint key or the table is not being reindexed; otherwise
      /// it does nothing and returns 0. The name comes from Sql3GetKeyName and the table part from
      /// Sql3SeperateTable applied to FullName.
      /// </summary>
      public int DropIndex(SQL3Dbd sql3Dbd, short idx)
      {
         int error_code = 0;
         string ixName = string.Empty;
         string pStmt = string.Empty;
         String tableName = string.Empty;

         SQL3Connection sql3Con = ConnectionTbl[sql3Dbd.DatabaseName];
                                              
         Logger.Instance.WriteDevToLog(String.Format("DropIndex(): >>>>> key to drop = {0}", idx));
         if (sql3Dbd.DataSourceDefinition.Keys[idx].CheckMask(KeyMasks.KEY_CONSTRAINT) || (sql3Dbd.mode != DbOpen.REINDEX))
         {
            ixName = Sql3GetKeyName(sql3Dbd.DataSourceDefinition.Name, sql3Dbd.DataSourceDefinition.Keys[idx]);
            Sql3SeperateTable(sql3Dbd.FullName, out tableName);
             
            if (!String.IsNullOrEmpty(ixName))
            {
               pStmt += ixName;
            }
            // A primary key is dropped through ALTER TABLE ... DROP text with SQL3_DROP_PRMKEY.
            // Other keys pass only the index name with SQL3_DROP_INDEX.
            if (sql3Dbd.DataSourceDefinition.Keys[idx].CheckMask(KeyMasks.KEY_PRIM))
            {
               
               pStmt = string.Format("ALTER TABLE {0} DROP {1}", tableName, ixName);                  
               error_code = SQLiteLow.LibDrop(ConnectionTbl[sql3Dbd.DatabaseName], pStmt, DropObject.SQL3_DROP_PRMKEY);
            } 
            else
            {
               error_code = SQLiteLow.LibDrop(ConnectionTbl[sql3Dbd.DatabaseName], pStmt, DropObject.SQL3_DROP_INDEX);		
            }
         }
         Logger.Instance.WriteDevToLog(String.Format("DropIndex(): <<<<< errorCode = {0}", error_code));
         return (error_code);
      }
   }
}
