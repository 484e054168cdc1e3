/*
 * Purchase notes module. On reads it combines each note's stored date and time into one DateTime.
 * On saves it fills the rate, total and time fields a note row needs and adds per-article tax,
 * base, surcharge flag, storeroom, point of sale and time. It also writes note PDFs under the
 * purchase pdf folder and stores their paths on the note row.
 */
using POSLib;
using System;
using System.Data.SQLite;

namespace POSSvr
{
  class DBasePurchaseNotesDB : BasePurchaseNotesDB
  {
    protected override DbItem GetIdInternal(object id, string columns, DbItem options = null)
    {
      DbItem row = base.GetIdInternal(id, columns, options);
      // Rows with an empty date are returned untouched; otherwise a stored time such as 1430 is
      // merged into the date.
      if (!DbItem.IsEmpty(row["date"]))
      {
        row["date"] = DBaseUtils.FullfillDate((DateTime)row["date"], Convert.ToInt32(row["time"]).ToString());
      }
      return row;
    }

    protected override DbItems GetInternal(SearchOptions queryData, DbItem options = null)
    {
      DbItems notes = base.GetInternal(queryData, options);
      foreach (DbItem note in notes.items)
      {
        if (!DbItem.IsEmpty(note["date"]))
          note["date"] = DBaseUtils.FullfillDate((DateTime)note["date"], Convert.ToInt32(note["time"]).ToString());
      }
      return notes;
    }

    public override void SetAdditionalNoteFields(Purchase purchase, DbItem note)
    {
      // Uses the same layout as purchase invoices: the six configured rates go into iva101 to
      // iva106 and rec101 to rec106.
      for (int n = 1; n < 7; n++)
      {
        note["iva10" + n] = dbData.dat0["tiva" + n];
        note["rec10" + n] = dbData.dat0["trec" + n];
      }
      string tax;
      SaleBasis basis;
      foreach (var kvp in purchase.basis)
      {
        tax = kvp.Key;
        basis = kvp.Value;
        // Only rates with a nonzero total get fields, so rate key 10 gives iva10, rec10, base10
        // and suma10.
        if (basis.total != 0) // accumulated is the same than total, so all records has total!=0
        {
          note["iva" + tax] = basis.tax;
          note["rec" + tax] = basis.surcharge;
          note["base" + tax] = basis.basis;
          note["suma" + tax] = basis.sum;
        }
      }

      note["vto1"] = note["vto2"] = note["vto3"] = note["fech"];
      // These are whole-note percentages: surcharge 5.2 on a basis of 100 gives a rec100 of 5.2.
      // They are skipped when the basis is zero.
      if (purchase.totals.basis != 0) note["iva100"] = purchase.totals.tax / purchase.totals.basis * 100;
      if (purchase.totals.basis != 0) note["rec100"] = purchase.totals.surcharge / purchase.totals.basis * 100;
      note["time"] = purchase.date?.Hour.ToString("00") + purchase.date?.Minute.ToString("00");
    }

    public override void SetAdditionalArticleFields(Purchase purchase, DbItem article)
    {
      base.SetAdditionalArticleFields(purchase, article);  // do general things

      // now add specific fields
      article["iva" + article["tax_id"]] = article["tax"];
      article["base" + article["tax_id"]] = article["basis"];
      // Needs the provider loaded with a boolean surcharge value, which maps to reca S or N.
      article["reca"] = (bool) purchase.provider["surcharge"] ? "S" : "N";
      article["alma"] = purchase.storeroom_id;
      article["usu"] = purchase.pos_id;
      // hora uses the HHmm form, so 14:30 gives 1430.
      article["hora"] = purchase.date?.Hour.ToString("00") + purchase.date?.Minute.ToString("00");
    }

    protected override DocPaths GenerateDocPaths(string prefix, object id, bool isPurchase = false)
    {
      string folder = BasePdf.GeneratePdfFolder();
      string folderPath = Server.Config.Server.ServerFolder + "pdf\\" + (isPurchase?"prchs\\":"") + folder;
      string fileName = prefix + "_" + id + ".pdf";
      fileName = PosUtils.CleanFileName(fileName);
      string filePath = folderPath + fileName;
      string webPath = "/pdf/" + (isPurchase ? "prchs/" : "") + folder.Replace('\\', '/') + fileName;
      System.IO.Directory.CreateDirectory(folderPath);
      DocPaths docPaths = new DocPaths() { serverPath = filePath, webPath = webPath };
      return docPaths;
    }

    protected override DbItem GetDocumentInternal(DbItem item)
    {
      DbItem result = new DbItem();
      Purchase bill = (Purchase)item;

      DocPaths docPaths = null;
      // Tickets use the pnt prefix and all others use pn, so note 8 as an invoice layout gives
      // pn_8.pdf, and its paths are saved on the purchase_notes row.
      if (bill.document_type == "ticket_doc")  // si es tiquet de compra
      {
        docPaths = GenerateDocPaths("pnt", bill.id, true);
        BasePdf.GenerateTicket(docPaths, Server.enterprise, bill);
      }
      else
      {
        docPaths = GenerateDocPaths("pn", bill.id, true);
        BasePdf.GenerateInvoice(docPaths, Server.enterprise, bill);
      }
      // save path to database
      result["document_url"] = docPaths.webPath;
      Server.db["purchase_notes"].UpdateId(bill.id, new DbItem() { ["document_url"] = docPaths.webPath, ["server_path"] = docPaths.serverPath, ["document_type"] = bill.document_type });
      return result;
    }

  }
}
