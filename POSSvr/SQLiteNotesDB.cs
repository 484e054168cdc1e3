/*
 * Keeps notes in SQLite through dbData.db and the Server.db modules: loading a full Sale, listing,
 * saving and deleting notes, and producing PDFs. Saving fills and totals the note before
 * extracting its notes row. It saves that row first, because its id keys the sold articles and the
 * payment recorded afterwards. Deleting restores stock for each sold article and lowers served
 * quantities on ordered articles. It then removes the dependent rows before the note row itself.
 */
using System;
using POSLib;

namespace POSSvr
{
    internal class SQLiteNotesDB : SQLiteSalesDB
	{
		protected override DbItem GetIdInternal(Object id, string columns, DbItem options=null) {
			if (columns != "*")
				return Server.db["notes"].GetId(id, columns);

			var note = new Sale("note", id);
			
			DbItem noteEntity = dbData.db.GetId(Server.schema.tables["notes"], id, "*");
			// A missing note yields null instead of an empty Sale.
			if (noteEntity == null)
				return null;

			note.Merge(noteEntity, true, false);
			note.note_id = id;
			note.date = (DateTime)noteEntity["date"];
			note.client = dbData.db.GetId(Server.schema.tables["clients"], note.client_id, "*");
			note.pos = dbData.db.GetId(Server.schema.tables["points_of_sales"], note.pos_id, "*");
			// The storeroom comes from the note's point of sale, replacing any storeroom_id merged
			// from the note row.
			note.storeroom_id = note.pos["storeroom_id"];
			note.storeroom = dbData.db.GetId(Server.schema.tables["storerooms"], note.pos["storeroom_id"], "*");
			note.articles = dbData.db.Get(
				Server.schema.tables["articles_sold"], new SearchOptions { filters = new DbCondition[] {
					new DbCondition { field = "note_id", op = "=", value = note.note_id },
				}});
			FillArticleTaxes(note);
			GetOrderCodesForArticles(note);
			// Totals are rebuilt from the loaded Sale rather than read from stored columns, then
			// recomputed.
			note.totals = new OperationTotals(note);
			note.ComputePartialsAndTotals(true);
			
			return note;
		}

		protected override DbItems GetInternal(SearchOptions queryData, DbItem options=null)
		{
            return dbData.db.Get(Server.schema.tables["notes"], queryData, options);
		}
		
		protected override DbItem SetInternal(ref Object id, DbItem data, DbItem options=null)
		{
			var note = (Sale)data;
			
			note.Fullfill();
			Server.Debug.WriteLine("SQLiteNotesDB: SetInternal: " + Environment.NewLine
				+ note.ToFormatedString());
			CheckUserPrivileges(note.articles);
			
			note.ComputePartialsAndTotals(true);

			// The note is filled and totalled before ExtractItemOfType, so the extracted notes row
			// carries the computed values.
			var noteEntity = note.ExtractItemOfType("notes", note.IsInserting());

			CheckOrderedArticles(id, null, note.user_id, note.articles);
			
			// A non-null id means an update: the existing code is kept, and CheckDeletedArticles
			// compares against articles_sold rows whose note_id matches.
			if (id != null)
			{
				noteEntity["code"] = note.code;
				this.CheckDeletedArticles(note.articles, "articles_sold", "note_id", id, "article_sold_id");
			}
			else
			{
				// On insert the next number comes from the serie; with prefix "N", number 12 and
				// an empty sufix, the code becomes "N12".
				var noteNumber = GetNumNote(note.serie["id"]);
            	noteEntity["number"] = noteNumber;
            	
            	noteEntity["code"] = note.serie["prefix"] + noteNumber.ToString() + note.serie["sufix"];
            	
			}
			
			Server.Debug.WriteLine("SQLiteNotesDB: SetInternal: noteNumber: " + noteEntity["number"] + " id: " + id);
			// Set receives id by reference, and merging its result puts the stored id into
			// noteEntity, which SetArticlesSold and InsertPayment then need.
			noteEntity.Merge(Server.db["notes"].Set(ref id, noteEntity), true, false);

			noteEntity["modified_orders"] = this.SetArticlesSold(noteEntity["id"], null, note);
			InsertPayment(null, noteEntity["id"], null, note);
			
			return noteEntity;
		}

		protected override long DeleteIdInternal(Object id, DbItem options=null)
		{
			long countOrders = 0;
			
			var note = Server.db["notes"].GetId(id, "*", options);
			// A note that is not there has nothing to delete.
			if (note == null) return 0;
			// A note linked to an invoice cannot be deleted; this throws with the message key
			// can_not_delete_invoiced_note.
			if (!DbItem.IsEmpty(note["invoice_id"]))
				throw new Exception("can_not_delete_invoiced_note");
			
			// Restauramos stock
			IBaseDbModule articlesSold = Server.db["articles_sold"];
			var noteArticles = articlesSold.Get(new SearchOptions { filters = new DbCondition[] {
				new DbCondition { field = "note_id", op = "=", value = id },
			}});


			var pos = Server.db["points_of_sales"].GetId(note["pos_id"], "*", options);
			foreach(var article in noteArticles.items)
			{
				// Stock is adjusted by each sold article's count in the point of sale's storeroom;
				// the count must unbox as decimal.
				AdjustArticleStock(article["article_id"], pos["storeroom_id"], (decimal)article["count"]);
			}
			
			// Borramos los artículos
			Server.db["articles_sold"].Delete(new SearchOptions(new DbItem { ["note_id"] = id }), options);
			
			// Retorno artículos vendidos
			IBaseDbModule articlesOrderedAction = Server.db["articles_ordered_action"];
			var noteActionOrders = articlesOrderedAction.Get(new SearchOptions { columns = "id, article_ordered_id, served", filters = new DbCondition[] {
				new DbCondition { field = "note_id", op = "=", value = id },
			}});
			
			foreach (var accion in noteActionOrders.items)
			{

				var orderedEntity = Server.db["articles_ordered"].GetId(accion["article_ordered_id"], "served");
				if (orderedEntity != null)
				{
					// Served drops by the amount this action recorded, so served 5 with an action
					// of 2 becomes 3; countOrders keeps only the result of the latest DeleteId.
					var articleOrderedUpdated = Server.db["articles_ordered"].UpdateId(accion["article_ordered_id"], new DbItem { ["served"] = (decimal)orderedEntity["served"] - (decimal)accion["served"] });
					countOrders = Server.db["articles_ordered_action"].DeleteId(accion["id"]);
				}
				else
				{
					// When the ordered article is gone, the action row is left in place and only a
					// warning is logged.
					Server.Debug.WriteLine("WARNING::: DBaseSalesDB:Delete: can not found articles_ordered " + accion["article_ordered_id"]);
				}

			}
			
			// The note row is removed last, after its sold articles and order actions.
			Server.db["notes"].DeleteId(id, options);
			
			return countOrders;
		}
		
		protected override DbItem GetDocumentInternal(DbItem item)
		{
			var res = new DbItem();
			var note = (Sale)item;
			
			// The file name joins the translated operation type and the translated document type.
			DocPaths tmpDocPaths = GenerateDocPaths(POSLib.Translator.Translate(note.operation_type) + "_" + POSLib.Translator.Translate(note.document_type), note.code, false);
			
			// Only "ticket_doc" uses the ticket layout here; "order_ticket" falls through to the
			// note layout.
			if(note.document_type == "ticket_doc")
			{
				BasePdf.GenerateTicket(tmpDocPaths, Server.enterprise, note);
			}
			
			else
			{
				BasePdf.GenerateNote(tmpDocPaths, Server.enterprise, note);
			}
				
			
			res["document_url"] = tmpDocPaths.webPath;
						
			
			// document_type is stored with the paths, so the row records which layout was
			// generated.
			Server.db["notes"].UpdateId(note.id , new DbItem { ["document_url"] = tmpDocPaths.webPath, ["server_path"] = tmpDocPaths.serverPath, ["document_type"] = note.document_type });

            return res;
		}
	}
}
