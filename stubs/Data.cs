// Stands in for the host program's data types (the host program is not available here).
// Holds only what the gateway calls, plus the settable members the host uses to hand its data in.
using System.Collections.Generic;
using com.magicsoftware.gatewaytypes;

namespace com.magicsoftware.gatewaytypes.data
{
	// a database: Location is the SQLite file
	public class DatabaseDefinition
	{
		public string Name { get; set; }
		public string Location { get; set; }
	}

	// a table: its name, fields and keys
	public class DataSourceDefinition
	{
		public string Name { get; set; }
		public List<DBField> Fields { get; set; } = new List<DBField>();
		public List<DBKey> Keys { get; set; } = new List<DBKey>();

		// the table's mask bits; CheckMask tests them
		public DbhMask Mask { get; set; }

		public bool CheckMask(DbhMask mask)
		{
			return (Mask & mask) == mask;
		}
	}

	// a field of a table
	public class DBField
	{
		public int Isn { get; set; }                // the field's number in its table
		public int IndexInRecord { get; set; }      // its index in DataSourceDefinition.Fields
		public string DbName { get; set; }          // column name
		public string DbType { get; set; }          // column type as SQL text, e.g. "INTEGER", "DATETIME"
		public string DbInfo { get; set; }          // database options text
		public string DbDefaultValue { get; set; }
		public FldStorage Storage { get; set; }
		public int Length { get; set; }             // bytes the value takes in the record (characters for one-byte strings)
		public int Whole { get; set; }
		public int Dec { get; set; }
		public char Attr { get; set; }              // 'A' alpha, 'N' numeric, 'U' unicode
		public bool AllowNull { get; set; }
		public bool DefaultStorage { get; set; }
		public char DiffUpdate { get; set; }        // 'Y': differential update
		public int PartOfDateTime { get; set; }     // Isn of the partner field of a date+time pair, 0 = none
		public BlobContent BlobContent { get; set; }
		public DatabaseDefinitionType DataSourceDefinition { get; set; } // the kind of database the field was defined for

		public bool IsBlob()
		{
			return Storage == FldStorage.FLD_BLOB;
		}

		// numbers: binary integers and reals, and numbers held as strings
		public bool IsNumber()
		{
			switch (Storage)
			{
				case FldStorage.INTEGER:
				case FldStorage.LONG:
				case FldStorage.REAL:
				case FldStorage.NumericString:
					return true;
				default:
					return false;
			}
		}

		// character strings (not the date and time strings, not numbers held as strings)
		public bool IsString()
		{
			switch (Storage)
			{
				case FldStorage.ALPHA:
				case FldStorage.ALPHA_LSTRING:
				case FldStorage.AlphaZString:
				case FldStorage.UNICODE:
				case FldStorage.UnicodeZString:
				case FldStorage.SQL_VARCHAR:
					return true;
				default:
					return false;
			}
		}

		// bytes the value takes in the record: LONG and REAL 8, BOOLEAN 2, INTEGER its Length (4 when unset);
		// every other storage (strings, date/time strings, BLOBs) its Length
		public int StorageFldSize()
		{
			switch (Storage)
			{
				case FldStorage.LONG:
				case FldStorage.REAL:
					return 8;
				case FldStorage.BOOLEAN:
					return 2;
				case FldStorage.INTEGER:
					return Length > 0 ? Length : 4;
				default:
					return Length;
			}
		}
	}

	// a key (index) of a table
	public class DBKey
	{
		public int Isn { get; set; }
		public string KeyDBName { get; set; }       // index name in the database
		public List<DBSegment> Segments { get; set; } = new List<DBSegment>();

		// the key's mask bits; CheckMask tests them
		public KeyMasks Mask { get; set; }

		public bool CheckMask(KeyMasks mask)
		{
			return (Mask & mask) == mask;
		}
	}

	// a segment of a key: one field
	public class DBSegment
	{
		public DBField Field { get; set; }

		// the segment's mask bits; CheckMask tests them
		public SegMasks Mask { get; set; }

		public bool CheckMask(SegMasks mask)
		{
			return (Mask & mask) == mask;
		}
	}

	// a range on one field of a cursor
	public class RangeData
	{
		public int FieldIndex { get; set; }         // index in the cursor's FieldsDefinition
		public int DatetimeRangeIdx { get; set; }
		public RangeBound Min { get; set; } = new RangeBound();
		public RangeBound Max { get; set; } = new RangeBound();
	}

	// one bound of a range
	public class RangeBound
	{
		public RangeType Type { get; set; }
		public bool Discard { get; set; }
		public BoundValue Value { get; set; } = new BoundValue();
	}

	// the value of a bound
	public class BoundValue
	{
		public object Value { get; set; }
		public bool IsNull { get; set; }
	}

	// a BLOB value in a record
	public class GatewayBlob
	{
		public GatewayBlob(object blob, BlobContent blobContent)
		{
			Blob = blob;
			BlobContent = blobContent;
		}

		public object Blob { get; set; }
		public BlobContent BlobContent { get; set; }
	}
}
