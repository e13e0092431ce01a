// Stands in for the host program's enums (the host program is not available here).
// Holds only the members the gateway names, with the values the gateway casts or compares as numbers.
using System;

namespace com.magicsoftware.gatewaytypes
{
	// how a field's value is kept in the host's record
	public enum FldStorage
	{
		INTEGER,        // first (= default(FldStorage)): the gateway gives its rowid sqlvar the default storage, 4 bytes long
		LONG,
		REAL,
		BOOLEAN,
		NumericString,  // a number held as a string
		ALPHA,
		ALPHA_LSTRING,  // string with a terminator counted beyond Length
		AlphaZString,   // string whose Length includes a 1-byte terminator
		UNICODE,
		UnicodeZString, // Unicode string whose Length includes a 2-byte terminator
		SQL_VARCHAR,
		FLD_DATETIME,   // date kept as a YYYYMMDD string
		FLD_TIME,       // time kept as an HHMMSS string
		SQL_DATETIME,
		FLD_BLOB
	}

	// what the host does with a cursor; the first member is the default
	public enum CursorType
	{
		RD,
		RD4UPD,
		UPD,
		INS,
		VIEW,
		Exist           // join cursor: columns are prefixed with the table's alias
	}

	[Flags]
	public enum CursorProperties
	{
		kReverseNatural = 0x1,
		kLocateLocked = 0x2,
		kFirstFetchAfterOpen = 0x4
	}

	public enum Order
	{
		kAscending,
		kDescending
	}

	[Flags]
	public enum KeyMasks
	{
		KEY_UNIQUE = 0x01,
		KEY_STATIC = 0x02,
		KEY_CLUSTERED = 0x04,
		KEY_CONSTRAINT = 0x08,
		KEY_PRIM = 0x10,
		SECONDARY = 0x20
	}

	[Flags]
	public enum SegMasks
	{
		SEGM_ASC = 0x1,  // set: the segment is ascending
		ASC_DESC = 0x2   // set: the index column is created DESC
	}

	[Flags]
	public enum DbhMask
	{
		DBH_OPTIMIZED_CHAR_COMPARE = 0x1
	}

	public enum DbShare
	{
		Write
	}

	public enum DbOpen
	{
		NORMAL,         // the default: a table opened as it is
		REINDEX
	}

	// kind of one bound of a range
	public enum RangeType
	{
		RANGE_UNBOUND,  // no bound (default)
		RANGE_VALUE,
		RANGE_PARAM
	}

	// the kind of database a field was defined for
	public enum DatabaseDefinitionType
	{
		DB_TYPE_SQLITE,
		sqlServer
	}

	// what a BLOB holds
	public enum BlobContent
	{
		Unknown,
		Binary,
		Ansi,
		Unicode
	}

	// what a job returns to the host
	public enum GatewayErrorCode
	{
		NO_ERRORS = 0,
		GENERAL = 1,                // write conflict (SQLite busy/locked)
		GENERAL_ERROR = 2,
		RECORD_ALREADY_UPDATED = 3,
		DUPLICATE_KEY = 4,
		SQL_ERROR = 6,
		DATABASE_ERROR = 7,
		SQL_EXECUTION_FAILED = 8,
		CONNECTION_FAILED = 9,
		DATABASE_CONNECTED_TO_ANOTHER_TABLE = 10,
		INDEX_ERROR = 11,
		LOCATION_ERROR = 12,
		kInternalError = 13,
		kInvalidCursorHandle = 14,
		kDataSourceException = 15,
		kEndOfTable = 47
	}
}

namespace com.magicsoftware.util
{
	// what a statement run through the low-level layer does
	public enum DatabaseOperations
	{
		Insert,
		Update,
		Delete,
		ExecuteRangeFetch
	}

	// the host's attribute of a value returned by SQLExecute
	public enum StorageAttribute
	{
		ALPHA,
		NUMERIC,
		DATE,
		TIME,
		BOOLEAN,
		BLOB,
		UNICODE
	}
}
