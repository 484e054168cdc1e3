/*
 * Stores and loads purchase invoices built from purchase notes and their purchased articles.
 * Reading one invoice with all columns assembles a Purchase with its provider, point of sale,
 * storeroom, linked notes and articles, then recomputes the totals. Saving either bills a
 * comma-separated list of existing notes through MakeBilling, or writes an invoice-note record, a
 * note and the invoice row, and then the articles. Deleting reloads the full purchase so that its
 * notes and articles can be removed and the stock reversed. PDF documents go under the server's
 * pdf\prchs folder, and their paths are stored on the invoice row.
 */
using POSLib;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.Linq;

namespace POSSvr
{
  class DBasePurchaseInvoicesDB : BasePurchaseInvoicesDB
  {
    protected override DbItem GetIdInternal(object id, string columns, DbItem options = null)
    {
      // Any column list other than * returns the plain row without building a Purchase.
      if (columns != "*") return Server.db["purchase_invoices"].GetId(id, columns);

      Purchase purchase = new Purchase("purchase_invoice", id);
      DbItem data = Server.db["purchase_invoices"].GetId(id, columns, options);
      // An id with no invoice row yields null.
      if (data == null) return null;
      if (columns != "*") return data;

      // filling basic info
      purchase.Merge(data, true, false);
      purchase.invoice_id = id;

      purchase.provider = Server.db["providers"].GetId(purchase.provider_id, "*");
      purchase.pos = Server.db["points_of_sales"].GetId(purchase.pos_id, "*");
      // The storeroom comes from the point of sale, not from the invoice row.
      purchase.storeroom_id = purchase.pos["storeroom_id"];
      purchase.storeroom = Server.db["storerooms"].GetId(purchase.pos["storeroom_id"], "*");

      // Notes are read in id order, and each one adds a note_id condition to sopt2, which then
      // drives the articles query.
      SearchOptions sopt = new SearchOptions().AddFilter("invoice_id", "=", id.ToString()).AddSort(new DbSort("id", "ASC"));
      DbItems notes = Server.db["purchase_notes"].Get(sopt);
      if (notes.count > 0)
      {
        Dictionary<string, string> note_ids = new Dictionary<string, string>();
        SearchOptions sopt2 = new SearchOptions();
        foreach(DbItem note in notes.items)
        {
          note_ids[note["id"].ToString()] = note["id"].ToString();
          sopt2.AddSearch(new DbCondition() { field = "note_id", op = "=", value = note["id"] });
          Server.Debug.WriteLine("DBasePurchaseInvoicesDB: GetIdInternal: note_id = " + note["id"]);
        }
        purchase.note_ids = note_ids;
        purchase.invoice_id = id;
        // The stored time is read as an integer, so 0930 is passed to FullfillDate as the string
        // 930.
        purchase.date = DBaseUtils.FullfillDate((DateTime)purchase.date, Convert.ToInt32(purchase["time"]).ToString());
        sopt2.AddSort("nume");
        sopt2.limit = -1;
        purchase.articles = Server.db["articles_purchased"].Get(sopt2);

        // Articles and their taxes load only when at least one note links to this invoice;
        // otherwise the totals below are computed without articles.
        FillArticleTaxes(purchase);
      }
      purchase.totals = new OperationTotals(purchase);
      purchase.ComputePartialsAndTotals(true);
      return purchase;
    }

    protected override DbItems GetInternal(SearchOptions queryData, DbItem options = null)
    {
      DbItems invoices = mainDb.Get(table, queryData, options);
      foreach (DbItem invoice in invoices.items)
      {
        // An invoice with an empty code takes the code of the first purchase_invoices_notes row
        // that has the same id.
        if (DbItem.IsEmpty(invoice["code"]))
        {
          DbItems ins = Server.db["purchase_invoices_notes"].Get(new SearchOptions(new DbItem() { ["id"] = invoice["id"] }));
          if (ins.count > 0)
          {
            invoice["code"] = ins.items[0]["code"];
          }
        }
        // Merges the separate date and time columns into one DateTime for the caller.
        invoice["date"] = DBaseUtils.FullfillDate((DateTime)invoice["date"], Convert.ToInt32(invoice["time"]).ToString());
      }
      return invoices;
    }

    public override void SetAdditionalArticleFields(Purchase purchase, DbItem article)
    {
      base.SetAdditionalArticleFields(purchase, article);
      // Links each stored article to the purchase's note.
      article["note_id"] = purchase.note_id;
    }

    public override void SetAdditionalInvoiceFields(Purchase purchase, DbItem invoice)
    {
      // Copies the six configured rates into numbered fields: tiva1 to tiva6 become iva101 to
      // iva106, and trec1 to trec6 become rec101 to rec106.
      for (int n = 1; n < 7; n++)
      {
        invoice["iva10" + n] = dbData.dat0["tiva" + n];
        invoice["rec10" + n] = dbData.dat0["trec" + n];
      }
      string tax;
      SaleBasis basis;
      foreach (var kvp in purchase.basis)
      {
        tax = kvp.Key;
        basis = kvp.Value;
        // Per-rate fields are written only for rates with a nonzero total, so rate key 21 gives
        // iva21, rec21, base21 and suma21.
        if (basis.total != 0) // accumulated is the same than total, so all records has total!=0
        {
          invoice["iva" + tax] = basis.tax;
          invoice["rec" + tax] = basis.surcharge;
          invoice["base" + tax] = basis.basis;
          invoice["suma" + tax] = basis.sum;
        }
      }

      // All three due dates take the value of fech.
      invoice["vto1"] = invoice["vto2"] = invoice["vto3"] = invoice["fech"];
      // These are effective percentages over the whole invoice: tax 21 on a basis of 100 gives 21.
      // They are skipped when the basis is zero, because decimal division by zero throws.
      if (purchase.totals.basis != 0) invoice["iva100"] = purchase.totals.tax / purchase.totals.basis * 100;
      if (purchase.totals.basis != 0) invoice["rec100"] = purchase.totals.surcharge / purchase.totals.basis * 100;
      // Time is stored as HHmm, so 09:05 gives 0905, and a null date gives an empty string.
      invoice["time"] = purchase.date?.Hour.ToString("00") + purchase.date?.Minute.ToString("00"); 
    }

    protected override DbItem SetInternal(ref object id, DbItem data, DbItem options = null)
    {
      DbItem mainResult = null;
      // Only a call without an id counts as an insert, and only an insert is deleted again if
      // saving fails.
      bool inserting = id == null;

      try
      {
        Purchase purchase = (Purchase)data;
        if (purchase.date == null)
        {
          purchase.date = DateTime.Now;
        }
        // A notes field means existing notes are being billed: a new invoice id is reserved and
        // MakeBilling does the rest.
        if (data["notes"] != null)  // join notes in invoice
        {
          id = purchase.id = purchase.invoice_id = GetNextId(Server.schema.tables["purchase_invoices"]);
          mainResult = MakeBilling(purchase);
        }
        else
        {
          DbItem invoice = null;
          Stopwatch sw = new Stopwatch();
          sw.Start();
          Server.Debug.WriteLine("DBasePurchaseInvoicesDB: SetInternal: enter id:" + id + " data: " + data.ToString());
          // Totals must be computed before the invoice records are extracted from the purchase.
          purchase.ComputePartialsAndTotals(true);
          invoice = purchase.ExtractItemOfType("purchase_invoices_notes", purchase.IsInserting());
          // When a note is already set, its purchase_invoices_notes row is updated under a newly
          // reserved invoice id.
          if (purchase.note_id != null)
          {
            Server.Debug.WriteLine("DBasePurchaseInvoicesDB: note -> invoice");
            invoice["id"] = GetNextId(Server.schema.tables["purchase_invoices"]);
            invoice.Merge(Server.db["purchase_invoices_notes"].Update(new SearchOptions(new DbItem() { ["note_id"] = purchase.note_id }), invoice, options), true, false);
            id = invoice["id"];
          }
          else
          {
            // For a direct invoice, the invoice-note record is inserted first so its id can be
            // stamped on the note.
            Server.Debug.WriteLine("DBasePurchaseInvoicesDB: insert purchase_invoices_notes id:" + id + " data: " + invoice.ToString());
            invoice.Merge(Server.db["purchase_invoices_notes"].Set(ref id, invoice, options), true, false);
            id = invoice["id"];
            Server.Debug.WriteLine("DBasePurchaseInvoicesDB: inserted invoice_id: " + id);
            // set invoice_id en albaranes en factura directa
            DbItem note = purchase.ExtractItemOfType("purchase_notes", purchase.IsInserting());
            note["invoice_id"] = invoice["id"];
            note["code"] = null;
            DBasePurchaseNotesDB notesDb = new DBasePurchaseNotesDB();
            notesDb.Init(dbData);
            notesDb.SetAdditionalNoteFields(purchase, note);
            // A reserved note id is kept on the purchase, so SetAdditionalArticleFields later
            // stamps it on every article.
            if (purchase.note_id == null)
            {
              note["id"] = GetNextId(Server.schema.tables["purchase_notes"]);
              purchase.note_id = note["id"];
            }
            else
            {
              note["id"] = purchase.note_id;
            }
            // The note row is updated by matching invoice_id against the new invoice id.
            note.Merge(Server.db["purchase_notes"].Update(new SearchOptions(new DbItem() { ["invoice_id"] = id }), note, options), true, false);
          }
          mainResult = purchase.ExtractItemOfType("purchase_invoices", purchase.IsInserting());
          mainResult["vto1"] = DateTime.Now.AddMonths(1);
          SetAdditionalInvoiceFields(purchase, mainResult);
          mainResult.Merge(Server.db["purchase_invoices"].Set(ref id, mainResult, options), true, false);
          // Articles are written last, once the invoice and note ids exist.
          SetArticlesPurchased(invoice["invoice_id"], invoice["id"], purchase);
          sw.Stop();
          Server.Debug.WriteLine("DBasePurchaseInvoicesDB: SetInternal: exit (" + sw.Elapsed.TotalMilliseconds + "ms)");
        }
      }
      catch (Exception e)
      {
        // On a failed insert the partial invoice is deleted on a best-effort basis; cleanup errors
        // are swallowed so that the original exception is rethrown.
        try
        {
          if (inserting) DeleteIdInternal(id);
        }
        catch (Exception) { }
        RethrowException(e);
      }
      return mainResult;
    }

    /// <summary>
    /// Bills several existing notes into one new invoice. Each listed note gets the invoice id and
    /// the provider code, and then the invoice row is inserted. The invoice is then reloaded in
    /// full, so that fields computed from the notes' articles are written back and its PDF is
    /// generated.
    /// </summary>
    private DbItem MakeBilling(Purchase purchase)
    {
      DbItem result;
      Server.Debug.WriteLine("DBasePurchaseInvoicesDB: MakeBilling: invoice_id = " + purchase.invoice_id);
      // changing code and invoice id in nota
      string[] notes = ((string)purchase["notes"]).Split(new char[] { ',' });
      foreach (string note_id in notes)
      {
        Server.db["purchase_notes"].UpdateId(note_id, new DbItem() { ["invoice_id"] = purchase.invoice_id, ["nufaprov"] = purchase.code });
      }
      result = purchase.ExtractItemOfType("purchase_invoices", true);
      result["vto1"] = DateTime.Now.AddMonths(1);
      SetAdditionalInvoiceFields(purchase, result);
      result.Merge(Server.db["purchase_invoices"].Insert(result), true, false);
      // The reload assembles the notes and articles just linked above, giving the real totals.
      DbItem billedInvoice = GetId(purchase.invoice_id);
      if (billedInvoice != null)
      {
        purchase = (Purchase)billedInvoice;
        result = purchase.ExtractItemOfType("purchase_invoices", purchase.IsInserting());
        SetAdditionalInvoiceFields(purchase, result);
        Server.db["purchase_invoices"].UpdateId(purchase.invoice_id, result);
        GetDocumentInternal(purchase);
      }
      else
      {
        throw new Exception("MakeBilling: Can not get billing invoice with id '" + purchase.invoice_id + "' from db");
      }
      return result;
    }

    /// <summary>
    /// Loads the full purchase first, then deletes the invoice row and, for each linked note, the
    /// note itself, any invoice row with that id, and the note's articles.
    /// </summary>
    protected override long DeleteIdInternal(object id, DbItem options = null)
    {
      Purchase purchase = (Purchase)GetIdInternal(id, "*");
      long count = Server.db["purchase_invoices"].DeleteId(purchase.invoice_id);
      foreach (string note in purchase.note_ids.Keys)
      {
        Server.db["purchase_notes"].DeleteId(note);
        Server.db["purchase_invoices"].DeleteId(note);
        Server.db["articles_purchased"].Delete(new SearchOptions(new DbItem() { ["note_id"] = note }));
      }
      // return stock
      foreach (DbItem it in purchase.articles.items)
      {
        // Stock is adjusted by the negated count, so 5 units purchased give -5 in the storeroom.
        AdjustArticleStock(it["article_id"], purchase.storeroom_id, -Convert.ToDecimal(it["count"]));
      }
      return count;
    }

    /// <summary>
    /// Builds the server path with backslashes and the web path with slashes over the same folder,
    /// so prefix pi and id 7 give pi_7.pdf under pdf\prchs\ plus the generated folder. The folder
    /// is created if it does not exist.
    /// </summary>
    protected override DocPaths GenerateDocPaths(string prefix, object id, bool isPurchase = false)
    {
      string folder = BasePdf.GeneratePdfFolder();
      string folderPath = Server.Config.Server.ServerFolder + "pdf\\" + (isPurchase ? "prchs\\" : "") + folder;
      string fileName = prefix + "_" + id + ".pdf";
      fileName = PosUtils.CleanFileName(fileName);
      string filePath = folderPath + fileName;
      string webPath = "/pdf/" + (isPurchase ? "prchs/" : "") + folder.Replace('\\', '/') + fileName;
      System.IO.Directory.CreateDirectory(folderPath);
      DocPaths docPaths = new DocPaths() { serverPath = filePath, webPath = webPath };
      return docPaths;
    }

    /// <summary>
    /// Ticket documents use the pit prefix and the ticket layout, and all others use pi and the
    /// invoice layout. Only document_url is returned, while the row also stores the server path and
    /// the document type.
    /// </summary>
    protected override DbItem GetDocumentInternal(DbItem item)
    {
      DbItem result = new DbItem();
      Purchase bill = (Purchase)item;

      DocPaths docPaths = null;
      if (bill.document_type == "ticket_doc")  // si es tiquet de compra
      {
        docPaths = GenerateDocPaths("pit", bill.id, true);
        BasePdf.GenerateTicket(docPaths, Server.enterprise, bill);
      }
      else
      {
        docPaths = GenerateDocPaths("pi", bill.id, true);
        BasePdf.GenerateInvoice(docPaths, Server.enterprise, bill);
      }
      // save path to database
      result["document_url"] = docPaths.webPath;
      Server.db["purchase_invoices"].UpdateId(bill.id, new DbItem() { ["document_url"] = docPaths.webPath, ["server_path"] = docPaths.serverPath, ["document_type"] = bill.document_type });
      return result;
    }

  }
}
