/*
 * Writes the article lines of sales documents and ties them to customer orders. SetArticlesSold
 * stores each line in articles_sold and moves stock by the change from the stored count. Lines
 * that carry an order go to UpdateArticleOrdered, and each order touched then gets its pending
 * count refreshed through UpdatePendingArticlesInOrder. CheckOrderedArticles runs the same order
 * logic in check mode, so over-serving throws before anything is written. The class also stores
 * order lines, numbers invoices and notes, records cash payments and checks price and discount
 * privileges.
 */
using POSLib;
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nancy;

namespace POSSvr
{
    class BaseSalesDB : BaseOperationsDB
    {
        public BaseSalesDB()
        {

        }

        protected long GetNumInvoice(object serie)
        {
            // Passes the invoices table, its number column and the serie to GetNextId; GetNumNote
            // does the same for notes.
            return GetNextId(Server.schema.tables["invoices"], "number", serie);
        }

        protected long GetNumNote(object serie)
        {
            return GetNextId(Server.schema.tables["notes"], "number", serie);
        }

        public virtual void InsertPayment(object order_id, object note_id, object invoice_id, Sale sale)
        {
            // Nothing is stored when there is no payment or its payed_amount is zero; payed_amount
            // must be a boxed decimal for the cast. The row is linked to the given order, note and
            // invoice and to the sale's user, client and point of sale, and the insert result is
            // merged back into sale.payment.
            if (sale.payment != null && (decimal)sale.payment["payed_amount"] != 0)
            {
                sale.payment["order_id"] = order_id;
                sale.payment["note_id"] = note_id;
                sale.payment["invoice_id"] = invoice_id;
                sale.payment["user_id"] = sale.user_id;
                sale.payment["client_id"] = sale.client["id"];
                sale.payment["pos_id"] = sale.pos["id"];
                sale.payment["date"] = DateTime.Now;
                sale.payment["cash_payment"] = true;
                sale.payment.Merge(Server.db["payments"].Insert(sale.payment), true, false);
            }
        }

        protected void CheckUserPrivileges(DbItems articles)
        {
            // A null list means no checks. One forced price anywhere needs the change_prices
            // claim, and one nonzero discount100 needs make_discounts; a list that needs both
            // fails on the price check first.
            if (articles == null) return;

            var nancyModule = Server.GetNancyModule();
            Server.Debug.Assert(nancyModule != null, "CheckUserPrivileges: null nancyModule");

            bool hasDiscount = false;
            bool priceForced = false;
            foreach (DbItem item in articles.items)
            {
                priceForced |= (bool)(item["price_forced"] ?? false);
                hasDiscount |= item["discount100"] != null && (decimal)item["discount100"] != 0;
            }
            if (priceForced && !nancyModule.Context.CurrentUser.Claims.Contains(Server.getPrivilege("change_prices")))
            {
                throw new Exception("user_can_not_change_prices");
            }
            if (hasDiscount && !nancyModule.Context.CurrentUser.Claims.Contains(Server.getPrivilege("make_discounts")))
            {
                throw new Exception("user_can_not_make_discounts");
            }

        }

        protected virtual string UpdateArticleOrdered(object noteId, object invoiceId, object userId, DbItem article, bool check)
        {
            if (article["order_id"].ToString() == "") return "";

            //get articles_ordered in the order
            var orderedArticles = Server.db["articles_ordered"].Get(new SearchOptions(new DbItem { ["order_id"] = article["order_id"].ToString(), ["article_id"] = article["article_id"].ToString() }), null);
            // The order must hold exactly one line for this article; none or several throws a
            // translated message naming the article and order.
            if (orderedArticles.count == 0)
            {
                throw (new Exception(Translator.Translate("article_order_not_found") + article["name"] + "(id:" + article["article_id"] + ") : order_id " + article["order_id"]));
            }
            if (orderedArticles.count > 1)
            {
                throw (new Exception(Translator.Translate("multiple_articles_ordered_found") + article["name"] + "(id:" + article["article_id"] + ") : order_id " + article["order_id"]));
            }

            var orderedArticle = orderedArticles.items[0];

            // An ordered count of zero marks a booked line: outside check mode its count and
            // served are both set to the requested count, and no action row is written.
            if ((decimal)orderedArticle["count"] == 0)
            {
                //in book mode just count do nothing else
                if (!check)
                {
                    Server.db["articles_ordered"].UpdateId(orderedArticle["article_ordered_id"].ToString(), new DbItem
                    {
                        ["count"] = (decimal)article["count"],
                        ["served"] = (decimal)article["count"]
                    }, null);
                }
                return article["order_id"].ToString();
            }

            //get previous served for the order article line
            decimal totalDelivered = 0;
            // The same search object is reused. The first query sums served over every action of
            // this ordered line, and the note or invoice key added below narrows the second query
            // to the current document.
            var orderedAction = new SearchOptions(new DbItem { ["article_ordered_id"] = orderedArticle["article_ordered_id"] })
            {
                columns = "sum(served) as servedCount"
            };
            var served = Server.db["articles_ordered_action"].Get(orderedAction, null);
            if (served.count > 0 && !DbItem.IsEmpty(served.items[0]["servedCount"])) totalDelivered = Convert.ToDecimal(served.items[0]["servedCount"]);


            //get previous served for the current note or invoice
            decimal documentDelivered = 0;
            // An invoice id that is null, empty or "0" means the current document is the note.
            if (invoiceId == null || invoiceId.ToString() == "" || invoiceId.ToString() == "0")
            {
                orderedAction.searchObject["note_id"] = noteId;
            }
            else
            {
                orderedAction.searchObject["invoice_id"] = invoiceId;
            }
            served = Server.db["articles_ordered_action"].Get(orderedAction, null);
            if (served.count > 0 && !DbItem.IsEmpty(served.items[0]["servedCount"])) documentDelivered = Convert.ToDecimal(served.items[0]["servedCount"]);

            //compute current delivery amount
            decimal amountRequested = (decimal)article["count"];
            // Only the part not already recorded for this document is served now. Example:
            // requested 5 with 3 already on this note gives 2; with ordered 10 and served 9,
            // pending is 1, so 2 > 1 throws. If the document now asks for fewer than before,
            // countToServe is negative and served goes down.
            decimal countToServe = amountRequested - documentDelivered;
            decimal countPending = (decimal)orderedArticle["count"] - (decimal)orderedArticle["served"];

            if (countToServe > countPending)
            {
                throw (new Exception(Translator.Translate("article_order_served_amount_bellow_zero") + orderedArticle["name"] + " -> " + Translator.Translate("amount_ordered") + ": " + (decimal)orderedArticle["count"] + " " + Translator.Translate("amount_served") + ": " + (decimal)orderedArticle["served"] + " " + Translator.Translate("amount_requested") + ": " + countToServe));
            }
            // Check mode stops after validation and writes nothing.
            if (check) return article["order_id"].ToString();

            //update totals
            Server.db["articles_ordered"].UpdateId(orderedArticle["article_ordered_id"].ToString(), new DbItem
            {
                ["served"] = (decimal)orderedArticle["served"] + countToServe
            });

            //update actions data
            var actionData = new DbItem
            {
                ["article_ordered_id"] = orderedArticle["article_ordered_id"],
                ["article_id"] = article["article_id"],
                ["order_id"] = article["order_id"],
                ["note_id"] = (noteId == null || noteId.ToString() == "0") ? null : noteId,
                ["invoice_id"] = (invoiceId == null || invoiceId.ToString() == "0") ? null : invoiceId,
                ["user_id"] = userId,
                ["served"] = countToServe
            };
            // Each call adds an action row holding the served delta, so the sums read above stay
            // in step with the served total on the ordered line. A note or invoice id of "0" is
            // stored as null.
            var r = Server.db["articles_ordered_action"].Insert(actionData);
            return article["order_id"].ToString();
        }
        protected virtual long GetArticlesPending(object orderId)
        {
            // The result is the sum of the two counts, with the filter values passed to Count as
            // written.
            var pendingNormal = Server.db["articles_ordered"].Count(new SearchOptions
            {
                filters = new DbCondition[]{
                new DbCondition{ field="order_id",op="=",value=orderId},
                new DbCondition{ field="served",op="!=",value="**count**"},
            }
            });
            var pendingCount = Server.db["articles_ordered"].Count(new SearchOptions
            {
                filters = new DbCondition[]{
                new DbCondition{ field="order_id",op="=",value=orderId},
                new DbCondition{ field="served",op="==",value="**count**"},
                new DbCondition{ field="served",op="==",value="0"}
            }
            });
            return pendingNormal + pendingCount;
        }
        protected long UpdatePendingArticlesInOrder(object orderId)
        {
            // A null order id writes nothing and returns -1. Otherwise the order's
            // articles_pending is set, served becomes 1 only when nothing is pending, and the
            // UpdateId result is returned.
            if (orderId == null) return -1;
            long pending = GetArticlesPending(orderId);
            return dbData.db.UpdateId(Server.schema.tables["orders"], orderId, new DbItem()
            {
                ["articles_pending"] = pending,
                ["served"] = pending == 0 ? 1 : 0
            });
        }
        protected void GetOrderCodesForArticles(Sale sale)
        {
            foreach (DbItem article in sale.articles.items)
            {
                // Any article with an order id marks the sale as an order sale, even when the code
                // lookup then fails; failures are logged and leave order_code unset.
                if (!DbItem.IsEmpty(article["order_id"]))
                {
                    //if order get code
                    try
                    {
                        sale.order_sale = true;
                        var order = Server.db["orders"].GetId(article["order_id"].ToString(),"code");
                        if (order != null) {
                            article["order_code"] = order["code"];
                        }
                    } catch (Exception e) {
                        Server.Debug.WriteException("Trying to get order code of article " + article["id"] + " with order id " + article["order_id"], e);
                    }
                }
            }
        }
        public void CheckOrderedArticles(object noteId, object invoice_id, object userId, DbItems articles)
        {
            foreach (DbItem article in articles.items)
            {
                // An order id of -1 marks an article with no order, as in the booking pass.
                if (article["order_id"] != null && (decimal)article["order_id"] != -1)
                {
                    // Check mode only validates against the pending amounts and throws on
                    // over-serving. order_id must be a boxed decimal for the cast above.
                    UpdateArticleOrdered(noteId, invoice_id, userId, article, true);
                }
            }
        }

        protected virtual void SetArticlesOrdered(DbItem order, Sale sale)
        {
            foreach (DbItem article in sale.articles.items)
            {
                // Every line is tied to the order and gets the sale's client, a discount100 that
                // defaults to 0, served reset to 0 and the sale's update_prices flag. Totals are
                // then computed and the hook below runs.
                article["order_id"] = order["id"];
                article["client_id"] =  sale.client["id"];
                article["discount100"] = article["discount100"] != null ? (decimal)article["discount100"] : 0;
                article["served"] = 0;
                article["update_order_price"] = sale["update_prices"];
                ComputeArticleTotals(article, sale.client);
                SetAdditionalArticleFields(order, sale, article);

                var articleOrderedId = article["article_ordered_id"];
                Server.db["articles_ordered"].Set(ref articleOrderedId, article);
            }
        }
        /// <summary>
        /// Empty hook, called for each order line after its totals are computed and before it is
        /// stored, so subclasses can add fields.
        /// </summary>
        protected virtual void SetAdditionalArticleFields(DbItem order, Sale sale, DbItem article)
        {
        }
        protected virtual HashSet<string> SetArticlesSold(object noteId, object invoiceId, Sale sale)
        {
            HashSet<string> orderIds = new HashSet<string>();
            foreach (DbItem article in sale.articles.items)
            {
                article["client_id"] = sale.client["id"];
                article["note_id"] = noteId;
                article["invoice_id"] = invoiceId;
                ComputeArticleTotals(article, sale.client);

                //revert previous stock
                decimal count = (decimal)article["count"];
                // Stock moves by the difference from the stored line. A count of 5 over a stored 3
                // takes 2 more from the storeroom, a new line with no article_sold_id takes all 5,
                // and a lower count returns stock.
                if (article["article_sold_id"] != null)
                {
                    var articleSold = Server.db["articles_sold"].GetId(article["article_sold_id"].ToString(), "count");
                    count -= Convert.ToDecimal(articleSold["count"]);
                }
                // A missing tax100 is filled from the tax cache by tax_id before the line is
                // stored.
                if (article["tax100"] == null)
                {
                    article["tax100"] = TaxesCache.GetTax100(article["tax_id"].ToString());
                }
                var articleSoldId = article["article_sold_id"];
                Server.db["articles_sold"].Set(ref articleSoldId, article);
                AdjustArticleStock(article["article_id"].ToString(), sale.pos["storeroom_id"].ToString(), -count);

                // Order lines are written for real here. The returned order ids go into a set, so
                // an order reached by several lines has its pending count refreshed once.
                if (article["order_id"] != null && (decimal)article["order_id"] != -1)
                {
                    string orderId = UpdateArticleOrdered(noteId, invoiceId, sale.user_id, article, false);
                    orderIds.Add(orderId);
                }
            }
            foreach (var pendingOrderId in orderIds)
            {
                UpdatePendingArticlesInOrder(pendingOrderId);
            }
            return orderIds;

        }

    }
}
