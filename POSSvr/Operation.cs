/*
 * Represents one operation as a DbItem that also carries typed input, output, payment and total
 * members. id alone decides whether it is inserting or updating. The JSON form merges two
 * serializations: one through OperationResolver, which writes the declared members, and one with
 * default settings, which writes whatever DbItem itself produces. ExtractItemOfType adds the
 * totals values to extracted sub-items.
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
    public class Operation : DbItem
    {
        // INPUT
        [DataMember]
        public object id { get; set; }
        [DataMember]
        public string code { get; set; }
        [DataMember]
        public string operation_type { get; set; }
        [DataMember]
        public string document_type { get; set; }
        [DataMember]
        public object user_id { get; set; }
        [DataMember]
        public object invoice_id { get; set; }
        [DataMember]
        public object note_id { get; set; }
        [DataMember]
        public object pos_id { get; set; }
        [DataMember]
        public object storeroom_id { get; set; }
        [DataMember]
        public string comment { get; set; }
        [DataMember]
        public DateTime? date { get; set; }
        [DataMember]
        public DateTime? delivery_date { get; set; }
        [DataMember]
        public Dictionary<string, string> note_ids { get; set; }
        [DataMember]
        public DbItems articles { get; set; }

        // SUBTABLES - OUTPUT
        [DataMember]
        public DbItem storeroom { get; set; }
        [DataMember]
        public DbItem pos { get; set; }
        [DataMember]
        public DbItem user { get; set; }
        [DataMember]
        public decimal discount100 { get; set; }

        // PICK DATA - OUTPUT
        [DataMember]
        public string document_url { get; set; }

        // SALE - PAYMENTS
        [DataMember]
        public DbItem payment { get; set; }
        [DataMember]
        public DbItems payments { get; set; }
        [DataMember]
        public decimal retention100 { get; set; }

        // BASIS AND TOTALS
        [DataMember]
        public SaleBasisMap basis = new SaleBasisMap();
        [DataMember]
        public OperationTotals totals { get; set; } = new OperationTotals();

        public Operation() { }
        public Operation(string operation_type, object id)
        {
            this.operation_type = operation_type;
            this.id = id;
        }

        /// <summary>
        /// A null id means insert; any non-null id, even one with no existing row, means update.
        /// </summary>
        public bool IsInserting() { return (this.id == null); }
        public bool IsUpdating() { return (this.id != null); }

        public override string ToString()
        {
            return ToStringInternal(false);
        }
        public override string ToFormatedString()
        {
            return ToStringInternal(true);
        }
        public string ToStringInternal(bool formated)
        {
            // OperationResolver removes any converter for this type, so the first pass writes the
            // typed members.
            var jsonSettings = new JsonSerializerSettings();
            jsonSettings.ContractResolver = new OperationResolver();
            jsonSettings.FloatParseHandling = FloatParseHandling.Decimal;
            jsonSettings.Formatting = formated ? Formatting.Indented : Formatting.None;
            var res = JsonConvert.SerializeObject(this, jsonSettings);
            // The second pass uses default settings. When it gives a non-empty object, the first
            // result loses its closing brace and the second its opening brace, and the two are
            // joined with a comma. Example: {"code":"A"} and {"x":1} give {"code":"A","x":1}.
            var res2 = JsonConvert.SerializeObject(this, jsonSettings.Formatting);
            if (res2 != "{}")
            {
                res = res.Substring(0, res.Length - 1) + "," + res2.Substring(1);
            }
            return res;
        }


        // API VALIDATIONS

        public virtual void ComputePartialsAndTotals(bool check = true)
        {
            throw new NotImplementedException("ComputePartialsAndTotals");
        }

        /// <summary>
        /// Returns true for any input.
        /// </summary>
        protected bool CheckTotal(OperationTotals totalsBak)
        {
            // DEPRECATED
            return true;
        }

        // Operation totals are also copied to subtable fully qualified
        public override DbItem ExtractItemOfType(string tableName, bool defaultValues)
        {
            // The base extraction runs first, then totals is merged into the item.
            DbItem item = base.ExtractItemOfType(tableName, defaultValues);
            item.Merge(this.totals, true, true);
            return item;
        }
    }

}
