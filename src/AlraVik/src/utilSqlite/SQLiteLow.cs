using System;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.Text;
using com.magicsoftware.util;
using util.com.magicsoftware.util;
using AlraVik.src;
using SqlAffinity = System.Data.SQLite.TypeAffinity;

namespace AlraVik.src.utilSqlite
{
	// the low-level layer: runs the gateway's statements on an SQLite file (System.Data.SQLite).
	// Every call returns SQLite's result code (0 ok, 101 done, 1 error, 19 constraint, ...) and never throws;
	// an error is kept on the connection and in the gateway's error fields (ServerErrCode, LastErrCode, LastErr).
	public class SQLiteLow
	{
		private const int SQL3_OK = (int)SQLiteErrorCode.SQL3_OK;
		private const int SQL3_ERROR = (int)SQLiteErrorCode.SQL3_ERROR;
		private const int SQL3_DONE = (int)SQLiteErrorCode.SQL3_DONE;
		private SQLiteGateway gateway;

		public SQLiteLow(SQLiteGateway gateway)
		{
			this.gateway = gateway;
		}

		// opens the SQLite file dbName (created when missing) on conn
		public int LibConnect(SQL3Connection conn, string dbName)
		{
			Logger.Instance.WriteDevToLog(String.Format("LibConnect(): >>>>> database = {0}", dbName));
			int rc = Run(conn, "LibConnect", () =>
			{
				SQLiteConnectionStringBuilder csb = new SQLiteConnectionStringBuilder();
				csb.DataSource = dbName;
				conn.Connection = new SQLiteConnection(csb.ConnectionString);
				conn.Connection.Open();
				conn.DbName = dbName;
				return SQL3_OK;
			});
			// A connection that failed to open is disposed and cleared, so conn never keeps a
			// half-open connection.
			if (rc != SQL3_OK && conn.Connection != null)
			{
				conn.Connection.Dispose();
				conn.Connection = null;
			}
			Logger.Instance.WriteDevToLog(String.Format("LibConnect(): <<<<< database = {0}, rc = {1}", dbName, rc));
			return rc;
		}

		// closes the connection: its statements first, an open transaction is rolled back
		public int LibDisconnect(SQL3Connection conn)
		{
			Logger.Instance.WriteDevToLog(String.Format("LibDisconnect(): >>>>> database = {0}", conn.DbName));
			int rc = Run(conn, "LibDisconnect", () =>
			{
				// Only statements of this database are released, and before the connection closes
				// under their commands.
				foreach (Sql3Stmt stmt in gateway.StmtTbl)
					if (stmt.DbName == conn.DbName)
						Release(stmt);
				if (conn.Transaction != null)
					conn.Transaction.Dispose();
				conn.Transaction = null;
				conn.InTransaction = false;
				conn.Connection.Close();
				conn.Connection.Dispose();
				conn.Connection = null;
				return SQL3_OK;
			});
			Logger.Instance.WriteDevToLog(String.Format("LibDisconnect(): <<<<< database = {0}, rc = {1}", conn.DbName, rc));
			return rc;
		}

		// creates the command for stmt.Buf (the cursor's sqldas are bound when it runs)
		public int LibPrepare(SQL3Connection conn, Sql3Stmt stmt, SQL3Cursor cursor)
		{
			Logger.Instance.WriteDevToLog(String.Format("LibPrepare(): >>>>> cursor = {0}, stmt = {1}", cursor != null ? cursor.Name : "-", stmt.Name));
			int rc = Run(conn, "LibPrepare", () => Prepare(conn, stmt));
			Logger.Instance.WriteDevToLog(String.Format("LibPrepare(): <<<<< cursor = {0}, stmt = {1}, rc = {2}", cursor != null ? cursor.Name : "-", stmt.Buf, rc));
			return rc;
		}

		// prepares stmt.Buf, binds the cursor's input sqlda and opens the reader
		public int LibPrepareAndExecute(SQL3Connection conn, Sql3Stmt stmt, SQL3Cursor cursor)
		{
			Logger.Instance.WriteDevToLog(String.Format("LibPrepareAndExecute(): >>>>> cursor = {0}, stmt = {1}", cursor.Name, stmt.Name));
			int rc = Run(conn, "LibPrepareAndExecute", () =>
			{
				Prepare(conn, stmt);
				return Open(conn, stmt, cursor.InputSqlda);
			});
			Logger.Instance.WriteDevToLog(String.Format("LibPrepareAndExecute(): <<<<< cursor = {0}, stmt = {1}, rc = {2}", cursor.Name, stmt.Buf, rc));
			return rc;
		}

		// runs the prepared stmt with the sqlda's values: a SELECT (ExecuteRangeFetch) is opened for LibFetch (0),
		// an INSERT/UPDATE/DELETE is executed, rows = rows changed (101)
		public int LibExecuteWithParams(Sql3Sqldata sqlda, Sql3Stmt stmt, SQL3Connection conn, out int rows, DatabaseOperations operation)
		{
			int changes = 0;
			Logger.Instance.WriteDevToLog(String.Format("LibExecuteWithParams(): >>>>> {0}: stmt = {1}, vars = {2}", operation, stmt.Name, sqlda != null ? sqlda.Sqld : 0));
			// the callers prepare the statement first
			int rc = Run(conn, "LibExecuteWithParams", () =>
			{
				// A range fetch returns 0 from Open and leaves rows at 0.
				if (operation == DatabaseOperations.ExecuteRangeFetch)
					return Open(conn, stmt, sqlda);
				// The command's earlier reader is closed first so the command can run again.
				CloseReader(stmt);
				Bind(stmt.Command, sqlda);
				// Set on every run, because the transaction may have begun after the command was
				// prepared.
				stmt.Command.Transaction = conn.Transaction;
				// counted as total_changes(), which also counts the rows a view's INSTEAD OF trigger changes
				long before = TotalChanges(conn);
				stmt.Command.ExecuteNonQuery();
				// E.g. total_changes() of 10 before and 13 after gives rows = 3.
				changes = (int)(TotalChanges(conn) - before);
				return SQL3_DONE;
			});
			rows = changes;
			// a command that failed can't run again: make it anew for the next call
			if (rc != SQL3_OK && rc != SQL3_DONE)
				Prepare(conn, stmt);
			Logger.Instance.WriteDevToLog(String.Format("LibExecuteWithParams(): <<<<< {0}: {1}, rows = {2}, rc = {3}", operation, stmt.Buf, rows, rc));
			return rc;
		}

		// runs a statement without parameters
		public int LibExecuteStatement(string statement, SQL3Connection conn)
		{
			Logger.Instance.WriteDevToLog(String.Format("LibExecuteStatement(): >>>>> database = {0}", conn.DbName));
			int rc = Run(conn, "LibExecuteStatement", () =>
			{
				using (SQLiteCommand cmd = NewCommand(conn, statement))
					cmd.ExecuteNonQuery();
				return SQL3_OK;
			});
			Logger.Instance.WriteDevToLog(String.Format("LibExecuteStatement(): <<<<< {0}, rc = {1}", statement, rc));
			return rc;
		}

		// runs a statement; with getRow the first row's values (null for NULL) come back in values, else an empty array;
		// an integer that fits an int comes back as int (SQLExecute's callers take int as the host's INTEGER and BOOLEAN), a larger one as long
		public int LibExecuteStatement(string statement, SQL3Connection conn, bool getRow, out object[] values)
		{
			// Stays empty when getRow is false or the statement returns no row.
			object[] row = new object[0];
			Logger.Instance.WriteDevToLog(String.Format("LibExecuteStatement(): >>>>> database = {0}, get row = {1}", conn.DbName, getRow));
			int rc = Run(conn, "LibExecuteStatement", () =>
			{
				using (SQLiteCommand cmd = NewCommand(conn, statement))
				{
					if (!getRow)
						cmd.ExecuteNonQuery();
					else
						using (SQLiteDataReader reader = cmd.ExecuteReader())
						{
							if (reader.Read())
							{
								row = new object[reader.FieldCount];
								for (int i = 0; i < row.Length; i++)
								{
									row[i] = RawValue(reader, i);
									// E.g. 5 comes back as int 5, while 3000000000 stays long.
									if (row[i] is long && (long)row[i] >= int.MinValue && (long)row[i] <= int.MaxValue)
										row[i] = (int)(long)row[i];
								}
							}
						}
				}
				return SQL3_OK;
			});
			values = row;
			Logger.Instance.WriteDevToLog(String.Format("LibExecuteStatement(): <<<<< {0}, values = {1}, rc = {2}", statement, values.Length, rc));
			return rc;
		}

		// reads the next row of the cursor's statement into sqlda's vars 0..Sqln-1 (0 row, 101 no more rows)
		public int LibFetch(SQL3Cursor cursor, Sql3Sqldata sqlda)
		{
			Sql3Stmt stmt = null;
			SQL3Connection conn = null;
			Logger.Instance.WriteDevToLog(String.Format("LibFetch(): >>>>> cursor = {0}, vars = {1}", cursor.Name, sqlda.Sqln));
			// No connection yet, since it is known only after the statement is looked up. connOf
			// hands it to Run when an error has to be kept.
			int rc = Run(null, "LibFetch", () =>
			{
				stmt = gateway.StmtTbl[cursor.StmtIdx];
				conn = ConnOf(stmt);
				// Thrown so Run reports it as error 1 with this message.
				if (!stmt.IsOpen || stmt.Reader == null)
					throw new InvalidOperationException(String.Format("statement {0} is not open", stmt.Name));
				if (!stmt.Reader.Read())
					return SQL3_DONE;
				// Only the smaller of the column count and the var count is read. Extra vars keep
				// their old values, and extra columns are ignored.
				int cnt = Math.Min(stmt.Reader.FieldCount, Math.Min(sqlda.Sqln, sqlda.SqlVars.Count));
				for (int i = 0; i < cnt; i++)
					ReadColumn(stmt.Reader, i, sqlda.SqlVars[i]);
				return SQL3_OK;
			}, () => conn);
			Logger.Instance.WriteDevToLog(String.Format("LibFetch(): <<<<< cursor = {0}, rc = {1}", cursor.Name, rc));
			return rc;
		}

		// closes the statement's reader; the statement stays prepared
		public int LibClose(SQL3Connection conn, Sql3Stmt stmt)
		{
			Logger.Instance.WriteDevToLog(String.Format("LibClose(): >>>>> stmt = {0}", stmt.Name));
			int rc = Run(conn, "LibClose", () => { CloseReader(stmt); return SQL3_OK; });
			Logger.Instance.WriteDevToLog(String.Format("LibClose(): <<<<< stmt = {0}, rc = {1}", stmt.Name, rc));
			return rc;
		}

		// frees the statement's command
		public int LibReleaseStmt(Sql3Stmt stmt)
		{
			Logger.Instance.WriteDevToLog(String.Format("LibReleaseStmt(): >>>>> stmt = {0}", stmt.Name));
			int rc = Run(ConnOf(stmt), "LibReleaseStmt", () => { Release(stmt); return SQL3_OK; });
			Logger.Instance.WriteDevToLog(String.Format("LibReleaseStmt(): <<<<< stmt = {0}, rc = {1}", stmt.Name, rc));
			return rc;
		}

		// begins a (deferred) transaction on the connection; commands run on it from now on
		public int LibBeginTransaction(SQL3Connection conn)
		{
			Logger.Instance.WriteDevToLog(String.Format("LibBeginTransaction(): >>>>> database = {0}", conn.DbName));
			int rc = Run(conn, "LibBeginTransaction", () =>
			{
				// Commands made from now on get it in NewCommand; prepared ones get it when they
				// run.
				conn.Transaction = conn.Connection.BeginTransaction(IsolationLevel.ReadCommitted);
				return SQL3_OK;
			});
			Logger.Instance.WriteDevToLog(String.Format("LibBeginTransaction(): <<<<< database = {0}, rc = {1}", conn.DbName, rc));
			return rc;
		}

		// hands the connection's last SQLite error to the gateway
		public void LibErrorhandler(SQL3Connection conn)
		{
			Logger.Instance.WriteDevToLog(String.Format("LibErrorhandler(): >>>>> database = {0}", conn.DbName));
			gateway.ServerErrCode = conn.ErrCode;
			gateway.LastErrCode = conn.ErrCode;
			// A connection with no message gives an empty LastErr rather than null.
			gateway.LastErr = conn.ErrMsg ?? string.Empty;
			Logger.Instance.WriteDevToLog(String.Format("LibErrorhandler(): <<<<< {0}: {1}", conn.ErrCode, gateway.LastErr));
		}

		// TABLE or VIEW of the object name (DSC_DOESNT_EXIST when there is none)
		public int LibTableType(SQL3Connection conn, string name, out TableType tableType)
		{
			string type;
			Logger.Instance.WriteDevToLog(String.Format("LibTableType(): >>>>> {0}", name));
			int rc = ObjectType(conn, name, out type);
			// No object, or a failed lookup, also gives TABLE; only rc tells them apart.
			tableType = type == "view" ? TableType.VIEW : TableType.TABLE;
			Logger.Instance.WriteDevToLog(String.Format("LibTableType(): <<<<< {0} is {1}, rc = {2}", name, type ?? "-", rc));
			return rc;
		}

		// drops a table or an index; SQLite keeps a primary key with its table, so there is nothing to drop for it
		public int LibDrop(SQL3Connection conn, string name, DropObject dropObject)
		{
			Logger.Instance.WriteDevToLog(String.Format("LibDrop(): >>>>> {0} {1}", dropObject, name));
			switch (dropObject)
			{
				case DropObject.SQL3_DROP_TABLE:
					return LibExecuteStatement(String.Format("DROP TABLE {0}", name), conn);
				case DropObject.SQL3_DROP_INDEX:
					return LibExecuteStatement(String.Format("DROP INDEX {0}", name), conn);
				// SQL3_DROP_PRMKEY ends here and reports success.
				default:
					Logger.Instance.WriteDevToLog(String.Format("LibDrop(): <<<<< primary key kept, SQLite drops it only with its table ({0})", name));
					return SQL3_OK;
			}
		}

		// 0 when a table or view of that name exists, else DSC_DOESNT_EXIST (or SQLite's error)
		public int LibFilExist(SQL3Connection conn, string name)
		{
			string type;
			Logger.Instance.WriteDevToLog(String.Format("LibFilExist(): >>>>> {0}", name));
			int rc = ObjectType(conn, name, out type);
			Logger.Instance.WriteDevToLog(String.Format("LibFilExist(): <<<<< {0}, rc = {1}", name, rc));
			return rc;
		}

		public long LibGetLastInsertRowId(SQL3Connection conn)
		{
			// Rowid of the last successful INSERT on this connection, 0 if there was none.
			return conn.Connection.LastInsertRowId;
		}

		// rows changed by the connection's last statement
		public int LibTotalChanges(SQL3Connection conn)
		{
			// Unlike the total_changes() count in LibExecuteWithParams, this leaves out rows
			// changed by triggers.
			return conn.Connection.Changes;
		}

		// runs body; an exception becomes SQLite's primary result code, kept on the connection and in the gateway
		private int Run(SQL3Connection conn, string name, Func<int> body, Func<SQL3Connection> connOf = null)
		{
			try
			{
				return body();
			}
			catch (Exception ex)
			{
				SQLiteException sqlEx = ex as SQLiteException;
				// Extended codes keep the primary code in the low byte, e.g. 2067 & 0xFF = 19
				// (constraint).
				int code = sqlEx != null ? (int)sqlEx.ResultCode & 0xFF : SQL3_ERROR;
				// A failure is never reported as 0, and 255 is reported as 1 as well.
				if (code == SQL3_OK || code == 0xFF)
					code = SQL3_ERROR;
				// System.Data.SQLite puts its text for the code before SQLite's own message
				string msg = ex.Message.Replace("\r\n", "\n");
				if (sqlEx != null && msg.IndexOf('\n') >= 0)
					msg = msg.Substring(msg.IndexOf('\n') + 1);
				// connOf runs only on failure, after the body has found the connection.
				if (conn == null && connOf != null)
					conn = connOf();
				if (conn != null)
				{
					conn.ErrCode = code;
					conn.ErrMsg = msg;
				}
				// The gateway's fields are set even when no connection is known.
				gateway.ServerErrCode = code;
				gateway.LastErrCode = code;
				gateway.LastErr = msg;
				Logger.Instance.WriteSupportToLog(String.Format("{0}(): SQLite error {1}: {2}", name, code, msg), true);
				return code;
			}
		}

		private long TotalChanges(SQL3Connection conn)
		{
			// total_changes() counts every row changed on the connection since it opened, triggers
			// included.
			using (SQLiteCommand cmd = NewCommand(conn, "SELECT total_changes()"))
				return Convert.ToInt64(cmd.ExecuteScalar());
		}

		private SQLiteCommand NewCommand(SQL3Connection conn, string sql)
		{
			SQLiteCommand cmd = conn.Connection.CreateCommand();
			cmd.CommandText = sql;
			// This is the transaction current when the command is made; commands kept for later
			// runs reset it before each run.
			cmd.Transaction = conn.Transaction;
			return cmd;
		}

		private int Prepare(SQL3Connection conn, Sql3Stmt stmt)
		{
			// Any earlier command and reader of this statement are freed first, so preparing again
			// leaks neither.
			Release(stmt);
			stmt.Command = NewCommand(conn, stmt.Buf);
			stmt.IsPrepared = true;
			return SQL3_OK;
		}

		// binds sqlda and opens the statement's reader
		private int Open(SQL3Connection conn, Sql3Stmt stmt, Sql3Sqldata sqlda)
		{
			CloseReader(stmt);
			Bind(stmt.Command, sqlda);
			stmt.Command.Transaction = conn.Transaction;
			// LibFetch reads the rows one at a time until it returns 101.
			stmt.Reader = stmt.Command.ExecuteReader();
			stmt.IsOpen = true;
			return SQL3_OK;
		}

		private static void CloseReader(Sql3Stmt stmt)
		{
			if (stmt.Reader != null)
				stmt.Reader.Dispose();
			stmt.Reader = null;
			stmt.IsOpen = false;
		}

		private static void Release(Sql3Stmt stmt)
		{
			CloseReader(stmt);
			if (stmt.Command != null)
				stmt.Command.Dispose();
			stmt.Command = null;
			stmt.IsPrepared = false;
		}

		private SQL3Connection ConnOf(Sql3Stmt stmt)
		{
			SQL3Connection conn = null;
			if (stmt.DbName != null)
				gateway.ConnectionTbl.TryGetValue(stmt.DbName, out conn);
			return conn;
		}

		// the sqlda's vars 0..Sqld-1 are the statement's '?' in order; the time half of a date+time pair
		// (PartOfDateTime == Sql3Sqldata.TIME_BIND) has none. Only as many vars as the statement has '?' are bound.
		private static void Bind(SQLiteCommand cmd, Sql3Sqldata sqlda)
		{
			// Cleared on every bind, even when sqlda is null, so values of an earlier run never
			// carry over.
			cmd.Parameters.Clear();
			if (sqlda == null)
				return;
			int marks = CountMarks(cmd.CommandText);
			// E.g. Sqld 3 with one TIME_BIND var and two '?' in the text binds two parameters, in
			// order.
			for (int i = 0; i < sqlda.Sqld && i < sqlda.SqlVars.Count && cmd.Parameters.Count < marks; i++)
			{
				Sql3SqlVar sqlVar = sqlda.SqlVars[i];
				if (sqlVar.PartOfDateTime == Sql3Sqldata.TIME_BIND)
					continue;
				SQLiteParameter param = new SQLiteParameter();
				// Sent as NULL when flagged NULL_IS or when there is no data.
				param.Value = (sqlVar.NullIndicator == Sql3BufNullStates.NULL_IS || sqlVar.SqlData == null) ? DBNull.Value : sqlVar.SqlData;
				cmd.Parameters.Add(param);
			}
		}

		// number of '?' outside quotes and brackets
		internal static int CountMarks(string sql)
		{
			int cnt = 0;
			char quote = '\0';
			foreach (char c in sql)
			{
				// Inside quotes a '?' is text, and a doubled quote closes and reopens. E.g.
				// "SELECT '?' FROM t WHERE a = ? AND b = 'it''s'" counts 1.
				if (quote != '\0')
				{
					if (c == quote)
						quote = '\0';
				}
				else if (c == '\'' || c == '"' || c == '`')
					quote = c;
				else if (c == '[')
					quote = ']';
				else if (c == '?')
					cnt++;
			}
			return cnt;
		}

		// the value as SQLite keeps it (long, double, string, byte[]; null for NULL), whatever the declared type
		private static object RawValue(SQLiteDataReader reader, int i)
		{
			// The affinity here is the storage class of this row's value; a NULL falls to default.
			switch (reader.GetFieldAffinity(i))
			{
				case SqlAffinity.Int64:
					return reader.GetInt64(i);
				case SqlAffinity.Double:
					return reader.GetDouble(i);
				case SqlAffinity.Text:
					return reader.GetString(i);
				case SqlAffinity.Blob:
					// A null buffer makes GetBytes return only the value's length.
					byte[] bytes = new byte[reader.GetBytes(i, 0, null, 0, 0)];
					reader.GetBytes(i, 0, bytes, 0, bytes.Length);
					return bytes;
				default:
					return null;
			}
		}

		// column i into sqlVar, converted to the var's SqlType
		private static void ReadColumn(SQLiteDataReader reader, int i, Sql3SqlVar sqlVar)
		{
			object raw = RawValue(reader, i);
			// 0 marks a value that is not NULL.
			sqlVar.NullIndicator = raw == null ? Sql3BufNullStates.NULL_IS : (Sql3BufNullStates)0;
			if (raw == null)
			{
				sqlVar.SqlData = null;
				return;
			}
			switch (sqlVar.SqlType)
			{
				case Sql3Type.SQL3TYPE_I2:
				case Sql3Type.SQL3TYPE_I4:
				case Sql3Type.SQL3TYPE_I8:
				case Sql3Type.SQL3TYPE_ROWID:
				case Sql3Type.SQL3TYPE_BOOL:
					// Bool is read as a long too. A number stored as text is parsed, and other
					// text reads as 0.
					sqlVar.SqlData = ToLong(raw);
					break;
				case Sql3Type.SQL3TYPE_R8:
				case Sql3Type.SQL3TYPE_DECIMAL:
				case Sql3Type.SQL3TYPE_NUMERIC:
					// the number as read (long or double, an integer keeps its digits), the text when kept as text
					sqlVar.SqlData = raw is byte[] ? ToText(raw) : raw;
					break;
				case Sql3Type.SQL3TYPE_BLOB:
					// Text is turned into its UTF-8 bytes.
					sqlVar.SqlData = raw is byte[] ? raw : Encoding.UTF8.GetBytes(ToText(raw));
					break;
				default:
					sqlVar.SqlData = ToText(raw);
					break;
			}
		}

		private static string ToText(object raw)
		{
			if (raw is byte[])
				return Encoding.UTF8.GetString((byte[])raw);
			if (raw is double)
				return ((double)raw).ToString("R", CultureInfo.InvariantCulture);
			return Convert.ToString(raw, CultureInfo.InvariantCulture);
		}

		// a number kept as text is read as a number, other text as 0
		private static long ToLong(object raw)
		{
			long l;
			double d;
			if (raw is long)
				return (long)raw;
			if (raw is double)
				return (long)(double)raw;
			string text = ToText(raw).Trim();
			// E.g. " 12 " gives 12, "12.7" gives 12, and "abc" gives 0.
			if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out l))
				return l;
			if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
				return (long)d;
			return 0;
		}

		// the type of the table or view name in sqlite_master (names compare without case, as SQLite does)
		private int ObjectType(SQL3Connection conn, string name, out string type)
		{
			string found = null;
			int rc = Run(conn, "ObjectType", () =>
			{
				// The name goes in as a parameter, so quotes in it need no escaping.
				using (SQLiteCommand cmd = NewCommand(conn, "SELECT type FROM sqlite_master WHERE type IN ('table', 'view') AND name = ? COLLATE NOCASE"))
				{
					SQLiteParameter param = new SQLiteParameter();
					param.Value = name;
					cmd.Parameters.Add(param);
					found = cmd.ExecuteScalar() as string;
				}
				// ExecuteScalar returns null when no row matches.
				return found != null ? SQL3_OK : (int)DB.DSC_DOESNT_EXIST;
			});
			type = found;
			return rc;
		}
	}
}
