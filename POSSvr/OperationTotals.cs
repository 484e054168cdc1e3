/*
 * Holds eight decimal totals for an operation, all starting at zero. One constructor copies all
 * eight from another instance. The other moves six values out of an Operation's dictionary entries
 * into fields and deletes those entries, so afterwards they exist only here. gross and sum are not
 * read from the operation and stay zero. ToResponse serializes through OperationResolver so the
 * fields are written.
 */
using System.Collections.Generic;
using POSLib;
using System;
using System.Runtime.Serialization;
using Microsoft.VisualBasic;
using Nancy;
using Newtonsoft.Json;

namespace POSSvr
{
    [DataContract]
    public class OperationTotals : DbItem
    {
        [DataMember]
        public decimal gross = 0;
        [DataMember]
        public decimal sum = 0;
        [DataMember]
        public decimal discount = 0;
        [DataMember]
        public decimal basis = 0;
        [DataMember]
        public decimal tax = 0;
        [DataMember]
        public decimal surcharge = 0;
        [DataMember]
        public decimal retention = 0;
        [DataMember]
        public decimal total = 0;

        public OperationTotals() { }
        public OperationTotals(OperationTotals totals)
        {
            this.gross = totals.gross;
            this.sum = totals.sum;
            this.discount = totals.discount;
            this.basis = totals.basis;
            this.tax = totals.tax;
            this.surcharge = totals.surcharge;
            this.retention = totals.retention;
            this.total = totals.total;
        }

        public OperationTotals (Operation op) : base()
        {
            // Convert.ToDecimal turns a null value into 0 and throws on a non-numeric string.
            this.discount = Convert.ToDecimal(op["discount"]);
            this.basis = Convert.ToDecimal(op["basis"]);
            this.tax = Convert.ToDecimal(op["tax"]);
            this.surcharge = Convert.ToDecimal(op["surcharge"]);
            this.retention = Convert.ToDecimal(op["retention"]);
            this.total = Convert.ToDecimal(op["total"]);
            // Removal happens only after all six conversions succeed, so a failed conversion
            // leaves the operation's entries in place.
            op.Remove("discount");
            op.Remove("basis");
            op.Remove("tax");
            op.Remove("surcharge");
            op.Remove("retention");
            op.Remove("total");
        }

        /// <summary>
        /// Nancy converts the returned JSON string implicitly into a Response.
        /// </summary>
        public override Response ToResponse()
        {
            var jsonSettings = new JsonSerializerSettings();
            jsonSettings.ContractResolver = new OperationResolver();
            jsonSettings.FloatParseHandling = FloatParseHandling.Decimal;
            return JsonConvert.SerializeObject(this, jsonSettings);
        }

    }

}
