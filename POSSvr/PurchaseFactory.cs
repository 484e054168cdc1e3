/*
 * Purchase model and the factory that builds it from JSON. ComputePartialsAndTotals groups lines
 * by tax id into basis entries, applies the document discount and provider flags, and rounds per
 * group. It then subtracts the enterprise retention and, when asked, checks the result against the
 * previous totals. PurchaseFactory reads a request body in two passes: typed properties first,
 * then every key merged as a DbItem.
 */
using POSLib;
using System;
using Nancy;
using Nancy.Extensions;
using Newtonsoft.Json;

namespace POSSvr
{
    [System.Runtime.Serialization.DataContract]
    public class Purchase : Operation
    {
        [System.Runtime.Serialization.DataMember]
        public object provider_id { get; set; }
        [System.Runtime.Serialization.DataMember]
        public DbItem provider { get; set; }
        public Purchase() : base()
        {

        }
        public Purchase(string operation_type, object id) : base(operation_type, id)
        {
            this.id = id;
            this.operation_type = operation_type;
        }

        /// <summary>
        /// With check true and existing totals, those totals are kept and compared through
        /// CheckTotal after recomputation; otherwise fresh totals replace them unchecked. basis is
        /// cleared first so groups never carry over.
        /// </summary>
        public override void ComputePartialsAndTotals(bool check = true)
        {
            OperationTotals oldTotals = null;
            if (totals != null & check)
            {
                oldTotals = this.totals;
                totals = new OperationTotals();
            }
            else
                totals = new OperationTotals();
            basis.Clear();
            foreach (DbItem item in this.articles.items)
            {
                string tax_str = item["tax_id"].ToString();
                SaleBasis tax = basis[tax_str];
                if (tax == null)
                {
                    tax = basis[tax_str] = new SaleBasis();
                    tax.tax_id = Convert.ToInt64(tax_str);
                    tax.tax100 = TaxesCache.GetTax100(tax_str);
                    tax.surcharge100 = TaxesCache.GetSurcharge100(tax_str);
                }
                item["priceWithTax"] = (decimal)item["price"] * ((100 + tax.tax100) / 100);
                item["gross"] = (decimal)item["price"] * (decimal)item["count"];
                if (item["discount100"] == null)
                    item["discount100"] = (decimal)0;
                // Example: price 10, count 3, discount100 10 gives gross 30 and basis 27.00; with
                // tax100 21 the line total is 32.67.
                item["basis"] = Math.Round((decimal)item["gross"] * (100 - (decimal)item["discount100"]) / 100, 2, MidpointRounding.AwayFromZero);
                item["total"] = (decimal)item["basis"] * ((100 + tax.tax100) / 100);
                // Document discount: with discount100 5 on the purchase, this line adds 1.35 to
                // discount and 25.65 to its group basis.
                decimal discount = (decimal)item["basis"] * this.discount100 / 100;
                tax.discount = tax.discount + discount;
                tax.gross = tax.gross + (decimal)item["gross"];
                tax.basis = tax.basis + ((decimal)item["basis"] - discount);
                // A null provider or a missing flag counts as false, so tax is applied and no
                // surcharge added.
                if (!((bool?)provider?["intracom_provider"] ?? false))
                {
                    tax.tax = tax.tax + tax.tax100 * ((decimal)item["basis"] - discount) / 100;
                }
                if ((bool?)provider?["surcharge"] ?? false)
                {
                    tax.surcharge = tax.surcharge + tax.surcharge100 * ((decimal)item["basis"] - discount) / 100;
                }
                totals.discount = totals.discount + discount;
                totals.gross = totals.gross + (decimal)item["price"] * (decimal)item["count"];
                // sum adds line bases before the document discount; basis below comes from group
                // bases after it.
                totals.sum = totals.sum + (decimal)item["basis"];
            }
            // Rounding is per tax group, and totals add the rounded group amounts. Example: group
            // basis 25.65 at 21% gives tax 5.3865, rounded to 5.39, and group total 31.04.
            foreach (var tax in basis)
            {
                tax.Value.tax = Math.Round(tax.Value.tax, 2, MidpointRounding.AwayFromZero);
                tax.Value.surcharge = Math.Round(tax.Value.surcharge, 2, MidpointRounding.AwayFromZero);
                tax.Value.basis = Math.Round(tax.Value.basis, 2, MidpointRounding.AwayFromZero);
                tax.Value.total = Math.Round(tax.Value.basis + tax.Value.tax + tax.Value.surcharge, 2, MidpointRounding.AwayFromZero);
                totals.total = totals.total + tax.Value.total;
                totals.basis = totals.basis + tax.Value.basis;
                totals.tax = totals.tax + tax.Value.tax;
                totals.surcharge = totals.surcharge + tax.Value.surcharge;
            }
            totals.discount = Math.Round(totals.discount, 2, MidpointRounding.AwayFromZero);
            decimal retention100 = 0;
            // Example: retention100 15 and basis 100.00 give retention 15.00, which is subtracted
            // from total. retention100 is also stored on the purchase; with 0 nothing changes.
            if ((retention100 = Convert.ToDecimal(Server.enterprise["retention100"] ?? (decimal)0)) != 0)
            {
                this["retention100"] = retention100;
                totals.retention = Math.Round(retention100 * totals.basis / 100, 2, MidpointRounding.AwayFromZero);
                totals.total = totals.total - totals.retention;
            }
            if (check && oldTotals != null)
                CheckTotal(oldTotals);
        }

    }
    public class PurchaseFactory
    {
        public static Purchase CreatePurchase(INancyModule module)
        {
            // Read once into a string because the body is deserialized twice.
            string body = module.Request.Body.AsString();
            var settings = new JsonSerializerSettings();
            settings.ContractResolver = new OperationResolver(); 
            settings.FloatParseHandling = FloatParseHandling.Decimal;
            settings.NullValueHandling = NullValueHandling.Ignore;
            // Decimal float parsing keeps money values exact. Ignored nulls leave property
            // defaults in place, and dates convert to local time.
            settings.DateTimeZoneHandling = DateTimeZoneHandling.Local;
            Purchase purchase = JsonConvert.DeserializeObject<Purchase>(body, settings);
            // The second pass copies every JSON key into the item, so keys read through the
            // indexer, such as notes, are present.
            purchase.Merge(JsonConvert.DeserializeObject<DbItem>(body), false, false);
            return purchase;
        }
    }
}
