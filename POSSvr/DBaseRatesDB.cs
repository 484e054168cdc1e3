/*
 * Stores rates in the main database and, on every save, reprices the articles flagged for
 * automatic price updates. SetInternal saves the rate first and then reads all articles from the
 * second database. For each article with update_prices set and a nonzero cost price, it derives a
 * price with ComputePrice from the rate data and writes it through UpdatePrice to the prices
 * module. Reads and deletes pass straight to the rates table.
 */
using POSSvr;

namespace POSSvr
{
    class DBaseRatesDB : BaseRatesDB, IBaseDbModule
    {
        public DBaseRatesDB() : base()
        {
        }

        ~DBaseRatesDB()
        {
        }

        protected override DbItem GetIdInternal(object id, string columns, DbItem options = null)
        {
            return dbData.db.GetId(Server.schema.tables["rates"], id, columns, options);
        }

        protected override DbItems GetInternal(SearchOptions queryData, DbItem options = null)
        {
            return dbData.db.Get(Server.schema.tables["rates"], queryData, options);
        }

        protected override DbItem SetInternal(ref object id, DbItem rateData, DbItem options = null)
        {
            // Save data
            DbItem retData = dbData.db.Set(Server.schema.tables["rates"], ref id, rateData, options);

            // Update prices.db with new article prices.
            DbItems articles = dbData.db2.Get(Server.schema.tables["articles"]);
            DBasePricesDB priceDB = new DBasePricesDB();
            priceDB.Init(dbData, Server.schema.tables["prices"]);
            foreach (var art in articles.items)
            {
                // The casts unbox, so each article row must hold a bool in update_prices and a
                // decimal in cost_price. An article with a cost of zero keeps its current price.
                if ((bool)art["update_prices"])
                {
                    if ((decimal)art["cost_price"] != 0)
                    {
                        decimal newPrice = ComputePrice((decimal)art["cost_price"], rateData);
                        // The rate id passed here is the value held in id after the Set call
                        // above.
                        UpdatePrice(art["id"], id, newPrice);
                    }
                }
            }

            return retData;
        }

        public override void UpdatePrice(object article_id, object rate_id, decimal price)
        {
            object article_priceid = "";
            // The empty id only satisfies the ref parameter of Set. The item carries the article,
            // rate and price to write.
            DbItem dummyRetVal = Server.db["prices"].Set(ref article_priceid, new DbItem
            {
                ["article_id"] = article_id,
                ["rate_id"] = rate_id,
                ["price"] = price
            });
        }

        protected override long DeleteInternal(SearchOptions itemData, DbItem options = null)
        {
            return dbData.db.Delete(Server.schema.tables["rates"], itemData, options);
        }

        protected override long DeleteIdInternal(object id, DbItem options = null)
        {
            return dbData.db.DeleteId(Server.schema.tables["rates"], id, options);
        }

    }

}
