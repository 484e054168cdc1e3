using System;
using System.Collections.Generic;
using System.Data.OleDb;

#pragma warning disable 1591

namespace POSSvr
{        
    public static class OleDbConnectionMakeTransactableExtensions
    {
        /// <summary>
        /// Only the exact empty string becomes null; whitespace or null input is returned
        /// unchanged.
        /// </summary>
        public static string EmptyToNull(this string s)
        {
            return (s == "") ? null : s;
        }

        private static readonly Dictionary<int, List<string>> AlreadyTransactable = new Dictionary<int, List<string>>();

        /// <summary>
        /// A free table takes part in the connection's transaction only once its cursor is marked
        /// Transactable. The table is opened under an alias when it is not open yet, and each
        /// connection marks each table once.
        /// </summary>
        public static void MakeTransactable(this OleDbConnection connection, string freeTablePath)
        {
            string table = OtherExtensionMethods.GetCleanTablePath(freeTablePath).Replace("\"", "");
            int key = connection.GetHashCode();
            lock (AlreadyTransactable)
            {
                if (AlreadyTransactable.ContainsKey(key) && AlreadyTransactable[key].Contains(table))
                {
                    return;
                }
            }

            string alias = connection.GetCurrentAlias(table);
            if (alias == null)
            {
                // USE ... IN 0 would not select the new work area, so SELECT 0 selects the lowest
                // free one first and ALIAS() names the table opened there.
                alias = connection.ExecScript(@"
SELECT 0
USE """ + table + @""" SHARED AGAIN
RETURN ALIAS()
");
            }
            connection.ExecScript("RETURN TRANSFORM(CURSORSETPROP(\"Transactable\", .T., \"" + alias + "\"))");

            lock (AlreadyTransactable)
            {
                if (!AlreadyTransactable.ContainsKey(key))
                {
                    AlreadyTransactable[key] = new List<string>();
                }
                AlreadyTransactable[key].Add(table);
            }
        }

        /// <summary>
        /// Returns null when no open alias's DBF path ends with the cleaned table path, including
        /// when no aliases are open at all.
        /// </summary>
        public static string GetCurrentAlias(this OleDbConnection connection, string freeTableName)
        {
            freeTableName = OtherExtensionMethods.GetCleanTablePath(freeTableName);
            // Double quotes are stripped because the path is spliced into double-quoted FoxPro
            // string literals in the script.
            freeTableName = freeTableName.Replace("\"", "");

            string script = @"
LOCAL cTable, cAlias, nIndex, nAliasCount, cDbf, cCheck
LOCAL ARRAY aUsedAliases[1]
LOCAL cList

cTable = LOWER(ADDBS(JUSTPATH(""" + freeTableName + @""")) + JUSTSTEM(""" + freeTableName + @"""))
nAliasCount = AUSED(""aUsedAliases"")
IF nAliasCount = 0 THEN
    RETURN """"
ENDIF

cList = cTable + ': '

FOR nIndex = 1 TO nAliasCount
    cAlias = aUsedAliases[nIndex, 1]
    cDbf = LOWER(DBF(cAlias))

    cCheck = RIGHT(ADDBS(JUSTPATH(cDbf)) + JUSTSTEM(cDbf), LEN(cTable))
    cList = cList + ', ' + cAlias + ' -> ' + cDbf + ' -> ' + cCheck

    IF cCheck = cTable THEN
        RETURN cAlias
    ENDIF
ENDFOR

RETURN """"
";

            // The script runs inside the connection's current transaction; an empty result becomes
            // null.
            string result = connection.ExecScript(script);
            return result.EmptyToNull();
        }
    }
}
