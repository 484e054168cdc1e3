/*
 * Presents an article's nine stock columns, exist1 to exist9, as stock rows keyed by article and
 * storeroom, and writes one storeroom's stock back into its column. GetInternal takes the article
 * either from a filter or from searchObject, and can narrow the result to one storeroom.
 * SetInternal and UpdateIdInternal write to the articles table of the second database, using the
 * article id as the key.
 */
using POSLib;
using POSSvr;
using System;

namespace POSSvr
{
    class DBaseStocksDB : BaseDbModule, IBaseDbModule
    {
        public DBaseStocksDB() : base()
        {
        }

        ~DBaseStocksDB()
        {
        }

        protected override DbItems GetInternal(SearchOptions searchOptions, DbItem options = null)
        {
            DbItems arts = new DbItems();
            DbItems items = new DbItems();

            string storeroom_id = null;
            if (searchOptions.filters != null)
            {
                foreach (var filter in searchOptions.filters)
                {
                    if (filter.field == "article_id") { filter.field = "numero"; }
                    if (filter.field == "storeroom_id") { storeroom_id = filter.value.ToString(); }
                }
            }
            else if (searchOptions.searchObject != null)
            {
                if (searchOptions.searchObject["article_id"] != null)
                {
                    searchOptions.AddFilter("numero", "=", searchOptions.searchObject["article_id"]);
                }
            }
            searchOptions.columns = "numero, exist1, exist2, exist3, exist4, exist5, exist6, exist7, exist8, exist9";

            arts = dbData.db2.Get(Server.schema.tables["articles"], searchOptions);
            // A wrong count is only logged here. With several rows, only the first is used.
            if (arts.items.Count != 1)
            {
                Server.Debug.WriteLine("DBaseStocksDB: Get: invalid result count:" + arts.items.Count);
            }

            for (int r = 1; r < 10; ++r)
            {
                // storeroom_id is compared as text, so "3" selects exist3, while "03" matches
                // nothing and yields an empty list. Storerooms run from 1 to 9, with no storeroom
                // 0.
                if ((storeroom_id == null) || storeroom_id == r.ToString())
                {
                    DbItem item = new DbItem();
                    item["article_id"] = arts.items[0]["numero"];
                    item["storeroom_id"] = r;
                    item["stock"] = arts.items[0]["exist" + r];
                    items.Add(item);
                }
            }
            return items;
        }

        protected override DbItem SetInternal(ref object id, DbItem itemData, DbItem options = null)
        {
            // The ref id is ignored. The article id, as a string, becomes the row key, and the
            // call goes straight to the override.
            return UpdateIdInternal(itemData["article_id"].ToString(), itemData, options);
        }

        protected override DbItem UpdateIdInternal(object id, DbItem itemData, DbItem options = null)
        {
            // storeroom_id 2 with a stock of 15 writes 15 into exist2.
            itemData["exist" + itemData["storeroom_id"]] = itemData["stock"];
            DbItem saveData = new DbItem
            {
                ["id"] = id,
                ["updated"] = dbData.db2.UpdateId(Server.schema.tables["articles"], id, itemData)
            };
            return saveData;
        }
    }

}
