/*
 * Turns tables described by a schema (DbTableSchema) and request options (SearchOptions) into SQL
 * with "?" placeholders, and runs count, max, select, insert, update and delete through a
 * DbProviderFactory chosen by invariant name. Each public CRUD method opens the shared connection,
 * builds the command text, adds parameters in the same order as their "?" marks, logs the SQL,
 * executes, and closes the connection in finally. Opens are reference-counted, so nested calls
 * share one connection and transaction. Select paths first run ExpandQueryColumns, ExpandSearches
 * and ConstructWhere, which map model column names to external ones. Virtual Pre/Post hooks let
 * subclasses change commands and results; on failure, TreatException runs and the error is logged
 * and rethrown wrapped.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading;
using System.Data.Common;
using System.Diagnostics;
using System.Text.RegularExpressions;
using POSLib;

namespace POSSvr
{
    /// <summary>
    /// One instance holds one connection at a time: con, tr and connectionsCount are shared by
    /// every CRUD call on the instance, and conLock guards only opening and closing.
    /// </summary>
    public class BaseDB : BaseDBUtils, IBaseDb
    {
        #region Variables
        //
        // Database
        //
        protected DbProviderFactory provider;
        /// <summary>
        /// Compared with "dbase" in Parameter to choose what an empty string becomes for each
        /// column type.
        /// </summary>
        protected string sourceType;
        /// <summary>
        /// Number of OpenConnection calls not yet matched by CloseConnection; the connection is
        /// created when this goes from zero to one and closed when it drops back to zero.
        /// </summary>
        protected int connectionsCount = 0;
        protected string bdClassFactory = "";
        protected string connectionString = "";
        /// <summary>
        /// Replaced with a new connection on each fresh open; Command copies it into each command,
        /// so commands must be created after OpenConnection.
        /// </summary>
        protected DbConnection con = null;
        /// <summary>
        /// Only set when the outermost OpenConnection asks for a transaction; it is committed on
        /// the final close and cleared by Commit or Rollback.
        /// </summary>
        protected DbTransaction tr = null;
        /// <summary>
        /// Per-instance lock, so the counting in OpenConnection and CloseConnection cannot
        /// interleave between threads sharing one BaseDB.
        /// </summary>
        protected object conLock = new object();
        /// <summary>
        /// Matches "[[name]]" and captures name lazily; for a value "[[storeId]]" group 1 is
        /// "storeId".
        /// </summary>
        private Regex regexInterpolatedParam = new Regex(@"\[\[(.*?)\]\]");
        /// <summary>
        /// Matches "**name**" in a filter value; ConstructWhereGroup uses the captured name to
        /// compare against another column instead of a bound value.
        /// </summary>
        private Regex regexRawParam = new Regex(@"\*\*(.*?)\*\*");
        /// <summary>
        /// Greedy ".*" up to the last "(" followed by a lazy capture up to the next ")": for
        /// "sum(price)" group 1 is "price"; for "round(price, 2)" it is "price, 2", which the
        /// caller splits on the comma.
        /// </summary>
        private Regex functionColRegex = new Regex(@".*\((.*?)\)");
        /// <summary>
        /// Splits a column list on commas, except a comma preceded by ", name(args" with no closing
        /// bracket yet; "code, round(price, 2)" gives "code" and " round(price, 2)", because the
        /// inner comma follows ", round(price".
        /// </summary>
        private Regex splitColumnsRegex = new Regex(@"(?<!,[^(]+\([^)]+),", RegexOptions.Multiline);
        #endregion

        #region Constructor
        /// <summary>
        /// Only resolves the provider factory; no connection is opened until OpenConnection.
        /// </summary>
        public BaseDB(string bdClassFactory, string connectionString, string sourceType) : base()
        {
            this.sourceType = sourceType;
            this.bdClassFactory = bdClassFactory;
            this.connectionString = connectionString;
            this.provider = DbProviderFactories.GetFactory(this.bdClassFactory);
        }
        #endregion

        #region Core Functionality

        //
        // PRE and POST operations
        //
        protected virtual void PreGet(SearchOptions queryData, DbTableSchema tableSchema, ref DbCommand cmd) {
        }

        /// <summary>
        /// For each schema column that has an optionsAlias, replaces string cells whose value is a
        /// key of optionsModel with the mapped value; with optionsModel {"A": "Active"}, a cell "A"
        /// becomes "Active". Other values and non-string cells stay as they are. The base version
        /// never sets count, so Get reports total 0 unless an override fills it.
        /// </summary>
        protected virtual void PostGet(SearchOptions queryData, DbTableSchema tableSchema, DbItem options, ref DataTable result, ref long count) {
            //
            // Replace values using options map, if provided
            //
            foreach (var column in tableSchema.columns) { // go through all bd columns
                // Result columns carry model names, so the schema key, an external name, is mapped
                // before looking it up in the table.
                var modelColumnName = tableSchema.GetModelColumn(column.Key);
                if (column.Value.optionsAlias!=null && result.Columns.Contains(modelColumnName)) { // if this bd col has options map and the column is present in the results
                    foreach (DataRow row in result.Rows) {
                        // The is-string check skips DBNull and numeric cells, so the string casts
                        // here cannot throw.
                        if (row[modelColumnName] is string && column.Value.optionsModel.ContainsKey((string)row[modelColumnName])) { // if this subject has this value and the value is in the options
                            row[modelColumnName] = column.Value.optionsModel[(string)row[modelColumnName]];
                        }
                    }
                }
            }
        }

        //
        // PRE and POST helpers
        //
        private void InterpolateParameters(DbCommand cmd) {
            //
            // Interpolate dinamic parameters
            // 
            foreach (var param in cmd.Parameters) {
                // Only parameters whose value is a string containing "[[" are rewritten; all
                // others are left alone.
                if (((param as IDbDataParameter)?.Value is string) && ((string)((IDbDataParameter)param).Value).Contains("[[")) {
                    //
                    // Get the variable among brackets
                    //
                    var p = (IDbDataParameter)param;
                    // Only the first "[[...]]" in the value is used, and the whole value is
                    // replaced, not just the bracketed part.
                    var match = regexInterpolatedParam.Match((string)p.Value);
                    if (match.Success) {
                        var paramName = match.Groups[1].ToString();
                        //
                        // Get the dinamic parameter from command
                        //
                        if (cmd.Parameters.IndexOf(paramName) != -1) {
                            // Takes the value of the named parameter from the same command, so
                            // that parameter must already be added; if no parameter has that name,
                            // the "[[...]]" text stays as the value.
                            p.Value = cmd.Parameters[paramName].Value;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds a parameter with no DbType, so the provider infers the type from the value. Names
        /// are made unique the same way Parameter does it: "price", then "price_1", "price_2". JSON
        /// values are unwrapped, single quotes are trimmed from both ends of strings, and null
        /// becomes DBNull.
        /// </summary>
        private DbParameter UntypedParameter(string field, object value, DbParameterCollection parameters) {
            var parameter = this.provider.CreateParameter();
            parameter.Direction = ParameterDirection.Input;
            var name = field;
            var tries = 1;
            // Names only need to be unique within the command, because placeholders are positional
            // "?" marks bound in insertion order.
            while (parameters.Contains(name)) {
                name = field + "_" + tries;
                tries++;
            }
            parameter.ParameterName = name;
            // Values from a Newtonsoft JSON body arrive as JValue; the wrapped CLR value is what
            // the provider can bind.
            if (value is Newtonsoft.Json.Linq.JValue) value = ((Newtonsoft.Json.Linq.JValue)value).Value;
            // "'abc'" becomes "abc"; quotes inside the text are kept.
            if (value is string) value = ((string)value).Trim(new char[] { '\'' });
            parameter.Value = value ?? DBNull.Value;
            return parameter;
        }

        /// <summary>
        /// Runs after all item parameters are added and before the insert text is built from fields
        /// and values, so an override can change those strings by ref. The base version resolves
        /// "[[name]]" references.
        /// </summary>
        protected virtual void PreInsert(DbItem options, DbTableSchema table, ref DbCommand cmd, ref string fields, ref string values) {
            InterpolateParameters(cmd);
        }

        /// <summary>
        /// Whatever result holds after this hook is what Insert returns, and Set stores it as the
        /// new id; the base version leaves the affected-row count.
        /// </summary>
        protected virtual void PostInsert(ref object result, DbTableSchema table, DbParameterCollection parameters, DbItem options) {
        }

        /// <summary>
        /// Called once the command text and every parameter, including WHERE and id parameters,
        /// exist, so "[[name]]" references can point at any of them.
        /// </summary>
        protected virtual void PreUpdate(DbItem options, DbTableSchema table, ref DbCommand cmd, ref string fields) {
            InterpolateParameters(cmd);
        }

        /// <summary>
        /// Runs after the WHERE clause and its parameters are in place, so an override sees the
        /// complete delete.
        /// </summary>
        protected virtual void PreDelete(DbItem options, DbTableSchema table, ref DbCommand cmd) {
        }

        /// <summary>
        /// Receives the affected-row count by ref, plus the transaction still open at that point.
        /// </summary>
        protected virtual void PostUpdate(ref long result, DbItem options, DbTransaction tr = null) {
        }
        #endregion

        #region Database
        //
        // Exception
        //
        public virtual void TreatException(Exception exc, DbTableSchema table, DbCommand cmd, DbTransaction tr = null) {
            if (tr != null) { 
            }
        }
        //
        // Connection management
        //
        public DbConnection Connection() {
            // May return null before the first open, or a closed and disposed connection after the
            // last close, since CloseConnection does not clear the field.
            return this.con;
        }
        /// <summary>
        /// Binds whatever con and tr are at creation time; a command built before OpenConnection
        /// has no connection.
        /// </summary>
        public DbCommand Command(string command) {
            var dbCommand = this.provider.CreateCommand();
            dbCommand.CommandText = command;
            dbCommand.Connection = this.con;
            dbCommand.Transaction = this.tr;
            return dbCommand;
        }
        /// <summary>
        /// Only SelectCommand is set, which is all DataAdapter.Fill needs.
        /// </summary>
        public DbDataAdapter DataAdapter(DbCommand cmd) {
            var dataAdapter = this.provider.CreateDataAdapter();
            dataAdapter.SelectCommand = cmd;
            return dataAdapter;
        }
        /// <summary>
        /// Builds a typed parameter for a schema column: the DbType comes from the column type, the
        /// name is made unique, and string values are normalised per type before dbCol.GetValue
        /// produces the bound value. Empty strings and "(empty)" become type defaults for dbase
        /// sources and null otherwise; number strings get the culture's decimal separator and must
        /// parse; datetime strings go through ToDateTime; plain strings lose surrounding single
        /// quotes.
        /// </summary>
        public DbParameter Parameter(string field, DbColumn dbCol, object value, DbParameterCollection parameters) {
            Server.Debug.Assert(parameters != null, "null parameters while creating Parameter");
            var parameter = this.provider.CreateParameter();
            parameter.DbType = GetDBType(dbCol.type);
            parameter.Direction = ParameterDirection.Input;

            //
            // Avoid duplicates
            //
            var originalField = field;
            var tries = 1;
            // With "code" and "code_1" already present, the next parameter is named "code_2"; the
            // name used in the parse-failure message is this adjusted one.
            while (parameters.Contains(field)) {
                field = originalField + "_" + tries;
                tries++;
            }
            
            parameter.ParameterName = field;
            if (value is Newtonsoft.Json.Linq.JValue) value = ((Newtonsoft.Json.Linq.JValue)value).Value;
            if (value != null && value is string) {
                // The literal text "(empty)" is handled exactly like an empty string.
                if ((string)value == "" || (string)value == "(empty)") {
                    // dbase sources get "", 0, null or false by column type; for a type not listed
                    // here the value stays the original "" or "(empty)".
                    if (sourceType == "dbase") { //dbase empty strings assigned as space = ' '
                        switch (dbCol.type) {
                            case "string": value = ""; break;
                            case "number": value = 0; break;
                            case "datetime": value = null; break;
                            case "bool": value = false; break;
                        }
                    } else {
                        // Other sources store NULL for an empty value; dbCol.GetValue still
                        // receives the null.
                        value = null;
                    }
                } else {
                    // Values containing "[[" skip parsing, because InterpolateParameters replaces
                    // them later in PreInsert or PreUpdate.
                    if (dbCol.type == "number" && !((string)value).Contains("[[")) {
                        // A lone "*" is kept as text and the parameter is retyped to String
                        // instead of Decimal.
                        if ((string)value == "*") {
                            parameter.DbType = DbType.String;
                        } else {
                            // Both "." and "," become the current culture's decimal separator:
                            // with a "," culture "12.50" becomes "12,50", and with a "." culture
                            // "1,5" becomes "1.5". decimal.Parse only checks the text; the parsed
                            // number is discarded and the string goes on to GetValue.
                            value = ((string)value).Replace(".", Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator);
                            value = ((string)value).Replace(",", Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator);
                            try {
                                decimal.Parse((string)value);
                            } catch {
                                throw new Exception("BaseDB: Parameter: Failed to parse number parameter '" + field + "': '" + (string)value + "'");
                            }
                        }
                    } else if (dbCol.type == "datetime") {
                        // ToDateTime is a string extension; its result replaces the text before
                        // GetValue.
                        value = ((string)value).ToDateTime();
                    } else if (dbCol.type == "string") {
                        // Surrounding single quotes are removed, so "'abc'" binds as abc.
                        value = ((string)value).Trim(new char[] { '\'' });
                    }
                }
            }
            // Non-string values, such as numbers or booleans from JSON, reach GetValue unchanged
            // apart from JValue unwrapping.
            parameter.Value = dbCol.GetValue(value);

            return parameter;
        }
        /// <summary>
        /// Reference-counted open: only a call made when the count is zero or less creates and
        /// opens a connection, and only that call's withTransaction matters. For example, an outer
        /// OpenConnection(true) brings the count to 1; Exists and Insert inside Set then take it to
        /// 2 and back to 1, running on the same transaction.
        /// </summary>
        public virtual void OpenConnection(bool withTransaction = false) {
            lock (this.conLock) {
                // A negative count, left by more closes than opens, is treated like zero, so a new
                // connection is opened.
                if (this.connectionsCount <= 0) {
                    this.con = this.provider.CreateConnection();
                    this.con.ConnectionString = this.connectionString;
                    this.con.Open();

                    // Nested opens never start a transaction; a later caller asking for one gets
                    // whatever the first caller chose.
                    this.tr = withTransaction ? this.con.BeginTransaction() : null;
                    // Clears a negative count before the increment below, so after a fresh open
                    // the count is exactly 1.
                    this.connectionsCount = 0;
                }
                this.connectionsCount++;
            }
        }
        /// <summary>
        /// Decrements the count and tears down only when it reaches zero or forceClose is set;
        /// forceClose resets the count to 0 whatever the nesting, so the next OpenConnection
        /// creates a new connection.
        /// </summary>
        public virtual void CloseConnection(bool forceClose = false) {
            lock (this.conLock) {
                this.connectionsCount--;
                if (forceClose || this.connectionsCount == 0) {
                    // A pending transaction is committed before the connection closes; with no
                    // transaction, Commit does nothing.
                    Commit();

                    this.con.Close();
                    this.con.Dispose();

                    if (forceClose) {
                        // Only on a forced close: runs a full collection and waits for finalizers
                        // before returning.
                        GC.Collect();
                        GC.WaitForPendingFinalizers();
                    }

                    this.connectionsCount = 0;
                }
            }
        }
        /// <summary>
        /// Both Commit and Rollback clear tr, so commands created afterwards carry no transaction,
        /// and a second call does nothing.
        /// </summary>
        public virtual void Commit() {
            this.tr?.Commit();
            this.tr?.Dispose();
            this.tr = null;
        }
        public virtual void Rollback() {
            this.tr?.Rollback();
            this.tr?.Dispose();
            this.tr = null;
        }
        /// <summary>
        /// True only when queryData is not null and the field holds something other than null or
        /// the empty string; the value is compared after a cast to string.
        /// </summary>
        public static bool HasField(DbItem queryData, string field) {
            return (queryData != null && queryData[field] != null && (string)queryData[field] != "");
        }

        //
        // Helpers
        //
        protected DbType GetDBType(string type) {
            // Maps schema type names to DbType; datetime maps to DbType.Date, and unknown or null
            // types fall back to String.
            switch (type) {
                case "string": return DbType.String;
                case "number": return DbType.Decimal;
                case "datetime": return DbType.Date;
                case "bool": return DbType.Boolean;
            }
            return DbType.String;
        }
        /// <summary>
        /// Numbers are written bare and everything else in single quotes: id 7 on a number column
        /// gives "7", id A1 on a string column gives "'A1'".
        /// </summary>
        protected string GetFormatedValue(object id, DbColumn col) {
            return col.type == "number" ? id.ToString() : "'" + id + "'";
        }
        #endregion

        #region Query Data Handling
        /// <summary>
        /// Any space or "(" marks a column as complex: "price" is simple, while "sum(price)",
        /// "distinct code" and "code as c" are complex.
        /// </summary>
        private static bool IsComplexColumn(string column) {
            return column.IndexOfAny(new char[] { ' ', '(' }) == -1 ? false : true; //check if column needs to be mapped for both: get model column and master modelColumn -> schema column
        }
        /// <summary>
        /// Fills queryData.columnsExpanded from queryData.columns without changing columns, and
        /// refills queryData.columnsValues. When model mapping is on and the table has column maps,
        /// each listed column is checked and mapped; unknown ones are dropped with a warning. Then
        /// "**" or "*" is replaced by the schema's column list, and the table's extra columns are
        /// appended, with cookie values queued as parameters.
        /// </summary>
        private void ExpandQueryColumns(DbTableSchema table, SearchOptions queryData, bool bModelColums) {
            //
            // ExpandQueryColumns: replace 'columns' with external column counterpart based on schema
            //
            var columns = queryData.columns ?? "*"; //read, dont change the queryData.columns value
            // Without model mapping, or without column maps, the list passes through unchanged,
            // apart from the star and extra-column steps below.
            var result = columns;

            //ModelColumns => External Database Columns mapping
            if (bModelColums && table.columnMaps.Count() > 0) {
                // Blank pieces from leading, trailing or doubled commas are skipped by the check
                // below.
                var incomingColumns = splitColumnsRegex.Split(columns); // Splits columns by commas only if not followed by bracket (function params)
                result = "";
                foreach (var col in incomingColumns) {
                    if (col.Trim() == "") continue;
                    // A bare "*" is kept here and expanded to the schema's columns after the loop.
                    if (col == "*") {
                        result += col + ",";
                        continue;
                    } else {
                        bool complexColumn = false;
                        bool isDistinct = false;
                        bool isFunction = false;
                        bool isAliased = false;

                        var colUntouched = col.Trim(new char[] { ' ', '\r', '\n' }); //C# strings are immutable, returns new string instead of modifying the old one
                        var colFiltered = colUntouched;
                        // The assignment records complexity for the branch below, which decides
                        // how a matched column is rewritten.
                        if (complexColumn = IsComplexColumn(colUntouched)) {
                            int p = 0;
                            // "distinct" anywhere in the text keeps only what follows it:
                            // "distinct code" filters to "code".
                            if ((p = colUntouched.IndexOf("distinct")) != -1) {
                                isDistinct = true;
                                colFiltered = colUntouched.Substring(p + "distinct".Length).Trim();
                            }
                            if (colFiltered.IndexOf("(") != -1) {
                                Match match = null;
                                // For "round(price, 2)" the inner text "price, 2" is cut at its
                                // first comma, leaving "price" to check against the schema.
                                if ((match = functionColRegex.Match(colFiltered)).Success) {
                                    isFunction = true;
                                    colFiltered = match.Groups[1].Value.Split(new char[] { ',' })[0]; // Get the extracted actual column inside the function definition
                                }
                            } else {
                                // Aliases are only looked for when there is no bracket: "code as
                                // c" filters to "code".
                                if ((p = colFiltered.IndexOf(" as ")) != -1) {
                                    isAliased = true;
                                    colFiltered = colFiltered.Substring(0, p); // Remove alias definition
                                }
                            }
                        }
                        // The filtered name must be a schema column, a column map, or a star;
                        // otherwise nothing is added for this piece and only the warning is
                        // logged.
                        if (table.columns.ContainsKey(colFiltered) || table.columnMaps.ContainsKey(colFiltered) || colUntouched == "*" || colFiltered == "*" || colUntouched == "**" || colFiltered == "**") { // check if column name is or should be mapped
                            if (!complexColumn) {
                                // Simple columns are written through GetAliasedColumn.
                                result += table.GetAliasedColumn(colFiltered) + ",";
                            } else {
                                if (isDistinct) {
                                    // Written as " distinct <external> as <model>", so the result
                                    // column keeps the model name.
                                    result += " distinct " + table.GetExternalColumn(colFiltered) + " as " + colFiltered + "," ; 
                                } else if (isAliased) {
                                    // An aliased column is kept exactly as the caller wrote it,
                                    // without mapping.
                                    result += colUntouched + ",";
                                } else if (isFunction) {
                                    // The model name inside the matched text is replaced by the
                                    // external one: with price mapped to PRICE, "sum(price)"
                                    // becomes "sum(PRICE)". A complex column that is neither
                                    // distinct, aliased nor a function adds nothing.
                                    result += functionColRegex.Replace(colUntouched, match => {
                                        return match.Value.Replace(colFiltered, table.GetExternalColumn(colFiltered));
                                    }) + ",";
                                }
                            }
                        } else {
                            //
                            // Column not found
                            //
                            Server.Debug.WriteLine("WARNING::: ExpandQueryColumns: column '" + colFiltered + "' not found.");
                        }
                    }
                }
                // Drops the comma appended after the last column.
                result = result.TrimEnd(",");
            }

            //
            // Check if user requested extra columns '**' or default columns '*'
            //
            if (result.Contains("**")) {
                // "**" asks for the extended column list (second argument true) and takes priority
                // over "*".
                result = result.Replace("**", table.GetQueryColumns(bModelColums, true));
            }
            // We don't want to replace the '*' inside a count(*) column
            else if (result.Contains("*") && !result.Contains("count(*)")) {
                // Any result containing "count(*)" skips this replacement entirely, so "*,
                // count(*)" keeps its bare star too.
                result = result.Replace("*", table.GetQueryColumns(bModelColums, false));
            }

            //
            // Query data needs to be added from db schema (store id for example)
            //
            queryData.columnsValues.Clear();
            // columnsValues was cleared just above, so expanding the same SearchOptions twice does
            // not bind stale cookie values.
            if (table.extraColums!=null) {
                foreach (var column in table.extraColums) {
                    var value = "";
                    var nancyMod = Server.GetNancyModule();
                    // When the request carries the cookie, the column becomes a "?" placeholder
                    // and the cookie value is queued; AddColumnsValues binds these before
                    // ConstructWhere adds its parameters, matching their place in the SELECT list.
                    if (column.paramType == "cookie" && nancyMod?.Request != null && nancyMod.Request.Cookies.ContainsKey(column.param)) {
                        value = "?";
                        queryData.columnsValues.Add(nancyMod.Request.Cookies[column.param]);
                    } else {
                        // Without the cookie, the default value is written into the SQL text as it
                        // stands, not as a parameter.
                        value = (string)column.defaultValue;
                    }
                    // Appends ", <mapTo><value> as <name>"; with an empty mapTo and a cookie found
                    // this gives ", ? as store". A leading comma, left when the list was empty, is
                    // trimmed below.
                    result += ", " + column.mapTo + value + " as " + column.name;
                }
            }

            //
            // Trim the first comma and assign
            //
            queryData.columnsExpanded = result.TrimStart(",");
        }
        /// <summary>
        /// For cookie filters, filter.value holds the cookie name: the request's cookie value is
        /// returned, or defaultValue when it is missing. Every other valueType returns filter.value
        /// as is.
        /// </summary>
        private object GetFilterValue(DbCondition filter) {
            switch(filter.valueType) {
                case "cookie":
                    var nancyMod = Server.GetNancyModule();
                    // Expects a current Nancy module; only its Request is checked for null.
                    if (nancyMod.Request != null && nancyMod.Request.Cookies.ContainsKey(filter.value.ToString())) {
                        return nancyMod.Request.Cookies[filter.value.ToString()];
                    } else {
                        return filter.defaultValue;
                    }
                default:
                    return filter.value;
            }
        }
        /// <summary>
        /// Prepares SearchOptions filters: drops filters on unknown fields by nulling them in
        /// place, appends the table's extraFilters, and adds an id condition whose value is written
        /// into the filter already formatted.
        /// </summary>
        private void ExpandFilters(DbTableSchema table, SearchOptions searchOptions, object id = null) {
            if (searchOptions == null) throw new Exception("ExpandFilters: searchOptions is null");
            //
            // ExpandFilters: treat filters, replace model names with db names, add id filter
            //

            var i = 0;

            if (searchOptions.filters != null) {
                // Iterates a copy while writing null into the original array at the same index, so
                // indexes stay aligned and ConstructWhereGroup later skips the nulls.
                foreach (var f in searchOptions.filters.ToList()) {
                    // Null filters, filters without a field, and fields known neither as columns
                    // nor as column maps are all removed.
                    if (f == null || f.field == null || (!table.columns.ContainsKey(f.field) && !table.columnMaps.ContainsKey(f.field))) { //if nested field, search on the nested table
                        searchOptions.filters[i] = null;
                    }
                    i++;
                }
            }

            // Schema extra filters are added to the request's own filters through AddFilter.
            if (table.extraFilters != null) {
                foreach (var mapping in table.extraFilters) {
                    searchOptions.AddFilter(mapping);
                }
            }

            //
            // Add id filter if present
            //
            if (id != null) {
                var filter = new DbCondition();
                var searchColumn = table.id;
                // An id such as "code:A1" searches column code for the value A1; a plain id
                // searches the table's id column.
                if (id.ToString().Contains(":")) {
                    var idAndCol = id.ToString().Split(':');
                    searchColumn = table.GetModelColumn(idAndCol[0]);
                    filter.field = idAndCol[0];
                    id = idAndCol[1];
                } else {
                    filter.field = table.id;
                }
                filter.op = " = ";
                // The value is stored pre-formatted: quoted for non-number columns, for example
                // "'A1'", bare for numbers.
                filter.value = GetFormatedValue(id, table.columns[table.GetExternalColumn(searchColumn)]);
                searchOptions.AddFilter(filter);
            }
        }
        /// <summary>
        /// Parses the free-text search: "col:value" picks one column, commas give a list, and
        /// "a-b", "&lt;b" or "&gt;a" become range filters on that column or on the id, clearing
        /// search. Other values become search conditions through ExpandSearchesInSubject. Searches
        /// on unknown columns are nulled in place, and nothing happens when search is null or
        /// empty.
        /// </summary>
        protected virtual void ExpandSearches(DbTableSchema table, SearchOptions searchOptions) {
            //
            // ExpandSearches: find Db Column in schema for model search and add value with pattern
            //
            if (searchOptions == null || searchOptions.search == "" || searchOptions.search == null) return;

            var i = 0;

            // Same index-aligned nulling as in ExpandFilters; ConstructWhereGroup skips the null
            // entries.
            if (searchOptions.searches != null) {
                foreach (var search in searchOptions.searches.ToList()) {
                    if (!table.columns.ContainsKey(search.field)  && !table.columnMaps.ContainsKey(search.field)) {
                        searchOptions.searches[i] = null; // do not search in this db column
                    }
                    i++;
                }
            }

            //
            // Read searches
            //
            var overrideSearchCol = "";
            var overrideSearchVal = searchOptions.search;
            // "name:bread" gives column "name" and value "bread"; with more colons only the first
            // two parts are used, so "a:b:c" gives column a and value b.
            if (searchOptions.search.Contains(":")) {
                var colAndSearch = searchOptions.search.Split(':');
                overrideSearchCol = colAndSearch[0].Trim();
                overrideSearchVal = colAndSearch[1].Trim();
            }

            //
            // Check if it is a search list
            //
            var searches = new string[] { overrideSearchVal };
            // "bread,milk" searches each word separately; the range checks below work on the
            // unsplit value.
            if (overrideSearchVal.Contains(",")) {
                searches = overrideSearchVal.Split(',');
            }

            //
            // Check if it is a search interval
            //
            if (overrideSearchVal.Contains("-")) {
                // "10-20" adds the filters col >= 10 and col <= 20, on the id column when no
                // column was named, and clears search so a later call does not add them again.
                searches = overrideSearchVal.Split('-');
                if (overrideSearchCol == "") overrideSearchCol = table.id;
                searchOptions.AddFilter(new DbCondition(overrideSearchCol, ">=", searches[0]));
                searchOptions.AddFilter(new DbCondition(overrideSearchCol, "<=", searches[1]));
                searchOptions.search = "";
            } else if (overrideSearchVal.Contains("<")) {
                // "<50" splits into "" and "50", giving col <= 50; the comparison includes the
                // bound.
                searches = overrideSearchVal.Split('<');
                if (overrideSearchCol == "") overrideSearchCol = table.id;
                searchOptions.AddFilter(new DbCondition(overrideSearchCol, "<=", searches[1]));
                searchOptions.search = "";
            } else if (overrideSearchVal.Contains(">")) {
                // ">5" gives col >= 5, also including the bound.
                searches = overrideSearchVal.Split('>');
                if (overrideSearchCol == "") overrideSearchCol = table.id;
                searchOptions.AddFilter(new DbCondition(overrideSearchCol, ">=", searches[1]));
                searchOptions.search = "";
            } else { // search in multiple subjects
                // Empty items from "a,,b" are skipped; each remaining one goes through with
                // operator "=".
                foreach (var item in searches) {
                    if (item.Trim() != "") {
                        ExpandSearchesInSubject(table, searchOptions, overrideSearchCol, "=", item);
                    } 
                }
            }
        }
        /// <summary>
        /// With a named column there is one condition, pattern "?" and the passed operator. Without
        /// one, every search configured on the table is tried with its own operator and pattern,
        /// for example price:&gt;?, code:like, desc:like-%?%.
        /// </summary>
        protected virtual void ExpandSearchesInSubject(DbTableSchema table, SearchOptions searchOptions, string searchField, string searchOperation, string searchValue) {
            if (searchField != "") { // one single search scope
                ExpandSearchesInternal(table, searchOptions, searchField, searchOperation, "?", searchValue);
            } else { //price:>?,code:like,desc:like-%?%
                foreach (var se in table.searches) {
                    ExpandSearchesInternal(table, searchOptions, se.field, se.op, se.pattern, searchValue);
                }
            }
        }
        /// <summary>
        /// Maps the field to its external column and adds a search only for string and number
        /// columns: strings turn "=" or null into " like " and substitute the value for "?" in the
        /// pattern, so "%?%" with "bread" gives "%bread%". Numbers keep the given operator,
        /// defaulting to "=", but only when the value parses as a decimal; otherwise the failure is
        /// logged and the condition skipped. Other column types add nothing.
        /// </summary>
        protected virtual void ExpandSearchesInternal(DbTableSchema table, SearchOptions searchOptions, string searchField, string searchOperation, string searchPattern, string searchValue) {
            searchField = searchField.Trim();
            string dbField = table.GetExternalColumn(searchField); // check if column name is or should be mapped
            if (table.columns.ContainsKey(dbField)) {
                // Checks the external name against table.columns, so searches on unknown columns
                // add nothing.
                if (table.columns[dbField].type == "string") {
                    // use LIKE for strings and append the % up and down by default
                    searchOptions.AddSearch(new DbCondition { field = dbField, op = (searchOperation == null || searchOperation == "=") ? " like " : searchOperation, value = searchPattern.Replace("?", searchValue) });
                } else if (table.columns[dbField].type == "number") {
                    try {
                        // Parsing only validates the text; the condition stores the pattern with
                        // the original text, not the parsed number.
                        var sv = decimal.Parse(searchValue);
                        // use the operator supplied by the user
                        searchOptions.AddSearch(new DbCondition { field = dbField, op = (searchOperation == null ? "=" : searchOperation), value = searchPattern.Replace("?", searchValue) });
                    } catch (Exception e) {
                        Server.Debug.WriteException("DbBase: ExpandSearchesInternal: field: " + dbField + " searchValue: " + searchValue, e);
                    }
                }
            }
        }

        //search=name:like,code:>-<,desc:like-%?%
        //search=name:like-%?%
        protected DbSearch[] ConstructSearches(string searches, string searchOps, string searchValues) {
            // Zips three comma lists by position: "name,code", "like,=", "%?%,?" give two DbSearch
            // entries. Empty entries are dropped before the lengths are compared, and a mismatch
            // throws.
            searches = searches.Trim();
            searchOps = searchOps.Trim();
            searchValues = searchValues.Trim();
            // Trailing or doubled commas such as "name,,code," leave no empty items.
            var searchesArray = searches.Split(',').Where(val => !string.IsNullOrEmpty(val)).ToArray();
            var searchOpsArray = searchOps.Split(',').Where(val => !string.IsNullOrEmpty(val)).ToArray();
            var searchValuesArray = searchValues.Split(',').Where(val => !string.IsNullOrEmpty(val)).ToArray();

            // Every search needs exactly one operator and one pattern.
            if (searchesArray.Length != searchOpsArray.Length || (searchesArray.Length != searchValuesArray.Length))
                throw new Exception("ConstructSearches: incompatible items lenght (" + searches + " - " + searchOps + " - " + searchValues + ")");

            DbSearch[] res = new DbSearch[searchesArray.Length];
            int i = 0;
            foreach (var s in searchesArray) {
                res[i] = new DbSearch(s, searchOpsArray[i], searchValuesArray[i]);
                i++;
            }
            return res;
        }

        /// <summary>
        /// Schema sorts apply only when the request has none of its own.
        /// </summary>
        private void SetDefaultOrder(DbTableSchema table, SearchOptions queryData) {
            if (queryData.sorts == null && table.sorts != null) {
                queryData.sorts = table.sorts;
            }
        }
        #endregion

        #region CRUD
        /// <summary>
        /// Returns whether a row has the given id, via count(*) on the table's id column; the id is
        /// bound as a typed parameter. On failure the exception is passed to TreatException, logged
        /// and rethrown with the same message.
        /// </summary>
        public virtual bool Exists(DbTableSchema table, object id) {
            //
            // Select
            //
            object result = false;
            DbCommand cmd = null;
            try {
                OpenConnection();
                // table.id is used both as the SQL column name and as the key into table.columns,
                // so it must be the external name.
                var query = "select count(*) from " + table.source.getTable() + " where " + table.id + " = ?";
                cmd = this.Command(query);
                cmd.Parameters.Add(Parameter(table.id, table.columns[table.id], id, cmd.Parameters));
                var qresult = cmd.ExecuteScalar();
                // Providers return count(*) as Int64 or Decimal; a scalar of any other type leaves
                // result false.
                switch (qresult.GetType().ToString()) {
                    case "System.Int64":
                        result = ((long)qresult > 0);
                        break;
                    case "System.Decimal":
                        result = ((decimal)qresult > 0);
                        break;
                }
            } catch (Exception exc) {
                TreatException(exc, table, cmd, tr);
                Server.Debug.WriteException("DbBase: Exists: exception ", exc);
                throw new Exception(exc.Message, exc);
            } finally {
                CloseConnection();
            }
            return (bool)result;
        }
        /// <summary>
        /// Appends the WHERE clause in this text order: id condition, equalities from searchObject,
        /// request filters in an AND group, schema extraFilters in an AND group, and searches in an
        /// OR group. Each "?" gets its parameter at the matching position. The output looks like
        /// "WHERE id = ? AND code = ? AND (a = ? AND b = ?) AND (x like ? OR y like ?)"; dangling
        /// AND or OR is trimmed at the end.
        /// </summary>
        private void ConstructWhere(DbCommand cmd, DbTableSchema table, SearchOptions queryData, object id = null) {
            bool bAnd = false;
            string where = "";
            // Counts parameters already bound, such as select-list cookie values, so the id
            // parameter can later be inserted after them but before the searchObject parameters.
            var paramsBeforeWhere = cmd.Parameters.Count;
            if (queryData.searchObject != null) {
                foreach (var modelCol in queryData.searchObject.Keys) {
                    var bdCol = table.GetExternalColumn(modelCol);
                    if (table.columns != null && table.columns.ContainsKey(bdCol)) {
                        var c = table.columns[bdCol];
                        // A null value is written as "IS ?" and anything else as "= ?"; both bind
                        // a parameter through Parameter.
                        if (queryData.searchObject[modelCol] == null) {
                            where += bdCol + " IS ? AND ";
                        } else {
                            where += bdCol + " = ? AND ";
                        }
                        cmd.Parameters.Add(Parameter(bdCol, c, queryData.searchObject[modelCol], cmd.Parameters));
                        bAnd = true;
                    }
                }
            }
            var bFilter = queryData.filters != null;
            var bSearch = queryData.searches != null;
            // WHERE is written when any part exists; schema extraFilters alone are enough. Without
            // any of them, the command keeps no condition at all.
            if (bAnd || bFilter || bSearch || id != null || (table.extraFilters != null)) {
                cmd.CommandText += " WHERE ";
            }

            //
            // Add to WHERE the supplied ID
            //
            if (id != null) {
                var filter = new DbCondition();
                var searchColumn = table.id;
                if (id.ToString().Contains(":")) {
                    var idAndCol = id.ToString().Split(':');
                    searchColumn = table.GetModelColumn(idAndCol[0]);
                    filter.field = idAndCol[0];
                    id = idAndCol[1];
                } else {
                    filter.field = table.id;
                }
                filter.op = " = ";
                var idDbCol = table.GetExternalColumn(searchColumn);
                // Inserted at the saved index rather than appended, because the id condition is
                // written before the searchObject equalities whose parameters were added first.
                cmd.Parameters.Insert(paramsBeforeWhere, Parameter(idDbCol, table.columns[idDbCol], id, cmd.Parameters));
                cmd.CommandText += filter.field + filter.op + "?" + " AND " ;
            }

            // The searchObject text, built earlier, already ends in " AND ".
            if (bAnd) {
                cmd.CommandText += where;
            }

            //
            // Add the filters
            //
            if (bFilter) {
                // ConstructWhereGroup checks fields against the schema and skips nulled entries.
                ConstructWhereGroup(cmd, table, queryData.filters, queryData.filtersOp);
                if (bFilter) {
                    cmd.CommandText += " AND ";
                }
            }

            //
            // Add the extraFilters
            //
            if (table.extraFilters != null) {
                // extraFilters are always joined with AND; a following AND is added only when
                // searches come next.
                ConstructWhereGroup(cmd, table, table.extraFilters, "AND");
                if (bSearch) {
                    cmd.CommandText += " AND ";
                }
            }

            //
            // Add the searches
            //
            if (bSearch) {
                // Column checks are off because ExpandSearchesInternal already stored external
                // names that exist in table.columns.
                ConstructWhereGroup(cmd, table, queryData.searches, "OR", false);
            }

            // Removes the connector left after the last group or condition.
            cmd.CommandText = cmd.CommandText.TrimEnd(" AND ");
            cmd.CommandText = cmd.CommandText.TrimEnd(" OR ");
        }
        /// <summary>
        /// Writes one bracketed group of "field op ?" conditions joined by groupOp and adds their
        /// parameters in the same order. Null entries are skipped, and so are unknown fields when
        /// checkColumns is set. A value of the form "**col**" naming a known column becomes a
        /// column-to-column comparison with no parameter.
        /// </summary>
        private void ConstructWhereGroup(DbCommand cmd, DbTableSchema table, DbCondition[] filters, string groupOp, bool checkColumns = true) {
            //
            // Add the filters
            //
            cmd.CommandText += "(";
            for (var i = 0; i < filters.Length; i++) {
                if (filters[i] != null && (checkColumns ? table.columns.ContainsKey(filters[i].field) || table.columnMaps.ContainsKey(filters[i].field) : true)) {
                    var field = table.GetExternalColumn(filters[i].field);
                    DbColumn dbCol = null;
                    Match match = null;
                    // "**cost**" with filter op ">" gives "price > COST"; the filter's value is
                    // overwritten with the external column name, so reusing the same SearchOptions
                    // sees the new value.
                    if (filters[i].value!=null && filters[i].value.ToString().Contains("**") && (match = regexRawParam.Match(filters[i].value.ToString())).Success && table.columns.ContainsKey(table.GetExternalColumn(match.Groups[1].ToString()))) { // raw column reference for a value in where
                        filters[i].value = table.GetExternalColumn(match.Groups[1].ToString());
                        cmd.CommandText += field + " " + (filters[i].op) + " " + filters[i].value + " " + groupOp + " ";
                    } else { // Parametrized where
                        // Typed parameters come from the schema column, or from the column a
                        // column map points to.
                        if (table.columns.ContainsKey(field)) { // found in the db itms schema as a column
                            dbCol = table.columns[field];
                        } else if (table.columnMaps.ContainsKey(field)) { // found in the db itms schema as a column map
                            dbCol = table.columns[table.columnMaps[field]];
                        }
                        if (dbCol != null) { // found valid dbCol
                            cmd.CommandText += field + " " + (filters[i].op) + " ? " + groupOp + " ";
                            var param = Parameter(field, dbCol, GetFilterValue(filters[i]), cmd.Parameters);
                            cmd.Parameters.Add(param);
                        } else { // not found, pass the value as an untyped parameter
                            cmd.CommandText += field + " " + filters[i].op + " ? " + groupOp + " ";
                            // Fields not in the schema are bound untyped, with filter.value as
                            // given.
                            cmd.Parameters.Add(UntypedParameter(field, filters[i].value, cmd.Parameters));
                        }
                    }
                }
            }
            // Drops the groupOp after the last condition; a group with no kept conditions is left
            // as "()".
            cmd.CommandText = cmd.CommandText.TrimEnd(" " + groupOp + " ");
            cmd.CommandText += ")";
        }

        /// <summary>
        /// Counts rows matching the searches and WHERE conditions. A null queryData counts with
        /// empty options; ExpandSearches changes the passed SearchOptions in place.
        /// </summary>
        public virtual long Count(DbTableSchema table, SearchOptions queryData, DbItem options = null) {
            //
            // Count
            //
            long result = 0;
            DbCommand cmd = null;
            try {
                OpenConnection();
                cmd = this.Command("SELECT count(*) FROM " + table.source.getTable());
                // Without this, ExpandSearches would return early but ConstructWhere would
                // dereference null.
                if (queryData == null) queryData = new SearchOptions();
                // Column mapping is not needed for a count, so only searches are expanded.
                ExpandSearches(table, queryData);
                ConstructWhere(cmd, table, queryData);

                Server.Debug.WriteLine("DbBase: Count: query: " + PosServerUtils.GetCommandText(cmd));

                var qresult = cmd.ExecuteScalar();
                result = Convert.ToInt64(qresult);

                Server.Debug.WriteLine("DbBase: Count: result: " + result);
            } catch (Exception exc) {
                TreatException(exc, table, cmd, tr);
                Server.Debug.WriteException("DbBase: Count(" + table.source.getTable() + " => " + Environment.NewLine + queryData + "):  sql: " + PosServerUtils.GetCommandText(cmd) + " exception ", exc);
                throw new Exception(exc.Message, exc);
            } finally {
                CloseConnection();
            }
            return result;
        }
        /// <summary>
        /// Returns the largest value of a column; the column text goes into the SQL unmapped, with
        /// no WHERE clause.
        /// </summary>
        public virtual decimal Max(DbTableSchema table, string column, DbItem options = null) {
            //
            // Max column value
            //
            decimal result = 0;
            DbCommand cmd = null;
            try {
                OpenConnection();
                // column must be the external name, or an expression the database accepts inside
                // max().
                cmd = this.Command("SELECT max(" + column + ") FROM " + table.source.getTable());

                Server.Debug.WriteLine("DbBase: Max: query: " + PosServerUtils.GetCommandText(cmd));

                var qresult = cmd.ExecuteScalar();
                // An empty table gives NULL, returned as 0.
                result = (qresult is System.DBNull || qresult == null) ? 0 : Convert.ToDecimal(qresult);

                Server.Debug.WriteLine("DbBase: Count: result: " + result.ToString());
            } catch (Exception exc) {
                TreatException(exc, table, cmd, tr);
                Server.Debug.WriteException("DbBase: Max(" + table.source.getTable() + " => " + Environment.NewLine + column + "):  sql: " + PosServerUtils.GetCommandText(cmd) + " exception ", exc);
                throw new Exception(exc.Message, exc);
            } finally {
                CloseConnection();
            }
            return result;
        }
        /// <summary>
        /// Runs a select: columns are expanded and mapped, searches parsed, default order set, then
        /// the SQL is built, PreGet may alter it, the rows are filled into a DataTable, and PostGet
        /// maps option values. offset and limit are passed on to DbItems but not added to the SQL
        /// here.
        /// </summary>
        public virtual DbItems Get(DbTableSchema table, SearchOptions queryData, DbItem options = null) {
            //
            // Select
            //
            long total = 0;
            DataTable results = new DataTable();
            DbCommand cmd = null;
            // With getExternalColumns true, columns are not mapped from model names; the option
            // must hold a bool when present.
            bool bExternalColumns = options != null && options.ContainsKey("getExternalColumns") ? (bool)options["getExternalColumns"] : false;
            var nancyMod = Server.GetNancyModule();
            try {
                OpenConnection();
                // Only replaces a null queryData with empty options.
                queryData = AdjustQueryData(queryData);
                ExpandQueryColumns(table, queryData, !bExternalColumns);
                ExpandSearches(table, queryData);
                SetDefaultOrder(table, queryData);

                // The schema's distinct flag applies to the whole select.
                cmd = this.Command("SELECT " + (table.distinct ? " DISTINCT " : "") + queryData.columnsExpanded + " FROM " + table.source.getTable());
                // Select-list cookie parameters must be added before ConstructWhere, because their
                // "?" marks come first in the text.
                AddColumnsValues(cmd, queryData);
                ConstructWhere(cmd, table, queryData);

                // GROUP BY text is appended verbatim after the WHERE clause.
                ConstructGroupBy(cmd, table, queryData);

                // Last chance to change or replace the command; the logged SQL is what actually
                // runs.
                PreGet(queryData, table, ref cmd);

                Server.Debug.WriteLine("DbBase: Get: query: " + PosServerUtils.GetCommandText(cmd));

                var da = this.DataAdapter(cmd);
                da.Fill(results);

                // total starts at 0 and only changes if a PostGet override sets it.
                PostGet(queryData, table, options, ref results, ref total);

                Server.Debug.WriteLine("DbBase: Get: count: " + total + ". Exit");
            } catch (Exception exc) {
                TreatException(exc, table, cmd, tr);
                Server.Debug.WriteException("DbBase: Get(" + table.source.getTable() + " => " + Environment.NewLine + queryData + "): " + Environment.NewLine + " sql: " + PosServerUtils.GetCommandText(cmd) + " exception ", exc);
                throw new Exception(exc.Message, exc);
            } finally {
                CloseConnection();
            }
            // queryData is the adjusted one, never null at this point.
            return new DbItems(total, queryData.offset, queryData.limit, results);
        }

        /// <summary>
        /// Binds the cookie values of the select list's extra columns, which come before the where.
        /// </summary>
        private void AddColumnsValues(DbCommand cmd, SearchOptions queryData) {
            // Named column, column_1 and so on in list order; only the order matters for binding.
            foreach (var value in queryData.columnsValues) {
                cmd.Parameters.Add(UntypedParameter("column", value, cmd.Parameters));
            }
        }

        /// <summary>
        /// groupBy is taken as raw SQL with no column mapping.
        /// </summary>
        private void ConstructGroupBy(DbCommand cmd, DbTableSchema table, SearchOptions queryData) {
            if (queryData.groupBy != null) {
                cmd.CommandText = cmd.CommandText + " GROUP BY " + queryData.groupBy;
            }
        }
        /// <summary>
        /// Replaces a null with empty options so callers can read its fields.
        /// </summary>
        private static SearchOptions AdjustQueryData(SearchOptions queryData) {
            if (queryData == null) {
                queryData = new SearchOptions();
            }
            return queryData;
        }
        /// <summary>
        /// Selects the single row for an id, either a plain id or "col:value". Returns it as a
        /// DbItem, returns null when no row matches, and throws when more than one row matches. A
        /// null id throws before any connection is opened.
        /// </summary>
        public virtual DbItem GetId(DbTableSchema table, object id, string columns, DbItem options = null) {
            if (id == null) {
                throw new Exception("BaseDB: GetId: id = null for table '" + table.source.name + "'");
            }
            //
            // Select one item
            //
            long total = 0;
            DbCommand cmd = null;
            DataTable results = new DataTable();

            // An empty column list means all default columns.
            if (columns == null || columns == "") columns = "*";

            bool bExternalColumns = options != null && options.ContainsKey("getExternalColumns") ? (bool)options["getExternalColumns"] : false;

            try {
                OpenConnection();
                var queryData = new SearchOptions { columns = columns };
                queryData = AdjustQueryData( queryData );
                ExpandQueryColumns( table, queryData, !bExternalColumns );

                if ( queryData.columns == null || queryData.columns == "" ) {
                    Server.Debug.WriteLine("DbBase: GetId: no columns selected -> returning null.");
                    return null;
                }

                cmd = this.Command("select " +  queryData.columnsExpanded + " from " + table.source.getTable());
                AddColumnsValues(cmd, queryData);
                // The id goes through ConstructWhere, which handles the "col:value" form and binds
                // the id as a typed parameter.
                ConstructWhere(cmd, table, queryData, id);

                Server.Debug.WriteLine("DbBase: GetId: query: " + PosServerUtils.GetCommandText(cmd) + " id: " + id);

                var da = this.DataAdapter(cmd);
                da.Fill(results);

                PostGet(queryData, table, options, ref results, ref total);
            } catch (Exception exc) {
                TreatException(exc, table, cmd, tr);
                Server.Debug.WriteException("DbBase: GetId(" + table.source.getTable() + "): sql: " + PosServerUtils.GetCommandText(cmd), exc);
                throw new Exception(exc.Message, exc);
            } finally {
                CloseConnection();
            }
            // The row check runs after the finally block, so the connection is already closed when
            // this returns or throws.
            if (results.Rows.Count == 1) {
                return PosServerUtils.DataTableToDBItem(results);
            } else if (results.Rows.Count == 0) {
                return null;
            } else {
                throw new Exception("DbBase: GetId(" + table.source.getTable() + "): more than one item found for id: " + id);
            }
        }
        /// <summary>
        /// Deletes rows matching the SearchOptions conditions. It is allowed while Server.testing
        /// is set, when the schema permits deletes, or when options carry allowDelete = true. With
        /// no searchObject, filters, searches or extraFilters, no WHERE is written and every row of
        /// the table is deleted.
        /// </summary>
        public virtual long Delete(DbTableSchema table, SearchOptions queryData, DbItem options = null) {
            if (!Server.testing && !table.canDelete && !(bool)(options?["allowDelete"] ?? false)) {
                throw new Exception("POS SERVER: Can not delete rows in table " + table.name);
            }
            //
            // Delete many
            //
            DbCommand cmd = null;
            int result = 0;
            try {
                OpenConnection();
                cmd = this.Command("DELETE FROM " + table.source.getTable());
                // queryData is passed as given, without AdjustQueryData or search expansion.
                ConstructWhere(cmd, table, queryData);

                PreDelete(options, table, ref cmd);

                Server.Debug.WriteLine("DbBase: Delete: query: " + PosServerUtils.GetCommandText(cmd));
                result = cmd.ExecuteNonQuery();
                Server.Debug.WriteLine("DbBase: Delete: deleted: " + result);

            } catch (Exception exc) {
                TreatException(exc, table, cmd, tr);
                Server.Debug.WriteException("DbBase: Delete(" + table.source.getTable() + " => : query:" + PosServerUtils.GetCommandText(cmd), exc);
                throw new Exception(exc.Message, exc);
            } finally {
                CloseConnection();
            }
            return result;
        }
        /// <summary>
        /// Deletes one row by the table's id column. Unlike Delete, Server.testing does not lift
        /// the permission check.
        /// </summary>
        public virtual long DeleteId(DbTableSchema table, object id, DbItem options = null) {
            // allowDelete must be a bool when present; a missing options object counts as false.
            if (!table.canDelete && !(bool)(options?["allowDelete"] ?? false)) {
                throw new Exception("POS SERVER: Can not delete rows in table " + table.name);
            }
            //
            // Delete one
            //
            DbCommand cmd = null;
            int result = 0;
            try {
                OpenConnection();
                cmd = this.Command("DELETE FROM " + table.source.getTable() + " WHERE " + table.id + " = ?");
                cmd.Parameters.Add(Parameter(table.id, table.columns[table.id], id, cmd.Parameters));

                PreDelete(options, table, ref cmd);

                Server.Debug.WriteLine("DbBase: DeleteId: query: " + PosServerUtils.GetCommandText(cmd));
                result = cmd.ExecuteNonQuery();
                Server.Debug.WriteLine("DbBase: DeleteId: deleted: " + result);

            } catch (Exception exc) {
                TreatException(exc, table, cmd, tr);
                Server.Debug.WriteException("DbBase: DeleteId(" + table.source.getTable() + " => : query:" + PosServerUtils.GetCommandText(cmd), exc);
                throw new Exception(exc.Message, exc);
            } finally {
                CloseConnection();
            }
            return result;
        }
        /// <summary>
        /// Inserts when id is empty or no row has it, and updates otherwise. On insert, a given id
        /// is copied into itemData["id"] so the new row keeps it, and id is replaced by Insert's
        /// result. The returned item holds "id", plus "updated" with the row count on update.
        /// </summary>
        public virtual DbItem Set(DbTableSchema table, ref object id, DbItem itemData, DbItem options = null) {
            DbItem result = new DbItem();
            // Exists opens and closes its own connection unless the caller already holds one open.
            if (DbItem.IsEmpty(id) || !this.Exists(table, id)) {
                // This writes into the caller's itemData.
                if (!DbItem.IsEmpty(id)) {
                    itemData["id"] = id;
                }
                id = this.Insert(table, itemData, options);
                result["id"] = id;
            } else {
                result["id"] = id;
                result["updated"] = this.UpdateId(table, id, itemData, options);
            }
            return result;
        }
        /// <summary>
        /// Inserts one row from itemData: each key is mapped to its external column, and only
        /// columns the schema marks insertable with a non-null value get a "?" and a parameter.
        /// PreInsert can then change the parameters and the fields and values text before the
        /// statement is built. Unknown keys are skipped with a warning.
        /// </summary>
        public virtual object Insert(DbTableSchema table, DbItem itemData, DbItem options = null) {
            // The schema's canInsert flag, or an allowInsert = true option, is required.
            if (!table.canInsert && !(bool)(options?["allowInsert"] ?? false)) {
                throw new Exception("Schema.json: Can not insert rows in table " + table.name);
            }
            //
            // Insert item
            //
            object result = null;
            var fields = "";
            var values = "";
            var params_num = itemData.Count;
            var sql_insert = "";
            DbCommand cmd = null;
            
            try {
                OpenConnection();

                cmd = this.Command("");
                var i = 0;
                // Keys and parameters stay in the same order, which the positional "?" marks rely
                // on.
                foreach (var modelColumn in itemData.Keys) {
                    if (modelColumn == null) continue;
                    var modelCol = table.GetModelColumn(modelColumn); //get external column for this model
                    var dbColumn = table.GetExternalColumn(modelColumn); //get external column for this model
                    
                    // A table with no column list skips every key, leaving an empty column list.
                    if (table.columns == null || !table.columns.ContainsKey(dbColumn)) {
                        Server.Debug.WriteLine("DbBase: Insert: warning: field '" + dbColumn + "' not found in " + table.name);
                        continue;
                    }

                    DbColumn col = table.columns[dbColumn];
                    try {
                        // Null values are left out of the statement, so the database default
                        // applies to that column.
                        if (col.Insert && itemData[modelColumn] != null) {
                            cmd.Parameters.Add(Parameter(dbColumn, col, itemData[modelColumn], cmd.Parameters));
                            // A column named desc collides with the SQL keyword DESC, so it is
                            // wrapped in backticks.
                            if (dbColumn == "desc") dbColumn = "`desc`";
                            fields += dbColumn + ", ";
                            values += "?, ";
                        } else {
                            continue; //avoids add column and value array index increment
                        }
                    }
                    catch (Exception exc) {
                        Server.Debug.WriteException("DbBase: Insert: exc adding parameter " + dbColumn, exc);
                        throw new Exception(exc.Message, exc);
                    }
                    i++;
                }

                //
                // Preinsert allowing overrides and injections
                //
                PreInsert(options, table, ref cmd, ref fields, ref values);

                //
                // Construct the sql query
                //
                sql_insert = "insert into " + table.source.getTable() + " (" + fields.TrimEnd(' ', ',') + ") values (" + values.TrimEnd(' ', ',') + ")";
                // Built after PreInsert, so its changes to fields and values reach the SQL: "code,
                // price, " and "?, ?, " give "insert into t (code, price) values (?, ?)".
                cmd.CommandText = sql_insert;

                // Inserts into the errors and operations tables are not logged.
                if (table.source.getTable() != "errors" && table.source.getTable() != "operations") Server.Debug.WriteLine("DbBase: Insert: query: " + PosServerUtils.GetCommandText(cmd)); 

                // result holds the affected-row count, unless PostInsert replaces it.
                result = cmd.ExecuteNonQuery();

                if (table.source.getTable() != "errors" && table.source.getTable() != "operations") Server.Debug.WriteLine("DbBase: Insert: done: " + result); 

                //
                // PostInsert allowing overrides and injections
                //
                PostInsert(ref result, table, cmd.Parameters, options);

            } catch (Exception exc) {
                TreatException(exc, table, cmd, tr);
                Server.Debug.WriteException("DbBase: Insert: " + table.name + " sql: '" + PosServerUtils.GetCommandText(cmd) + "' exception ", exc);
                throw new Exception(exc.Message, exc);
            } finally {
                CloseConnection();
            }
            return result;
        }

        /// <summary>
        /// Updates every row matching the SearchOptions conditions with the mapped values from
        /// itemData. SET parameters are added before ConstructWhere adds the WHERE parameters,
        /// matching their order in the text. Keys not in the schema are ignored, and an id whose
        /// value is "*" is not written. With no conditions, every row is updated.
        /// </summary>
        public virtual long Update(DbTableSchema table, SearchOptions queryData, DbItem itemData, DbItem options = null) {
            if (!table.canUpdate && !(bool)(options?["allowUpdate"] ?? false)) {
                throw new Exception("Schema.json: Can not update rows in table " + table.name);
            }
            //
            // Update many items
            //
            long result = 0;
            var fields = "";
            var params_num = itemData.Count;

            DbCommand cmd = null;
            try {
                OpenConnection();
                queryData = AdjustQueryData(queryData);
                ExpandSearches(table, queryData);

                // The trailing spaces leave room for the SET list appended below.
                cmd = this.Command("UPDATE " + table.source.getTable() + " SET  ");
                var i = 0;
                foreach (var modelColumn in itemData.Keys) {
                    if (modelColumn == null) continue;
                    var modelCol = table.GetModelColumn(modelColumn);
                    var dbColumn = table.GetExternalColumn(modelColumn); //get external column for this model

                    //check if updating a specific ID -> edit is not allowed
                    if (modelCol == "id" && (itemData[modelCol] is string && (string)itemData[modelCol] == "*")) {
                        // An id value of "*" is skipped, so it never reaches the SET list.
                        continue;
                    }
                    if (table.columns != null && table.columns.ContainsKey(dbColumn)) {
                        DbColumn col = table.columns[dbColumn];
                        cmd.Parameters.Add(Parameter(dbColumn, col, itemData[modelColumn], cmd.Parameters));
                        if (dbColumn == "desc") dbColumn = "`desc`";
                        fields += dbColumn;
                        fields += " = ?";
                        fields += ", ";
                        i++;
                    }
                }
                // Removes the ", " after the last assignment.
                cmd.CommandText += fields.TrimEnd(' ', ',');

                // Searches expanded above become part of this WHERE clause.
                ConstructWhere(cmd, table, queryData);

                Server.Debug.WriteLine("DbBase: Update: query: " + PosServerUtils.GetCommandText(cmd));

                // The SQL was logged before this hook, so interpolated "[[name]]" values do not
                // show in the log.
                PreUpdate(options, table, ref cmd, ref fields);

                result = cmd.ExecuteNonQuery();

                Server.Debug.WriteLine("DbBase: Update: done: " + result);

                PostUpdate(ref result, options, tr);

            } catch (Exception exc) {
                TreatException(exc, table, cmd, tr);
                Server.Debug.WriteException("DbBase: Update: '" + PosServerUtils.GetCommandText(cmd) + "' exception ", exc);
                throw new Exception(exc.Message, exc);
            } finally {
                CloseConnection();
            }
            return result;
        }
        /// <summary>
        /// Updates the row with the given id, either a plain id or "col:value", using every mapped
        /// key of itemData. The id parameter is added after the SET parameters, matching the final
        /// "WHERE col = ?". If no row is changed it throws, so callers such as Set can tell a
        /// missing row from a success.
        /// </summary>
        public virtual long UpdateId(DbTableSchema table, object id, DbItem itemData, DbItem options = null) {
            if (!table.canUpdate && !(bool)(options?["allowUpdate"] ?? false)) {
                throw new Exception("Schema.json: Can not update rows in table " + table.name);
            }
            //
            // Update item
            //
            long result = 0;
            var fields = "";
            var params_num = itemData.Count;
            var sql = "";

            DbCommand cmd = null;
            var idModel = "id";
            var idDbCol = table.id;
            var idVal = id;
            try {
                OpenConnection();
                // A null id throws here inside the try, so it goes through the same handling as
                // other failures.
                if (id.ToString().Contains(":")) {
                    var idAndCol = id.ToString().Split(':');
                    idModel = idAndCol[0];
                    idDbCol = table.GetExternalColumn(idAndCol[0]);
                    idVal = idAndCol[1];
                }

                cmd = this.Command("");
                var i = 0;
                foreach (var modelName in itemData.Keys) {
                    if (modelName == null) continue;
                    var modelCol = table.GetModelColumn(modelName);
                    var dbCol = table.GetExternalColumn(modelName); //get external column for this model

                    if (table.columns != null && table.columns.ContainsKey(dbCol)) {
                        DbColumn c = table.columns[dbCol];
                        cmd.Parameters.Add(Parameter(dbCol, c, itemData[modelName], cmd.Parameters));
                        if (dbCol == "desc") dbCol = "`desc`";
                        fields += dbCol;
                        fields += " = ?";
                        fields += ", ";
                        i++;
                    }
                }
                // "code:A1" updates the row whose external code column equals A1.
                sql = "UPDATE " + table.source.getTable() + " SET  " + fields.TrimEnd(' ', ',') + " WHERE " + idDbCol + " = ?";
                // idDbCol must be a key of table.columns, or this lookup throws.
                cmd.Parameters.Add(Parameter(idDbCol, table.columns[idDbCol], idVal, cmd.Parameters));
                cmd.CommandText = sql;

                Server.Debug.WriteLine("DbBase: UpdateId: query: " + PosServerUtils.GetCommandText(cmd));

                PreUpdate(options, table, ref cmd, ref fields);

                result = cmd.ExecuteNonQuery();

                // Thrown inside the try, so the catch logs it and rethrows with the same message.
                if (result == 0) {
                    throw new Exception("update_failed_zero_items_updated");
                }

                Server.Debug.WriteLine("DbBase: UpdateId: done: " + result); 

                PostUpdate(ref result, options, tr);

            } catch (Exception exc) {
                TreatException(exc, table, cmd, tr);
                Server.Debug.WriteException("DbBase: UpdateId: '" + PosServerUtils.GetCommandText(cmd) + "' exception ", exc);
                throw new Exception(exc.Message, exc);
            } finally {
                CloseConnection();
            }
            return result;
        }
        #endregion
    }
}
