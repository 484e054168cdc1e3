/*
 * Loads, saves, prints and deletes supplier delivery notes. GetIdInternal builds a Purchase from
 * the note row, its provider, point of sale, storeroom and the lines linked by note_id, then
 * recomputes the totals. SetInternal computes totals, writes the note row and hands the lines to
 * SetArticlesPurchased, which saves them and moves stock by the change in each count.
 * GetDocumentInternal writes the PDF and stores its path and totals on the row. DeleteIdInternal
 * takes back each line's stock before removing the lines and the note, and AdjustArticleStock
 * throws unless exactly one stock row matches the article and storeroom.
 */
using POSLib;
using System;

namespace POSSvr
{
    /// <summary>
    /// Supplier delivery notes. Saving stores lines and adds stock.
    /// </summary>
    class BasePurchaseNotesDB : BasePurchasesDB
    {
        protected override DbItem GetIdInternal(object id, string columns, DbItem options = null)
        {
            // Any column list other than "*" returns the plain row, with no Purchase, lines or
            // totals built.
            if (columns != "*")
                return Server.db["purchase_notes"].GetId(id, columns);
            Purchase result = new Purchase("purchase_note", id);
            result.Merge(Server.db["purchase_notes"].GetId(id, columns, options));
            // note_id is set from the id so the lines query below can filter on its string form.
            result.note_id = id;
            result.provider = Server.db["providers"].GetId(result.provider_id, "*");
            result.pos = Server.db["points_of_sales"].GetId(result.pos_id, "*");
            // Throws if the point of sale is missing.
            result.storeroom_id = result.pos["storeroom_id"];
            result.storeroom = Server.db["storerooms"].GetId(result.pos["storeroom_id"], "*");
            result.articles = Server.db["articles_purchased"].Get(new SearchOptions()
            {
                filters = new DbCondition[]
                {
                    new DbCondition()
                    {
                        field = "note_id",
                        op = "=",
                        value = result.note_id.ToString()
                    }
                }
            });
            // Line taxes are replaced by each article's current tax before totals run, so the
            // totals follow current taxes rather than the taxes stored on the lines.
            FillArticleTaxes(result);
            result.totals = new OperationTotals(result);
            // Totals were just set from the stored row, so passing true makes CheckTotal compare
            // the recomputed totals against the stored ones.
            result.ComputePartialsAndTotals(true);
            return result;
        }

        /// <summary>
        /// Totals are computed before extraction so the note row carries them. A non-null id means
        /// an update, which drops removed lines.
        /// </summary>
        protected override DbItem SetInternal(ref object id, DbItem data, DbItem options = null)
        {
            Purchase purchase = (Purchase)data;
            if (!purchase.date.HasValue)
                purchase.date = DateTime.Now;
            // With true, CheckTotal runs only when the incoming purchase already carries totals,
            // and otherwise the totals are simply built.
            purchase.ComputePartialsAndTotals(true);
            DbItem result = purchase.ExtractItemOfType("purchase_notes", purchase.IsInserting());
            // An update is detected by a non-null id here. A null id inserts, and Set fills id
            // with the new key.
            if (id != null)
            {
                this.CheckDeletedArticles(purchase.articles, "articles_purchased", "note_id", id, "article_purchased_id");
            }
            this.SetAdditionalNoteFields(purchase,result);
            result.Merge(Server.db["purchase_notes"].Set(ref id, result, options));
            // Lines are saved after the note so they get its id. invoice_id stays null until
            // billing.
            this.SetArticlesPurchased(result["id"], null, purchase);
            return result;
        }

        /// <summary>
        /// Writes the note PDF and stores its path together with the totals.
        /// </summary>
        protected override DbItem GetDocumentInternal(DbItem item)
        {
            DbItem response = new DbItem();
            Purchase note = (Purchase)item;
            // Spaces in the translated operation type become underscores, and true places the file
            // under the purchases folder.
            DocPaths paths = GenerateDocPaths(Translator.Translate(note.operation_type).Replace( ' ', '_' ) + "_" + Translator.Translate(note.document_type), note.code, true);

            if ( note.document_type == "ticket_doc" )
            {
                BasePdf.GenerateTicket( paths, Server.enterprise, note );
            }
            else
            {
                BasePdf.GenerateNote( paths, Server.enterprise, note );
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
                    "document_type", note.document_type
                }
            };
            result[ "sum" ] = note.totals.sum;
            result[ "gross" ] = note.totals.gross;
            result[ "basis" ] = note.totals.basis;
            result[ "tax" ] = note.totals.tax;
            result[ "total" ] = note.totals.total;
            result[ "retention" ] = note.totals.retention;
            // The stored totals come from note.totals, so the item passed in must already have
            // computed totals.
            mainDb.UpdateId(table, note.id, result);
            return response;
        }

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
        /// Stock is reversed with the note's storeroom_id before the lines and the note are
        /// deleted. This throws if the note is missing.
        /// </summary>
        protected override long DeleteIdInternal(object id, DbItem options = null)
        {
            // The full "*" read supplies the storeroom_id that the stock reversal below uses.
            DbItem note = this.GetId(id, "*");
            DbItems articles = Server.db["articles_purchased"].Get( new SearchOptions()
            {
                filters = new DbCondition[] {
                    new DbCondition()
                    {
                        field = "note_id",
                        op = "=",
                        value = id
                    }
                }
            } );
            foreach (DbItem item in articles.items )
            {
                // A negated count takes back what the note added. For example, a line with count 4
                // subtracts 4. A missing or duplicated stock row throws, and any earlier lines
                // stay adjusted.
                AdjustArticleStock(item["article_id"], note["storeroom_id"], -(decimal)item["count"]);
            }
            Server.db["articles_purchased"].Delete( new SearchOptions()
            {
                filters = new DbCondition[] {
                    new DbCondition()
                    {
                        field = "note_id",
                        op = "=",
                        value = id
                    }
                }
            } );
            // The note row is removed last, after its lines and their stock have been handled.
            return mainDb.DeleteId(table, id, options);
        }
    }
}
