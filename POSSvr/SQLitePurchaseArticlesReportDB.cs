/*
 * Produces a one-row purchase report for one article: its code and name plus summed basis, tax,
 * surcharge, total and count from its invoiced purchase lines within a date range. GetInternal
 * fills in missing dates and wraps the row, and GetArticle runs both lookups and merges them.
 */
using System;

namespace POSSvr
{
    class SQLitePurchaseArticlesReportDB : BaseDbModule, IBaseDbModule
    {
        public SQLitePurchaseArticlesReportDB() { }
        ~SQLitePurchaseArticlesReportDB() { }

        protected override DbItems GetInternal(SearchOptions queryData, DbItem options = null)
        {
            if(queryData.searchObject == null)
            {
                queryData.searchObject = new DbItem();
            }

            // Missing dates are written back into the caller's searchObject. With no dates given,
            // the range runs from 1 January of the current year to the moment of the call.
            if(queryData.searchObject["begin_date"] == null)
            {
                queryData.searchObject["begin_date"] = new DateTime(DateTime.Now.Year,1,1);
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
            // Both date bounds are inclusive, and purchase lines with a null invoice_id are left
            // out of the sums.
            SearchOptions sec = new SearchOptions()
            {
                filters = new DbCondition[]
                {
                    new DbCondition {field="article_id",op="=",value=article_id},
                    new DbCondition { field="date",op=">=",value=queryData.searchObject["begin_date"] },
                    new DbCondition { field="date",op="<=",value=queryData.searchObject["end_date"] },
                    new DbCondition { field="invoice_id",op="is not",value=null }
                },
                columns = "sum(basis) as basis, sum(tax) as tax, sum(surcharge) as surcharge, sum(total) as total, sum(count) as count ",
            };

            DbItem item = Server.db["articles"].GetId(article_id, "code, name");
            DbItems boughtItem = Server.db["articles_purchased"].Get(sec);

            // Only the first row of the summed result is merged into the article record.
            item.Merge(boughtItem.items[0], true, false);

            return item;

        }
    }
}
