/*
 * Reads notes from a dBase store through dbData.db2 and turns them into Sale objects, list rows or
 * PDF documents. A full single-note load reads the note row keyed by number, then attaches its
 * client, storeroom, sold articles, taxes and order codes. It copies the stored totals before
 * recomputing partials. Document generation renders a ticket or note PDF and writes the file paths
 * back onto the note row.
 */
using System;
using POSLib;
using POSSvr;

namespace POSSvr
{
	internal class DBaseNotesDB : DBaseSalesDB
	{
		~DBaseNotesDB()
		{
		}

		protected override DbItem GetIdInternal(Object id, string columns, DbItem options=null)
		{
			// Only a "*" request builds a full Sale; any narrower column list goes to the generic
			// notes module and returns a plain DbItem.
			if (columns != "*")
				return Server.db["notes"].GetId(id, columns);

			Sale note = new Sale("note", id);

			try
			{            
                // Harcodeamos el numbre con:numer, para asignarlo como clave, en caso de querer obeter una nota con number se hace:.
			
				var noteEntity = dbData.db2.GetId(Server.schema.tables["notes"], "nume:" + id, "*");

				// cargamos los campos de la note
				note.Merge(noteEntity, true, false);
				// The raw id serves as both note_id and display code, so id 57 yields code "57".
				note.note_id = id;
				note.code = id.ToString();
				note.client = dbData.db2.GetId(Server.schema.tables["clients"], note.client_id.ToString(), "*");
				note.storeroom = dbData.db2.GetId(Server.schema.tables["storerooms"], note.storeroom_id.ToString(), "*");

                // recuperamos los articulos de la nota
				note.articles = dbData.db2.Get(
				   Server.schema.tables["articles_sold"], new SearchOptions { limit = -1, filters = new DbCondition[] {
					new DbCondition { field = "nume", op = "=", value = note.note_id },
				} });
				
				var taxesDblocal = new DBaseTaxesDB();
				taxesDblocal.Init(dbData, Server.schema.tables["taxes"]);

                // obtenemos los impuestos de los articulos vendidos
				foreach (var art in note.articles.items)
				{
					// Each sold article gets its tax record from TaxesCache, looked up by tax_id
					// as a string.
					art["tax"] = TaxesCache.GetTax(art["tax_id"].ToString());
				}
				
				this.GetOrderCodesForArticles(note);
				
				// resolvemos las fechas
				note.date = DBaseUtils.FullfillDate((DateTime)noteEntity["date"], noteEntity["time"].ToString());
				
				// Stored totals are copied in before ComputePartialsAndTotals(true) runs, so the
				// recompute starts from the values saved in the dBase row.
				note.totals.basis = Convert.ToDecimal(noteEntity["basis"]);
				note.totals.discount = Convert.ToDecimal(noteEntity["discount"]);
				note.totals.tax = Convert.ToDecimal(noteEntity["tax"]);
				note.totals.surcharge = Convert.ToDecimal(noteEntity["surcharge"]);
				note.totals.total = Convert.ToDecimal(noteEntity["total"]);
				
				note.ComputePartialsAndTotals(true);
			}
			catch (Exception e)
			{
                // Something went wrong!
				Server.Debug.WriteException("DBaseSalesDB: GetId: exception", e);
				// After logging, the failure is rethrown wrapped with the same message, so callers
				// get an exception rather than a partly filled note.
				throw new Exception(e.Message, e);
			}
			return note;
		}

		protected override DbItems GetInternal(SearchOptions searchOptions, DbItem options=null)
		{
			// notes
			searchOptions.AddFilter(new DbCondition { field = "nume", op = ">", value = "0" });
			var notes = dbData.db2.Get(Server.schema.tables["notes"], searchOptions);

			foreach (var note in notes.items)
			{
				note["operation_type"] = "note";
				try
				{
				    // The time is converted to Int32 and then to string before it is combined with
				    // the date; if that fails, the row keeps its raw date and the error is only
				    // logged.
				    note["date"] = DBaseUtils.FullfillDate((DateTime)note["date"], Convert.ToInt32(note["time"]).ToString());
				}
				catch(Exception e)
				{
				    Server.Debug.WriteException("DBaseNotes: Get: creating date for note:"+ note["id"].ToString(), e);
				}
				
			}

			return notes;
		}
		
		protected override DbItem GetDocumentInternal(DbItem item)
		{
			var res = new DbItem();
			var note = (Sale)item;
			
			DocPaths tmpDocPaths = null;
			
			/// If it is an order, is has ending "ticket_doc" in order, so it should be printed as a small document
			if(note.document_type == "order_ticket" || note.document_type == "ticket_doc")
			{
				tmpDocPaths = GenerateDocPaths("at", note.code, false);
				BasePdf.GenerateTicket(tmpDocPaths, Server.enterprise, note);
			}
			else
			{
				tmpDocPaths = GenerateDocPaths("a", note.code, false);
				BasePdf.GenerateNote(tmpDocPaths, Server.enterprise, note);
			}
			
			res["document_url"] = tmpDocPaths.webPath;
						
			
			

			// The web and server paths are both persisted on the note row, but only the web path
			// is returned to the caller.
			dbData.db2.UpdateId(Server.schema.tables["notes"], note.id, new DbItem { ["document_url"] = tmpDocPaths.webPath, ["server_path"] = tmpDocPaths.serverPath });

            return res;
		}
	}
}
