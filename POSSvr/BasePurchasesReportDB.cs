/*
 * Builds a per-provider purchases summary for a date range. It first collects the distinct
 * provider ids from purchase invoices dated within the range. For each provider it then loads the
 * provider's details, sums the purchased articles' basis, tax and surcharge per tax rate, and
 * queries the invoices for retention, count and invoice ids. Each provider becomes one result row,
 * and a failure on one provider is logged without stopping the others. The connection is opened
 * before the queries and closed in the finally block.
 */
using POSLib;
using System;
using System.Collections.Generic;
using System.Data.SQLite;

namespace POSSvr
{
  class BasePurchasesReportDB : BaseDbModule
  {
    protected override DbItems GetInternal(SearchOptions queryData, DbItem options = null)
    {
      DbItems items = new DbItems();
      try
      {
        dbData.db.OpenConnection(false);
        // A missing search object or missing dates are filled in place, so the caller's queryData
        // keeps these defaults afterwards.
        if (queryData.searchObject == null)
        {
          queryData.searchObject = new DbItem();
        }
        if (queryData.searchObject["begin_date"] == null)
        {
          // The default range starts on 1 January of the current year, so a call on 15 May covers
          // 1 January up to the current moment.
          queryData.searchObject["begin_date"] = new DateTime(DateTime.Now.Year, 1, 1);
        }
        if (queryData.searchObject["end_date"] == null)
        {
          queryData.searchObject["end_date"] = DateTime.Now;
        }

        SearchOptions opt = new SearchOptions() { columns = "distinct provider_id" };
        opt.AddFilter("date", ">=", queryData.searchObject["begin_date"]);
        opt.AddFilter("date", "<=", queryData.searchObject["end_date"]);

        DbItems data = Server.db["purchase_invoices"].Get(opt);
        foreach (DbItem it in data.items)
        {
          DbItem provider = null;
          DbItem res = new DbItem();
          try
          {
            provider = Server.db["providers"].GetId(it["provider_id"].ToString(), "*");
            res["provider_name"] = provider["name"];
            res["provider_fiscal_id"] = provider["fiscal_id"];
            res["provider_postal_code"] = provider["postal_code"];
            res["provider_city"] = provider["city"];

            // Each row of this grouped query holds one tax rate with its summed basis, tax and
            // surcharge for this provider in the range, counting only articles that belong to an
            // invoice.
            opt = new SearchOptions() { columns = @"tax100, sum(basis) as base, sum(tax) as tax, sum(surcharge) as surcharge" };
            opt.AddFilter("provider_id", "=", it["provider_id"]);
            opt.AddFilter("date", ">=", queryData.searchObject["begin_date"]);
            opt.AddFilter("date", "<=", queryData.searchObject["end_date"]);
            opt.AddFilter("invoice_id", "is not", null);
            opt.groupBy = "tax100";

            DbItems data1 = Server.db["articles_purchased"].Get(opt);
            // Only the keys matter: they record which rates produced per-rate fields, so the
            // totals loop reads only fields that exist.
            Dictionary<decimal, decimal> taxes = new Dictionary<decimal, decimal>();
            foreach (DbItem it1 in data1.items)
            {
              decimal tax = Convert.ToDecimal(it1["tax100"]);
              taxes[tax] = tax;
              // Field names carry the rate, so a rate of 21 gives base21, tax21 and surcharge21.
              res["base" + tax] = Convert.ToDecimal(it1["base"]);
              res["tax" + tax] = Convert.ToDecimal(it1["tax"]);
              res["surcharge" + tax] = Convert.ToDecimal(it1["surcharge"]);
            }
            // total is reset here too but is only computed once retention is known.
            res["total_base"] = res["total_tax"] = res["total"] = res["total_surcharge"] = Decimal.Zero;
            foreach (decimal tax in taxes.Keys) // add infoticket to response
            {
              res["total_base"] = (decimal)res["total_base"] + (decimal)res["base" + tax];
              res["total_tax"] = (decimal)res["total_tax"] + (decimal)res["tax" + tax];
              res["total_surcharge"] = (decimal)res["total_surcharge"] + (decimal)res["surcharge" + tax];
            }
            res["retention"] = Decimal.Zero;
            // Reuses the same provider and date filters with a new column list and no grouping, so
            // one summed row comes back.
            opt.columns = "sum(retention) as retention";
            opt.groupBy = null;

            DbItems data2 = Server.db["purchase_invoices"].Get(opt);
            res["retention"] = Convert.ToDecimal(data2.items[0]["retention"]);
            // Example: base 100, tax 21, surcharge 5.2 and retention 15 give a total of 111.2.
            res["total"] = (decimal)res["total_base"] + (decimal)res["total_tax"] + (decimal)res["total_surcharge"] - (decimal)res["retention"];
            // group_concat joins the matching invoice ids with a comma and a space.
            opt.columns = "count(*) as num_sales, group_concat(id,', ') as invoices";
            DbItems data3 = Server.db["purchase_invoices"].Get(opt);
            res["num_sales"] = data3.items[0]["num_sales"];
            res["invoices"] = data3.items[0]["invoices"];
          }
          catch (Exception e)
          {
            // The row is still added after this, holding whichever fields were set before the
            // exception.
            Server.Debug.WriteException("BasePurchasesReportDB: Get: exception while processing the provider" + (provider?["name"] ?? "?"), e);
          }
          items.items.Add(res);
        }
        items.count = items.items.Count;
      }
      catch (Exception ex)
      {
        throw new Exception(ex.Message, ex);
      }
      finally
      {
        dbData.db.CloseConnection(false);
      }
      return items;
    }

  }
}
