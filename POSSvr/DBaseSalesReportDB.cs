/*
 * Builds a per-client sales summary over a date range from the invoices table of the second
 * database. It returns one row for each client who has at least one invoice in range and a client
 * record. GetInternal fills in defaults, then either walks every distinct client reference in
 * facfin.dbf or uses the single requested client, and hands each one to GetClient. GetClient sums
 * bases, taxes, surcharges and retention with one aggregate query, adds client details and
 * computed totals, and lists the matching invoice ids with a second query that reuses the same
 * filters.
 */
using POSLib;
using POSSvr;
using System;
using System.Data.Common;

namespace POSSvr
{
    class DBaseSalesReportDB : BaseDbModule, IBaseDbModule
    {
        public DBaseSalesReportDB() : base()
        { }

        ~DBaseSalesReportDB()
        { }

        protected override DbItems GetInternal(SearchOptions queryData, DbItem options = null)
        {
            DbItems retData = new DbItems();
            // The defaults are written into the caller's searchObject, so the caller sees the
            // filled-in values afterwards.
            if (queryData.searchObject == null) { queryData.searchObject = new DbItem(); }

            // Client data
            if (queryData.searchObject["client_id"] == null) { queryData.searchObject["client_id"] = "(all)"; }

            // Dates
            if (queryData.searchObject["begin_date"] == null) { queryData.searchObject["begin_date"] = new DateTime(DateTime.Now.Year, 1, 1); }
            // With no dates given, the range runs from 1 January of the current year to now. The
            // client_id default "(all)" selects the branch that reports on every client.
            if (queryData.searchObject["end_date"] == null) { queryData.searchObject["end_date"] = DateTime.Now; }

            if (queryData.searchObject["client_id"].ToString() == "(all)")
            {
                // A raw command reads the distinct refe values straight from facfin.dbf. Each
                // client is then looked up on its own, so a report over all clients runs several
                // queries per client.
                DbCommand cmd = Server.dbData.db2.Command("select distinct refe from facfin.dbf");
                using (DbDataReader reader = cmd.ExecuteReader())
                while (reader.Read())
                {
                    DbItem client = GetClient(queryData, reader["refe"].ToString());
                    if (client != null)
                    {
                        retData.items.Add(client);
                    }
                }
                cmd.Dispose();
            }
            else
            {
                DbItem client = GetClient(queryData, queryData.searchObject["client_id"]);
                if (client != null)
                {
                    retData.items.Add(client);
                }
            }
            // count is the number of client rows added, not a count read from the database.
            retData.count = retData.items.Count;

            return retData;
        }

        private DbItem GetClient(SearchOptions queryData, object client_id)
        {
            // Basic sales data
            SearchOptions saleSearchOptions = new SearchOptions
            {
                filters = new DbCondition[]
                {
                new DbCondition{ field = "refe", op = "=", value = client_id },
                new DbCondition{ field = "fech", op = ">=", value = queryData.searchObject["begin_date"] },
                new DbCondition{ field = "fech", op = "<=", value = queryData.searchObject["end_date"] },
                },
                columns = 
                @"sum(base1) as base21, sum(base2) as base10, sum(base4) as base4, sum(base3) as base0,
                                    sum(iva1) as tax21, sum(iva2) as tax10, sum(iva4) as tax4, sum(iva3) as tax0,
                                    sum(rec1) as surcharge21, sum(rec2) as surcharge10, sum(rec4) as surcharge4, sum(rec3) as surcharge0,  
                                    sum(retencion) as retention, count(*) as num_sales "
            };
            DbItems salesData = Server.dbData.db2.Get(Server.schema.tables["invoices"], saleSearchOptions);
            // The aggregate query yields a single row. A num_sales of zero means the client had no
            // invoice in range, so the client is skipped.
            if (Convert.ToDecimal(salesData.items[0]["num_sales"]) == 0) { return null; }
            DbItem retData = salesData.items[0];

            // Client data
            DbItem client = null;
            // If anything below throws, the error is logged and the row built so far is still
            // returned. The client then appears in the report, possibly without names, totals or
            // an invoice list.
            try
            {
                client = Server.dbData.db2.GetId(Server.schema.tables["clients"], client_id, "*");
                if (client == null) { return null; }
                retData["client_name"] = client["name"];
                retData["client_fiscal_id"] = client["fiscal_id"];
                retData["client_postal_code"] = client["postal_code"];
                retData["client_city"] = client["city"];

                // Total data
                retData["total_base"] = (decimal)retData["base4"]
                                        + (decimal)retData["base10"]
                                        + (decimal)retData["base21"]
                                        + (decimal)retData["base0"];
                retData["total_tax"] = (decimal)retData["tax4"]
                                        + (decimal)retData["tax10"]
                                        + (decimal)retData["tax21"]
                                        + (decimal)retData["tax0"];
                retData["total_surcharge"] = (decimal)retData["surcharge4"]
                                        + (decimal)retData["surcharge10"]
                                        + (decimal)retData["surcharge21"]
                                        + (decimal)retData["surcharge0"];
                // Example: bases summing to 100, taxes of 21, surcharges of 5.20 and a retention
                // of 15 give a total of 111.20. The casts need each sum to come back as a decimal.
                retData["total"] = (decimal)retData["total_base"]
                                        + (decimal)retData["total_tax"]
                                        + (decimal)retData["total_surcharge"]
                                        - (decimal)retData["retention"];

                // Invoice ids
                saleSearchOptions.columns = "id";
                // Reusing the same options keeps the client and date filters, so the listed ids
                // are exactly the invoices that were summed.
                DbItems invoiceRows = Server.dbData.db2.Get(Server.schema.tables["invoices"], saleSearchOptions);
                string invoices = "";
                foreach (var invoiceRow in invoiceRows.items)
                {
                    invoices += invoiceRow["id"] + ", ";
                }
                // For invoices 12 and 15 the loop builds "12, 15, ", and the trailing separator is
                // trimmed to leave "12, 15".
                retData["invoices"] = invoices.TrimEnd(", ");
            }
            catch (Exception e)
            {
                Server.Debug.WriteException("DBaseSalesReportDB: Get: exception while processing the client" + (client != null ? client["name"].ToString() : "?"), e);
            }
            return retData;
        }
    }
}
