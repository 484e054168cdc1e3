/*
 * Reads and prints invoices held in the notes and invoices tables, where a note belongs to an
 * invoice through its nufa column. GetIdInternal builds a full Sale from the invoice row, its
 * notes, their sold articles, the client, the storeroom and the cash payments, then recomputes the
 * totals and checks them against the stored ones. GetInternal lists invoice rows with combined
 * dates. GetDocumentInternal renders the PDF and writes per-tax amounts and document paths back to
 * the invoice row.
 */
using POSLib;
using System;
using System.Data.SQLite;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace POSSvr
{
    class DBaseInvoicesDB : DBaseSalesDB
    {
        public DBaseInvoicesDB()
        {

        }

        ~DBaseInvoicesDB()
        {
        }

        protected override DbItem GetIdInternal(object id, string columns, DbItem options = null)
        {
            // Any column list other than "*" returns the plain row from the invoices module,
            // without articles or totals.
            if (columns != "*")
            {
                return Server.db["invoices"].GetId(id, columns);
            }        
            Sale invoice = new Sale("invoice", id);
            try
            {
                dbData.db2.OpenConnection(false);
                //put articles inside
                SearchOptions notesOptions = new SearchOptions { filters = new DbCondition[] { new DbCondition { field = "nufa", op = "=", value = id.ToString() } } };
                // Notes are read in ascending id order, so the user, storeroom, point of sale and
                // client set in the loop come from the note with the highest id.
                notesOptions.AddSort(new DbSort("id", "ASC"));
                DbItems notes = dbData.db2.Get(Server.schema.tables["notes"], notesOptions);

                DbItem invoiceData = dbData.db2.GetId(Server.schema.tables["invoices"], id);
                invoice.Merge(invoiceData, true, false);

                Dictionary<string, string> note_ids = new Dictionary<string, string>();

                SearchOptions searchArticles = new SearchOptions();
                foreach (DbItem noteData in notes.items)
                {
                    note_ids[noteData["id"].ToString()] = noteData["id"].ToString();

                    DbCondition searchCond = new DbCondition { field = "note_id", op = "=", value = noteData["id"] };
                    long numart = Server.db["articles_sold"].Count(new SearchOptions().AddSearch(searchCond));
                    // Every note must have at least one sold article, or the whole load fails with
                    // a translated message naming the note.
                    if (numart < 1)
                    {
                        throw new Exception(POSLib.Translator.Translate("no_articles_for_note") + noteData["id"]);
                    }
                    searchArticles.AddSearch(searchCond);

                    invoice.user_id = noteData["user_id"].ToString();
                    invoice.storeroom_id = noteData["storeroom_id"].ToString();
                    invoice.pos_id = noteData["pos_id"].ToString();
                    invoice.client_id = noteData["client_id"].ToString();


                }
                invoice.note_ids = note_ids;

                invoice.invoice_id = id;
                invoice.code = id.ToString();

                // The stored time number is cast to int and joined with the stored date to form
                // the invoice date.
                invoice.date = DBaseUtils.FullfillDate((DateTime)invoiceData["date"], ((int)(decimal)invoiceData["time"]).ToString());
                //client
                invoice.client = dbData.db2.GetId(Server.schema.tables["clients"], invoice.client_id);

                invoice.storeroom = dbData.db2.GetId(Server.schema.tables["storerooms"], invoice.storeroom_id);

                // When the stored retention100 is zero but a retention amount was stored, the
                // client's current retention100 is used instead.
                if ((decimal)invoiceData["retention100"] == 0 && (decimal)invoiceData["retention"] != 0)
                {
                    invoice.retention100 = (decimal)invoice.client["retention100"];
                }

                // Payments are the cash rows whose sale_id is this invoice, with tipo 9 and
                // subtipo 1.
                invoice.payments = Server.db["cash"].Get(new SearchOptions(new DbItem { ["sale_id"] = id, ["tipo"] = 9, ["subtipo"] = 1 }));

                searchArticles.AddSort("nume", "ASC");
                searchArticles.limit = -1;
                invoice.articles = Server.db["articles_sold"].Get(searchArticles);

                DBaseTaxesDB taxesDB = new DBaseTaxesDB();
                taxesDB.Init(dbData, Server.schema.tables["taxes"]);
                foreach (DbItem article in invoice.articles.items)
                {
                    article["tax"] = TaxesCache.GetTax(article["tax_id"].ToString());
                }


                GetOrderCodesForArticles(invoice);

                // The stored totals are copied into invoice.totals and the same keys are then
                // removed from the item. ComputePartialsAndTotals(true) below recomputes them and
                // compares the result with these stored values.
                invoice.totals.gross = Convert.ToDecimal(invoiceData["gross"]);
                invoice.totals.sum = Convert.ToDecimal(invoiceData["sum"]);
                invoice.totals.basis = Convert.ToDecimal(invoiceData["basis"]);
                invoice.totals.discount = Convert.ToDecimal(invoiceData["discount"]);
                invoice.totals.tax = Convert.ToDecimal(invoiceData["tax"]);
                invoice.totals.surcharge = Convert.ToDecimal(invoiceData["surcharge"]);
                invoice.totals.total = Convert.ToDecimal(invoiceData["total"]);
                // A stored document type of refund is moved to operation_type, leaving
                // standard_doc as the document type.
                if (invoice.document_type == "refund")
                {
                    invoice.operation_type = "refund";
                    invoice.document_type = "standard_doc";
                }

                //remove data
                invoice.Remove("gross");
                invoice.Remove("sum");
                invoice.Remove("basis");
                invoice.Remove("discount");
                invoice.Remove("discount100");
                invoice.Remove("tax");
                invoice.Remove("surcharge");
                invoice.Remove("total");
                invoice.Remove("dateDate");

                invoice.ComputePartialsAndTotals(true);
            } catch (Exception e)
            {
                Server.Debug.WriteException("DBaseSalesDB: GetId: exception", e);
                // Errors are logged and rethrown with the same message; the finally block closes
                // the connection in every case.
                throw new Exception(e.Message, e);
            } finally
            {
                dbData.db2.CloseConnection(false);
            }

            return invoice;
        }

        protected override DbItems GetInternal(SearchOptions searchOptions, DbItem options = null)
        {
            //add search criteria 
            searchOptions.AddFilter(new DbCondition { field = "nufa", op = "!=", value = "0" });
            //must contains a invoice id
            var records = dbData.db2.Get(Server.schema.tables["invoices"], searchOptions);
            // Dates are combined with time only when date or every column was requested. A record
            // whose combination fails is logged and keeps its stored date.
            if (searchOptions.columns.Contains("date") || searchOptions.columns.Contains("*"))
            {
                foreach (DbItem rec in records.items)
                {
                    try
                    {
                        rec["date"] = DBaseUtils.FullfillDate((DateTime)rec["date"], Convert.ToInt32(rec["time"]).ToString());
                    }
                    catch (Exception e)
                    {
                        Server.Debug.WriteException("DBaseInvoices: Get: creating date for note:" + rec["id"].ToString(), e);
                    }
                }
            }
            return records;
        }

        protected override DbItem GetDocumentInternal(DbItem item)
        {
            DbItem result = new DbItem();
            Sale sale = (Sale)item;

            DocPaths docPaths = new DocPaths();
            // Ticket types get a ticket PDF with prefix "t". Anything else gets an invoice PDF,
            // prefixed "ab" for refunds and "f" otherwise. document_type must not be null, since
            // ToLower is called on it.
            if (sale.document_type.ToLower() == "ticket" || sale.document_type == "ticket_doc")
            {
                docPaths = this.GenerateDocPaths("t", sale.id, false);
                BasePdf.GenerateTicket(docPaths, Server.enterprise, sale);
                result["document_url"] = docPaths.webPath;
            }
            else
            {

                docPaths = this.GenerateDocPaths(sale.operation_type == "refund" ? "ab" : "f", sale.id, false);
                BasePdf.GenerateInvoice(docPaths, Server.enterprise, sale);
                result["document_url"] = docPaths.webPath;
            }

            DbItem invoice = new DbItem();

            // Each tax key becomes three columns: tax id 3 writes base3, iva3 and rec3.
            foreach (string key in sale.basis.Keys)
            {
                SaleBasis sb = sale.basis[key];
                invoice["base" + key] = sb.basis;
                invoice["iva" + key] = sb.tax;
                invoice["rec" + key] = sb.surcharge;
            }
            invoice["suma"] = sale.totals.sum;
            invoice["bruto"] = sale.totals.gross;
            invoice["base"] = sale.totals.basis;
            invoice["iva"] = sale.totals.tax;
            invoice["tota"] = sale.totals.total;
            invoice["retencion"] = sale.totals.retention;

            invoice["document_url"] = docPaths.webPath;
            invoice["server_path"] = docPaths.serverPath;

            // The invoice row gets the totals and both paths, while the caller receives only
            // document_url.
            dbData.db2.UpdateId(Server.schema.tables["invoices"], sale.id, invoice);

            return result;
        }
    }
}
