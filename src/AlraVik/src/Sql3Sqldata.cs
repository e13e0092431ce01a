using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using com.magicsoftware.gatewaytypes;
using com.magicsoftware.gatewaytypes.data;
using com.magicsoftware.util;
using util.com.magicsoftware.util;

namespace AlraVik.src
{
	// the sqlda's conversions: host record, ranges and positions to bound values, fetched values to the record
	public partial class Sql3Sqldata
	{
		internal const int TIME_BIND = -2;           // the time half of a date+time pair: a var with no '?'
		internal const int NO_DATE_TIME_BIND = -1;
		const int SQL_FREE = 3;

		// n fresh vars
		public void SQL3SqldaAlloc(int n)
		{
			Logger.Instance.WriteDevToLog(String.Format("SQL3SqldaAlloc(): >>>>> n = {0}", n));
			SqlVars = new List<Sql3SqlVar>(n);
			for (int i = 0; i < n; i++)
				SqlVars.Add(NewVar());
			// Both counts equal n, the size of the new list.
			Sqld = Sqln = n;
			Logger.Instance.WriteDevToLog("SQL3SqldaAlloc(): <<<<<");
		}

		public void SQL3SqldaFree()
		{
			Logger.Instance.WriteDevToLog(String.Format("SQL3SqldaFree(): >>>>> sqln = {0}", Sqln));
			SqlVars.Clear();
			Sqld = Sqln = 0;
			Logger.Instance.WriteDevToLog("SQL3SqldaFree(): <<<<<");
		}

		// Fills vars from startIdx with the values of a position: the rowid for a table; for a view one var per
		// position key segment (the time half of a date+time pair as a var with no '?').
		// keepNulls: a NULL segment gets a NULL var (a key sqlda); otherwise it is skipped (its WHERE says IS NULL).
		// prepared: the vars are described already, only the values are set.
		// Returns the number of vars filled.
		public int SQL3SqldaFromDbpos(GatewayAdapterCursor dbCrsr, int startIdx, DbPos dbPos, bool keepNulls, bool prepared)
		{
			GatewayCursor gc;
			SQL3Dbd dbd;
			DataSourceDefinition dsd = dbCrsr.Definition.DataSourceDefinition;
			byte[] buf = dbPos.Get();
			int cnt = 0;

			gateway.GatewayCursorTbl.TryGetValue(dbCrsr, out gc);
			gateway.DbdTbl.TryGetValue(dsd, out dbd);
			Logger.Instance.WriteDevToLog(String.Format("SQL3SqldaFromDbpos(): >>>>> start = {0}, view = {1}, keep nulls = {2}, prepared = {3}",
				startIdx, dbd.IsView, keepNulls, prepared));

			if (!dbd.IsView)
			{
				// bytes 0-3 the length (4), bytes 4-7 the rowid
				Sql3SqlVar v = VarAt(startIdx);
				v.SQL3SqlvarTid();
				// The 4-byte rowid is widened to long; the length in bytes 0-3 is not read.
				v.SqlData = (long)BitConverter.ToInt32(buf, 4);
				cnt = 1;
			}
			else
			{
				List<DBSegment> segs = gc.PosKey.Segments;
				object[] vals = new object[segs.Count];
				int pos = 0;

				// per segment a 2-byte length (0 = NULL) then the bytes
				for (int s = 0; s < segs.Count; s++)
				{
					// A length of 0 leaves vals[s] null, which the second pass treats as a NULL
					// segment. Only the 2 length bytes are consumed then.
					short len = BitConverter.ToInt16(buf, pos);
					pos += 2;
					if (len > 0)
						vals[s] = DecodeSegment(dsd, segs[s].Field, gateway.GetBytes(buf, pos, len));
					pos += len;
				}

				// A second pass is needed because a date segment joins with its time partner's
				// value, and that partner may come later in the segments.
				for (int s = 0; s < segs.Count; s++)
				{
					DBField fld = segs[s].Field;
					bool isNull = vals[s] == null;
					if (isNull && !keepNulls)
						continue;

					int partOfDateTime = NO_DATE_TIME_BIND;
					object val = vals[s];
					if (fld.Storage == FldStorage.FLD_TIME && fld.PartOfDateTime != 0)
						partOfDateTime = TIME_BIND;
					else if (fld.PartOfDateTime != 0)
					{
						// The partner's segment index is stored, not its var index; with NULL
						// segments skipped the two can differ.
						int partner = segs.FindIndex(seg => seg.Field.Isn == fld.PartOfDateTime);
						if (partner >= 0)
						{
							partOfDateTime = partner;
							// DATETIME(?) takes the date and the time of the pair
							if (gateway.Sql3IsSqlDateTime(dsd, fld) && val is string date && date.Length == 10 && vals[partner] != null)
							{
								string time = (string)vals[partner];
								if (time.IndexOf(':') < 0)
									gateway.Sql3TimeToInternal(time, out time);
								val = date + " " + time;
							}
						}
					}

					// cnt counts only filled vars, so a skipped NULL segment leaves no gap in the
					// var list.
					Sql3SqlVar v = VarAt(startIdx + cnt++);
					Sql3BufNullStates ind = isNull ? Sql3BufNullStates.NULL_IS : gateway.SQL3NotNull;
					// When prepared, the vars keep their earlier description and only the null
					// indicator and value are set.
					if (!prepared)
						Describe(v, dbCrsr, fld, partOfDateTime, val, ind);
					v.NullIndicator = ind;
					v.SqlData = val;
				}
			}

			Logger.Instance.WriteDevToLog(String.Format("SQL3SqldaFromDbpos(): <<<<< vars = {0}", cnt));
			return cnt;
		}

		// the values of the cursor's own ranges from var 0, as BuildRangesStmt(dbCrsr, false, ...) puts their '?'
		public int SQL3SqldaAllRanges(GatewayAdapterCursor dbCrsr, GatewayCursor gc, bool prepared)
		{
			Logger.Instance.WriteDevToLog(String.Format("SQL3SqldaAllRanges(): >>>>> rngs = {0}, prepared = {1}", gc.Rngs, prepared));
			int cnt = FillRanges(dbCrsr, gc, 0, false, prepared);
			Logger.Instance.WriteDevToLog(String.Format("SQL3SqldaAllRanges(): <<<<< vars = {0}", cnt));
			return cnt;
		}

		// the values of the join ranges (onlyLinks = 1) or of all ranges (0) from var 0, as
		// BuildRangesStmt(dbCrsr, onlyLinks, ...) puts their '?'; prepared: the vars are described already
		public int SQL3SqldaRange(GatewayAdapterCursor dbCrsr, int onlyLinks, bool prepared)
		{
			GatewayCursor gc;
			gateway.GatewayCursorTbl.TryGetValue(dbCrsr, out gc);
			Logger.Instance.WriteDevToLog(String.Format("SQL3SqldaRange(): >>>>> only links = {0}, prepared = {1}", onlyLinks, prepared));
			int cnt = FillRanges(dbCrsr, gc, 0, onlyLinks != 0, prepared);
			Logger.Instance.WriteDevToLog(String.Format("SQL3SqldaRange(): <<<<< vars = {0}", cnt));
			return cnt;
		}

		// The SQL range's parameters, from the given var on. The host hands its SQL range as text only
		// (GatewayAdapterCursor.SqlRng), so a '?' that SQL3StmtBuildSqlRngs counted in it has no value of
		// the host's: it is bound as NULL.
		public int SQL3SqldaSqlRange(GatewayAdapterCursor dbCrsr, Sql3SqlVar firstVar, bool prepared)
		{
			GatewayCursor gc;
			gateway.GatewayCursorTbl.TryGetValue(dbCrsr, out gc);
			int idx = SqlVars.IndexOf(firstVar);
			Logger.Instance.WriteDevToLog(String.Format("SQL3SqldaSqlRange(): >>>>> sql range = {0}, vars = {1}, from {2}", dbCrsr.SqlRng, gc.SqlRngs, idx));
			for (int i = 0; i < gc.SqlRngs; i++)
			{
				Sql3SqlVar v = VarAt(idx + i);
				if (!prepared)
				{
					v.SqlName = "sqlrng";
					v.SqlType = Sql3Type.SQL3TYPE_STR;
					v.PartOfDateTime = NO_DATE_TIME_BIND;
				}
				// Every sql-range '?' is bound as NULL, described or not.
				v.NullIndicator = Sql3BufNullStates.NULL_IS;
				v.SqlData = null;
			}
			Logger.Instance.WriteDevToLog("SQL3SqldaSqlRange(): <<<<<");
			return gc.SqlRngs;
		}

		// copies the vars that are not NULL into toVars from idx on; returns how many
		public int SQL3SqldaNoNullCopy(List<Sql3SqlVar> toVars, int idx)
		{
			int cnt = 0;
			Logger.Instance.WriteDevToLog(String.Format("SQL3SqldaNoNullCopy(): >>>>> sqld = {0}, to {1}", Sqld, idx));
			// Only the first Sqld vars are looked at.
			for (int i = 0; i < Sqld; i++)
			{
				if (SqlVars[i].NullIndicator == Sql3BufNullStates.NULL_IS)
					continue;
				// toVars grows with fresh vars as far as needed; existing entries are overwritten.
				while (toVars.Count <= idx + cnt)
					toVars.Add(NewVar());
				CopyVar(SqlVars[i], toVars[idx + cnt]);
				cnt++;
			}
			Logger.Instance.WriteDevToLog(String.Format("SQL3SqldaNoNullCopy(): <<<<< copied = {0}", cnt));
			return cnt;
		}

		// describes this sqlda's vars (CrsrGetCurr's output) as the cursor's Output describes the same columns
		public void SQL3SqldaCurrOutput(GatewayAdapterCursor dbCrsr)
		{
			GatewayCursor gc;
			gateway.GatewayCursorTbl.TryGetValue(dbCrsr, out gc);
			Logger.Instance.WriteDevToLog(String.Format("SQL3SqldaCurrOutput(): >>>>> sqln = {0}", Sqln));
			// gc.Output must hold at least Sqln vars.
			for (int i = 0; i < Sqln; i++)
			{
				Sql3SqlVar v = VarAt(i);
				CopyVar(gc.Output.SqlVars[i], v);
				// The description is copied but the value is cleared and marked not NULL, so no
				// value from Output is carried over before the fetch.
				v.SqlData = null;
				v.NullIndicator = gateway.SQL3NotNull;
			}
			Logger.Instance.WriteDevToLog("SQL3SqldaCurrOutput(): <<<<<");
		}

		// fetched values (var i = field i) into the cursor's CurrentRecord, in the host's forms
		public void SQL3SqldaToBuff(GatewayAdapterCursor dbCrsr)
		{
			List<DBField> flds = dbCrsr.Definition.FieldsDefinition;
			DataSourceDefinition dsd = dbCrsr.Definition.DataSourceDefinition;
			Record rec = dbCrsr.CurrentRecord;

			Logger.Instance.WriteDevToLog(String.Format("SQL3SqldaToBuff(): >>>>> fields = {0}", flds.Count));
			// The loop stops at whichever is shorter, the fields or the vars.
			for (int i = 0; i < flds.Count && i < SqlVars.Count; i++)
			{
				DBField fld = flds[i];
				object data = SqlVars[i].SqlData;
				if (SqlVars[i].NullIndicator == Sql3BufNullStates.NULL_IS || data == null)
					continue;
				// When its date partner is among the fields, the time half is set from the date's
				// column further down. Without a partner, it is converted on its own like any
				// time.
				if (fld.Storage == FldStorage.FLD_TIME && fld.PartOfDateTime != 0 && PartnerIndex(flds, fld) >= 0)
					continue;  // taken from its date's column

				if (gateway.Sql3IsSqlDateTime(dsd, fld))
				{
					if (fld.Storage == FldStorage.FLD_TIME)
						rec.SetValue(i, SqlTimeToHost(data));
					else
					{
						rec.SetValue(i, SqlDateToHost(data));
						// For example, "YYYY-MM-DD HH:MM:SS" gives "YYYYMMDD" to field i and
						// "HHMMSS" to the partner field t.
						int t = fld.PartOfDateTime != 0 ? PartnerIndex(flds, fld) : -1;
						if (t >= 0)
							rec.SetValue(t, SqlTimeToHost(data));
					}
					continue;
				}

				switch (fld.Storage)
				{
					case FldStorage.INTEGER:
					case FldStorage.LONG:
						rec.SetValue(i, Convert.ToInt64(data, CultureInfo.InvariantCulture));
						break;
					case FldStorage.REAL:
						rec.SetValue(i, Convert.ToDouble(data, CultureInfo.InvariantCulture));
						break;
					case FldStorage.BOOLEAN:
						// Any nonzero number reads as true.
						rec.SetValue(i, Convert.ToInt64(data, CultureInfo.InvariantCulture) != 0);
						break;
					case FldStorage.FLD_BLOB:
						rec.SetValue(i, SQLiteGateway.Sql3FetchedBlob(fld, data));
						break;
					default:
						rec.SetValue(i, Convert.ToString(data, CultureInfo.InvariantCulture));
						break;
				}
			}
			Logger.Instance.WriteDevToLog("SQL3SqldaToBuff(): <<<<<");
		}

		// the output vars' null indicators (var i for field i) into the record's null flags; its callers
		// pass only an output sqlda (isOutput true)
		public void SQL3SqlindToBuff(GatewayAdapterCursor dbCrsr, bool isOutput)
		{
			List<DBField> flds = dbCrsr.Definition.FieldsDefinition;
			Record rec = dbCrsr.CurrentRecord;

			Logger.Instance.WriteDevToLog(String.Format("SQL3SqlindToBuff(): >>>>> output = {0}", isOutput));
			for (int i = 0; i < flds.Count; i++)
			{
				int varIdx = i;
				// the time half of a date+time pair is NULL with its date
				if (flds[i].Storage == FldStorage.FLD_TIME && flds[i].PartOfDateTime != 0 && PartnerIndex(flds, flds[i]) >= 0)
					varIdx = PartnerIndex(flds, flds[i]);
				// Fields with no var keep their null flag unchanged.
				if (varIdx < SqlVars.Count)
					rec.SetNull(i, SqlVars[varIdx].NullIndicator == Sql3BufNullStates.NULL_IS);
			}
			Logger.Instance.WriteDevToLog("SQL3SqlindToBuff(): <<<<<");
		}

		// CrsrInsert's input: a var per field that BuildInsertStmt gives a '?' (the record's value as an SQL
		// value), then for a table the last var, which has no '?' and takes the new rowid
		public void SQL3SqldaInput(GatewayAdapterCursor dbCrsr, bool prepared)
		{
			SQL3Dbd dbd;
			int idx = 0;

			gateway.DbdTbl.TryGetValue(dbCrsr.Definition.DataSourceDefinition, out dbd);
			Logger.Instance.WriteDevToLog(String.Format("SQL3SqldaInput(): >>>>> prepared = {0}", prepared));
			// idx advances only for fields that get a '?', so var order matches the '?' order of
			// BuildInsertStmt.
			for (int i = 0; i < dbCrsr.Definition.FieldsDefinition.Count; i++)
			{
				if (IsInsertField(dbCrsr, i))
					FillFromRecord(VarAt(idx++), dbCrsr, i, dbCrsr.CurrentRecord, prepared);
			}
			// The rowid var always comes after the last field var.
			if (!dbd.IsView)
			{
				Sql3SqlVar rowid = VarAt(idx++);
				rowid.SQL3SqlvarTid();
				rowid.SqlData = null;
			}
			Logger.Instance.WriteDevToLog(String.Format("SQL3SqldaInput(): <<<<< vars = {0}", idx));
		}

		// CrsrUpdate's input: for each field that BuildUpdateStmt sets (and isSet) the new value, then the WHERE values:
		// the rowid for a table; for a view the position's segments and the old values of the other fields
		// (BuildWhereAllViewStmt), as many as BuildUpdateStmt counted. Returns 0.
		public int SQL3SqldaUpdate(GatewayAdapterCursor dbCrsr, int[] isSet, bool prepared)
		{
			GatewayCursor gc;
			SQL3Dbd dbd;
			List<DBField> flds = dbCrsr.Definition.FieldsDefinition;
			int idx = 0;

			gateway.GatewayCursorTbl.TryGetValue(dbCrsr, out gc);
			gateway.DbdTbl.TryGetValue(dbCrsr.Definition.DataSourceDefinition, out dbd);
			Logger.Instance.WriteDevToLog(String.Format("SQL3SqldaUpdate(): >>>>> sqld = {0}, prepared = {1}", Sqld, prepared));

			// SET: the fields BuildUpdateStmt sets (a pair's date carries its time)
			for (int i = 0; i < flds.Count; i++)
			{
				// isSet is indexed per field, so it must have at least flds.Count entries.
				if (isSet[i] != 0 && gateway.Sql3UpdateSetsField(dbCrsr, i))
					FillFromRecord(VarAt(idx++), dbCrsr, i, dbCrsr.CurrentRecord, prepared);
			}

			// WHERE
			idx += SQL3SqldaFromDbpos(dbCrsr, idx, dbCrsr.Definition.CurrentPosition, false, prepared);
			if (dbd.IsView)
			{
				// Key fields are already bound through the position segments, so they get no
				// second var. Key numbers at or beyond the field count are ignored.
				bool[] used = new bool[flds.Count];
				foreach (int k in gc.KeyArray)
					if (k < flds.Count)
						used[k] = true;

				for (int i = 0; i < flds.Count; i++)
				{
					DBField fld = flds[i];
					// An updated field with DiffUpdate 'Y' is left out of the WHERE.
					if ((dbCrsr.Definition.IsFieldUpdated[i] && fld.DiffUpdate == 'Y') || used[i])
						continue;
					if (fld.Storage == FldStorage.FLD_TIME && fld.PartOfDateTime != 0)
					{
						// A pair's time half gets a var unless it is nullable and NULL in the old
						// record.
						if (!fld.AllowNull || !dbCrsr.OldRecord.IsNull(i))
							FillFromRecord(VarAt(idx++), dbCrsr, i, dbCrsr.OldRecord, prepared);
						continue;
					}
					if (fld.AllowNull && dbCrsr.OldRecord.IsNull(i))
						continue;  // IS NULL
					FillFromRecord(VarAt(idx++), dbCrsr, i, dbCrsr.OldRecord, prepared);
				}
			}

			Logger.Instance.WriteDevToLog(String.Format("SQL3SqldaUpdate(): <<<<< vars = {0}", idx));
			// This always returns 0; the var count only goes to the log.
			return 0;
		}

		#region helpers

		static Sql3SqlVar NewVar()
		{
			Sql3SqlVar v = new Sql3SqlVar();
			// New vars start as not part of a date+time pair.
			v.PartOfDateTime = NO_DATE_TIME_BIND;
			return v;
		}

		// the var at idx (the list grows to it)
		Sql3SqlVar VarAt(int idx)
		{
			// Growing the list leaves Sqld and Sqln unchanged.
			while (SqlVars.Count <= idx)
				SqlVars.Add(NewVar());
			return SqlVars[idx];
		}

		/// <summary>
		/// The two vars end up sharing the same SqlData object.
		/// </summary>
		static void CopyVar(Sql3SqlVar from, Sql3SqlVar to)
		{
			to.SqlData = from.SqlData;
			to.SqlLen = from.SqlLen;
			to.SqlType = from.SqlType;
			to.dateType = from.dateType;
			to.typeAffinity = from.typeAffinity;
			to.SqlName = from.SqlName;
			to.NullIndicator = from.NullIndicator;
			to.PartOfDateTime = from.PartOfDateTime;
			to.Fld = from.Fld;
			to.IsBlob = from.IsBlob;
			to.DataSourceType = from.DataSourceType;
			to.DataPrecision = from.DataPrecision;
			to.DataScale = from.DataScale;
			to.IsMinRange = from.IsMinRange;
		}

		// the index of the other field of a date+time pair, -1 when it is not among the fields
		internal static int PartnerIndex(List<DBField> flds, DBField fld)
		{
			return flds.FindIndex(f => f.Isn == fld.PartOfDateTime);
		}

		// a field that BuildInsertStmt gives a '?'
		bool IsInsertField(GatewayAdapterCursor dbCrsr, int i)
		{
			DBField fld = dbCrsr.Definition.FieldsDefinition[i];
			// A field is left out if it is the time half of a pair (its date carries it), an
			// INTEGER PRIMARY KEY column, a TIMESTAMP column, or not marked updated.
			return (fld.Storage != FldStorage.FLD_TIME || fld.PartOfDateTime == 0) &&
				!gateway.Sql3CheckDbtype(fld, "INTEGER PRIMARY KEY") &&
				dbCrsr.Definition.IsFieldUpdated[i] &&
				!gateway.Sql3CheckDbtype(fld, "TIMESTAMP");
		}

		// describes var v as a bound value of fld (as SQL3SqldaGetKey does)
		void Describe(Sql3SqlVar v, GatewayAdapterCursor dbCrsr, DBField fld, int partOfDateTime, object buf,
			Sql3BufNullStates ind)
		{
			Sql3Field f = NewField(v, dbCrsr, fld, partOfDateTime, buf, ind);
			// The type is set before SqlvarFill, which describes the var from it.
			v.SqlType = Sql3Type.SQL3TYPE_STR;  // a field's var, not the rowid
			gateway.SqlvarFill(ref f, true, true, false);
		}

		// a field description for var v (CrsrPrepare describes its output vars with it too)
		internal static Sql3Field NewField(Sql3SqlVar v, GatewayAdapterCursor dbCrsr, DBField fld, int partOfDateTime, object buf, Sql3BufNullStates ind)
		{
			Sql3Field f = new Sql3Field();
			f.Name = fld.DbName;
			f.FieldLen = fld.Length;
			// Zero-terminated strings drop their terminator from the length: 1 byte for alpha, 2
			// for Unicode. For example, an AlphaZString of length 11 gives 10.
			if (fld.Storage == FldStorage.AlphaZString)
				f.FieldLen--;
			if (fld.Storage == FldStorage.UnicodeZString)
				f.FieldLen -= 2;
			f.SqlVar = v;
			f.Fld = fld;
			f.GatewayAdapterCursor = dbCrsr;
			f.DataSourceDefinition = dbCrsr.Definition.DataSourceDefinition;
			f.Storage = fld.Storage;
			f.Whole = fld.Whole;
			f.Dec = fld.Dec;
			f.AllowNull = fld.AllowNull;
			f.PartOfDateTime = partOfDateTime;
			f.NullIndicator = ind;
			f.Buf = buf;
			return f;
		}

		// var v: field i's value in rec as an SQL value (dates/times in SQL forms, a pair's date with its time)
		void FillFromRecord(Sql3SqlVar v, GatewayAdapterCursor dbCrsr, int i, Record rec, bool prepared)
		{
			List<DBField> flds = dbCrsr.Definition.FieldsDefinition;
			DataSourceDefinition dsd = dbCrsr.Definition.DataSourceDefinition;
			DBField fld = flds[i];
			bool isNull = rec.IsNull(i);
			object val = rec.GetValue(i);
			Sql3BufNullStates ind = isNull ? Sql3BufNullStates.NULL_IS : gateway.SQL3NotNull;
			// A pair's time half is described as TIME_BIND, a var with no '?'.
			int partOfDateTime = (fld.Storage == FldStorage.FLD_TIME && fld.PartOfDateTime != 0) ? TIME_BIND : NO_DATE_TIME_BIND;
			Sql3Field f = NewField(v, dbCrsr, fld, partOfDateTime, val, ind);

			if (!prepared)
			{
				v.SqlType = Sql3Type.SQL3TYPE_STR;
				gateway.SqlvarFill(ref f, true, true, true);
			}
			v.NullIndicator = ind;
			// Record values are never min bounds.
			v.IsMinRange = false;
			if (isNull)
			{
				v.SqlData = null;
				return;
			}

			if (gateway.Sql3IsSqlDateTime(dsd, fld))
			{
				string sqlVal;
				string str = Convert.ToString(val, CultureInfo.InvariantCulture);
				if (fld.Storage == FldStorage.FLD_DATETIME && fld.PartOfDateTime != 0)
				{
					int t = PartnerIndex(flds, fld);
					// A missing or NULL time partner makes the pair's date bind with "000000".
					string time = (t >= 0 && !rec.IsNull(t)) ? Convert.ToString(rec.GetValue(t), CultureInfo.InvariantCulture) : "000000";
					gateway.Sql3DateTimeToInternal(str, time, out sqlVal, fld.Length);
				}
				else if (fld.Storage == FldStorage.FLD_TIME)
					gateway.Sql3TimeToInternal(str, out sqlVal);
				else
					gateway.Sql3DateToInternal(str, out sqlVal, fld.Length);
				v.SqlData = sqlVal;
			}
			else if (fld.IsBlob())
				v.SqlData = ((GatewayBlob)val).Blob;
			else
				gateway.SqlvarValFill(v, f, SqlVars.IndexOf(v), true, SQL_FREE);
		}

		// the values of the ranges from var idx, in the order and number of the '?' that BuildRangesStmt emits
		int FillRanges(GatewayAdapterCursor dbCrsr, GatewayCursor gc, int idx, bool onlyLinks, bool prepared)
		{
			DataSourceDefinition dsd = dbCrsr.Definition.DataSourceDefinition;
			List<DBField> flds = dbCrsr.Definition.FieldsDefinition;
			// On an outer join only ranges whose source handle is 0 are taken. Otherwise crsrHdl
			// -1 admits every range.
			int crsrHdl = gc.OuterJoin ? 0 : -1;
			int cnt = 0;

			for (int i = 0; i < dbCrsr.Ranges.Count; i++)
			{
				RangeData range = dbCrsr.Ranges[i];
				DBField fld = flds[range.FieldIndex];
				char dtConstr = (char)DT_CONSTR.NO_CONSTR;
				bool ntType = false;

				// the same ranges as BuildRangesStmt takes
				if (fld.PartOfDateTime != 0)
				{
					ntType = true;
					if (fld.Storage == FldStorage.FLD_DATETIME)
						dtConstr = (char)DT_CONSTR.SET_CONSTR;
					else if (range.DatetimeRangeIdx == 0)
						dtConstr = (char)DT_CONSTR.SET_TIME;
					else if (fld.Storage != FldStorage.FLD_TIME)
						continue;
					else if (dbCrsr.Ranges.Exists(r => flds[r.FieldIndex].Isn == fld.PartOfDateTime &&
							(r.Min.Type == RangeType.RANGE_VALUE || r.Max.Type == RangeType.RANGE_VALUE)))
						dtConstr = (char)DT_CONSTR.SET_TIME;
					else
						continue;
				}

				int dbcIdx = gateway.Sql3GetDbCrsrIndex(dbCrsr, fld);
				if (!(crsrHdl == -1 || gc.SourceDbh == null || gc.SourceDbh[dbcIdx] == crsrHdl))
					continue;
				// An Exist cursor filling only links skips ranges of source handle 0.
				if (dbCrsr.CursorType == CursorType.Exist && onlyLinks && gc.SourceDbh[dbcIdx] == 0)
					continue;

				if (gateway.Sql3IsSqlDateTime(dsd, fld))
				{
					ntType = true;
					if (fld.PartOfDateTime == 0)
						dtConstr = (char)DT_CONSTR.NO_CONSTR;
				}
				else
					ntType = false;

				// as BuildRangesStmt, an alpha max is filled up with the highest sort character for the type
				// and the bound, and restored after
				string maxSaved = null;
				// The range is the cursor's own object, so the padded max is put back once its
				// vars are filled; otherwise the cursor would keep the padded value and a later
				// fill would pad it again.
				if ((!dsd.CheckMask(DbhMask.DBH_OPTIMIZED_CHAR_COMPARE) || dbCrsr.GetFieldIndex(fld) == 0) &&
					fld.Attr == 'A' && range.Max.Value.Value != null)
				{
					maxSaved = (string)range.Max.Value.Value;
					range.Max.Value.Value = gateway.SQL3ChangeToMaxSortChar(maxSaved, fld.StorageFldSize());
				}

				// BuildRangesStmt merges a pair's date type with prvRngType, which it has just set to the same
				// type: the bounds with a '?' follow from the type alone
				switch (gateway.Sql3GetFieldRangeType(dbCrsr, range, fld, ntType, dtConstr))
				{
					// Each range adds one var (min), one var (max), or two (min then max) for
					// BETWEEN; any other type adds none.
					case SQLiteGateway.RANGE_TYPE_ASCENDING:
					case SQLiteGateway.RANGE_TYPE_CONST:
					case SQLiteGateway.RANGE_TYPE_SET_TIME_CONST:
						FillBound(VarAt(idx + cnt++), dbCrsr, range, fld, true, prepared);
						break;
					case SQLiteGateway.RANGE_TYPE_DESCENDING:
					case SQLiteGateway.RANGE_TYPE_SET_CONSTR_CONST:
						FillBound(VarAt(idx + cnt++), dbCrsr, range, fld, false, prepared);
						break;
					case SQLiteGateway.RANGE_TYPE_BETWEEN:
						FillBound(VarAt(idx + cnt++), dbCrsr, range, fld, true, prepared);
						FillBound(VarAt(idx + cnt++), dbCrsr, range, fld, false, prepared);
						break;
				}

				if (maxSaved != null)
					range.Max.Value.Value = maxSaved;
			}
			return cnt;
		}

		// var v: the min or max bound of range as an SQL value
		void FillBound(Sql3SqlVar v, GatewayAdapterCursor dbCrsr, RangeData range, DBField fld, bool isMin, bool prepared)
		{
			DataSourceDefinition dsd = dbCrsr.Definition.DataSourceDefinition;
			object val = (isMin ? range.Min : range.Max).Value.Value;
			Sql3Field f = NewField(v, dbCrsr, fld, NO_DATE_TIME_BIND, val, gateway.SQL3NotNull);

			if (!prepared)
			{
				v.SqlType = Sql3Type.SQL3TYPE_STR;
				gateway.SqlvarFill(ref f, true, true, false);
			}
			v.NullIndicator = gateway.SQL3NotNull;
			// IsMinRange marks which bound this var holds.
			v.IsMinRange = isMin;

			if (gateway.Sql3IsSqlDateTime(dsd, fld))
			{
				string sqlVal;
				string str = Convert.ToString(val, CultureInfo.InvariantCulture);
				if (fld.Storage == FldStorage.FLD_DATETIME && fld.PartOfDateTime != 0)
					gateway.Sql3DateTimeToInternal(str, PartnerTimeBound(dbCrsr, fld, isMin), out sqlVal, fld.Length);
				else if (fld.Storage == FldStorage.FLD_TIME)
					gateway.Sql3TimeToInternal(str, out sqlVal);
				else
					gateway.Sql3DateToInternal(str, out sqlVal, fld.Length);
				v.SqlData = sqlVal;
			}
			else
				gateway.SqlvarValFill(v, f, SqlVars.IndexOf(v), true, SQL_FREE);
		}

		// the time of a pair's date bound: the same bound of the time's range, else the start or end of the day
		static string PartnerTimeBound(GatewayAdapterCursor dbCrsr, DBField fld, bool isMin)
		{
			List<DBField> flds = dbCrsr.Definition.FieldsDefinition;
			// Only the first range on the partner field is looked at.
			RangeData r = dbCrsr.Ranges.Find(x => flds[x.FieldIndex].Isn == fld.PartOfDateTime);
			if (r != null)
			{
				RangeBound b = isMin ? r.Min : r.Max;
				if (b.Type != RangeType.RANGE_UNBOUND && !b.Discard && !b.Value.IsNull && b.Value.Value != null)
					return Convert.ToString(b.Value.Value, CultureInfo.InvariantCulture);
			}
			// A pair's date bound without a usable time bound spans the whole day: "000000" for
			// the min, "235959" for the max.
			return isMin ? "000000" : "235959";
		}

		// a position segment's bytes as the SQL value (dates/times are kept there in their SQL forms)
		object DecodeSegment(DataSourceDefinition dsd, DBField fld, byte[] bytes)
		{
			if (gateway.Sql3IsSqlDateTime(dsd, fld))
				return gateway.ConvertFromBytes(bytes, StorageAttribute.ALPHA);
			// A MAGICKEY field decodes as a number whatever its storage.
			if (gateway.Sql3FieldInfoFlag(dsd, fld, "MAGICKEY"))
				return Convert.ToInt64(gateway.ConvertFromBytes(bytes, StorageAttribute.NUMERIC));
			switch (fld.Storage)
			{
				case FldStorage.INTEGER:
				case FldStorage.LONG:
					return Convert.ToInt64(gateway.ConvertFromBytes(bytes, StorageAttribute.NUMERIC));
				case FldStorage.REAL:
					// A REAL segment holds the raw 8 bytes of a double.
					return BitConverter.ToDouble(bytes, 0);
				case FldStorage.BOOLEAN:
					return Convert.ToInt64(gateway.ConvertFromBytes(bytes, StorageAttribute.BOOLEAN));
				default:
					return gateway.ConvertFromBytes(bytes, StorageAttribute.ALPHA);
			}
		}

		// "YYYY-MM-DD[ HH:MM:SS]" -> "YYYYMMDD"
		static string SqlDateToHost(object data)
		{
			string s = Convert.ToString(data, CultureInfo.InvariantCulture);
			// For example, "YYYY-MM-DD HH:MM:SS" keeps its first 10 chars without '-', giving
			// "YYYYMMDD". Any other string is returned as is.
			if (s.Length >= 10 && s[4] == '-')
				s = s.Substring(0, 10).Replace("-", "");
			return s;
		}

		// "[YYYY-MM-DD ]HH:MM:SS[.SSS]" -> "HHMMSS"; a date alone -> "000000"
		static string SqlTimeToHost(object data)
		{
			string s = Convert.ToString(data, CultureInfo.InvariantCulture);
			// For example, "YYYY-MM-DD HH:MM:SS.SSS" keeps "HH:MM:SS.SSS" from char 11, drops ':'
			// and is cut to 6 chars, giving "HHMMSS". A date of 10 or 11 chars alone becomes
			// "00:00:00", so "000000".
			if (s.Length >= 10 && s[4] == '-')
				s = s.Length > 11 ? s.Substring(11) : "00:00:00";
			s = s.Replace(":", "");
			return s.Length > 6 ? s.Substring(0, 6) : s;
		}

		#endregion
	}

	public partial class Sql3SqlVar
	{
		// describes this var as a table's rowid
		public void SQL3SqlvarTid()
		{
			SqlName = "rowid";
			SqlType = Sql3Type.SQL3TYPE_ROWID;
			SqlLen = 4;
			typeAffinity = TypeAffinity.TYPE_AFFINITY_INTEGER;
			DataSourceType = Convert.ToString(Sql3Type.SQL3TYPE_ROWID);
			IsBlob = false;
			Fld = null;
			PartOfDateTime = Sql3Sqldata.NO_DATE_TIME_BIND;
			NullIndicator = (Sql3BufNullStates)0;
			Logger.Instance.WriteDevToLog("SQL3SqlvarTid(): rowid var");
		}
	}
}
