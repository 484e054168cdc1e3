/*
 * Builds Sale objects from request bodies and computes their per-tax and overall totals.
 * CreateSale deserializes the body into a Sale and merges in the raw fields. Fullfill loads the
 * client, serie and point of sale from their ids. ComputePartialsAndTotals walks the article
 * lines, filling line amounts and one SaleBasisMap entry per tax id with rates from TaxesCache. It
 * then rounds these into the totals and can check them against the previous totals.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using POSLib;
using Nancy;
using Nancy.Extensions;
using Nancy.Authentication.Stateless;
using Nancy.Security;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using PdfSharp.Pdf;
using System.Runtime.Serialization;

namespace POSSvr
{
    public class SaleFactory
    {
        public static Sale CreateSale(INancyModule module)
        {
            // Get the request body.
            string body = module.Request.Body.AsString();

            // Floats are read as decimal, nulls are skipped and dates are converted to local time.
            // The second pass merges the body into the sale as a plain DbItem.
            var settings = new JsonSerializerSettings
            {
                ContractResolver = new OperationResolver(),
                FloatParseHandling = FloatParseHandling.Decimal,
                NullValueHandling = NullValueHandling.Ignore,
                DateTimeZoneHandling = DateTimeZoneHandling.Local
            };
            Sale sale = JsonConvert.DeserializeObject<Sale>(body, settings);
            sale.Merge(JsonConvert.DeserializeObject<DbItem>(body), false, false);

            return sale;
        }
    }
    /// <summary>
    /// Amounts for one tax id, with the rates used to compute them. The copy constructor copies the
    /// rates and passes the source to the base copy constructor.
    /// </summary>
    public class SaleBasis : OperationTotals
    {
        public long tax_id = -1;
        public decimal tax100 = 0;
        public decimal discount100 = 0;
        public decimal surcharge100 = 0;
        public SaleBasis(): base()
        {            
        }
        public SaleBasis(SaleBasis basis): base(basis)
        {
            tax_id = basis.tax_id;
            tax100 = basis.tax100;
            discount100 = basis.discount100;
            surcharge100 = basis.surcharge100;
        }
    }
    public class SaleBasisMap : Dictionary<string, SaleBasis>
    {
        public SaleBasisMap(): base()
        {

        }
        /// <summary>
        /// Hides the dictionary indexer so that a missing key reads as null instead of throwing;
        /// ComputePartialsAndTotals relies on this to spot a new tax id.
        /// </summary>
        public new SaleBasis this[string key]
        {
            get
            {
                if (ContainsKey(key))
                {
                    return base[key];
                }
                else return null;
            }
            set
            {
                base[key] = value;
            }
        }
    }
    public class TaxesCache
    {
        /// <summary>
        /// Keys compare by object equality, so a string id and a boxed number with the same value
        /// are cached as separate entries.
        /// </summary>
        public static ConcurrentDictionary<object, DbItem> taxes = new ConcurrentDictionary<object, DbItem>();

        public static DbItem GetTax(object taxId)
        {
            if (!taxes.ContainsKey(taxId))
            {
                var tax = Server.db["taxes"].GetId(taxId);
                taxes[taxId] = tax;
            }
            return taxes[taxId];
        }

        public static decimal GetTax100(string taxId)
        {
            return Convert.ToDecimal(GetTax(taxId)["tax100"]);
        }

        internal static decimal GetSurcharge100(string taxId)
        {
            return Convert.ToDecimal(GetTax(taxId)["surcharge100"]);
        }
    }
    [DataContract]
    public class Sale: Operation
    {


        [DataMember]
        public object order_id { get; set; } = null;
        [DataMember]
        public bool order_sale { get; set; } = false;
        [DataMember]
        public object client_id { get; set; } = null;
        [DataMember]
        public object serie_id { get; set; } = null;
        [DataMember]
        public Dictionary<string, string> order_ids { get; set; } = null;
        [DataMember]
        public Dictionary<string, string> invoice_ids { get; set; } = null;
        [DataMember]
        public DbItem client { get; set; } = null;
        [DataMember]
        public DbItem serie { get; set; } = null;

        public Sale(): base()
        {
        }

        public void Fullfill()
        {
            // Ids and objects are filled from each other. A client id loads the client, a missing
            // serie id comes from the client, the serie is loaded, and pos_id and pos fill
            // whichever side is empty.
            if (!DbItem.IsEmpty(client_id) && DbItem.IsEmpty(client))
            {
                client = Server.db["clients"].GetId(client_id);
            }
            if (DbItem.IsEmpty(serie_id))
            {
                if (!DbItem.IsEmpty(client))
                {
                    serie_id = client["serie_id"];
                }
            }
            if (DbItem.IsEmpty(serie))
            {
                serie = Server.db["series"].GetId(serie_id);
            }
            if (DbItem.IsEmpty(pos_id) && !DbItem.IsEmpty(pos))
            {
                pos_id = pos["id"];
            }
            if (!DbItem.IsEmpty(pos_id) && DbItem.IsEmpty(pos))
            {
                pos = Server.db["points_of_sales"].GetId(pos_id);
            }

        }
        public Sale(string operation_type, object id) : base(operation_type, id)
        {
        }
        public override void ComputePartialsAndTotals(bool check = true)
        {
            OperationTotals oldTotals = null;
            // With check set and totals already present, the old totals are kept for CheckTotal at
            // the end; otherwise totals start from zero and no comparison is made.
            if (totals != null & check)
            {
                oldTotals = totals;
                totals = new OperationTotals();
            }
            else
            {
                totals = new OperationTotals();
            }

            if (articles == null) return;
            decimal retention100;
            basis.Clear();

            foreach (DbItem dbItem in articles?.items)
            {
                string key = dbItem["tax_id"].ToString();
                SaleBasis basis = null;
                // Per-tax basis entries start empty on each call, so the sums are never added twice.
                if (this.basis[key] != null)
                {
                    basis = this.basis[key];
                }
                else
                {
                    this.basis[key] = basis = new SaleBasis();
                    basis.tax_id = Convert.ToInt64(key);
                    basis.tax100 = TaxesCache.GetTax100(key);
                    basis.surcharge100 = TaxesCache.GetSurcharge100(key);
                }
                // Intracom clients get no tax on line amounts. Example: price 10, count 3, tax100
                // 21 and discount100 10 give gross 30, discount 3, basis and sum 27, and total 27
                // × 1.21 = 32.67.
                dbItem["priceWithTax"] = ((bool)(client?["intracom_client"] ?? false) ? (decimal)dbItem["price"] : ((decimal)dbItem["price"] * ((100 + basis.tax100) / 100)));
                dbItem["gross"] = (decimal)dbItem["price"] * (decimal)dbItem["count"];
                
                if (dbItem["discount100"] == null) dbItem["discount100"] = 0m;
                dbItem["discount"] = ((decimal)dbItem["gross"] * (decimal)dbItem["discount100"] / 100);
                dbItem["basis"] = dbItem["sum"] = (decimal)dbItem["gross"] - (decimal)dbItem["discount"];
                dbItem["total"] = ((bool)(client?["intracom_client"] ?? false) ? (decimal)dbItem["basis"] : ((decimal)dbItem["basis"] * ((100 + basis.tax100) / 100)));

                //totals
                //update discounts othe total discount

                decimal discount = ((decimal)dbItem["basis"] * this.discount100 / 100);
                // The sale-level discount100 then comes off each line's basis. At 5, the line
                // above loses 1.35, which adds 25.65 to the tax basis and 21% of it, 5.3865, to
                // the tax. Surcharge is added only for surcharge clients.
                basis.discount += discount;
                basis.sum += (decimal)dbItem["sum"];
                basis.gross += (decimal)dbItem["gross"];

                basis.basis += (decimal)dbItem["basis"] - discount;
                if (!(bool)(client?["intracom_client"] ?? false))
                {
                    basis.tax += (basis.tax100) * ((decimal)dbItem["basis"] - discount) / 100;
                }
                if ((bool)(client?["surcharge"] ?? false))
                {
                    basis.surcharge += (basis.surcharge100) * ((decimal)dbItem["basis"] - discount) / 100;
                }
                totals.discount += discount;
                totals.gross += (decimal)dbItem["price"] * (decimal)dbItem["count"];
                totals.sum += (decimal)dbItem["sum"];

            }

            //set basis & totals
            foreach (KeyValuePair<string, SaleBasis> pair in basis)
            {
                SaleBasis basis_ = pair.Value;
                // Each tax's total is rounded from the unrounded sums, and tax is taken as the
                // remainder, so basis, tax and surcharge add up to the total exactly. Example:
                // 25.65 + 5.3865 rounds to 31.04, giving tax 31.04 − 25.65 = 5.39.
                basis_.total = Math.Round(basis_.basis + basis_.tax + basis_.surcharge, 2, MidpointRounding.AwayFromZero);
                totals.total += basis_.total;
                basis_.surcharge = Math.Round(basis_.surcharge, 2, MidpointRounding.AwayFromZero);
                basis_.basis = Math.Round(basis_.basis, 2, MidpointRounding.AwayFromZero);
                basis_.tax = basis_.total - basis_.basis - basis_.surcharge;
                totals.basis += basis_.basis;
                totals.tax += basis_.tax;
                totals.surcharge += basis_.surcharge;

            }

            totals.discount = Math.Round(totals.discount, 2, MidpointRounding.AwayFromZero);
            // A nonzero client retention100 is stored on the sale, and its share of the rounded
            // basis comes off the total: 15 on 25.65 is 3.85, leaving 27.19.
            if ((retention100 = Convert.ToDecimal(client?["retention100"] ?? (decimal)0.0)) != 0)
            {
                this["retention100"] = retention100;
                totals.retention = Math.Round(((retention100 * totals.basis / 100)), 2, MidpointRounding.AwayFromZero);
                totals.total -= totals.retention;
            }

            if (check && oldTotals != null)
            {
                CheckTotal(oldTotals);
            }
        }
    }
}
