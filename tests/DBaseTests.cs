using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using POSSvr;
using Xunit;

namespace Tests
{
    /// <summary>
    /// dBase rules that run without the Visual FoxPro OLE DB provider: the helpers of the DBase*
    /// classes, the DBF column mapping of the schema, and the order import of the config window.
    /// </summary>
    public class DBaseTests
    {
        private static readonly Assembly Svr = typeof(Server).Assembly;

        private static object CallStatic(string type, string method, params object[] args)
        {
            MethodInfo m = Svr.GetType(type, true).GetMethod(method, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            return m.Invoke(null, args);
        }

        [Theory]
        [InlineData("0905", 9, 5)]
        [InlineData("905", 9, 5)]
        [InlineData("1430", 14, 30)]
        [InlineData("", 0, 0)]
        [InlineData("ab", 0, 0)]
        public void FullfillDateAddsTheHhmmTimeAndIgnoresBadTimes(string time, int hours, int minutes)
        {
            DateTime date = new DateTime(2024, 5, 17);
            object result = CallStatic("POSSvr.DBaseUtils", "FullfillDate", date, time);
            Assert.Equal(date.AddHours(hours).AddMinutes(minutes), result);
        }

        [Fact]
        public void StringLiteralsEscapeSingleQuotesWithChr39()
        {
            Assert.Equal("'O' + CHR(39) + 'Neil'", CallStatic("POSSvr.DBaseDB", "ToStringLiteral", "O'Neil"));
        }

        [Fact]
        public void TablePathsAreCleanedBeforeMatchingAliases()
        {
            Assert.Equal("data\\items.dbf", OtherExtensionMethods.GetCleanTablePath("/Data/Items.DBF/"));
        }

        [Fact]
        public void DbfColumnsMapToModelNamesAndOnlySchemaColumnsAreSelected()
        {
            DbTableSchema table = new DbTableSchema { name = "notes" };
            table.columns["nume"] = new DbColumn { name = "nume", mapTo = "id" };
            table.columns["nufa"] = new DbColumn { name = "nufa", mapTo = "invoice_id" };
            table.FillDbfSchema(DbfLayout(("nume", typeof(decimal)), ("nufa", typeof(decimal)), ("bruto", typeof(decimal))));

            Assert.Equal("nume", table.id);
            Assert.Equal("nufa", table.GetExternalColumn("invoice_id"));
            Assert.Equal("number", table.columns["bruto"].type);
            Assert.Equal("nume as 'id', nufa as 'invoice_id'", table.GetQueryColumns(true));
        }

        [Fact]
        public void FlagColumnsReadAndWriteThroughTheirTrueValue()
        {
            DbTableSchema table = new DbTableSchema { name = "clients" };
            DbColumn reca = new DbColumn { name = "reca", mapTo = "surcharge", type = "bool", trueValue = "'S'", falseValue = "'N'" };
            table.columns["reca"] = reca;
            table.columns["reca___intracom_client"] = new DbColumn { name = "reca", mapTo = "intracom_client", type = "bool", trueValue = "'E'" };
            table.FillDbfSchema(DbfLayout(("reca", typeof(string))));

            Assert.Equal("reca='S' as 'surcharge', reca='E' as 'intracom_client'", table.GetQueryColumns(true));
            MethodInfo getValue = typeof(DbColumn).GetMethod("GetValue", BindingFlags.Instance | BindingFlags.NonPublic);
            Assert.Equal("S", getValue.Invoke(reca, new object[] { true }));
            Assert.Equal("N", getValue.Invoke(reca, new object[] { false }));
        }

        [Fact]
        public void DbaseSchemaHasEveryTableTheCodeLooksUp()
        {
            DbSchema schema = JsonConvert.DeserializeObject<DbSchema>(File.ReadAllText(FindSchema("schema_dbase.json")));
            string[] lookedUp =
            {
                "articles", "articles_ordered", "articles_ordered_action", "articles_purchased", "articles_sold",
                "billings", "cash", "clients", "dat0", "enterprises", "families", "invoices", "notes", "orders",
                "payments", "points_of_sales", "prices", "privileges", "providers", "purchase_invoices",
                "purchase_invoices_notes", "purchase_notes", "rates", "series", "stocks", "storerooms", "taxes",
                "user_privileges", "user_privileges_extended", "users", "sale_notes_documents",
                "sale_invoices_documents", "sale_orders_documents", "purchase_notes_documents",
                "purchase_invoices_documents"
            };
            Assert.Equal(new string[0], lookedUp.Where(t => !schema.tables.ContainsKey(t)).ToArray());
        }

        [Fact]
        public void DbaseSchemaSourcesAreWellFormed()
        {
            DbSchema schema = JsonConvert.DeserializeObject<DbSchema>(File.ReadAllText(FindSchema("schema_dbase.json")));
            List<string> names = schema.tables.Keys.ToList();
            foreach (KeyValuePair<string, DbTableSchema> t in schema.tables)
            {
                DbSource s = t.Value.source;
                Assert.Contains(s.type, new[] { "sqlite", "dbase", "dbModule" });
                Assert.False(string.IsNullOrEmpty(s.name), t.Key);
                if (s.type == "dbModule") Assert.True(Svr.GetType("POSSvr." + s.name) != null, s.name);
                if (s.type == "dbase") Assert.EndsWith(".dbf", s.name.ToLower());
                // Load copies an extended table's columns, so that table must be loaded first.
                if (s.extends != null) Assert.InRange(names.IndexOf(s.extends), 0, names.IndexOf(t.Key) - 1);
                if (s.main != null) Assert.Contains(s.main, names);
            }
        }

        [Fact]
        public void ImportedOrdersGroupPediLinesByOrderNumber()
        {
            DbItems lines = new DbItems();
            lines.Add(new DbItem { ["order_id"] = 41m });
            lines.Add(new DbItem { ["order_id"] = 41m });
            lines.Add(new DbItem { ["order_id"] = 0m });
            lines.Add(new DbItem { ["order_id"] = DBNull.Value });
            lines.Add(new DbItem { ["order_id"] = 57m });

            var orders = (Dictionary<string, List<DbItem>>)CallImport("GroupLinesByOrder", lines);

            Assert.Equal(new[] { "41", "57" }, orders.Keys.ToArray());
            Assert.Equal(2, orders["41"].Count);
        }

        [Fact]
        public void ImportedOrderTakesTotalsClientDatesAndPendingFromItsLines()
        {
            DateTime day = new DateTime(2024, 5, 17);
            List<DbItem> lines = new List<DbItem>
            {
                Line(10m, 4m, 0m, day),
                Line(5.5m, 2m, 2m, day)
            };

            DbItem order = (DbItem)CallImport("BuildOrder", "41", lines);

            Assert.Equal(15.5m, order["total"]);
            Assert.Equal(7m, order["client_id"]);
            Assert.Equal(day.AddHours(9).AddMinutes(5), order["date"]);
            Assert.Equal(day.AddHours(18), order["delivery_date"]);
            Assert.Equal(1L, order["articles_pending"]);
            Assert.Equal(false, order["served"]);
        }

        [Fact]
        public void ImportedOrderWithNothingServedKeepsPendingMinusOne()
        {
            DbItem order = (DbItem)CallImport("BuildOrder", "41", new List<DbItem> { Line(10m, 4m, 4m, DateTime.Today) });
            Assert.Equal(-1L, order["articles_pending"]);
        }

        private static DbItem Line(decimal total, decimal count, decimal pending, DateTime day)
        {
            return new DbItem
            {
                ["order_id"] = 41m, ["total"] = total, ["count"] = count, ["cantadeja"] = pending,
                ["client_id"] = 3m, ["invoicing_client_id"] = 7m, ["user_id"] = 1m, ["pos_id"] = "1 ",
                ["fecha"] = day, ["hora"] = "0905", ["fech"] = day, ["horaentre"] = "1800"
            };
        }

        private static object CallImport(string method, params object[] args)
        {
            MethodInfo m = Svr.GetType("POSSvrInterface.FormImportOrders", true).GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic);
            return m.Invoke(null, args);
        }

        /// <summary>
        /// The layout GetSchemaTable gives for a DBF: one row per field with its name and type.
        /// </summary>
        private static DataTable DbfLayout(params (string name, Type type)[] fields)
        {
            DataTable layout = new DataTable();
            layout.Columns.Add("ColumnName", typeof(string));
            layout.Columns.Add("DataType", typeof(Type));
            foreach (var f in fields) layout.Rows.Add(f.name, f.type);
            return layout;
        }

        private static string FindSchema(string file)
        {
            return Path.Combine(ServerFixture.Source, "schemas", file);
        }
    }
}
