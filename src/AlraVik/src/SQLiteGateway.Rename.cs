/*
 * Renames a table inside a SQLite database and supplies byte-decoding and field-mapping helpers
 * for the gateway. FileRename connects through ConnectDb and takes the connection stored in
 * ConnectionTbl under the database location. When both names resolve to the same full table name,
 * it only drops the source indexes and creates the destination ones. Otherwise it drops any
 * destination object, creates the destination table, copies rows with an INSERT...SELECT and drops
 * the source. It then adds indexes and foreign keys. BuildRenameStatement leaves that SQL in the
 * shared Statement field, so it must run before LibExecuteStatement reads it.
 */
using System;
using System.Collections.Generic;
using com.magicsoftware.gatewaytypes;
using com.magicsoftware.gatewaytypes.data;
using com.magicsoftware.util;
using util.com.magicsoftware.util;
using System.Text;

namespace AlraVik.src
{
	public partial class SQLiteGateway : ISQLGateway
	{
		#region Properties
		internal SQLiteLow SQLiteLow;
		/// <summary>
		/// Keyed by the database location; FileRename reads it with dbDefinition.Location and again
		/// through sql3Dbd.DatabaseName, which holds the same value.
		/// </summary>
		internal Dictionary<string, SQL3Connection> ConnectionTbl;
		/// <summary>
		/// Overwritten on each BuildRenameStatement call and read afterwards by FileRename, so it
		/// holds only the most recently built statement.
		/// </summary>
		internal string Statement;
		/// <summary>
		/// Read by BeginTransactionIfNeeded.
		/// </summary>
		public bool TransToOpen;    // begin transaction on 2Bopen mode
		#endregion

		/// <summary>
		/// Copies length bytes starting at startIndex into a new array, e.g. src {1,2,3,4},
		/// startIndex 1, length 2 gives {2,3}; it throws IndexOutOfRangeException if src ends
		/// first.
		/// </summary>
		public byte[] GetBytes(byte[] src, int startIndex, int length)
		{
			byte[] data = new byte[length];

			for (int i = 0; i < length; i++)
			{
				data[i] = src[startIndex + i];
			}

			return data;
		}

		/// <summary>
		/// Returns null for BLOB, for attributes not listed and for NUMERIC arrays of length 0, 1
		/// or 3.
		/// </summary>
		public object ConvertFromBytes(byte[] byteValue, StorageAttribute attribute)
		{
			Object value = null;

			switch (attribute)
			{
				case StorageAttribute.ALPHA:
				{
					int i = 0;
					// The first zero byte ends the text; if there is none, the whole array is
					// decoded.
					for (i = 0; i < byteValue.Length; ++i) {
						if (byteValue[i] == 0)
							break;
					}
					value = Encoding.ASCII.GetString(byteValue, 0, i);
					break;
				}
				case StorageAttribute.BLOB:
				{
					// blob uses a data file, and not a blob database-type
					break;
				}
				case StorageAttribute.BOOLEAN:
				{
					// Reads the first two bytes as a short, so the array needs at least two bytes.
					value = BitConverter.ToInt16(byteValue, 0);
					break;
				}
				case StorageAttribute.NUMERIC:
				{
					// The array length picks the width: 2 gives short, 4 gives int, and anything
					// over 4 is read as a long from the first eight bytes, which BitConverter
					// requires to exist.
					if (byteValue.Length == 2)
						value = BitConverter.ToInt16(byteValue, 0);
					else if (byteValue.Length == 4)
						value = BitConverter.ToInt32(byteValue, 0);
					else if (byteValue.Length > 4)
						value = BitConverter.ToInt64(byteValue, 0);
					break;
				}
				case StorageAttribute.UNICODE:
				{
					int i = 0;
					// Walks two-byte code units and stops at a 0x0000 pair, e.g. 41 00 42 00 00 00
					// stops at i = 4 and decodes "AB"; an odd trailing byte is never included.
					for (i = 0; i + 1 < byteValue.Length; i += 2)
					{
						if (byteValue[i] == 0 && byteValue[i + 1] == 0)
							break;
					}
					value = Encoding.Unicode.GetString(byteValue, 0, i);
					break;
				}
			}

			return value;
		}			

		public GatewayErrorCode FileRename(DataSourceDefinition sourceDbh, DataSourceDefinition destinationDbh, DatabaseDefinition dbDefinition)
		{
			int retcode = 0;
			GatewayErrorCode result = GatewayErrorCode.NO_ERRORS;
			SQL3Dbd sql3Dbd = new SQL3Dbd();
			SQL3Connection sql3Connect = null;

			string sourceFileName = sourceDbh.Name;
			string destinationFileName = destinationDbh.Name;

			Logger.Instance.WriteSupportToLog(String.Format("FilRename(): >>>>> database = {0}, file : {1}", dbDefinition.Name, sourceFileName), true);

			// get connection to user database
			retcode = ConnectDb(dbDefinition);
			// A ConnectDb result of 26 maps to INDEX_ERROR, SQL3_ERROR maps to GENERAL_ERROR, and
			// any other result except SQL3_OK maps to CONNECTION_FAILED.
			switch (retcode)
			{
				case 26:
					{
						Logger.Instance.WriteSupportToLog(string.Format("sql3_fil_rename(): <<<<< retcode = {0}\n", retcode), true);
						return GatewayErrorCode.INDEX_ERROR;  // INDEX_ERROR                
					}
				case (int)SQLiteErrorCode.SQL3_ERROR:
					// no less than 3 legal parameters serve to connect. if # less - general_error
					Logger.Instance.WriteSupportToLog("FilRename(): <<<<< no database name given\n", true);
					return GatewayErrorCode.GENERAL_ERROR;       //general error
				default:
					if (retcode != (int)SQLiteErrorCode.SQL3_OK)
					{
						Logger.Instance.WriteSupportToLog(String.Format("FilRename(): <<<<< connection failed, retcode = {0}\n", retcode), true);
						return GatewayErrorCode.CONNECTION_FAILED;
					}
					break;
			}

		
			// Dictionary indexing throws KeyNotFoundException if no connection is stored under
			// this location.
			sql3Connect = ConnectionTbl[dbDefinition.Location];
			sql3Dbd.DatabaseName = dbDefinition.Location;
			sql3Dbd.DataSourceDefinition = destinationDbh;

			string sourceFullTableName = string.Empty;
			string destinationFullTableName = string.Empty;

			// The length argument is evaluated before the out assignment, so it is the length of
			// the empty string, zero.
			Sql3GetFullName(out sourceFullTableName, sourceFullTableName.Length, sourceDbh, dbDefinition, sourceFileName);
			Sql3GetFullName(out destinationFullTableName, destinationFullTableName.Length, destinationDbh, dbDefinition, destinationFileName);

			sql3Dbd.TableName = destinationFileName;
			sql3Dbd.FullName = destinationFullTableName;
			sql3Dbd.share = DbShare.Write;
			// Equal full names mean only the index names change, so no rows are copied.
			if (sourceFullTableName == destinationFullTableName)  // same table
			{
				// using different sqlstatement to rename in the same file
				// stage 1: changing table 1 index name
				// drop source indexes
				sql3Dbd.DataSourceDefinition = sourceDbh;
				sql3Dbd.TableName = sourceFileName;
				sql3Dbd.FullName = sourceFileName;	
				// This result is replaced by AddIndexes, so only index creation decides the
				// outcome of this branch.
				retcode = DropIndexes(sql3Dbd);
				// stage 2: create indexes
				// add destination indexes
				sql3Dbd.DataSourceDefinition = destinationDbh;
				sql3Dbd.TableName = destinationFileName;
				sql3Dbd.FullName = destinationFullTableName;	
				retcode = AddIndexes(sql3Dbd, IndexingMode.CREATE_MODE, false);
				switch (retcode)
				{
					case (int)SQLiteErrorCode.SQL3_OK:
					// An index that already exists counts as success.
					case (int)DB.DUPLICATE_ERROR:
						break;
					default:
						result = GatewayErrorCode.LOCATION_ERROR;       //location error
						break;
				}
			}
			else // different tables
			{
				// Clears the destination name first; DSC_DOESNT_EXIST means there was nothing to
				// drop and the table can still be created.
				retcode = Sql3DropObject(ConnectionTbl[sql3Dbd.DatabaseName], destinationFileName);
				switch (retcode)
				{
					case (int)SQLiteErrorCode.SQL3_OK:
					case (int)DB.DSC_DOESNT_EXIST:
						{
							// sql3Dbd still describes destinationDbh here, so the new table gets
							// the destination layout. If the drop failed, retcode stays non-OK and
							// every later step is skipped.
							retcode = FilCreate(sql3Dbd, null, dbDefinition);
							break;
						}
					default:
						{
							result = GatewayErrorCode.LOCATION_ERROR;       //location error
							break;
						}
				}

				if (retcode == (int)SQLiteErrorCode.SQL3_OK) // built statement
				{
					//build copy/index stuff
					// SELECT col1, col2 FROM _source INSERT destination plone col1, col2
					BuildRenameStatement(destinationDbh, sourceFileName, destinationFileName);
				}
				else
				{
					result = GatewayErrorCode.LOCATION_ERROR;       //location ERROR
				}
				// copy source to destination
				if (retcode == (int)SQLiteErrorCode.SQL3_OK)
				{
					// move data from 
					retcode = SQLiteLow.LibExecuteStatement(Statement, sql3Connect);
					switch (retcode)
					{
						case (int)SQLiteErrorCode.SQL3_OK:
						// SQL3_DONE is also a finished statement, because an INSERT returns no
						// rows.
						case (int)SQLiteErrorCode.SQL3_DONE:
							break;
						default:
							{
								result = GatewayErrorCode.LOCATION_ERROR;       //location error
								break;
							}
					}
					if (retcode == (int)SQLiteErrorCode.SQL3_OK || retcode == (int)SQLiteErrorCode.SQL3_DONE)
					{
						// here after, dbd and table is valid pointring to new file spec
						// kill source changing it to destination
						retcode = Sql3DropObject(ConnectionTbl[sql3Dbd.DatabaseName], sourceFullTableName);

					}
					// finish him
					if (retcode == (int)SQLiteErrorCode.SQL3_OK)
					{
						// build indexes as well
						retcode = AddIndexes(sql3Dbd, IndexingMode.CREATE_MODE, false);
						// DUPLICATE_ERROR counts as success, but retcode then differs from
						// SQL3_OK, so foreign keys are not added.
						switch (retcode)
						{
							case (int)SQLiteErrorCode.SQL3_OK:
							case (int)DB.DUPLICATE_ERROR:
								break;
							default:
								{
									result = GatewayErrorCode.LOCATION_ERROR;       //location error
									break;
								}
						}

						if (retcode == (int)SQLiteErrorCode.SQL3_OK)
						{
							// build foreign keys
							retcode = AddForKeys(sql3Dbd, null, dbDefinition);
							switch (retcode)
							{
								case (int)SQLiteErrorCode.SQL3_OK:
								case (int)DB.DUPLICATE_ERROR:
									break;
								default:
									{
										result = GatewayErrorCode.LOCATION_ERROR;       //location error
										break;
									}
							}
						}
					}
				}
				else
				{
					result = GatewayErrorCode.LOCATION_ERROR;       //location ERROR
				}
			}
			Logger.Instance.WriteSupportToLog(String.Format("sql3_fil_rename(): <<<<< retcode = {0}\n", result), true);
			return result;
		}

		/// <summary>
		/// Builds "INSERT INTO dst (A,B) SELECT A,B FROM src" from dbh's fields, e.g. fields A and
		/// B give that text, using the same column names on both sides.
		/// </summary>
		public void BuildRenameStatement(DataSourceDefinition dbh, string sourceFileName, string destinationFileName)
		{
			int i = 0;
			string fieldName = string.Empty;
			string completeFieldList = string.Empty;
			bool firstTime = true;

			Logger.Instance.WriteDevToLog("StmtBuildRename(): >>>>>");

			Statement = string.Empty;

			for (i = 0; i < dbh.Fields.Count; i++)
			{
				DBField dbf = dbh.Fields[i];
				// A time field that is part of a date-time pair is skipped and only its partner
				// column is copied.
				if ((dbf.Storage == FldStorage.FLD_TIME)
					&& (dbf.PartOfDateTime != 0))
				{
					continue;
				}

				// INTEGER PRIMARY KEY and TIMESTAMP columns are left out of the copy, so SQLite
				// fills them in the destination table.
				if (Sql3CheckDbtype(dbf, "INTEGER PRIMARY KEY")
					|| Sql3CheckDbtype(dbf, "TIMESTAMP"))
					continue;

				fieldName = dbf.DbName;
				if (!firstTime)
					completeFieldList = String.Concat(completeFieldList, String.Format(",{0}", fieldName));
				else
				{
					completeFieldList = String.Concat(completeFieldList, String.Format("{0}", fieldName));
					firstTime = false;
				}
			}

			Statement += String.Format("INSERT INTO {0} ", destinationFileName);
			Statement += String.Format("({0}) SELECT {1} ", completeFieldList, completeFieldList);
			Statement += String.Format("FROM {0}", sourceFileName);

			Logger.Instance.WriteDevToLog(String.Format("StmtBuildRename(): <<<<<\n\tSQL: {0}", Statement));
		}

		/// <summary>
		/// Secondary keys are named KEY plus the Isn padded to three digits plus the table name,
		/// e.g. Isn 7 on ORDERS gives KEY007ORDERS; an Isn of 1000 or more keeps all its digits.
		/// Other keys use KeyDBName.
		/// </summary>
		public string Sql3GetKeyName(string tableName, DBKey key)
		{
			string keyName = string.Empty;
			string isn;

			if (key.CheckMask(KeyMasks.SECONDARY))
			{
				isn = key.Isn.ToString();
				isn = isn.PadLeft(3, '0');
				keyName = "KEY" + isn + tableName;
			}
			else
				keyName = key.KeyDBName;

			return keyName;
		}

		/// <summary>
		/// Values of attributes not listed, and of unmatched types, pass through unchanged.
		/// </summary>
		private object ConvertFundamentalDatatypeValueToGatewayValue(object value, StorageAttribute storageAttribute, DBField dbField)
		{
			object valueToPass = value;
			switch (storageAttribute)
			{
				case StorageAttribute.BOOLEAN:
					{
						if (value is bool)
						{
							valueToPass = (((bool)value) == true) ? (short)1 : (short)0;
						}
						if (value is Int32)
						{
							// Only 1 becomes true; every other integer becomes 0.
							valueToPass = (((Int32)value) == 1) ? (short)1 : (short)0;
						}
					}
					break;

				case StorageAttribute.DATE:
					{
						if (value is DateTime)	// date is in DateTime format
						{
							// Formats as two-digit year, month and day with no separators, and
							// string dates just have their hyphens removed.
							valueToPass = ((DateTime)value).ToString("yyMMdd");
						}
						if (value is string)		// date is string
						{
							valueToPass = ((string)value).Replace("-", "");
						}
					}
					break;

				case StorageAttribute.BLOB:
					{
						valueToPass = new GatewayBlob(value, dbField.BlobContent);
					}
					break;
			}
			return valueToPass;
		}
		/// <summary>
		/// Starts from the field's current storage, so attributes not listed keep it. NUMERIC and
		/// UNICODE also change dbField.Length.
		/// </summary>
		private FldStorage computeStorageByTargetFieldAttribute(StorageAttribute storageAttribute, object value, ref DBField dbField)
		{
			FldStorage dbFieldStorage = dbField.Storage;

			switch (storageAttribute)
			{
				case StorageAttribute.ALPHA: dbFieldStorage = FldStorage.ALPHA; break;
				case StorageAttribute.NUMERIC:
					{
						if (value is int)
						{
							dbFieldStorage = FldStorage.INTEGER;
							dbField.Length = 4;
						}
						else if (value is Double)
						{
							dbFieldStorage = FldStorage.REAL;
						}
						else
						{
							// Anything that is neither int nor double, null included, is stored as
							// LONG.
							dbFieldStorage = FldStorage.LONG;
						}
					}
					break;
				case StorageAttribute.DATE:
					{
						if (value is string) // date from old PLAIN:
						{
							dbFieldStorage = FldStorage.FLD_DATETIME;
						}
						else     // new (DateTime) or no value
						{
							dbFieldStorage = FldStorage.UNICODE;
						}
					}
					break;
				case StorageAttribute.TIME:
					{
						if (value is string) // time from old PLAIN:
						{
							dbFieldStorage = FldStorage.FLD_TIME;
						}
						else     // new (DateTime) or no value
						{
							dbFieldStorage = FldStorage.SQL_DATETIME;
						}
					}
					break;
				case StorageAttribute.BOOLEAN: dbFieldStorage = FldStorage.BOOLEAN; break;
				case StorageAttribute.UNICODE:
					{
						dbFieldStorage = FldStorage.SQL_VARCHAR;	// there is not special string type in SQL
						// The length is doubled, e.g. 10 becomes 20, to size the column for two
						// bytes per character.
						dbField.Length *= 2;
						break;
					}
			}

			return dbFieldStorage;
		}
		/// <summary>
		/// Returns SQL3_OK when no transaction is needed. InTransaction is set only after a
		/// successful begin, so later calls on the same connection do not begin again.
		/// </summary>
		private int BeginTransactionIfNeeded(SQL3Connection sql3Connection)
		{
			int result = (int)SQLiteErrorCode.SQL3_OK;
			if (TransToOpen && !sql3Connection.InTransaction)
			{
				if (SQLiteLow.LibBeginTransaction(sql3Connection) != (int)SQLiteErrorCode.SQL3_OK)
					result = (int)DB.TRANSACTION_ERROR;
				else
					sql3Connection.InTransaction = true;
			}
			return result;
		}
	}
}
