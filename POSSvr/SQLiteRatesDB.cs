/*
 * Stores rates through dbData.db and keeps the prices table in step with them. Inserting or
 * updating a rate computes, for each article, a price from its cost_price with the base class's
 * ComputePrice and writes it as a price row for that rate. Articles with an empty cost_price are
 * logged and skipped, so they get no price row for that rate. Deleting a rate removes its price
 * rows before the rate itself.
 */
using System;

namespace POSSvr
{
    internal class SQLiteRatesDB : BaseRatesDB, IBaseDbModule
    {

        public SQLiteRatesDB()
        {
        }

        ~SQLiteRatesDB()
        {
        }


        protected override DbItems GetInternal(SearchOptions queryData, DbItem options = null)
        {
            // Unlike the other methods, this reads from base.table rather than
            // Server.schema.tables, and passes null instead of options.
            return dbData.db.Get(base.table, queryData, null);
        }

        protected override DbItem InsertInternal(DbItem rateData, DbItem options = null)
        {
            DbItem ret = null;

            // The id returned by Insert is captured first because every price row written below
            // uses it as rate_id.
            ret = new DbItem() { { "id", dbData.db.Insert(Server.schema.tables["rates"], rateData, null) } };

            // Null search options fetch all articles, so the loop covers every article.
            DbItems artDbItems = dbData.db.Get(Server.schema.tables["articles"], null, null);

            foreach (DbItem it in artDbItems.items)
            {
                if (DbItem.IsEmpty(it["cost_price"]))
                {
                    Server.Debug.WriteLine("SQLiteRatesDB: Insert: WARNING article code: " + it["code"] + " without cost_price");
                    continue;
                }
                decimal price = base.ComputePrice((decimal)it["cost_price"], rateData);
                dbData.db.Insert(Server.schema.tables["prices"], new DbItem()
                    {
                        {"article_id", it["id"]},
                        {"rate_id", ret["id"]},
                        {"price", price }
                    }, null);
            }
            return ret;
        }

        protected override DbItem UpdateIdInternal(object id, DbItem rateData, DbItem options = null)
        {
            DbItem ret = null;
            DbItem actArt = null;

            // The result holds the given id plus whatever UpdateId returned, under "updated".
            ret = new DbItem() { { "id", id }, { "updated", dbData.db.UpdateId(Server.schema.tables["rates"], id, rateData, null) } };

            DbItems artDbItems = dbData.db.Get(Server.schema.tables["articles"], null, null);

            foreach (DbItem it in artDbItems.items)
            {
                actArt = it;
                if (DbItem.IsEmpty(actArt["cost_price"]))
                {
                    Server.Debug.WriteLine("SQLiteRatesDB: Update: WARNING article code: " + actArt["code"] + " without cost_price");
                    continue;
                }
                decimal price = base.ComputePrice((decimal)actArt["cost_price"], rateData);
                // Finds the existing price for this article and rate. One match is overwritten, no
                // match is inserted (for example an article added after the rate), and more than
                // one aborts.
                DbItems cur_prices = dbData.db.Get(Server.schema.tables["prices"],
                                                new SearchOptions()
                                                {
                                                    filters = new DbCondition[] {
                                        new DbCondition() { field = "article_id", op = "=", value = actArt["id"] },
                                        new DbCondition() { field = "rate_id", op = "=", value = id }
                                    }
                                                }, null);

                if (cur_prices.count == 1)
                {
                    dbData.db.UpdateId(Server.schema.tables["prices"], cur_prices.items[0]["id"].ToString(), new DbItem()
                    {
                        {"article_id", actArt["id"]},
                        {"rate_id", id},
                        {"price", price }
                    }, null);
                }
                else if (cur_prices.count == 0)
                {
                    dbData.db.Insert(Server.schema.tables["prices"], new DbItem()
                    {
                        {"article_id", actArt["id"]},
                        {"rate_id", id},
                        {"price", price }
                    }, null);
                }
                else
                {
                    // Price rows for earlier articles and the rate row itself have already been
                    // written when this throws.
                    throw (new Exception("SQLiteRatesDB: Update: " + "invalid number of recovered prices"
                            + " for article code " + actArt["code"] + " -> " + cur_prices.count));
                }
            }
            return ret;
        }

        protected override long DeleteIdInternal(object id, DbItem options = null)
        {
            // Price rows go first so none keep pointing at the deleted rate; options is passed
            // only to the rate deletion.
            dbData.db.Delete(Server.schema.tables["prices"],
                                new SearchOptions(new DbItem() { { "rate_id", id } }), null);
            return dbData.db.DeleteId(Server.schema.tables["rates"], id, options);
        }
    }
}
