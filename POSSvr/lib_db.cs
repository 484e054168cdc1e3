/*
 * Builds table schemas that link model column names to the columns of DBF or SQLite tables, and
 * controls which tables non-admin callers may use. DbSchema.Load walks every configured
 * DbTableSchema. It reads each table's real columns from the database, then fills in names and
 * typed defaults, and finally applies inheritance through source.main or source.extends. Each
 * table's columns dictionary is keyed by database column name, while columnMaps turns model names
 * back into database names, and both are filled during Load. GeneratePublicSchema then produces
 * clones keyed by model names. PosCrypto separately encodes text by XOR with a key plus a two-byte
 * version prefix, wrapped in base64.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SQLite;
using System.Data.Common;
using POSLib;

namespace POSSvr
{
    /* 
    DbTableSchema is the ORM to deal with data tables coming from a tables in a database.
    controls: names of colums, mapping with Server table columns, types , defaults, etc
    */
    public class DbTableSchema
    {
        /// <summary>
        /// Set by DbSchema.Load from the key of this schema in DbSchema.tables.
        /// </summary>
        public string name;
        /// <summary>
        /// Database name of the id column, not the model name. It is set from a column mapped to
        /// "id" (DBF), from the first primary key (SQLite), or from the extended table.
        /// </summary>
        public string id;
        public DbSource source;
        public DbSort[] sorts;
        public DbSearch[] searches;
        public DbCondition[] extraFilters;
        public DbExtraColumn[] extraColums;
        public bool idRequired = false;
        public decimal idMinValue = 0;
        public decimal idMaxValue = -1;
        public bool canInsert = true;
        public bool canUpdate = true ;
        public bool canDelete = true;
        public bool hasDocument = false;
        public bool distinct = false;

        /// <summary>
        /// Keyed by database column name after loading; in a PublicClone it is keyed by model name
        /// instead. FillDbfSchema and FillSQLiteSchema add columns found only in the database.
        /// </summary>
        public Dictionary<string, DbColumn> columns = new Dictionary<string, DbColumn>();
        public Dictionary<string, string> columnMaps = new Dictionary<string, string>();         // maps model cols to Database Columns
        public Dictionary<string, string[]> data = new Dictionary<string, string[]>();

        public DbTableSchema()
        {
        }

        /// <summary>
        /// Clona conversión de db->model incluida
        /// *** ATENCIÓN --> idMinValue, idMaxValue no estan relacionadas con valores de BBDD
        /// </summary>
        /// <returns></returns>
        public DbTableSchema PublicClone()
        {
            // Only the fields copied below reach the clone; extraFilters, extraColums, distinct,
            // columnMaps and data keep their defaults.
            DbTableSchema i = new DbTableSchema();
            i.name = name;
            i.id = id;
            i.idRequired = idRequired;
            i.idMinValue = idMinValue;
            i.idMaxValue = idMaxValue;
            i.canInsert = canInsert;
            i.canUpdate = canUpdate;
            i.canDelete = canDelete;
            i.hasDocument = hasDocument;
            // The clone gets its own sorts and searches, whose fields are renamed below.
            i.sorts = sorts?.Select(s => new DbSort(s.field, s.direction)).ToArray();
            i.searches = searches?.Select(s => new DbSearch(s.field, s.op, s.pattern)).ToArray();
            i.source = source;
            string mapTo = "";
            string key = "";
            try
            {
                // Keeps editable columns only, keyed by their model name when mapped. For example,
                // key "CODART" with mapTo "code" becomes key "code", and its copy has mapTo and
                // name cleared. A second column landing on the same key makes ToDictionary throw,
                // and key/mapTo then hold the last pair read.
                i.columns = columns.Where(p => p.Value.Edit).ToDictionary(p => {key = p.Key;  mapTo = p.Value.mapTo; return mapTo != null ? mapTo : key; }, p => { DbColumn c = new DbColumn(); c.Inherit(p.Value); c.mapTo = null; c.name = null; return c; });
            }
            catch (Exception e)
            {
                throw new Exception("Duplicated column '" + key + "' with mapTo '" + mapTo + "' in table schema '" + name + "' Exc:" + e.Message);
            }
            if (i.sorts != null)
            {
                foreach(DbSort s in i.sorts)
                {
                    // Looks the field up in this schema's database-keyed columns, so a database
                    // field name becomes its model name and unmapped names stay as they are.
                    s.field = GetModelColumn(s.field);
                }
            }
            if (i.searches != null)
            {
                foreach (DbSearch s in i.searches)
                {
                    s.field = GetModelColumn(s.field);
                }
            }

            return i;
        }
        /// <summary>
        /// returns the posiion index of the id column of the table (fields/objects in JSON). Only to standarize column names as 'id'
        /// so ['name','age','id','phone']  -> returns 2, so the id has to be in that position in the data fields
        /// </summary>
        internal int FindIdPos()
        {
            // Counts keys enumerated before the id key. If id is null or absent, the result equals
            // columns.Count; with null columns it is 0.
            int x = 0;
            if (columns == null) return 0;
            foreach(string c in columns.Keys)
            {
                if (c == id)  break;
                x++;
            }
            return x;
        }

        public string GetModelColumn(string externalColumn)
        {
            try
            {
                if (columns.ContainsKey(externalColumn) && columns[externalColumn].mapTo != null)
                {
                    return columns[externalColumn].mapTo;
                }
            }catch(Exception e)
            {
                // A null argument makes ContainsKey throw; that is logged here, and the null name
                // is then returned unchanged.
                Server.Debug.WriteException("BaseDBSchema: GetModelColumn", e);
            }
             
            return externalColumn;
        }
        public string[] GetModelColumns(string[] alienCols)
        {
            // Output keeps the input order and length, one translated name per slot.
            string[] cols = new string[alienCols.Length];
            int i = 0;
            foreach(string a in alienCols)
            {
                cols[i]=GetModelColumn(a);
                i++; 
            }
            return cols;
        }
        public string GetExternalColumn(string modelColumn)
        {
            // columnMaps is filled while the schema loads (model name to database name); any name
            // with no map comes back unchanged.
            if (columnMaps.ContainsKey(modelColumn))
            {
                return columnMaps[modelColumn];
            }
            return modelColumn;
        }
        public string[] GetExternalColumns(string[] modelCols)
        {
            string[] cols = new string[modelCols.Length];
            int i = 0;
            foreach (string a in modelCols)
            {
                cols[i] = GetExternalColumn(a);
                i++;
            }
            return cols;
        }
        public string GetAliasedColumn(string modelColumn)
        {
            if (columnMaps.ContainsKey(modelColumn))
            {
                // For example, columnMaps["code"] = "CODART" yields "CODART as code", so query
                // results come back under the model name.
                return columnMaps[modelColumn] +" as "+modelColumn ;
            }
            return modelColumn;
        }
        public string GetQueryColumns(bool bModelColums, bool bAll=false)
        {
            // With no columns known, every field is selected.
            if (columns == null) return "*";
            List<string> c = new List<string>();
            foreach (KeyValuePair<string, DbColumn> i in columns)
            {
                // bAll also takes columns not flagged Select, such as those only found in the
                // database.
                if (i.Value.Select || bAll)
                {
                    if (bModelColums && i.Value.mapTo != null)
                    {
                        if (i.Value.trueValue != null)
                        {
                            // With a trueValue the column is selected as a comparison, so the
                            // result is a boolean. For example, name ESTADO, trueValue T and mapTo
                            // active give "ESTADO=T as 'active'".
                            c.Add(i.Value.name + (i.Value.trueValue!=null? "="+ i.Value.trueValue : "")+ " as '" + i.Value.mapTo + "'");
                        } else
                        {
                            c.Add(i.Value.name + " as '" + i.Value.mapTo + "'");
                        }
                    } else
                    {
                        // Uses name rather than the dictionary key; Load sets name to the key when
                        // it was not given.
                        c.Add(i.Value.name);
                    }
                }
            }
            return string.Join(", ", c.ToArray());
        }
        /// <summary>
        /// Boolean wether a column is defined on the schema
        /// </summary>
        /// <param name="col"></param>
        /// <returns></returns>
        public bool HasColumn(string col)
        {
            return columns.Keys.Contains(col);
        }

        public void FillDbfSchema(System.Data.DataTable schema)
        {
            if (columns == null)
            {
                columns = new Dictionary<string, DbColumn>();
            }

            // First pass: iterates a copy so entries can be removed inside the loop. Each
            // configured column must appear among the DBF's fields.
            foreach (KeyValuePair<string, DbColumn> kv in columns.ToArray()) // remove not found columns early, avoids repeated messages
            {
                string k = kv.Key;
                if (k == "RECNO()") continue;  // DBF speficic column to allow edit and search
                bool found = false;
                k = k.Split("___")[0]; // case conflicting columns with different REFERENCE tbales
                foreach (System.Data.DataRow i in schema.Rows)
                {
                    // Field names are compared case-insensitively.
                    if (((string)i["ColumnName"]).ToLower() == k.ToLower())
                    {
                        found = true;
                        break;
                    }
                }
                if (!found)  // column on schema NOT FOUND on DB table!!!!
                {
                    columns.Remove(kv.Key);
                    // A missing required column shows the error and ends the whole process with
                    // code -1; an optional one is dropped with a warning.
                    if (kv.Value.Required)
                    {
                        ServiceUtils.ShowMessage("Error: column required by schema_dbase.json '" + kv.Key + "' mapping to '" + kv.Value.mapTo + "' not found on DB table '" + source.getTable() + "'", Translator.Translate("POS Server"));
                        Environment.Exit(-1);
                    }
                    else
                    {
                        ServiceUtils.ShowMessage("Warning: column specified in schema_dbase.json '" + kv.Key + "' mapping to '" + kv.Value.mapTo + "' not found on DB schema for table '" + source.getTable() + "'", Translator.Translate("POS Server"));
                    }
                }
            }
            // Columns with no configured position get 1000, 1001, ... in DBF field order.
            int j = 1000;
            foreach (System.Data.DataRow i in schema.Rows) {
                string k = (string)i["ColumnName"];
                // A schema column matches its DBF field whatever the case, as in the check above.
                k = columns.Keys.FirstOrDefault(c => c.ToLower() == k.ToLower()) ?? k;
                string t = i["DataType"].ToString();
                DbColumn col = null;
                if (columns.ContainsKey(k)) col = columns[k];
                if (col != null)  // override from Table Schema
                {
                    System.Diagnostics.Trace.WriteLine("FillDbfSchema: table: "+name+" col:"+k+" -> "+ col.mapTo+ " loaded form schema_dbase.json");
                    if (col.type == null) col.type = GetType(t);
                    // Records the model-to-database map; a column mapped to "id" also becomes this
                    // table's id.
                    if (col.mapTo != null) { columnMaps[col.mapTo] = k;
                        if (col.mapTo == "id") id = k;  // instead of id we can use ref
                    }
                    if (col.pos == -1) col.pos = j; // no order specified in Schema
                }
                else
                {   // if not created in TableSchema, creates new one from DB
                    if (columns.ContainsKey(k) == false) {
                        System.Diagnostics.Trace.WriteLine("FillDbfSchema: table: " + name + " col:" + k + " loaded form DB schema");
                        // Fields only present in the DBF are added as neither selected nor
                        // editable. GetQueryColumns leaves them out unless bAll is set, and
                        // PublicClone leaves them out entirely.
                        col = new DbColumn();
                        col.Select = false;
                        col.type = GetType(t);
                        col.pos = j;
                        col.Edit = false;
                        try
                        {
                            columns.Add(k, col);
                        }
                        catch
                        {
                            throw;
                        }
                    }
                }
                j++;
            }
            // RECNO() is not a DBF field, so the loop above never maps it; it is mapped here and
            // needs a non-null mapTo.
            if (columns.ContainsKey("RECNO()"))
            {
                columnMaps[columns["RECNO()"].mapTo] = "RECNO()";
            }
        }

        public void FillSQLiteSchema(string tableName, DbConnection con, System.Data.DataTable schema)
        {
            if (columns == null)
            {
                columns = new Dictionary<string, DbColumn>();
            }
            foreach (System.Data.DataRow i in schema.Rows)
            {
                long j = ((long)i[0])+1000;
                string k = (string)i[1];
                string t = i[2].ToString();
                bool rq = ((long)i[3]) == 1;
                object defaultValue = i[4];
                bool pri = ((long)i[5]) == 1;
                // Names containing ':' are passed over.
                if (k.Contains(":")) continue;  // no FK
                // Only the first primary-key column becomes id, and only when the schema gave
                // none.
                if (id == null & pri)
                {
                    id = k;
                }
                if (columns.ContainsKey(k))  // joins TableSchema columns with ones found on DB
                {
                    DbColumn col = columns[k];
                    // The database can make a column required but never clears a Required set by
                    // the schema.
                    if (!col.Required) col.Required = rq;
                    if (col.type == null) col.type = GetType(t);
                    if (col.defaultValue == null)
                    {
                        if (defaultValue != null)
                        {
                            col.defaultValue = defaultValue;
                        }
                        else { col.defaultValue = GetDefaultValue(t); }
                    }
                    if (col.mapTo != null)
                    {
                        columnMaps[col.mapTo] = k;
                    }
                    if (col.pos == -1) col.pos = j; // no order specified in Schema
                }
                else  // if not created in TableSchema, creates new one from DB
                {
                    // Columns not in the schema are built entirely from the database row.
                    DbColumn col = new DbColumn();
                    col.pos = j;
                    col.Required = rq;
                    col.type = GetType(t);
                    col.defaultValue = (defaultValue!=null)?defaultValue: GetDefaultValue(t);
                    columns.Add(k, col);
                }
            }
            // foreign keys info from DB added to json schema for future reference
            string cmdText = "PRAGMA foreign_key_list('" + tableName + "')";
            var command = new SQLiteCommand(cmdText, (SQLiteConnection)con);
            var da = new SQLiteDataAdapter(command);
            System.Data.DataTable schemaFK = new System.Data.DataTable();
            da.Fill(schemaFK);
            //
            foreach (System.Data.DataRow i in schemaFK.Rows)
            {
                // Each foreign key records its target table on the source column, unless the
                // schema already set references.
                if (columns.ContainsKey(i["from"].ToString()) && columns[i["from"].ToString()].references == null)
                {
                    columns[i["from"].ToString()].references = new DbColumnReference() { table = i["table"].ToString() };
                }
            }

            // gets unique columns
            cmdText = "PRAGMA index_list('" + tableName + "')";
            command = new SQLiteCommand(cmdText, (SQLiteConnection)con);
            da = new SQLiteDataAdapter(command);
            System.Data.DataTable schemaIndexes = new System.Data.DataTable();
            da.Fill(schemaIndexes);

            // Only the first column of each index is read, so a unique index over several columns
            // marks just that first column Unique.
            foreach (System.Data.DataRow i in schemaIndexes.Rows)
            {
                cmdText = "PRAGMA index_info('" + i["name"] + "')";
                command = new SQLiteCommand(cmdText, (SQLiteConnection)con);
                da = new SQLiteDataAdapter(command);
                System.Data.DataTable schemaCols = new System.Data.DataTable();
                da.Fill(schemaCols);
                string k = (string)schemaCols.Rows[0]["name"];
                if (Convert.ToBoolean(i["unique"])) columns[k].Unique = true;
            }

            // Views cannot be written here, so a matching view name turns off inserts, updates and
            // deletes.
            SQLiteCommand cmd = new SQLiteCommand("SELECT count(*) FROM sqlite_master WHERE type = 'view' and name LIKE @name", (SQLiteConnection)con);
            cmd.Parameters.AddWithValue("@name", tableName);
            long count = (long)cmd.ExecuteScalar();
            if (count == 1)
            {
                // views are readonly
                canDelete = false;
                canInsert = false;
                canUpdate = false; 
            }

        }
        /// <summary>
        /// gets string/model type of a FoxPro DB type
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        private string GetType(string type)
        {
            // Maps both the .NET type names of the DBF reader and SQLite declared types to the
            // model types number, string, datetime and bool.
            switch (type)
            {
                case "System.Decimal":
                case "System.Int16":
                case "System.Int32":
                case "System.Int64":
                case "System.Double":
                case "INTEGER":
                case "DOUBLE":
                case "DECIMAL": return "number";
                case "System.String":
                case "STRING":
                case "TEXT":
                case "CHAR": return "string";
                case "System.DateTime":
                case "DATETIME":
                case "DATE": return "datetime";
                case "System.Boolean":
                case "BOOLEAN": return "bool";
            }
            // Checked after the exact matches, so "VARCHAR(50)" or "NCHAR(10)" becomes "string".
            // Any other type throws and stops the schema load.
            if (type.Contains("VARCHAR")) return "string";
            if (type.Contains("CHAR")) return "string"; // don't know what to do with char fields so far
            throw new Exception("DbTable: GetType: type not found for: "+type);
        }
        private object GetDefaultValue(string type)
        {
            // now: 'byte', 'short', 'int', 'long', 'float', 'double', 'bool', 'char', 'String' -- https://docs.microsoft.com/en-us/dotnet/api/system.type.isvaluetype
            switch (type)
            {
                // Numeric types default to a boxed int 0, text to "", datetime to
                // default(DateTime), and booleans to false.
                case "System.Decimal":
                case "System.Int16":
                case "System.Int32":
                case "System.Int64":
                case "INTEGER":
                case "DOUBLE":
                case "DECIMAL":
                return 0;
                case "System.String":
                case "STRING":
                case "TEXT":
                return "";
                case "System.DateTime":
                case "DATETIME":
                    return default(DateTime);
                case "System.Boolean":
                case "BOOLEAN":
                    return false;    
            }
            // Only VARCHAR-style names get a default by substring; other unmatched types throw.
            if (type.Contains("VARCHAR")) return "";
            // POS will produce errors after this, not implemented
            throw new Exception("GetDefaultValue: GetType: Type " + type + " not found while loading schema");
        }

    }

    /*    
    DbSchema, converts a json schema object into a DbTableSchema
    */
    public class DbSchema
    {

        public string name;
        public string version;
        public string content;
        /// <summary>
        /// Filled by GeneratePublicSchema with model-keyed clones of the tables.
        /// </summary>
        public DbSchema publicSchema;
        // map columns dbf to DBf prototype, fill up posiiton and type
        public Dictionary<string, DbTableSchema> tables = new Dictionary<string, DbTableSchema>();
        /// <summary>
        /// Per HTTP verb, lists the tables non-admin users may reach; IsAdminTable reads it.
        /// </summary>
        private Dictionary<string, string[]> userTables = new Dictionary<string, string[]>();

        private DbSchema()
        {
            // only this tables need user requests: insert or replace
            userTables["POST"] = new string[] { "sale_invoices_documents", "sale_notes_documents", "sale_orders_documents", "purchase_notes_documents", "purchase_invoices_documents" };
            userTables["GET"] = new string[] { "users", "privileges", "taxes", "rates", "prices", "stocks", "families", "series",
                "storerooms", "articles", "articles_extended", "clients", "providers", "code_alt",
                "cash", "payments", "points_of_sales", "weighing_servers",
                "sale_orders_documents", "articles_ordered",
                "purchase_notes_documents", "purchase_invoices_documents", "enterprises", "sale_invoices_documents" };
            // An empty DELETE list makes every delete an admin request.
            userTables["DELETE"] = new string[0];
        }

        public void Load(IBaseDb db, IBaseDb dbf = null)
        {
            // Tables are processed one by one in dictionary order. Steps that use another table's
            // columnMaps only see what that table has loaded so far.
            foreach (KeyValuePair<string, DbTableSchema> i in tables)
            {
                DbTableSchema t = i.Value;
                // The dictionary key becomes the schema name, which later messages and
                // GeneratePublicSchema rely on.
                t.name = i.Key;
                try
                {
                    if (t.name == "purchase_notes")
                    {
                        Server.Debug.WriteLine("");
                    }
                    // An extends target must be a configured table, or loading stops here.
                    if (t.source.extends != null && !tables.ContainsKey(t.source.extends))
                    {
                        throw new Exception("Error in schema json. Table '" + t.name + "' tries to extend an inexistant table '" + t.source.extends + "'");
                    }
                    if (t.source.getType() == "dbase")
                    {
                        try
                        {
                            dbf.OpenConnection(false);
                            LoadDbf(dbf, t);
                        }
                        catch (Exception e)
                        {
                            // Exceptions carrying this text are rethrown at once without the retry
                            // below.
                            if (e.Message.Contains("FillDbfSchema: ")) // to avod loop and different message
                            {
                                throw new Exception(e.Message,e );
                            }
                            Server.Debug.WriteException("DbSchema: Load: exception loading table " + t.source.getTable()+" trying to NOT validate", e);

                            // lets try to summarize without validation to fix unknown fields and update DBF
                            SearchOptions so = new SearchOptions(new DbItem());
                            // Retry path: inserts a record with id -1 without validation, deletes
                            // it again, then reads the DBF schema once more. The insert uses the
                            // id column as the search key, so t.id must already be set.
                            so.searchObject[t.id] = -1; 
                            dbf.Insert(t, so.searchObject, new DbItem() { ["insertAllFields"] = false, ["noValidate"] = true });
                            dbf.Delete(t, so, null);
                            LoadDbf(dbf, t);
                        } finally
                        {
                            // The DBF connection is closed whether loading succeeded, was retried
                            // or failed.
                            dbf.CloseConnection(false);
                        }
                    }
                    else if (t.source.getType() == "sqlite")
                    {
                        try
                        {
                            db.OpenConnection(false);
                            LoadSQLite(db.Connection(), t);
                        }
                        catch (Exception e)
                        {
                            if(Server.Debug != null) Server.Debug.WriteException("DbSchema: Load: exception loading sqlite table " + t.source.getTable() + " trying to NOT validate", e);
                            // SQLite failures are logged and rethrown with no retry.
                            throw new Exception(e.Message, e);
                        }
                        finally
                        {
                            db.CloseConnection(false);
                        }
                    }
                    else if (t.source.type != "dbModule" && t.source.extends == null)
                    {
                        // Tables of type dbModule, or tables that extend another, load no database
                        // columns and get them through the steps below.
                        throw new Exception("DbSchema: Load: can not find dbtype of: " + t.name + " -> " + t.source.name + ":" + t.source.type);
                    }
                    // dbSchema tables inherits options from main table, plain swap       

                    foreach (KeyValuePair<string, DbColumn> c in t.columns)
                    {
                        DbColumn item = c.Value;
                        string kc = c.Key;
                        if (item.name == null)
                        {
                            // Columns without an explicit database name use their dictionary key.
                            item.name = kc;
                        }
                        // Only plain string defaults are converted; strings containing "[[" and
                        // non-string values stay as they are.
                        if (item.defaultValue != null && !(item.defaultValue is DBNull) && item.defaultValue is string && !((string)item.defaultValue).Contains("[["))
                        {
                            try
                            {
                                switch (item.type)
                                {
                                    case "bool":
                                        // Any text other than "true" becomes false.
                                        item.defaultValue = (string)item.defaultValue=="true" ? true : false;
                                        break;
                                    case "number":
                                        // Whitespace is removed first, so " 1 000 " becomes 1000.
                                        item.defaultValue = double.Parse(((string)item.defaultValue).RemoveWhitespaces());
                                        break;
                                }
                            }
                            catch(Exception e)
                            {
                                // A failed conversion is logged and the original string stays as
                                // the default.
                                Server.Debug.WriteException("DBSchema: Load: converting default value", e);
                            }
                        }

                    }

                    // Tables without searches get two defaults: id with pattern "?" and name with
                    // pattern "%?%".
                    if (t.searches == null)
                    {
                        t.searches = new DbSearch[2];
                        t.searches[0] = new DbSearch("id", "=", "?");
                        t.searches[1] = new DbSearch("name", "=", "%?%");
                    }
                    if (t.source.main != null)
                    {
                        if (!tables.ContainsKey(t.source.main))
                        {
                            throw new Exception("DbSchema: Load: can not find main table (" + t.source.main + ") of " + t.name);
                        }
                        // A table with a main shares the main table's source. Each of its columns
                        // inherits from the main column it maps to, found by turning its name
                        // through the main table's columnMaps.
                        t.source.source = tables[t.source.main].source;
                        foreach (KeyValuePair<string, DbColumn> c in t.columns)
                        {
                            string mainColumn = tables[t.source.main].GetExternalColumn(c.Value.name);

                            if (tables[t.source.main].columns.ContainsKey(mainColumn))
                            {
                                t.columns[c.Key].Inherit(tables[t.source.main].columns[mainColumn]);
                            }
                        }
                    }
                    if (t.source.extends != null)
                    {
                        // An extending table takes the parent's id and source. It inherits every
                        // parent column, creating ones it lacks, and takes sorts, searches, extra
                        // columns and filters only where it has none.
                        t.id = tables[t.source.extends].id;
                        t.source.source = tables[t.source.extends].source;
                        foreach (KeyValuePair<string, DbColumn> xc in tables[t.source.extends].columns)
                        {
                            if (t.columns.ContainsKey(xc.Key))
                            {
                                t.columns[xc.Key].Inherit(xc.Value);
                            }
                            else
                            {
                                t.columns[xc.Key] = new DbColumn();
                                t.columns[xc.Key].Inherit(xc.Value);
                            }
                        }
                        if (t.sorts == null)
                        {
                            t.sorts = tables[t.source.extends].sorts;
                        }
                        if (t.searches == null)
                        {
                            t.searches = tables[t.source.extends].searches;
                        }
                        if (t.extraColums == null)
                        {
                            t.extraColums = tables[t.source.extends].extraColums;
                        }
                        if (t.extraFilters == null)
                        {
                            t.extraFilters = tables[t.source.extends].extraFilters;
                        }
                        foreach (KeyValuePair<string, string> xc in tables[t.source.extends].columnMaps)
                        {
                            // Add throws if this table already maps the same model name.
                            t.columnMaps.Add(xc.Key, xc.Value);
                        }
                    }
                    foreach (KeyValuePair<string, DbColumn> xc in t.columns)
                    {
                        // Runs last for every column, once defaults and inherited settings are in
                        // place.
                        xc.Value.fillOptionsModel();
                    }
                }
                catch (Exception e)
                {
                    if (Server.Debug != null) Server.Debug.WriteException("DbSchema: Load: exception loading table " + t.source.getTable(), e);
                    // Errors are logged with the table name and rethrown wrapped, so one bad table
                    // aborts the whole Load.
                    throw new Exception(e.Message, e);
                }

            }
        }

        public void GeneratePublicSchema()
        {
            // Rebuilds the public schema from scratch; only tables with a columns dictionary are
            // cloned.
            publicSchema = new DbSchema();
            foreach (string k in tables.Keys)
            {
                if (k == "families")
                {
                    Server.Debug.WriteLine("");
                }
                if (tables[k].columns != null)
                {
                    publicSchema.tables[k] = tables[k].PublicClone();
                }
            }
            
        }

        private static void LoadDbf(IBaseDb dbf, DbTableSchema table)
        {
            try
            {
                // The reader is opened only to get its schema table; rows with ColumnName and
                // DataType describe the DBF fields.
                string cmdText = "select * from "+ table.source.getTable();  
                using (System.Data.Common.DbCommand command = dbf.Command(cmdText))
                using (System.Data.Common.DbDataReader reader = command.ExecuteReader())
                {
                    System.Data.DataTable schemaTable = reader.GetSchemaTable();
                    table.FillDbfSchema(schemaTable);
                }
            }
            catch (Exception e)
            {
                Server.Debug.WriteException("DbSchema: LoadDbf: exception ", e);
                throw new Exception(e.Message, e);
            }
        }

        private static void LoadSQLite(DbConnection con, DbTableSchema table)
        {
            try
            {
                string tableName = table.source.getTable();
                // The table_info result is passed to FillSQLiteSchema along with the open
                // connection, which it also uses for foreign keys, indexes and the view check.
                string cmdText = "PRAGMA table_info(" + tableName + ")";
                var command = new SQLiteCommand(cmdText, (SQLiteConnection)con);
                var da = new SQLiteDataAdapter(command);
                System.Data.DataTable schemaTable = new System.Data.DataTable();
                da.Fill(schemaTable);
                table.FillSQLiteSchema(tableName, con, schemaTable);
            }
            catch (Exception e)
            {
                Server.Debug.WriteException("DbSchema: LoadDb: exception on table " + table.source.getTable(), e);
                throw new Exception(e.Message, e);
            }
        }

        internal bool IsAdminTable(string verb, string table)
        {
            // Returns true when the verb has no list or the table is not in it. For example,
            // ("GET", "users") gives false, while ("PUT", "users") gives true.
            bool r = true;
            if (userTables.ContainsKey(verb))
            {
                r = !userTables[verb].Contains(table);
            }
            return r;
        }
    }

    /// <summary>
    /// Encrypt and Decrypt form a pair. The output is base64 of two version bytes followed by each
    /// character XORed with the key, which is repeated cyclically.
    /// </summary>
    public class PosCrypto
    {
        /// <summary>
        /// Encrypts a text into a base64 encoded text, including version
        /// </summary>
        /// <param name="version"> 2 bytes version for crypto</param>
        /// <param name="key">Key</param>
        /// <param name="txt">text to encrypt</param>
        /// <returns></returns>
        public static string Encrypt(string version, string key, string txt)
        {
            // Empty text stays empty. The characters at index 0 and 2 of version form the prefix,
            // so version needs at least three characters.
            if (txt == "") return "";
            byte[] data = new byte[txt.Length + 2];
            data[0] = (byte)version[0];
            data[1] = (byte)version[2];
            for (int i = 0; i < txt.Length; i++)
            {
                // Key characters repeat cyclically: text position i uses key[i % key.Length], and
                // the result is cut to one byte.
                data[i + 2] = (byte)(txt[i] ^ key[i % key.Length]);
            }
            string textEnc = System.Convert.ToBase64String(data);
            return textEnc;
        }
        /// <summary>
        /// Decrypts a text encoded in base64 with version to a plain text
        /// </summary>
        /// <param name="key"></param>
        /// <param name="txt"></param>
        /// <returns></returns>
        public static string Decrypt(string key, string txt)
        {
            // Empty input, invalid base64 or fewer than three bytes all return "".
            if (txt == "") return "";
            byte[] bytes = null;
            try
            {
                bytes = System.Convert.FromBase64String(txt);
            }
            catch (Exception e)
            {
                Server.Debug.WriteException("PosCrypto: Decrypt: exception ", e);
                return "";
            }

            if (bytes.Length < 3)
            {
                return "";
            }
            
            char[] cs = new char[bytes.Length -2];
            // Only prefix bytes 48 and 49 are decoded; with any other prefix the result is
            // bytes.Length - 2 zero characters.
            if (bytes[0] == 48 && bytes[1] == 49)
            {
                for (int i = 0; i < bytes.Length - 2; i++)
                {
                    cs[i] = (char)(bytes[i + 2] ^ key[i % key.Length]);
                }

            }
            string val = new string(cs);
            return val;
        }

    }

}
