/*
 * Turns ranges, numeric vars and sqldas into development log lines through
 * Logger.Instance.WriteDevToLog. Values are formatted with the invariant culture, so a line reads
 * the same under any locale. SQL3LogSqlda writes a header line and then one line per var, while
 * the other two public methods write a single line each. BoundText and DataText are the shared
 * formatters for a range bound and a var's data.
 */
using System;
using System.Globalization;
using AlraVik.src;
using com.magicsoftware.gatewaytypes.data;
using util.com.magicsoftware.util;

namespace AlraVik.src.utilSqlite
{
	// development log lines of the gateway's ranges and sqldas
	public static class SQLLogging
	{
		// a range of a cursor: its field and both bounds
		public static void LogRngSlct(RangeData range)
		{
			Logger.Instance.WriteDevToLog(String.Format("LogRngSlct(): field = {0}, datetime range idx = {1}, min: {2}, max: {3}",
				range.FieldIndex, range.DatetimeRangeIdx, BoundText(range.Min), BoundText(range.Max)));
		}

		// a numeric var: its description and value
		public static void SQL3LogNumberFld(Sql3SqlVar sqlVar)
		{
			Logger.Instance.WriteDevToLog(String.Format("SQL3LogNumberFld(): name = {0}, type = {1}, len = {2}, precision = {3}, scale = {4}, data = {5}",
				sqlVar.SqlName, sqlVar.SqlType, sqlVar.SqlLen, sqlVar.DataPrecision, sqlVar.DataScale, DataText(sqlVar)));
		}

		// every var of an sqlda, under a title
		public static void SQL3LogSqlda(Sql3Sqldata sqlda, string title)
		{
			Logger.Instance.WriteDevToLog(String.Format("SQL3LogSqlda(): {0}: sqld = {1}, sqln = {2}", title, sqlda.Sqld, sqlda.Sqln));
			// Bounded by both Sqld and the list's count, so a Sqld of 5 with 3 vars logs 3 lines.
			for (int i = 0; i < sqlda.Sqld && i < sqlda.SqlVars.Count; i++)
			{
				Sql3SqlVar v = sqlda.SqlVars[i];
				// Every null state other than NULL_IS prints as NOT NULL.
				Logger.Instance.WriteDevToLog(String.Format("\tsqlvar[{0}]: name = {1}, type = {2}, len = {3}, part of datetime = {4}, ind = {5}, data = {6}",
					i, v.SqlName, v.SqlType, v.SqlLen, v.PartOfDateTime,
					v.NullIndicator == Sql3BufNullStates.NULL_IS ? "NULL" : "NOT NULL", DataText(v)));
			}
		}

		static string BoundText(RangeBound bound)
		{
			return String.Format("type = {0}, discard = {1}, null = {2}, value = {3}", bound.Type, bound.Discard,
				bound.Value.IsNull, Convert.ToString(bound.Value.Value, CultureInfo.InvariantCulture));
		}

		static string DataText(Sql3SqlVar v)
		{
			// Byte data is logged only by its length, so a 16-byte value shows as "<16 bytes>".
			if (v.SqlData is byte[] bytes)
				return String.Format("<{0} bytes>", bytes.Length);
			// Null data gives an empty string here.
			return Convert.ToString(v.SqlData, CultureInfo.InvariantCulture);
		}
	}
}
