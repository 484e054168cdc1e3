/*
 * The SQLite version of BaseDB. It builds a connection string from the file path with foreign keys
 * enabled, appends ORDER BY and LIMIT to generated selects, works out the total row count for
 * paged queries, and returns the new rowid after inserts.
 */
using System;
using System.Data.Common;
using System.Data.SQLite;
using System.Data;
using POSLib;

namespace POSSvr
{
    public class SQLiteDB : BaseDB
    {
		private string path;

        public SQLiteDB(string path)
		     :base("System.Data.SQLite", "Data Source=" + path + ";Version=3;foreign keys=true;", "sqlite")
        {
			this.path = path;
        }

		public override void OpenConnection(bool withTransaction = false) {

			base.OpenConnection(withTransaction);
			DbCommand cmd = con.CreateCommand();
		}

        protected override void PreGet(SearchOptions queryData, DbTableSchema table, ref DbCommand cmd)
        {
            base.PreGet(queryData, table, ref cmd);

            // sort
            if (queryData.sorts != null)
            {
                string newSort = "";
                // Only sorts naming an existing column are kept, and any direction other than DESC
                // in any case becomes ASC. For example, name desc and bogus asc give ORDER BY name
                // DESC.
                foreach (DbSort itemSort in queryData.sorts)
                {
                    if (itemSort != null && table.HasColumn(itemSort.field))
                    {
                        newSort = newSort + itemSort.field + " " + (string.Equals(itemSort.direction, "DESC", StringComparison.OrdinalIgnoreCase) ? "DESC" : "ASC") + ",";
                    }
                }

                if (newSort != "")
                    cmd.CommandText += " ORDER BY " + newSort.TrimEnd(",");
                
            }

            // offset y limit
            if (queryData.offset != 0 || queryData.limit != -1)
                cmd.CommandText += " limit " + queryData.offset + ", " + queryData.limit;
        }

        protected override void PostGet(SearchOptions queryData, DbTableSchema tableSchema, DbItem options, ref DataTable dataTable, ref long count)
        {
            base.PostGet(queryData, tableSchema, options, ref dataTable, ref count);

            // Without a limit or an offset the rows fetched are the whole result, so their count is
            // the total and no second query is needed.
            if (queryData.limit == -1 && queryData.offset == 0)
            {
                count = dataTable.Rows.Count;
                return;
            }

            // deletes filter
            queryData.search = "";

            // sels count
            count = Count(tableSchema, queryData,options);
        }

        protected override void PostInsert(ref object result, DbTableSchema table, DbParameterCollection parameters, DbItem options)
        {
            base.PostInsert(ref result, table,parameters,options);

            // last_insert_rowid reports the rowid of the latest insert on this connection, and it
            // replaces whatever result the base produced.
            DbCommand cmd = Command("SELECT last_insert_rowid()");
            result = (long) cmd.ExecuteScalar();
        }
       
    }


}
