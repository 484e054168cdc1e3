/*
 * Forwards each Internal operation to mainDb with the module's table, while the base class Synch
 * wrappers add locking, connections and rollback. Count, Max, Get and the deletes return the
 * handle's result as-is; insert and updates wrap it in a DbItem.
 */
using System;
using System.Data.SQLite;
using System.Linq;
using POSLib;
using System.Data.Common;

namespace POSSvr
{
    public class BaseDbModuleImpl : BaseDbModule
    {
        protected override bool ExistsInternal(object id)
        {
            return this.mainDb.Exists(table, id);
        }
        protected override DbItem GetIdInternal(object id, string columns, DbItem options = null)
        {
            return mainDb.GetId(table, id, columns, options);
        }

        protected override long CountInternal(SearchOptions queryData, DbItem options = null)
        {
            return this.mainDb.Count(table, queryData, options);
        }

        protected override decimal MaxInternal(string column, DbItem options = null)
        {
            return this.mainDb.Max(table, column, options);
        }

        protected override DbItems GetInternal(SearchOptions queryData, DbItem options = null)
        {
            return mainDb.Get(table, queryData, options);
        }

        /// <summary>
        /// The result holds only "id", set to mainDb.Insert's return value. SetInternal reads it to
        /// hand the new id back through its ref parameter.
        /// </summary>
        protected override DbItem InsertInternal(DbItem data, DbItem options = null)
        {
            DbItem ret = new DbItem();
            ret["id"] = mainDb.Insert(table, data, options);
            return ret;
        }

        /// <summary>
        /// Echoes the requested id next to the handle's update result, so Set returns the same
        /// shape whether it inserted or updated.
        /// </summary>
        protected override DbItem UpdateIdInternal(object id, DbItem data, DbItem options = null)
        {
            DbItem ret = new DbItem();
            ret["id"] = id;
            ret["updated"] = mainDb.UpdateId(table, id, data, options);
            return ret;
        }
        /// <summary>
        /// No id is included, because a query-based update has no single id.
        /// </summary>
        protected override DbItem UpdateInternal(SearchOptions queryData, DbItem data, DbItem options = null)
        {
            DbItem ret = new DbItem();
            ret["updated"] = this.mainDb.Update(table, queryData, data, options);
            return ret;
        }


        protected override long DeleteInternal(SearchOptions data, DbItem options = null)
        {
            return this.mainDb.Delete(table, data, options);
        }

        protected override long DeleteIdInternal(object id, DbItem options = null)
        {
            return this.mainDb.DeleteId(table, id, options);
        }

    }
}
