/*
 * Builds a purchases report with one row per provider. GetInternal fills in default filters, then
 * either asks purchase_invoices for the distinct providers in the date range or takes the single
 * provider given, and hands each one to GetProvider. GetProvider joins the provider's details with
 * its invoice sums, counts and ids for the same date range. The connection is opened at the start
 * of GetInternal and closed in its finally block, around all the per-provider queries.
 */
using POSLib;
using System;
using System.Data.SQLite;

namespace POSSvr
{
  class DBasePurchasesReportDB : BasePurchasesReportDB
  {
    /// <summary>
    /// The defaults are written into queryData.searchObject itself, so the caller's search object
    /// comes back with them filled in.
    /// </summary>
    protected override DbItems GetInternal(SearchOptions queryData, DbItem options = null)
    {
      DbItems items = new DbItems();
      try
      {
        // The connection is opened without a transaction, and the finally block below closes it
        // even when a query throws.
        dbData.db.OpenConnection(false);
        if (queryData.searchObject == null)
        {
          queryData.searchObject = new DbItem();
        }
        if (queryData.searchObject["provider_id"] == null)
        {
          // A missing provider defaults to "(all)". Missing dates default to the span from January
          // 1 of this year to now.
          queryData.searchObject["provider_id"] = "(all)";
        }
        if (queryData.searchObject["begin_date"] == null)
        {
          queryData.searchObject["begin_date"] = new DateTime(DateTime.Now.Year, 1, 1);
        }
        if (queryData.searchObject["end_date"] == null)
        {
          queryData.searchObject["end_date"] = DateTime.Now;
        }
        if (queryData.searchObject["provider_id"].ToString() == "(all)")
        {
          // With "(all)", one row is built for each distinct provider that has invoices in the
          // range.
          SearchOptions providerSearch = new SearchOptions() { columns = "distinct provider_id" };
          providerSearch.AddFilter("date", ">=", queryData.searchObject["begin_date"]);
          providerSearch.AddFilter("date", "<=", queryData.searchObject["end_date"]);

          // Because of "distinct", a provider with several invoices in the range yields a single
          // row here.
          DbItems providerRows = Server.db["purchase_invoices"].Get(providerSearch);
          foreach (DbItem it in providerRows.items) 
          {
            // Each provider gets its own queries in GetProvider, filtered by the same begin and
            // end dates.
            DbItem provider = GetProvider(queryData, it["provider_id"].ToString());
            items.items.Add(provider);
          }
        }
        else
        {
          items.items.Add(GetProvider(queryData, queryData.searchObject["provider_id"].ToString()));
        }
        items.count = items.items.Count;
      }
      catch (Exception ex)
      {
        // The rethrow keeps the message and puts the original exception inside as the inner
        // exception.
        throw new Exception(ex.Message, ex);
      }
      finally
      {
        dbData.db.CloseConnection(false);
      }
      return items;
    }

    private static DbItem GetProvider(SearchOptions queryData, string providerId)
    {
      DbItem provider = null;
      DbItem res = new DbItem();
      try
      {
        // The provider record is read first, and its fields are copied under provider_ names.
        provider = Server.db["providers"].GetId(providerId, "*");
        res["provider_name"] = provider["name"];
        res["provider_fiscal_id"] = provider["fiscal_id"];
        res["provider_postal_code"] = provider["postal_code"];
        res["provider_city"] = provider["city"];
        SearchOptions opt = new SearchOptions()
        {
          columns = @"sum(base1) as base21, sum(base2) as base10, sum(base4) as base4, sum(base3) as base0,
                                    sum(iva1) as tax21, sum(iva2) as tax10, sum(iva4) as tax4, sum(iva3) as tax0,
                                    sum(rec1) as surcharge21, sum(rec2) as surcharge10, sum(rec4) as surcharge4, sum(rec3) as surcharge0,
                                    sum(retention) as retention"
        };
        opt.AddFilter("provider_id", "=", providerId);
        opt.AddFilter("date", ">=", queryData.searchObject["begin_date"]);
        opt.AddFilter("date", "<=", queryData.searchObject["end_date"]);

        DbItems data = Server.db["purchase_invoices"].Get(opt);
        // The aggregate query returns one row, and its sums are merged into the result.
        res.Merge(data.items[0], true, false);
        // Null sums, which happen when no rows match, count as zero.
        res["total_base"] = (decimal)(res["base4"] ?? 0.0M) + (decimal)(res["base10"] ?? 0.0M) + (decimal)(res["base21"] ?? 0.0M) + (decimal)(res["base0"] ?? 0.0M);
        res["total_tax"] = (decimal)(res["tax4"] ?? 0.0M) + (decimal)(res["tax10"] ?? 0.0M) + (decimal)(res["tax21"] ?? 0.0M) + (decimal)(res["tax0"] ?? 0.0M);
        res["total_surcharge"] = (decimal)(res["surcharge4"] ?? 0.0M) + (decimal)(res["surcharge10"] ?? 0.0M) + (decimal)(res["surcharge21"] ?? 0.0M) + (decimal)(res["surcharge0"] ?? 0.0M);
        // For example, a total base of 100, a total tax of 21, a total surcharge of 5.2 and a
        // retention of 15 give a total of 111.2.
        res["total"] = (decimal)res["total_base"] + (decimal)res["total_tax"] + (decimal)res["total_surcharge"] - (decimal)(res["retention"] ?? 0.0M);
        // The same filters are reused, with only the columns changed, to count the invoices and
        // then list their ids.
        opt.columns = "count(*) as num_sales";

        DbItems countData = Server.db["purchase_invoices"].Get(opt);
        res["num_sales"] = countData.items[0]["num_sales"];
        opt.columns = "id";
        DbItems invoices = Server.db["purchase_invoices"].Get(opt);
        string ids = "";
        foreach (DbItem v in invoices.items) // add infoticket to response
        {
          // The loop adds a comma after each id, and TrimEnd then drops the last one, so ids 3, 7
          // and 9 become "3,7,9".
          ids += v["id"] + ",";
        }
        res["invoices"] = ids.TrimEnd(',');
      }
      catch (Exception e)
      {
        // Errors are logged and a partial row is returned, so one bad provider does not stop the
        // report.
        Server.Debug.WriteException("DBasePurchasesReportDB: Get: exception while processing the provider" + (provider?["name"] ?? "?"), e);
      }
      // After an error, the row holds only the fields set before the failure.
      return res;
    }

  }
}
