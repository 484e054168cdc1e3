/*
 * Purchase invoice module over purchase_invoices. A full read assembles a Purchase with provider,
 * point of sale, storeroom, purchased lines, taxes and the codes of notes billed into it, then
 * recomputes totals with checking. Saving either bills a comma-separated list of purchase notes
 * into a new invoice, or writes the invoice and its lines directly. Rendering a PDF writes the
 * totals back to the row. Deleting reverses stock for every line before removing lines and row.
 */
using POSLib;
using System;
using System.Collections.Generic;
using System.Linq;

namespace POSSvr
{
    class BasePurchaseInvoicesDB : BasePurchasesDB
    {
        protected override DbItem GetIdInternal(object id, string columns, DbItem options = null)
        {
            if (columns != "*")
                return Server.db["purchase_invoices"].GetId(id, columns);
            Purchase result = new Purchase("purchase_invoice", id);
            result.Merge(Server.db["purchase_invoices"].GetId(id, columns, options));
            result.invoice_id = id;
            result.provider = Server.db["providers"].GetId(result.provider_id, "*");
            result.pos = Server.db["points_of_sales"].GetId(result.pos_id, "*");
            // The storeroom is taken from the point of sale here, so the pos row must exist or
            // this line throws.
            result.storeroom_id = result.pos["storeroom_id"];
            result.storeroom = Server.db["storerooms"].GetId(result.pos["storeroom_id"], "*");
            result.articles = Server.db["articles_purchased"].Get(new SearchOptions()
            {
                filters = new DbCondition[]
                {
                    new DbCondition()
                    {
                        field = "invoice_id",
                        op = "=",
                        value = result.invoice_id.ToString()
                    }
                }
            });
            FillArticleTaxes(result);
            SearchOptions noteBase = new SearchOptions()
            {
                filters = new DbCondition[]
                {
                    new DbCondition()
                    {
                        field = "invoice_id",
                        op = "=",
                        value = id.ToString()
                    }
                }
            };
            // Notes are read in ascending id order. note_ids maps each note id as text to its
            // code, so every note needs a non-null code.
            noteBase.AddSort( new DbSort( "id", "ASC" ) );
            DbItems notes = Server.db["purchase_notes"].Get( noteBase );
            var note_ids = new Dictionary<string, string>();
             SearchOptions articles_search = new SearchOptions();
             foreach (DbItem note in notes.items)
             {
                 note_ids[note["id"].ToString()] = note["code"].ToString();
                 Server.Debug.WriteLine( "BasePurchaseInvoicesDB: GetIdInternal: note_id = " + note[ "id" ] );
            }
            result.note_ids = note_ids;
            result.totals = new OperationTotals(result);
            // The totals built from the stored row become oldTotals inside
            // Purchase.ComputePartialsAndTotals and are passed to CheckTotal against the
            // recomputed ones.
            result.ComputePartialsAndTotals(true);
            return result;
        }

        protected override DbItems GetInternal(SearchOptions queryData, DbItem options = null)
        {
            return Server.db["purchase_invoices"].Get(queryData, options);
        }

        /// <summary>
        /// A notes field in the submitted data selects billing; otherwise the invoice is written
        /// directly and its lines go through SetArticlesPurchased, which also moves stock. A
        /// missing date becomes the current local time before either path.
        /// </summary>
        protected override DbItem SetInternal(ref object id, DbItem data, DbItem options = null)
        {
            DbItem result;
            Purchase purchase = (Purchase)data;
            if (!purchase.date.HasValue)
                purchase.date = DateTime.Now;
            if (data["notes"] != null)
            {
                
                // No series is passed, so the id is max(id) + 1, which is 1 on an empty table. It
                // is assigned to the ref parameter too, so the caller sees the new id.
                id = purchase.id = purchase.invoice_id = GetNextId(Server.schema.tables["purchase_invoices"]);
                result = this.MakeBilling(purchase);
            }
            else
            {
                // true with existing totals makes this recomputation call CheckTotal against them.
                purchase.ComputePartialsAndTotals(true);
                result = purchase.ExtractItemOfType("purchase_invoices", purchase.IsInserting());
                if (purchase.IsUpdating())
                {
                    // Pruning runs before SetArticlesPurchased writes the submitted lines.
                    this.CheckDeletedArticles(purchase.articles, "articles_purchased", "invoice_id", id, "article_purchased_id");
                }
                SetAdditionalInvoiceFields(purchase, result);
                result.Merge(Server.db["purchase_invoices"].Set(ref id, result, options));
                this.SetArticlesPurchased(result["note_id"], result["id"], purchase);
            }
            return result;
        }

        /// <summary>
        /// Inserts the invoice row, then sets invoice_id on each listed note and on its lines. It
        /// then reloads the invoice through GetId, writes the re-extracted row and renders the PDF.
        /// Example: notes '3,5' links notes 3 and 5. The returned item is the one extracted after
        /// the reload.
        /// </summary>
        private DbItem MakeBilling(Purchase purchase)
        {
            Server.Debug.WriteLine("BasePurchaseInvoicesDB: MakeBilling: invoice_id = " + purchase.invoice_id);
            DbItem result = purchase.ExtractItemOfType("purchase_invoices", true);
            this.SetAdditionalInvoiceFields( purchase, result );
            result.Merge( Server.db[ "purchase_invoices" ].Insert( result, null ) );
            string[] notesList = ((string)purchase["notes"]).Split(',');
            foreach (string note_id in notesList)
            {
                Server.db["purchase_notes"].UpdateId(note_id, new DbItem()
                {
                    { 
                        "invoice_id", purchase.invoice_id
                    }
                });
                // Lines are updated with a key of the form note_id:<id> rather than a line id.
                Server.db["articles_purchased"].UpdateId("note_id:" + note_id, new DbItem() {
                    { 
                        "invoice_id", purchase.invoice_id
                    }
                });
            }
            DbItem newInvoice = this.GetId(purchase.invoice_id, "*");
            if ( newInvoice != null )
            {
                purchase = (Purchase) newInvoice;
                result = purchase.ExtractItemOfType( "purchase_invoices", purchase.IsInserting() );
                SetAdditionalInvoiceFields( purchase, result );
                DbItem resultUpdated = Server.db[ "purchase_invoices" ].UpdateId( purchase.invoice_id, result );
                GetDocumentInternal( purchase );
            }
            else
            {
                // When this throws, the notes and their lines have already been linked to the
                // invoice.
                throw ( new Exception( "MakeBilling: Can not get billing invoice with id '" + purchase.invoice_id + "' from db" ) );
            }
            return result;
        }

        /// <summary>
        /// Files go under the purchases folder, named from the translated operation type with
        /// spaces turned into underscores, the document type and the invoice code. ticket_doc uses
        /// the ticket layout and every other type the invoice layout. Paths, document_type and the
        /// totals are written to the row, but only document_url is returned.
        /// </summary>
        protected override DbItem GetDocumentInternal(DbItem item)
        {
            DbItem response = new DbItem();
            Purchase invoice = (Purchase)item;
            DocPaths paths = GenerateDocPaths(Translator.Translate(invoice.operation_type).Replace(' ','_') + "_" + Translator.Translate(invoice.document_type), invoice.code, true);

            if ( invoice.document_type == "ticket_doc" )
            {
                BasePdf.GenerateTicket( paths, Server.enterprise, invoice );
            }
            else
            {
                BasePdf.GenerateInvoice( paths, Server.enterprise, invoice );
            }
            response["document_url"] = paths.webPath;
            DbItem result = new DbItem()
            {
                {
                    "document_url", paths.webPath
                },
                {
                    "server_path", paths.serverPath
                },
                {
                    "document_type", invoice.document_type
                }
            };
            result[ "sum" ] = invoice.totals.sum;
            result[ "gross" ] = invoice.totals.gross;
            result[ "basis" ] = invoice.totals.basis;
            result[ "tax" ] = invoice.totals.tax;
            result[ "total" ] = invoice.totals.total;
            result[ "retention" ] = invoice.totals.retention;
            Server.db["purchase_invoices"].UpdateId(invoice.id, result);
            return response;
        }

        /// <summary>
        /// Builds the Purchase from the request through PurchaseFactory, rethrowing any failure
        /// wrapped with the same message.
        /// </summary>
        public override DbItem CreateItem(Nancy.INancyModule module)
        {
            Purchase purchase = new Purchase();
            try
            {
                purchase = PurchaseFactory.CreatePurchase(module);
            }
            catch (Exception e)
            {
                throw (new Exception(e.Message, e));
            }
            return purchase;
        }

        /// <summary>
        /// Reverses stock in the point of sale's storeroom for lines whose invoice_id equals this id,
        /// removes those lines, then deletes the row.
        /// </summary>
        protected override long DeleteIdInternal(object id, DbItem options = null)
        {
            DbItem invoice = this.mainDb.GetId(this.table, id, "*");
            DbItems articles = Server.db[ "articles_purchased" ].Get( new SearchOptions()
            {
                filters = new DbCondition[] {
                    new DbCondition()
                    {
                        field = "invoice_id",
                        op = "=",
                        value = id
                    }
                }
            } );
            var pos = Server.db["points_of_sales"].GetId(invoice["pos_id"], "*");
            foreach (DbItem item in articles.items )
            {
                // A line with count 4 lowers stock by 4. If a stock row is missing this throws
                // before any deletion, and earlier lines keep their stock change.
                AdjustArticleStock(item["article_id"], pos["storeroom_id"], -(decimal)item["count"]);
            }
            Server.db["articles_purchased"].Delete( new SearchOptions()
            {
                filters = new DbCondition[] {
                    new DbCondition()
                    {
                        field = "invoice_id",
                        op = "=",
                        value = id
                    }
                }
            } );
            return this.mainDb.DeleteId(this.table, id, options);
        }
    }
}
