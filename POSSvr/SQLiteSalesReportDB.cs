/*
 * Builds a per-client sales report over a date range from the invoices and articles_sold tables.
 * Get opens the shared connection and lists the distinct clients invoiced in the range. For each
 * client it loads the client's details, then queries per-rate sums, retention and invoice count to
 * build one DbItem row. The date bounds get defaults when missing and are reused as parameters in
 * every query, and the connection is closed in a finally block.
 */
using Nancy;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.Linq;
using static POSSvr.Server;

namespace POSSvr
{
    class SQLiteSalesReportDB : BaseDbModule, IBaseDbModule
    {
        /// <summary>
        /// Returns one row per client, and options is not read. A failure for one client is logged
        /// without stopping the report, while any other failure is rethrown wrapped.
        /// </summary>
        public override DbItems Get(SearchOptions queryData, DbItem options = null)
        {
            DbItems items = new DbItems();
            try {
                DbItem salesData;
                DbItem clientData = null;

                dbData.db.OpenConnection();

                // Missing search criteria become an empty DbItem, so the date defaults below can
                // be written into it and reused by every query.
                if (queryData.searchObject == null) {
                    queryData.searchObject = new DbItem();
                }
                // The defaults cover the current year to date: begin is midnight on 1 January of
                // the current year, and end is the current moment.
                if (queryData.searchObject["begin_date"] == null) {
                    queryData.searchObject["begin_date"] = new DateTime(System.DateTime.Now.Year, 1, 1);
                }
                if (queryData.searchObject["end_date"] == null)
                {
                    queryData.searchObject["end_date"] = System.DateTime.Now;
                }

                // Each distinct client_id with at least one invoice dated inside the inclusive
                // range produces one report row.
                DbCommand cmd = dbData.db.Command("select distinct client_id from invoices where date>=@begin_date and date<=@end_date");
                cmd.Parameters.Add(dbData.db.Parameter("begin_date", Server.schema.tables["invoices"].columns["date"], queryData.searchObject["begin_date"], cmd.Parameters));
                cmd.Parameters.Add(dbData.db.Parameter("end_date", Server.schema.tables["invoices"].columns["date"], queryData.searchObject["end_date"], cmd.Parameters));

                // This reader stays open while the per-client commands below run on the same
                // opened connection.
                using (DbDataReader reader = cmd.ExecuteReader())
                while (reader.Read())
                {
                    salesData = new DbItem();
                    // Reset so that a failure in GetId logs "?" instead of the previous client's
                    // name.
                    clientData = null;
                    try
                    {
                        clientData = dbData.db.GetId(Server.schema.tables["clients"], reader["client_id"].ToString());

                        salesData["client_name"] = clientData["name"];
                        salesData["client_fiscal_id"] = clientData["fiscal_id"];
                        salesData["client_postal_code"] = clientData["postal_code"];
                        salesData["client_city"] = clientData["city"];

                        DbCommand cmd2 = dbData.db.Command(@"select tax100, sum(basis) as base, sum(tax) as tax, sum(surcharge) as surcharge  
                                from articles_sold where client_id=@client_id and date>=@begin_date and date<=$end_date and invoice_id is not null group by tax100");
                        cmd2.Parameters.Add(dbData.db.Parameter("client_id", Server.schema.tables["articles_sold"].columns["client_id"], reader["client_id"], cmd2.Parameters));
                        cmd2.Parameters.Add(dbData.db.Parameter("begin_date", Server.schema.tables["articles_sold"].columns["date"], queryData.searchObject["begin_date"], cmd2.Parameters));
                        cmd2.Parameters.Add(dbData.db.Parameter("end_date", Server.schema.tables["articles_sold"].columns["date"], queryData.searchObject["end_date"], cmd2.Parameters));

                        DbDataReader reader2 = cmd2.ExecuteReader();

                        // Used as a set of the tax rates seen for this client, so the totals loop
                        // below visits each rate once.
                        Dictionary<decimal, decimal> taxes = new Dictionary<decimal, decimal>();
                        decimal tax100;
                        while (reader2.Read())
                        {
                            tax100 = Convert.ToDecimal(reader2["tax100"]);
                            taxes[tax100] = tax100;
                            // Columns are named by appending the rate's text to the prefix, so a
                            // rate printed as 21 yields base21, tax21 and surcharge21.
                            salesData["base" + tax100] = Convert.ToDecimal(reader2["base"]);
                            salesData["tax" + tax100] = Convert.ToDecimal(reader2["tax"]);
                            salesData["surcharge" + tax100] = Convert.ToDecimal(reader2["surcharge"]);
                        }
                        reader2.Close();
                        // All four totals start at boxed decimal zero, so the (decimal) casts
                        // below succeed even when the client has no rate rows.
                        salesData["total_base"] = salesData["total_tax"] = salesData["total_surcharge"] = salesData["total"] = decimal.Zero;
                        
                        foreach (decimal tax in taxes.Keys) {
                            // Sums the per-rate columns, so base21 = 100 and base10 = 50 give a
                            // total_base of 150.
                            salesData["total_base"] = (decimal)salesData["total_base"] + (decimal)salesData["base" + tax];
                            salesData["total_tax"] = (decimal)salesData["total_tax"] + (decimal)salesData["tax" + tax];
                            salesData["total_surcharge"] = (decimal)salesData["total_surcharge"] + (decimal)salesData["surcharge" + tax];
                        }
                        salesData["retention"] = (decimal)0;
                        DbCommand cmd3 = dbData.db.Command("select sum(retention) as retention from invoices where client_id=@client_id and date>=@begin_date and date<=$end_date");
                        cmd3.Parameters.Add(dbData.db.Parameter("client_id", Server.schema.tables["invoices"].columns["client_id"], reader["client_id"], cmd3.Parameters));
                        cmd3.Parameters.Add(dbData.db.Parameter("begin_date", Server.schema.tables["invoices"].columns["date"], queryData.searchObject["begin_date"], cmd3.Parameters));
                        cmd3.Parameters.Add(dbData.db.Parameter("end_date", Server.schema.tables["invoices"].columns["date"], queryData.searchObject["end_date"], cmd3.Parameters));
                        // The summed retention is unboxed as double and then converted. A NULL sum
                        // would make this cast throw and land in the per-client catch.
                        salesData["retention"] = (decimal)(double)cmd3.ExecuteScalar();
                        // Retention is subtracted, so base 100, tax 21, surcharge 5.2 and
                        // retention 15 give a total of 111.2.
                        salesData["total"] = (decimal)salesData["total_base"] + (decimal)salesData["total_tax"] + (decimal)salesData["total_surcharge"] - (decimal)salesData["retention"];
                        DbCommand cmd4 = dbData.db.Command(@"select count(*) as num_sales, group_concat(id,', ') as invoices from invoices where client_id=@client_id and date>=@begin_date and date<=$end_date");
                        cmd4.Parameters.Add(dbData.db.Parameter("client_id", Server.schema.tables["invoices"].columns["client_id"], reader["client_id"], cmd4.Parameters));
                        cmd4.Parameters.Add(dbData.db.Parameter("begin_date", Server.schema.tables["invoices"].columns["date"], queryData.searchObject["begin_date"], cmd4.Parameters));
                        cmd4.Parameters.Add(dbData.db.Parameter("end_date", Server.schema.tables["invoices"].columns["date"], queryData.searchObject["end_date"], cmd4.Parameters));

                        // The count aggregate returns a single row, and invoices holds the
                        // matching invoice ids joined with a comma and a space.
                        using (DbDataReader reader4 = cmd4.ExecuteReader())
                        while (reader4.Read()) {
                            salesData["num_sales"] = reader4["num_sales"];
                            salesData["invoices"] = reader4["invoices"];
                        }

                    } catch (Exception e) {
                        // Logs the failure and moves on to the next client instead of failing the
                        // whole report.
                        Debug.WriteException("SQLiteSalesReportDB: Get: exception while processing the client" + (clientData != null ? clientData["name"] : "?"), e);
                    }
                    // Added even after a failure, so a row may hold only the fields that were set
                    // before the exception.
                    items.items.Add(salesData);
                }
                items.count = items.items.Count;
            }
            catch (Exception e)
            {
                throw new Exception(e.Message, e);
            }
            finally
            {
                // Runs on success and failure alike, pairing with the OpenConnection at the start.
                dbData.db.CloseConnection();
            }
            return items;
        }
     }
}
