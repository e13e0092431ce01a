// Stands in for the host program's cursor types (the host program is not available here).
// Holds only what the gateway calls, plus the settable members and constructors the host uses to hand its data in.
using System.Collections.Generic;
using com.magicsoftware.gatewaytypes.data;

namespace com.magicsoftware.gatewaytypes
{
	// a cursor over one table, as the host hands it to the gateway
	public class GatewayAdapterCursor
	{
		// a cursor over all the fields of the table; its records and per-field flags are sized for them
		public GatewayAdapterCursor(DataSourceDefinition dataSourceDefinition)
		{
			Definition = new CursorDefinition(dataSourceDefinition, new List<DBField>(dataSourceDefinition.Fields));
			CurrentRecord = new Record(Definition.FieldsDefinition.Count);
			OldRecord = new Record(Definition.FieldsDefinition.Count);
		}

		public CursorDefinition Definition { get; set; }
		public CursorType CursorType { get; set; }
		public List<RangeData> Ranges { get; set; } = new List<RangeData>();
		public string SqlRng { get; set; }          // an SQL range expression, null when none
		public Record CurrentRecord { get; set; }
		public Record OldRecord { get; set; }       // the values before the host changed them

		// the field's index in Definition.FieldsDefinition (the same DBField object), -1 when not there
		public int GetFieldIndex(DBField fld)
		{
			return Definition.FieldsDefinition.IndexOf(fld);
		}
	}

	// what a cursor reads: table, fields, key, direction, positions and flags
	public class CursorDefinition
	{
		private CursorProperties flags;

		public CursorDefinition(DataSourceDefinition dataSourceDefinition, List<DBField> fieldsDefinition)
		{
			DataSourceDefinition = dataSourceDefinition;
			FieldsDefinition = fieldsDefinition;
			IsFieldUpdated = new bool[fieldsDefinition.Count];
			DifferentialUpdate = new bool[fieldsDefinition.Count];
		}

		public DataSourceDefinition DataSourceDefinition { get; set; }
		public List<DBField> FieldsDefinition { get; set; }
		public DBKey Key { get; set; }              // the sort key, null for rowid order
		public Order Direction { get; set; }
		public DbPos StartPosition { get; set; } = new DbPos(true);
		public DbPos CurrentPosition { get; set; } = new DbPos(true);
		public int LimitTo { get; set; }            // 1: one row only; 0: no limit
		public bool[] IsFieldUpdated { get; set; }       // indexed by field index
		public bool[] DifferentialUpdate { get; set; }   // indexed by field index

		public bool IsFlagSet(CursorProperties flag)
		{
			return (flags & flag) == flag;
		}

		public void SetFlag(CursorProperties flag)
		{
			flags |= flag;
		}
	}

	// a row's values and null flags, by field index
	public class Record
	{
		private readonly object[] values;
		private readonly bool[] nulls;

		public Record(int fieldCount)
		{
			values = new object[fieldCount];
			nulls = new bool[fieldCount];
		}

		public object GetValue(int idx)
		{
			return values[idx];
		}

		public bool IsNull(int idx)
		{
			return nulls[idx];
		}

		// stores the value; leaves the null flag as it is
		public void SetValue(int idx, object value)
		{
			values[idx] = value;
		}

		// sets the null flag; leaves the value as it is
		public void SetNull(int idx, bool isNull)
		{
			nulls[idx] = isNull;
		}
	}

	// a join cursor: the gateway's join jobs take it and use none of its members
	public class DB_JOIN_CRSR
	{
	}
}
