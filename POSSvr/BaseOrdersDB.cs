/*
 * Order module over the orders table, built on BaseSalesDB. A full read assembles a Sale from the
 * order row and its client, point of sale, ordered lines and payments. It also collects the notes
 * and invoices reached through articles_ordered_action, then recomputes totals. Saving completes
 * and totals the sale, numbers new orders from the client's series, writes the row, then its lines
 * and payment. Deleting is refused once articles_pending is neither null nor -1. Documents render
 * as ticket or order PDFs whose paths are written back.
 */
using POSLib;
using System;
using System.Collections.Generic;

namespace POSSvr
{
    class BaseOrdersDB : BaseSalesDB
    {
        /// <summary>
        /// A full read ("*") builds a Sale with client, point of sale, lines, payments and linked note
        /// and invoice codes. Any other column list is a plain row read.
        /// </summary>
        protected override DbItem GetIdInternal(object id, string columns, DbItem options = null)
        {
            if (columns != "*")
                return Server.db["orders"].GetId(id, columns);
            Sale result = new Sale("order", id);
            result.Merge(Server.db["orders"].GetId(id, "*"));
            // order_ticket becomes ticket_doc in memory; GetDocumentInternal accepts both names
            // and stores the mapped one.
            result.document_type = ((string)result["document_type"] == "order_ticket" ? "ticket_doc" : (string)result["document_type"]);
            result.order_id = result.id;
            result.client = Server.db["clients"].GetId(result.client_id, "*");
            result.pos = Server.db["points_of_sales"].GetId(result.pos_id, "*");
            result.articles = Server.db["articles_ordered"].Get(new SearchOptions()
            {
                filters = new DbCondition[]
                {
                    new DbCondition()
                    {
                        // Lines are filtered on the id as text, while payments below use the raw
                        // id.
                        field = "order_id",
                        op = "=",
                        value = result[ "id" ].ToString()
                    }
                }
            });
            FillArticleTaxes(result);
            result.payments = Server.db["payments"].Get(new SearchOptions()
            {
                filters = new DbCondition[]
                {
                    new DbCondition()
                    {
                        field = "order_id",
                        op = "=",
                        value = id
                    }
                }
            });
            DbItems articles_action = Server.db["articles_ordered_action"].Get(
                new SearchOptions(new DbItem() { { "order_id", id } })
                );
            // Both maps stay null when there are no action rows, so users of note_ids and
            // invoice_ids must allow for null.
            if (articles_action.count > 0)
            {
                result.note_ids = new Dictionary<string, string>();
                result.invoice_ids = new Dictionary<string, string>();
            }
            foreach ( DbItem item in articles_action.items )
            {
                if (!DbItem.IsEmpty(item["note_id"]))
                {
                    DbItem note = Server.db["notes"].GetId(item["note_id"], "*");
                    if (note != null)
                        result.note_ids[item["note_id"].ToString()] = (note["code"] ?? note["id"]).ToString();
                    else
                        result.note_ids[item["note_id"].ToString()] = item["note_id"].ToString();
                }
                if (!DbItem.IsEmpty(item["invoice_id"]))
                {
                    DbItem invoice = Server.db["invoices"].GetId(item["invoice_id"], "*");
                    if (invoice != null)
                        result.invoice_ids[item["invoice_id"].ToString()] = (invoice["code"] ?? invoice["id"]).ToString();
                    else
                        result.invoice_ids[item["invoice_id"].ToString()] = item["invoice_id"].ToString();
                }
            }
            result.totals = new OperationTotals(result);
            // false asks for no comparison of the recomputed totals with the ones just built.
            result.ComputePartialsAndTotals(false);
            return result;
        }

        protected override DbItems GetInternal(SearchOptions queryData, DbItem options = null)
        {
            return Server.db["orders"].Get(queryData, options);
        }


        /// <summary>
        /// Larger of the client's series base and max(number) + 1 on this table. Example: base 500
        /// and max 20 give 500.
        /// </summary>
        protected virtual decimal GetNumOrder(Sale sale)
        {
            return GetNextId(table, "number", sale.client["serie_id"]);
        }

        /// <summary>
        /// Order of steps matters. Totals are computed before extraction so saleDB carries them,
        /// and on update lines missing from the submission are pruned before SetArticlesOrdered
        /// rewrites the rest. The row is written before the lines and payment so saleDB has the id
        /// they need.
        /// </summary>
        protected override DbItem SetInternal(ref object id, DbItem data, DbItem options = null)
        {
            Sale sale = (Sale)data;
            sale.Fullfill();
            Server.Debug.WriteLine("BaseOrdersDB: SetInternal: " + System.Environment.NewLine + sale.ToFormatedString());
            CheckUserPrivileges(sale.articles);
            sale.ComputePartialsAndTotals();
            DbItem saleDB = sale.ExtractItemOfType("orders", sale.IsInserting());
            if (sale.IsUpdating())
            {
                CheckDeletedArticles(sale.articles, "articles_ordered", "order_id", id, "article_ordered_id");
            }
            else
            {
                decimal numOrder = GetNumOrder(sale);
                saleDB["number"] = numOrder;
                // Example: prefix P, number 12 and sufix /A give P12/A; a null prefix or sufix
                // adds nothing to the string.
                saleDB["code"] = sale.serie["prefix"] + numOrder.ToString() + sale.serie["sufix"];
                // -1 is the value DeleteInternal accepts, so a new order stays deletable.
                saleDB["articles_pending"] = -1;
            }
            // Runs after numbering and before the write, so subclasses can read number and code.
            this.SetAdditionalOrderFields(saleDB,sale);
            saleDB.Merge(Server.db["orders"].Set(ref id, saleDB, options));
            this.SetArticlesOrdered(saleDB, sale);
            InsertPayment(saleDB["id"], null, null, sale);
            Server.Debug.WriteLine("BaseOrdersDB: Insert: exit.");
            return saleDB;
        }

        /// <summary>
        /// Hook for subclasses to add order columns before the row is written; empty here.
        /// </summary>
        protected virtual void SetAdditionalOrderFields(DbItem order, Sale sale)
        {

        }

        /// <summary>
        /// Adds served quantity to an ordered line and returns what remains, computed as ordered -
        /// previously served - this served.
        /// </summary>
        private decimal UpdateArticleOrder(long order_id, DbItem itemData, DbItem article, Nancy.NancyContext ctx, Nancy.Request request)
        {
            DbItem articleDB = dbData.db.GetId(Server.schema.tables["articles_ordered"], article["order_id"].ToString(), "*");
            Server.db["articles_ordered"].UpdateId(article["order_id"].ToString(), new DbItem() {
                {
                    "cantaserv", itemData[ "served" ]
                },
                {
                    "cantadeja", (decimal) articleDB[ "ordered" ] - (decimal) itemData[ "served" ]
                },
                {
                    "served", (decimal) articleDB[ "served" ] + (decimal) itemData[ "served" ]
                }
            } );
            return ( (decimal) articleDB[ "ordered" ] - (decimal) articleDB[ "served" ] - (decimal) itemData[ "served" ] );
        }

        /// <summary>
        /// Row first, then its ordered lines and payments. Any exception, including
        /// order_already_served, is logged and rethrown wrapped with the same message.
        /// </summary>
        protected override long DeleteInternal(SearchOptions itemData, DbItem options = null)
        {
            long result = 0;
            // searchObject must hold id as a boxed long; any other numeric type makes this
            // unboxing cast throw.
            long order_id = (long)itemData.searchObject[ "id" ];
            try
            {
                object pending = Server.db[ "orders" ].GetId( order_id, "articles_pending" )[ "articles_pending" ];
                // A non-null articles_pending must likewise be a boxed long for this cast.
                if ( pending != null && (long) pending != -1 )
                {
                    throw new Exception( "order_already_served" );
                }
                result = Server.db[ "orders" ].Delete( new SearchOptions( new DbItem() {
                    { "id", order_id }
                } ) );
                DeleteArticlesOrder(order_id);
                DeletePayment(order_id);
            }
            catch ( Exception e )
            {
                Server.Debug.WriteException( "BaseOrdersDB: Delete: exception", e );
                throw ( new Exception( e.Message, e ) );
            }
            return result;
        }

        protected virtual void DeletePayment(long order_id)
        {
            Server.db["payments"].Delete(new SearchOptions(new DbItem() {
                { "order_id", order_id }
            }));
        }

        private void DeleteArticlesOrder(long order_id)
        {
            var affectedArticles = Server.db["articles_ordered"];
            var articlesOptions = new SearchOptions(new DbItem() {
                {
                    "order_id", order_id
                }
            });

            // The options item with allowDelete true goes to the articles_ordered module's Delete.
            affectedArticles.Delete(articlesOptions, new DbItem() { { "allowDelete", true } });
        }

        /// <summary>
        /// File name prefix is the translated operation type and document type, with the order code
        /// as id. Tickets use GenerateTicket and all other types GenerateOrder. document_url,
        /// server_path and document_type are stored on the order, but only document_url is
        /// returned.
        /// </summary>
        protected override DbItem GetDocumentInternal(DbItem item)
        {
            DbItem response = new DbItem();
            Sale order = (Sale)item;
            var paths = GenerateDocPaths(Translator.Translate(order.operation_type) + "_" + Translator.Translate(order.document_type), order.code);
            if (order.document_type == "order_ticket" || order.document_type == "ticket_doc")
            {
                BasePdf.GenerateTicket(paths, Server.enterprise, order);
            }
            else
            {
                BasePdf.GenerateOrder(paths, Server.enterprise, order);
            }
            response["document_url"] = paths.webPath;
            Server.db["orders"].UpdateId(order.id, new DbItem() { { "document_url", paths.webPath }, { "server_path", paths.serverPath }, { "document_type", order.document_type } });
            return response;
        }

        /// <summary>
        /// Builds the Sale from the request body through SaleFactory; a failure is rethrown with
        /// the same message and the original as inner exception.
        /// </summary>
        public override DbItem CreateItem(Nancy.INancyModule module)
        {
            Sale sale = new Sale();
            try
            {
                sale = SaleFactory.CreateSale(module);
            }
            catch (Exception e)
            {
                throw (new Exception(e.Message, e));
            }
            return sale;
        }
    }
}
