using System;
using System.Globalization;
using System.Text;
using com.magicsoftware.gatewaytypes;
using com.magicsoftware.gatewaytypes.data;
using util.com.magicsoftware.util;

namespace AlraVik.src
{
	// statement building: order by, key field list, update/delete, sql ranges, positions of fetched rows,
	// and the statement text with its values for the support log
	public partial class SQLiteGateway : ISQLGateway
	{
		/// <summary>
		/// Builds the ORDER BY list (without the words ORDER BY) of a cursor: the key's segments, each ASC/DESC
		/// by its SEGM_ASC mask, all reversed when the cursor's direction is descending. A key that is not unique
		/// or may be null is made unique as BuildStartPosStmt expects it: by rowid for a table, by the position key
		/// for a view. With no key a table is ordered by rowid and a view by its position key.
		/// </summary>
		/// <param name="dbCrsr">the cursor</param>
		/// <param name="stmt">receives the list (the Statement field)</param>
		/// <param name="key">the sort key, or null</param>
		public void BuildOrderByStmt(GatewayAdapterCursor dbCrsr, ref string stmt, DBKey key)
		{
			GatewayCursor gc;
			SQL3Dbd dbd;
			// A descending cursor flips every segment's own direction, and the rowid tie-breaker
			// is flipped with them.
			bool reverse = (dbCrsr.Definition.Direction == Order.kDescending);
			string orderBy = string.Empty;

			GatewayCursorTbl.TryGetValue(dbCrsr, out gc);
			DbdTbl.TryGetValue(dbCrsr.Definition.DataSourceDefinition, out dbd);

			Logger.Instance.WriteDevToLog(String.Format("BuildOrderByStmt(): >>>>> key = {0}, dir = {1}",
				key != null ? key.KeyDBName : "null", dbCrsr.Definition.Direction));

			if (key != null)
			{
				// The key's own segments come first. The rowid or position-key segments added
				// below only break ties among rows whose key values are equal.
				orderBy = Sql3OrderBySegs(dbCrsr, gc, key, reverse, orderBy);

				// the same test as SQL3SqldaGetKey: a non unique or nullable key needs the row's identity too
				if (!key.CheckMask(KeyMasks.KEY_UNIQUE) || CheckKeyNullable(dbCrsr, true))
				{
					if (!dbd.IsView)
						orderBy = Sql3OrderByAdd(orderBy, String.Format("{0}rowid", Sql3RowidPrefix(dbCrsr, gc)), !reverse);
					else if (gc.PosKey != null && key != gc.PosKey)
						orderBy = Sql3OrderBySegs(dbCrsr, gc, gc.PosKey, reverse, orderBy);
				}
			}
			else if (dbd.IsView)
			{
				// a view has no rowid: its rows are positioned by the position key
				if (gc.PosKey != null)
					orderBy = Sql3OrderBySegs(dbCrsr, gc, gc.PosKey, reverse, orderBy);
			}
			else
				orderBy = Sql3OrderByAdd(orderBy, String.Format("{0}rowid", Sql3RowidPrefix(dbCrsr, gc)), !reverse);

			// The words ORDER BY are not part of the result. An empty string means no ordering at
			// all, as for a view with no position key.
			stmt = orderBy;
			Logger.Instance.WriteDevToLog(String.Format("BuildOrderByStmt(): <<<<< order by = {0}", stmt));
		}

		/// <summary>
		/// Returns the ORDER BY list with every direction reversed (ASC &lt;-&gt; DESC).
		/// </summary>
		/// <param name="orderBy">list as BuildOrderByStmt builds it</param>
		public string SQL3StmtReverseOrder(string orderBy)
		{
			// The list is split at every comma. The column expressions this file builds (a column,
			// or DATE(), TIME() or DATETIME() around one) hold no comma, so each item is one
			// column with its direction.
			string[] items = orderBy.Split(',');
			string reversed = string.Empty;

			Logger.Instance.WriteDevToLog(String.Format("SQL3StmtReverseOrder(): >>>>> {0}", orderBy));
			for (int i = 0; i < items.Length; i++)
			{
				string item = items[i].Trim();

				// The suffix lengths 5 and 4 are " DESC" and " ASC". For example, "a ASC, rowid
				// DESC" becomes "a DESC, rowid ASC". An item with no direction is kept as it is.
				if (item.EndsWith(" DESC", StringComparison.OrdinalIgnoreCase))
					item = item.Substring(0, item.Length - 5) + " ASC";
				else if (item.EndsWith(" ASC", StringComparison.OrdinalIgnoreCase))
					item = item.Substring(0, item.Length - 4) + " DESC";

				if (i > 0)
					reversed += ", ";
				reversed += item;
			}
			Logger.Instance.WriteDevToLog(String.Format("SQL3StmtReverseOrder(): <<<<< {0}", reversed));
			return reversed;
		}

		/// <summary>
		/// Builds the column list that fills the sqlda SQL3SqldaGetKey describes for the key: one column per key
		/// segment (the time half of a date+time pair included, read as the time of its date column), then rowid
		/// for a table whose key is not unique or may be null.
		/// </summary>
		/// <param name="dbCrsr">the cursor</param>
		/// <param name="stmt">receives the list (the Statement field)</param>
		/// <param name="key">the sort key</param>
		/// <param name="setValue">as in SQL3SqldaGetKey: whether the sqlda gets the record's values; the columns are the same</param>
		public void BuildKeyFieldListStmt(GatewayAdapterCursor dbCrsr, out string stmt, DBKey key, bool setValue)
		{
			GatewayCursor gc;
			SQL3Dbd dbd;
			DataSourceDefinition dsd = dbCrsr.Definition.DataSourceDefinition;
			string list = string.Empty;

			GatewayCursorTbl.TryGetValue(dbCrsr, out gc);
			DbdTbl.TryGetValue(dsd, out dbd);

			Logger.Instance.WriteDevToLog(String.Format("BuildKeyFieldListStmt(): >>>>> key = {0}, segs = {1}, setValue = {2}",
				key.KeyDBName, key.Segments.Count, setValue));

			for (int i = 0; i < key.Segments.Count; i++)
			{
				DBField fld = key.Segments[i].Field;
				string column;

				// A time half has no column of its own. It is read through TIME() of its date
				// partner's column, so this list keeps one column per segment, as the sqlda
				// expects.
				if (fld.Storage == FldStorage.FLD_TIME && fld.PartOfDateTime != 0)
				{
					// the time half has no column of its own: it is kept in its date partner's column
					DBField dateFld = dsd.Fields.Find(f => f.Isn == fld.PartOfDateTime);
					// When the date partner is not among the data source's fields, the time
					// field's own column expression is used.
					if (dateFld != null)
						column = String.Format("TIME({0}{1})", Sql3FieldPrefix(dbCrsr, gc, dateFld), dateFld.DbName);
					else
						column = Sql3ColumnExpr(dbCrsr, gc, fld);
				}
				else
					column = Sql3ColumnExpr(dbCrsr, gc, fld);

				if (i > 0)
					list += ", ";
				list += column;
			}

			// Only a table gets rowid here, under the same test BuildOrderByStmt uses. A view's
			// list holds the key columns alone.
			if (!dbd.IsView && (!key.CheckMask(KeyMasks.KEY_UNIQUE) || CheckKeyNullable(dbCrsr, true)))
			{
				if (list.Length > 0)
					list += ", ";
				list += String.Format("{0}rowid", Sql3RowidPrefix(dbCrsr, gc));
			}

			stmt = list;
			Logger.Instance.WriteDevToLog(String.Format("BuildKeyFieldListStmt(): <<<<< fields = {0}", stmt));
		}

		/// <summary>
		/// Builds in Statement: UPDATE table SET col = ?, ... WHERE rowid = ? (a table) or WHERE the position
		/// and the old values of the other fields (a view, BuildWhereAllViewStmt).
		/// The SET list has one `?` per field that Sql3UpdateSetsField selects, in field order.
		/// </summary>
		/// <param name="dbCrsr">the cursor</param>
		/// <returns>number of sqlvars of the update sqlda: the SET values, then the WHERE values; 0 when no field is to be set</returns>
		public int BuildUpdateStmt(GatewayAdapterCursor dbCrsr)
		{
			SQL3Dbd dbd;
			DataSourceDefinition dsd = dbCrsr.Definition.DataSourceDefinition;
			int cnt = 0;

			DbdTbl.TryGetValue(dsd, out dbd);
			Logger.Instance.WriteDevToLog(String.Format("BuildUpdateStmt(): >>>>> table = {0}, view = {1}", dbd.TableName, dbd.IsView));

			Statement = String.Format("UPDATE {0} SET ", dbd.TableName);
			for (int i = 0; i < dbCrsr.Definition.FieldsDefinition.Count; i++)
			{
				DBField fld = dbCrsr.Definition.FieldsDefinition[i];

				// The SET items follow the field order, and the update sqlda is filled in that
				// same order.
				if (!Sql3UpdateSetsField(dbCrsr, i))
					continue;

				if (cnt > 0)
					Statement += ", ";
				Statement += String.Format("{0} = {1}", fld.DbName, Sql3ParamExpr(dsd, fld));
				cnt++;
			}

			// An empty Statement together with 0 tells the caller there is no UPDATE to run.
			if (cnt == 0)
			{
				// nothing to update
				Statement = string.Empty;
				Logger.Instance.WriteDevToLog("BuildUpdateStmt(): <<<<< no field to update");
				return 0;
			}

			Statement += " WHERE ";
			if (dbd.IsView)
				cnt += BuildWhereAllViewStmt(dbCrsr, Statement.Length);
			else
			{
				// The rowid is always the last sqlvar of a table's update sqlda.
				Statement += "rowid = ?";
				cnt++;
			}

			Logger.Instance.WriteDevToLog(String.Format("BuildUpdateStmt(): <<<<< sqlvars = {0}, stmt = {1}", cnt, Statement));
			return cnt;
		}

		/// <summary>
		/// Whether UPDATE sets the cursor's field fldIdx: an updated field, except the time half of a date+time pair
		/// (it has no column: its date partner's DATETIME(?) carries it); the date half is set also when only
		/// its time partner was updated.
		/// </summary>
		internal bool Sql3UpdateSetsField(GatewayAdapterCursor dbCrsr, int fldIdx)
		{
			DBField fld = dbCrsr.Definition.FieldsDefinition[fldIdx];

			// This test comes before IsFieldUpdated, so an updated time half never gets a SET item
			// of its own.
			if (fld.Storage == FldStorage.FLD_TIME && fld.PartOfDateTime != 0)
				return false;
			if (dbCrsr.Definition.IsFieldUpdated[fldIdx])
				return true;
			// A date half whose time partner alone was updated is rewritten anyway, because its
			// column carries both halves. A negative partner index means no partner.
			if (fld.PartOfDateTime != 0)
			{
				int partner = Sql3Sqldata.PartnerIndex(dbCrsr.Definition.FieldsDefinition, fld);
				return partner >= 0 && dbCrsr.Definition.IsFieldUpdated[partner];
			}
			return false;
		}

		/// <summary>
		/// Builds in Statement: DELETE FROM table WHERE rowid = ? (a table) or WHERE the position key's values
		/// (a view, BuildWhereViewStmt on the current position): the delete sqlda is filled from the position only.
		/// </summary>
		/// <param name="dbCrsr">the cursor</param>
		/// <returns>number of sqlvars of the delete sqlda</returns>
		public int BuildDeleteStmt(GatewayAdapterCursor dbCrsr)
		{
			SQL3Dbd dbd;
			int cnt;

			DbdTbl.TryGetValue(dbCrsr.Definition.DataSourceDefinition, out dbd);
			Logger.Instance.WriteDevToLog(String.Format("BuildDeleteStmt(): >>>>> table = {0}, view = {1}", dbd.TableName, dbd.IsView));

			Statement = String.Format("DELETE FROM {0} WHERE ", dbd.TableName);
			if (dbd.IsView)
				cnt = BuildWhereViewStmt(dbCrsr, dbCrsr.Definition.CurrentPosition, Statement.Length);
			else
			{
				Statement += "rowid = ?";
				// A table's delete binds one value, the rowid.
				cnt = 1;
			}

			Logger.Instance.WriteDevToLog(String.Format("BuildDeleteStmt(): <<<<< sqlvars = {0}, stmt = {1}", cnt, Statement));
			return cnt;
		}

		/// <summary>
		/// Builds the position of the fetched row from the output sqlda.
		/// A table: 4 (the rowid's length) and the rowid, from the output's last var (rowid, after the fields and extra fields).
		/// A view: per position key segment a 2-byte length (0 = NULL) and the value, laid out as SQL3DbposBuildFromBuf does.
		/// </summary>
		/// <param name="dbPos">the position to set</param>
		/// <param name="dbCrsr">the cursor</param>
		/// <param name="output">the cursor's output sqlda holding the fetched row</param>
		public void BuildDbPos(DbPos dbPos, GatewayAdapterCursor dbCrsr, Sql3Sqldata output)
		{
			GatewayCursor gc;
			SQL3Dbd dbd;
			DataSourceDefinition dsd = dbCrsr.Definition.DataSourceDefinition;
			int pos = 0;
			short slen;

			GatewayCursorTbl.TryGetValue(dbCrsr, out gc);
			DbdTbl.TryGetValue(dsd, out dbd);
			Logger.Instance.WriteDevToLog(String.Format("BuildDbPos(): >>>>> view = {0}, posLen = {1}", dbd.IsView, dbd.posLen));

			// The buffer has the fixed length posLen. CopyBytes drops whatever would run past its
			// end, and bytes never written stay zero.
			byte[] dbposBuf = new byte[dbd.posLen];

			if (!dbd.IsView)
			{
				// The rowid is selected after the fields and extra fields, so it is the output's
				// last var.
				Sql3SqlVar rowidVar = output.SqlVars[output.Sqld - 1];
				// A rowid outside the int range makes Convert.ToInt32 throw an OverflowException,
				// because the position keeps it in 4 bytes.
				int rowid = Convert.ToInt32(rowidVar.SqlData);

				// The table layout is a 4-byte length holding 4, then the 4-byte rowid, both in
				// machine byte order. For example, rowid 7 on a little-endian machine is 04 00 00
				// 00 07 00 00 00.
				pos = CopyBytes(BitConverter.GetBytes(4), dbposBuf, 0);
				CopyBytes(BitConverter.GetBytes(rowid), dbposBuf, pos);
				Logger.Instance.WriteDevToLog(String.Format("BuildDbPos(): rowid = {0}", rowid));
			}
			else if (gc.PosKey != null)
			{
				DBKey key = gc.PosKey;

				for (int segIdx = 0; segIdx < key.Segments.Count; segIdx++)
				{
					DBField fld = key.Segments[segIdx].Field;
					// KeyArray maps a position key segment to its var in the output sqlda.
					Sql3SqlVar column = output.SqlVars[gc.KeyArray[segIdx]];

					if (column.NullIndicator == Sql3BufNullStates.NULL_IS || column.SqlData == null)
					{
						// A NULL segment is a length of 0 with no value bytes.
						// Sql3NullSegsCountInDbpos counts segments by this mark.
						slen = 0;
						CopyBytes(BitConverter.GetBytes(slen), dbposBuf, pos);
						pos += 2;
						Logger.Instance.WriteDevToLog(String.Format("BuildDbPos(): NULL dbpos field {0}, psize = {1}", gc.KeyArray[segIdx], pos));
					}
					else if (Sql3IsSqlDateTime(dsd, fld))
					{
						string value = Convert.ToString(column.SqlData, CultureInfo.InvariantCulture);

						// The slot is 19 bytes ("YYYY-MM-DD HH:MM:SS") for a date-time column and
						// 10 ("YYYY-MM-DD") for a date. A shorter value written into it leaves the
						// rest of the slot zero.
						if (fld.PartOfDateTime > 0 || fld.DbType != null && fld.DbType == "DATETIME")
							slen = 19;
						else
							slen = 10;

						// the date half keeps the date, the time half the time (as Sql3DateToInternal/Sql3TimeToInternal give them)
						if (fld.Storage == FldStorage.FLD_DATETIME)
						{
							int sep = value.IndexOf(' ');
							if (sep >= 0)
								value = value.Substring(0, sep);
						}
						else
							value = value.Substring(value.LastIndexOf(' ') + 1);

						CopyBytes(BitConverter.GetBytes(slen), dbposBuf, pos);
						pos += 2;
						CopyBytes(ConvertBytes(value), dbposBuf, pos);
						// pos advances by the slot size, not by the bytes written, so every
						// segment starts where the reader expects it.
						pos += slen;
						Logger.Instance.WriteDevToLog(String.Format("BuildDbPos(): date/time dbpos field {0} = {1}, psize = {2}", gc.KeyArray[segIdx], value, pos));
					}
					else
					{
						// An ALPHA_LSTRING slot is one byte longer than the field's length.
						slen = (short)fld.Length;
						if (fld.Storage == FldStorage.ALPHA_LSTRING)
							slen++;
						// slen is a short, so ConvertBytes writes the same 2-byte length the other
						// branches write.
						CopyBytes(ConvertBytes(slen), dbposBuf, pos);
						pos += 2;
						CopyBytes(ConvertBytes(Sql3FetchedToRecordValue(fld, column.SqlData)), dbposBuf, pos);
						pos += slen;
						Logger.Instance.WriteDevToLog(String.Format("BuildDbPos(): NON NULL dbpos field {0}, slen = {1}, psize = {2}", gc.KeyArray[segIdx], slen, pos));
					}
				}
			}

			dbPos.Set(dbposBuf);
			Logger.Instance.WriteDevToLog(String.Format("BuildDbPos(): <<<<< length = {0}", dbposBuf.Length));
		}

		/// <summary>
		/// Builds the statement text with each `?` replaced by its value (text quoted, NULL for nulls), for the
		/// support log, into stmt.StmtWithValues. The values are the sqlda's vars in order, skipping the time halves
		/// of date+time pairs (vars with PartOfDateTime == Sql3Sqldata.TIME_BIND have no `?`); a `?` with no var left stays.
		/// </summary>
		/// <param name="buf">the statement</param>
		/// <param name="dsd">the table</param>
		/// <param name="sqlda">the parameter sqlda, or null</param>
		/// <param name="stmt">the statement handle that gets the text</param>
		/// <param name="isClientCursor">true for insert, whose sqlda ends with the rowid var; vars beyond the `?` are not used either way</param>
		/// <returns>number of values put in</returns>
		public int SQL3StmtBuildWithValues(string buf, DataSourceDefinition dsd, Sql3Sqldata sqlda, Sql3Stmt stmt, bool isClientCursor)
		{
			StringBuilder text = new StringBuilder();
			bool inQuotes = false;
			int varIdx = 0;
			int cnt = 0;
			int vars = (sqlda != null) ? sqlda.Sqld : 0;

			Logger.Instance.WriteDevToLog(String.Format("SQL3StmtBuildWithValues(): >>>>> table = {0}, sqlvars = {1}, client = {2}",
				dsd != null ? dsd.Name : string.Empty, vars, isClientCursor));

			foreach (char c in buf)
			{
				// A doubled quote ('') toggles twice and leaves the state as it was. A `?` inside
				// a literal is copied as text.
				if (c == '\'')
				{
					inQuotes = !inQuotes;
					text.Append(c);
				}
				else if (c == '?' && !inQuotes)
				{
					// Time halves are bound inside their date's DATETIME(?), so they have no `?`
					// of their own to fill.
					while (varIdx < vars && sqlda.SqlVars[varIdx].PartOfDateTime == Sql3Sqldata.TIME_BIND)
						varIdx++;
					if (varIdx < vars)
					{
						// Each var is used once, in order. Vars left over after the last `?` are
						// ignored.
						text.Append(Sql3ValueText(sqlda.SqlVars[varIdx++]));
						cnt++;
					}
					else
						text.Append(c);
				}
				else
					text.Append(c);
			}

			stmt.StmtWithValues = text.ToString();
			Logger.Instance.WriteDevToLog(String.Format("SQL3StmtBuildWithValues(): <<<<< values = {0}", cnt));
			return cnt;
		}

		/// <summary>
		/// Puts the cursor's SQL range (dbCrsr.SqlRng, an SQL condition) in Statement.
		/// </summary>
		/// <param name="dbCrsr">the cursor</param>
		/// <param name="stmtBuf">the statement buffer of the C code; the text goes to the Statement field</param>
		/// <returns>number of its parameters (`?` outside quotes and brackets, as the statement is bound)</returns>
		public int SQL3StmtBuildSqlRngs(GatewayAdapterCursor dbCrsr, string stmtBuf)
		{
			Logger.Instance.WriteDevToLog(String.Format("SQL3StmtBuildSqlRngs(): >>>>> sql range = {0}", dbCrsr.SqlRng));

			// The range text is taken as it is. Its `?` marks are bound in the order they appear.
			Statement = dbCrsr.SqlRng;
			int cnt = SQLiteLow.CountMarks(Statement);

			Logger.Instance.WriteDevToLog(String.Format("SQL3StmtBuildSqlRngs(): <<<<< params = {0}", cnt));
			return cnt;
		}

		/// <summary>
		/// Makes the statement buffer ready for the SQL range's WHERE text (C: resized the buffer to hold it):
		/// Statement is cleared.
		/// </summary>
		/// <param name="dbCrsr">the cursor</param>
		public void Sql3ResizeBufferForWhereClause(GatewayAdapterCursor dbCrsr)
		{
			Logger.Instance.WriteDevToLog(String.Format("Sql3ResizeBufferForWhereClause(): >>>>> sql range length = {0}",
				dbCrsr.SqlRng != null ? dbCrsr.SqlRng.Length : 0));
			Statement = string.Empty;
			Logger.Instance.WriteDevToLog("Sql3ResizeBufferForWhereClause(): <<<<<");
		}

		// adds the key's segments to an ORDER BY list; the time half of a date+time pair is ordered by its date's DATETIME()
		private string Sql3OrderBySegs(GatewayAdapterCursor dbCrsr, GatewayCursor gc, DBKey key, bool reverse, string orderBy)
		{
			foreach (DBSegment seg in key.Segments)
			{
				DBField fld = seg.Field;

				// The time half is not listed because the DATETIME() of its date partner, added
				// for the date half, already orders it.
				if (fld.Storage == FldStorage.FLD_TIME && fld.PartOfDateTime != 0)
					continue;
				// The direction is ASC exactly when the segment's SEGM_ASC differs from reverse.
				// An ascending segment gives ASC, reversed it gives DESC, and a descending segment
				// reversed gives ASC.
				orderBy = Sql3OrderByAdd(orderBy, Sql3ColumnExpr(dbCrsr, gc, fld), reverse != seg.CheckMask(SegMasks.SEGM_ASC));
			}
			return orderBy;
		}

		private static string Sql3OrderByAdd(string orderBy, string column, bool asc)
		{
			if (orderBy.Length > 0)
				orderBy += ", ";
			return orderBy + String.Format("{0} {1}", column, asc ? "ASC" : "DESC");
		}

		// a column as the statements compare it: DATETIME()/TIME()/DATE() around SQL dates and times (as BuildStartPosStmt)
		private string Sql3ColumnExpr(GatewayAdapterCursor dbCrsr, GatewayCursor gc, DBField fld)
		{
			DataSourceDefinition dsd = dbCrsr.Definition.DataSourceDefinition;
			string column = String.Format("{0}{1}", Sql3FieldPrefix(dbCrsr, gc, fld), fld.DbName);

			if (Sql3IsSqlDateTime(dsd, fld))
			{
				// Either half of a date+time pair is compared through DATETIME(), since the date
				// column holds both halves.
				if (fld.PartOfDateTime != 0)
					column = String.Format("DATETIME({0})", column);
				else if (fld.Storage == FldStorage.FLD_TIME)
					column = String.Format("TIME({0})", column);
				else
					column = String.Format("DATE({0})", column);
			}
			return column;
		}

		// a parameter as the statements bind it: DATETIME(?)/TIME(?)/DATE(?) for SQL dates and times (as BuildInsertStmt)
		private string Sql3ParamExpr(DataSourceDefinition dsd, DBField fld)
		{
			if (Sql3IsSqlDateTime(dsd, fld))
			{
				if (fld.PartOfDateTime != 0)
					return "DATETIME(?)";
				if (fld.Storage == FldStorage.FLD_TIME)
					return "TIME(?)";
				return "DATE(?)";
			}
			return "?";
		}

		// the table alias of a field for a join cursor (Exist), as BuildStartPosStmt finds it; none otherwise
		private string Sql3FieldPrefix(GatewayAdapterCursor dbCrsr, GatewayCursor gc, DBField fld)
		{
			if (dbCrsr.CursorType != CursorType.Exist)
				return string.Empty;

			int dbcIdx = Sql3GetDbCrsrIndex(dbCrsr, fld);
			// When Sql3GetDbCrsrIndex returns 9999 or the cursor has no SourceDbh, the main
			// table's alias (DbhPrefix[0]) is used.
			if (dbcIdx == 9999 || gc.SourceDbh == null)
				return String.Format("{0}.", gc.DbhPrefix[0]);
			return String.Format("{0}.", gc.DbhPrefix[gc.SourceDbh[dbcIdx]]);
		}

		// rowid belongs to the main table of a join cursor
		private string Sql3RowidPrefix(GatewayAdapterCursor dbCrsr, GatewayCursor gc)
		{
			if (dbCrsr.CursorType == CursorType.Exist)
				return String.Format("{0}.", gc.DbhPrefix[0]);
			return string.Empty;
		}

		// a fetched value in the record's form, the form SQL3DbposBuildFromBuf writes
		private static object Sql3FetchedToRecordValue(DBField fld, object data)
		{
			switch (fld.Storage)
			{
				case FldStorage.BOOLEAN:
					// A boolean goes back as bool, which ConvertBytes writes as 2 bytes. A REAL
					// becomes an 8-byte double, and a NumericString becomes invariant text.
					return Convert.ToInt64(data) != 0;
				case FldStorage.REAL:
					return Convert.ToDouble(data, CultureInfo.InvariantCulture);
				case FldStorage.NumericString:
					return Convert.ToString(data, CultureInfo.InvariantCulture);
				default:
					return data;
			}
		}

		// a value as SQL text for the log
		private static string Sql3ValueText(Sql3SqlVar sqlVar)
		{
			object data = sqlVar.SqlData;

			if (sqlVar.NullIndicator == Sql3BufNullStates.NULL_IS || data == null || data is DBNull)
				return "NULL";
			if (data is string)
				return String.Format("'{0}'", ((string)data).Replace("'", "''"));
			if (data is byte[])
				return String.Format("X'{0}'", Convert.ToHexString((byte[])data));
			if (data is bool)
				return (bool)data ? "1" : "0";
			// The invariant culture keeps the decimal point as '.' whatever the machine's culture.
			if (data is IFormattable)
				return ((IFormattable)data).ToString(null, CultureInfo.InvariantCulture);
			return data.ToString();
		}
	}
}
