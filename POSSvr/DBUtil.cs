/*
 * Builds a new SearchOptions whose filters hold exactly one condition made from the given field,
 * operator and value.
 */
using POSLib;
using System.Data.SQLite;
using System.Data.SqlClient;
using System.Data.Common;

namespace POSSvr
{
    class DBUtil
    {
        public static SearchOptions CreateFilter(string field, string op, object value)
        {
            SearchOptions options = new SearchOptions();
            options.filters = new DbCondition[]
            {
                new DbCondition()
                {
                    field = field,
                    op = op,
                    value = value
                }
            };
            return options;
        }
    }
}
