/*
 * Builds a one-row sales summary for a single article between two dates. GetInternal defaults the
 * date range on the caller's searchObject, and GetArticle takes the code and name from "articles"
 * and the sums of matching "articles_sold" rows. These are merged into one item, and a list
 * holding it with count 1 is returned.
 */
using System;
using System.Data.SQLite;

namespace POSSvr
{
    class DBaseSaleArticlesReportDB : BaseDbModule, IBaseDbModule
    {
        public DBaseSaleArticlesReportDB()
        {

        }

        ~DBaseSaleArticlesReportDB()
        {
        }

        #region Read

        /// <summary>
        /// Missing dates are stored back into queryData.searchObject, so the caller sees them after
        /// the call.
        /// </summary>
        protected override DbItems GetInternal(SearchOptions queryData, DbItem options = null)
        {
            if (queryData.searchObject == null)
            {
                queryData.searchObject = new DbItem();
            }

            if (queryData.searchObject["begin_date"] == null)
            {
                // With no begin date, the range starts at midnight on the first day of the current
                // year.
                queryData.searchObject["begin_date"] = new DateTime(DateTime.Now.Year, 1, 1);
            }

            if (queryData.searchObject["end_date"] == null)
            {
                // With no end date, the range ends at the moment of the call, so later sales today
                // are left out.
                queryData.searchObject["end_date"] = DateTime.Now;
            }

            // ToString is called directly on article_id, so that entry must be set.
            DbItem article = GetArticle(queryData, queryData.searchObject["article_id"].ToString());

            DbItems articles = new DbItems();
            articles.count = 1;
            articles.items.Add(article);

            return articles;
        }

        private DbItem GetArticle(SearchOptions queryData, object article_id)
        {
            // The numero filter and the two inclusive fech bounds select the rows that the five
            // sum columns add up.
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

            DbItems sold_article = Server.db["articles_sold"].Get(sop);

            // Only the first row of the aggregate result is merged into the article.
            article.Merge(sold_article.items[0]);

            return article;
        }

        #endregion
    }
}
