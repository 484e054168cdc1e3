/*
 * Runs a Nancy HTTP module that serves the single-page app's index.html and the /server/ API
 * endpoints. Login checks credentials, applies the licence user limit, records a PosSession in
 * Server.sessions under a new GUID key, stores that key in Request.Session and returns an
 * HS512-signed JWT. Refresh and logout find the session again through that key, so a client has to
 * log in first. The other endpoints read or replace shared server state (config, enterprise,
 * images), fetch documents and compute totals. Billing turns uninvoiced sale notes into invoices
 * per client and undoes the invoices already made if any step fails.
 */
using Nancy;
using Nancy.Authentication.Stateless;
using Nancy.Responses;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nancy.Security;
using POSLib;
using JWT;
using System;
using System.IO;
using System.Linq;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Collections.Generic;
using System.Collections.Concurrent;
using Nancy.Extensions;
using System.Reflection;
using System.Data;

namespace POSSvr {
  /// <summary>
  /// Every route is registered as a lambda in the constructor; the private helpers below are called
  /// only from those lambdas.
  /// </summary>
  public class ServerNancyModule : NancyModule {
    public ServerNancyModule() {
      // The same keyProvider.Key signs both the login token and the refreshed token, so both are
      // signed consistently within this module.
      var keyProvider = new JwtKeyProvider();
      // The root and the /app2 routes with one to three extra segments all return the same
      // index.html, so client-side paths load the app.
      Get["/"] = parameters => GetResponseFile();
      Get["/app2/(.*)"] = parameters => GetResponseFile();
      // select
      Get["/app2/(.*)/(.*)"] = parameters => GetResponseFile();
      // insert/update
      Get["/app2/(.*)/(.*)/(.*)"] = parameters => GetResponseFile();

      // returns config
      Get["/server/config/"] = parameters => {
        this.RequiresAuthentication();
        // Only these client-facing fields are copied into a fresh ServerConfig, and Server is
        // nulled so the nested server settings stay out of the JSON.
        var c = new ServerConfig();
        c.language = Server.Config.language;
        c.dateFormat = Server.Config.dateFormat;
        c.currency = Server.Config.currency;
        // dbase or sqlite
        c.databaseType = Server.Config.databaseType;
        c.decimals = Server.Config.decimals;
        c.Server = null; // isn't necessary

        // JObject.FromObject serializes the object to JSON text, and the string-to-Response cast
        // sends that text as the body.
        return (Response)JObject.FromObject(c).ToString();
      };
      // returns url /images/, l local files to show images
      Get["/server/imagesUrl/"] = parameters => {
        this.RequiresAuthentication();
        return (Response)Server.Config.Server.ImagesUrl;
      };
      // login
      Get["/server/login/"] = parameters => {
        Response resp = null;
        try {
          // The query values are dynamic and are converted to string when passed to
          // CheckCredentials; user is also the key into loggedInUsers below.
          dynamic user = Request.Query["user"];
          dynamic pwd = Request.Query["pwd"];

          // remove expired
          KeyValuePair<string,PosSession>[] expired = Server.sessions.Where(s=>s.Value.expiration < DateTime.Now ).ToArray();
          foreach(KeyValuePair<string,PosSession> s in expired)  {
            Server.sessions.Remove(s.Key);
          }

          // no more users allowed?
          if (Server.License.numUsers <= Server.sessions.Count) {
            // get session of my IP
            PosSession mySession = null;
            foreach(var s in Server.sessions.Values) {
              // If several sessions share the IP, the last one found in the enumeration is the one
              // replaced.
              if (s.userIp == Request.UserHostAddress) {
                mySession = s;
              }
            }
            // delete my session -> after put a new session with my IP
            if (mySession != null) {
              Server.sessions.Remove(mySession.key);
            } else {
              Response rr = ((Response)"no_more_users_available");
              rr.StatusCode = Nancy.HttpStatusCode.Forbidden;
              return rr;               
            }
          }
          
          DbItem account = this.CheckCredentials(user, pwd);
          if (account == null) {
            Response r = (Response)"unknown_user";
            r.StatusCode = Nancy.HttpStatusCode.Forbidden;
            return r;
          }
          // The GUID is the only link between the client and its PosSession, which refresh and
          // logout look up through Request.Session["Key"].
          string newKey = Guid.NewGuid().ToString();

          // tout is the timeout in seconds and exp is Unix seconds computed from UtcNow. For
          // example, SessionTimeout 30 gives tout 1800 and exp = now + 1800.
          var jwt = new Jwt() {
            tout = Server.Config.Server.SessionTimeout * 60,
            exp = (DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0)).TotalSeconds + Server.Config.Server.SessionTimeout * 60,
            uname = (string)account["name"],
            uid = account["id"].ToString(),
            urole = (string)account["role"],
            privileges =(string[]) account["privileges"]
          };

          Request.Session["Key"] = newKey;
          
          // expiration is local time, which matches the DateTime.Now comparison used when expired
          // sessions are removed.
          PosSession ps = new PosSession() {
            key = newKey,
            userName = (string)account["name"],
            userIp = Request.UserHostAddress,
            expiration = DateTime.Now.AddMinutes(Server.Config.Server.SessionTimeout),
            jwt = jwt
          };
          Server.Debug.WriteLine("PosModule: login: new login expires: " + ps.expiration.ToString() + " now: " + DateTime.Now.ToString());

          // in future can be more that one session
          Server.sessions.Add(newKey, ps);
          // The entry is removed at logout only when no other session remains for the same user
          // name.
          Server.loggedInUsers[user] = user;
          resp = (Response)JWT.JsonWebToken.Encode(jwt, keyProvider.Key, JwtHashAlgorithm.HS512);
        } catch (Exception ex) {
          Server.Debug.WriteException("PosModule: login", ex);
          // The error is logged, then rethrown with the same message and the original exception as
          // its inner exception.
          throw new Exception(ex.Message, ex);
        }
        return resp;
      };
      // /server/refresh/
      Get["/server/refresh/"] = parameters => {
        // Extends the server-side expiration and the JWT exp together and signs the same claims
        // again. A missing key, or a session already removed by expiry cleanup or logout, gives
        // 403.
        this.RequiresAuthentication();
        // token actualizado como token del response
        object keyRequest = Request.Session["Key"];

        // buscar clave como token
        if (keyRequest != null && Server.sessions.ContainsKey((string)keyRequest)) {
          PosSession ps = Server.sessions[Request.Session["Key"].ToString()];
          // renovamos la sesión nueva expiración
          ps.expiration = DateTime.Now.AddMinutes(Server.Config.Server.SessionTimeout);
          ps.jwt.exp = (DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0)).TotalSeconds + Server.Config.Server.SessionTimeout * 60;
          string newToken = JsonWebToken.Encode(ps.jwt, keyProvider.Key, JwtHashAlgorithm.HS512);
          Server.Debug.WriteLine("PosModule: refresh: new token. Exit -> " + newToken + " expires: " + ps.expiration.ToString() + " now: " + DateTime.Now.ToString());
          return (Response)newToken;
        } else {
          Server.Debug.WriteLine("PosModule: refresh: key '" + keyRequest + "' not found. Exit null");
          return (HttpStatusCode.Forbidden);
        }
      };
      // sessions Server.sessions

      Get["/server/logout/"] = parameters => {
        // ojo puede ser que no exista
        if (Request.Session["Key"] != null && Server.sessions.ContainsKey((string)Request.Session["Key"])){
          // Logout needs no authentication and always answers 200, even when there is no matching
          // session.
          string user = Server.sessions[((string)Request.Session["Key"])].userName;
          Server.sessions.Remove((string)Request.Session["Key"]);
          bool hasSessions = false;
          // Other sessions of the same user, for example from another IP, keep the user listed in
          // loggedInUsers.
          foreach(PosSession s in Server.sessions.Values)  {
            if (s.userName == user) {
              hasSessions = true;
            }
          }
          if (!hasSessions) Server.loggedInUsers.Remove(user);
        }
        return (Response)200;
      };

      // load enterprise
      Get["/server/enterprise/"] = parameters => {
        this.RequiresAuthentication();
        return (Response)Server.enterprise.ToString();
      };

      // save enterprise
      Post["/server/enterprise/"] = p => {
        this.RequiresAuthentication();
        // The posted body replaces Server.enterprise as a whole and is then saved.
        string sItem = Request.Body.AsString();
        JsonSerializerSettings settings = new JsonSerializerSettings();
        settings.ContractResolver = new OperationResolver();
        // Parsing floats as decimal keeps amounts such as 0.1 exact, and ignoring nulls leaves
        // null-valued properties out when the body is deserialized.
        settings.FloatParseHandling = FloatParseHandling.Decimal;
        settings.NullValueHandling = NullValueHandling.Ignore;
        Server.enterprise = JsonConvert.DeserializeObject<DbItem>(sItem, settings);
        Server.SaveEnterprise();
        Response r = (Response) Server.enterprise.ToString();

        return r;
      };

      // only save images in local
      Post["/server/uploadImage/"] = p => {
        this.RequiresAuthentication();
        try {
          // Images are saved only when the images URL is local; otherwise the answer is 406 with
          // an explanatory text.
          if (Server.Config.Server.ImagesUrlIsLocal) {
            DbItem dbItem = new BaseDBUtils().CreateItem(this);
            Response r = (Response)Server.SaveImage(dbItem);
            return r;
          } else {
            Response r = (Response) "Images URL is not local. Can not save image";
            r.StatusCode = HttpStatusCode.NotAcceptable;
            return r;
          }
        } catch (Exception ex) {
          // WriteException returns the logged text, which becomes the body of the 500 response.
          string msg = Server.Debug.WriteException("PosModule: uploadImage: Exception", ex);
          Response resp = (Response)msg;
          resp.StatusCode = HttpStatusCode.InternalServerError;
          return resp;
        }

      };

      // get Document
      Get["/server/document/"] = parameters => {
        this.RequiresAuthentication();
        dynamic id = Request.Query["id"];
        dynamic tableName = Request.Query["table"];
        DbItem dbItem = new BaseDBUtils().CreateItem(this);
        DbItem response = new DbItem();
        Response r = (Response) HttpStatusCode.NotFound;
        try {
          // The table query value picks the db module, which must implement IBaseDbModule; the
          // item built from the request is passed along to GetDocument.
          response = ((IBaseDbModule)Server.db.GetModule(tableName)).GetDocument(id, dbItem);
          r = response.ToResponse();
        } catch (Exception ex) {
          var msg =Server.Debug.WriteException("PosModule: GetDocument(" + tableName +"): id: '" + id + "': Exception" , ex);
          r = (Response) msg;
          r.StatusCode = HttpStatusCode.InternalServerError;
        }
        return r;

      };

      // compute Totals Sale
      Post["/server/computeSaleTotals/"] = p => {
        this.RequiresAuthentication();
        Response r = (Response) HttpStatusCode.NotFound;
        try {
          // The sale is built from the posted request, and only its totals are returned, not the
          // sale itself.
          Sale sale = SaleFactory.CreateSale(this);
          sale.ComputePartialsAndTotals(false);
          r = sale.totals.ToResponse();
        } catch (Exception ex) {
          string msg = Server.Debug.WriteException("PosModule: computeSaleTotals: Exception" , ex);
          r = (Response) msg;
          r.StatusCode = HttpStatusCode.InternalServerError;
        }
        return r;
      };
      // compute Totals Purchase
      Post["/server/computePurchaseTotals/"] = p => {
        this.RequiresAuthentication();
        Response r = (Response) HttpStatusCode.NotFound;
        try {
          // This mirrors computeSaleTotals for purchases and returns only the purchase totals.
          Purchase purchase = PurchaseFactory.CreatePurchase(this);
          purchase.ComputePartialsAndTotals(false);
          r = purchase.totals.ToResponse();
        } catch (Exception ex) {
          string msg = Server.Debug.WriteException("PosModule: computePurchaseTotals: Exception" , ex);
          r = (Response) msg;
          r.StatusCode = HttpStatusCode.InternalServerError;
        }
        return r;
      };

      // Bills one client, or every client when client_id is "(all)", for notes dated between
      // begin_date and end_date. If no client has uninvoiced notes, the 444 response set below is
      // kept.
      Get["/server/billing/"] = parameters => {
        this.RequiresAuthentication();
        int billedCount = 0;
        string client_id = (string) Request.Query["client_id"];
        string beginDate = (string) Request.Query["begin_date"];
        string endDate = (string) Request.Query["end_date"];
        string billingDate = (string) Request.Query["billing_date"];
        string user_id = (string) Request.Query["user_id"];
        string pos_id = (string) Request.Query["pos_id"];
        DbItem invoiceIds = new DbItem();
        Response r = (Response) HttpStatusCode.NoResponse; // 444 -> nothing billed
        string invoices = "";
        DbItem billing = new DbItem();
        List<DbItem> billingInvoices = new List<DbItem>();
        try {
          DbItem clientResp = null;
          if (client_id == "(all)") {
            // all clients
            DbItems clients = Server.db["clients"].Get(new SearchOptions {columns = "id", limit = -1}, null);
            foreach (DbItem client in clients.items) {
              // client response is full client
              DbItem inv = MakeBilling(client["id"].ToString(), beginDate, endDate, billingDate, user_id, pos_id, this.Context, out clientResp);
              if (inv != null) {
                billedCount++;
                invoiceIds[client["id"].ToString()] = inv;
                invoices += inv["id"] + ", ";
                billingInvoices.Add(inv);
              }
            }
          } else {
            DbItem inv = this.MakeBilling(client_id, beginDate, endDate, billingDate, user_id, pos_id, this.Context, out clientResp);
            if (inv != null) {
              billedCount++;
              invoiceIds[client_id] = inv;
              // invoices collects ids as "12, 15, " for invoices 12 and 15; the trailing separator
              // is trimmed before saving.
              invoices += inv["id"] + ", ";
              billingInvoices.Add(inv);
            }
          }
          if (billedCount > 0) {
            billing["billed_count"] = billedCount;
            billing["date"] = DateTime.Now;
            // For a single client the name comes from the client row returned through
            // MakeBilling's out parameter. Split('T')[0] keeps only the date part of an ISO
            // date-time string.
            billing["description"] = Translator.Translate("clients") + ": " + (client_id == "(all)" ? Translator.Translate("(all)") : clientResp["name"]) + " -> (" + beginDate.Split('T')[0] + " - " + endDate.Split('T')[0] + ") -> " + billedCount + " " + Translator.Translate("invoices");
            billing["invoices"] = invoices.TrimEnd(", ");
            billing["user_id"] = user_id;
            // The billing row is saved only after every invoice was created, and it is returned
            // with its new id.
            DbItem dbResp = Server.db["billings"].Insert(billing, null);
            billing["id"] = dbResp["id"];
            r = billing.ToResponse();
          }
        } catch (Exception ex) {
          // Any failure, including the billings insert, undoes every invoice already created in
          // this request before the error text is returned as 500.
          DeleteBilling(billingInvoices);
          var msg = Server.Debug.WriteException("PosModule: billing: Exception" , ex);
          r = (Response) ex.Message;
          r.StatusCode = HttpStatusCode.InternalServerError;
        }
        return r;
      };
      // purchase billing
      Get["/server/purchasesBilling/"] = parameters => {
        this.RequiresAuthentication();
        DbItem billingInfo = new DbItem();
        billingInfo["invoice_code"] = (string) Request.Query["invoice_code"];
        billingInfo["user_id"] = (string) Request.Query["user_id"];
        billingInfo["pos_id"] = (string) Request.Query["pos_id"];
        billingInfo["date"] = ((string) Request.Query["date"]).ToDateTime();
        // notes arrives as comma-separated JSON objects without brackets; wrapping it in [ ] lets
        // it be parsed as an array, so {"id":5},{"id":7} gives two items.
        billingInfo["notes"] = JsonConvert.DeserializeObject<DbItem[]>("[" + ((string) Request.Query["notes"]) + "]");
        // Unlike sale billing, there is no try block here, so exceptions from MakePurchaseBilling
        // propagate out of the route.
        DbItem response = this.MakePurchaseBilling(billingInfo, this.Context);
        return response.ToResponse();
      };
    }

    /**
     * purchases are documents purchases from other sites (providers)
     * 
     */
    private DbItem MakePurchaseBilling(DbItem billingInfo, Nancy.NancyContext context) {
      DbItem billingResp = new DbItem();
      try {
        string notes = "";
        // Joins the note ids, so notes 5 and 7 become "5,7".
        foreach (DbItem note in (DbItem[])billingInfo["notes"]) {
          notes += note["id"] + ",";
        }
        notes = notes.TrimEnd(",");
        IBaseDbModule docModule = Server.db.GetModule("purchase_invoices_documents");
        // The provider comes from the first note only; an empty notes array makes this index
        // throw, which is logged and rethrown below.
        DbItem firstNote = ((DbItem[])billingInfo["notes"])[0];
        Purchase purchase = new Purchase();
        purchase.provider_id = firstNote["provider_id"].ToString();
        purchase["notes"] = notes;
        purchase.operation_type = "invoice";
        purchase.user_id = billingInfo["user_id"];
        purchase.pos_id = billingInfo["pos_id"];
        purchase.code = billingInfo["invoice_code"].ToString();
        purchase.date = (System.DateTime?) billingInfo["date"];
        billingResp["notes"] = notes;
        object invoiceId = null;
        // Set is given a null id, and the stored document it returns is merged into the response
        // beside the joined note ids.
        billingResp.Merge(docModule.Set(ref invoiceId, purchase, null), true, false);
      } catch (Exception ex) {
        Server.Debug.WriteException("MakePurchaseBilling: UpdateBilling", ex);
        throw new Exception(ex.Message, ex);
      }
      return billingResp;

    }

    private DbItem MakeBilling(string client_id, string beginDate, string endDate, string billingDate, string user_id, string pos_id, Nancy.NancyContext ctx, out DbItem client) {
      DbItem billingResp = new DbItem();
      try {
        IBaseDbModule noteDocModule = Server.db.GetModule("sale_notes_documents");
        // select notes where client_id = ? and  date between ? and ? and invoice_id is null
        SearchOptions searchOptions = null;
        // dbase stores uninvoiced notes with invoice_id 0, while the other database type uses
        // NULL, tested with the " is " operator.
        if (Server.Config.databaseType == "dbase") {
          searchOptions = new SearchOptions() {
            filters = new DbCondition[] { new DbCondition("client_id", "=", client_id),
          new DbCondition("date", ">=", beginDate),
          new DbCondition("date", "<=", endDate),
          new DbCondition("invoice_id", "=", 0)}
          };
        } else {
          searchOptions = new SearchOptions() {
            filters = new DbCondition[] { new DbCondition("client_id", "=", client_id),
          new DbCondition("date", ">=", beginDate),
          new DbCondition("date", "<=", endDate),
          new DbCondition("invoice_id", " is ", null)}
          };
        }
        DbItems notes = noteDocModule.Get(searchOptions, null);
        // no notes?
        if (notes.count == 0) {
          // Both the out client and the result are null, which the billing route reads as "nothing
          // to bill" for this client.
          client = null;
          return null;
        }
        string noteIds = "";
        foreach (DbItem note in notes.items) {
          noteIds += note["id"] + ",";
        }
        noteIds = noteIds.TrimEnd(",");
        IBaseDbModule invoiceDocModule = Server.db.GetModule("sale_invoices_documents");
        // The full client row is read so its serie_id can be copied to the invoice; it is also
        // passed back to the caller for the billing description.
        client = Server.db["clients"].GetId(client_id, "*", null);
        Sale sale = new Sale();
        sale.client_id =  client_id;
        sale["notes"] = noteIds;
        sale.operation_type = "invoice";
        sale.user_id = user_id;
        sale.pos_id = pos_id;
        sale.serie_id = client["serie_id"];
        sale.date = billingDate.ToDateTime();
        billingResp["notes"] = noteIds;
        // The inserted invoice fields are merged next to notes; the billing route reads id from
        // this result, and DeleteBilling reads notes and invoice_id.
        billingResp.Merge(invoiceDocModule.Insert(sale, null), true, false);
      } catch (Exception ex) {
        Server.Debug.WriteException("MakeBilling: UpdateBilling", ex);
        throw new Exception(ex.Message, ex);
      }
      return billingResp;

    }

    /*
      BD invoice Id en notes, invoices.nufa is invoice id (invoice_id)
      - poner marc = 0 y nufa 0 en notes
      - delete en invoices nufa = invoice_id que viene en notes
        - esto es sin XA
     */
    private void DeleteBilling(List<DbItem> invoices) {
      // marc = 0 y nufa = 0
      foreach (DbItem inv in invoices) {
        // Works on the raw notes and invoices tables through db2 rather than through the document
        // modules used to create them.
        if (inv["notes"] != null) { // prevent NullPointerException
          var noteIds = ((string)inv["notes"]).Split(',');
          foreach (string k in noteIds) {
            DbItem d = new DbItem();
            d["marc"] = 0;
            d["nufa"] = 0;
            // Resets each note listed in the invoice's comma-separated notes string so it can be
            // billed again.
            Server.dbData.db2.UpdateId(Server.schema.tables["notes"], k, d, null);
          }
        }
        // borrar invoices con nufa = invoice_id
        if (inv["invoice_id"] != null) {
          // Removes the invoice rows whose nufa equals the created invoice id.
          long deleted = Server.dbData.db2.Delete( Server.schema.tables["invoices"], new SearchOptions( new DbItem() {["nufa"] = inv["invoice_id"]}), null);
        }
      }

    }

    private DbItem CheckCredentials(string user, string pwd) {
      // Fetches pwd only to check it against the typed password; it is removed before the row is
      // returned, so it never reaches the JWT or the session.
      SearchOptions searchOptions = DBUtil.CreateFilter("name", "=", user);
      searchOptions.columns = "id, name, role, pwd";
      DbItems response = Server.dbData.db.Get(Server.schema.tables["users"], searchOptions, null);

      // More than one user with the same name throws, and no match returns null, which login
      // answers with 403.
      if (response.count > 1L) {
        throw new Exception("CheckCredentials: multiple users found");
      }
      if (response.count == 1L) {
        // en modo debug no importa la password
        if (Program.debug && pwd == "" || SecurePasswordHasher.Verify(pwd, (string)response.items[0]["pwd"])) {
          response.items[0].Remove("pwd");
          // load privileges of the user -> array of ids
          searchOptions = DBUtil.CreateFilter("user_id", "=", response.items[0]["id"].ToString());
          searchOptions.columns = "privilege_id, name";
          
          DbItems up = Server.dbData.db.Get(Server.schema.tables["user_privileges_extended"], searchOptions, null);
          string[] privileges;
          // admin has all privileges
          int length = (int) (response.items[0]["role"].ToString() == "admin"  ? up.count + 1: up.count);
          privileges = new string[length ];
          int c = 0;
          foreach(var p in up.items) {
            privileges[c] = p["privilege_id"].ToString();
            c++;
          }
          if (response.items[0]["role"].ToString() == "admin") {
            privileges[c] = "admin";
          }
          response.items[0]["privileges"] = privileges;
          
          return response.items[0];
        }
      }
      return null;
    }

    Response GetResponseFile() {
      // index.html is located under the app2 folder next to the running assembly, so the path does
      // not depend on the working directory.
      string locationPath = new FileInfo(Assembly.GetExecutingAssembly().Location).DirectoryName;
      return Response.AsFile(locationPath + "\\app2\\index.html");
    }
  }
}
