/*
 * Checks sale and purchase documents from two sides. SalesTests posts JSON to the server shared by
 * the "Server" collection and reads back stored rows, stock, payments, billing, PDFs and reports,
 * while SalesTotalsTests runs the totals code of Sale and Purchase in process. Each SalesTests
 * test creates its own clients, providers and articles through /db/ and finds its rows by their
 * ids, names or codes, since the database is shared. Request bodies are built by string
 * concatenation in the helpers. RestartTests reuses those helpers on a server of its own,
 * restarting it between writes and once after turning its database and config into an older
 * layout.
 */
using System;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using POSSvr;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Sale and purchase documents, totals, billing, PDFs and reports over HTTP (S8-S13), on
    /// clients, articles, stocks and prices each test creates through /db/.
    /// </summary>
    [Collection("Server")]
    public class SalesTests
    {
        /// <summary>
        /// The shared fixture. Admin is a logged-in HttpClient with a base address, which the
        /// relative URLs here resolve against.
        /// </summary>
        private readonly ServerFixture server;

        public SalesTests(ServerFixture server)
        {
            this.server = server;
        }

        /// <summary>
        /// Blocks on the task and leaves the status to the caller, for tests that expect a refusal.
        /// </summary>
        private HttpResponseMessage Send(HttpClient client, string url, string json)
        {
            return client.PostAsync(url, ServerFixture.Json(json)).Result;
        }

        /// <summary>
        /// On any status but 200 this fails with the URL and the server's answer in the message, so
        /// a refused write shows why.
        /// </summary>
        internal JObject Post(string url, string json)
        {
            HttpResponseMessage response = Send(server.Admin, url, json);
            string body = response.Content.ReadAsStringAsync().Result;
            Assert.True(response.StatusCode == HttpStatusCode.OK, url + ": " + body);
            return JObject.Parse(body);
        }

        internal JObject Get(string url)
        {
            // Blocks on the call. GetStringAsync throws on a non-success status, so a failed read
            // ends the test with an exception rather than an assertion.
            return JObject.Parse(server.Admin.GetStringAsync(url).Result);
        }

        /// <summary>
        /// The rows of a table whose field equals the value.
        /// </summary>
        private JToken[] Rows(string table, string field, object value)
        {
            // Builds a single filter object, for example {"field":"note_id","op":"=","value":12},
            // and URL-encodes it. JToken.FromObject keeps a long as a JSON number.
            string filter = WebUtility.UrlEncode(new JObject { ["field"] = field, ["op"] = "=", ["value"] = JToken.FromObject(value) }.ToString());
            return Get("db/" + table + "/?filters=" + filter)["items"].ToArray();
        }

        private decimal Stock(long article)
        {
            // The article's stock in storeroom 1, the one NewArticle fills and the documents here
            // move. Single fails on none or on two rows.
            return (decimal)Rows("stocks", "article_id", article).Single(s => (long)s["storeroom_id"] == 1)["stock"];
        }

        private long TaxId(decimal tax100)
        {
            // Taxes are looked up by percentage, so 21% and 10% taxes must exist. First takes the
            // earliest match if two share a rate.
            return (long)Get("db/taxes/")["items"].First(t => (decimal)t["tax100"] == tax100)["id"];
        }

        internal long NewClient(string name)
        {
            // Each client gets rate 1 and serie 1; rate 1 is the rate NewArticle puts its prices
            // in.
            return (long)Post("db/clients/", "{\"name\":\"" + name + "\",\"fiscal_id\":\"B17000001\",\"address\":\"Carrer Major 1\",\"city\":\"Girona\",\"postal_code\":\"17001\",\"state\":\"GI\",\"country\":\"ES\",\"phone1\":\"972000000\",\"email\":\"shop@bar.es\",\"rate_id\":1,\"serie_id\":1}")["id"];
        }

        private long NewProvider(string name)
        {
            return (long)Post("db/providers/", "{\"name\":\"" + name + "\",\"fiscal_id\":\"A43000001\",\"address\":\"Pol. Ind. 3\",\"city\":\"Reus\",\"postal_code\":\"43200\",\"state\":\"T\",\"phone1\":\"977000000\",\"email\":\"sales@provider.es\"}")["id"];
        }

        /// <summary>
        /// An article with its stock row in storeroom 1 and its price in the default rate.
        /// </summary>
        internal long NewArticle(string code, string name, decimal tax100, decimal cost, decimal price, decimal stock)
        {
            // Three writes: the article with its cost and the tax found by percentage, then its
            // stock row and its price, both keyed by the new id.
            long id = (long)Post("db/articles/", "{\"code\":\"" + code + "\",\"name\":\"" + name + "\",\"cost_price\":" + cost + ",\"tax_id\":" + TaxId(tax100) + "}")["id"];
            Post("db/stocks/", "{\"article_id\":" + id + ",\"storeroom_id\":1,\"stock\":" + stock + "}");
            Post("db/prices/", "{\"article_id\":" + id + ",\"rate_id\":1,\"price\":" + price + "}");
            return id;
        }

        /// <summary>
        /// Code and name are made up from the id, so "Article &lt;id&gt;" is the text the PDF test
        /// looks for. The extra text is spliced into the object before its closing brace and must
        /// start with a comma.
        /// </summary>
        internal string Line(long article, decimal price, decimal count, decimal tax100, string extra = "")
        {
            return "{\"article_id\":" + article + ",\"code\":\"C" + article + "\",\"name\":\"Article " + article + "\",\"price\":" + price + ",\"count\":" + count + ",\"tax_id\":" + TaxId(tax100) + extra + "}";
        }

        internal string Sale(long client, string extra, params string[] lines)
        {
            // The extra text lands right after serie_id and must start with a comma, as Payment's
            // text does. The lines become the articles.items array.
            return "{\"operation_type\":\"sale\",\"document_type\":\"standard_doc\",\"user_id\":1,\"client_id\":" + client + ",\"pos_id\":\"1\",\"serie_id\":1" + extra + ",\"articles\":{\"items\":[" + string.Join(",", lines) + "]}}";
        }

        private string Purchase(long provider, string code, params string[] lines)
        {
            // The operation type is always purchase_note; tests that want an invoice replace it in
            // the result. The POS given points at storeroom 1, whose stock the purchase raises.
            return "{\"operation_type\":\"purchase_note\",\"document_type\":\"standard_doc\",\"code\":\"" + code + "\",\"user_id\":1,\"provider_id\":" + provider + ",\"pos_id\":\"1\",\"provider\":{\"id\":" + provider + ",\"surcharge\":false,\"intracom_provider\":false},\"pos\":{\"id\":\"1\",\"storeroom_id\":1},\"articles\":{\"items\":[" + string.Join(",", lines) + "]}}";
        }

        private static string Payment(decimal payed)
        {
            // The cash handed over is fixed at 50; only the paid amount changes with the document.
            return ",\"payment\":{\"payed_amount\":" + payed + ",\"given_amount\":50,\"type\":\"cash\"}";
        }

        [Fact]
        public void SaleNoteOrderAndInvoiceStoreLinesStockAndPayment()
        {
            long client = NewClient("S8 Bar");
            long coffee = NewArticle("S8-COF", "Coffee", 21, 5, 10, 100);
            long sugar = NewArticle("S8-SUG", "Sugar", 10, 2, 5.5m, 50);

            // Coffee 2 x 10 at 21% is 20 + 4.20 = 24.20, and sugar 3 x 5.50 at 10% is 16.50 + 1.65
            // = 18.15. The note therefore totals 42.35 with 5.85 of tax, and the payment covers
            // the full amount.
            JObject note = Post("db/sale_notes_documents/", Sale(client, Payment(42.35m), Line(coffee, 10, 2, 21), Line(sugar, 5.5m, 3, 10)));
            long noteId = (long)note["id"];
            Assert.Equal(42.35m, (decimal)note["total"]);
            JObject read = Get("db/sale_notes_documents/" + noteId + "/");
            Assert.Equal("S8 Bar", (string)read["client"]["name"]);
            Assert.Equal(2, read["articles"]["items"].Count());
            Assert.Equal(5.85m, (decimal)read["totals"]["tax"]);
            Assert.Equal(new[] { 24.2m, 18.15m }, Rows("articles_sold", "note_id", noteId).Select(a => (decimal)a["total"]).OrderByDescending(t => t));
            // Each sold unit comes off storeroom 1: coffee 100 - 2 = 98, sugar 50 - 3 = 47.
            Assert.Equal(98m, Stock(coffee));
            Assert.Equal(47m, Stock(sugar));
            Assert.Equal(42.35m, (decimal)Rows("payments", "note_id", noteId).Single()["payed_amount"]);

            // Edited: the coffee line kept, the sugar line replaced by a new one of 1.
            string kept = Line(coffee, 10, 2, 21, ",\"article_sold_id\":" + read["articles"]["items"].First(a => (long)a["article_id"] == coffee)["article_sold_id"]);
            // The kept line carries its article_sold_id and the new one carries none. Posting to
            // the note's own URL with its id and code saves an edit, and the total becomes 24.20 +
            // 1 x 5.50 x 1.10 = 30.25.
            Post("db/sale_notes_documents/" + noteId + "/", Sale(client, ",\"id\":" + noteId + ",\"code\":\"" + note["code"] + "\"", kept, Line(sugar, 5.5m, 1, 10)));
            Assert.Equal(30.25m, (decimal)Get("db/sale_notes_documents/" + noteId + "/")["totals"]["total"]);
            // Still two rows: the replaced sugar line is deleted, not left beside the new one.
            Assert.Equal(2, Rows("articles_sold", "note_id", noteId).Length);

            // An order of 5 coffees is 50 x 1.21 = 60.50, partly paid with 20.
            long orderId = (long)Post("db/sale_orders_documents/", Sale(client, Payment(20), Line(coffee, 10, 5, 21)))["id"];
            JObject order = Get("db/sale_orders_documents/" + orderId + "/");
            Assert.Equal(60.5m, (decimal)order["totals"]["total"]);
            Assert.Equal((string)Get("db/points_of_sales/1/")["name"], (string)order["pos"]["name"]);
            Assert.Equal(5m, (decimal)Rows("articles_ordered", "order_id", orderId).Single()["count"]);
            Assert.Equal(20m, (decimal)Rows("payments", "order_id", orderId).Single()["payed_amount"]);
            // The order left stock alone, so coffee is still 98.
            Assert.Equal(98m, Stock(coffee));

            // An invoice of one coffee, 10 x 1.21 = 12.10, does take a unit off, leaving 97.
            long invoiceId = (long)Post("db/sale_invoices_documents/", Sale(client, Payment(12.1m), Line(coffee, 10, 1, 21)))["id"];
            Assert.Equal(12.1m, (decimal)Get("db/sale_invoices_documents/" + invoiceId + "/")["totals"]["total"]);
            Assert.Single(Rows("articles_sold", "invoice_id", invoiceId));
            Assert.Equal(97m, Stock(coffee));
            Assert.Equal(12.1m, (decimal)Rows("payments", "invoice_id", invoiceId).Single()["payed_amount"]);

            // Deleting the note removes its sold lines and puts its 2 coffees back: 97 + 2 = 99.
            Assert.Equal(HttpStatusCode.OK, server.Admin.DeleteAsync("db/sale_notes_documents/" + noteId).Result.StatusCode);
            Assert.Empty(Rows("articles_sold", "note_id", noteId));
            Assert.Equal(99m, Stock(coffee));
        }

        [Fact]
        public void SaleDocumentsRefuseDiscountsAndForcedPricesWithoutThePrivilege()
        {
            long client = NewClient("S8 Privileges");
            long coffee = NewArticle("S8-PRV", "Coffee", 21, 5, 10, 100);
            // For the admin, a 10% discount gives 9 x 1.21 = 10.89, and a forced price of 8 gives
            // 8 x 1.21 = 9.68.
            Assert.Equal(10.89m, (decimal)Post("db/sale_notes_documents/", Sale(client, "", Line(coffee, 10, 1, 21, ",\"discount100\":10")))["total"]);
            Assert.Equal(9.68m, (decimal)Post("db/sale_invoices_documents/", Sale(client, "", Line(coffee, 8, 1, 21, ",\"price_forced\":true")))["total"]);
            // A user with the plain "user" role, logged in on an HttpClient of its own.
            Post("db/users/", "{\"name\":\"gina\",\"email\":\"gina@shop.es\",\"role\":\"user\",\"pwd\":\"ginapw\"}");
            HttpClient gina = server.Login("gina", "ginapw");

            HttpResponseMessage discount = Send(gina, "db/sale_notes_documents/", Sale(client, "", Line(coffee, 10, 1, 21, ",\"discount100\":10")));
            // A refused document comes back as status 500, with a bare error code as its body.
            Assert.Equal(HttpStatusCode.InternalServerError, discount.StatusCode);
            Assert.Equal("user_can_not_make_discounts", discount.Content.ReadAsStringAsync().Result);
            HttpResponseMessage forced = Send(gina, "db/sale_invoices_documents/", Sale(client, "", Line(coffee, 8, 1, 21, ",\"price_forced\":true")));
            Assert.Equal("user_can_not_change_prices", forced.Content.ReadAsStringAsync().Result);
            // That is 100 less the admin's two accepted sales; the refused documents moved no
            // stock.
            Assert.Equal(98m, Stock(coffee));
            // The same user may still sell at the list price when no discount is given.
            Assert.Equal(HttpStatusCode.OK, Send(gina, "db/sale_notes_documents/", Sale(client, "", Line(coffee, 10, 1, 21))).StatusCode);
        }

        [Fact]
        public void PurchaseNoteAndInvoiceRaiseStockAndCostPrice()
        {
            long provider = NewProvider("S9 Coffee Roasters");
            long coffee = NewArticle("S9-COF", "Coffee", 21, 5, 10, 10);

            // 20 coffees bought at 5 make 100 + 21% = 121, and stock becomes 10 + 20 = 30.
            JObject note = Post("db/purchase_notes_documents/", Purchase(provider, "S9-N1", Line(coffee, 5, 20, 21, ",\"cost_price\":5")));
            Assert.Equal(121m, (decimal)note["total"]);
            Assert.Equal(121m, (decimal)Get("db/purchase_notes_documents/" + note["id"] + "/")["totals"]["total"]);
            Assert.Equal(30m, Stock(coffee));

            // The operation type is switched to purchase_invoice. 10 more at 6 make 60 x 1.21 =
            // 72.60 and stock 40, and the new cost becomes the article's cost_price.
            JObject invoice = Post("db/purchase_invoices_documents/", Purchase(provider, "S9-F1", Line(coffee, 6, 10, 21, ",\"cost_price\":6")).Replace("purchase_note", "purchase_invoice"));
            Assert.Equal(72.6m, (decimal)Get("db/purchase_invoices_documents/" + invoice["id"] + "/")["totals"]["total"]);
            Assert.Single(Rows("articles_purchased", "invoice_id", (long)invoice["id"]));
            Assert.Equal(40m, Stock(coffee));
            Assert.Equal(6m, (decimal)Get("db/articles/" + coffee + "/")["cost_price"]);
            decimal margin = (decimal)Get("db/rates/1/")["margin"];
            // The rate 1 price is recomputed from the new cost and that rate's margin; a margin of
            // 50 would give 6 x 1.5 = 9.
            Assert.Equal(6m * (1 + margin / 100), (decimal)Rows("prices", "article_id", coffee).Single(p => (long)p["rate_id"] == 1)["price"]);

            // Deleting the purchase invoice removes its lines and takes its 10 units back off,
            // leaving 30.
            Assert.Equal(HttpStatusCode.OK, server.Admin.DeleteAsync("db/purchase_invoices_documents/" + invoice["id"]).Result.StatusCode);
            Assert.Empty(Rows("articles_purchased", "invoice_id", (long)invoice["id"]));
            Assert.Equal(30m, Stock(coffee));
        }

        [Fact]
        public void TotalsRoutesAnswerTheTotalsOfTheTaxBuckets()
        {
            // 2 x 10 at 21% and 3 x 5.50 at 10%: bases 20.00 + 16.50, VAT 4.20 + 1.65.
            string lines = "\"articles\":{\"items\":[" + Line(1, 10, 2, 21) + "," + Line(2, 5.5m, 3, 10) + "]}";
            // The sale route reads the client's surcharge and intracom flags, here both false, so
            // the surcharge is 0 and the total is basis plus VAT.
            JObject totals = Post("server/computeSaleTotals/", "{\"client\":{\"surcharge\":false,\"intracom_client\":false}," + lines + "}");
            Assert.Equal(new[] { 36.5m, 5.85m, 0m, 42.35m }, new[] { (decimal)totals["basis"], (decimal)totals["tax"], (decimal)totals["surcharge"], (decimal)totals["total"] });

            // The purchase route reads the provider's flags instead and gives the same figures for
            // the same lines.
            totals = Post("server/computePurchaseTotals/", "{\"provider\":{\"surcharge\":false,\"intracom_provider\":false}," + lines + "}");
            Assert.Equal(new[] { 36.5m, 5.85m, 42.35m }, new[] { (decimal)totals["basis"], (decimal)totals["tax"], (decimal)totals["total"] });
        }

        [Fact]
        public void BillingTurnsNotesIntoOneInvoicePerClient()
        {
            long client = NewClient("S11 Bar");
            long other = NewClient("S11 Other Bar");
            long coffee = NewArticle("S11-COF", "Coffee", 21, 5, 10, 100);
            // Two notes for one client in March 2020 (1 and 2 coffees) and one for another client
            // in April, so each billing call below finds a known set.
            long first = (long)Post("db/sale_notes_documents/", Sale(client, ",\"date\":\"2020-03-05T10:00:00\"", Line(coffee, 10, 1, 21)))["id"];
            Post("db/sale_notes_documents/", Sale(client, ",\"date\":\"2020-03-06T10:00:00\"", Line(coffee, 10, 2, 21)));
            Post("db/sale_notes_documents/", Sale(other, ",\"date\":\"2020-04-06T10:00:00\"", Line(coffee, 10, 3, 21)));

            // Bills one client's March notes into one invoice of 12.10 + 24.20 = 36.30, dated by
            // billing_date and listing both notes.
            JObject billing = Get("server/billing/?client_id=" + client + "&begin_date=2020-03-01T00:00:00&end_date=2020-03-31T23:59:59&billing_date=2020-03-31T12:00:00&user_id=1&pos_id=1");
            Assert.Equal(1, (long)billing["billed_count"]);
            // invoices holds the new invoice ids as text; with one invoice it parses as a single
            // id.
            long invoiceId = long.Parse((string)billing["invoices"]);
            JObject invoice = Get("db/sale_invoices_documents/" + invoiceId + "/");
            Assert.Equal(36.3m, (decimal)invoice["totals"]["total"]);
            Assert.Equal(2, ((JObject)invoice["note_ids"]).Count);
            Assert.Equal(new DateTime(2020, 3, 31, 12, 0, 0), (DateTime)invoice["date"]);
            Assert.Equal(invoiceId, (long)Get("db/notes/" + first + "/")["invoice_id"]);
            // An invoiced note can no longer be deleted, and the body of the answer is the error
            // code.
            Assert.Equal("can_not_delete_invoiced_note", server.Admin.DeleteAsync("db/sale_notes_documents/" + first).Result.Content.ReadAsStringAsync().Result);
            Assert.Equal(invoiceId.ToString(), (string)Get("db/billings/" + billing["id"] + "/")["invoices"]);

            // "(all)" bills every client in the range; April holds only the other client's note.
            JObject all = Get("server/billing/?client_id=(all)&begin_date=2020-04-01T00:00:00&end_date=2020-04-30T23:59:59&billing_date=2020-04-30T12:00:00&user_id=1&pos_id=1");
            Assert.Equal(1, (long)all["billed_count"]);
            Assert.Equal(other, (long)Get("db/invoices/" + all["invoices"] + "/")["client_id"]);
            // A range with no notes is answered with status 444.
            Assert.Equal((HttpStatusCode)444, server.Admin.GetAsync("server/billing/?client_id=(all)&begin_date=1990-01-01T00:00:00&end_date=1990-12-31T23:59:59&billing_date=1990-12-31T12:00:00&user_id=1&pos_id=1").Result.StatusCode);

            long provider = NewProvider("S11 Roasters");
            long note1 = (long)Post("db/purchase_notes_documents/", Purchase(provider, "S11-N1", Line(coffee, 5, 10, 21, ",\"cost_price\":5")))["id"];
            long note2 = (long)Post("db/purchase_notes_documents/", Purchase(provider, "S11-N2", Line(coffee, 5, 4, 21, ",\"cost_price\":5")))["id"];
            // The notes parameter is a comma-joined list of {id, provider_id} objects without
            // brackets, URL-encoded.
            string notes = WebUtility.UrlEncode("{\"id\":" + note1 + ",\"provider_id\":" + provider + "},{\"id\":" + note2 + ",\"provider_id\":" + provider + "}");
            // One purchase invoice for both notes: (10 + 4) x 5 = 70, plus 21% = 84.70. Each note
            // then points at that invoice.
            JObject purchaseInvoice = Get("server/purchasesBilling/?invoice_code=S11-F1&user_id=1&pos_id=1&date=2020-05-31T12:00:00&notes=" + notes);
            Assert.Equal(84.7m, (decimal)purchaseInvoice["total"]);
            Assert.Equal((long)purchaseInvoice["id"], (long)Get("db/purchase_notes/" + note2 + "/")["invoice_id"]);
        }

        [Fact]
        public void DocumentRouteDrawsThePdfsAndServesThem()
        {
            string enterprise = (string)Get("server/enterprise/")["name"];
            long client = NewClient("S12 Bar");
            long coffee = NewArticle("S12-COF", "Coffee", 21, 5, 10, 100);
            long sugar = NewArticle("S12-SUG", "Sugar", 10, 2, 5.5m, 100);
            // The same body is posted as a note, an invoice and an order, so all three print the
            // same 42.35 total.
            string sale = Sale(client, "", Line(coffee, 10, 2, 21), Line(sugar, 5.5m, 3, 10));
            long note = (long)Post("db/sale_notes_documents/", sale)["id"];
            long invoice = (long)Post("db/sale_invoices_documents/", sale)["id"];
            long order = (long)Post("db/sale_orders_documents/", sale)["id"];
            long purchase = (long)Post("db/purchase_notes_documents/", Purchase(NewProvider("S12 Roasters"), "S12-N1", Line(coffee, 5, 20, 21, ",\"cost_price\":5")))["id"];

            string[][] documents =
            {
                new[] { "sale_notes_documents", note.ToString(), "standard_doc", "42.35" },
                new[] { "sale_notes_documents", note.ToString(), "ticket_doc", "42.35" },
                new[] { "sale_invoices_documents", invoice.ToString(), "standard_doc", "42.35" },
                new[] { "sale_orders_documents", order.ToString(), "standard_doc", "42.35" },
                new[] { "purchase_notes_documents", purchase.ToString(), "standard_doc", "121.00" },
            };
            foreach (string[] document in documents)
            {
                // The answer gives the PDF's URL. The leading slash is dropped so the URL resolves
                // against the client's base address and joins onto server.Folder.
                JObject answer = Get("server/document/?id=" + document[1] + "&table=" + document[0] + "&document_type=" + document[2] + "&rebuild=true");
                string url = (string)answer["document_url"];
                byte[] pdf = server.Admin.GetByteArrayAsync(url.TrimStart('/')).Result;
                // The bytes served over HTTP must equal the file on disk under the server folder.
                Assert.Equal(File.ReadAllBytes(Path.Combine(server.Folder, url.TrimStart('/'))), pdf);
                string file = Path.GetTempFileName();
                File.WriteAllBytes(file, pdf);
                // Text is pulled out with the pdftotext tool, which must be on the path. -layout
                // keeps table rows on one line, and "-" sends the text to standard output.
                ProcessStartInfo info = new ProcessStartInfo("pdftotext", "-layout " + file + " -") { UseShellExecute = false, RedirectStandardOutput = true };
                string text = Process.Start(info).StandardOutput.ReadToEnd();
                Assert.Contains(enterprise, text);
                Assert.Contains("Article " + coffee, text);
                // The total is matched as printed with two decimals, such as 121.00.
                Assert.Contains(document[3], text);
            }
        }

        [Fact]
        public void ReportsSumTheInvoicedDocuments()
        {
            long client = NewClient("S13 Bar");
            long provider = NewProvider("S13 Roasters");
            long coffee = NewArticle("S13-COF", "Coffee", 21, 5, 10, 100);
            Post("db/sale_invoices_documents/", Sale(client, "", Line(coffee, 10, 2, 21)));
            Post("db/purchase_invoices_documents/", Purchase(provider, "S13-F1", Line(coffee, 5, 10, 21, ",\"cost_price\":5")).Replace("purchase_note", "purchase_invoice"));
            // A window from a day before now to a day after, around the invoices just posted.
            string range = "\"begin_date\":\"" + DateTime.Now.AddDays(-1).ToString("yyyy-MM-ddTHH:mm:ss") + "\",\"end_date\":\"" + DateTime.Now.AddDays(1).ToString("yyyy-MM-ddTHH:mm:ss") + "\"";
            string byDate = "?searchObject=" + WebUtility.UrlEncode("{" + range + "}");
            string byArticle = "?searchObject=" + WebUtility.UrlEncode("{\"article_id\":" + coffee + "," + range + "}");

            // Other tests' invoices can fall in the same window, so the row is picked by client
            // name.
            JToken sales = Get("db/sales_report/" + byDate)["items"].Single(r => (string)r["client_name"] == "S13 Bar");
            // 2 coffees at 10 give a 21% base of 20 and a total of 24.20, in one sale.
            Assert.Equal(20m, (decimal)sales["base21"]);
            Assert.Equal(24.2m, (decimal)sales["total"]);
            Assert.Equal(1, (long)sales["num_sales"]);
            // Filtering by this test's own article leaves a single row.
            JToken soldArticle = Get("db/sale_articles_report/" + byArticle)["items"].Single();
            Assert.Equal(2m, (decimal)soldArticle["count"]);
            Assert.Equal(24.2m, (decimal)soldArticle["total"]);
            JToken purchases = Get("db/purchases_report/" + byDate)["items"].Single(r => (string)r["provider_name"] == "S13 Roasters");
            // 10 coffees bought at 5 give a base of 50 and a total of 60.50.
            Assert.Equal(50m, (decimal)purchases["base21"]);
            Assert.Equal(60.5m, (decimal)purchases["total"]);
            JToken boughtArticle = Get("db/purchase_articles_report/" + byArticle)["items"].Single();
            Assert.Equal(10m, (decimal)boughtArticle["count"]);
            Assert.Equal(50m, (decimal)boughtArticle["basis"]);
        }
    }

    /// <summary>
    /// The totals rules of Sale and Purchase, run in process on taxes put in the program's tax
    /// cache.
    /// </summary>
    public class SalesTotalsTests
    {
        /// <summary>
        /// A static constructor runs once, before the first test of the class, and the entries stay
        /// in the process-wide cache afterwards. Lines name these taxes by key in tax_id.
        /// </summary>
        static SalesTotalsTests()
        {
            TaxesCache.taxes["921"] = new DbItem { ["id"] = 921m, ["tax100"] = 21m, ["surcharge100"] = 5.2m };
            TaxesCache.taxes["910"] = new DbItem { ["id"] = 910m, ["tax100"] = 10m, ["surcharge100"] = 1.4m };
        }

        private static DbItem Line(decimal price, decimal count, string tax, decimal? discount100 = null)
        {
            // tax_id holds the cache key as text. discount100 is only set when given, so lines
            // without a discount have no such field.
            DbItem line = new DbItem { ["price"] = price, ["count"] = count, ["tax_id"] = tax };
            if (discount100 != null)
            {
                line["discount100"] = discount100.Value;
            }
            return line;
        }

        private static DbItems Lines(params DbItem[] lines)
        {
            DbItems items = new DbItems();
            foreach (DbItem line in lines)
            {
                items.Add(line);
            }
            return items;
        }

        [Fact]
        public void SaleSplitsByTaxAndTakesLineThenDocumentDiscountsBeforeTaxAndSurcharge()
        {
            Sale sale = new Sale
            {
                client = new DbItem { ["surcharge"] = true, ["intracom_client"] = false },
                discount100 = 5,
                articles = Lines(Line(10, 3, "921", 10), Line(5.5m, 2, "910")),
            };
            sale.ComputePartialsAndTotals(false);

            DbItem first = sale.articles.items[0];
            // The line keeps its own figures: 3 x 10 = 30, less 10% is 27, and 27 x 1.21 = 32.67,
            // which is VAT without the surcharge.
            Assert.Equal(new[] { 30m, 3m, 27m, 32.67m }, new[] { (decimal)first["gross"], (decimal)first["discount"], (decimal)first["basis"], (decimal)first["total"] });
            // 27 less 5% is 25.65: VAT 5.3865, surcharge 1.3338, bucket total 32.3703.
            SaleBasis vat21 = sale.basis["921"];
            Assert.Equal(new[] { 25.65m, 5.39m, 1.33m, 32.37m }, new[] { vat21.basis, vat21.tax, vat21.surcharge, vat21.total });
            // Gross is 30 + 11 = 41, the sum after line discounts 38, and 5% of 38 = 1.9 comes
            // off. The 10% line gives basis 10.45, VAT 1.045, surcharge 0.1463 and total 11.6413,
            // so the sums 36.1, 6.4315, 1.4801 and 44.0116 round to the figures below.
            Assert.Equal(41m, sale.totals.gross);
            Assert.Equal(38m, sale.totals.sum);
            Assert.Equal(1.9m, sale.totals.discount);
            Assert.Equal(new[] { 36.1m, 6.43m, 1.48m, 44.01m }, new[] { sale.totals.basis, sale.totals.tax, sale.totals.surcharge, sale.totals.total });

            // A sale computed again, as a read sale is when it is saved back, keeps its totals.
            sale.ComputePartialsAndTotals(false);
            Assert.Equal(new[] { 36.1m, 44.01m }, new[] { sale.totals.basis, sale.totals.total });
        }

        [Fact]
        public void SaleRoundsTheBucketTotalFirstAndTakesTaxAsTheRemainder()
        {
            // Basis 10.0045 and VAT 2.100945 round to 10.00 and 2.10, but their sum 12.105445 to
            // 12.11, so the VAT shown is 2.11.
            Sale sale = new Sale { articles = Lines(Line(10.0045m, 1, "921")) };
            // No client is set, and the sale is computed without surcharge or retention.
            sale.ComputePartialsAndTotals(false);

            Assert.Equal(new[] { 10m, 2.11m, 12.11m }, new[] { sale.totals.basis, sale.totals.tax, sale.totals.total });
        }

        [Fact]
        public void IntracomClientPaysNoTaxAndItsRetentionComesOffTheTotal()
        {
            Sale sale = new Sale
            {
                client = new DbItem { ["surcharge"] = false, ["intracom_client"] = true, ["retention100"] = 15m },
                articles = Lines(Line(100, 1, "921")),
            };
            sale.ComputePartialsAndTotals(false);

            // The intracom client pays no VAT, so the price with tax equals the price.
            Assert.Equal(100m, (decimal)sale.articles.items[0]["priceWithTax"]);
            // A 15% retention of the 100 basis comes off the total: 100 - 15 = 85.
            Assert.Equal(new[] { 100m, 0m, 15m, 85m }, new[] { sale.totals.basis, sale.totals.tax, sale.totals.retention, sale.totals.total });
        }

        [Fact]
        public void PurchaseRoundsEachLineBasisAndTakesTheEnterpriseRetention()
        {
            DbItem enterprise = Server.enterprise;
            // Server.enterprise is a static shared by every test, so it is saved above and put
            // back in finally.
            Server.enterprise = new DbItem { ["retention100"] = 15m };
            try
            {
                Purchase purchase = new Purchase
                {
                    provider = new DbItem { ["surcharge"] = false, ["intracom_provider"] = false },
                    articles = Lines(Line(10.0045m, 1, "921"), Line(3.33m, 3, "910", 10)),
                };
                purchase.ComputePartialsAndTotals(false);

                // 10.0045 is stored as 10.00 (VAT 2.10), and 9.99 less 10% as 8.99 (VAT 0.899, 0.90).
                Assert.Equal(new[] { 10m, 8.99m }, purchase.articles.items.Select(a => (decimal)a["basis"]));
                // Tax is summed from the rounded line figures: 2.10 + 0.90 = 3.00.
                Assert.Equal(new[] { 18.99m, 3m }, new[] { purchase.totals.basis, purchase.totals.tax });
                // The retention comes from the enterprise, not the provider: 15% of 18.99 is
                // 2.8485, rounded to 2.85.
                Assert.Equal(2.85m, purchase.totals.retention);
                // 18.99 + 3.00 - 2.85 = 19.14.
                Assert.Equal(19.14m, purchase.totals.total);

                // Computing again must not round or discount the stored line figures a second
                // time.
                purchase.ComputePartialsAndTotals(false);
                Assert.Equal(new[] { 18.99m, 19.14m }, new[] { purchase.totals.basis, purchase.totals.total });
            }
            finally
            {
                Server.enterprise = enterprise;
            }
        }
    }

    /// <summary>
    /// A restart of the server started by its own ServerFixture on a new database: what was written
    /// before is there after, and writes go on.
    /// </summary>
    public class RestartTests : IClassFixture<ServerFixture>
    {
        private readonly ServerFixture server;

        public RestartTests(ServerFixture server)
        {
            this.server = server;
        }

        [Fact]
        public void KeepsTheEnterpriseAndTheDocumentsAcrossARestartAndWritesOn()
        {
            // The SalesTests helpers are reused on this class's own server.
            SalesTests sales = new SalesTests(server);
            long client = sales.NewClient("Restart Bar");
            long coffee = sales.NewArticle("RS-COF", "Coffee", 21, 5, 10, 100);
            // In the new database this note is the first, so its number is 1.
            long note = (long)sales.Post("db/sale_notes_documents/", sales.Sale(client, "", sales.Line(coffee, 10, 1, 21)))["id"];
            JObject enterprise = sales.Get("server/enterprise/");
            // The enterprise is posted back whole, with only the phone changed.
            enterprise["phone"] = "972 000 222";
            sales.Post("server/enterprise/", enterprise.ToString());

            // After one restart the server must still accept writes. After a second, both the old
            // and the new records must read back.
            server.Restart();
            long after = sales.NewClient("After Restart");

            server.Restart();
            Assert.Equal(1L, (long)sales.Get("db/notes/" + note + "/")["number"]);
            Assert.Equal("After Restart", (string)sales.Get("db/clients/" + after + "/")["name"]);
            Assert.Equal("972 000 222", (string)sales.Get("server/enterprise/")["phone"]);
        }

        [Fact]
        public void UpgradesAnOlderDatabaseAndConfigAtStart()
        {
            // The action changes the database file and the config.json that the following start
            // reads.
            server.Restart(() =>
            {
                // articles_sold before article_sold_id and tax100, an ordinary index, and no
                // secondary folder.
                using (SQLiteConnection db = new SQLiteConnection("Data Source=" + Path.Combine(server.Folder, "db", "server.db")))
                {
                    db.Open();
                    new SQLiteCommand(@"PRAGMA foreign_keys = 0;
                        ALTER TABLE articles_sold RENAME COLUMN article_sold_id TO id;
                        ALTER TABLE articles_sold DROP COLUMN tax100;
                        INSERT INTO articles_sold (id, client_id, article_id, code, name, price, count) VALUES (900, 1, 1, 'OLD', 'Old line', 3, 2);
                        CREATE INDEX clients_city ON clients (city);", db).ExecuteNonQuery();
                }
                string config = Path.Combine(server.Folder, "config", "config.json");
                JObject json = JObject.Parse(File.ReadAllText(config));
                json["Server"]["DatabaseSecondaryFolder"] = null;
                File.WriteAllText(config, json.ToString());
            });

            SalesTests sales = new SalesTests(server);
            JToken line = sales.Get("db/articles_sold/900/");
            Assert.Equal("Old line", (string)line["name"]);
            // After the start, the old line reads back by its id with a tax100 column again, set
            // to 21.
            Assert.Equal(21m, (decimal)line["tax100"]);
            // The clients city index appears in the schema without unique.
            Assert.Null(sales.Get("db/schema/clients/")["columns"]["city"]["unique"]);
        }
    }
}
