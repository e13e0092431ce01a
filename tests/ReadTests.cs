using System.Collections.Generic;
using System.Data.SQLite;
using com.magicsoftware.gatewaytypes;
using com.magicsoftware.gatewaytypes.data;
using Xunit;

namespace AlraVik.Tests
{
	// Reading rows (all, ranges, from a start position, the current row), as the host calls the gateway
	public class ReadTests
	{
		// id, name, born; ids 3 and 7 share a name, 5 and 8 have none, 3 has no date
		static readonly object[][] Rows =
		{
			new object[] { 1L, "cat", "20000101" }, new object[] { 2L, "ann", "20010101" },
			new object[] { 3L, "bob", null }, new object[] { 4L, "dan", "19990505" },
			new object[] { 5L, null, "20020202" }, new object[] { 6L, "eve", "20030303" },
			new object[] { 7L, "bob", "20040404" }, new object[] { 8L, null, "20040404" },
		};

		// the people table with Rows; keys: 0 the primary key (id), 1 the name index, 2 a name+born index
		static DataSourceDefinition Fill(Host host)
		{
			DataSourceDefinition table = Host.People();
			// This key is Keys[2], after People's two. Its born segment puts bob 3 (no date)
			// before bob 7.
			Host.Key(table, "ix2", KeyMasks.SECONDARY | KeyMasks.KEY_STATIC, table.Fields[1], table.Fields[2]);
			GatewayAdapterCursor ins = host.Open(table);
			foreach (object[] row in Rows)
				host.Assert(host.Insert(ins, row));
			return table;
		}

		static DBKey KeyOf(DataSourceDefinition table, int key)
		{
			// A negative key means no key, which reads in rowid order.
			return key < 0 ? null : table.Keys[key];
		}

		static string Ids(IEnumerable<object> ids)
		{
			return string.Join(",", ids);
		}

		// the position a fetch returned for the row of that id (read to the end: the statement holds the file no more)
		static byte[] PosOf(Host host, DataSourceDefinition table, long id)
		{
			GatewayAdapterCursor crsr = host.Cursor(table);
			byte[] pos = null;
			host.Assert(host.Gw.CrsrOpen(crsr));
			// The cursor is read to kEndOfTable even after the row is found; stopping early would
			// leave its statement open.
			while (host.Gw.CrsrFetch(crsr) == GatewayErrorCode.NO_ERRORS)
				if ((long)crsr.CurrentRecord.GetValue(0) == id)
					pos = crsr.Definition.CurrentPosition.Get();
			host.Assert(host.Gw.CrsrClose(crsr));
			return pos;
		}

		// a bound is set when it has a value or is null; else it stays unbound
		static RangeData Range(int fld, object min, object max, bool minNull = false, bool maxNull = false)
		{
			RangeData range = new RangeData { FieldIndex = fld };
			if (min != null || minNull)
				range.Min = new RangeBound { Type = RangeType.RANGE_VALUE, Value = new BoundValue { Value = min, IsNull = minNull } };
			if (max != null || maxNull)
				range.Max = new RangeBound { Type = RangeType.RANGE_VALUE, Value = new BoundValue { Value = max, IsNull = maxNull } };
			return range;
		}

		[Theory]
		[InlineData(0, Order.kAscending, false, "1,2,3,4,5,6,7,8")]
		[InlineData(0, Order.kDescending, false, "8,7,6,5,4,3,2,1")]
		[InlineData(0, Order.kDescending, true, "1,2,3,4,5,6,7,8")]
		[InlineData(1, Order.kAscending, false, "5,8,2,3,7,1,4,6")]
		[InlineData(1, Order.kAscending, true, "6,4,1,7,3,2,8,5")]
		[InlineData(-1, Order.kAscending, false, "1,2,3,4,5,6,7,8")]
		[InlineData(-1, Order.kDescending, false, "8,7,6,5,4,3,2,1")]
		public void Fetch_returns_every_row_with_its_values_in_order(int key, Order dir, bool reverseNatural, string ids)
		{
			using (Host host = new Host())
			{
				DataSourceDefinition table = Fill(host);
				GatewayAdapterCursor crsr = host.Cursor(table, KeyOf(table, key), dir);
				if (reverseNatural)
					crsr.Definition.SetFlag(CursorProperties.kReverseNatural);
				List<object> read = new List<object>();
				host.Assert(host.Gw.CrsrOpen(crsr));
				GatewayErrorCode rc;
				while ((rc = host.Gw.CrsrFetch(crsr)) == GatewayErrorCode.NO_ERRORS)
				{
					object[] row = host.Row(crsr);
					// This holds only because Rows[i] has id i+1.
					Assert.Equal(Rows[(long)row[0] - 1], row);
					read.Add(row[0]);
				}
				Assert.Equal(GatewayErrorCode.kEndOfTable, rc);
				host.Assert(host.Gw.CrsrClose(crsr));
				Assert.Equal(ids, Ids(read));
			}
		}

		[Fact]
		public void Ranges_on_fields_select_only_their_rows_in_key_order()
		{
			using (Host host = new Host())
			{
				DataSourceDefinition table = Fill(host);
				GatewayAdapterCursor crsr = host.Cursor(table, table.Keys[1], Order.kDescending);
				crsr.Ranges.Add(Range(0, 1L, 7L));
				crsr.Ranges.Add(Range(1, "b", "d"));
				// With ids 1..7 and names "b".."d", descending by name gives dan 4, cat 1, bob 7,
				// bob 3. The max "d" takes "dan" in.
				Assert.Equal("4,1,7,3", Ids(host.Read(crsr)));

				// read ascending, then new ranges read one way and the other: each direction takes the new ranges
				crsr.Definition.Direction = Order.kAscending;
				Assert.Equal("3,7,1,4", Ids(host.Read(crsr)));
				crsr.Ranges.Clear();
				// The key is still the name index, so the descending order is eve 6, bob 7, NULL
				// 8, not by id.
				crsr.Ranges.Add(Range(0, 6L, null));
				crsr.Definition.Direction = Order.kDescending;
				Assert.Equal("6,7,8", Ids(host.Read(crsr)));
				crsr.Definition.Direction = Order.kAscending;
				Assert.Equal("8,7,6", Ids(host.Read(crsr)));
			}
		}

		// the host's SQL range text joins the field ranges in the WHERE
		[Fact]
		public void An_SQL_range_selects_with_the_field_ranges()
		{
			using (Host host = new Host())
			{
				DataSourceDefinition table = Fill(host);
				GatewayAdapterCursor crsr = host.Cursor(table, table.Keys[0]);
				crsr.Ranges.Add(Range(0, 2L, 7L));
				crsr.SqlRng = "name <> 'bob'";
				// Ids 2..7 without bob leave 2, 4, 6. Row 5 falls out too, since name <> 'bob' is
				// not true for a NULL name.
				Assert.Equal("2,4,6", Ids(host.Read(crsr)));
			}
		}

		// a join (Exist) cursor puts the table's prefix on its columns, inside the CAST of a SQL Server BINARY field too:
		// its ranges read what a plain cursor's read
		[Fact]
		public void A_join_cursor_reads_its_ranges_as_a_plain_cursor()
		{
			using (Host host = new Host())
			{
				DataSourceDefinition table = new DataSourceDefinition { Name = "pics" };
				Host.Field(table, "id", FldStorage.INTEGER, 4, "INTEGER");
				DBField img = Host.Field(table, "img", FldStorage.FLD_BLOB, 10, "VARBINARY(10)");
				img.DataSourceDefinition = DatabaseDefinitionType.sqlServer;
				GatewayAdapterCursor plain = host.Open(table);
				host.Assert(host.Insert(plain, 1L, new GatewayBlob("abc", BlobContent.Ansi)));
				host.Assert(host.Insert(plain, 2L, new GatewayBlob("xyz", BlobContent.Ansi)));
				GatewayAdapterCursor join = new GatewayAdapterCursor(table) { CursorType = CursorType.Exist };
				host.Assert(host.Gw.CrsrPrepare(join, host.Db));
				// The same RangeData objects go to both cursors and are never removed, so the
				// second pass reads with both ranges.
				foreach (RangeData range in new[] { Range(0, 2L, null), Range(1, null, "b") })
				{
					plain.Ranges.Add(range);
					join.Ranges.Add(range);
					Assert.Equal(Ids(host.Read(plain)), Ids(host.Read(join)));
				}
			}
		}

		// Sql3GetFieldRangeType's types (CONST, BETWEEN, ASCENDING, DESCENDING, NULL; a discarded max date) as BuildRangesStmt words them
		[Theory]
		[InlineData(0, 2L, 4L, false, false, 0, "2,3,4")]
		[InlineData(0, 3L, 3L, false, false, 0, "3")]
		[InlineData(0, 6L, null, false, false, 0, "6,7,8")]
		[InlineData(0, null, 2L, false, false, 0, "1,2")]
		[InlineData(1, "bo", "bo", false, false, 1, "3,7")]
		[InlineData(1, "c", "", false, false, 1, "1,4,6")]
		[InlineData(1, "", "bob", false, false, 1, "2,3,7")]
		[InlineData(1, null, null, true, true, 1, "5,8")]
		[InlineData(2, "20000101", "20011231", false, false, 0, "1,2")]
		[InlineData(2, "20010101", "99991231", false, false, 0, "2,5,6,7,8")]
		public void Range_types_select_their_rows_both_ways(int fld, object min, object max, bool minNull, bool maxNull, int key, string ids)
		{
			using (Host host = new Host())
			{
				DataSourceDefinition table = Fill(host);
				foreach (Order dir in new[] { Order.kAscending, Order.kDescending })
				{
					GatewayAdapterCursor crsr = host.Cursor(table, table.Keys[key], dir);
					crsr.Ranges.Add(Range(fld, min, max, minNull, maxNull));
					List<object> read = host.Read(crsr);
					// The descending result is turned round so one expected string checks both
					// directions.
					if (dir == Order.kDescending)
						read.Reverse();
					Assert.Equal(ids, Ids(read));
				}
			}
		}

		[Theory]
		[InlineData(0, Order.kAscending, false, "3,4,5,6,7,8")]
		[InlineData(0, Order.kDescending, false, "3,2,1")]
		[InlineData(0, Order.kAscending, true, "3,4,5")]
		[InlineData(0, Order.kDescending, true, "3,2")]
		[InlineData(-1, Order.kAscending, false, "3,4,5,6,7,8")]
		[InlineData(-1, Order.kDescending, true, "3,2")]
		[InlineData(1, Order.kAscending, true, "3,4")]
		[InlineData(1, Order.kDescending, true, "3,2,5")]
		public void Fetch_starts_at_the_start_position_and_goes_on(int key, Order dir, bool range, string ids)
		{
			using (Host host = new Host())
			{
				DataSourceDefinition table = Fill(host);
				GatewayAdapterCursor crsr = host.Cursor(table, KeyOf(table, key), dir);
				if (range)
					crsr.Ranges.Add(Range(0, 2L, 5L));
				crsr.Definition.StartPosition.Set(PosOf(host, table, 3));
				Assert.Equal(ids, Ids(host.Read(crsr)));
			}
		}

		// BuildStartPosStmt's levels: equal key values from the row on, then the next values; NULLs sort first
		[Theory]
		[InlineData(1, Order.kAscending, 3, "3,7,1,4,6")]
		[InlineData(1, Order.kDescending, 7, "7,3,2,8,5")]
		[InlineData(1, Order.kAscending, 8, "8,2,3,7,1,4,6")]
		[InlineData(1, Order.kDescending, 8, "8,5")]
		[InlineData(2, Order.kAscending, 3, "3,7,1,4,6")]
		[InlineData(2, Order.kDescending, 3, "3,2,8,5")]
		[InlineData(2, Order.kAscending, 2, "2,3,7,1,4,6")]
		public void Start_position_levels_go_on_over_equal_and_null_key_values(int key, Order dir, long start, string ids)
		{
			using (Host host = new Host())
			{
				DataSourceDefinition table = Fill(host);
				GatewayAdapterCursor crsr = host.Cursor(table, table.Keys[key], dir);
				crsr.Definition.StartPosition.Set(PosOf(host, table, start));
				Assert.Equal(ids, Ids(host.Read(crsr)));
			}
		}

		// CrsrOpen at the row the open cursor fetched last reuses the cursor (a dummy fetch returns that row)
		[Fact]
		public void Open_at_the_last_fetched_row_goes_on_from_it()
		{
			using (Host host = new Host())
			{
				DataSourceDefinition table = Fill(host);
				GatewayAdapterCursor crsr = host.Cursor(table, table.Keys[0]);
				host.Assert(host.Gw.CrsrOpen(crsr));
				for (int i = 0; i < 3; i++)
					host.Assert(host.Gw.CrsrFetch(crsr));
				// After three fetches the current position is row 3, so the read starts again at
				// 3.
				crsr.Definition.StartPosition.Set(crsr.Definition.CurrentPosition.Get());
				Assert.Equal("3,4,5,6,7,8", Ids(host.Read(crsr)));
			}
		}

		// another connection updates a row (at once, no waiting): no statement of the gateway holds the file
		static void AssertFileFree(Host host)
		{
			// BusyTimeout=0 makes a held lock fail the update at once instead of waiting.
			using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + host.Db.Location + ";BusyTimeout=0"))
			{
				conn.Open();
				// Row 2's name is already 'ann', so the check changes no data. One row affected
				// shows the write went through.
				using (SQLiteCommand cmd = new SQLiteCommand("UPDATE people SET name = 'ann' WHERE id = 2", conn))
					Assert.Equal(1, cmd.ExecuteNonQuery());
			}
		}

		// a LimitTo 1 cursor is closed for real by CrsrClose (also when opened with ranges and a position), and gives one row
		[Theory]
		[InlineData(false, false, 1L)]
		[InlineData(true, false, 2L)]
		[InlineData(true, true, 3L)]
		public void LimitTo_one_close_frees_the_file_and_fetch_gives_one_row(bool range, bool startPos, long id)
		{
			using (Host host = new Host())
			{
				// With no range the first row by id is 1, with ids 2..5 it is 2, and started at
				// row 3 it is 3.
				DataSourceDefinition table = Fill(host);
				GatewayAdapterCursor crsr = host.Cursor(table, table.Keys[0]);
				crsr.Definition.LimitTo = 1;
				if (range)
					crsr.Ranges.Add(Range(0, 2L, 5L));
				if (startPos)
					crsr.Definition.StartPosition.Set(PosOf(host, table, 3));
				host.Assert(host.Gw.CrsrOpen(crsr));
				host.Assert(host.Gw.CrsrClose(crsr));
				AssertFileFree(host);

				host.Assert(host.Gw.CrsrOpen(crsr));
				host.Assert(host.Gw.CrsrFetch(crsr));
				Assert.Equal(id, crsr.CurrentRecord.GetValue(0));
				host.Assert(host.Gw.CrsrClose(crsr));
				AssertFileFree(host);
			}
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void Get_current_rereads_the_row_another_cursor_changed(bool locked)
		{
			using (Host host = new Host())
			{
				DataSourceDefinition table = Fill(host);
				GatewayAdapterCursor crsr = host.Cursor(table, table.Keys[1]);
				byte[] pos = PosOf(host, table, 3);
				if (locked)
					crsr.Definition.SetFlag(CursorProperties.kLocateLocked);
				// Positions from PosOf come from other cursors, which this test expects a cursor
				// to accept.
				crsr.Definition.CurrentPosition.Set(PosOf(host, table, 6));
				host.Assert(host.Gw.CrsrGetCurr(crsr));
				Assert.Equal(Rows[5], host.Row(crsr));

				// another cursor changes row 3, then deletes it
				GatewayAdapterCursor other = host.Cursor(table, table.Keys[0]);
				other.Definition.CurrentPosition.Set(pos);
				// Only name is marked updated; id is not set, so the update finds its row by
				// position alone.
				other.CurrentRecord.SetValue(1, "BOB");
				other.CurrentRecord.SetNull(1, false);
				other.Definition.IsFieldUpdated[1] = true;
				host.Assert(host.Gw.CrsrUpdate(other));

				crsr.Definition.CurrentPosition.Set(pos);
				host.Assert(host.Gw.CrsrGetCurr(crsr));
				Assert.Equal(new object[] { 3L, "BOB", null }, host.Row(crsr));

				host.Assert(host.Gw.CrsrDelete(other));
				// The row is gone, so rereading its position gives kInvalidCursorHandle.
				Assert.Equal(GatewayErrorCode.kInvalidCursorHandle, host.Gw.CrsrGetCurr(crsr));
			}
		}
	}
}
