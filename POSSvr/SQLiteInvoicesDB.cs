/*
 * Stores invoices in SQLite as full sales. Reading with all columns rebuilds a Sale from its
 * invoice row plus client, point of sale, storeroom, sold articles, note codes, order codes and
 * payments, and then recomputes its totals. Saving creates either an invoice for a single sale or
 * one invoice that bills several notes; updating an existing invoice is refused. A refund is
 * stored with document_type "refund" and read back as operation_type "refund" on a standard
 * document. Documents are rendered as ticket or invoice PDFs, and their paths are saved back on
 * the invoice row.
 */
using System;
using System.Collections.Generic;
using POSLib;
using POSSvr;

namespace POSSvr
{
    class SQLiteInvoicesDB : SQLiteSalesDB
    {
        public SQLiteInvoicesDB() : base()
        {
        }

        ~SQLiteInvoicesDB()
        {
        }

        protected override DbItem GetIdInternal(object id, string columns, DbItem options = null)
        {
            // Any narrower column list returns the plain invoice row from the invoices module,
            // without building a Sale.
            if (columns != "*") { return Server.db["invoices"].GetId(id, columns);  }
            Sale retSale = new Sale("invoice", id);
            
            DbItem saleData = dbData.db.GetId(Server.schema.tables["invoices"], id, "*");
            retSale.Merge(saleData);
            retSale.invoice_id = id;
            retSale.date = (DateTime)saleData["date"];
            retSale.client = dbData.db.GetId(Server.schema.tables["clients"], retSale.client_id, "*");
            retSale.pos = dbData.db.GetId(Server.schema.tables["points_of_sales"], saleData["pos_id"], "*");
            // The storeroom comes from the point of sale on the invoice, not from the invoice row
            // itself.
            retSale.storeroom_id = retSale.pos["storeroom_id"];
            retSale.storeroom = dbData.db.GetId(Server.schema.tables["storerooms"], retSale.pos["storeroom_id"], "*");
            retSale.articles = dbData.db.Get(Server.schema.tables["articles_sold"], new SearchOptions
            {
                limit = -1,
                filters = new DbCondition[]{
                                                new DbCondition {
                                                    field = "invoice_id",
                                                    op = "=",
                                                    value = saleData["id"] }
                                            }
            });
            FillArticleTaxes(retSale);
            // note_ids maps the id of each note linked to this invoice to that note's code.
            Dictionary<string, string> note_ids = new Dictionary<string, string>();
            retSale.note_ids = note_ids;
            DbItems note_data = dbData.db.Get(Server.schema.tables["notes"], new SearchOptions
            {
                columns = "id,code",
                limit = -1,
                filters = new DbCondition[]{
                                                new DbCondition {
                                                    field = "invoice_id",
                                                    op = "=",
                                                    value = saleData["id"] }
                                            }
            });
            foreach (var note in note_data.items)
            {
                note_ids[note["id"].ToString()] = note["code"].ToString();
            }
            GetOrderCodesForArticles(retSale);

            // OperationTotals is built from the sale after its articles, taxes and order codes are
            // filled in. ComputePartialsAndTotals runs again once payments are loaded.
            retSale.totals = new OperationTotals(retSale);
            // Payments
            retSale.payments = dbData.db.Get(Server.schema.tables["payments"], new SearchOptions
            {
                filters = new DbCondition[]{
                                                new DbCondition {
                                                    field = "invoice_id",
                                                    op = "=",
                                                    value = id }
                                            }
            });
            // This reverses the mapping written on insert: a stored "refund" document type becomes
            // a refund operation on a standard document.
            if (retSale.document_type == "refund")
            {
                retSale.operation_type = "refund";
                retSale.document_type = "standard_doc";
            }
            retSale.ComputePartialsAndTotals();
            return retSale;
        }

        protected override DbItem SetInternal(ref object id, DbItem itemData, DbItem options = null)
        {
            // A refund always inserts a new invoice, and so does a sale tied to neither a note nor
            // an invoice. Anything else goes to UpdateIdInternal, which always throws, so an
            // existing invoice can't be changed through Set.
            if (((string)itemData["operation_type"] == "refund") || ((itemData["note_id"] == null) && (itemData["invoice_id"] == null)))
            {
                return InsertInternal(itemData, options);
            }
            else
            {
                return UpdateIdInternal(id, itemData, options);
            }
        }

        protected override DbItem UpdateIdInternal(object id, DbItem itemData, DbItem options = null)
        {
            throw new Exception("can_not_update_generated_invoice");
        }

        protected override DbItem InsertInternal(DbItem itemData, DbItem options = null)
        {
            DbItem retData = new DbItem();

            // Get code
            DbItem serie = Server.db["series"].GetId(itemData["serie_id"], "*");
            // Example: prefix "A", number 42 and an empty sufix give the code "A42". The number
            // and code are taken before the invoice is saved.
            long number = GetNumInvoice(itemData["serie_id"]);
            retData["number"] = number;
            retData["code"] = serie["prefix"] + number.ToString() + serie["sufix"];

            // Single sale or billing of notes
            bool is_billing = (itemData["notes"] != null);
            if (!is_billing)
            {
                Sale sale = (Sale)itemData;
                sale.Fullfill();
                Server.Debug.WriteLine("SQLiteInvoicesDB: Insert: " + Environment.NewLine + sale.ToFormatedString());

                CheckUserPrivileges(sale.articles);
                
                // Check the article amounts
                CheckOrderedArticles(null, null, sale.user_id, sale.articles);

                // Compute totals
                sale.ComputePartialsAndTotals();

                // Flags and messages
                if (sale.operation_type == "refund")
                {
                    // The original invoice id is copied into the comment before invoice_id and
                    // note_id are cleared, so the refund is saved as a new invoice rather than
                    // over the original. The "refund" document type is what GetIdInternal maps
                    // back.
                    sale.comment = (sale.comment + " * " + POSLib.Translator.Translate("Refund_of") + sale.invoice_id);
                    sale.invoice_id = null;
                    sale.note_id = null;
                    sale.document_type = "refund";
                }

                // Save invoice
                retData.Merge(sale.ExtractItemOfType("invoices", sale.IsInserting()), false, false);
                Server.Debug.WriteLine("SQLiteInvoicesDB: Insert: invoice code " + retData["code"]);
                // id goes in by reference and is read back, so the sale ends up holding the id
                // that Set leaves in it. For a refund it starts out null.
                object id = sale.invoice_id;
                retData.Merge(Server.db["invoices"].Set(ref id, retData));
                sale.invoice_id = id;

                // Save article orders
                retData["modified_orders"] = SetArticlesSold(sale.note_id, retData["id"], sale);

                // Save payment
                InsertPayment(null, null, retData["id"], sale);
            }
            else // Billing many notes
            {
                // "5,7" splits into "5" and "7". Nothing is trimmed, so "5, 7" gives " 7".
                string[] notes = ((string)itemData["notes"]).Split(new char[] { ',' });
                Server.Debug.WriteLine("SQLiteInvoicesDB: Insert: " + retData["code"] + " billing " + String.Join(",", notes));
                retData["user_id"] = itemData["user_id"];
                retData["client_id"] = itemData["client_id"];
                retData["pos_id"] = itemData["pos_id"];
                retData["serie_id"] = itemData["serie_id"];
                retData["date"] = itemData["date"];
                retData["document_type"] = "standard_doc";
                retData["comment"] = itemData["comment"];
                // The totals start at zero because they are only computed after the notes'
                // articles point at the new invoice.
                retData["total"] = 0;
                retData["basis"] = 0;
                retData["tax"] = 0;
                retData["surcharge"] = 0;
                retData["discount"] = 0;

                // Save invoice
                retData.Merge(Server.db["invoices"].Insert(retData));

                // Change articles of the notes to link them to the invoice
                foreach (var note_id in notes) {
                    DbItem note = Server.db["notes"].GetId(note_id, "id");
                    note["invoice_id"] = retData["id"];
                    Server.db["notes"].UpdateId(note_id, note);

                    // Link articles
                    Server.db["articles_sold"].Update(new SearchOptions(new DbItem{ ["note_id"] = note_id } ), new DbItem { ["invoice_id"] = retData["id"] });

                }

                // Totals
                Sale sale = (Sale)GetId(retData["id"], "*");
                DbItem billingTotals = new DbItem();
                billingTotals["total"] = sale.totals.total;
                billingTotals["basis"] = sale.totals.basis;
                billingTotals["tax"] = sale.totals.tax;
                billingTotals["surcharge"] = sale.totals.surcharge;
                DbItem dummyRetVal = Server.db["invoices"].UpdateId(retData["id"], billingTotals);
                retData.Merge(billingTotals);
            }

            Server.Debug.WriteLine("SQLiteInvoicesDB: Insert: exit.");
            return retData;
        }

        protected override DbItem GetDocumentInternal(DbItem item)
        {
            DbItem retData = new DbItem();
            Sale sale = (Sale)item;
            // The file name joins the translated operation and document types with the sale code.
            DocPaths paths = GenerateDocPaths(POSLib.Translator.Translate(sale.operation_type) + "_" + POSLib.Translator.Translate(sale.document_type), sale.code, false);
            if (sale.document_type == "ticket_doc")
            {
                BasePdf.GenerateTicket(paths, Server.enterprise, sale);
            }
            else
            {
                BasePdf.GenerateInvoice(paths, Server.enterprise, sale);
            }
            retData["document_url"] = paths.webPath;
            // Save
            Server.db["invoices"].UpdateId(sale.id, new DbItem
            {
                ["document_url"] = paths.webPath,
                ["server_path"] = paths.serverPath,
                ["document_type"] = sale.document_type // Can change due to refunds
            });
            return retData;
        }
    }
}
