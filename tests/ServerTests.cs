/*
 * Drives the POS server over HTTP through the one ServerFixture that xUnit shares across the
 * "Server" collection, so every test talks to the same running server and database. Rows and users
 * made by one test stay visible to the others, so tests pick their own user names and check counts
 * with "at least" rather than exact numbers. The helpers build on one another: Post sends JSON and
 * fails the test on any status but 200, Filter builds the filters query value, and NewUser uses
 * the admin client to create a user and logs in as that user.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using Newtonsoft.Json.Linq;
using POSSvr;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The POS server's jobs over HTTP, against the server started by ServerFixture.
    /// </summary>
    [Collection("Server")]
    public class ServerTests
    {
        private readonly ServerFixture server;

        /// <summary>
        /// xUnit passes in the collection's single fixture, already started and logged in as admin.
        /// </summary>
        public ServerTests(ServerFixture server)
        {
            this.server = server;
        }

        /// <summary>
        /// Blocks on the async calls with Result and parses the reply as a JSON object; create
        /// calls answer with the stored row, whose "id" the tests read.
        /// </summary>
        private JObject Post(HttpClient client, string url, string json)
        {
            HttpResponseMessage response = client.PostAsync(url, ServerFixture.Json(json)).Result;
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return JObject.Parse(response.Content.ReadAsStringAsync().Result);
        }

        /// <summary>
        /// Builds one equality filter and URL-encodes it for the filters query. For example,
        /// Filter("name", "Fruit") encodes {"field":"name","op":"=","value":"Fruit"}. Field and
        /// value are pasted in as they stand, so callers pass plain words.
        /// </summary>
        private static string Filter(string field, string value)
        {
            return WebUtility.UrlEncode("{\"field\":\"" + field + "\",\"op\":\"=\",\"value\":\"" + value + "\"}");
        }

        /// <summary>
        /// The password is the name plus "pw", so NewUser("carl") logs in with "carlpw". Calling it
        /// twice with the same name would create that user twice in the shared database.
        /// </summary>
        private HttpClient NewUser(string name)
        {
            Post(server.Admin, "db/users/", "{\"name\":\"" + name + "\",\"email\":\"" + name + "@shop.es\",\"role\":\"user\",\"pwd\":\"" + name + "pw\"}");
            return server.Login(name, name + "pw");
        }

        [Fact]
        public void StartsOnTheConfiguredPortAndServesTheWebClient()
        {
            // A client from NewClient carries no Authorization header, so these pages are served
            // without a token.
            HttpClient anonymous = server.NewClient();
            Assert.Contains("POS Server", anonymous.GetStringAsync("/").Result);
            Assert.Contains("POS Server", anonymous.GetStringAsync("app2/sales/list").Result);
            Assert.Equal(HttpStatusCode.NotFound, anonymous.GetAsync("no/such/page").Result.StatusCode);
        }

        [Fact]
        public void LogsInRefreshesTheTokenAndLogsOut()
        {
            // A wrong password is answered with 403, not 401.
            Assert.Equal(HttpStatusCode.Forbidden, server.NewClient().GetAsync("server/login/?user=admin&pwd=wrong").Result.StatusCode);
            HttpClient carl = NewUser("carl");
            HttpResponseMessage refresh = carl.GetAsync("server/refresh/").Result;
            Assert.Equal(HttpStatusCode.OK, refresh.StatusCode);
            // A refreshed token is three dot-separated parts, the JWT shape.
            Assert.Equal(3, refresh.Content.ReadAsStringAsync().Result.Split('.').Length);

            Assert.Equal(HttpStatusCode.OK, carl.GetAsync("server/logout/").Result.StatusCode);
            // After logout the same token and cookie can no longer refresh.
            Assert.Equal(HttpStatusCode.Unauthorized, carl.GetAsync("server/refresh/").Result.StatusCode);
        }

        [Fact]
        public void RefusesATokenForAnotherSessionKeyOnRefresh()
        {
            HttpClient dora = NewUser("dora");
            // This client has its own empty cookie container, so it sends dora's token without the
            // session cookie set at her login.
            HttpClient noCookie = server.NewClient();
            noCookie.DefaultRequestHeaders.Authorization = dora.DefaultRequestHeaders.Authorization;
            Assert.Equal(HttpStatusCode.Forbidden, noCookie.GetAsync("server/refresh/").Result.StatusCode);
        }

        [Fact]
        public void AnswersTheConfigAndImagesUrlOnlyWithAToken()
        {
            // A plain client is refused with 401 before any handler runs.
            Assert.Equal(HttpStatusCode.Unauthorized, server.NewClient().GetAsync("server/config/").Result.StatusCode);
            JObject config = JObject.Parse(server.Admin.GetStringAsync("server/config/").Result);
            Assert.Equal("sqlite", (string)config["databaseType"]);
            Assert.Equal("/img/", server.Admin.GetStringAsync("server/imagesUrl/").Result);
        }

        [Fact]
        public void SavesTheEnterpriseToEnterpriseJson()
        {
            // The whole object is read, two fields are changed and it is posted back, so fields
            // the test does not know are kept.
            JObject enterprise = JObject.Parse(server.Admin.GetStringAsync("server/enterprise/").Result);
            enterprise["phone"] = "972 000 111";
            enterprise["fiscal_id"] = "B17000111";
            Post(server.Admin, "server/enterprise/", enterprise.ToString());
            // Checks the file in the running server's folder as well as the HTTP answer.
            Assert.Equal("972 000 111", (string)JObject.Parse(File.ReadAllText(Path.Combine(server.Folder, "config", "enterprise.json")))["phone"]);
            Assert.Equal("972 000 111", (string)JObject.Parse(server.Admin.GetStringAsync("server/enterprise/").Result)["phone"]);
        }

        [Fact]
        public void UploadsAnImageAndServesItBackButNotOutsideTheFolder()
        {
            // Any real PNG works, and this one ships in the install folder.
            byte[] png = File.ReadAllBytes(Path.Combine(server.Folder, "img", "logoDoc.png"));
            string data = "\"imageData\":\"data:image/png;base64," + Convert.ToBase64String(png) + "\"";
            HttpResponseMessage upload = server.Admin.PostAsync("server/uploadImage/", ServerFixture.Json("{\"subfolder\":\"articles\",\"fileName\":\"apple.png\"," + data + "}")).Result;
            Assert.Equal("/img/articles/apple.png", upload.Content.ReadAsStringAsync().Result);
            // The image is fetched with an anonymous client, so images under /img/ need no token.
            Assert.Equal(png, server.NewClient().GetByteArrayAsync("img/articles/apple.png").Result);

            // Saved under img/articles, the name "../../escaped.png" would land at
            // Folder/escaped.png. The server must answer 500 and write nothing there.
            HttpResponseMessage escape = server.Admin.PostAsync("server/uploadImage/", ServerFixture.Json("{\"subfolder\":\"articles\",\"fileName\":\"../../escaped.png\"," + data + "}")).Result;
            Assert.Equal(HttpStatusCode.InternalServerError, escape.StatusCode);
            Assert.False(File.Exists(Path.Combine(server.Folder, "escaped.png")));
        }

        [Fact]
        public void ServesTheSchemaOfTheTables()
        {
            // Without a table name, the reply is keyed by table name.
            JObject tables = JObject.Parse(server.Admin.GetStringAsync("db/schema").Result);
            Assert.NotNull(tables["clients"]);
            JObject clients = JObject.Parse(server.Admin.GetStringAsync("db/schema/clients/").Result);
            Assert.Equal("id", (string)clients["id"]);
            Assert.NotNull(clients["columns"]["fiscal_id"]);
        }

        [Fact]
        public void ListsCountsAndFiltersTableRows()
        {
            // Rows from other tests and the shipped database may share the table, so the count is
            // checked as at least 2.
            long id = (long)Post(server.Admin, "db/families/", "{\"name\":\"Fruit\"}")["id"];
            Post(server.Admin, "db/families/", "{\"name\":\"Vegetables\"}");
            // The limit of 1 together with the name filter should still return the new row first.
            JObject list = JObject.Parse(server.Admin.GetStringAsync("db/families/?columns=id,name&limit=1&filters=" + Filter("name", "Fruit")).Result);
            Assert.Equal(id, (long)list["items"][0]["id"]);
            JObject sorted = JObject.Parse(server.Admin.GetStringAsync("db/families/?limit=1&sorts=" + WebUtility.UrlEncode("{\"field\":\"name\",\"direction\":\"DESC\"}")).Result);
            Assert.Equal("Vegetables", (string)sorted["items"][0]["name"]);
            Assert.True((long)JObject.Parse(server.Admin.GetStringAsync("db/families/count").Result)["count"] >= 2);
        }

        [Fact]
        public void UpdatesAndDeletesRowsByIdAndByWhere()
        {
            long id = (long)Post(server.Admin, "db/weighing_servers/", "{\"name\":\"Scale 1\",\"server\":\"localhost\",\"port\":8091}")["id"];
            // Posting to an id route updates that row. Only the posted fields change.
            Post(server.Admin, "db/weighing_servers/" + id + "/", "{\"id\":" + id + ",\"port\":8092}");
            Assert.Equal(8092, (long)JObject.Parse(server.Admin.GetStringAsync("db/weighing_servers/" + id + "/").Result)["port"]);
            // The where route updates every row matching the filter, and here that is only "Scale
            // 1".
            Post(server.Admin, "db/weighing_servers/where/?filters=" + Filter("name", "Scale 1"), "{\"port\":8093}");
            Assert.Equal(8093, (long)JObject.Parse(server.Admin.GetStringAsync("db/weighing_servers/" + id + "/").Result)["port"]);
            // A body without an id updates the row the route names.
            Post(server.Admin, "db/weighing_servers/" + id + "/", "{\"port\":8094}");
            Assert.Equal(8094, (long)JObject.Parse(server.Admin.GetStringAsync("db/weighing_servers/" + id + "/").Result)["port"]);

            // The body of a delete is "1" for this single row, whether removed by id or by filter.
            Assert.Equal("1", server.Admin.DeleteAsync("db/weighing_servers/" + id).Result.Content.ReadAsStringAsync().Result);
            // A GET of a deleted id gives 404, not an empty object.
            Assert.Equal(HttpStatusCode.NotFound, server.Admin.GetAsync("db/weighing_servers/" + id + "/").Result.StatusCode);
            Post(server.Admin, "db/weighing_servers/", "{\"name\":\"Scale 2\",\"server\":\"localhost\",\"port\":8091}");
            Assert.Equal("1", server.Admin.DeleteAsync("db/weighing_servers/where/?filters=" + Filter("name", "Scale 2")).Result.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void RefusesWritesToTheReadOnlyViews()
        {
            // An article needs at least code, name, cost_price and tax_id to be created.
            long article = (long)Post(server.Admin, "db/articles/", "{\"code\":\"VIEW\",\"name\":\"View\",\"cost_price\":1,\"tax_id\":1}")["id"];
            // Insert, update by id, update by filter and delete are each tried on the view.
            HttpResponseMessage[] writes =
            {
                server.Admin.PostAsync("db/articles_extended/", ServerFixture.Json("{\"name\":\"View\"}")).Result,
                server.Admin.PostAsync("db/articles_extended/" + article + "/", ServerFixture.Json("{\"name\":\"View\"}")).Result,
                server.Admin.PostAsync("db/articles_extended/where/?filters=" + Filter("name", "View"), ServerFixture.Json("{\"name\":\"View\"}")).Result,
                server.Admin.DeleteAsync("db/articles_extended/1").Result,
            };
            // Only the message in each body is checked, not the status code.
            Assert.All(writes, w => Assert.Contains("Can not", w.Content.ReadAsStringAsync().Result));
        }

        [Fact]
        public void RefusesAnonymousCallsAndAdminTablesToOtherUsers()
        {
            // Role "user" may read clients, but billings and users are kept for admin.
            Assert.Equal(HttpStatusCode.Unauthorized, server.NewClient().GetAsync("db/clients/").Result.StatusCode);
            HttpClient eve = NewUser("eve");
            Assert.Equal(HttpStatusCode.OK, eve.GetAsync("db/clients/").Result.StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, eve.GetAsync("db/billings/").Result.StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, eve.PostAsync("db/users/", ServerFixture.Json("{\"name\":\"mallory\",\"email\":\"m@x\",\"role\":\"admin\",\"pwd\":\"x\"}")).Result.StatusCode);
        }

        [Fact]
        public void WritesEachCallToTheOperationsLog()
        {
            // Wait makes sure the call has finished before the log is read.
            server.Admin.GetStringAsync("db/taxes/count").Wait();
            using (SQLiteConnection log = new SQLiteConnection("Data Source=" + Path.Combine(server.Folder, "log", "log.db")))
            {
                log.Open();
                // Other tests may count taxes too, so at least one matching entry is enough.
                SQLiteCommand command = new SQLiteCommand("select count(*) from operations where operation = 'Count' and tableName = 'taxes' and user = 'admin'", log);
                Assert.True((long)command.ExecuteScalar() >= 1);
            }
        }

        [Fact]
        public void RemovesLogEntriesAndFilesOlderThanLogOperationsDays()
        {
            // The fixture backdated this file and an operations row with tableName 'old' to 2020
            // before the server started. The test polls up to 50 × 100 ms, about 5 s, in case
            // cleaning has not finished when it begins.
            string oldLog = Path.Combine(server.Folder, "log", "old.txt");
            for (int i = 0; i < 50 && File.Exists(oldLog); i++)
            {
                System.Threading.Thread.Sleep(100);
            }
            Assert.False(File.Exists(oldLog));
            using (SQLiteConnection log = new SQLiteConnection("Data Source=" + Path.Combine(server.Folder, "log", "log.db")))
            {
                log.Open();
                Assert.Equal(0L, (long)new SQLiteCommand("select count(*) from operations where tableName = 'old'", log).ExecuteScalar());
            }
        }

        [Fact]
        public void StoresUserPasswordsHashed()
        {
            long id = (long)Post(server.Admin, "db/users/", "{\"name\":\"fred\",\"email\":\"fred@shop.es\",\"role\":\"user\",\"pwd\":\"fredpw\"}")["id"];
            // Admin can read the pwd column back through the generic table route.
            string pwd = (string)JObject.Parse(server.Admin.GetStringAsync("db/users/" + id + "/").Result)["pwd"];
            Assert.NotEqual("fredpw", pwd);
            // The stored value must verify against the clear password with the same hasher the
            // server uses.
            Assert.True(SecurePasswordHasher.Verify("fredpw", pwd));
        }

        [Fact]
        public void PricesEveryArticleForANewRateAndStocksItInANewStoreroom()
        {
            // Creating a rate or a storeroom must add rows for articles that already exist, and
            // this article is one of them.
            long article = (long)Post(server.Admin, "db/articles/", "{\"code\":\"PEAR\",\"name\":\"Pear\",\"cost_price\":10,\"tax_id\":1}")["id"];
            long rate = (long)Post(server.Admin, "db/rates/", "{\"name\":\"Retail\",\"margin\":25,\"margin_type\":\"ProfitMargin\"}")["id"];
            JObject prices = JObject.Parse(server.Admin.GetStringAsync("db/prices/?filters=" + Filter("rate_id", rate.ToString())).Result);
            // A cost of 10 with a ProfitMargin of 25 gives 10 + 25% of 10 = 12.5. Single also
            // requires exactly one price row for this article and rate.
            Assert.Equal(12.5m, (decimal)prices["items"].Single(p => (long)p["article_id"] == article)["price"]);

            long storeroom = (long)Post(server.Admin, "db/storerooms/", "{\"name\":\"Back room\",\"description\":\"\"}")["id"];
            JObject stocks = JObject.Parse(server.Admin.GetStringAsync("db/stocks/?filters=" + Filter("storeroom_id", storeroom.ToString())).Result);
            // A new storeroom starts each article at a stock of 0, and again with exactly one row.
            Assert.Equal(0m, (decimal)stocks["items"].Single(s => (long)s["article_id"] == article)["stock"]);
        }
    }
}
