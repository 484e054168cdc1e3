/*
 * Serves four tax rates. Each is a pair of tax and surcharge percentages held in the tivaN and
 * trecN columns of a single dat0 row in the second database. Ids 1 to 4 pick the column pair.
 * GetIdInternal reads one pair under aliases, GetInternal reads the row once and builds all four
 * items, and UpdateIdInternal writes one pair back to record 1. Count is fixed at four to match.
 */
using POSSvr;
using System;

namespace POSSvr
{
    class DBaseTaxesDB : BaseDbModule, IBaseDbModule
    {
        public DBaseTaxesDB() : base()
        {
        }

        ~DBaseTaxesDB()
        {
        }

        protected override long CountInternal(SearchOptions queryData, DbItem options = null)
        {
            return 4;
        }

        protected override DbItem GetIdInternal(object id, string columns, DbItem options = null)
        {
            SearchOptions searchOptions = new SearchOptions();
            long taxIndex = Convert.ToInt64(id);
            // For id 2 the query selects tiva2 as tax100 and trec2 as surcharge100, so the row
            // already carries the names that GetInternal also produces.
            searchOptions.columns = "tiva" + taxIndex + " as tax100, trec" + taxIndex + " as surcharge100";
            DbItems data = dbData.db2.Get(Server.schema.tables["dat0"], searchOptions);
            // A wrong row count is only logged, and the first row is used.
            if (data.items.Count != 1)
            {
                Server.Debug.WriteException("DBaseTaxesDB: GetId: invalid dat0 count", new Exception("invalid result count:" + data.items.Count));
            }
            data.items[0]["id"] = id;
            // The name combines id and percentage, so id 2 with a tax of 10 becomes "IVA 2 - 10%".
            // TrimColumns then reduces the item to the requested columns.
            data.items[0]["name"] = "IVA " + id + " - " + data.items[0]["tax100"] + "%";
            return TrimColumns(columns, data.items[0]);
        }

        protected override DbItems GetInternal(SearchOptions queryData, DbItem options = null)
        {
            DbItems data = new DbItems();
            DbItems retData = new DbItems();
            retData.items = new System.Collections.Generic.List<DbItem>();

            queryData.columns = "tiva1, tiva2, tiva3, tiva4, trec1, trec2, trec3, trec4";
            data = dbData.db2.Get(Server.schema.tables["dat0"], null);
            if (data.items.Count != 1) {
                // Logging is skipped when no debug sink exists.
                if (Server.Debug != null)
                    Server.Debug.WriteException("DBaseTaxesDB: Get: invalid dat0 count", new Exception("invalid result count:" + data.items.Count));
            }
            for (int r = 1; r < 5; ++r)
            {
                DbItem item = new DbItem();
                item["id"] = r;
                // The casts need the dat0 percentage columns to come back as decimals.
                decimal tax = (decimal)data.items[0]["tiva" + r];
                decimal surcharge = (decimal)data.items[0]["trec" + r];
                item["name"] = "IVA " + r + " - " + tax + "%";
                item["tax100"] = tax;
                item["surcharge100"] = surcharge;
                retData.Add(item);
            }
            return retData;
        }

        protected override DbItem UpdateIdInternal(object id, DbItem itemData, DbItem options = null)
        {
            long taxIndex = Convert.ToInt64(id);
            // The id picks the columns: id 3 writes tax to tiva3 and surcharge to trec3, on the one
            // dat0 row, record 1.
            itemData["tiva" + taxIndex] = itemData["tax"];
            itemData["trec" + taxIndex] = itemData["surcharge"];
            DbItem saveData = new DbItem
            {
                ["id"] = id,
                ["updated"] = dbData.db2.UpdateId(Server.schema.tables["dat0"], 1, itemData)
            };
            return saveData;
        }

    }

}
