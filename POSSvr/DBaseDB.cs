using POSLib;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.Linq;
using Trace = System.Diagnostics.Trace;

namespace POSSvr
{
    /// <summary>
    /// Utilidades de DBAse
    /// </summary>
    internal class DBaseUtils
    {
        /// <summary>
        /// Utilidad para completar las fechas horas en formato int (hhmm)
        /// </summary>
        /// <param name="date">Fecha</param>
        /// <param name="time">hora</param>
        /// <returns></returns>
        public static DateTime FullfillDate(DateTime date, string time)
        {
            try
            {
                time = time.PadLeft(4, '0');
                date = date.AddHours(int.Parse(time.Substring(0, 2)));
                date = date.AddMinutes(int.Parse(time.Substring(2, 2)));
            }
            catch { }
            return date;
        }
    }

    /// <summary>
    /// Objeto de acceso a la base de datos DBase
    /// </summary>
    internal class DBaseDB : BaseDB
    {
        string path;
        public DBaseDB(string path) : base("System.Data.OleDb",
                                      "Provider=VFPOLEDB;" +
                                        "Exclusive=No;" +
                                      "Data Source=" +
                                        path + ";", "dbase")
        {
            this.path = path;
        }

        //Habilita el acceso concurrente a la base de datos dbf
        public override void OpenConnection(bool withTransaction = false)
        {
            lock (conLock)
            {
                if (connectionsCount <= 0)
                {
                    con = provider.CreateConnection();

                    con.ConnectionString = connectionString;
                    con.Open();

                    if (withTransaction)
                    {
                        tr = con.BeginTransaction();
                    } else
                    {
                        tr = null;
                    }

                    connectionsCount = 0;
                }
                connectionsCount++;
            }
            
        }

        /// <summary>
        /// Obtiene el siguiente id de una tabla
        /// </summary>
        /// <param name="table"></param>
        /// <returns></returns>
        private Decimal GetNextId(DbTableSchema table)
        {
            String selectQuery = "select max(" + table.id + ") from " + table.source.getTable();
            DbCommand cmd = Command(selectQuery);
            Object value = cmd.ExecuteScalar();
            switch (value.GetType().Name)
            {
                case "String":
                    return Decimal.Parse((String)value) + 1;
                default:
                    if (!(value is System.DBNull))
                        return (Decimal)value + 1;
                    else
                        return 1;
            }
        }

        /// <summary>
        /// Expande los parámetros de búsqueda
        /// </summary>
        /// <param name="table"></param>
        /// <param name="searchOptions"></param>
        /// <param name="searchField"></param>
        /// <param name="searchOperation"></param>
        /// <param name="searchPattern"></param>
        /// <param name="searchValue"></param>
        protected override void ExpandSearchesInternal(DbTableSchema table, SearchOptions searchOptions, string searchField, string searchOperation, string searchPattern, string searchValue)
        {
            searchField = searchField.Trim();
            var dbField = table.GetExternalColumn(searchField);
            if (table.columns.ContainsKey(dbField))
            {
                if (searchPattern != null)
                {
                    if (table.columns[dbField].type == "string")
                    {
                        searchOptions.AddSearch(new DbCondition {
                            field = "UPPER(" + dbField + ")",
                            op = searchOperation != null && searchOperation != "=" ? searchOperation : " like ",
                            value = "UPPER(" + ToStringLiteral(searchPattern.Replace("?", searchValue)) + ")"
                        });
                    }
                    else if (table.columns[dbField].type == "number")
                    {
                        Decimal decVal;
                        if (Decimal.TryParse(searchValue, out decVal))
                        {
                            searchOptions.AddSearch(new DbCondition
                            {
                                field = dbField,
                                op = (searchOperation == null ? "=" : searchOperation),
                                value = searchPattern.Replace("?", searchValue)
                            });
                        }
                    }
                }
                else
                {
                    searchOptions.AddSearch(new DbCondition {
                        field = dbField,
                        op = searchOperation == null ? "=" : searchOperation,
                        value = searchValue
                    });
                }
            }
        }

        /// <summary>
        /// Construye un literal de cadena para FoxPro; las comillas simples se añaden con CHR(39)
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        private static string ToStringLiteral(string text)
        {
            return "'" + text.Replace("'", "' + CHR(39) + '") + "'";
        }

        /// <summary>
        /// Utilidades de seguimiento de la propiedad POST del DBAse
        /// </summary>
        /// <param name="queryData">Propiedades de transacción</param>
        /// <param name="tableSchema">Tabla</param>
        /// <param name="options">Opciones de transacción</param>
        /// <param name="dataTable">Tabla de datos</param>
        /// <param name="count">Número de registros</param>
        protected override void PostGet(SearchOptions queryData, DbTableSchema tableSchema, DbItem options, ref DataTable dataTable, ref Int64 count)
        {
            base.PostGet(queryData, tableSchema, options, ref dataTable, ref count);

            bool getExternalColumns = options != null && options.ContainsKey("getExternalColumns") ? (bool)options["getExternalColumns"] : false;
            count = dataTable.Rows.Count;
            if (count > 0)
            {
                int intOffset = Convert.ToInt32(queryData.offset);
                int intLimit = Convert.ToInt32(queryData.limit) == 0 ? 10 : Convert.ToInt32(queryData.limit); //10 registros por defecto
                DataRow[] rows = null;
                if (queryData.sorts != null)
                {
                    string orders = "";
                    foreach (DbSort sort in queryData.sorts)
                    {
                        if (getExternalColumns)
                        {
                            sort.field = tableSchema.GetExternalColumn(sort.field);
                        }
                        if (dataTable.Columns.Contains(sort.field))
                        {
                            orders = orders + sort.field + " " + sort.direction + ",";
                        }
                    }
                    rows = dataTable.Select("", orders.TrimEnd(","));
                }
                else
                {
                    rows = new DataRow[dataTable.Rows.Count];
                    dataTable.Rows.CopyTo(rows, 0);
                }

                // The page starts at the offset in every case; past the last row it is empty.
                rows = rows.Skip(intOffset).Take(intLimit == -1 ? rows.Length : intLimit).ToArray();
                dataTable = rows.Length > 0 ? rows.CopyToDataTable() : dataTable.Clone();
            }
        }

        /// <summary>
        /// Utilidades de seguimiento de la propiedad PRE INSERT del DBAse
        /// </summary>
        /// <param name="options">Opciones de transacción</param>
        /// <param name="table">Tabla de acceso a la base de datos</param>
        /// <param name="cmd">Comandos de acceso a la base de datos</param>
        /// <param name="fields">Campos a manejar en la base de datos</param>
        /// <param name="values">Valores de los campos</param>
        protected override void PreInsert(DbItem options, DbTableSchema table, ref DbCommand cmd, ref string fields, ref string values)
        {
            if (tr != null)
            {
                ((OleDbConnection)con).MakeTransactable(path + table.source.getTable());
            }

            DbCommand setCmd;

            bool insertAllFields = options != null && options["insertAllFields"] != null ? (bool)options["insertAllFields"] : false;
            bool noValidate = options != null && options["noValidate"] != null ? (bool)options["noValidate"] : false;

            var fs = fields.Split(',').Select(t => t.Trim()).ToArray();

            if (table.id != null && Array.IndexOf(fs, table.id) == -1 && table.columns[table.id].Insert) {
                Decimal nextId = GetNextId(table);
                fields = fields + table.id + ", ";
                values = values + "?, ";
                cmd.Parameters.Add(Parameter(table.id, table.columns[table.id], nextId, cmd.Parameters));
            }
            if (insertAllFields)
            {
                foreach (String column in table.columns.Keys)
                {
                    String fieldName = table.GetExternalColumn(column);
                    if (Array.IndexOf(fs, fieldName) == -1)
                    {
                        DbColumn col = table.columns[column];
                        if (col.Insert && col.defaultValue != null)
                        {
                            fields = fields + fieldName + ", ";
                            values = values + "?, ";
                            cmd.Parameters.Add(Parameter(fieldName, table.columns[column], col.defaultValue, cmd.Parameters));
                        }
                    }
                }
            }
            setCmd = con.CreateCommand();
            setCmd.CommandText = "SET NULL OFF";
            setCmd.Transaction = tr;
            setCmd.ExecuteNonQuery();
            if (noValidate)
            {
                DbCommand setCmd2 = con.CreateCommand();
                setCmd2.CommandText = "SET TABLEVALIDATE TO 0;";
                setCmd2.Transaction = tr;
                setCmd2.ExecuteNonQuery();
            }
            base.PreInsert(options, table, ref cmd, ref fields, ref values);
        }

        /// <summary>
        /// Utilidades de seguimiento de la propiedad POST INSERT del DBAse
        /// </summary>
        /// <param name="result">Resultado de la transacción en la BD</param>
        /// <param name="table">Tabla de acceso a la base de datos</param>
        /// <param name="parameters">Parámetros de la transacción en la BD</param>
        /// <param name="options">Opciones de transacción</param>
        protected override void PostInsert(ref object result, DbTableSchema table, DbParameterCollection parameters, DbItem options)
        {
            base.PostInsert(ref result, table, parameters, options);

            bool noValidate = options != null && options["noValidate"] != null ? (bool)options["noValidate"] : false;

            if (noValidate)
            {
                DbCommand setCmd2 = con.CreateCommand();
                setCmd2.CommandText = "SET TABLEVALIDATE TO 3;";
                setCmd2.Transaction = tr;
                setCmd2.ExecuteNonQuery();
            }

            if (table.id != null && parameters.Contains(table.id))
            {
                result = parameters[table.id].Value;
            }
        }

        /// <summary>
        /// Utilidades de seguimiento de la propiedad PRE UPDATE del DBAse
        /// </summary>
        /// <param name="options">Opciones de transacción</param>
        /// <param name="table">Tabla de acceso a la base de datos</param>
        /// <param name="cmd">Comandos de acceso a la base de datos</param>
        /// <param name="fields">Campos a manejar en la base de datos</param>
        protected override void PreUpdate(DbItem options, DbTableSchema table, ref DbCommand cmd, ref string fields)
        {
            base.PreUpdate(options, table, ref cmd, ref fields);
            if (tr != null)
            {
                ((OleDbConnection)con).MakeTransactable(path + table.source.getTable());
            }
            DbCommand setCmd = this.Command("SET NULL OFF");
            setCmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Utilidades de seguimiento de la propiedad PRE DELETE del DBAse
        /// </summary>
        /// <param name="options">Opciones de transacción</param>
        /// <param name="table">Tabla de acceso a la base de datos</param>
        /// <param name="cmd">Comandos de acceso a la base de datos</param>
        protected override void PreDelete(DbItem options, DbTableSchema table, ref DbCommand cmd)
        {
            base.PreDelete(options, table, ref cmd);
            if (tr != null)
            {
                ((OleDbConnection)con).MakeTransactable(path + table.source.getTable());
            }
        }


        //se utilizan para reconstruir los índices dañados en las tablas dbf

        public object DeleteIndex(OleDbConnection con, string tableName, string tag, ref string query, OleDbTransaction tr = null)
        {
            OleDbCommand command = new OleDbCommand();

            if (con != null)
            {
                command.Connection = con;
            } else
            {
                command.Connection = new OleDbConnection(this.con.ConnectionString);
                command.Connection.Open();
            }
            command.Transaction = tr;
            command.CommandType = CommandType.StoredProcedure;
            command.CommandText = "ExecScript";
            query = string.Format(
            @"SET EXCLUSIVE ON
                                    USE {0} 
                                    DELETE TAG {1}", tableName, tag) ;
            command.Parameters.AddWithValue("code", query);
            var result = command.ExecuteScalar();

            if (con == null)
            {
                command.Connection.Close();
            }

            return result;
        }

        public object CreateIndex(OleDbConnection con, string tableName, string tag, string index, ref string query)
        {
            OleDbCommand command = new OleDbCommand();
            command.Connection = con;
            command.CommandType = CommandType.StoredProcedure;
            command.CommandText = "ExecScript";

            query = string.Format(
            @"SET EXCLUSIVE ON
                            USE {0} 
                            INDEX ON {1} TAG {2}", tableName, index, tag);
            command.Parameters.AddWithValue("code", query);
            return command.ExecuteScalar();
        }

        public string GetIndex(string index)
        {
            string ret = "";
            OleDbCommand com = (OleDbCommand) Command("");
            DataTable ind = com.Connection.GetSchema("INDEXES", new string[3] { null, null, null });
            foreach (DataRow dr in ind.Rows)
            {
                if (dr[5].ToString() == index)
                {
                    ret = dr[25].ToString();
                    Trace.WriteLine("GetIndex: " + index + " -> " + dr[2] + ": " + dr[5] + ": " + dr[25]);
                    break;
                }
            }
            return ret;
        }

        public void OutputIndexs(string tableName)
        {
            Trace.WriteLine("OutputIndexs: enter");
            OleDbCommand com = (OleDbCommand)Command("");
            DataTable ind = com.Connection.GetSchema("INDEXES", new string[3] { null, null, tableName });
            foreach (DataRow dr in ind.Rows)
            {
                if (dr.ItemArray[2].ToString() == tableName)
                {
                    Trace.WriteLine("OutputIndexs: " + tableName +" -> "+ dr[2] + ": " + dr[5] + ": " + dr[25]);
                }
            }
            Trace.WriteLine("OutputIndexs: exit");
        }

        public override void TreatException(Exception exc, DbTableSchema table, DbCommand cmd, DbTransaction tr = null)
        {
            Server.Debug.WriteLine("DBaseDB: TreatException: enter with" + exc.Message);
            //es un error al crear los índices
            base.TreatException(exc, table, cmd, tr);
            string message = exc.Message;

            if (message.Contains("Error building key for index"))
            {
                lock (conLock)
                {
                    //puede venir de una unión de tablas table1.id
                    string name = table.source.getTable();
                    RebuildIndexes(message, name);
                }
            }
            Server.Debug.WriteLine("DBaseDB: TreatException: exit");
        }

        //Funcion para reconstruir los índices de las tablas de la base de datos dbase
        //cuando encontramos un index deteriorado mientras insertamos un registro
        private void RebuildIndexes(string message, string tableName)
        {
            string shortTableName = "";
            string index = "";
            string indexExpr = "";
            try
            {
                shortTableName = tableName.Split('.')[0].ToLower();
            }
            catch
            { }
            try
            {
                index = message.Split(new[] { "tag \"" }, StringSplitOptions.None)[1];
                index = index.Split('"')[0].ToLower();
            }
            catch (Exception exc)
            {
                Server.Debug.WriteException("DBaseDB: TreatException: failed to parse error message for: " + message, exc);
                throw new Exception(exc.Message, exc);
            }

            OutputIndexs(shortTableName);
            indexExpr = GetIndex(index);

            //vamos a deshacer la conexión en curso
            this.CloseConnection(true);
            
            //abrimos una nueva conexión
            this.OpenConnection(false);

            //se ha roto la ese índice y tenemos que borrarlo para volver a crearlo
            //borramos el índice
            string query = "";            
            try
            {
                var res = DeleteIndex((OleDbConnection)con, tableName, 
                                            index.ToUpper(), ref query);
                OutputIndexs(shortTableName);

            }
            catch (Exception exc)
            {
                Server.Debug.WriteException("DBaseDB: TreatException: DeleteIndex Exception on query: " + query, exc);
            }


            //y volvemos a crearlo
            try
            {
                var res = CreateIndex((OleDbConnection)con, tableName, index, indexExpr, ref query);
                OutputIndexs(shortTableName);

            } catch (Exception exc)
            {
                Server.Debug.WriteException("DBaseDB: TreatException: CreateIndex Exception on query: " + query, exc);
            }
        }
    }
}
