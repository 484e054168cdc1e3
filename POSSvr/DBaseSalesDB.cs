/*
 * Records point-of-sale sales in the dBase-style tables and removes them again, keeping article
 * stock, ordered quantities, payments and cash rows in step with each sale. SetInternal sends new
 * sales and refunds to InsertInternal and existing notes to UpdateIdInternal, which deletes the
 * stored sale and inserts it again. InsertInternal either bills a comma list of existing notes
 * into one invoice through MakeBilling, or writes a new note (and invoice, when the sale has an
 * invoice number) through InsertInternalDetail. New note and invoice numbers come from GetNumNote
 * and GetNumInvoice, which take the highest stored number plus one and then skip numbers already
 * in use. DeleteInternal reverses the stock and served-order changes a note made before removing
 * its rows, and a failed insert calls it or DeleteBilling to undo partial writes before Rollback.
 * Most reads and writes go through dbData.db2, a few through dbData.db, and table names come from
 * Server.schema.tables.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data;
using System.Linq;
using Nancy;
using Newtonsoft.Json.Linq;
using POSLib;

namespace POSSvr
{
    /// <summary>
    /// Sales module over the dBase tables; it overrides the BaseSalesDB insert, update and delete
    /// hooks and the served-quantity handling for ordered articles.
    /// </summary>
    class DBaseSalesDB : BaseSalesDB, IBaseDbModule
    {
        public DBaseSalesDB() : base()
        {

        }

        ~DBaseSalesDB()
        {
        }

        /// <summary>
        /// Builds the Sale from the request through SaleFactory; the Sale created first is only a
        /// placeholder that the factory result replaces, and any factory error is rethrown with the
        /// same message and the original as inner exception.
        /// </summary>
        public override DbItem CreateItem(INancyModule module)
        {
            Sale item = new Sale();

            try
            {
                item = SaleFactory.CreateSale(module);
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message, ex);
            }

            return item;
        }

        protected override DbItem SetInternal(ref object id, DbItem itemData, DbItem options = null)
        {
            // The && binds tighter than ||, so this is a refund, or a sale with neither note_id
            // nor invoice_id; both go to a fresh insert, and a refund never overwrites the note it
            // refunds. Any other sale carries an existing number and is replaced through
            // UpdateIdInternal.
            if ((string)itemData["operation_type"] == "refund" || itemData["note_id"] == null && itemData["invoice_id"] == null)
            {
                return InsertInternal(itemData, options);
            }
            else
            {
                return UpdateIdInternal(id, itemData, options);
            }
        }

        /// <summary>
        /// An update is a delete of the stored note followed by a new insert of the whole sale, so
        /// stock and served quantities are first reversed and then applied again.
        /// </summary>
        protected override DbItem UpdateIdInternal(object id, DbItem itemData, DbItem options = null)
        {
            Server.Debug.WriteLine("BaseSalesDB: Update: " + System.Environment.NewLine + itemData.ToFormatedString());
            DbItem res = new DbItem();
            DbItem deleteSearch = new DbItem();
            // The search carries the keys DeleteInternal reads: note_id to find the sold lines,
            // storeroom_id and client_id to give stock back, and updating so the order action log
            // rows are kept.
            deleteSearch["note_id"] = itemData["note_id"];
            deleteSearch["invoice_id"] = itemData["invoice_id"];
            deleteSearch["storeroom_id"] = itemData["storeroom_id"];
            deleteSearch["client_id"] = itemData["client_id"];
            deleteSearch["updating"] = true;
            // A note that already has an invoice number (anything other than null, empty or "0")
            // is refused, so an invoiced sale cannot be rebuilt here.
            if (deleteSearch["invoice_id"] != null && deleteSearch["invoice_id"].ToString() != "" && deleteSearch["invoice_id"].ToString() != "0") {
                throw new Exception("can_not_update_generated_invoice");
            }

            // A failing delete is logged and stops the update before the insert below.
            try {
                DeleteInternal(new SearchOptions(deleteSearch));
            }
            catch (Exception ex) {
                Server.Debug.WriteException("BaseSalesDB: Update: DeleteInternal exception.", ex);
                throw new Exception(ex.Message, ex);
            }
            
            // Runs only after the delete has succeeded; the insert receives the same itemData, so
            // the existing note and invoice numbers are reused rather than newly allocated.
            res = InsertInternal(itemData, options);

            Server.Debug.WriteLine("BaseSalesDB: Update: exit.");
            
            return res;
        }

        protected override DbItem InsertInternal(DbItem itemData, DbItem options = null)
        {
            Server.Debug.WriteLine("DBaseSalesDB: Insert: " + System.Environment.NewLine + itemData.ToFormatedString());
            DbItem res = new DbItem();

            // itemData must really be a Sale; ComputePartialsAndTotals fills sale.totals and
            // sale.basis, which InsertInternalDetail and the client update below read.
            Sale sale = (Sale)itemData;
            sale.ComputePartialsAndTotals(true);

            bool isBilling = false;
            DbItem client = null;
            try
            {
                // The client row gives serie_id for numbering and the tax flags used by both
                // branches, so a missing client stops the insert inside the try and triggers the
                // cleanup below.
                client = dbData.db2.GetId(Server.schema.tables["clients"], sale.client_id, "*", null);
                // A notes value is the comma-separated list of note numbers to bill; isBilling
                // tells the catch block to undo with DeleteBilling instead of deleting a sale.
                if (itemData["notes"] != null) // Is invoicing
                {
                    isBilling = true;
                    sale.invoice_id = GetNumInvoice(client["serie_id"].ToString());
                    res = MakeBilling(sale.invoice_id, client, sale);
                    res["client"] = client;
                }
                else  // Is a sale note or invoice
                {
                    // A refund drops the numbers it arrived with; the old invoice number is only
                    // kept in the comment, and the checks below then give it a new note number
                    // and, being a refund, a new invoice number.
                    if (sale.operation_type == "refund")
                    {
                        sale.comment += " * " + Translator.Translate("Refund_of") + itemData["invoice_id"];
                        sale.invoice_id = null;
                        sale.note_id = null;
                    }

                    // Null, empty and "0" all count as no number; for example a note sale sent
                    // with note_id 0 gets the next free note number of the client's series.
                    if (sale.note_id == null || sale.note_id.ToString() == "" || sale.note_id.ToString() == "0")
                    {
                        sale.note_id = GetNumNote(client["serie_id"].ToString());
                    }
                    if (sale.invoice_id == null || sale.invoice_id.ToString() == "" || sale.invoice_id.ToString() == "0")
                    {
                        // Only invoice and refund sales receive an invoice number here; a plain
                        // note keeps invoice_id empty, which is what makes InsertInternalDetail
                        // treat it as a note.
                        if (sale.operation_type == "invoice" || sale.operation_type == "refund" )
                        {
                            sale.invoice_id = GetNumInvoice(client["serie_id"].ToString());
                        }
                    }
                    // Checked after numbering, so an unknown operation type throws only once
                    // numbers have been allocated; no number is stored at that point because
                    // nothing was inserted yet.
                    if(sale.operation_type == "note" || sale.operation_type == "invoice" || sale.operation_type == "refund")
                    {
                        res = InsertInternalDetail(client, sale);
                    }
                    else
                    {
                        throw new Exception("Unknown sale type: '" + itemData["operation_type"] + "'");
                    }

                    // Stores the last sale amount and time on the client; the previous sale date
                    // comes from last_sale_date when present, else the current time.
                    DbItem clientObj = new DbItem();
                    clientObj["canultven"] = sale.totals.total;
                    clientObj["fecultven"] = DateTime.Now;
                    clientObj["fechpasado"] = (client != null && client["last_sale_date"] != null)? client["last_sale_date"] : DateTime.Now;
                    dbData.db2.UpdateId(Server.schema.tables["clients"], itemData["client_id"].ToString(), clientObj);
                }
            }
            catch (Exception ex)
            {
                Server.Debug.WriteException("DBaseSalesDB: Insert: exception", ex);
                // Cleanup is best effort: an error while undoing is only logged, so the caller
                // always receives the original exception.
                if (isBilling)
                {
                    try
                    {
                        DeleteBilling(sale.invoice_id, client, itemData);
                    }
                    catch (Exception ex2)
                    {
                        Server.Debug.WriteException("DBaseSalesDB: Insert: exception deleting billing", ex2);
                    }
                }
                else
                {
                    try
                    {
                        // The delete search is built from the numbers assigned above so that
                        // DeleteInternal can find and reverse whatever part of the sale was
                        // already written.
                        res["note_id"] = sale.note_id;
                        res["invoice_id"] = sale.invoice_id;
                        res["storeroom_id"] = itemData["storeroom_id"];
                        res["client_id"] = itemData["client_id"];
                        Delete(new SearchOptions(res));
                    }
                    catch (Exception ex2)
                    {
                        Server.Debug.WriteException("DBaseSalesDB: Insert: exception deleting sale", ex2);
                    }
                }

                // Rollback runs after the explicit deletes, whichever cleanup path was taken.
                Rollback();
                throw new Exception(ex.Message, ex);
            }

            Server.Debug.WriteLine("DBaseSalesDB: Insert: exit.");
            return res;
        }

        /// <summary>
        /// Writes one note or invoice with its lines: for each article it lowers stock, inserts an
        /// articles_sold row and updates served order quantities, then inserts the notes row, any
        /// cash row and, for invoices, the invoices and payments rows. Returns id and code set to
        /// the note number for notes and to the invoice number otherwise.
        /// </summary>
        protected DbItem InsertInternalDetail(DbItem client, Sale sale)
        {
            DbItem rowJson = new DbItem();
            Server.Debug.WriteLine("DBaseSalesDB: InsertInternalDetail: enter.");

            CheckUserPrivileges(sale.articles);

            // Get POS object from id indicated in json
            // and add this properties in json
            // ex: storerooms id and desc (desalm.dbf)

            DbItem pos = dbData.db.GetId(Server.schema.tables["points_of_sales"], sale.pos_id, "*");
            DbItem dataNota = new DbItem();
            DbItem dataFact = new DbItem();

            // ----- Set Client data variables -----
            bool isIntraClient = (bool)client["intracom_client"];
            // recOrExentaOpt multiplies the surcharge rates later, so a client without surcharge
            // gets zero rates; recOrExenta is E for intra-community clients even when surcharge is
            // also set, S for surcharge only, N otherwise.
            int recOrExentaOpt = (bool)client["surcharge"]? 1 : 0;
            string recOrExenta = (bool)client["intracom_client"]? "E" : (bool)client["surcharge"]? "S" : "N";
            decimal retOpt = Convert.ToDecimal(client["retention100"] ?? (decimal)0);

            // client_id becomes the invoicing client when one is set, else the client itself; it
            // is written as refemaster on the note and as client_id on the invoice.
            client["client_id"] = client["invoicing_client_id"] != null? client["invoicing_client_id"] : client["id"];

            // ---------- Set sale data ----------
            rowJson["id"] = rowJson["code"] = rowJson["note_id"] = sale.note_id;
            // Any invoice number other than null or "0" makes this an invoice; the note is then
            // marked with marc 1 and the document discount and comment go to the invoice row
            // instead of the note row.
            bool isInvoice = sale.invoice_id != null && sale.invoice_id.ToString() != "0";
            if (isInvoice) { // If its an invoice
                dataNota["marc"] = 1;
                rowJson["id"] = rowJson["code"] = rowJson["invoice_id"] = sale.invoice_id;
                dataFact["des100"] = sale.discount100;
                dataFact["mens"] = sale.comment != null ? sale.comment : "";
            }
            else {
                dataNota["marc"] = 0;
                dataNota["des100"] = sale.discount100;
                dataNota["mens"] = sale.comment != null ? sale.comment : "";
            }

            Server.Debug.WriteLine("DBaseSalesDB: InsertInternal: sale.note_id: " + sale.note_id + " sale.invoice_id: " + sale.invoice_id);

            // Fix: sometimes POS sends app reading date time in wrong zone
            // so asumming that POS and API are in same zone is a user mistake
            // just use now date time all times whe not date is explicit
            DateTime slDate = DateTime.Now;
            if (sale.date.HasValue) {
                slDate = sale.date.Value;
            }
            dataNota["nufa"] = sale.invoice_id;         // numero de factura
            dataNota["nume"] = sale.note_id;            // número de nota
            dataNota["usu"] = pos["id"];            // punto de venta
            dataNota["usuariori"] = pos["id"];      // punto de venta també
            dataFact["usu"] = pos["id"];

            // Fill with pos data
            dataNota["refe"] = client["id"];           // id client
            dataNota["refemaster"] = client["client_id"];   // id client master

            dataNota["date"] = slDate;                 // data d'entrada
            // Time is stored as four digits HHmm, for example 09:05 becomes "0905"; semana joins
            // the two-digit year and the week number from PosUtils, and dise maps Sunday to 7 so
            // days run 1 to 7 from Monday.
            dataNota["time"] = slDate.Hour.ToString("00") + slDate.Minute.ToString("00");                 // hora d'entrada
            dataNota["semana"] = slDate.ToString("yy") + PosUtils.GetIso8601WeekOfYear(slDate);            // setmana
            dataNota["dise"] = (slDate.DayOfWeek == DayOfWeek.Sunday? 7 : (int)slDate.DayOfWeek).ToString();          // dia setmana
            dataNota["user_id"] = sale.user_id;            // vendedor
            dataNota["arras"] = sale.payment != null? sale.payment["payed_amount"] : 0;           // "a conte"
            dataNota["storeroom_id"] = pos["storeroom_id"].ToString();     // magatzem

            dataNota["fechaori"] = slDate;              // fecha pedido
            dataNota["horaori"] = slDate.Hour.ToString("00") + slDate.Minute.ToString("00");              // hora pedido
            dataNota["fechentre"] = slDate;           // fecha pedido
            // serie_id must be a boxed decimal for this cast, otherwise the insert fails.
            dataNota["serie"] = Decimal.ToInt32((Decimal)client["serie_id"]);          // serie

            dataNota["document_type"] = sale.document_type;   // document_type: ticket/invoice

            // Index modified articles to update ordered articles once all modifications are stored
            HashSet<string> modifiedOrderIds = new HashSet<string>();

            // Iterate on each article
            List<DbItem> orderedMoviData = new List<DbItem>(); // List to store every 'insert sales' sentences.
            // Runs before any article is written, so the order checks in CheckOrderedArticles
            // happen before stock or sold lines change for this sale.
            CheckOrderedArticles(sale.note_id, sale.invoice_id, sale.user_id, sale.articles);
            foreach (DbItem article in sale.articles.items)
            {
                // Stock is lowered before the line is written, and the returned row supplies the
                // stock and price values copied into the sold line below.
                DbItem stockData = UpdateArticleStock(client["id"].ToString(), pos["storeroom_id"].ToString(), article);
                
                this.ComputeArticleTotals(article, sale.client);

                DbItem moviData = new DbItem();

                // ========= aplicar IVA intracomunitario =========
                if (isIntraClient)
                {
                    // Intra-community clients get tax index 3 for every line; the index is applied
                    // after ComputeArticleTotals, so it changes which base column the line amount
                    // goes into.
                    article["tax_id"] = 3; // se aplica el iva 0
                }

                string taxIndex = article["tax_id"].ToString();
                moviData["note_id"] = sale.note_id;                      // nota que generó el apunte
                moviData["user_id"] = dataNota["user_id"];
                moviData["storeroom_id"] = dataNota["storeroom_id"];
                moviData["serie_id"] = Decimal.ToInt32((Decimal)client["serie_id"]);
                moviData["article_id"] = article["article_id"];        // artículo
                moviData["order_id"] = article["order_id"];
                moviData["fam_id"] = article["fam_id"];                 // familia
                moviData["client_id"] = dataNota["refemaster"];           // cliente
                moviData["pos_id"] = pos["id"];                        // punto de venta
                moviData["refe"] = dataNota["refe"];                    // cliente
                moviData["comment"] = article["comment"];              // comentario
                moviData["count"] = article["count"];                  // Total
                moviData["price"] = article["price"];                  // preu
                moviData["price_forced"] = article["price_forced"];    // Price forced by user
                moviData["cost_price"] = article["cost_price"];         // Cost price
                moviData["discount100"] = article["discount100"] != null? article["discount100"] : (decimal)0;
                // The line basis goes into the column named after its tax index, for example
                // tax_id 2 fills base2, and is also copied to the plain basis column.
                moviData["base" + taxIndex] = article["basis"];                               // Base 1
                moviData["basis"] = moviData["base" + taxIndex];                              // Base
                moviData["tax_id"] = taxIndex;                                        // Tax index to select between iva1-6
                moviData["tax"] = article["tax"];                                    // Taxes
                moviData["reca"] = recOrExenta;                             // Surcharge
                moviData["surcharge"] = article["surcharge"];                         // Surcharge
                moviData["total"] = article["total"];                                // Total with taxes and surcharge
                moviData["tarifa_1"] = (decimal)(article["price"]);             // preu sense IVA
                moviData["rate_id"] = client["rate_id"];                       // tarifa
                moviData["pretarapli"] = (decimal)(article["price"]);           // preu
                moviData["date"] = dataNota["date"];                 // Data d'entrada
                moviData["time"] = dataNota["time"];                 // Hora d'entrada
                moviData["semana"] = dataNota["semana"];             // semana any
                moviData["dise"] = dataNota["dise"];                 // dia semana
                moviData["code"] = article["code"];      // Codi d'article
                moviData["codibis"] = article["codibis"];// Codi d'article alternatiu
                moviData["name"] = article["name"];      // Nom d'article en català
                moviData["barras"] = article["barra1"];  // Codi barres
                moviData["stock"] = stockData["stock"];
                moviData["ponde"] = stockData["prec_ponde"];
                moviData["proact"] = stockData["proult"];
                moviData["refeph"] = stockData["refeph"];

                // Let's start filling null fields if no reference exists null columns
                moviData["marc"] = (isInvoice ? 1 : 0);                          // Has a invoice
                // 1899-12-30 is written as the empty value for these date columns, which
                // insertAllFields would otherwise leave unset.
                moviData["ftranspor"] = moviData["fcof"] = new DateTime(1899, 12, 30); // Date invalid

                InsertArticle(moviData);
                orderedMoviData.Add(moviData);

                // Served quantities are updated per line, but each order id is collected once so
                // UpdatePendingArticlesInOrder runs a single time per order after all lines are
                // stored.
                if (!DbItem.IsEmpty(article["order_id"]))
                {
                    string modifiedOrderId = UpdateArticleOrdered(sale.note_id, sale.invoice_id, sale.user_id, article, false);
                    modifiedOrderIds.Add(modifiedOrderId);
                }
                
                // The note's dto is overwritten on each pass, so for a note it ends as the
                // discount of the last article; for an invoice it stays 0 and the discount lives
                // on the invoice row.
                if (isInvoice)
                {
                    dataNota["dto"] = 0;
                    dataNota["des100"] = 0;
                }
                else
                {
                    dataNota["dto"] = article["discount"];
                }
            }

            // Output values to manipulate article in bills or notes
            dataNota["bruto"] = sale.totals.gross;   // Total bruto

            // For each pass the loop counter is replaced by the id of the cached tax, so the base,
            // iva and rec columns are named by tax id and the next pass starts after that id;
            // missing basis entries write zeros through an empty SaleBasis.
            for (int t = 1; t <= 6; t++)
            {
                var taxObj = TaxesCache.GetTax(t.ToString());
                t = Convert.ToInt32(taxObj["id"]); // Only numeric ordered values allowed
                SaleBasis sb = sale.basis[t.ToString()] ?? new SaleBasis();
                dataNota["base"+t] = sb.basis;  // Base 1
                dataNota["iva"+t] = sb.tax;     // Taxes 1
                dataNota["rec"+t] = sb.surcharge;    // Surcharge 1
                if (isInvoice) {
                    dataFact["base"+t] = sb.basis;
                    dataFact["suma"+t] = sb.sum;
                    dataFact["iva"+t] = sb.tax;
                    dataFact["rec"+t] = sb.surcharge;
                    dataFact["dto"+t] = sb.discount;
                    // The surcharge rate comes from the trec columns of dbData.dat0 and is zeroed
                    // by recOrExentaOpt for clients without surcharge; the tax rate comes from the
                    // cached tax.
                    dataFact["rec10"+t] = recOrExentaOpt * (decimal)dbData.dat0["trec" + t];
                    dataFact["iva10"+t] = (decimal)taxObj["tax100"];
                }
            }

            // ------------------------
            // Start sale totals fields (base1, base2, iva1, iva2, rec1, rec2, etc.
            // -----------------------
            // Values for "notes" table sale.totals
            dataNota["basis"] = sale.totals.basis;     // Base total
            dataNota["rec"] = sale.totals.surcharge;       // Surcharge total
            dataNota["iva"] = sale.totals.tax;       // Tax total
            dataNota["retencion"] = sale.totals.retention; // Retention total
            dataNota["tota"] = sale.totals.total;   // Total 
            dataNota["rete"] = retOpt;

            // coefiva is total over basis, for example basis 100 and total 121 give 1.21; a zero
            // basis gives 0 instead of a division by zero.
            dataNota["coefiva"] = (decimal)dataNota["basis"] == 0? 0 : (decimal)dataNota["tota"] / (decimal)dataNota["basis"];

            // Insert sale record
            dbData.db2.Insert(Server.schema.tables["notes"], dataNota, new DbItem { ["insertAllFields"] = true});

            // Insert record to cash table related to POS
            if (sale.operation_type == "refund")
            {
                DbItem cashData = new DbItem();
                cashData["tipo"] = 9;
                cashData["subtipo"] = 2;
                cashData["sale_id"] = dataNota["nufa"];
                cashData["type"] = "AB";
                cashData["given_amount"] = 0;
                cashData["payed_amount"] = sale.totals.total;
                cashData["user_id"] = sale.user_id;
                cashData["usu"] = pos["id"];
                cashData["fecha"] = slDate;
                dbData.db2.Insert(Server.schema.tables["cash"], cashData, new DbItem { ["insertAllFields"] = true });
            }
            else if (sale.payment != null && sale.payment["payed_amount"] != null && (decimal)sale.payment["payed_amount"] != 0)
            {
                DbItem cashData = new DbItem();
                cashData["tipo"] = 9;
                cashData["subtipo"] = 1;
                cashData["sale_id"] = dataNota["nufa"];
                cashData["type"] = sale.payment["type"];
                cashData["given_amount"] = sale.payment["given_amount"];
                cashData["payed_amount"] = sale.payment["payed_amount"];
                cashData["user_id"] = sale.user_id;
                cashData["usu"] = pos["id"];
                cashData["fecha"] = slDate;
                dbData.db2.Insert(Server.schema.tables["cash"], cashData, new DbItem { ["insertAllFields"] = true });
            }

            if (isInvoice)
            {
                // valores para la factura
                dataFact["nufa"] = dataNota["nufa"];   // numero de nota
                dataFact["refe"] = dataNota["refe"];   // id client

                dataFact["date"] = dataNota["date"];       // data d'entrada
                dataFact["time"] = dataNota["time"]; // hora d'entrada
                dataFact["bruto"] = sale.totals.gross;
                dataFact["dto"] = sale.totals.discount;
                dataFact["suma"] = sale.totals.sum;
                dataFact["basis"] = sale.totals.basis;     // Base
                dataFact["rec"] = sale.totals.surcharge;       // Surcharge
                dataFact["iva"] = sale.totals.tax;       // Tax
                dataFact["retencion"] = sale.totals.retention; // Retention
                dataFact["tota"] = sale.totals.total;   // Total 
                dataFact["semana"] = dataNota["semana"]; // setmana
                dataFact["rete"] = retOpt;
                dataFact["reca"] = recOrExenta;
                dataFact["camdiv"] = 1;
                dataFact["serie"] = Decimal.ToInt32((Decimal)client["serie_id"]);
                dataFact["arras"] = dataNota["arras"];           // "a conte"
                dataFact["coefiva"] = (decimal)dataFact["basis"] == 0 ? 0 : (decimal)dataFact["tota"] / (decimal)dataFact["basis"];
                dataFact["client_id"] = client["client_id"];
                dataFact["user_id"] = sale.user_id;
                dataFact["vto1"] = dataFact["fechentre"] = slDate;
                // All these due and period dates are set to the 1899-12-30 empty date; only vto1
                // and fechentre carry the sale date.
                dataFact["vto2"] = dataFact["vto2"] = dataFact["vto2"] = dataFact["vto3"] = dataFact["vto4"] =
                    dataFact["vto5"] = dataFact["vto6"] = dataFact["vto7"] = dataFact["vto8"] = dataFact["vto9"] =
                    dataFact["vto10"] = dataFact["vto11"] = dataFact["vto12"] = dataFact["fini"] = dataFact["ffin"] =
                    dataFact["fechpasado"] = dataFact["fcpasconta"] = new DateTime(1899, 12, 30); // Date invalid
                dataFact["pes1"] = dataFact["tota"];
                dataFact["pobl"] = 1;
                // A refund invoice is stored with document_type refund whatever document type the
                // sale carried.
                dataFact["document_type"] = sale.operation_type == "refund" ? "refund" : sale.document_type;

                var rdo = dbData.db2.Insert(Server.schema.tables["invoices"], dataFact, new DbItem { ["insertAllFields"] = true });
                
                // Every invoice gets one payment row for its total, with the paid amount taken
                // from sale.payment or 0 when none was sent.
                object InsId = InsertPayment(dataNota["nume"].ToString(), dataNota["nufa"].ToString(), client["id"].ToString(), Convert.ToDecimal(dataFact["tota"]), 
                                                                                            sale.payment != null? (decimal)sale.payment["payed_amount"] : (decimal)0, 
                                                                                            Convert.ToDecimal(dataFact["coefiva"]), client["serie_id"].ToString(), 
                                                                                            dataNota["user_id"].ToString(), pos["id"].ToString(), null, slDate);
            }

            foreach (string orderId in modifiedOrderIds)
            { 
                UpdatePendingArticlesInOrder(orderId);
            }

            // A note returns its note number; invoices and refunds return their invoice number,
            // which must not be null here.
            string code = sale.operation_type == "note" ? sale.note_id.ToString() : sale.invoice_id.ToString();
            rowJson["id"] = rowJson["code"] = code;

            Server.Debug.WriteLine("DBaseSalesDB: InsertInternal: exit invoice: " + isInvoice.ToString() + " id:" + (isInvoice ? sale.invoice_id : sale.note_id));

            return rowJson;
        }

        /// <summary>
        /// Writes one articles_sold row with every field of moviData; the transaction, request and
        /// context parameters are not read.
        /// </summary>
        void InsertArticle(DbItem moviData, DbTransaction tr = null, Request request = null, NancyContext ctx = null)
        {
            Server.Debug.WriteLine("DBaseSalesDB: InsertArticle: enter.");
            // Insert article record data
            dbData.db2.Insert(Server.schema.tables["articles_sold"], moviData, new DbItem { ["insertAllFields"] = true });
            Server.Debug.WriteLine("DBaseSalesDB: InsertArticle: exit.");
        }

        /// <summary>
        /// Writes one payments row for an invoice. saldo is the amount still owed and cobr is 1
        /// only when nothing is owed, for example total 50 and paid 20 give saldo 30 and cobr 0;
        /// the payment date and POS fields are set only when something was paid.
        /// </summary>
        object InsertPayment(string noteId, string invoiceId, string clientId, decimal total, decimal payed, decimal taxCoef, string serieId, string userId, string posId, DbTransaction tr, DateTime date)
        {
            object rdo;
            DbItem data = new DbItem();
            data["nume"] = noteId;
            data["nufa"] = data["deve"] = invoiceId;
            data["refe"] = clientId;
            data["feve"] = data["fedi"] = data["fech"] = date;
            // Replaces the invoice number assigned to deve two lines above with the receipt text.
            data["deve"] = "Recibo factura " + invoiceId;
            data["cant1"] = total;
            data["cant2"] = payed;                       // If is a cash payment the entire total else 0
            data["saldo"] = total - payed;     // If is a cash payment then 0 else sale total
            data["pago1"] = payed;
            data["coefiva"] = taxCoef;
            data["cobr"] = (total - payed) == 0 ? 1 : 0; //1 -si , 0 - no
            data["vend"] = userId;                           // código de vendedor
            data["usu"] = posId;              // código de TPV
            data["serie"] = serieId;
            if (payed != 0)
            {
                data["fecp1"] = date;
                data["uspg1"] = posId;
            }

            rdo = dbData.db2.Insert(Server.schema.tables["payments"], data, new DbItem { ["insertAllFields"] = true });
            return rdo;
        }

        /// <summary>
        /// When the table is in the schema, copies every property of the dynamic object into a new
        /// JObject under its external column name; for any other table the input is returned
        /// unchanged.
        /// </summary>
        object ConvertToAlienNames(object dynData, string tableName)
        {
            if (Server.schema.tables.ContainsKey(tableName))
            {
                JObject newDyn = new JObject();
                DbTableSchema tableSchema = Server.schema.tables[tableName];
                foreach (dynamic item in (dynamic)dynData)
                {
                    newDyn[tableSchema.GetExternalColumn(item.Name)] = item.Value;
                }
                dynData = newDyn;
            }

            return dynData;
        }

        /// <summary>
        /// Lowers the stock column of one storeroom by the article count and returns the article
        /// row read back afterwards with stock set to that column. A negative count adds stock
        /// back, for example stock 10 with count -3 becomes 13, which DeleteInternal relies on to
        /// reverse a sale.
        /// </summary>
        DbItem UpdateArticleStock(string clientId, string alma, DbItem article, Request request = null, NancyContext ctx = null)
        {
            Server.Debug.WriteLine("DBaseSalesDB: UpdateArticleStock: enter.");
            var optStockPrice = new SearchOptions();
            // The storeroom id is part of the column name, so storeroom 2 reads exist2 under the
            // alias stock.
            optStockPrice.columns = "exist" + alma + " as stock, tarifa_1, prec_coste, prec_ponde, barra1, proult, refeph";
            optStockPrice.filters = new[] { new DbCondition { field = "numero", op = "=", value = article["article_id"] } };
            DbItems artDataSet = dbData.db2.Get(Server.schema.tables["articles"], optStockPrice);
            // Exactly one article row must match the article id; none or several throws before
            // anything is written.
            if (artDataSet.count != 1L)
            {
                string err = "UpdateArticleStock: error: invalid items count (" + artDataSet.count + ") while getting existences for article: " + article["code"];
                Server.Debug.WriteLine(err);
                throw new Exception(err);
            }

            DbItem artData = new DbItem();
            artData["codi"] = article["code"];
            artData["fecultven"] = DateTime.Now;
            artData["canultven"] = article["count"];
            artData["cliultven"] = clientId;
            artData["exist" + alma] = (decimal)artDataSet.items[0]["stock"] - decimal.Parse(article["count"].ToString());

            DbItem rdo2 = new DbItem { ["id"] = article["article_id"], ["updated"] = dbData.db2.UpdateId(Server.schema.tables["articles"], article["article_id"].ToString(), artData) };
            // An update that reports zero changed rows is treated as a failure so a sale never
            // continues with stock left unchanged.
            if ((long)rdo2["updated"] == 0L)
            {
                string err = "UpdateArticleStock: error: Update ARTI failed for " + artData.ToFormatedString();
                Server.Debug.WriteLine(err);
                throw new Exception(err);
            }

            DbItem stockData = dbData.db2.GetId(Server.schema.tables["articles"], article["article_id"].ToString(), "**");
            stockData["stock"] = stockData["exist" + alma];

            Server.Debug.WriteLine("DBaseSalesDB: UpdateArticleStock: exit.");
            return stockData;
        }

        /// <summary>
        /// Returns the next invoice number for a series. With an unknown series it is the highest
        /// nufa in fact.dbf plus one; with no invoices in the series it is the series base;
        /// otherwise it is the series maximum plus one, raised to the base if lower, then increased
        /// while that number already exists in facfin.dbf. For example maximum 120, base 100 and
        /// 121 taken gives 122.
        /// </summary>
        public decimal GetNumInvoice(string serie)
        {
            Server.Debug.WriteLine("DBaseSalesDB:GetNumInvoice: serie: " + serie);
            string sql = "select max(nufa) from fact.dbf";
            DbCommand cmd;
            DataAdapter adpt;
            DataSet ds;

            long serieBase = GetBaseSerie(serie);
            if (serieBase == -1)
            {
                cmd = dbData.db2.Command(sql);
                adpt = dbData.db2.DataAdapter(cmd);
                ds = new DataSet();
                adpt.Fill(ds);
                decimal rows = Decimal.Parse(ds.Tables[0].Rows[0][0].ToString()) + 1;
                Server.Debug.WriteLine("DBaseSalesDB:GetNumInvoice: serie not found, return biggest nufa: " + rows);
                return rows;
            }
            sql = "select max(nufa) from fact.dbf where serie = '" + (serie ?? "").Replace("'", "''") + "'";
            cmd = dbData.db2.Command(sql);
            adpt = dbData.db2.DataAdapter(cmd);
            ds = new DataSet();
            adpt.Fill(ds);
            if (ds.Tables[0].Rows.Count == 0 || ds.Tables[0].Rows[0][0].ToString() == "")
            {
                return serieBase;
            }
            else
            {
                Server.Debug.WriteLine("DBaseSalesDB:GetNumInvoice: parsing " + ds.Tables[0].Rows[0][0].ToString());
                decimal maxNufa = Decimal.Parse(ds.Tables[0].Rows[0][0].ToString()) + 1;
                if (maxNufa < serieBase) {
                    maxNufa = serieBase;
                }

                bool exists = true;
                // A failing existence query ends the loop and accepts the current number rather
                // than retrying.
                do
                {
                    sql = "select nufa from facfin.dbf where nufa = " + maxNufa;
                    cmd = dbData.db2.Command(sql);
                    try
                    {
                        object res = cmd.ExecuteScalar();
                        if (res == null)
                        {
                            exists = false;
                            Server.Debug.WriteLine("DBaseSalesDB:GetNumInvoice: id " + maxNufa + " not exists");
                        }
                        else
                        {
                            exists = true;
                            maxNufa++;
                            Server.Debug.WriteLine("DBaseSalesDB:GetNumInvoice: id " + maxNufa + " already exists ????");
                        }
                    }
                    catch (Exception ex)
                    {
                        Server.Debug.WriteException("DBaseSalesDB:GetNumInvoice: check existence exception", ex);
                        exists = false;
                    }
                } while (exists);

                Server.Debug.WriteLine("DBaseSalesDB:GetNumInvoice: returns " + maxNufa);
                return maxNufa;
            }
        }

        /// <summary>
        /// Same allocation as GetNumInvoice for note numbers, except that a candidate is skipped
        /// while it is present in either fact.dbf or movi.dbf.
        /// </summary>
        public decimal GetNumNote(string serie)
        {
            Server.Debug.WriteLine("DBaseSalesDB:GetNumNote: serie: " + serie);
            string sql = "select max(nume) from fact.dbf";
            DbCommand cmd;
            DataAdapter adpt;
            DataSet ds;

            long serieBase = GetBaseSerie(serie);
            if (serieBase == -1)
            {
                cmd = dbData.db2.Command(sql);
                adpt = dbData.db2.DataAdapter(cmd);
                ds = new DataSet();
                adpt.Fill(ds);
                decimal rows = Decimal.Parse(ds.Tables[0].Rows[0][0].ToString()) + 1;
                Server.Debug.WriteLine("DBaseSalesDB:GetNumNote: serie not found, return biggest nume: " + rows);
                return rows;
            }
            sql = "select max(nume) from fact.dbf where serie = '" + (serie ?? "").Replace("'", "''") + "'";
            cmd = dbData.db2.Command(sql);
            adpt = dbData.db2.DataAdapter(cmd);
            ds = new DataSet();
            adpt.Fill(ds);
            if (ds.Tables[0].Rows.Count == 0 || ds.Tables[0].Rows[0][0].ToString() == "")
            {
                return serieBase;
            }
            else
            {
                Server.Debug.WriteLine("DBaseSalesDB:GetNumNote: parsing " + ds.Tables[0].Rows[0][0].ToString());
                decimal maxNume = Decimal.Parse(ds.Tables[0].Rows[0][0].ToString()) + 1;
                if (maxNume < serieBase) {
                    maxNume = serieBase;
                }

                bool exists = true;
                do
                {
                    try
                    {
                        sql = "select nume from fact.dbf where nume = " + maxNume;
                        cmd = dbData.db2.Command(sql);
                        object res1 = cmd.ExecuteScalar();
                        sql = "select nume from movi.dbf where nume = " + maxNume;
                        cmd = dbData.db2.Command(sql);
                        object res2 = cmd.ExecuteScalar();
                        if (res1 == null && res2 == null)
                        {
                            exists = false;
                        }
                        else
                        {
                            if (res1 != null) Server.Debug.WriteLine("DBaseSalesDB:GetNumNote: id " + maxNume + " already exists on fact.dbf????");
                            if (res2 != null) Server.Debug.WriteLine("DBaseSalesDB:GetNumNote: id " + maxNume + " already exists on movi.dbf????");
                            exists = true;
                            maxNume++;
                        }
                    }
                    catch (Exception ex)
                    {
                        Server.Debug.WriteException("DBaseSalesDB:GetNumNote: check existence exception", ex);
                        exists = false;
                    }
                } while (exists);

                Server.Debug.WriteLine("DBaseSalesDB:GetNumNote: returns " + maxNume);
                return maxNume;
            }
        }

        /// <summary>
        /// Undoes a failed billing: every note in the comma list gets marc and nufa reset to 0 and
        /// the invoice row is deleted; the notes value must be a string.
        /// </summary>
        void DeleteBilling(object invoiceId, DbItem client, DbItem itemData)
        {

            string[] notesId = ((string)itemData["notes"]).Split(',');

            foreach (string noteId in notesId)
            {
                DbItem delItem = new DbItem();
                delItem["marc"] = 0;
                delItem["nufa"] = 0;
                dbData.db2.UpdateId(Server.schema.tables["notes"], noteId, delItem);
            }

            long rdo = dbData.db2.DeleteId(Server.schema.tables["invoices"], invoiceId.ToString());
        }

        // ****************************************************************
        // Facturar
        // ****************************************************************
        DbItem MakeBilling(object invoiceId, DbItem client, Sale sale)
        {
            Server.Debug.WriteLine("DBaseSalesDB: BillingNotes: invoiceId: " + invoiceId);
            DbItem rowJson = new DbItem();

            bool isIntraClient = (bool)client["intracom_client"];
            int recOrExentaOpt = (bool)client["surcharge"]? 1 : 0;
            string recOrExenta = (bool)client["intracom_client"]? "E" : (bool)client["surcharge"]? "S" : "N";
            // Here retention is converted to an integer, while InsertInternalDetail keeps it as a
            // decimal.
            int retOpt = Convert.ToInt32(client["retention100"] ?? 0);

            if (client["client_id"] == null) {
                client["client_id"] = client["refe"];
            }

            rowJson["id"] = invoiceId;
            rowJson["code"] = invoiceId;
            rowJson["invoice_id"] = invoiceId;

            // valores para la factura
            DbItem data = new DbItem();
            data["id"] = invoiceId; // Code
            data["date"] = sale.date;     // Fecha
            // With no sale date both parts are null and the concatenation gives an empty string,
            // and semana stays null.
            data["time"] = (sale.date != null? sale.date.Value.Hour.ToString("00") : null) + (sale.date != null? sale.date.Value.Minute.ToString("00") : null);  // hora
            data["semana"] = (sale.date != null? sale.date.Value.ToString("yy") + PosUtils.GetIso8601WeekOfYear(sale.date.Value) : null);// Semana de la factura
            data["client_id"] = client["invoicing_client_id"];  // código cliente
            data["user_id"] = sale.user_id;    // código vendedor
            data["refe"] = client["id"];    // código cliente
            data["pos_id"] = sale.pos_id;   // punto de venta
            data["rete"] = retOpt;  // retención
            data["arras"] = 0.0M;       // aa cuenta

            /// Notes to update with billing number
            string[] notesId = ((string)sale["notes"]).Split(',');

            foreach (string id in notesId)
            {
                DbItem rowNote = dbData.db2.GetId(Server.schema.tables["notes"], id, "**");
                rowNote["marc"] = 1;
                rowNote["invoice_id"] = invoiceId;

                dbData.db2.UpdateId(Server.schema.tables["notes"], id, rowNote);

                // The rate columns are rewritten on each note with the same dat0 values; they only
                // need at least one note to be set.
                for (int i = 1; i <= 6; i++)
                {
                    data["rec10" + i] = recOrExentaOpt * (decimal)dbData.dat0["trec" + i];
                    data["iva10" + i] = dbData.dat0["tiva" + i];
                }

                // arras adds up the amounts paid on account on each billed note, with a missing
                // value counted as 0.
                data["arras"] = (decimal)data["arras"] + (rowNote["arras"] != null ? (decimal)rowNote["arras"] : 0);
            }
            data["camdiv"] = 1;
            data["serie"] =  Decimal.ToInt32((Decimal)client["serie_id"]);
            data["reca"] = recOrExenta;
            data["client_id"] = client["id"];
            // Let's start filling null fields if no reference exists null columns
            data["vto1"] = data["fechentre"] = sale.date;
            data["vto2"] = data["vto3"] = data["vto4"] = data["vto5"] =
                data["vto6"] = data["vto7"] = data["vto8"] = data["vto9"] =
                data["vto10"] = data["vto11"] = data["vto12"] = data["fini"] = data["ffin"] =
                data["fechpasado"] = data["fcpasconta"] = new DateTime(1899, 12, 30); // Date invalid
            data["pobl"] = 1;

            // The header must exist before GetId below, which builds the invoice totals from the
            // rows now linked to this invoice number.
            dbData.db2.Insert(Server.schema.tables["invoices"], data, new DbItem { ["insertAllFields"] = true });

            // Get basis data from table to fill billing fields
            DbItem basisData = GetId(invoiceId.ToString(), "*");

            if (basisData != null)
            {
                Sale basisSale = (Sale)basisData;

                // Fill billing totals taking similar fields from Sale and making summation
                // of those taxs that have same value.
                foreach (KeyValuePair<string, SaleBasis> pair in basisSale.basis)
                {
                    var basis = pair.Value;
                    // Amounts with the same tax id are added into one column. The suma column
                    // accumulates the sum before the document discount, as on direct invoices.
                    data["base" + basis.tax_id] = (data["base" + basis.tax_id] == null ? 0M : (decimal)data["base" + basis.tax_id]) + basis.basis;
                    data["iva" + basis.tax_id] = (data["iva" + basis.tax_id] == null? 0M : (decimal)data["iva" + basis.tax_id]) + basis.tax;
                    data["rec" + basis.tax_id] = (data["rec" + basis.tax_id] == null? 0M : (decimal)data["rec" + basis.tax_id]) + basis.surcharge;
                    data["suma" + basis.tax_id] = (data["suma" + basis.tax_id] == null ? 0M : (decimal)data["suma" + basis.tax_id]) + basis.sum;
                }

                // Fill totals filed
                data["gross"] = basisSale.totals.gross;
                data["sum"] = basisSale.totals.sum;
                data["basis"] = basisSale.totals.basis;
                data["tax"] = basisSale.totals.tax;
                data["surcharge"] = basisSale.totals.surcharge;
                data["retention"] = basisSale.totals.retention;
                data["discount"] = basisSale.totals.discount;
                data["total"] = basisSale.totals.total;
                // Unlike the notes path, coefiva is 0 whenever the basis is zero or negative.
                data["coefiva"] = basisSale.totals.basis > 0 ? basisSale.totals.total / basisSale.totals.basis : 0;
                data["pes1"] = basisSale.totals.total;

                long updated = dbData.db2.UpdateId(Server.schema.tables["invoices"], invoiceId.ToString(), data);
            }
            else
            {
                throw new Exception("Can not get billing invoice with id '" + invoiceId + "' from db");
            }

            return rowJson;
        }

        /// <summary>
        /// For the notes table a row whose invoice_id is not 0 cannot be deleted; other tables are
        /// deleted directly through mainDb.
        /// </summary>
        protected override long DeleteIdInternal(object id, DbItem options = null)
        {
            if (table.name == "notes")
            {
                DbItem item = mainDb.GetId(table, id, "*");
                if ((decimal)item["invoice_id"] != 0) {
                    throw new Exception("can_not_delete_invoiced_note");
                }
            }

            return mainDb.DeleteId(table, id, options);
        }

        /// <summary>
        /// Removes a sale described by the search values. With a note_id it gives stock back,
        /// deletes the sold lines and subtracts served order quantities; with a non-empty, non-zero
        /// invoice_id it also deletes payments, cash rows, the invoice and the note; with only
        /// note_id it deletes the note. It throws when neither applies and returns 1 otherwise.
        /// </summary>
        protected override long DeleteInternal(SearchOptions itemData, DbItem options = null)
        {
            bool deleted = false;

            // Is this a delete note?
            if (!itemData.searchObject.ContainsKey("note_id"))
            {
                // Without a note_id key the invoice_id value is used as the id of a notes row, and
                // the delete is refused if that row has a non-zero invoice_id.
                DbItem item = dbData.db2.GetId(Server.schema.tables["notes"], itemData.searchObject["invoice_id"].ToString(), "nume");

                // Can we delete a billed note ?. Throw an exception if attempting to do so.
                if ((decimal)item["invoice_id"] != 0) {
                    throw new Exception("can_not_delete_invoiced_note");
                }
            }

            if (itemData.searchObject["note_id"] != null)
            {
                DbItems gtData = dbData.db2.Get(Server.schema.tables["articles_sold"], new SearchOptions {
                    filters = new[] { new DbCondition { field = "nume", op="=", value=itemData.searchObject["note_id"].ToString()} }
                });
                foreach (DbItem gtRow in gtData.items)
                {
                    // Negating the sold count makes UpdateArticleStock add the quantity back, for
                    // example a sold count of 3 raises stock by 3.
                    gtRow["count"] = (decimal)gtRow["count"] * -1;
                    var gtRowStock = UpdateArticleStock(itemData.searchObject["client_id"].ToString(), itemData.searchObject["storeroom_id"].ToString(), gtRow);
                }
                dbData.db2.Delete(Server.schema.tables["articles_sold"], new SearchOptions(new DbItem { ["note_id"] = itemData.searchObject["note_id"] }), options);

                // Sale articles not allways comes from an order, so this check can be skipped
                DbItems resData = dbData.db.Get(Server.schema.tables["articles_ordered_action"], new SearchOptions {
                    columns = "id, article_ordered_id, served",
                    filters = new[] { new DbCondition { field = "note_id", op="=", value=itemData.searchObject["note_id"]} }
                });
                if (resData.count > 0)
                {
                    foreach (DbItem resRow in resData.items)
                    {
                        var artOrder = dbData.db2.GetId(Server.schema.tables["articles_ordered"], resRow["article_ordered_id"].ToString(), "served");
                        if (artOrder != null)
                        {
                            // Each action row's served amount is taken back from the ordered
                            // article, returning it to pending.
                            long rdo = dbData.db2.UpdateId(Server.schema.tables["articles_ordered"], resRow["article_ordered_id"].ToString(),
                                                    new DbItem { ["served"] = (decimal)artOrder["served"] - (decimal)resRow["served"] });

                            // Keep the order action log when updating
                            if (itemData.searchObject["updating"] == null || !(bool)itemData.searchObject["updating"])
                            {
                                rdo = dbData.db.DeleteId(Server.schema.tables["articles_ordered_action"], resRow["id"].ToString());
                            }
                        }
                        else
                        {
                            Server.Debug.WriteLine("WARNING::: DBaseSalesDB:Delete: can not found articles_ordered " + resRow["article_ordered_id"]);
                        }
                    }
                }
            }

            object iid = itemData.searchObject.ContainsKey("invoice_id") && itemData.searchObject["invoice_id"].ToString() != "" && itemData.searchObject["invoice_id"].ToString() != "0" ? itemData.searchObject["invoice_id"] : null;
            if (iid != null)
            {
                long rdo = 0;

                // If there isn't note_id from the search, try gitting it from notes table using invoice_id
                if (!itemData.searchObject.ContainsKey("note_id"))
                {
                    // A delete by invoice alone finds its note number through the notes row with
                    // the invoice id, so the note is deleted as well.
                    DbItem notes = dbData.db2.GetId(Server.schema.tables["notes"], itemData.searchObject["invoice_id"].ToString(), "nume");
                    itemData.searchObject["note_id"] = notes["nume"];
                }

                 // Delete payment
                rdo = dbData.db2.Delete(Server.schema.tables["payments"], new SearchOptions(
                    new DbItem { ["nufa"] = itemData.searchObject["invoice_id"] }), options);
                // Delete payment
                rdo = dbData.db2.Delete(Server.schema.tables["cash"], new SearchOptions(
                    new DbItem { ["sale_id"] = itemData.searchObject["invoice_id"], ["tipo"] = 9 }), options);


                // Delete invoice and note
                rdo = dbData.db2.DeleteId(Server.schema.tables["invoices"], itemData.searchObject["invoice_id"].ToString(), options);
                rdo = dbData.db2.DeleteId(Server.schema.tables["notes"], itemData.searchObject["note_id"].ToString(), options);
                deleted = true;
            }
            else if(itemData.searchObject.ContainsKey("note_id"))
            {
                // Delete only a note.
                dbData.db2.DeleteId(Server.schema.tables["notes"], itemData.searchObject["note_id"].ToString(), options);
                deleted = true;
            }

            if (!deleted) throw new Exception("DBaseSalesDB: Delete: no valid id found");

            return 1;
        }

        /// <summary>
        /// Applies an article line to its ordered article and returns the order id, or an empty
        /// string when the line has no order. With check set it only validates; otherwise it
        /// updates articles_ordered and, for orders with a non-zero count, logs the served amount
        /// in articles_ordered_action.
        /// </summary>
        protected override string UpdateArticleOrdered(object noteId, object invoiceId, object userId, DbItem article, bool check) 
        {
            if (article["order_id"].ToString() == "") return "";

            // If this article has a reference to an article ordered update
            // the quantity served on the article ordered. 
            var sOrders = Server.db["articles_ordered"].Get(new SearchOptions(
                            new DbItem { ["order_id"] = article["order_id"].ToString(), ["article_id"] = article["article_id"].ToString() }));
            // The order and article pair must match exactly one ordered article; none or several
            // throws with the translated message and the article name.
            if (sOrders.count == 0) {
                throw new Exception(Translator.Translate("article_order_not_found") + article["name"] + "(id:" + article["article_id"] + ") : order_id " + article["order_id"]);
            }
            if (sOrders.count > 1) {
                throw new Exception(Translator.Translate("multiple_articles_ordered_found") + article["name"] + "(id:" + article["article_id"] + ") : order_id " + article["order_id"]);
            }

            // Get order object
            var sOrder = sOrders.items[0];

            // An ordered article with count 0 takes the whole line count as ordered and served,
            // leaving nothing pending, and no action row is logged.
            if ((decimal)sOrder["count"] == 0)
            {
                if (!check) {
                    Server.db["articles_ordered"].UpdateId(sOrder["article_ordered_id"].ToString(),
                        new DbItem { ["cant"] = (decimal)article["count"], ["served"] = (decimal)article["count"],
                                     ["cantaserv"] = (decimal)article["count"], ["cantorig"] = (decimal)article["count"],
                                     ["cantadeja"] = 0, ["vencom"] = "E"
                                    });
                }
                return article["order_id"].ToString();
            }

            // Get the count of former served from articles_ordered_action table
            // and the count already served by this note or invoice
            decimal servedActionCount = 0;
            var servedSearch = new SearchOptions(new DbItem { ["article_ordered_id"] = sOrder["article_ordered_id"] });
            servedSearch.columns = "sum(served) as servedCount";
            var sActions = Server.db["articles_ordered_action"].Get(servedSearch);
            if (sActions.count > 0 && !(sActions.items[0]["servedCount"] is System.DBNull))
            {
                servedActionCount = Convert.ToDecimal(sActions.items[0]["servedCount"]);
            }

            // The same sum query is narrowed to this invoice, or to this note when there is no
            // invoice number, giving what this document already served.
            decimal servedNoteInvoice = 0;
            if (invoiceId != null && invoiceId.ToString() != "" && invoiceId.ToString() != "0")
                servedSearch.searchObject["invoice_id"] = invoiceId;
            else
                servedSearch.searchObject["note_id"] = noteId;

            sActions = Server.db["articles_ordered_action"].Get(servedSearch);
            if (sActions.count > 0 && !(sActions.items[0]["servedCount"] is System.DBNull))
            {
                servedNoteInvoice = Convert.ToDecimal(sActions.items[0]["servedCount"]);
            }

            decimal servedAmount = (decimal)article["count"];
            // servedRequest is only the extra amount beyond what this document served before, for
            // example a line of 5 on a note that already served 2 logs 3.
            decimal servedRequest = servedAmount - servedNoteInvoice;
            decimal maxAmount = (decimal)sOrder["count"] - (decimal)sOrder["served"];

            // The line must fit in what is still pending, for example ordered 10 and served 4
            // allow at most 6.
            if (servedAmount > maxAmount)
            {
                throw new Exception(Translator.Translate("article_order_served_amount_bellow_zero") + sOrder["name"] +
                            " -> " + Translator.Translate("amount_ordered") + ": " + (decimal)sOrder["count"] +
                            " " + Translator.Translate("amount_served") + ": " + (decimal)sOrder["served"] +
                            " " + Translator.Translate("amount_requested") + ": " + servedRequest);
            }

            if (check)
            {
                return article["order_id"].ToString();
            }

            // Update articles_ordered served quantity
            Server.db["articles_ordered"].UpdateId(sOrder["article_ordered_id"].ToString(),
                new DbItem { ["cant"] = maxAmount - servedAmount, ["served"] = (decimal)sOrder["served"] + servedAmount, ["cantaserv"] = servedAmount,
                            ["cantadeja"] = maxAmount - servedAmount, ["vencom"] = "E"
                            });

            // Register order service action on log table
            var servedAction = new DbItem { ["article_ordered_id"] = sOrder["article_ordered_id"],
                                            ["article_id"] = article["article_id"],
                                            ["order_id"] = article["order_id"]
                };
            // A note or invoice number of "0" is logged as null, so the action row keeps only the
            // document that really exists.
            servedAction["note_id"] = (noteId == null || noteId.ToString() == "0") ? null : noteId;
            servedAction["invoice_id"] = (invoiceId == null || invoiceId.ToString() == "0") ? null : invoiceId;
            servedAction["user_id"] = userId;
            servedAction["served"] = servedRequest;

            var sInfo = Server.db["articles_ordered_action"].Insert(servedAction);

            return article["order_id"].ToString();
        }
    }
}
