/*
 * Base for purchase modules. It holds hooks for extra note, invoice and line fields and the
 * writing of purchased lines. For each line it computes totals, writes the line and moves
 * storeroom stock by the change in count. When the cost price differs, it updates the article and
 * reprices it under every rate.
 */
using POSLib;
using System;

namespace POSSvr
{
    public class BasePurchasesDB: BaseOperationsDB
    {
        public virtual void SetAdditionalNoteFields(Purchase purchase, DbItem note)
        {
        }

        public virtual void SetAdditionalInvoiceFields(Purchase purchase, DbItem invoice)
        {
        }

        /// <summary>
        /// Runs for each line just before it is written. A line without tax100 takes it from
        /// TaxesCache, so tax_id must be set.
        /// </summary>
        public virtual void SetAdditionalArticleFields(Purchase purchase, DbItem article)
        {
            article["date"] = purchase.date;
            article["provider_id"] = purchase.provider_id;
            if (article["tax100"] == null)
                article["tax100"] = TaxesCache.GetTax100(article["tax_id"].ToString());
        }


        protected virtual void SetArticlesPurchased(object noteId, object invoiceId, Purchase purchase)
        {
            foreach (DbItem item in purchase.articles.items)
            {
                item["provicer_id"] = purchase.provider["id"];
                item["note_id"] = noteId;
                item["invoice_id"] = invoiceId;
                // fill totals
                this.ComputeArticleTotals(item, new DbItem() { { "surcharge", (bool)purchase.provider["surcharge"]}, { "intracom_client", false } });
                // Stock moves by the difference from the stored count. Example: a line stored with
                // 5 and resubmitted with 8 adds 3, while a new line adds its full count.
                decimal ammount = (decimal)item["count"];
                if (item["article_purchased_id"] != null)
                {
                    DbItem purchasedBefore = Server.db["articles_purchased"].GetId(item["article_purchased_id"].ToString(), "count");
                    if (purchasedBefore != null)
                        ammount -= Convert.ToDecimal(purchasedBefore["count"]);
                }
                SetAdditionalArticleFields(purchase, item);
                
                var article_purchased_id = item["article_purchased_id"];
                Server.db["articles_purchased"].Set(ref article_purchased_id, item);
                // The point of sale's storeroom is used first; the purchase's storeroom_id only
                // when that is null.
                var storeroom_id = purchase.pos[ "storeroom_id" ];
                if ( storeroom_id == null )
                    storeroom_id = purchase[ "storeroom_id" ];

                AdjustArticleStock(item["article_id"], storeroom_id, ammount);
                // cost_price must be a decimal on every line or this cast throws.
                UpdateArticleCostPriceAndRates(item["article_id"], (decimal)item["cost_price"]);
            }
        }

        /// <summary>
        /// Writes the new cost price only when the article exists and the price differs. Each
        /// rate's price is then recomputed with ComputePrice and stored for this article, so
        /// Server.db["rates"] must be a BaseRatesDB.
        /// </summary>
        private void UpdateArticleCostPriceAndRates(object article_id, decimal cost_price)
        {
            decimal current_cost_price = 0;
            DbItem article = Server.db["articles"].GetId(article_id, "cost_price");
            if (article != null)
            {
                current_cost_price = Convert.ToDecimal(article["cost_price"]);
            }
            if (article != null && current_cost_price != cost_price)
            {
                Server.db["articles"].Set(ref article_id, new DbItem() { { "cost_price", cost_price} });
                // update rates
                DbItems rates = Server.db["rates"].Get(null);
                BaseRatesDB dbRates = (BaseRatesDB) Server.db["rates"];
                foreach (DbItem rate in rates.items)
                {
                    decimal rate_price = dbRates.ComputePrice(cost_price, rate);
                    dbRates.UpdatePrice(article_id, rate["id"], rate_price);
                }

            }
        }
    }
}
