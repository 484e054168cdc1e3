/*
 * Registers a one-argument aggregate named SUM that adds each value as a decimal rounded to four
 * places. Null arguments are skipped, and Final returns null when no row contributed.
 */
using System;
using System.Data.SQLite;

#pragma warning disable 1591

namespace POSSvr
{
    [SQLiteFunction(Name = "SUM", Arguments = 1, FuncType = FunctionType.Aggregate)]
    internal class SqliteSum : SQLiteFunction
    {
        public override void Step(object[] args, int stepNumber, ref object contextData)
        {
	        if (!(args.Length >=1 && args[0] != null) || args[0] == DBNull.Value) return;
            try
            {
                // Example: 1.23456 and 2 give 1.2346 and then 3.2346. Conversion failures are
                // logged, and that row is skipped.
                decimal value = Math.Round(Convert.ToDecimal(args[0]), 4);
                if (contextData != null)
                    value += (decimal)contextData;

                contextData = value;
            }
            catch (Exception ex)
            {
                Server.Debug.WriteException("SqliteSum: Step: Exception", ex);
            }
        }

        public override object Final(object contextData)
        {
            return contextData;
        }
    }
}
