using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using POSLib;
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
        /// <summary>
        /// Every reflective lookup searches this assembly, so types are named in full with their
        /// namespace, as in POSSvr.DBaseUtils.
        /// </summary>
        private static readonly Assembly Svr = typeof(Server).Assembly;

        /// <summary>
        /// A misspelt type name throws at GetType because of the true argument. An overloaded
        /// method name makes GetMethod throw AmbiguousMatchException. Exceptions raised inside the
        /// method reach the test wrapped in TargetInvocationException, and value-type results come
        /// back boxed.
        /// </summary>
        private static object CallStatic(string type, string method, params object[] args)
        {
            MethodInfo m = Svr.GetType(type, true).GetMethod(method, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            return m.Invoke(null, args);
        }

        /// <summary>
        /// Worked cases: "905" adds 9 hours and 5 minutes to midnight, giving 09:05. "ab" adds
        /// nothing, so the date comes back unchanged. The result must be a boxed DateTime to equal
        /// the expected value.
        /// </summary>
        [Theory]
        [InlineData("905", 9, 5)]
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
            // O'Neil is cut at the quote into 'O' and 'Neil', joined by + CHR(39) +, so no quote
            // character stays inside a literal.
            Assert.Equal("'O' + CHR(39) + 'Neil'", CallStatic("POSSvr.DBaseDB", "ToStringLiteral", "O'Neil"));
        }

        [Fact]
        public void TablePathsAreCleanedBeforeMatchingAliases()
        {
            // The leading and trailing slashes go, the separators become backslashes and the case
            // is lowered, however the path was written.
            Assert.Equal("data\\items.dbf", OtherExtensionMethods.GetCleanTablePath("/Data/Items.DBF/"));
        }

        [Fact]
        public void DbfColumnsMapToModelNamesAndOnlySchemaColumnsAreSelected()
        {
            DbTableSchema table = new DbTableSchema { name = "notes" };
            table.columns["nume"] = new DbColumn { name = "nume", mapTo = "id" };
            table.columns["nufa"] = new DbColumn { name = "nufa", mapTo = "invoice_id" };
            // A schema key matches its DBF field whatever the case.
            table.columns["TOTA"] = new DbColumn { name = "TOTA", mapTo = "total" };
            // Four DBF fields are offered. nume, nufa and tota have schema keys, and tota matches
            // the key TOTA although the case differs. bruto has no key and enters the columns from
            // the layout alone.
            table.FillDbfSchema(DbfLayout(("nume", typeof(decimal)), ("nufa", typeof(decimal)), ("bruto", typeof(decimal)), ("tota", typeof(decimal))));

            // The column whose mapTo is id becomes the table's id, held under its DBF name.
            Assert.Equal("nume", table.id);
            Assert.Equal("nufa", table.GetExternalColumn("invoice_id"));
            Assert.Equal("TOTA", table.GetExternalColumn("total"));
            // The decimal field type maps to the schema type number. bruto has no mapTo, and the
            // query list below leaves it out.
            Assert.Equal("number", table.columns["bruto"].type);
            // With true, each column is written as DBF name as 'model name'; here they come in the
            // order the keys were added.
            Assert.Equal("nume as 'id', nufa as 'invoice_id', TOTA as 'total'", table.GetQueryColumns(true));
        }

        [Fact]
        public void PublicSchemaRenamesTheSortsAndSearchesOfItsOwnCopy()
        {
            DbTableSchema table = new DbTableSchema { name = "clients", sorts = new[] { new DbSort("nomb") }, searches = new[] { new DbSearch("nomb", "like", "%") } };
            table.columns["nomb"] = new DbColumn { name = "nomb", mapTo = "name" };

            // PublicClone rewrites sort and search fields from DBF names to mapTo names in the
            // copy only. The last two asserts show that the original's arrays were neither shared
            // nor changed.
            DbTableSchema copy = table.PublicClone();

            Assert.Equal("name", copy.sorts[0].field);
            Assert.Equal("name", copy.searches[0].field);
            Assert.Equal("nomb", table.sorts[0].field);
            Assert.Equal("nomb", table.searches[0].field);
        }

        [Fact]
        public void PagesStartAtTheOffsetAndMayBeEmpty()
        {
            // GetUninitializedObject builds a DBaseDB without running any constructor, so only
            // PostGet is exercised and no dBase source is set up.
            object dbase = System.Runtime.Serialization.FormatterServices.GetUninitializedObject(Svr.GetType("POSSvr.DBaseDB", true));
            MethodInfo postGet = dbase.GetType().GetMethod("PostGet", BindingFlags.Instance | BindingFlags.NonPublic);
            // Each call builds three rows numbered 1 to 3 and hands them to PostGet. args[3] is
            // read back after Invoke, which also picks up a table passed back through a ref
            // parameter.
            Func<long, long, object[]> page = (offset, limit) =>
            {
                DataTable rows = new DataTable();
                rows.Columns.Add("nume", typeof(decimal));
                foreach (decimal n in new[] { 1m, 2m, 3m }) rows.Rows.Add(n);
                object[] args = { new SearchOptions { offset = offset, limit = limit }, new DbTableSchema(), null, rows, 0L };
                postGet.Invoke(dbase, args);
                return ((DataTable)args[3]).Rows.Cast<DataRow>().Select(r => r["nume"]).ToArray();
            };

            // Offset 2 with limit 5 leaves only the third row, 3, because one row remains after
            // the offset. Offset 5 lies past all three rows, so the page is empty rather than an
            // error.
            Assert.Equal(new object[] { 3m }, page(2, 5));
            Assert.Empty(page(5, 2));
        }

        [Fact]
        public void FlagColumnsReadAndWriteThroughTheirTrueValue()
        {
            DbTableSchema table = new DbTableSchema { name = "clients" };
            DbColumn reca = new DbColumn { name = "reca", mapTo = "surcharge", type = "bool", trueValue = "'S'", falseValue = "'N'" };
            table.columns["reca"] = reca;
            // A second key for the same DBF field reca: the part after ___ is ignored when
            // matching fields, and it gives another model name with its own trueValue.
            table.columns["reca___intracom_client"] = new DbColumn { name = "reca", mapTo = "intracom_client", type = "bool", trueValue = "'E'" };
            table.FillDbfSchema(DbfLayout(("reca", typeof(string))));

            // A bool column is read as the comparison field=trueValue. surcharge is true only for
            // 'S' and intracom_client only for 'E'.
            Assert.Equal("reca='S' as 'surcharge', reca='E' as 'intracom_client'", table.GetQueryColumns(true));
            MethodInfo getValue = typeof(DbColumn).GetMethod("GetValue", BindingFlags.Instance | BindingFlags.NonPublic);
            // When written, true and false become S and N, the quotes of trueValue and falseValue
            // removed.
            Assert.Equal("S", getValue.Invoke(reca, new object[] { true }));
            Assert.Equal("N", getValue.Invoke(reca, new object[] { false }));
        }

        /// <summary>
        /// Every name the dBase jobs use on a table, with where they use it, and the source the code
        /// uses: the DBF file its raw SQL or comments name, "dbase" where it names none, or
        /// "sqlite" for server.db. A DBF name is a schema column; a model name is a column's mapTo.
        /// </summary>
        private static readonly (string table, string source, string names)[] CodeNames =
        {
            // BaseDbData.cs:70; DBaseTaxesDB.cs:31,50,62; DBaseSalesDB.cs:393-408,850-851
            ("dat0", "dat0.dbf", "tiva1 tiva2 tiva3 tiva4 tiva5 tiva6 trec1 trec2 trec3 trec4 trec5 trec6"),
            // DBaseSalesDB.cs:593-621; DBasePricesDB.cs:35-58,84-88; DBaseStocksDB.cs:30-41; DBaseRatesDB.cs:41-48;
            // BaseOperationsDB.cs:97; DBaseSaleArticlesReportDB.cs:81; FormServer.cs:476
            ("articles", "ARTI.dbf", "id numero code codi prec_coste prec_ponde barra1 proult refeph fecultven canultven cliultven "
                + "modtarf modtarh tarifa_0 tarifa_1 tarifa_2 tarifa_3 tarifa_4 tarifa_5 tarifa_6 tarifa_7 tarifa_8 tarifa_9 "
                + "exist1 exist2 exist3 exist4 exist5 exist6 exist7 exist8 exist9 name cost_price update_prices tax_id"),
            // DBaseSalesDB.cs:108-160,223-233,342,817; DBaseClientsDB.cs:19-27; Server.cs:1596; BasePdf.cs:709-715
            ("clients", "ALMA.dbf", "id refe serie_id fecultven last_sale_date canultven fechpasado reca surcharge intracom_client "
                + "retention100 invoicing_client_id rate_id name fiscal_id address postal_code city state"),
            // DBaseSalesDB.cs:216 (a comment); DBaseNotesDB.cs:35; DBaseInvoicesDB.cs:78
            ("storerooms", "desalm.dbf", "id"),
            // DBaseSalesDB.cs:242-428,636-752,793,842-856,1013; DBaseNotesDB.cs:26-65,133; DBaseInvoicesDB.cs:37-65;
            // BaseDbModule.cs:676; FormServer.cs:511
            ("notes", "fact.dbf", "id nume invoice_id nufa client_id refemaster refe pos_id usu usuariori serie marc des100 mens "
                + "semana dise arras fechaori horaori fechentre dto bruto rec iva retencion tota rete coefiva base1 base2 base3 base4 "
                + "base5 base6 iva1 iva2 iva3 iva4 iva5 iva6 rec1 rec2 rec3 rec4 rec5 rec6 date time user_id storeroom_id basis "
                + "discount tax surcharge total document_type document_url server_path"),
            // DBaseSalesDB.cs:244-266,400-408,465-496,675,826-904; DBaseInvoicesDB.cs:41-112,146,196-212; DBaseSalesReportDB.cs:39-83,125;
            // Server.cs:1601; BaseDbModule.cs:676
            ("invoices", "facfin.dbf", "id nufa refe fech des100 mens usu bruto dto suma base rec iva retencion tota semana rete reca camdiv "
                + "serie arras coefiva fechentre fini ffin fechpasado fcpasconta pes1 pobl cam5 vto1 vto2 vto3 vto4 vto5 vto6 vto7 vto8 "
                + "vto9 vto10 vto11 vto12 base1 base2 base3 base4 base5 base6 suma1 suma2 suma3 suma4 suma5 suma6 iva1 iva2 iva3 iva4 "
                + "iva5 iva6 rec1 rec2 rec3 rec4 rec5 rec6 dto1 dto2 dto3 dto4 dto5 dto6 rec101 rec102 rec103 rec104 rec105 rec106 "
                + "iva101 iva102 iva103 iva104 iva105 iva106 client_id date time user_id pos_id gross sum basis discount tax surcharge "
                + "retention retention100 total document_type document_url server_path"),
            // DBaseSalesDB.cs:318-361,594-608,752,959-968; DBaseNotesDB.cs:40,51; DBaseInvoicesDB.cs:52-96; BaseSalesDB.cs:229;
            // BasePdf.cs:888-957; DBaseSaleArticlesReportDB.cs:60-77; FormServer.cs:478,498-515
            ("articles_sold", "movi.dbf", "nume note_id numero article_id cant count base basis iva tax rec surcharge tota total prec fech "
                + "base1 base2 base3 base4 base5 base6 refe reca tarifa_1 pretarapli semana dise codibis barras ponde proact refeph marc "
                + "ftranspor fcof date time user_id storeroom_id serie_id order_id fam_id client_id pos_id code name comment price "
                + "price_forced cost_price discount100 tax_id rate_id stock"),
            // DBaseSalesDB.cs:979-985,1053-1131; BaseSalesDB.cs:196-204,264-276; BaseOrdersDB.cs:27-39,151-163;
            // BaseOperationsDB.cs:60-83; DBaseOrdersDB.cs:100,128,148-187; FormImportOrders.cs:105-145; OverrideTotals.cs:198-217
            ("articles_ordered", "pedi.dbf", "nume order_id clave article_ordered_id id numa article_id cantorig count ordered cant "
                + "cantadeja cantaserv vencom arras horaentre fech semana hora fecha semanaa served client_id invoicing_client_id "
                + "user_id pos_id code name comment price discount100 tax_id tax100 total order_code update_order_price external_reference"),
            // DBaseSalesDB.cs:436-459,1020-1021; DBaseCashDB.cs:21-22; DBaseInvoicesDB.cs:86; BasePdf.cs:842-848; DBaseOrdersDB.cs:197-213
            ("cash", "dbase", "numero sale_id tipo subtipo usu fecha date user_id type given_amount payed_amount"),
            // DBaseSalesDB.cs:537-559,1017; BaseSalesDB.cs:36-49; BaseOrdersDB.cs:40-49,197; BasePdf.cs:399-408
            ("payments", "dbase", "nume nufa deve refe feve fedi fech cant1 cant2 saldo pago1 coefiva cobr vend usu serie fecp1 uspg1 "
                + "note_id invoice_id client_id user_id pos_id date payed_amount order_id type given_amount cash_payment"),
            // BaseSalesDB.cs:217-222; DBaseOrdersDB.cs:24-45,236; FormImportOrders.cs:66,138-149
            ("orders", "sqlite", "id number code user_id client_id pos_id date delivery_date comment serie_id update_prices "
                + "external_reference total articles_pending served document_type discount100 document_url server_path"),
            // DBaseSalesDB.cs:973-990,1082-1144
            ("articles_ordered_action", "sqlite", "id article_ordered_id article_id order_id note_id invoice_id user_id served"),
            // DBaseSalesDB.cs:218-281
            ("points_of_sales", "sqlite", "id storeroom_id"),
            // BaseOperationsDB.cs:19
            ("series", "sqlite", "base"),
            // FormServer.cs:534-548
            ("articles_purchased", "sqlite", "note_id date"),
            ("purchase_notes", "sqlite", "date")
        };

        [Fact]
        public void DbaseSchemaHoldsEveryNameTheCodeUsesUnderTheSourceItUses()
        {
            DbSchema schema = LoadDbaseSchema();
            List<string> missing = new List<string>();
            // Read Only=True keeps the test from changing server.db.
            using (SQLiteConnection db = new SQLiteConnection("Data Source=" + Path.Combine(ServerFixture.Source, "db", "server.db") + ";Read Only=True"))
            {
                db.Open();
                // A table name missing from the schema throws KeyNotFoundException and fails the
                // test at once, without going through the missing list.
                foreach (var (name, source, names) in CodeNames)
                {
                    // A dbModule that extends a table reads and writes that table's source.
                    DbTableSchema table = schema.tables[name];
                    if (table.source.extends != null) table = schema.tables[table.source.extends];
                    // dbf holds when the table is on dBase and the entry either names no file
                    // ("dbase") or names the table's own file, compared without case.
                    bool dbf = table.source.type == "dbase" && (source == "dbase" || string.Equals(source, table.source.name, StringComparison.OrdinalIgnoreCase));
                    // Any other pairing passes only when both the entry and the table are sqlite.
                    // A mismatch is recorded once and the table's names are not checked.
                    if (!(dbf || source == "sqlite" && table.source.type == "sqlite"))
                    {
                        missing.Add(name + " is not on " + source);
                        continue;
                    }
                    // On dBase a name counts if it is either a schema key (DBF name) or a mapTo
                    // (model name), with null mapTo values dropped. On sqlite only the real
                    // columns of that table in server.db count.
                    HashSet<string> found = new HashSet<string>(dbf
                        ? table.columns.Keys.Concat(table.columns.Values.Select(c => c.mapTo)).Where(c => c != null)
                        : SQLiteColumns(db, table.source.name));
                    // Names are split on single spaces. A doubled space would give an empty name,
                    // which is then reported as missing, e.g. "notes.".
                    missing.AddRange(names.Split(' ').Where(n => !found.Contains(n)).Select(n => name + "." + n));
                }
            }
            // Comparing with an empty array lists every missing name in one failure message
            // instead of stopping at the first.
            Assert.Equal(new string[0], missing.ToArray());
        }

        [Fact]
        public void DbaseSchemaLoadsInOrderAndItsKeysFitDbfFieldNames()
        {
            DbSchema schema = LoadDbaseSchema();
            List<string> names = schema.tables.Keys.ToList();
            foreach (KeyValuePair<string, DbTableSchema> t in schema.tables)
            {
                // For extends, InRange(index of the extended table, 0, own index - 1) fails when
                // the extended table is absent (index -1) and when it comes at or after the table
                // itself.
                DbSource s = t.Value.source;
                // DbManager creates a dbModule from its class name.
                if (s.type == "dbModule") Assert.True(Svr.GetType("POSSvr." + s.name) != null, s.name);
                // Load copies an extended table's columns, so that table must be loaded first.
                if (s.extends != null) Assert.InRange(names.IndexOf(s.extends), 0, names.IndexOf(t.Key) - 1);
                // main only has to name a table of the schema, not one that comes earlier.
                if (s.main != null) Assert.Contains(s.main, names);
                // A free-table DBF field name has at most ten characters; a longer key never matches
                // a field, so FillDbfSchema drops it.
                if (s.type == "dbase")
                {
                    // RECNO() is not a field and is skipped. For a key such as
                    // reca___intracom_client only the part before ___ is measured, so it counts 4.
                    Assert.All(t.Value.columns.Keys.Where(k => k != "RECNO()"), k => Assert.InRange(k.Split("___")[0].Length, 1, 10));
                }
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

            // Lines whose order_id is 0 or DBNull are dropped. The other decimals key the groups
            // as strings, 41 and 57, in the order they first appear, with both 41 lines in one
            // group.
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

            // The order number is passed as a string, as GroupLinesByOrder keys it.
            DbItem order = (DbItem)CallImport("BuildOrder", "41", lines);

            // The line totals are added: 10 + 5.5 = 15.5.
            Assert.Equal(15.5m, order["total"]);
            // client_id is taken from the lines' invoicing_client_id, 7, not from their client_id,
            // 3.
            Assert.Equal(7m, order["client_id"]);
            // date joins fecha with hora 0905, giving 09:05; delivery_date joins fech with
            // horaentre 1800, giving 18:00.
            Assert.Equal(day.AddHours(9).AddMinutes(5), order["date"]);
            Assert.Equal(day.AddHours(18), order["delivery_date"]);
            // The first line has nothing left (cantadeja 0) and the second still has 2, so one
            // line is pending and the order is not served.
            Assert.Equal(1L, order["articles_pending"]);
            Assert.Equal(false, order["served"]);
        }

        [Fact]
        public void ImportedOrderWithNothingServedKeepsPendingMinusOne()
        {
            // Its only line has cantadeja equal to count, 4 of 4, so nothing has been served at
            // all, and articles_pending is -1 rather than a count of pending lines.
            DbItem order = (DbItem)CallImport("BuildOrder", "41", new List<DbItem> { Line(10m, 4m, 4m, DateTime.Today) });
            Assert.Equal(-1L, order["articles_pending"]);
        }

        /// <summary>
        /// Builds a pedi line as the tests expect the reader to give it: numbers as decimals, hora
        /// and horaentre as hhmm strings, and pos_id with a trailing space. order_id is always 41.
        /// </summary>
        private static DbItem Line(decimal total, decimal count, decimal pending, DateTime day)
        {
            return new DbItem
            {
                ["order_id"] = 41m, ["total"] = total, ["count"] = count, ["cantadeja"] = pending,
                ["client_id"] = 3m, ["invoicing_client_id"] = 7m, ["user_id"] = 1m, ["pos_id"] = "1 ",
                ["fecha"] = day, ["hora"] = "0905", ["fech"] = day, ["horaentre"] = "1800"
            };
        }

        /// <summary>
        /// Only non-public static methods of POSSvrInterface.FormImportOrders are searched, so a
        /// public method of the same name would not be found.
        /// </summary>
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
            // Each tuple becomes one row, so the field order given here is the order in which
            // FillDbfSchema sees the fields.
            foreach (var f in fields) layout.Rows.Add(f.name, f.type);
            return layout;
        }

        private static DbSchema LoadDbaseSchema()
        {
            // The JSON is read again on every call, so one test's changes to its schema never
            // reach another test.
            return JsonConvert.DeserializeObject<DbSchema>(File.ReadAllText(Path.Combine(ServerFixture.Source, "schemas", "schema_dbase.json")));
        }

        private static IEnumerable<string> SQLiteColumns(SQLiteConnection db, string table)
        {
            using (SQLiteDataReader r = new SQLiteCommand("PRAGMA table_info(" + table + ")", db).ExecuteReader())
            {
                while (r.Read()) yield return (string)r["name"];
            }
        }
    }
}
