/*
 * Collects the parameters of a table search: free text or a sample object, condition arrays for
 * searches and filters, sorts, grouping, column selection with bound values, and paging. Each Add
 * method appends one entry and returns the same instance, so calls chain, e.g. new
 * SearchOptions().AddFilter("id", "=", 5).AddSort("name").
 */
using Microsoft.VisualBasic;
using Newtonsoft.Json;
using System;

namespace POSSvr

{
    public class SearchOptions
    {
        public string search { get; set; }
        public DbItem searchObject { get; set; }

        public DbCondition[] searches;
        public DbCondition[] filters;
        public DbSort[] sorts;
        public string groupBy;
        public string columns { get; set; } = "*";
        public string columnsExpanded="";
        /// <summary>
        /// Values bound to the "?" that columnsExpanded holds for request values, in order.
        /// </summary>
        internal System.Collections.Generic.List<object> columnsValues = new System.Collections.Generic.List<object>();
        /// <summary>
        /// limit -1 and offset 0 are the same defaults DbItems applies when it is given null.
        /// </summary>
        public long limit { get; set; } = -1;
        public long offset { get; set; } = 0;
        /// <summary>
        /// Defaults to AND. The value is a plain string and is not checked here.
        /// </summary>
        public string filtersOp = "AND";

        public SearchOptions()
        {
        }
        public SearchOptions(DbItem searchObject)
        {
            this.searchObject = searchObject;
        }

        public override string ToString()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this);
        }

        public virtual string ToFormatedString()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this, Formatting.Indented);
        }

       
        public SearchOptions AddFilter(string field, string op, object value)
        {
            return AddFilter(new DbCondition(field, op, value));
        }
        /// <summary>
        /// Grows the array by one on each call by copying it, so three filters give arrays of
        /// length 1, 2 and then 3. A null filters array starts with a single slot.
        /// </summary>
        public SearchOptions AddFilter(DbCondition filter)
        {
            if (this.filters == null)
            {
                this.filters = new DbCondition[1];
            }
            else Array.Resize<DbCondition>(ref this.filters, this.filters.Length + 1);
            filters[filters.Length - 1] = filter;
            return this;
        }

        public SearchOptions AddSearch(string field, string op, object value)
        {
            return AddSearch(new DbCondition(field, op, value));
        }
        public SearchOptions AddSearch(DbCondition search)
        {
            if (this.searches == null)
            {
                this.searches = new DbCondition[1];
            }
            else Array.Resize<DbCondition>(ref this.searches, this.searches.Length + 1);
            searches[searches.Length - 1] = search;
            return this;
        }

        public SearchOptions AddSort(string field, string direction = "ASC")
        {
            return AddSort(new DbSort(field, direction));
        }
        /// <summary>
        /// Uses the same grow-by-one pattern as AddFilter. The string overload defaults direction
        /// to ASC.
        /// </summary>
        public SearchOptions AddSort(DbSort sort)
        {
            if (sorts == null)
                sorts = new DbSort[1];
            else
                Array.Resize(ref sorts, sorts.Length + 1);
            sorts[sorts.Length - 1] = sort;
            return this;
        }
    }
}
