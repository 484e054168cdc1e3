/*
 * Presents an article's ten price columns, tarifa_0 to tarifa_9, as separate price rows keyed by
 * article and rate, and writes a single price back into the matching column. Reads go through
 * GetInternal, which needs a filter that selects exactly one article row. Writes from SetInternal
 * and InsertInternal both go through UpdateId, with the article id as the row key.
 */
using POSLib;
using POSSvr;
using System;

namespace POSSvr
{
    class DBasePricesDB : BaseDbModule, IBaseDbModule
    {
        public DBasePricesDB() : base()
        {
        }

        ~DBasePricesDB()
        {
        }

        protected override DbItems GetInternal(SearchOptions searchOptions, DbItem options = null)
        {
            DbItems arts = new DbItems();
            DbItems items = new DbItems();
            items.items = new System.Collections.Generic.List<DbItem>();

            object rate_id = null;
            
            // Renaming the article_id filter to numero edits the caller's filter objects in place.
            // A rate_id filter is only remembered here, so it can cut the ten rows down to one
            // afterwards.
            if (searchOptions.filters != null)
            {
                foreach (var filter in searchOptions.filters)
                {
                    if (filter.field == "article_id") { filter.field = "numero"; }
                    if (filter.field == "rate_id") { rate_id = filter.value; }
                }
            }
            searchOptions.columns = "numero, tarifa_0, tarifa_1, tarifa_2, tarifa_3, tarifa_4, tarifa_5, tarifa_6, tarifa_7, tarifa_8, tarifa_9";
            arts = dbData.db2.Get(Server.schema.tables["articles"], searchOptions, options);
            // Any count other than one, including zero, throws, so callers must always narrow the
            // query to a single article.
            if (arts.items.Count != 1)
            {
                Server.Debug.WriteLine("DBasePricesDB: Get: invalid result count:" + arts.items.Count);
                throw new Exception("more_than_one_article_selected");
            }

            for (long r = 0; r < 10; ++r)
            {
                DbItem item = new DbItem();
                item["article_id"] = arts.items[0]["numero"];
                item["rate_id"] = r;
                item["price"] = arts.items[0]["tarifa_" + r];
                // With no rate_id filter all ten rows come back. A rate_id of "4" or 4 converts to
                // 4 and keeps only the tarifa_4 row.
                if ((rate_id == null) || (Convert.ToInt64(rate_id) == r))
                {
                    items.Add(item);
                }
            }
            return items;
        }

        protected override DbItem SetInternal(ref object id, DbItem itemData, DbItem options = null)
        {
            return this.UpdateId(itemData["article_id"], itemData, options);
        }

        protected override DbItem InsertInternal(DbItem itemData, DbItem options = null)
        {
            return this.UpdateId(itemData["article_id"], itemData, options);
        }

        protected override DbItem UpdateIdInternal(object id, DbItem itemData, DbItem options = null)
        {
            // rate_id picks the column, so rate_id 3 with price 2.50 sets tarifa_3 to 2.50. The
            // time stamp packs hour and minute together, so 14:05 becomes 1405.
            itemData["tarifa_" + itemData["rate_id"]] = itemData["price"];
            DateTime now = DateTime.Now;
            itemData["modtarf"] = now;
            itemData["modtarh"] =  now.Hour * 100 + now.Minute;

            DbItem saveData = new DbItem
            {
                ["id"] = id,
                ["updated"] = dbData.db2.UpdateId(Server.schema.tables["articles"], id, itemData)
            };
            return saveData;
        }

    }

}
