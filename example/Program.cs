// The host's part: creates the gateway and calls it through ISQLGateway.
// dotnet run --project example -- <database file> <name> [<name>...]
using System;
using System.Collections.Generic;
using AlraVik.src;
using com.magicsoftware.gatewaytypes;
using com.magicsoftware.gatewaytypes.data;

namespace Example
{
	/// <summary>
	/// Runs one pass against a gateway: it opens a table, inserts one row per name, lists the rows
	/// in key order, then closes everything.
	/// </summary>
	public static class Program
	{
		/// <summary>
		/// Both statics are shared with Check, which reads LastError through them, so they must be
		/// set before Check is first called; the usage exit returns before any Check.
		/// </summary>
		static ISQLGateway gateway;
		static DatabaseDefinition db;

		public static int Main(string[] args)
		{
			// At least a database file and one name are needed.
			if (args.Length < 2)
			{
				Console.Error.WriteLine("usage: dotnet run --project example -- <database file> <name> [<name>...]");
				return 1;
			}

			gateway = new SQLiteGateway();
			db = new DatabaseDefinition { Name = "example", Location = args[0] };

			// the host's table: a numeric key, an alpha name, a date
			DBField id = new DBField { Isn = 1, IndexInRecord = 0, DbName = "id", DbType = "INTEGER", Storage = FldStorage.INTEGER, Length = 4, Whole = 9, Attr = 'N' };
			// Unlike the other two fields, name is given no DbType.
			DBField name = new DBField { Isn = 2, IndexInRecord = 1, DbName = "name", Storage = FldStorage.ALPHA, Length = 30, Attr = 'A', AllowNull = true };
			DBField date = new DBField { Isn = 3, IndexInRecord = 2, DbName = "created", DbType = "DATE", Storage = FldStorage.FLD_DATETIME, Length = 8, AllowNull = true };
			DBKey primary = new DBKey { Isn = 1, KeyDBName = "people_pk", Mask = KeyMasks.KEY_UNIQUE | KeyMasks.KEY_STATIC | KeyMasks.KEY_PRIM };
			primary.Segments.Add(new DBSegment { Field = id, Mask = SegMasks.SEGM_ASC });
			DataSourceDefinition table = new DataSourceDefinition { Name = "people", Fields = new List<DBField> { id, name, date }, Keys = new List<DBKey> { primary } };

			// Only a failed FileOpen stops the run with exit code 1; later failures are printed
			// and the run goes on.
			if (!Check("FileOpen", gateway.FileOpen(table, db)))
				return 1;

			GatewayAdapterCursor crsr = new GatewayAdapterCursor(table);
			crsr.Definition.Key = primary;
			crsr.Definition.Direction = Order.kAscending;
			Check("CrsrPrepare", gateway.CrsrPrepare(crsr, db));

			// one row per name
			string today = DateTime.Today.ToString("yyyyMMdd");
			// The index starts at 1 because args[0] is the file, and it becomes the id; for "a.db
			// x y" the rows are 1 x and 2 y.
			for (int i = 1; i < args.Length; i++)
			{
				crsr.CurrentRecord.SetValue(0, (long)i);
				crsr.CurrentRecord.SetValue(1, args[i]);
				crsr.CurrentRecord.SetValue(2, today);
				// All three fields are marked non-null and updated before each insert.
				for (int f = 0; f < 3; f++)
				{
					crsr.CurrentRecord.SetNull(f, false);
					crsr.Definition.IsFieldUpdated[f] = true;
				}
				Check(String.Format("CrsrInsert({0}, {1})", i, args[i]), gateway.CrsrInsert(crsr));
			}

			// every row in key order
			if (Check("CrsrOpen", gateway.CrsrOpen(crsr)))
			{
				GatewayErrorCode rc;
				// Fetching stops at the first result that is not success; kEndOfTable is the
				// normal end, so only other codes are reported.
				while ((rc = gateway.CrsrFetch(crsr)) == GatewayErrorCode.NO_ERRORS)
					Console.WriteLine("{0} {1} {2}", crsr.CurrentRecord.GetValue(0), crsr.CurrentRecord.GetValue(1), crsr.CurrentRecord.GetValue(2));
				if (rc != GatewayErrorCode.kEndOfTable)
					Check("CrsrFetch", rc);
			}

			string openTable;
			// Teardown runs in the reverse order of setup: cursor, then file, then connection.
			Check("CrsrClose", gateway.CrsrClose(crsr));
			Check("CrsrRelease", gateway.CrsrRelease(crsr));
			Check("FileClose", gateway.FileClose(table));
			Check("DbDisconnect", gateway.DbDisconnect(db.Location, out openTable));
			// Returns 0 even when a step after FileOpen failed.
			return 0;
		}

		// prints a result that is not success, with LastError's text
		static bool Check(string call, GatewayErrorCode rc)
		{
			if (rc == GatewayErrorCode.NO_ERRORS)
				return true;
			int code = 0;
			string text = string.Empty;
			// The code it gives back is not used; only the text is printed.
			gateway.LastError(db, true, ref code, ref text);
			Console.WriteLine("{0}: {1}: {2}", call, rc, text);
			return false;
		}
	}
}
