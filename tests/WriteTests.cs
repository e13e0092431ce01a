/*
 * Tests the SQLite gateway's write path. Each test opens a table definition through host.Gw and
 * writes with CrsrInsert, CrsrUpdate or CrsrDelete. It then checks the result two ways: the
 * gateway's return codes and LastError, and the table's contents read with plain SQL through
 * host.Query. Helpers at the top build a cursor already standing on a known row, so the update and
 * delete tests can start from the same three rows.
 */
using System;
using System.Data.SQLite;
using System.Linq;
using System.Text;
using com.magicsoftware.gatewaytypes;
using com.magicsoftware.gatewaytypes.data;
using Xunit;

namespace AlraVik.Tests
{
	// Creating the table, inserting, updating and deleting rows, BLOBs
	public class WriteTests
	{
		/// <summary>
		/// Joins each row's columns with one space. A NULL column becomes an empty string, so a row
		/// with a NULL last column ends in a space, as in "3 bob ".
		/// </summary>
		static string[] Rows(Host host, string sql)
		{
			return host.Query(sql).Select(r => string.Join(" ", r)).ToArray();
		}

		/// <summary>
		/// The code and text start as 0 and empty and are filled through the ref arguments from the
		/// error stored for host.Db.
		/// </summary>
		static string LastError(Host host, out int code)
		{
			string text = string.Empty;
			code = 0;
			host.Gw.LastError(host.Db, false, ref code, ref text);
			return text;
		}

		// people 1 ann, 2 bob, 3 cid; the cursor (in key order) fetched up to id
		static GatewayAdapterCursor OpenAt(Host host, long id)
		{
			// Opens the cursor on the table's first key, so fetches follow id order.
			var table = Host.People();
			var crsr = host.Open(table, table.Keys[0]);
			host.Assert(host.Insert(crsr, 1L, "ann", "20010203"));
			host.Assert(host.Insert(crsr, 2L, "bob", "20020304"));
			host.Assert(host.Insert(crsr, 3L, "cid", null));
			host.Assert(host.Gw.CrsrOpen(crsr));
			// Each fetch moves one row on, so reaching id 2 takes two fetches.
			do
				host.Assert(host.Gw.CrsrFetch(crsr));
			while ((long)crsr.CurrentRecord.GetValue(0) != id);
			// The inserts leave field flags set. Clearing them means a later update writes only
			// the fields the test marks itself.
			Array.Clear(crsr.Definition.IsFieldUpdated);
			return crsr;
		}

		[Fact]
		public void FileOpen_creates_the_table_its_key_and_index_once()
		{
			using (Host host = new Host())
			{
				var table = Host.People();
				// Opening, closing and opening again must leave one table and one index, not a
				// second copy of either.
				host.Assert(host.Gw.FileOpen(table, host.Db));
				host.Assert(host.Gw.FileClose(table));
				host.Assert(host.Gw.FileOpen(table, host.Db));
				// Ordering by type puts "index" before "table", which the two Matches calls rely
				// on.
				var objects = host.Query("SELECT type, sql FROM sqlite_master ORDER BY type").Select(r => r[0] + " " + r[1]).ToList();
				Assert.Equal(2, objects.Count);
				Assert.Matches(@"^index CREATE +INDEX \w+ ON people \(name\)$", objects[0]);
				Assert.Matches(@"^table CREATE TABLE people \(id INTEGER.*PRIMARY KEY \(id\)\)$", objects[1]);
			}
		}

		[Fact]
		public void FileOpen_and_FileRename_on_a_file_that_cannot_be_made_give_CONNECTION_FAILED()
		{
			// Built without Host. The location's directory does not exist, so the file cannot be
			// created and both calls fail before any table work.
			var gw = new AlraVik.src.SQLiteGateway();
			var db = new DatabaseDefinition { Name = "nowhere", Location = "/nonexistent-dir/x.db" };
			Assert.Equal(GatewayErrorCode.CONNECTION_FAILED, gw.FileOpen(Host.People(), db));
			Assert.Equal(GatewayErrorCode.CONNECTION_FAILED, gw.FileRename(Host.People(), Host.People("staff"), db));
		}

		[Fact]
		public void CrsrInsert_writes_the_row_and_its_position()
		{
			using (Host host = new Host())
			{
				var crsr = host.Open(Host.People());
				host.Assert(host.Insert(crsr, 7L, "ann", "20010203"));
				// Taken right after the first insert, before the second insert moves the position
				// on.
				byte[] pos = crsr.Definition.CurrentPosition.Get();
				host.Assert(host.Insert(crsr, 3L, "bob", null));
				// born is given as "20010203" but is read back as text "2001-02-03", while
				// CrsrGetCurr below returns it as "20010203" again.
				Assert.Equal(new[] { "3 bob ", "7 ann 2001-02-03" }, Rows(host, "SELECT id, name, CAST(born AS TEXT) FROM people ORDER BY id"));
				// INTEGER id with PRIMARY KEY (id) is SQLite's rowid: the position holds 7
				Assert.Equal(BitConverter.GetBytes(4).Concat(BitConverter.GetBytes(7)), pos);

				// the position re-reads the row
				crsr.Definition.CurrentPosition.Set(pos);
				host.Assert(host.Gw.CrsrGetCurr(crsr));
				Assert.Equal(new object[] { 7L, "ann", "20010203" }, host.Row(crsr));
			}
		}

		[Fact]
		public void With_TransToOpen_an_insert_runs_in_a_transaction_the_file_does_not_show_yet()
		{
			using (Host host = new Host())
			{
				((AlraVik.src.SQLiteGateway)host.Gw).TransToOpen = true;
				var crsr = host.Open(Host.People());
				host.Assert(host.Insert(crsr, 1L, "ann", null));
				// host.Query does not see the row, because the insert is still inside the
				// gateway's open transaction.
				Assert.Empty(host.Query("SELECT id FROM people"));
			}
		}

		[Fact]
		public void CrsrInsert_writes_only_the_updated_fields_of_each_row()
		{
			using (Host host = new Host())
			{
				var crsr = host.Open(Host.People());
				host.Assert(host.Insert(crsr, 1L, "ann", "20010203"));
				// the next row leaves name out: the prepared statement of the first row no longer fits
				crsr.Definition.IsFieldUpdated[1] = false;
				// Field 1 keeps "ann" from the first row, but with its flag cleared it is not
				// written. So the row gets NULL name, and Rows shows two spaces.
				crsr.CurrentRecord.SetValue(0, 2L);
				crsr.CurrentRecord.SetValue(2, "20020304");
				host.Assert(host.Gw.CrsrInsert(crsr));
				Assert.Equal(new[] { "1 ann 2001-02-03", "2  2002-03-04" }, Rows(host, "SELECT id, name, CAST(born AS TEXT) FROM people ORDER BY id"));
			}
		}

		[Fact]
		public void An_INTEGER_PRIMARY_KEY_field_gets_the_new_rowid()
		{
			using (Host host = new Host())
			{
				var table = new DataSourceDefinition { Name = "notes" };
				// A table with no key: id is declared INTEGER PRIMARY KEY, so it is SQLite's
				// rowid.
				Host.Field(table, "id", FldStorage.INTEGER, 4, "INTEGER PRIMARY KEY");
				Host.Field(table, "txt", FldStorage.ALPHA, 20, "TEXT");
				var crsr = host.Open(table);
				// Written outside the gateway so that SQLite's next rowid is 41 + 1 = 42.
				host.Query("INSERT INTO notes (id, txt) VALUES (41, 'old')");
				// Only txt is marked updated. id is left unwritten, so SQLite chooses it.
				crsr.CurrentRecord.SetValue(1, "new");
				crsr.Definition.IsFieldUpdated[1] = true;

				// a success: the database gave the key (no duplicate is possible, the key is not written)
				Assert.Equal(GatewayErrorCode.NO_ERRORS, host.Gw.CrsrInsert(crsr));
				// The gateway writes the new rowid back into field 0 and clears its null flag. The
				// position is built from the same 42.
				Assert.Equal(42L, crsr.CurrentRecord.GetValue(0));
				Assert.False(crsr.CurrentRecord.IsNull(0));
				Assert.Equal(BitConverter.GetBytes(4).Concat(BitConverter.GetBytes(42)), crsr.Definition.CurrentPosition.Get());
				Assert.Equal(new[] { "41 old", "42 new" }, Rows(host, "SELECT id, txt FROM notes ORDER BY id"));
			}
		}

		[Fact]
		public void A_duplicate_primary_key_gives_DUPLICATE_KEY_and_SQLites_message()
		{
			using (Host host = new Host())
			{
				var crsr = host.Open(Host.People());
				host.Assert(host.Insert(crsr, 7L, "ann", null));
				Assert.Equal(GatewayErrorCode.DUPLICATE_KEY, host.Insert(crsr, 7L, "bob", null));
				int code;
				Assert.Equal("UNIQUE constraint failed: people.id", LastError(host, out code));
				// 19 is SQLite's constraint-failure result code.
				Assert.Equal(19, code);
				Assert.Equal(new[] { "7 ann" }, Rows(host, "SELECT id, name FROM people"));

				// the cursor goes on inserting after the error
				host.Assert(host.Insert(crsr, 8L, "bob", null));
				Assert.Equal(new[] { "7 ann", "8 bob" }, Rows(host, "SELECT id, name FROM people ORDER BY id"));
			}
		}

		[Fact]
		public void CrsrUpdate_changes_the_current_row_and_a_row_deleted_meanwhile_gives_RECORD_ALREADY_UPDATED()
		{
			using (Host host = new Host())
			{
				var crsr = OpenAt(host, 2);
				crsr.CurrentRecord.SetValue(1, "BOB");
				crsr.Definition.IsFieldUpdated[1] = true;
				// A null flag plus an update flag writes NULL. Rows then shows "2 BOB " with an
				// empty born.
				crsr.CurrentRecord.SetNull(2, true);
				crsr.Definition.IsFieldUpdated[2] = true;
				host.Assert(host.Gw.CrsrUpdate(crsr));
				Assert.Equal(new[] { "1 ann 2001-02-03", "2 BOB ", "3 cid " }, Rows(host, "SELECT id, name, CAST(born AS TEXT) FROM people ORDER BY id"));

				// another cursor deletes the row
				var other = host.Cursor(crsr.Definition.DataSourceDefinition);
				// The second cursor is given the first cursor's position, so it deletes the same
				// row by position, with nothing fetched.
				other.Definition.CurrentPosition.Set(crsr.Definition.CurrentPosition.Get());
				host.Assert(host.Gw.CrsrDelete(other));
				crsr.CurrentRecord.SetValue(1, "BOBBY");
				// The update finds no row at its position and reports it instead of inserting.
				// Only row 2 is gone.
				Assert.Equal(GatewayErrorCode.RECORD_ALREADY_UPDATED, host.Gw.CrsrUpdate(crsr));
				Assert.Equal(new[] { "1 ann", "3 cid" }, Rows(host, "SELECT id, name FROM people ORDER BY id"));
			}
		}

		[Fact]
		public void CrsrDelete_removes_the_current_row_and_again_gives_RECORD_ALREADY_UPDATED()
		{
			using (Host host = new Host())
			{
				var crsr = OpenAt(host, 2);
				host.Assert(host.Gw.CrsrDelete(crsr));
				Assert.Equal(new[] { "1", "3" }, Rows(host, "SELECT id FROM people ORDER BY id"));
				// Deleting the same position again finds nothing. The remaining rows stay as they
				// were.
				Assert.Equal(GatewayErrorCode.RECORD_ALREADY_UPDATED, host.Gw.CrsrDelete(crsr));
				Assert.Equal(new[] { "1", "3" }, Rows(host, "SELECT id FROM people ORDER BY id"));
			}
		}

		// a view's row, changed and deleted by its INSTEAD OF triggers: its position key (differential update) moved
		// from 2 to 20 gives the row a new position, by which it is re-read and deleted
		[Fact]
		public void A_view_row_is_updated_to_a_new_position_and_deleted_through_its_triggers()
		{
			using (Host host = new Host())
			{
				var people = host.Open(Host.People());
				host.Assert(host.Insert(people, 1L, "ann", null));
				host.Assert(host.Insert(people, 2L, "bob", null));
				host.Assert(host.Insert(people, 3L, "cid", null));
				// The view has no rowid of its own, so the cursor's position comes from the unique
				// key v_id on id.
				host.Query("CREATE VIEW v AS SELECT id, name FROM people");
				host.Query("CREATE TRIGGER v_upd INSTEAD OF UPDATE ON v BEGIN UPDATE people SET id = NEW.id WHERE id = OLD.id; END");
				host.Query("CREATE TRIGGER v_del INSTEAD OF DELETE ON v BEGIN DELETE FROM people WHERE id = OLD.id; END");
				var view = new DataSourceDefinition { Name = "v" };
				Host.Key(view, "v_id", KeyMasks.KEY_UNIQUE, Host.Field(view, "id", FldStorage.INTEGER, 4, "INTEGER"));
				Host.Field(view, "name", FldStorage.ALPHA, 20, "VARCHAR(20)");
				host.Assert(host.Gw.FileOpen(view, host.Db));
				var crsr = host.Cursor(view);
				// The position is set by hand for id 2 instead of fetching. OldRecord below
				// carries that row's values as read.
				crsr.Definition.CurrentPosition.Set(new byte[] { 4, 0, 2, 0, 0, 0 });
				crsr.OldRecord.SetValue(0, 2L);
				crsr.OldRecord.SetValue(1, "bob");
				crsr.CurrentRecord.SetValue(0, 20L);
				crsr.Definition.IsFieldUpdated[0] = crsr.Definition.DifferentialUpdate[0] = true;
				host.Assert(host.Gw.CrsrUpdate(crsr));
				// The trigger moved people.id from 2 to 20, and the cursor's position follows the
				// key's new value.
				Assert.Equal(new byte[] { 4, 0, 20, 0, 0, 0 }, crsr.Definition.CurrentPosition.Get());
				host.Assert(host.Gw.CrsrGetCurr(crsr));
				Assert.Equal(new object[] { 20L, "bob" }, host.Row(crsr));
				host.Assert(host.Gw.CrsrDelete(crsr));
				// The delete trigger removed people row 20, leaving 1 and 3.
				Assert.Equal(new[] { "1", "3" }, Rows(host, "SELECT id FROM people ORDER BY id"));
				Assert.Equal(GatewayErrorCode.RECORD_ALREADY_UPDATED, host.Gw.CrsrDelete(crsr));
			}
		}

		// a binary BLOB comes back as its bytes, a text BLOB as its string, a NULL BLOB as null
		[Theory]
		[InlineData(BlobContent.Binary, "01-02-00-FF", "blob")]
		[InlineData(BlobContent.Ansi, "héllo", "text")]
		[InlineData(BlobContent.Binary, null, "null")]
		public void A_BLOB_comes_back_through_CrsrFetch_and_CrsrFetchBLOBs(BlobContent content, string value, string sqlType)
		{
			using (Host host = new Host())
			{
				var table = new DataSourceDefinition { Name = "pics" };
				Host.Field(table, "id", FldStorage.INTEGER, 4, "INTEGER");
				Host.Field(table, "img", FldStorage.FLD_BLOB, 0, "BLOB").BlobContent = content;
				var crsr = host.Open(table);
				// The binary case turns "01-02-00-FF" into four bytes, the Ansi case keeps the
				// string, and a null value inserts SQL NULL.
				object blob = value == null ? null : content == BlobContent.Binary ? (object)Convert.FromHexString(value.Replace("-", "")) : value;
				host.Assert(host.Insert(crsr, 1L, blob == null ? null : new GatewayBlob(blob, content)));
				// typeof shows SQLite's storage class: binary is stored as blob, Ansi as text,
				// null as null.
				Assert.Equal(sqlType, host.Query("SELECT typeof(img) FROM pics")[0][0]);

				// Bytes come back as dashed hex, the same format as the InlineData, so both can be
				// compared with value.
				Func<string> read = () =>
				{
					if (crsr.CurrentRecord.IsNull(1))
						return null;
					object b = ((GatewayBlob)crsr.CurrentRecord.GetValue(1)).Blob;
					return b is byte[] ? BitConverter.ToString((byte[])b) : (string)b;
				};
				host.Assert(host.Gw.CrsrOpen(crsr));
				host.Assert(host.Gw.CrsrFetch(crsr));
				Assert.Equal(value, read());
				crsr.CurrentRecord.SetValue(1, null);
				// The field is set to the opposite of what is expected. It becomes null-flagged
				// for a stored BLOB, and not null-flagged with no value for NULL, so the next
				// assert passes only if CrsrFetchBLOBs rewrites it.
				crsr.CurrentRecord.SetNull(1, value != null);
				host.Assert(host.Gw.CrsrFetchBLOBs(crsr));
				Assert.Equal(value, read());
				host.Assert(host.Gw.CrsrClose(crsr));
			}
		}

		// a write while another connection holds the file's write lock: GENERAL (write conflict), SQLite's message;
		// the lock gone, the row is deleted
		[Theory]
		[InlineData("insert")]
		[InlineData("update")]
		[InlineData("delete")]
		public void A_write_on_a_locked_file_gives_GENERAL(string job)
		{
			using (Host host = new Host())
			{
				var crsr = OpenAt(host, 2);
				crsr.CurrentRecord.SetValue(1, "BOB");
				crsr.Definition.IsFieldUpdated[1] = true;
				GatewayErrorCode rc;
				using (var conn = new SQLiteConnection("Data Source=" + host.Db.Location))
				{
					conn.Open();
					// BEGIN IMMEDIATE takes SQLite's write lock on this second connection and
					// holds it until conn is disposed.
					using (var cmd = new SQLiteCommand("BEGIN IMMEDIATE", conn))
						cmd.ExecuteNonQuery();
					// The write runs inside the using block, while the lock is still held. Insert
					// uses a new id 4; update and delete act on row 2.
					rc = job == "insert" ? host.Insert(crsr, 4L, "dan", null) : job == "update" ? host.Gw.CrsrUpdate(crsr) : host.Gw.CrsrDelete(crsr);
				}
				Assert.Equal(GatewayErrorCode.GENERAL, rc);
				int code;
				Assert.Equal("database is locked", LastError(host, out code));
				// 5 is SQLite's busy result code. The table shows no change from any of the three
				// writes.
				Assert.Equal(5, code);
				Assert.Equal(new[] { "1 ann", "2 bob", "3 cid" }, Rows(host, "SELECT id, name FROM people ORDER BY id"));
				// the lock gone, a delete takes no error of the write before
				host.Assert(host.Gw.CrsrDelete(crsr));
			}
		}
	}
}
