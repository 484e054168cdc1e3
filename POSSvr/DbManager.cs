/*
 * Maps table names from a schema to module objects that serve them, building each one on first
 * request and caching it. The indexer and GetTable pick the module type from the table's source
 * type. "sqlite" and "dbase" tables get a BaseDbModuleImpl. "dbModule" tables get a class loaded
 * by name through GetModule. Two dictionaries hold the results for reuse: one keyed by table name
 * and one keyed by module class name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Reflection;
using System.Runtime.Remoting;

namespace POSSvr
{
    public class DbManager
    {
        DbSchema schema;
        BaseDbData dbData;
        /// <summary>
        /// Keyed by table name; holds only tables that were resolved without an exception.
        /// </summary>
        Dictionary<string, IBaseDbModule> tables = new Dictionary<string, IBaseDbModule>();

        /// <summary>
        /// Keyed by module class name alone, so tables that name the same class share one instance.
        /// </summary>
        Dictionary<string, IBaseDbModule> modules = new Dictionary<string, IBaseDbModule>();

        public DbManager(DbSchema schema, BaseDbData dbData)
        {
            this.schema = schema;
            this.dbData = dbData;
        }

        public IBaseDbModule this[string tableName]
        {
            get
            {
                return GetTable(tableName);
            }
        }

        IBaseDbModule GetTable(string tableName)
        {
            // A cached table is returned without looking at the schema again.
            if (tables.Keys.Contains(tableName))
                return tables[tableName];


            if (schema.tables.ContainsKey(tableName))
            {
                DbTableSchema table = schema.tables[tableName];
                switch (table.source.getBaseType())
                {
                    // The sqlite and dbase cases do the same thing: each builds a BaseDbModuleImpl
                    // from this manager's dbData and the table's schema entry.
                    case "sqlite":
                        {
                            var res = new BaseDbModuleImpl();
                            res.Init(dbData, table);
                            tables[tableName] = res;
                        }
                        break;
                    case "dbase":
                        {
                            var res = new BaseDbModuleImpl();
                            res.Init(dbData, table);
                            tables[tableName] = res;
                        }
                        break;
                    // This branch reads Server.schema and Server.dbData through GetModule, not the
                    // fields passed to the constructor.
                    case "dbModule":
                        var module = GetModule(tableName);
                        tables[tableName] = module;
                        break;
                    default:
                        // Nothing is cached when the source type is unknown, so every later call
                        // for this table throws again.
                        throw new ManagerDBException("ManagerDB: Can not find table type: '" + table.source.getBaseType() + "'");
                }
            }
            else
            {
                throw new ManagerDBException("ManagerDB: Can not find table on schema: '" + tableName + "'");
            }

            return tables[tableName];
        }

        public IBaseDbModule GetModule(string tableName)
        {
            // Indexing the dictionary throws KeyNotFoundException if Server.schema has no such
            // table.
            DbTableSchema table =  Server.schema.tables[tableName];
            DbSource src = table.source;
            var dbModule = GetModule(tableName, src.assembly, src.name_space, src.name, Server.dbData);
            return dbModule;
        }





        public IBaseDbModule GetModule(string tableName, string assembly, string name_space, string module_name , BaseDbData data)
        {
                // An empty or null assembly defaults to the entry assembly's path, and an empty
                // namespace defaults to "POSSvr".
                if (assembly == null || assembly == "")
                    assembly = Assembly.GetEntryAssembly().CodeBase;
                if (name_space == null || name_space == "")
                    name_space = "POSSvr";

                // The cache hit ignores assembly and namespace, so the first instance created for
                // a class name is returned for every later call.
                if (modules.ContainsKey(module_name))
                {
                    return modules[module_name];
                }
                else
                {
                    // The type name is the namespace and module name joined by a dot; for example
                    // "POSSvr" and "Orders" give "POSSvr.Orders".
                    ObjectHandle objectHandle = Activator.CreateInstanceFrom(assembly, name_space + "." + module_name);
                    IBaseDbModule dbModule = (IBaseDbModule)objectHandle.Unwrap();
                    // The module is cached only once Init has run; if Init throws, a later call
                    // creates it again.
                    ((BaseDbModule)dbModule).Init(Server.dbData, Server.schema.tables[tableName]);
                    modules[module_name] = dbModule;
                    return dbModule;
                }
        }
    }
}
