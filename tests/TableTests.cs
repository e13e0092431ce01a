/*
 * Drives the gateway through the Host test helper to check table renaming, ad hoc SQL execution,
 * error reporting and disconnection against a real SQLite file. Most tests first store two people
 * rows with PeopleWithRows, which leaves the table closed. Results are checked both through
 * gateway calls and by querying the file directly, as Objects does with sqlite_master. The
 * disconnect test depends on call order: a connection with an open table is refused until
 * FileClose, and a connection already dropped gives CONNECTION_FAILED.
 */
using System.IO;
using System.Linq;
using com.magicsoftware.gatewaytypes;
using com.magicsoftware.gatewaytypes.data;
using com.magicsoftware.util;
using Xunit;

namespace AlraVik.Tests
{
	// Tables and statements: FileRename, SQLExecute, LastError, DbDisconnect
	public class TableTests
	{
		// the people table with two rows, closed again
		static DataSourceDefinition PeopleWithRows(Host host)
		{
			DataSourceDefinition people = Host.People();
			GatewayAdapterCursor crsr = host.Open(people);
			host.Assert(host.Insert(crsr, 1L, "ann", "20000101"));
			host.Assert(host.Insert(crsr, 2L, "bob", "19991231"));
			// The cursor is released and the table closed, so callers start with both rows stored
			// and the table not open.
			host.Assert(host.Gw.CrsrRelease(crsr));
			host.Assert(host.Gw.FileClose(people));
			return people;
		}

		// the file's tables and indexes: "type name on table: sql"
		static string[] Objects(Host host)
		{
			// Sorting by type, then name, puts every index before every table, since "index" sorts
			// before "table"; the tests read objects[0] and objects[1] on that order.
			return host.Query("SELECT type, name, tbl_name, sql FROM sqlite_master ORDER BY type, name")
				.Select(r => r[0] + " " + r[1] + " on " + r[2] + ": " + r[3]).ToArray();
		}

		[Fact]
		public void FileRename_copies_the_rows_drops_the_old_table_and_indexes_the_new()
		{
			using (Host host = new Host())
			{
				DataSourceDefinition people = PeopleWithRows(host);
				// the new name's table is there already (empty): it is dropped and made anew
				DataSourceDefinition staff = Host.People("staff");
				// Opening and closing staff creates its empty table first, so the rename has to
				// replace a table that already exists.
				host.Assert(host.Gw.FileOpen(staff, host.Db));
				host.Assert(host.Gw.FileClose(staff));
				host.Assert(host.Gw.FileRename(people, staff, host.Db));

				string[] objects = Objects(host);
				// Only two objects remain, the staff table and its name index: the old people
				// table and its index are gone.
				Assert.Equal(2, objects.Length);
				Assert.Matches(@"^index \w+ on staff: CREATE +INDEX \w+ ON staff \(name\)$", objects[0]);
				Assert.Matches(@"^table staff on staff: CREATE TABLE staff \(id INTEGER.*PRIMARY KEY \(id\)\)$", objects[1]);
				GatewayAdapterCursor crsr = host.Open(staff);
				Assert.Equal(new object[] { 1L, 2L }, host.Read(crsr));
				// After the read, the row compared is the last one fetched, id 2.
				Assert.Equal(new object[] { 2L, "bob", "19991231" }, host.Row(crsr));
			}
		}

		[Fact]
		public void FileRename_to_the_same_name_drops_and_rebuilds_the_indexes()
		{
			using (Host host = new Host())
			{
				PeopleWithRows(host);
				// the same table, its secondary index now on born
				DataSourceDefinition people = Host.People();
				// Pointing key 1's first segment at field 2 (born) makes the target differ from
				// the source only in its index, so the same-name rename shows that index rebuilt
				// on born while both rows stay.
				people.Keys[1].Segments[0].Field = people.Fields[2];
				host.Assert(host.Gw.FileRename(Host.People(), people, host.Db));

				string[] objects = Objects(host);
				Assert.Equal(2, objects.Length);
				Assert.Matches(@"^index \w+ on people: CREATE +INDEX \w+ ON people \(born\)$", objects[0]);
				Assert.Equal(2, host.Query("SELECT id FROM people").Count);
			}
		}

		[Fact]
		public void SQLExecute_returns_the_first_row_converted_and_sets_the_fields_storage()
		{
			using (Host host = new Host())
			{
				PeopleWithRows(host);
				StorageAttribute[] attrs = { StorageAttribute.ALPHA, StorageAttribute.NUMERIC, StorageAttribute.DATE };
				DBField[] flds = { new DBField(), new DBField(), new DBField() };
				object[] values;
				// Each attrs entry sets how its column comes back: ALPHA name as text, NUMERIC id
				// 2 as an int, DATE born as eight-digit text; flds receives the storage chosen for
				// each column, INTEGER with length 4.
				host.Assert(host.Gw.SQLExecute(host.Db, "SELECT name, id, born FROM people WHERE id = 2", attrs, out values, ref flds));
				Assert.Equal(new object[] { "bob", 2, "19991231" }, values);
				Assert.Equal(new[] { FldStorage.ALPHA, FldStorage.INTEGER, FldStorage.FLD_DATETIME }, flds.Select(f => f.Storage));
				Assert.Equal(4, flds[1].Length);
			}
		}

		// one value per StorageAttribute branch: the value the host gets, the field's storage and length
		[Theory]
		[InlineData("2.5", StorageAttribute.NUMERIC, 2.5, FldStorage.REAL, 10)]
		[InlineData("5000000000", StorageAttribute.NUMERIC, 5000000000L, FldStorage.LONG, 10)]
		[InlineData("NULL", StorageAttribute.DATE, null, FldStorage.UNICODE, 10)]
		[InlineData("'123000'", StorageAttribute.TIME, "123000", FldStorage.FLD_TIME, 10)]
		[InlineData("NULL", StorageAttribute.TIME, null, FldStorage.SQL_DATETIME, 10)]
		[InlineData("1", StorageAttribute.BOOLEAN, (short)1, FldStorage.BOOLEAN, 10)]
		[InlineData("'uni'", StorageAttribute.UNICODE, "uni", FldStorage.SQL_VARCHAR, 20)]
		[InlineData("x'0102'", StorageAttribute.BLOB, new byte[] { 1, 2 }, FldStorage.FLD_BLOB, 10)]
		public void SQLExecute_converts_per_StorageAttribute(string expr, StorageAttribute attr, object expected, FldStorage storage, int length)
		{
			using (Host host = new Host())
			{
				// The field starts as a 10-byte BLOB, so each case shows the storage SQLExecute
				// sets; the length stays 10 in most cases, and the UNICODE case returns 20.
				DBField[] flds = { new DBField { Storage = FldStorage.FLD_BLOB, Length = 10 } };
				object[] values;
				host.Assert(host.Gw.SQLExecute(host.Db, "SELECT " + expr, new[] { attr }, out values, ref flds));
				Assert.Equal(expected, values[0] is GatewayBlob ? ((GatewayBlob)values[0]).Blob : values[0]);
				Assert.Equal(storage, flds[0].Storage);
				Assert.Equal(length, flds[0].Length);
			}
		}

		// a statement SQLite rejects, a database with no location: SQL_EXECUTION_FAILED, and LastError tells why
		[Theory]
		[InlineData(true, "SELECT * FROM missing", "no such table: missing")]
		[InlineData(false, "SELECT 1", "SQLite: Connection to database failed - No database name given")]
		public void Failed_SQLExecute_gives_SQL_EXECUTION_FAILED_and_LastError_the_reason(bool located, string sql, string text)
		{
			using (Host host = new Host())
			{
				PeopleWithRows(host);
				// A definition with no Location cannot connect, which gives the second case's
				// connection message.
				DatabaseDefinition db = located ? host.Db : new DatabaseDefinition { Name = "none" };
				DBField[] flds = { new DBField() };
				object[] values;
				Assert.Equal(GatewayErrorCode.SQL_EXECUTION_FAILED, host.Gw.SQLExecute(db, sql, new[] { StorageAttribute.ALPHA }, out values, ref flds));
				// Even on failure, values is assigned, and it is empty.
				Assert.Empty(values);
				int code = 0;
				string buf = null;
				Assert.Equal(GatewayErrorCode.NO_ERRORS, host.Gw.LastError(db, false, ref code, ref buf));
				Assert.Equal(text, buf);
				Assert.Equal(1, code);
			}
		}

		[Fact]
		public void LastError_gives_SQLites_message_and_code_then_nothing_after_clear()
		{
			using (Host host = new Host())
			{
				DBField[] flds = { new DBField() };
				object[] values;
				host.Gw.SQLExecute(host.Db, "SELEC 1", new[] { StorageAttribute.ALPHA }, out values, ref flds);
				int code = 0;
				string buf = null;
				// With clear false the error stays in place, so the next call, with clear true,
				// still returns the syntax error; the third call then finds it cleared, with empty
				// text and code 0.
				host.Assert(host.Gw.LastError(host.Db, false, ref code, ref buf));
				host.Assert(host.Gw.LastError(host.Db, true, ref code, ref buf));
				Assert.Equal("near \"SELEC\": syntax error", buf);
				Assert.Equal(1, code);
				host.Assert(host.Gw.LastError(host.Db, true, ref code, ref buf));
				Assert.Equal(string.Empty, buf);
				Assert.Equal(0, code);
			}
		}

		[Fact]
		public void DbDisconnect_refuses_while_a_table_is_open_then_closes_the_connection()
		{
			using (Host host = new Host())
			{
				DataSourceDefinition people = Host.People();
				host.Assert(host.Gw.FileOpen(people, host.Db));
				// another file, connected, with no table open: disconnected at once
				DatabaseDefinition other = new DatabaseDefinition { Name = "other", Location = host.Db.Location + ".other" };
				DBField[] flds = { new DBField() };
				object[] values;
				host.Assert(host.Gw.SQLExecute(other, "SELECT 1", new[] { StorageAttribute.NUMERIC }, out values, ref flds));
				string table;
				// other has no table open, so it disconnects at once, before its file is deleted.
				host.Assert(host.Gw.DbDisconnect(other.Location, out table));
				File.Delete(other.Location);

				// people is still open, so the refusal names it in table; after FileClose the
				// disconnect succeeds and table is empty.
				Assert.Equal(GatewayErrorCode.DATABASE_CONNECTED_TO_ANOTHER_TABLE, host.Gw.DbDisconnect(host.Db.Location, out table));
				Assert.Equal("people", table);
				host.Assert(host.Gw.FileClose(people));
				host.Assert(host.Gw.DbDisconnect(host.Db.Location, out table));
				Assert.Equal(string.Empty, table);
				// gone: a second disconnect finds no connection, as for a file never connected
				Assert.Equal(GatewayErrorCode.CONNECTION_FAILED, host.Gw.DbDisconnect(host.Db.Location, out table));
				Assert.Equal(GatewayErrorCode.CONNECTION_FAILED, host.Gw.DbDisconnect(other.Location, out table));
			}
		}
	}
}
