/*
 * Builds a one-row purchase summary for a single article over a date range. GetInternal fills in
 * any missing begin_date or end_date on the caller's searchObject, then GetArticle reads the
 * article's code and name from the "articles" module and sums its rows in "articles_purchased"
 * whose fech falls inside that range. The sums are merged into the article item, which is returned
 * as the only entry.
 */
using System;
using System.Data.SQLite;

namespace POSSvr
{
    class DBasePurchaseArticlesReportDB : BaseDbModule, IBaseDbModule
    {
        public DBasePurchaseArticlesReportDB()
        {

        }

        ~DBasePurchaseArticlesReportDB()
        {
        }

        #region Read

        /// <summary>
        /// The defaults are written into the caller's searchObject, so they remain set after the
        /// call returns.
        /// </summary>
        protected override DbItems GetInternal(SearchOptions queryData, DbItem options = null)
        {
            if (queryData.searchObject == null)
            {
                queryData.searchObject = new DbItem();
            }

            if (queryData.searchObject["begin_date"] == null)
            {
                // Without a begin date, the range starts at midnight on January 1 of the current
                // year.
                queryData.searchObject["begin_date"] = new DateTime(DateTime.Now.Year, 1, 1);
            }

            if (queryData.searchObject["end_date"] == null)
            {
                queryData.searchObject["end_date"] = DateTime.Now;
            }

            // article_id must be present because ToString is called on it directly, and both
            // lookups receive it as a string.
            DbItem article = GetArticle(queryData, queryData.searchObject["article_id"].ToString());

            DbItems articles = new DbItems();
            articles.count = 1;
            articles.items.Add(article);

            return articles;
        }

        private DbItem GetArticle(SearchOptions queryData, object article_id)
        {
            // Both fech conditions are inclusive, and columns swaps the usual field list for five
            // sums named basis, tax, surcharge, total and count.
            SearchOptions sop = new SearchOptions()
            {
                filters = new DbCondition[]
                {
                    new DbCondition()
                    {
                        field = "numero",
                        op = "=",
                        value = article_id
                    },
                                new DbCondition()
                    {
                        field = "fech",
                        op = ">=",
                        value = queryData.searchObject["begin_date"]
                    },
                                new DbCondition()
                    {
                        field = "fech",
                        op = "<=",
                        value = queryData.searchObject["end_date"]
                    }
                },
                columns = "sum(base) as basis, sum(iva) as tax, sum(rec) as surcharge, sum(tota) as total, sum(cant) as count "
            };


            DbItem article = Server.db["articles"].GetId(article_id, "code, name");

            DbItems purchased_article = Server.db["articles_purchased"].Get(sop);

            // The aggregate query is expected to return one row, and only items[0] is merged with
            // the code and name.
            article.Merge(purchased_article.items[0]);

            return article;
        }

        #endregion
    }
}
