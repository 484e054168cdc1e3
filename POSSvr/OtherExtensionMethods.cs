/*
 * Runs script text on an OleDbConnection through the EXECSCRIPT stored procedure inside the
 * connection's active transaction, and normalises table paths for comparison.
 */
using System;
using System.Data;
using System.Data.OleDb;


#pragma warning disable 1591

namespace POSSvr
{
    public static class OtherExtensionMethods
    {
        public static string ExecScript(this OleDbConnection connection, string script)
        {
            using (OleDbCommand command = connection.CreateCommand().WithTransactionSet())
            {
                command.CommandType = CommandType.StoredProcedure;
                command.CommandText = "EXECSCRIPT";
                command.Parameters.Add(new OleDbParameter("script", script));
                object result = command.ExecuteScalar();
                // The scalar result is always returned as text, so callers compare or parse
                // strings.
                return result.ToString();
            }
        }

        public static string GetCleanTablePath(string tablePath)
        {
            // Example: "/Data/Items.dbf/" becomes "data\items.dbf", which is lowercased, has
            // slashes turned into backslashes, and has edge backslashes trimmed.
            return tablePath.ToLower().Replace("/", "\\").Trim('\\');
        }
    }
}
