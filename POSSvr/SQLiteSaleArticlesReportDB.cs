/*
 * Produces a one-row sales report for one article: its code and name plus summed basis, tax,
 * surcharge, total and count from its invoiced sale lines within a date range. GetInternal fills
 * in missing dates and wraps the row, and GetArticle runs both lookups and merges them.
 */
using System;

namespace POSSvr
{
    class SQLiteSaleArticlesReportDB : BaseDbModule, IBaseDbModule
    {
        public SQLiteSaleArticlesReportDB() { }
        ~SQLiteSaleArticlesReportDB() { }

        protected override DbItems GetInternal(SearchOptions queryData, DbItem options = null)
        {
            if (queryData.searchObject == null)
            {
                queryData.searchObject = new DbItem();
            }

            // Defaults are stored in the caller's searchObject, so they stay set afterwards.
            // Omitting both dates reports from 1 January of the current year up to now.
            if (queryData.searchObject["begin_date"] == null)
            {
                queryData.searchObject["begin_date"] = new DateTime(DateTime.Now.Year, 1, 1);
            }

            if (queryData.searchObject["end_date"] == null)
            {
                queryData.searchObject["end_date"] = DateTime.Now;
            }

            DbItem item = GetArticle(queryData, queryData.searchObject["article_id"].ToString());
            DbItems data = new DbItems() { count = 1 };
            data.items.Add(item);

            return data;
        }

        private DbItem GetArticle(SearchOptions queryData, Object article_id)
        {
            // Both date bounds are inclusive, and sale lines whose invoice_id is null are not
            // counted.
            SearchOptions sec = new SearchOptions()
            {
                filters = new DbCondition[]
                {
                    new DbCondition {field="article_id",op="=",value=article_id },
                    new DbCondition { field="date",op=">=",value=queryData.searchObject["begin_date"] },
                    new DbCondition { field="date",op="<=",value=queryData.searchObject["end_date"] },
                    new DbCondition { field="invoice_id",op="is not",value=null }
                },
                columns = "sum(basis) as basis, sum(tax) as tax, sum(surcharge) as surcharge, sum(total) as total, sum(count) as count ",
            };

            DbItem item = Server.db["articles"].GetId(article_id, "code, name");
            DbItems soldItem = Server.db["articles_sold"].Get(sec);

            // The first row of the aggregate result supplies the totals merged into the article
            // record.
            item.Merge(soldItem.items[0], true, false);

            return item;

        }
    }
}
