using System.Collections.Generic;
using System.Linq;
using System.Text;
using com.magicsoftware.gatewaytypes;
using com.magicsoftware.gatewaytypes.data;
using com.magicsoftware.util;
using Xunit;

namespace AlraVik.Tests
{
	// Views and SQL dates and times, and the positions and date/time range rules they rest on
	public class ViewDateTests
	{
		// events: id (key), d an SQL DATE, t an SQL TIME, and a date and a time joined as one DATETIME column "at"
		private static DataSourceDefinition Events()
		{
			// Field order is id, d, t, the pair's date and the pair's time, which gives indexes 0
			// to 4. The range theory below uses these indexes.
			var table = new DataSourceDefinition { Name = "events" };
			var id = Host.Field(table, "id", FldStorage.INTEGER, 4, "INTEGER");
			Host.Field(table, "d", FldStorage.FLD_DATETIME, 8, "DATE");
			Host.Field(table, "t", FldStorage.FLD_TIME, 6, "TIME");
			Pair(table, "DATETIME");
			Host.Key(table, "pk_events", KeyMasks.KEY_UNIQUE | KeyMasks.KEY_PRIM | KeyMasks.KEY_STATIC, id);
			return table;
		}

		// a date and a time field joined as one column "at" of that type; returns the date field
		private static DBField Pair(DataSourceDefinition table, string dbType)
		{
			// Both fields carry the column name "at". Only the mutual PartOfDateTime links make
			// them one DATETIME column.
			var date = Host.Field(table, "at", FldStorage.FLD_DATETIME, 8, dbType);
			var time = Host.Field(table, "at", FldStorage.FLD_TIME, 6, dbType);
			date.PartOfDateTime = time.Isn;
			time.PartOfDateTime = date.Isn;
			return date;
		}

		private static GatewayAdapterCursor EventRows(Host host)
		{
			var table = Events();
			var crsr = host.Open(table, table.Keys[0]);
			// The values are id, d, t, then the pair's date and time.
			host.Assert(host.Insert(crsr, 1L, "20240115", "083000", "20240115", "083000"));
			host.Assert(host.Insert(crsr, 2L, "20240301", "235959", "20240301", "120000"));
			host.Assert(host.Insert(crsr, 3L, "20231231", "000000", "20231231", "235959"));
			host.Assert(host.Insert(crsr, 4L, "20240210", "120000", "20240210", "200000"));
			return crsr;
		}

		private static RangeBound Bound(string value)
		{
			// A null value gives a RangeBound with no type set, meaning no bound on that side.
			return value == null ? new RangeBound() : new RangeBound { Type = RangeType.RANGE_VALUE, Value = new BoundValue { Value = value } };
		}

		[Fact]
		public void A_view_is_read_by_its_position_key_and_re_read_by_it()
		{
			using (Host host = new Host())
			{
				var people = host.Open(Host.People());
				host.Assert(host.Insert(people, 3L, "cid", "19900101"));
				host.Assert(host.Insert(people, 1L, "ann", "19800101"));
				// Rows go in out of id order. Reading by name then gives ann, bob, cid, which is
				// 1, 2, 3.
				host.Assert(host.Insert(people, 2L, "bob", null));
				host.Query("CREATE VIEW v AS SELECT id, name FROM people");
				var view = new DataSourceDefinition { Name = "v" };
				var id = Host.Field(view, "id", FldStorage.INTEGER, 4, "INTEGER");
				Host.Key(view, "v_id", KeyMasks.KEY_UNIQUE, id);
				// v_id is the position key, and reading follows the secondary name key.
				var byName = Host.Key(view, "v_name", KeyMasks.SECONDARY, Host.Field(view, "name", FldStorage.ALPHA, 20, "VARCHAR(20)"));
				host.Assert(host.Gw.FileOpen(view, host.Db));
				var crsr = host.Cursor(view, byName);
				Assert.Equal(new object[] { 1L, 2L, 3L }, host.Read(crsr));

				// a row's position is its position key's value (2-byte length, then the id), no rowid
				host.Assert(host.Gw.CrsrOpen(crsr));
				host.Assert(host.Gw.CrsrFetch(crsr));
				// Two fetches in name order land on bob.
				host.Assert(host.Gw.CrsrFetch(crsr));
				var bob = crsr.Definition.CurrentPosition.Get();
				// 4, 0 is the length 4 as two little-endian bytes, then id 2 as four little-endian
				// bytes.
				Assert.Equal(new byte[] { 4, 0, 2, 0, 0, 0 }, bob);
				host.Assert(host.Gw.CrsrFetch(crsr));
				host.Assert(host.Gw.CrsrClose(crsr));
				// The cursor is closed, yet the saved position still finds bob.
				crsr.Definition.CurrentPosition.Set(bob);
				host.Assert(host.Gw.CrsrGetCurr(crsr));
				Assert.Equal(new object[] { 2L, "bob" }, host.Row(crsr));

				crsr.Definition.StartPosition.Set(bob);
				Assert.Equal(new object[] { 2L, 3L }, host.Read(crsr));
				// With the start cleared, only the range name >= "b" applies, which selects bob
				// and cid.
				crsr.Definition.StartPosition.SetZero();
				crsr.Ranges.Add(new RangeData { FieldIndex = 1, Min = Bound("b") });
				Assert.Equal(new object[] { 2L, 3L }, host.Read(crsr));
				crsr.Definition.CurrentPosition.Set(bob);
				host.Assert(host.Gw.CrsrGetCurr(crsr));
				Assert.Equal(new object[] { 2L, "bob" }, host.Row(crsr));

				// a new cursor, in position key order, backwards from bob
				var back = host.Cursor(view, null, Order.kDescending);
				back.Definition.StartPosition.Set(bob);
				Assert.Equal(new object[] { 2L, 1L }, host.Read(back));
			}
		}

		// an insert through a view (INSTEAD OF trigger) gets a position of its own, not written over the last one
		[Fact]
		public void An_insert_through_a_view_is_re_read_by_its_own_position()
		{
			using (Host host = new Host())
			{
				host.Open(Host.People());
				host.Query("CREATE VIEW w AS SELECT name FROM people");
				// The trigger gives ids by count: muller gets 1, al gets 2.
				host.Query("CREATE TRIGGER w_ins INSTEAD OF INSERT ON w BEGIN INSERT INTO people (id, name) VALUES ((SELECT count(*) + 1 FROM people), NEW.name); END");
				var view = new DataSourceDefinition { Name = "w" };
				Host.Key(view, "w_name", KeyMasks.KEY_UNIQUE, Host.Field(view, "name", FldStorage.ALPHA, 20, "VARCHAR(20)"));
				host.Assert(host.Gw.FileOpen(view, host.Db));
				var crsr = host.Cursor(view);
				host.Assert(host.Insert(crsr, "muller"));
				host.Assert(host.Insert(crsr, "al"));
				host.Assert(host.Gw.CrsrGetCurr(crsr));
				Assert.Equal(new object[] { "al" }, host.Row(crsr));
			}
		}

		// a view whose position key is a date+time pair (one DATETIME column), one row with it NULL; a row
		// inserted through the view (INSTEAD OF trigger) gets its position from the record (SQL3DbposBuildFromBuf)
		[Fact]
		public void A_view_positioned_by_a_date_time_pair_with_a_null_is_re_read_and_started_from()
		{
			using (Host host = new Host())
			{
				EventRows(host);
				// Row 5 has at NULL, so it has no date or time in the pair.
				host.Query("INSERT INTO events (id, t) VALUES (5, '10:10:10')");
				host.Query("CREATE VIEW ev AS SELECT t, at FROM events");
				host.Query("CREATE TRIGGER ev_ins INSTEAD OF INSERT ON ev BEGIN INSERT INTO events (id, t, at) VALUES (6, NEW.t, NEW.at); END");
				var view = new DataSourceDefinition { Name = "ev" };
				Host.Field(view, "t", FldStorage.FLD_TIME, 6, "TIME");
				var date = Pair(view, "DATETIME");
				// The position key is the date+time pair, view fields 1 and 2.
				Host.Key(view, "ev_at", KeyMasks.KEY_UNIQUE, date, view.Fields[2]);
				host.Assert(host.Gw.FileOpen(view, host.Db));
				var crsr = host.Cursor(view);
				var pos = new List<byte[]>();
				host.Assert(host.Gw.CrsrOpen(crsr));
				while (host.Gw.CrsrFetch(crsr) == GatewayErrorCode.NO_ERRORS)
					pos.Add(crsr.Definition.CurrentPosition.Get());
				host.Assert(host.Gw.CrsrClose(crsr));
				Assert.Equal(5, pos.Count);
				// The NULL pair sorts first in ascending order, and its position is all zeros. 42
				// bytes is two parts of a 2-byte length plus 19 bytes each.
				Assert.Equal(new byte[42], pos[0]);
				// 19 is the length of "2024-01-15 08:30:00", given before each part. pos[2] is row
				// 1, the third in at order: NULL, 2023-12-31, 2024-01-15.
				Assert.Equal("\u0013\u00002024-01-15" + new string('\0', 9) + "\u0013\u000008:30:00", Encoding.ASCII.GetString(pos[2]).TrimEnd('\0'));

				crsr.Definition.CurrentPosition.Set(pos[0]);
				host.Assert(host.Gw.CrsrGetCurr(crsr));
				Assert.Equal(new object[] { "101010", null, null }, host.Row(crsr));
				var fresh = host.Cursor(view);
				fresh.Definition.StartPosition.Set(pos[1]);
				// Starting at row 3's position gives rows 3, 1, 4, 2 in at order.
				Assert.Equal(new object[] { "000000", "083000", "120000", "235959" }, host.Read(fresh));
				var back = host.Cursor(view, null, Order.kDescending);
				back.Definition.StartPosition.Set(pos[2]);
				// Going down from row 1 gives rows 1 and 3, then the NULL row 5 last.
				Assert.Equal(new object[] { "083000", "000000", "101010" }, host.Read(back));

				host.Assert(host.Insert(crsr, "111111", "20240505", "070809"));
				// a failing insert (the trigger's id 6 again) leaves the position: GetCurr reads the row by it
				Assert.NotEqual(GatewayErrorCode.NO_ERRORS, host.Insert(crsr, "000000", "20000101", "000000"));
				host.Assert(host.Gw.CrsrGetCurr(crsr));
				Assert.Equal(new object[] { "111111", "20240505", "070809" }, host.Row(crsr));
			}
		}

		// a UNICODE text is read up to its terminating 0 character, not its first 0 byte
		[Fact]
		public void A_UNICODE_value_is_read_from_its_bytes_to_its_end()
		{
			byte[] bytes = Encoding.Unicode.GetBytes("bob\0x");
			// "b" encodes as 62 00, so the first 0 byte is at index 1. The end is the 0 character
			// at bytes 6 and 7.
			Assert.Equal("bob", new AlraVik.src.SQLiteGateway().ConvertFromBytes(bytes, StorageAttribute.UNICODE));
		}

		[Fact]
		public void Dates_and_times_are_stored_as_SQL_text_and_read_back()
		{
			using (Host host = new Host())
			{
				var crsr = EventRows(host);
				// The pair is stored as the single column "at".
				Assert.Equal(new object[] { "id", "d", "t", "at" }, host.Query("SELECT name FROM pragma_table_info('events')").Select(r => r[0]));
				// SQL text with dashes and colons is stored, and the host form without them is
				// read back.
				Assert.Equal(new[] { "text|2024-01-15|text|08:30:00|text|2024-01-15 08:30:00", "text|2024-03-01|text|23:59:59|text|2024-03-01 12:00:00" },
					host.Query("SELECT typeof(d), d || '', typeof(t), t || '', typeof(at), at || '' FROM events WHERE id < 3 ORDER BY id").Select(r => string.Join("|", r)));
				host.Assert(host.Gw.CrsrOpen(crsr));
				host.Assert(host.Gw.CrsrFetch(crsr));
				host.Assert(host.Gw.CrsrFetch(crsr));
				Assert.Equal(new object[] { 2L, "20240301", "235959", "20240301", "120000" }, host.Row(crsr));
				host.Assert(host.Gw.CrsrClose(crsr));
			}
		}

		// a date+time pair kept as text: a parameter range equal to one date selects that day, and the host's range
		// keeps its bounds' types
		[Fact]
		public void A_parameter_range_on_a_text_pair_keeps_its_types()
		{
			using (Host host = new Host())
			{
				var table = new DataSourceDefinition { Name = "ev" };
				Host.Field(table, "id", FldStorage.INTEGER, 4, "INTEGER");
				// CHAR(14) keeps the pair as text rather than as a date type.
				Pair(table, "CHAR(14)");
				var crsr = host.Open(table);
				host.Assert(host.Insert(crsr, 1L, "20240115", "083000"));
				host.Assert(host.Insert(crsr, 2L, "20240116", "083000"));
				var range = new RangeData { FieldIndex = 1, Min = Bound("20240115"), Max = Bound("20240115") };
				range.Min.Type = range.Max.Type = RangeType.RANGE_PARAM;
				crsr.Ranges.Add(range);
				Assert.Equal(new object[] { 1L }, host.Read(crsr));
				Assert.Equal(RangeType.RANGE_PARAM, range.Max.Type);
			}
		}

		// a range on a DATE (field 1), a TIME (2), the date (3) or the time (4) of a date+time pair; a second range
		// on the pair's time linked to its date's range (DatetimeRangeIdx). The 99991231 and 235959 maximums are
		// discarded. Rows: 1 2024-01-15 08:30, 2 2024-03-01 23:59:59 / pair 12:00, 3 2023-12-31 00:00 / pair 23:59:59,
		// 4 2024-02-10 12:00 / pair 20:00.
		[Theory]
		[InlineData(1, "20240101", "99991231", -1, null, null, "1,2,4")]
		[InlineData(1, "20240115", "20240115", -1, null, null, "1")]
		[InlineData(1, null, "20240115", -1, null, null, "1,3")]
		[InlineData(2, "080000", "235959", -1, null, null, "1,2,4")]
		[InlineData(2, "000000", "083000", -1, null, null, "1,3")]
		[InlineData(3, "20240201", "99991231", -1, null, null, "2,4")]
		[InlineData(4, "080000", "120000", -1, null, null, "1,2")]
		[InlineData(3, "20240115", "20240301", 4, "090000", "120000", "2,4")]
		[InlineData(3, "20240115", null, 4, null, "090000", "1")]
		public void Ranges_on_dates_and_times_select_the_right_rows(int fld, string min, string max, int timeFld, string timeMin, string timeMax, string ids)
		{
			using (Host host = new Host())
			{
				var crsr = EventRows(host);
				var range = new RangeData { FieldIndex = fld, Min = Bound(min), Max = Bound(max) };
				crsr.Ranges.Add(range);
				if (timeFld >= 0)
					crsr.Ranges.Add(new RangeData { FieldIndex = timeFld, DatetimeRangeIdx = 1, Min = Bound(timeMin), Max = Bound(timeMax) });
				Assert.Equal(ids, string.Join(",", host.Read(crsr)));
				// Only these open-ended maximums are marked Discard.
				Assert.Equal(max == "99991231" || max == "235959", range.Max.Discard);
			}
		}
	}
}
