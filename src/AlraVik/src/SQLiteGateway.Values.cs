using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using com.magicsoftware.gatewaytypes;
using com.magicsoftware.gatewaytypes.data;
using util.com.magicsoftware.util;

namespace AlraVik.src
{
	// values, SQL types, and the bookkeeping of connections, cursor and statement handles
	public partial class SQLiteGateway : ISQLGateway
	{
		// the highest character in SQLite's binary (UTF-8) order of the characters a host string holds
		const char SQL3_MAX_SORT_CHAR = '\uFFFF';

		#region Connection and handles

		// Connects to the database file dbDefinition.Location and keeps the connection in ConnectionTbl under
		// that name; an existing connection is reused. Returns 0, SQL3_ERROR when no name is given, else
		// SQLite's code (26: the file is not a database).
		public int ConnectDb(DatabaseDefinition dbDefinition)
		{
			int retcode = (int)SQLiteErrorCode.SQL3_OK;
			SQL3Connection sql3Connection;

			Logger.Instance.WriteDevToLog(String.Format("ConnectDb(): >>>>> database = {0}, location = {1}", dbDefinition.Name, dbDefinition.Location));

			// An empty location fails before the table lookup and leaves LastErr set for the
			// caller.
			if (string.IsNullOrEmpty(dbDefinition.Location))
			{
				LastErrCode = (int)SQLiteErrorCode.SQL3_ERROR;
				LastErr = "SQLite: Connection to database failed - No database name given";
				Logger.Instance.WriteDevToLog("ConnectDb(): <<<<< no database name given");
				return (int)SQLiteErrorCode.SQL3_ERROR;
			}

			// Connections are keyed by file location, so two database definitions naming one file
			// share one connection.
			if (ConnectionTbl.TryGetValue(dbDefinition.Location, out sql3Connection))
			{
				Logger.Instance.WriteDevToLog(String.Format("ConnectDb(): <<<<< reusing connection to {0}", sql3Connection.DbName));
				return retcode;
			}

			sql3Connection = new SQL3Connection();
			retcode = SQLiteLow.LibConnect(sql3Connection, dbDefinition.Location);
			if (retcode == (int)SQLiteErrorCode.SQL3_OK)
			{
				// opening does not read the file: read its schema to know it is a database
				retcode = SQLiteLow.LibExecuteStatement("SELECT count(*) FROM sqlite_master", sql3Connection);
				if (retcode != (int)SQLiteErrorCode.SQL3_OK)
					SQLiteLow.LibDisconnect(sql3Connection);
			}
			// Only a connection that opened and read its schema is kept.
			if (retcode == (int)SQLiteErrorCode.SQL3_OK)
				ConnectionTbl[dbDefinition.Location] = sql3Connection;

			Logger.Instance.WriteDevToLog(String.Format("ConnectDb(): <<<<< retcode = {0}, connections = {1}", retcode, ConnectionTbl.Count));
			return retcode;
		}

		// The name a table is known by on its connection. A connection is one SQLite file (its "main"
		// database), so it is the table's own name, with no database or owner before it.
		public void Sql3GetFullName(out string fullName, int len, DataSourceDefinition dbh, DatabaseDefinition dbDefinition, string fileName)
		{
			// A non-empty fileName takes precedence over the data source's own name.
			fullName = string.IsNullOrEmpty(fileName) ? dbh.Name : fileName;
			Logger.Instance.WriteDevToLog(String.Format("Sql3GetFullName(): database = {0}, full name = {1}", dbDefinition.Location, fullName));
		}

		// the number of rows changed on the connection
		public int Sql3LibTotalChanges(SQL3Connection sql3Connection)
		{
			int changes = SQLiteLow.LibTotalChanges(sql3Connection);
			Logger.Instance.WriteDevToLog(String.Format("Sql3LibTotalChanges(): database = {0}, changes = {1}", sql3Connection.DbName, changes));
			return changes;
		}

		// the handle of a cursor: a new SQL3Cursor in CursorTbl when idx is 9999 (not allocated), else idx
		public int Sql3CursorAlloc(string name, int idx)
		{
			// A handle is the object's index in CursorTbl. Passing back an existing handle
			// allocates nothing.
			if (idx == 9999)
			{
				SQL3Cursor sql3Cursor = new SQL3Cursor();
				sql3Cursor.Name = name;
				CursorTbl.Add(sql3Cursor);
				idx = CursorTbl.Count - 1;
				Logger.Instance.WriteDevToLog(String.Format("Sql3CursorAlloc(): new cursor {0} = {1}", name, idx));
			}
			return idx;
		}

		// the handle of a statement on database dbName: a new Sql3Stmt in StmtTbl when idx is 9999, else idx
		public int Sql3StmtAlloc(string name, int idx, string dbName)
		{
			if (idx == 9999)
			{
				Sql3Stmt sql3Stmt = new Sql3Stmt();
				sql3Stmt.Name = name;
				sql3Stmt.DbName = dbName;
				// Idx is taken before Add, so it equals the index the statement gets in StmtTbl.
				sql3Stmt.Idx = StmtTbl.Count;
				StmtTbl.Add(sql3Stmt);
				idx = sql3Stmt.Idx;
				Logger.Instance.WriteDevToLog(String.Format("Sql3StmtAlloc(): new statement {0} = {1}, database = {2}", name, idx, dbName));
			}
			return idx;
		}

		// The gateway's error for an SQLite constraint error (LastErr): a UNIQUE or PRIMARY KEY constraint
		// is a duplicate key, any other a database error.
		public GatewayErrorCode Sql3GetDbError()
		{
			GatewayErrorCode ret = GatewayErrorCode.DATABASE_ERROR;

			Logger.Instance.WriteDevToLog(String.Format("Sql3GetDbError(): >>>>> server error = {0}, {1}", ServerErrCode, LastErr));
			// The message text is matched with case ignored. A null LastErr, or any other
			// constraint, gives DATABASE_ERROR.
			if (LastErr != null && (LastErr.IndexOf("UNIQUE", StringComparison.OrdinalIgnoreCase) >= 0 ||
				LastErr.IndexOf("PRIMARY KEY", StringComparison.OrdinalIgnoreCase) >= 0))
				ret = GatewayErrorCode.DUPLICATE_KEY;
			Logger.Instance.WriteDevToLog(String.Format("Sql3GetDbError(): <<<<< error = {0}", ret));
			return ret;
		}

		#endregion

		#region Field types

		// does the field's column type (DbType) contain type, e.g. "INTEGER PRIMARY KEY", "TIMESTAMP"
		public bool Sql3CheckDbtype(DBField fld, string type)
		{
			// This is a substring test with case ignored. A null or empty DbType never matches.
			return !string.IsNullOrEmpty(fld.DbType) && fld.DbType.IndexOf(type, StringComparison.OrdinalIgnoreCase) >= 0;
		}

		// DATE_TO_DATE when the field's column is an SQL date/time (DbType DATE, TIME, DATETIME, TIMESTAMP),
		// so its value is bound and compared through DATE()/TIME()/DATETIME(); else DATE_TO_SQLCHAR (the host's text)
		public DateType Sql3DateType(DataSourceDefinition dataSourceDefinition, DBField fld)
		{
			string dbType = fld.DbType == null ? string.Empty : fld.DbType.TrimStart();
			// A prefix test: DATE, DATETIME, TIME and TIMESTAMP all begin with DATE or TIME, and
			// leading blanks are ignored.
			if (dbType.StartsWith("DATE", StringComparison.OrdinalIgnoreCase) || dbType.StartsWith("TIME", StringComparison.OrdinalIgnoreCase))
				return DateType.DATE_TO_DATE;
			return DateType.DATE_TO_SQLCHAR;
		}

		// a date or time the database keeps as an SQL date/time (read and bound through DATE(), TIME(), DATETIME())
		internal bool Sql3IsSqlDateTime(DataSourceDefinition dsd, DBField fld)
		{
			return (fld.Storage == FldStorage.FLD_DATETIME && Sql3DateType(dsd, fld) != DateType.DATE_TO_SQLCHAR) ||
				(fld.Storage == FldStorage.FLD_TIME && Sql3DateType(dsd, fld) == DateType.DATE_TO_DATE);
		}

		// The SQL description of a field: the column signature for CREATE TABLE and its size (characters of a
		// string, bytes of a number), the Sql3Type its values are carried in, how a date/time is kept, the
		// column type of the data source (DbType, else the signature) and the column's affinity.
		// charDateBind: an SQL date/time is bound as its text (inside DATE(?), TIME(?), DATETIME(?)).
		// bindVar: the description is for a bound value (true) or a column (false); SQLite binds every value
		// with its own type, so both are described alike.
		public void Sql3GetType(DataSourceDefinition dataSourceDefinition, DBField fld, out string signature, out int size,
			out Sql3Type sqlType, out DateType dateType, out string dataSourceType, bool charDateBind, bool bindVar,
			out TypeAffinity typeAffinity)
		{
			Logger.Instance.WriteDevToLog(String.Format("Sql3GetType(): >>>>> field = {0}, storage = {1}, length = {2}, dbtype = {3}, char date = {4}, bind = {5}",
				fld.DbName, fld.Storage, fld.Length, fld.DbType, charDateBind, bindVar));

			dateType = DateType.DATE_TO_SQLCHAR;

			if (fld.IsBlob())
				Sql3GetBlobType(fld, out signature, out size, out sqlType, out dateType, out typeAffinity);
			else
			{
				switch (fld.Storage)
				{
					case FldStorage.INTEGER:
					case FldStorage.LONG:
						size = fld.StorageFldSize();
						signature = "INTEGER";
						// For example, a 2-byte field gives I2, a 4-byte field I4, and anything
						// wider I8.
						sqlType = size <= 2 ? Sql3Type.SQL3TYPE_I2 : size <= 4 ? Sql3Type.SQL3TYPE_I4 : Sql3Type.SQL3TYPE_I8;
						break;
					case FldStorage.REAL:
						size = fld.StorageFldSize();
						signature = "REAL";
						sqlType = Sql3Type.SQL3TYPE_R8;
						break;
					case FldStorage.BOOLEAN:
						size = fld.StorageFldSize();
						signature = "BOOLEAN";
						sqlType = Sql3Type.SQL3TYPE_BOOL;
						break;
					case FldStorage.NumericString:
						size = fld.Length;
						// For example, Whole 5 and Dec 2 give NUMERIC(7,2).
						if (fld.Whole + fld.Dec > 0)
							signature = String.Format("NUMERIC({0},{1})", fld.Whole + fld.Dec, fld.Dec);
						else
							signature = "NUMERIC";
						sqlType = Sql3Type.SQL3TYPE_NUMERIC;
						break;
					case FldStorage.FLD_DATETIME:
						dateType = Sql3DateType(dataSourceDefinition, fld);
						if (dateType == DateType.DATE_TO_DATE)
						{
							// the date of a date+time pair, or a DATETIME/TIMESTAMP column, holds the time as well
							if (fld.PartOfDateTime != 0 || Sql3CheckDbtype(fld, "DATETIME") || Sql3CheckDbtype(fld, "TIMESTAMP"))
							{
								size = 19;
								signature = "DATETIME";
								sqlType = Sql3Type.SQL3TYPE_DBTIMESTAMP;
							}
							else
							{
								size = 10;
								signature = "DATE";
								sqlType = Sql3Type.SQL3TYPE_DBDATE;
							}
						}
						else
						{
							size = fld.Length;
							signature = String.Format("CHAR({0})", size);
							sqlType = Sql3Type.SQL3TYPE_STR;
						}
						break;
					case FldStorage.FLD_TIME:
						dateType = Sql3DateType(dataSourceDefinition, fld);
						if (dateType == DateType.DATE_TO_DATE)
						{
							size = 8;
							signature = "TIME";
							sqlType = Sql3Type.SQL3TYPE_DBTIME;
						}
						else
						{
							size = fld.Length;
							signature = String.Format("CHAR({0})", size);
							sqlType = Sql3Type.SQL3TYPE_STR;
						}
						break;
					case FldStorage.SQL_DATETIME:
						size = 19;
						signature = "DATETIME";
						sqlType = Sql3Type.SQL3TYPE_DBTIMESTAMP;
						break;
					case FldStorage.UNICODE:
					case FldStorage.UnicodeZString:
						// two bytes a character, a ZString's terminator included in Length
						size = (fld.Storage == FldStorage.UnicodeZString ? fld.Length - 2 : fld.Length) / 2;
						signature = size > 0 ? String.Format("NVARCHAR({0})", size) : "TEXT";
						sqlType = Sql3Type.SQL3TYPE_WSTR;
						break;
					default:    // ALPHA, ALPHA_LSTRING, AlphaZString, SQL_VARCHAR
						// For example, an AlphaZString of Length 11 gives VARCHAR(10), because its
						// terminator takes one byte.
						size = fld.Storage == FldStorage.AlphaZString ? fld.Length - 1 : fld.Length;
						signature = size > 0 ? String.Format("VARCHAR({0})", size) : "TEXT";
						sqlType = Sql3Type.SQL3TYPE_STR;
						break;
				}

				// an SQL date/time bound as char is bound as its text
				if (charDateBind && dateType == DateType.DATE_TO_DATE)
					sqlType = Sql3Type.SQL3TYPE_STR;

				// The declared DbType, when given, decides the affinity rather than the signature.
				typeAffinity = Sql3TypeAffinity(string.IsNullOrEmpty(fld.DbType) ? signature : fld.DbType);
			}

			// This is set on both branches, including for a BLOB, whose helper leaves it unset.
			dataSourceType = string.IsNullOrEmpty(fld.DbType) ? signature : fld.DbType;

			Logger.Instance.WriteDevToLog(String.Format("Sql3GetType(): <<<<< signature = {0}, size = {1}, type = {2}, date type = {3}, affinity = {4}",
				signature, size, sqlType, dateType, typeAffinity));
		}

		// the SQL description of a BLOB field: a BLOB column of the field's length, its values bound and read as bytes
		public void Sql3GetBlobType(DBField fld, out string signature, out int size, out Sql3Type sqlType, out DateType dateType,
			out TypeAffinity typeAffinity)
		{
			signature = "BLOB";
			size = fld.Length;
			sqlType = Sql3Type.SQL3TYPE_BLOB;
			dateType = DateType.DATE_TO_SQLCHAR;
			typeAffinity = TypeAffinity.TYPE_AFFINITY_NONE;
			Logger.Instance.WriteDevToLog(String.Format("Sql3GetBlobType(): field = {0}, size = {1}", fld.DbName, size));
		}

		// SQLite's affinity of a declared column type (SQLite's rules, in their order)
		TypeAffinity Sql3TypeAffinity(string declaredType)
		{
			// The order decides overlaps. "FLOATING POINT" contains INT and so is INTEGER. An
			// empty type has no affinity.
			string type = declaredType.ToUpperInvariant();
			if (type.Contains("INT"))
				return TypeAffinity.TYPE_AFFINITY_INTEGER;
			if (type.Contains("CHAR") || type.Contains("CLOB") || type.Contains("TEXT"))
				return TypeAffinity.TYPE_AFFINITY_TEXT;
			if (type.Length == 0 || type.Contains("BLOB"))
				return TypeAffinity.TYPE_AFFINITY_NONE;
			if (type.Contains("REAL") || type.Contains("FLOA") || type.Contains("DOUB"))
				return TypeAffinity.TYPE_AFFINITY_REAL;
			return TypeAffinity.TYPE_AFFINITY_NUMERIC;
		}

		// The value of a DatabaseInfo keyword: info holds "KEYWORD=value" items parted by blanks, commas or
		// semicolons; value is the keyword's value (case of the keyword ignored, quotes removed), empty when absent.
		public void CheckDatabaseInfoFlag(string info, string param, out string value)
		{
			value = string.Empty;
			// Items are split before quotes are removed, so even a quoted value cannot hold a
			// blank, comma or semicolon.
			foreach (string item in info.Split(new char[] { ' ', '\t', ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
			{
				int eq = item.IndexOf('=');
				// An item starting with '=' is skipped. The first matching item wins.
				if (eq > 0 && string.Equals(item.Substring(0, eq).Trim(), param, StringComparison.OrdinalIgnoreCase))
				{
					value = item.Substring(eq + 1).Trim().Trim('\'', '"');
					break;
				}
			}
			Logger.Instance.WriteDevToLog(String.Format("CheckDatabaseInfoFlag(): {0} = {1}", param, value));
		}

		#endregion

		#region Values

		// The SQL value of a host value given as text, in the var's Sql3Type: integers, the rowid and booleans
		// as long, reals as double, decimals as long or double, SQL dates/times as their text, BLOBs as bytes,
		// strings as they are. The lengths and quoting served C's buffers, a bound value needs neither; a range's
		// min is bound as it is (an alpha max was filled up by SQL3ChangeToMaxSortChar before, in FillRanges).
		public void Sql3AddValSqldata(out object sqlData, int sqlLen, Sql3Type sqlType, int len, DBField fld, string value, int quotes, bool isMinRange)
		{
			long l;
			double d;
			string str;

			Logger.Instance.WriteDevToLog(String.Format("Sql3AddValSqldata(): >>>>> field = {0}, type = {1}, value = {2}", fld != null ? fld.DbName : "-", sqlType, value));
			switch (sqlType)
			{
				case Sql3Type.SQL3TYPE_I2:
				case Sql3Type.SQL3TYPE_I4:
				case Sql3Type.SQL3TYPE_I8:
				case Sql3Type.SQL3TYPE_ROWID:
					// For example, "12" gives 12, and "12.7" is cut to 12 by the cast. Text that
					// is no number is bound as the text itself.
					if (ParseLong(value, out l))
						sqlData = l;
					else if (ParseDouble(value, out d))
						sqlData = (long)d;
					else
						sqlData = value;
					break;
				case Sql3Type.SQL3TYPE_BOOL:
					bool b;
					// "true" and "false" are read with case ignored. Otherwise any non-zero number
					// gives 1 and zero gives 0.
					if (bool.TryParse(value.Trim(), out b))
						sqlData = b ? 1L : 0L;
					else if (ParseLong(value, out l))
						sqlData = l != 0 ? 1L : 0L;
					else
						sqlData = value;
					break;
				case Sql3Type.SQL3TYPE_R8:
					if (ParseDouble(value, out d))
						sqlData = d;
					else
						sqlData = value;
					break;
				case Sql3Type.SQL3TYPE_DECIMAL:
				case Sql3Type.SQL3TYPE_NUMERIC:
					// An integer text stays an exact long, and only a fraction falls back to
					// double.
					if (ParseLong(value, out l))
						sqlData = l;
					else if (ParseDouble(value, out d))
						sqlData = d;
					else
						sqlData = value;
					break;
				case Sql3Type.SQL3TYPE_DBDATE:
					Sql3DateToInternal(value, out str, value.Length);
					sqlData = str;
					break;
				case Sql3Type.SQL3TYPE_DBTIME:
					Sql3TimeToInternal(value, out str);
					sqlData = str;
					break;
				case Sql3Type.SQL3TYPE_DBTIMESTAMP:
					// A host timestamp of 14 digits with no '-' is split into the date (8) and
					// time (6). Any other text is handled as a date.
					if (value.Length >= 14 && value.IndexOf('-') < 0)
						Sql3DateTimeToInternal(value.Substring(0, 8), value.Substring(8, 6), out str, 8);
					else
						Sql3DateToInternal(value, out str, value.Length);
					sqlData = str;
					break;
				case Sql3Type.SQL3TYPE_BLOB:
					// A BLOB given as text is bound as the text's UTF-8 bytes.
					sqlData = Encoding.UTF8.GetBytes(value);
					break;
				default:    // STR, WSTR
					sqlData = value;
					break;
			}
			Logger.Instance.WriteDevToLog(String.Format("Sql3AddValSqldata(): <<<<< {0}{1}", sqlData, isMinRange ? " (range min)" : string.Empty));
		}

		static bool ParseLong(string value, out long l)
		{
			return long.TryParse(value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out l);
		}

		// a number as the host's ToString() wrote it (current culture), or in the invariant form
		static bool ParseDouble(string value, out double d)
		{
			// The current culture is tried first. For example, "1,5" under a comma-decimal culture
			// reads 1.5, and "1.5" still reads 1.5 through the invariant form.
			return double.TryParse(value.Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out d) ||
				double.TryParse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out d);
		}

		// the host's date "YYYYMMDD" (its first len characters) as the SQL date "YYYY-MM-DD";
		// a date in the SQL form already stays as it is
		public void Sql3DateToInternal(string date, out string internalDate, int len)
		{
			string d = date ?? string.Empty;
			// len > 0 cuts the text to its first len characters before the blanks are trimmed.
			if (len > 0 && d.Length > len)
				d = d.Substring(0, len);
			d = d.Trim();
			// Text containing '-' is taken to be in the SQL form already. Text shorter than 8
			// characters is also kept as it is.
			if (d.Length >= 8 && d.IndexOf('-') < 0)
				internalDate = String.Format("{0}-{1}-{2}", d.Substring(0, 4), d.Substring(4, 2), d.Substring(6, 2));
			else
				internalDate = d;
			Logger.Instance.WriteDevToLog(String.Format("Sql3DateToInternal(): {0} -> {1}", date, internalDate));
		}

		// the host's time "HHMMSS" as the SQL time "HH:MM:SS"; a time in the SQL form stays as it is
		public void Sql3TimeToInternal(string time, out string internalTime)
		{
			string t = (time ?? string.Empty).Trim();
			if (t.Length >= 6 && t.IndexOf(':') < 0)
				internalTime = String.Format("{0}:{1}:{2}", t.Substring(0, 2), t.Substring(2, 2), t.Substring(4, 2));
			else
				internalTime = t;
			Logger.Instance.WriteDevToLog(String.Format("Sql3TimeToInternal(): {0} -> {1}", time, internalTime));
		}

		// the host's date "YYYYMMDD" and time "HHMMSS" (none: midnight) as the SQL date-time "YYYY-MM-DD HH:MM:SS"
		public void Sql3DateTimeToInternal(string date, string time, out string internalDateTime, int len)
		{
			string d, t;
			Logger.Instance.WriteDevToLog(String.Format("Sql3DateTimeToInternal(): >>>>> date = {0}, time = {1}", date, time));
			Sql3DateToInternal(date, out d, len);
			// For example, an empty time becomes "00:00:00", so a date alone gives "YYYY-MM-DD
			// 00:00:00".
			Sql3TimeToInternal(string.IsNullOrEmpty(time) ? "000000" : time, out t);
			internalDateTime = String.Format("{0} {1}", d, t);
			Logger.Instance.WriteDevToLog(String.Format("Sql3DateTimeToInternal(): <<<<< {0}", internalDateTime));
		}

		// The highest value of a range's max on a string: the value without its trailing blanks, filled up to
		// len characters with the highest sort character, so the range takes every value that begins with it.
		public string SQL3ChangeToMaxSortChar(string value, int len)
		{
			string max = value.TrimEnd(' ');
			if (max.Length < len)
				max = max.PadRight(len, SQL3_MAX_SORT_CHAR);
			Logger.Instance.WriteDevToLog(String.Format("SQL3ChangeToMaxSortChar(): {0} -> {1} chars", value, max.Length));
			return max;
		}

		// The bytes a value takes in a position: a string's ASCII bytes, a number's (short, int, long, double)
		// and a boolean's (as a short) machine bytes, bytes as they are.
		public byte[] ConvertBytes(object value)
		{
			if (value == null)
				return new byte[0];
			if (value is byte[])
				return (byte[])value;
			if (value is string)
				return Encoding.ASCII.GetBytes((string)value);
			if (value is short)
				return BitConverter.GetBytes((short)value);
			if (value is int)
				return BitConverter.GetBytes((int)value);
			if (value is long)
				return BitConverter.GetBytes((long)value);
			if (value is double)
				return BitConverter.GetBytes((double)value);
			if (value is bool)
				return BitConverter.GetBytes((short)((bool)value ? 1 : 0));
			return Encoding.ASCII.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
		}

		// Copies src into dst from pos on, as much as dst holds (a position segment has a slot of fixed size,
		// the value's bytes may be more); returns the position after the copied bytes.
		public int CopyBytes(byte[] src, byte[] dst, int pos)
		{
			// A pos at or past the end copies nothing. The returned pos is then not advanced past
			// dst.
			int cnt = Math.Max(0, Math.Min(src.Length, dst.Length - pos));
			Array.Copy(src, 0, dst, pos, cnt);
			return pos + cnt;
		}

		#endregion

		#region Cursor fields, keys and null indicators

		// is the field one of the cursor's fields
		public bool Sql3IsDbCrsrField(GatewayAdapterCursor dbCrsr, DBField fld)
		{
			return dbCrsr.Definition.FieldsDefinition.Contains(fld);
		}

		// does a segment of the key allow NULL (then the key does not tell the rows apart):
		// the sort key (sortKey), else the position key
		public bool CheckKeyNullable(GatewayAdapterCursor dbCrsr, bool sortKey)
		{
			GatewayCursor gc;
			DBKey key;
			bool nullable = false;

			if (sortKey)
				key = dbCrsr.Definition.Key;
			else
			{
				GatewayCursorTbl.TryGetValue(dbCrsr, out gc);
				key = gc != null ? gc.PosKey : null;
			}

			if (key != null)
			{
				foreach (DBSegment seg in key.Segments)
				{
					if (seg.Field.AllowNull)
					{
						nullable = true;
						break;
					}
				}
			}
			Logger.Instance.WriteDevToLog(String.Format("CheckKeyNullable(): key = {0}, nullable = {1}", key != null ? key.KeyDBName : "none", nullable));
			return nullable;
		}

		// Fills the cursor's null indicators, one per field, from the record the statement writes (isRecord: the
		// current record, as an insert does) or from the record as it was read (the old record, which an update
		// finds the row by); anyNull tells whether a field is NULL.
		public void InitializeCrsrNullIndicator(GatewayCursor gc, GatewayAdapterCursor dbCrsr, bool isRecord, out bool anyNull)
		{
			int cnt = dbCrsr.Definition.FieldsDefinition.Count;
			// An update finds its row by the values as they were read, so the old record fills the
			// indicators then.
			Record record = isRecord ? dbCrsr.CurrentRecord : dbCrsr.OldRecord;

			Logger.Instance.WriteDevToLog(String.Format("InitializeCrsrNullIndicator(): >>>>> fields = {0}, {1} record", cnt, isRecord ? "current" : "old"));

			// gc.NullIndicator: one per field, allocated by CrsrPrepare
			anyNull = false;
			for (int i = 0; i < cnt; i++)
			{
				if (record.IsNull(i))
				{
					gc.NullIndicator[i] = Sql3BufNullStates.NULL_IS;
					anyNull = true;
				}
				else
					gc.NullIndicator[i] = SQL3NotNull;
			}
			Logger.Instance.WriteDevToLog(String.Format("InitializeCrsrNullIndicator(): <<<<< null fields = {0}", anyNull));
		}

		// the number of NULL segments (length 0) in a view's position; a table's position (its rowid) has none
		public int Sql3NullSegsCountInDbpos(GatewayAdapterCursor dbCrsr, DbPos dbPos)
		{
			GatewayCursor gc;
			SQL3Dbd dbd;
			int cnt = 0;

			GatewayCursorTbl.TryGetValue(dbCrsr, out gc);
			DbdTbl.TryGetValue(dbCrsr.Definition.DataSourceDefinition, out dbd);

			if (dbd.IsView && gc.PosKey != null)
			{
				byte[] buf = dbPos.Get();
				int pos = 0;
				for (int i = 0; i < gc.PosKey.Segments.Count; i++)
				{
					// Each segment is a 2-byte length and then that many bytes. For example,
					// lengths 0 and 10 put the segments at 0, 2 and 14.
					short len = BitConverter.ToInt16(buf, pos);
					pos += 2 + len;
					if (len == 0)
						cnt++;
				}
			}
			Logger.Instance.WriteDevToLog(String.Format("Sql3NullSegsCountInDbpos(): null segments = {0}", cnt));
			return cnt;
		}

		// the position key of a view: its primary key, else its first unique key
		public DBKey FindPoskey(DataSourceDefinition dataSourceDefinition)
		{
			// The primary key comes first, then the first unique key. Null means the view has no
			// position key.
			DBKey poskey = dataSourceDefinition.Keys.Find(k => k.CheckMask(KeyMasks.KEY_PRIM));
			if (poskey == null)
				poskey = dataSourceDefinition.Keys.Find(k => k.CheckMask(KeyMasks.KEY_UNIQUE));
			Logger.Instance.WriteDevToLog(String.Format("FindPoskey(): table = {0}, poskey = {1}", dataSourceDefinition.Name, poskey != null ? poskey.KeyDBName : "none"));
			return poskey;
		}

		// can an inserted row be positioned: a table's row by its rowid; a view's only when every segment of
		// its position key is among the cursor's fields
		public bool Sql3AllKeySegmentsInView(GatewayAdapterCursor dbCrsr)
		{
			GatewayCursor gc;
			SQL3Dbd dbd;
			bool allIn = true;

			GatewayCursorTbl.TryGetValue(dbCrsr, out gc);
			DbdTbl.TryGetValue(dbCrsr.Definition.DataSourceDefinition, out dbd);

			// A table, or a view without a position key, answers true.
			if (dbd.IsView && gc.PosKey != null)
			{
				foreach (DBSegment seg in gc.PosKey.Segments)
				{
					if (!Sql3IsDbCrsrField(dbCrsr, seg.Field))
					{
						allIn = false;
						break;
					}
				}
			}
			Logger.Instance.WriteDevToLog(String.Format("Sql3AllKeySegmentsInView(): {0}", allIn));
			return allIn;
		}

		#endregion

		#region Identity and BLOBs

		// after an insert into a table: the new rowid (SQL3InsRowid) into the record's INTEGER PRIMARY KEY field
		public void SQL3SetNewIdentity(GatewayAdapterCursor dbCrsr)
		{
			SQL3Dbd dbd;
			DbdTbl.TryGetValue(dbCrsr.Definition.DataSourceDefinition, out dbd);

			Logger.Instance.WriteDevToLog(String.Format("SQL3SetNewIdentity(): >>>>> field = {0}, rowid = {1}", dbd.identityFld.DbName, SQL3InsRowid));
			Sql3SetIdentityValue(dbCrsr, dbd.identityFld, SQL3InsRowid);
			Logger.Instance.WriteDevToLog("SQL3SetNewIdentity(): <<<<<");
		}

		// after an insert: the identity value the database gave the row (the last inserted rowid) into the
		// record's field fld, which held data; returns the new value
		public long Sql3GetNewIdentity(GatewayAdapterCursor dbCrsr, string data, DBField fld, int len)
		{
			SQL3Dbd dbd;
			DbdTbl.TryGetValue(dbCrsr.Definition.DataSourceDefinition, out dbd);

			long identity = SQLiteLow.LibGetLastInsertRowId(ConnectionTbl[dbd.DatabaseName]);
			Logger.Instance.WriteDevToLog(String.Format("Sql3GetNewIdentity(): >>>>> field = {0} ({1}), was {2}, new {3}", fld.DbName, len, data, identity));
			Sql3SetIdentityValue(dbCrsr, fld, identity);
			Logger.Instance.WriteDevToLog("Sql3GetNewIdentity(): <<<<<");
			return identity;
		}

		// the identity value into the record's field, in the field's host form
		void Sql3SetIdentityValue(GatewayAdapterCursor dbCrsr, DBField fld, long identity)
		{
			int idx = dbCrsr.GetFieldIndex(fld);
			// A field that is not among the cursor's fields is left untouched.
			if (idx < 0)
				return;  // not among the cursor's fields

			switch (fld.Storage)
			{
				case FldStorage.INTEGER:
				case FldStorage.LONG:
					dbCrsr.CurrentRecord.SetValue(idx, identity);
					break;
				case FldStorage.REAL:
					dbCrsr.CurrentRecord.SetValue(idx, (double)identity);
					break;
				default:
					// Other storages get the identity as invariant decimal text.
					dbCrsr.CurrentRecord.SetValue(idx, identity.ToString(CultureInfo.InvariantCulture));
					break;
			}
			// The field may have been NULL before the insert, so the null flag is cleared along
			// with the value.
			dbCrsr.CurrentRecord.SetNull(idx, false);
		}

		// Reads the BLOB fields of the cursor's current row (CurrentPosition) into CurrentRecord.
		// Returns 0, 101 when the row is gone, else SQLite's code.
		public int Sql3ReadAllBlobs(GatewayAdapterCursor dbCrsr)
		{
			GatewayCursor gc;
			SQL3Dbd dbd;
			List<DBField> flds = dbCrsr.Definition.FieldsDefinition;
			List<int> blobIdx = new List<int>();
			string prefix = string.Empty;
			string from;
			string columns = string.Empty;
			int retcode;

			GatewayCursorTbl.TryGetValue(dbCrsr, out gc);
			DbdTbl.TryGetValue(dbCrsr.Definition.DataSourceDefinition, out dbd);
			SQL3Connection conn = ConnectionTbl[dbd.DatabaseName];

			Logger.Instance.WriteDevToLog(String.Format("Sql3ReadAllBlobs(): >>>>> table = {0}", dbd.FullName));

			// blobIdx keeps field order. Output var v, and the v-th column of the SELECT, belong
			// to field blobIdx[v].
			for (int i = 0; i < flds.Count; i++)
				if (flds[i].IsBlob())
					blobIdx.Add(i);
			if (blobIdx.Count == 0)
			{
				Logger.Instance.WriteDevToLog("Sql3ReadAllBlobs(): <<<<< no BLOB fields");
				return (int)SQLiteErrorCode.SQL3_OK;
			}

			// For a join cursor, BLOBs are read from the main table through its alias.
			if (dbCrsr.CursorType == CursorType.Exist)
			{
				prefix = String.Format("{0}.", gc.DbhPrefix[0]);
				from = String.Format("{0} {1}", dbd.TableName, gc.DbhPrefix[0]);
			}
			else
				from = dbd.TableName;

			foreach (int i in blobIdx)
				columns += String.Format("{0}{1}{2}", columns.Length > 0 ? "," : string.Empty, prefix, flds[i].DbName);

			// the row by its position
			if (dbd.IsView)
			{
				// BuildWhereViewStmt appends to Statement, so Statement is cleared first. Its text
				// then becomes the WHERE of the SELECT.
				Statement = string.Empty;
				BuildWhereViewStmt(dbCrsr, dbCrsr.Definition.CurrentPosition, 0);
				Statement = String.Format("SELECT {0} FROM {1} WHERE {2}", columns, from, Statement);
			}
			else
				Statement = String.Format("SELECT {0} FROM {1} WHERE {2}rowid = ?", columns, from, prefix);

			// One "sBlobs" statement per database and one "Blobs" cursor are allocated on first
			// use and reused afterwards.
			int stmtIdx = StmtTbl.FindIndex(s => s.Name == "sBlobs" && s.DbName == dbd.DatabaseName);
			Sql3Stmt stmt = StmtTbl[Sql3StmtAlloc("sBlobs", stmtIdx < 0 ? 9999 : stmtIdx, dbd.DatabaseName)];
			int crsrIdx = CursorTbl.FindIndex(c => c.Name == "Blobs");
			SQL3Cursor cursor = CursorTbl[Sql3CursorAlloc("Blobs", crsrIdx < 0 ? 9999 : crsrIdx)];

			stmt.Buf = Statement;
			cursor.StmtIdx = stmt.Idx;

			cursor.InputSqlda = new Sql3Sqldata(this);
			cursor.InputSqlda.SQL3SqldaAlloc(0);
			// The input values come from the position, the rowid or the view's key values,
			// matching the `?` of the WHERE.
			cursor.InputSqlda.Sqld = cursor.InputSqlda.Sqln =
				cursor.InputSqlda.SQL3SqldaFromDbpos(dbCrsr, 0, dbCrsr.Definition.CurrentPosition, false, false);

			cursor.OutputSqlda = new Sql3Sqldata(this);
			cursor.OutputSqlda.SQL3SqldaAlloc(blobIdx.Count);
			for (int v = 0; v < blobIdx.Count; v++)
			{
				Sql3SqlVar sv = cursor.OutputSqlda.SqlVars[v];
				DBField fld = flds[blobIdx[v]];
				Sql3GetBlobType(fld, out sv.DataSourceType, out sv.SqlLen, out sv.SqlType, out sv.dateType, out sv.typeAffinity);
				sv.SqlName = fld.DbName;
				sv.Fld = fld;
				sv.IsBlob = true;
			}

			retcode = SQLiteLow.LibPrepareAndExecute(conn, stmt, cursor);
			if (retcode == (int)SQLiteErrorCode.SQL3_OK)
			{
				// Only one row is fetched, the one the position names.
				retcode = SQLiteLow.LibFetch(cursor, cursor.OutputSqlda);
				if (retcode == (int)SQLiteErrorCode.SQL3_OK)
				{
					for (int v = 0; v < blobIdx.Count; v++)
					{
						Sql3SqlVar sv = cursor.OutputSqlda.SqlVars[v];
						int i = blobIdx[v];
						if (sv.NullIndicator == Sql3BufNullStates.NULL_IS || sv.SqlData == null)
						{
							dbCrsr.CurrentRecord.SetNull(i, true);
							continue;
						}
						dbCrsr.CurrentRecord.SetValue(i, Sql3FetchedBlob(flds[i], sv.SqlData));
						dbCrsr.CurrentRecord.SetNull(i, false);
					}
				}
				// The statement is closed only after it was prepared and executed successfully.
				SQLiteLow.LibClose(conn, stmt);
			}

			Logger.Instance.WriteDevToLog(String.Format("Sql3ReadAllBlobs(): <<<<< blobs = {0}, retcode = {1}", blobIdx.Count, retcode));
			return retcode;
		}

		// a fetched BLOB value as the record's GatewayBlob; SQLite keeps text as UTF-8: a text BLOB goes back as a string
		internal static GatewayBlob Sql3FetchedBlob(DBField fld, object data)
		{
			// Ansi and Unicode content comes back as a string decoded from UTF-8. Any other
			// content keeps its bytes.
			if (data is byte[] bytes && (fld.BlobContent == BlobContent.Ansi || fld.BlobContent == BlobContent.Unicode))
				data = Encoding.UTF8.GetString(bytes);
			return new GatewayBlob(data, fld.BlobContent);
		}

		#endregion
	}
}
