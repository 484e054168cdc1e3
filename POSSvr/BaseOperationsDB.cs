/*
 * Helpers shared by the operation modules, all reading and writing Server.db tables by name. They
 * number new rows from a series base or the column maximum, and prune stored lines missing from a
 * submitted set. They also copy article tax ids onto lines, shift stock in one storeroom, fill
 * per-line money fields and build PDF paths. GetNextId relies on GetBaseSerie, and
 * FillArticleTaxes and ComputeArticleTotals both need TaxesCache to know each line's tax_id.
 */
using POSLib;
using System;
using System.Linq;

namespace POSSvr
{
    public class BaseOperationsDB : BaseDbModuleImpl
    {
        /// <summary>
        /// Reads only the base column of the series row; when GetId gives null the result is -1,
        /// which GetNextId treats as no base.
        /// </summary>
        public long GetBaseSerie(object serie_id)
        {
            long serie_base = -1;
            DbItem serie = Server.db["series"].GetId(serie_id, "base");
            if (serie != null)
                serie_base = Convert.ToInt64(serie["base"]);
            return serie_base;
        }

        /// <summary>
        /// Returns the larger of the series base and the column maximum plus one. Example: base
        /// 1000 with max 42 gives 1000, and base 1000 with max 1500 gives 1501. A null serie_id or
        /// one whose text is -1 skips the base, giving max + 1.
        /// </summary>
        protected long GetNextId(DbTableSchema table, string column = null, object serie_id = null)
        {
            long next_id = -1;
            if (serie_id != null)
                if (serie_id.ToString() != "-1")
                    next_id = GetBaseSerie(serie_id);
            if (column == null)
                column = table.id;
            // Max gives 0 on an empty table, so the first row gets the series base, or 1 without
            // a series.
            try
            {
                // If this line throws, the empty catch leaves next_id as the series base or -1.
                long new_id = (long)Server.db[table.name].Max(column) + 1;
                if (new_id > next_id)
                    next_id = new_id;
            }
            catch {
            }

            return next_id;
        }

        /// <summary>
        /// Deletes each stored line in table_name linked to id whose article_id_name value is
        /// absent from saleArticles. Ids are compared as strings.
        /// </summary>
        protected virtual void CheckDeletedArticles(DbItems saleArticles, string table_name, string table_id_name, object id, string article_id_name)
        {
            DbItems storeroomArticles = Server.db[table_name].Get(
                new SearchOptions(
                    new DbItem(){
                        {
                            table_id_name, id
                        }
                    }
                )
            );
            foreach (DbItem article in storeroomArticles.items)
            {
                bool is_in_sale = false;
                foreach (DbItem sold in saleArticles.items)
                {
                    // Submitted lines without this key give null and match nothing, so new lines
                    // never keep a stored line.
                    if (sold[article_id_name]?.ToString() == article[article_id_name].ToString())
                    {
                        is_in_sale = true;
                        break;
                    }
                }
                if (!is_in_sale)
                {
                    Server.db[table_name].DeleteId(article["id"]);
                }
            }

        }

        /// <summary>
        /// Overwrites each line's tax_id with the article's current one and puts the full tax row
        /// from TaxesCache in tax. Lines whose article is missing or has no tax_id are left
        /// unchanged.
        /// </summary>
        protected virtual void FillArticleTaxes(Operation op)
        {
            foreach (DbItem article in op.articles.items)
            {
                DbItem article_db = Server.db["articles"].GetId(article["article_id"], "tax_id");
                if (article_db != null && article_db["tax_id"] != null)
                {
                    article["tax_id"] = article_db["tax_id"];
                    article["tax"] = TaxesCache.GetTax(article_db["tax_id"]);
                }
            }
        }

        /// <summary>
        /// Adds ammount, which is negative to remove, to the one stocks row for this article and
        /// storeroom; zero or several matching rows throw. Example: stock 10 and ammount -3 writes
        /// 7.
        /// </summary>
        protected void AdjustArticleStock(object article_id, object storeroom_id, decimal ammount)
        {
            DbItems stocks = Server.db[ "stocks" ].Get(new SearchOptions()
            {
                filters = new DbCondition[] {
                    new DbCondition(){
                        field = "article_id",
                        op = "=",
                        value = article_id
                    },
                    new DbCondition(){
                        field = "storeroom_id",
                        op = "=",
                        value = storeroom_id
                    }
                }
            });
            if (stocks.count == 1)
            {
                DbItem stock_change = new DbItem()
                {
                    { 
                        "article_id", article_id
                    },
                    { 
                        "storeroom_id", storeroom_id
                    },
                    {
                        "stock",
                        (decimal) stocks.items[ 0 ][ "stock" ] + ammount
                    }
                };
                var stock_id = stocks.items[0]["id"];
                Server.db[ "stocks" ].Set(ref stock_id, stock_change);
            }
            else
            {
                throw ( new Exception( "BaseSalesDB: invalid stock items returned for article: " + article_id + " in storeroom: " + storeroom_id + " -> " + stocks.count ) );
            }
        }

        /// <summary>
        /// Nothing is rounded here. Example: price 10, count 3, discount100 10, tax100 21, no
        /// surcharge gives gross 30, discount 3, basis 27, tax 5.67, total 32.67. client must hold
        /// surcharge and intracom_client as booleans.
        /// </summary>
        protected void ComputeArticleTotals(DbItem article, DbItem client)
        {
            article["gross"] = (decimal)article["price"] * (decimal)article["count"];
            article["discount"] = (decimal)article["gross"] * (article["discount100"] == null ? 0 : (decimal)article["discount100"]) / 100;
            article["basis"] = (decimal)article["gross"] - (decimal)article["discount"];
            DbItem tax = TaxesCache.GetTax(article["tax_id"]);
            article["surcharge"] = (bool)client["surcharge"] ? (decimal)article["basis"] * ((decimal)tax["surcharge100"] / 100) : 0;
            // Intracom clients get tax 0 but still pay the surcharge when flagged.
            article["tax"] = (bool)client["intracom_client"] ? 0 : (decimal)article["basis"] * (decimal)tax["tax100"] / 100;
            article["tax100"] = tax["tax100"];
            article["total"] = (decimal)article["basis"] + (decimal)article["tax"] + (decimal)article["surcharge"];
        }

        /// <summary>
        /// Disk path is ServerFolder + pdf\ (+ purchases\) + folder + prefix_id.pdf; the web path
        /// mirrors it with forward slashes. folder is joined straight to the file name, and the
        /// directory is created before returning.
        /// </summary>
        protected virtual DocPaths GenerateDocPaths(string prefix, object id, bool isPurchase=false)
        {
            string folder = BasePdf.GeneratePdfFolder();
            string folderPath = Server.Config.Server.ServerFolder + "pdf\\" + (isPurchase ? "purchases\\" : "") + folder;
            string fileName = prefix + "_" + id + ".pdf";
            fileName = PosUtils.CleanFileName(fileName, '_');
            string filePath = folderPath + fileName;
            string webPath = "/pdf/" + (isPurchase ? "purchases/" : "") + folder.Replace('\\', '/') + fileName;

            System.IO.Directory.CreateDirectory(folderPath);
            DocPaths result = new DocPaths() { serverPath = filePath, webPath = webPath };
            return result;
        }
    }
}
