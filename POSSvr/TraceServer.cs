/*
 * Extends the POSLib trace so that exceptions and failed assertions are also stored as rows in the
 * "errors" table of the log database whenever Server.dbLog is set.
 */
using System;

namespace POSSvr
{
    public class TraceServer : POSLib.Trace
    {
        public TraceServer(string path) : base(path)
        {
        }

        /// <summary>
        /// Returns the base message whether or not a database row is written; the stack text comes
        /// from base.GetStackTrace.
        /// </summary>
        public override string WriteException(string log, Exception exc) {
            string stMsg = base.WriteException(log, exc);
            if (Server.dbLog != null)
            {
                System.Text.StringBuilder str = new System.Text.StringBuilder();

                base.GetStackTrace(exc, ref str);

                DbItem d = new DbItem {
                    ["description"] = log,
                    ["exception"] = stMsg,
                    ["stack"] = str.ToString()
                };

                Server.dbLog.Insert(Server.logSchema.tables["errors"], d);
            }
            return stMsg;
        }

        /// <summary>
        /// Writes only to the log database, and only when the condition is false and Server.dbLog
        /// exists. The stack it records is the caller's current stack, not an exception's.
        /// </summary>
        public void Assert(bool condition, string text)
        {
            if (!condition && Server.dbLog != null)
            {
                DbItem d = new DbItem
                {
                    ["description"] = text,
                    ["exception"] = "Assertion failed",
                    ["stack"] = Environment.StackTrace 
                };
                Server.dbLog.Insert(Server.logSchema.tables["errors"], d);
            }
            
        }
    }
}
