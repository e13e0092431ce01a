/*
 * Runs the SQLite gateway from tests. Each Host gets its own database file in the temp folder and
 * builds tables, fields and keys in the host's definition types. It opens tables and prepares
 * cursors through ISQLGateway, then inserts rows and reads them back, and it checks the results by
 * querying the file directly. Open must come before Insert or Read, and Dispose disconnects,
 * clears the connection pools and deletes the file.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using AlraVik.src;
using com.magicsoftware.gatewaytypes;
using com.magicsoftware.gatewaytypes.data;

namespace AlraVik.Tests
{
	// Plays the host: builds the definitions it hands the gateway and calls the gateway through ISQLGateway,
	// on a new SQLite file per test.
	internal sealed class Host : IDisposable
	{
		public readonly ISQLGateway Gw = new SQLiteGateway();
		public readonly DatabaseDefinition Db;

		public Host()
		{
			// A new Guid names the file, so tests never share one. Nothing here creates the file.
			Db = new DatabaseDefinition { Name = "test", Location = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db") };
		}

		public static DBField Field(DataSourceDefinition table, string name, FldStorage storage, int length, string dbType)
		{
			// Isn and IndexInRecord come from the field count before the add, so the first field
			// gets Isn 1 and index 0. Fields must therefore be added in record order. Attr is 'N'
			// only for INTEGER and REAL.
			DBField fld = new DBField { Isn = table.Fields.Count + 1, IndexInRecord = table.Fields.Count, DbName = name,
				Storage = storage, Length = length, DbType = dbType, AllowNull = true,
				Attr = storage == FldStorage.INTEGER || storage == FldStorage.REAL ? 'N' : 'A' };
			table.Fields.Add(fld);
			return fld;
		}

		public static DBKey Key(DataSourceDefinition table, string name, KeyMasks mask, params DBField[] fields)
		{
			// Every segment is made ascending.
			DBKey key = new DBKey { Isn = table.Keys.Count + 1, KeyDBName = name, Mask = mask };
			foreach (DBField fld in fields)
				key.Segments.Add(new DBSegment { Field = fld, Mask = SegMasks.SEGM_ASC });
			table.Keys.Add(key);
			return key;
		}

		// the table most tests use: id (primary key), name (secondary index), born (an SQL date)
		public static DataSourceDefinition People(string name = "people")
		{
			DataSourceDefinition table = new DataSourceDefinition { Name = name };
			DBField id = Field(table, "id", FldStorage.INTEGER, 4, "INTEGER");
			// The primary key column is the one field that refuses null.
			id.AllowNull = false;
			DBField nm = Field(table, "name", FldStorage.ALPHA, 20, "VARCHAR(20)");
			Field(table, "born", FldStorage.FLD_DATETIME, 8, "DATE");
			Key(table, "pk_" + name, KeyMasks.KEY_UNIQUE | KeyMasks.KEY_PRIM | KeyMasks.KEY_STATIC, id);
			Key(table, "ix_" + name, KeyMasks.SECONDARY | KeyMasks.KEY_STATIC, nm);
			return table;
		}

		public GatewayAdapterCursor Cursor(DataSourceDefinition table, DBKey key = null, Order dir = Order.kAscending)
		{
			GatewayAdapterCursor crsr = new GatewayAdapterCursor(table);
			crsr.Definition.Key = key;
			crsr.Definition.Direction = dir;
			// A failed prepare fails the test here and returns no cursor.
			Assert(Gw.CrsrPrepare(crsr, Db));
			return crsr;
		}

		// opens (creating) the table and prepares a cursor on it
		public GatewayAdapterCursor Open(DataSourceDefinition table, DBKey key = null, Order dir = Order.kAscending)
		{
			Assert(Gw.FileOpen(table, Db));
			return Cursor(table, key, dir);
		}

		public GatewayErrorCode Insert(GatewayAdapterCursor crsr, params object[] values)
		{
			// Values go to fields by position from 0. Fields past values.Length keep their earlier
			// values, null flags and updated flags.
			for (int i = 0; i < values.Length; i++)
			{
				crsr.CurrentRecord.SetValue(i, values[i]);
				crsr.CurrentRecord.SetNull(i, values[i] == null);
				crsr.Definition.IsFieldUpdated[i] = true;
			}
			return Gw.CrsrInsert(crsr);
		}

		public object[] Row(GatewayAdapterCursor crsr)
		{
			object[] row = new object[crsr.Definition.FieldsDefinition.Count];
			for (int i = 0; i < row.Length; i++)
				row[i] = crsr.CurrentRecord.IsNull(i) ? null : crsr.CurrentRecord.GetValue(i);
			return row;
		}

		// CrsrOpen, CrsrFetch until the end of the table, CrsrClose: the rows' first values
		public List<object> Read(GatewayAdapterCursor crsr)
		{
			List<object> rows = new List<object>();
			Assert(Gw.CrsrOpen(crsr));
			GatewayErrorCode rc;
			while ((rc = Gw.CrsrFetch(crsr)) == GatewayErrorCode.NO_ERRORS)
				rows.Add(Row(crsr)[0]);
			// The loop stops at the first code other than NO_ERRORS. Any code other than
			// kEndOfTable fails the test, and an empty table gives an empty list.
			Xunit.Assert.Equal(GatewayErrorCode.kEndOfTable, rc);
			Assert(Gw.CrsrClose(crsr));
			return rows;
		}

		// a query straight on the file, as a check of what the gateway wrote
		public List<object[]> Query(string sql)
		{
			List<object[]> rows = new List<object[]>();
			// A separate connection, apart from the gateway's, so the check sees what was actually
			// written to the file.
			using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + Db.Location))
			{
				conn.Open();
				using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
				using (SQLiteDataReader reader = cmd.ExecuteReader())
					while (reader.Read())
					{
						object[] row = new object[reader.FieldCount];
						for (int i = 0; i < row.Length; i++)
							row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
						rows.Add(row);
					}
			}
			return rows;
		}

		public void Assert(GatewayErrorCode rc)
		{
			int code = 0;
			string text = string.Empty;
			if (rc != GatewayErrorCode.NO_ERRORS)
				Gw.LastError(Db, false, ref code, ref text);
			Xunit.Assert.True(rc == GatewayErrorCode.NO_ERRORS, rc + ": " + text);
		}

		public void Dispose()
		{
			string table;
			Gw.DbDisconnect(Db.Location, out table);
			// Clearing the pools ensures no pooled connection still has the file open when it is
			// deleted.
			SQLiteConnection.ClearAllPools();
			File.Delete(Db.Location);
		}
	}
}
