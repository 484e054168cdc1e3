/*
 * Serves database tables over HTTP under /db: schema lookups, counts, filtered reads, reads by id,
 * inserts or updates, bulk updates and deletes. Every route needs an authenticated user, and each
 * /db/{table} route first asks Server.schema.IsAdminTable with its HTTP verb. Table handlers look
 * the name up in Server.schema.tables, call the matching IBaseDbModule from Server.db, and turn
 * the result into a Nancy Response. Query-string search parameters are gathered by
 * GetSearchOptions. When Server.Config.logOperations is set, an operation that reaches the end of
 * its try block is written to Server.dbLog and echoed through WriteLineToLogFile.
 */
using System;
using System.Collections.Generic;
using System.Web;
using Nancy;
using Nancy.Extensions;
using Nancy.Json;
using Nancy.ModelBinding;
using Nancy.Security;
using Newtonsoft.Json;
using Formatting = Newtonsoft.Json.Formatting;

namespace POSSvr
{
	public class DataBaseNancyModule : NancyModule
	{
		public DataBaseNancyModule(BaseDbData d)
		{
            // This applies to all routes of the module, so Context.CurrentUser is set by the time
            // handlers read UserName for the operation log.
            this.RequiresAuthentication();
			Server.SetNancyModule(this);
			Get["/db/schema"] = _ =>
			{
				// Serializes the public view of the schema rather than Server.schema.tables
				// itself, and NullValueHandling.Ignore drops null properties from the JSON.
				Response r = JsonConvert.SerializeObject(Server.schema.publicSchema.tables, Newtonsoft.Json.Formatting.None,
					new JsonSerializerSettings
					{
						NullValueHandling = NullValueHandling.Ignore
					});
				r.ContentType = "application/json";
				return r;
			};

			Get["/db/schema/{table}/"] = (p) =>
			{
				Response r;
				// Because the verb is passed to IsAdminTable, one table can be admin-only for some
				// HTTP methods and open for others.
				if (Server.schema.IsAdminTable("GET", p.table))
				{
					this.RequiresClaims(new[] { "admin" });
				}
				// Existence is checked in Server.schema.tables, but the body comes from
				// publicSchema.tables under the same key.
				if (Server.schema.tables.ContainsKey(p.table))
				{
					r = JsonConvert.SerializeObject(Server.schema.publicSchema.tables[p.table], Formatting.None,
						new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
					r.ContentType = "application/json";
				}
				else
				{
					r = "Table Not Found";
					r.StatusCode = HttpStatusCode.NotFound;
				}
				return r;
			};

			// A literal segment outranks the {id} capture in Nancy's route scoring, so
			// /db/orders/count reaches this handler rather than the lookup by id.
			Get["/db/{table}/count"] = (p) =>
			{
                // Implicit int conversion gives an empty response with status 404 as the starting
                // value; each branch below replaces it.
                Response r = 404;
				string tableName = p.table;
				if (Server.schema.IsAdminTable("GET", tableName))
				{
					this.RequiresClaims(new[] { "admin" });
				}
				// When License.InMaintenance() returns false, Server.Kill() runs before any table
				// is touched.
				if (!Server.License.InMaintenance()) Server.Kill();
				try
				{
					SearchOptions search = GetSearchOptions();
					// Besides being in the schema, the table needs a non-null source; otherwise
					// the reply is the same 404 as for an unknown name.
					if (Server.schema.tables.ContainsKey(tableName) && Server.schema.tables[tableName].source != null)
					{
						long value = Server.db[tableName].Count(search);
                        // The JSON body is built by hand, e.g. a count of 42 gives {"count":42};
                        // the content type is whatever the string conversion assigns.
                        r = $"{{\"count\":{value}}}";
                    }
					else
					{
						r = "Table Not Found";
						r.StatusCode = HttpStatusCode.NotFound;
					}
					if (Server.Config.logOperations)
					{
						DbItem log = new DbItem();
						log["operation"] = "Count";
						log["user"] = Context.CurrentUser.UserName;
						log["tableName"] = tableName;
						log["search"] = search.ToString();
						// Only the status and content type go into the log, not the body; a null
						// response is recorded as a fixed text.
						log["result"] = r != null ? r.StatusCode + " - " + r.ContentType : "Unknown Result";
						Server.dbLog.Insert(Server.logSchema.tables["operations"], log);
						WriteLineToLogFile(log);
					}
				}
				catch (Exception ex)
				{
					Server.Debug.WriteException("BaseDBModule: Count(" + tableName + "): Exception", ex);
					// The exception message becomes the plain-text body of a 500 reply.
					r = ex.Message;
					r.StatusCode = HttpStatusCode.InternalServerError;
				}
				Server.Debug.WriteLine("BaseDBModule: Count(" + tableName + "): Exit");
				return r;
			};

			Get["/db/{table}/"] = (p) =>
			{
                    Response r = 404;
				string tableName = p.table;
				if (Server.schema.IsAdminTable("GET", tableName))
				{
					this.RequiresClaims(new[] { "admin" });
				}
				if (!Server.License.InMaintenance()) Server.Kill();
				try
				{
					SearchOptions search = GetSearchOptions();
					Server.Debug.WriteLine("BaseDBModule: Get: " + tableName + ": columns: '" + search.columns + "' sessionId: '" + (string)Request.Session["Key"] + "' ");
					if (Server.schema.tables.ContainsKey(tableName) && Server.schema.tables[tableName].source != null)
					{
						DbItems value = Server.db[tableName].Get(search);
						// DbItems converts itself into the Response, so the body format is decided
						// there.
						r = value.ToResponse();
					}
					else
					{
						r = "Table Not Found";
						r.StatusCode = HttpStatusCode.NotFound;
					}
					if (Server.Config.logOperations)
					{
						DbItem log = new DbItem();
						log["operation"] = "Get";
						log["user"] = Context.CurrentUser.UserName;
						log["tableName"] = tableName;
						log["search"] = search.ToString();
						log["result"] = r != null ? r.StatusCode + " - " + r.ContentType : "Unknown Result";
						Server.dbLog.Insert(Server.logSchema.tables["operations"], log);
						WriteLineToLogFile(log);
					}
				}
				catch (Exception ex)
				{
					Server.Debug.WriteException("BaseDBModule: Get(" + tableName + "): Exception", ex);
					r = ex.Message;
					r.StatusCode = HttpStatusCode.InternalServerError;
				}
				return r;
			};

			Get["/db/{table}/{id}/"] = (p) =>
			{
				if (!Server.License.InMaintenance()) Server.Kill();
                Response r = 404;
				string tableName = p.table;
				if (Server.schema.IsAdminTable("GET", tableName))
				{
					this.RequiresClaims(new[] { "admin" });
				}
				try
				{
					// columns is read raw from the query string; a missing or empty value falls
					// back to "*".
					dynamic columns = Request.Query.columns;
					if (columns == "" || columns == null)
						columns = "*";
					if (Server.schema.tables.ContainsKey(tableName))
					{
						// The id is passed in as captured from the route, together with the column
						// list.
						DbItem item = Server.db[tableName].GetId(p.id.Value, columns);

						if (item != null)
						{
							r = item.ToResponse();
						}
						else
						{
							// An unknown id gives an empty 404, unlike the unknown-table case,
							// which also carries a text body.
							r = 404;
						}
					}
					else
					{
						Server.Debug.WriteLine("BaseDBModule: GetID(" + tableName + "): Table Not Found");
						r = "Table Not Found";
						r.StatusCode = HttpStatusCode.NotFound;
					}
					if (Server.Config.logOperations)
					{
						DbItem log = new DbItem();
						log["operation"] = "GetId";
						log["user"] = Context.CurrentUser.UserName;
						log["tableName"] = tableName;
						// Written as a hand-made string, e.g. id 7 with no columns parameter logs
						// {id:7, columns:*}.
						log["search"] = "{id:" + p.Id.Value + ", columns:" + columns + "}";
						log["result"] = r.StatusCode + " - " + r.ContentType;
						Server.dbLog.Insert(Server.logSchema.tables["operations"], log);
						WriteLineToLogFile(log);
					}
				}
				catch (Exception ex)
				{
					Server.Debug.WriteException("BaseDBModule: GetId(" + tableName + "): Exception", ex);
					r = ex.Message;
					r.StatusCode = HttpStatusCode.InternalServerError;
				}
				return r;
			};

			// The id segment is optional, so POST /db/orders/ and POST /db/orders/5/ both land
			// here.
			Post["/db/{table}/{id?}/"] = (p) =>
			{
				if (!Server.License.InMaintenance()) Server.Kill();
                Response r = 404;
				string tableName = p.table;
				if (Server.schema.IsAdminTable("POST", tableName))
				{
					this.RequiresClaims(new[] { "admin" });
				}
				try
				{
					if (!Server.schema.tables.ContainsKey(tableName))
					{
						r = "Table Not Found";
						r.StatusCode = HttpStatusCode.NotFound;
						return r;
					}
					IBaseDbModule module = Server.db[tableName];
					// The item is built from the current request by the table's module.
					DbItem data = module.CreateItem(this);
					DbItem result = new DbItem();
					object id = null;
					// The route id wins when it differs from the id in the body, or the body has none;
					// when they match, the body's own value is kept. Without a route id, id stays null.
					if (p.id.HasValue)
					{
						// Compared as strings: route 5 with body id "5" keeps the body's value;
						// route 5 with body id 7 or no body id takes 5 from the route.
						string postId = data["id"]?.ToString();
						if (postId != (string)p.id.ToString())
							id = p.id.Value;
						else
							id = data["id"];
					}
					// The id is removed from the data so it reaches Set only through the id
					// argument.
					data.Remove("id");
					// id is passed by ref, so Set may write a value back into it; the returned
					// DbItem is what gets serialized as the JSON reply.
					result = module.Set(ref id, data);
					r = JsonConvert.SerializeObject(result);
					r.ContentType = "application/json";
					if (Server.Config.logOperations)
					{
						DbItem log = new DbItem();
						log["operation"] = "Post";
						log["user"] = Context.CurrentUser.UserName;
						log["tableName"] = tableName;
						// Holds the raw route id, which is empty when the optional segment was
						// absent.
						log["search"] = p.id;
						log["data"] = data.ToFormatedString();
						log["result"] = JsonConvert.SerializeObject(result);
						Server.dbLog.Insert(Server.logSchema.tables["operations"], log);
						WriteLineToLogFile(log);
					}
				}
				catch (Exception ex)
				{
					Server.Debug.WriteException("BaseDBModule: Post(" + tableName + "): Exception", ex);
					r = ex.Message;
					r.StatusCode = HttpStatusCode.InternalServerError;
				}
				return r;
			};

			Post["/db/{table}/where/"] = (p) =>
			{
				if (!Server.License.InMaintenance()) Server.Kill();
                Response r = 404;
				string tableName = p.table;
				if (Server.schema.IsAdminTable("POST", tableName))
				{
					this.RequiresClaims(new[] { "admin" });
				}
				try
				{
					IBaseDbModule module = Server.db[tableName];
					// The raw body is read as a string and handed to CreateItem, unlike the id
					// route, which passes the module itself.
					string body = Request.Body.AsString();
					DbItem inData = module.CreateItem(body);
					SearchOptions search = GetSearchOptions();
					DbItem result = new DbItem();
					if (Server.schema.tables.ContainsKey(tableName))
					{
						// search, taken from the query string, selects the rows, and inData
						// carries the fields applied to them.
						result = module.Update(search, inData);
						r = JsonConvert.SerializeObject(result);
						r.ContentType = "application/json";
					}
					else
					{
						r = "Table Not Found";
						r.StatusCode = HttpStatusCode.NotFound;
						return r;
					}
					if (Server.Config.logOperations)
					{
						DbItem log = new DbItem();
						log["operation"] = "PostWhere";
						log["user"] = Context.CurrentUser.UserName;
						log["tableName"] = tableName;
						log["search"] = search.ToString();
						log["data"] = inData.ToFormatedString();
						log["result"] = JsonConvert.SerializeObject(result);
						Server.dbLog.Insert(Server.logSchema.tables["operations"], log);
						WriteLineToLogFile(log);
					}
				}
				catch (Exception ex)
				{
					Server.Debug.WriteException("BaseDBModule: Post(" + tableName + "): Exception", ex);
					r = ex.Message;
					r.StatusCode = HttpStatusCode.InternalServerError;
				}
				return r;
			};

			// The literal where segment outranks {id}, so DELETE /db/orders/where/ goes to the
			// handler below rather than this one.
			Delete["/db/{table}/{id}"] = (p) =>
			{
                Response r = 404;
				string tableName = p.table;
				if (Server.schema.IsAdminTable("DELETE", tableName))
				{
					this.RequiresClaims(new[] { "admin" });
				}
				try
				{
					if (!Server.schema.tables.ContainsKey(tableName))
					{
						r = "Table Not Found";
						r.StatusCode = HttpStatusCode.NotFound;
						return r;
					}
					// Whatever DeleteId returns is turned into text and sent as the body, e.g. a
					// result of 1 yields "1".
					r = Server.db[tableName].DeleteId(p.id.Value).ToString();
					if (Server.Config.logOperations)
					{
						DbItem log = new DbItem();
						log["operation"] = "Delete";
						log["user"] = Context.CurrentUser.UserName;
						log["tableName"] = tableName;
						log["search"] = p.id.Value;
						log["result"] = r.StatusCode + " - " + r.ContentType;
						Server.dbLog.Insert(Server.logSchema.tables["operations"], log);
						WriteLineToLogFile(log);
					}
				}
				catch (Exception ex)
				{
					Server.Debug.WriteException("BaseDBModule: Delete(" + tableName + "): Exception", ex);
					r = ex.Message;
					r.StatusCode = HttpStatusCode.InternalServerError;
				}
				return r;
			};

			Delete["/db/{table}/where/"] = (p) =>
			{
                Response r = 404;
				string tableName = p.table;
				if (Server.schema.IsAdminTable("DELETE", tableName))
				{
					this.RequiresClaims(new[] { "admin" });
				}
				try
				{
					SearchOptions search = GetSearchOptions();
					if (!Server.schema.tables.ContainsKey(tableName))
					{
						r = "Table Not Found";
						r.StatusCode = HttpStatusCode.NotFound;
						return r;
					}
					// The result of the conditional delete is sent as text in the same way as for
					// the delete by id.
					r = Server.db[tableName].Delete(search).ToString();
					if (Server.Config.logOperations)
					{
						DbItem log = new DbItem();
						log["operation"] = "DeleteWhere";
						log["user"] = Context.CurrentUser.UserName;
						log["tableName"] = tableName;
						log["search"] = search.ToString();
						log["result"] = r.StatusCode + " - " + r.ContentType;
						Server.dbLog.Insert(Server.logSchema.tables["operations"], log);
						WriteLineToLogFile(log);
					}
				}
				catch (Exception ex)
				{
					Server.Debug.WriteException("BaseDBModule: Delete(" + tableName + "): Exception", ex);
					r = ex.Message;
					r.StatusCode = HttpStatusCode.InternalServerError;
				}
				return r;
			};
		}
		/// <summary>
		/// Builds one debug line from a log item; search and data are each appended, followed by a
		/// newline, only when their entry is non-null.
		/// </summary>
		private void WriteLineToLogFile(DbItem log)
		{
			Server.Debug.WriteLine("BaseDBModule: " + log["operation"] + " (" + log["tableName"] + ")"
				+ (log["search"] != null ? " search:" + log["search"] + Environment.NewLine : "")
				+ (log["data"] != null ? " data:" + log["data"] + Environment.NewLine : "")
				+ " result: " + log["result"]);
		}

		/// <summary>
		/// Builds the search for the current request: model binding fills the plain properties,
		/// then the JSON-encoded query parameters replace the matching fields.
		/// </summary>
		private SearchOptions GetSearchOptions()
		{
			SearchOptions search = this.Bind<SearchOptions>();
			// parse searchObject
			if (Request.Query.searchObject != null)
			{
				JsonSerializerSettings settings = new JsonSerializerSettings();
				// Decimal parsing keeps values such as 0.1 exact instead of rounding them through
				// double.
				settings.FloatParseHandling = FloatParseHandling.Decimal; // This ensures precision
				settings.NullValueHandling = NullValueHandling.Ignore;
				// Dates parsed from the JSON are converted to local time before they reach the
				// search.
				settings.DateTimeZoneHandling = DateTimeZoneHandling.Local;
				search.searchObject = JsonConvert.DeserializeObject<DbItem>((string)Request.Query.searchObject, settings);
			}
			// parse filters
			if (Request.Query.filters != null)
			{
				// The query value is wrapped in brackets, so filters={"a":1},{"b":2} parses as a
				// two-element array, and a single object needs no brackets.
				search.filters = JsonConvert.DeserializeObject<DbCondition[]>("[" + (string)Request.Query.filters + "]");
			}
			// parse searches
			if (Request.Query.searches != null)
			{
				search.searches = JsonConvert.DeserializeObject<DbCondition[]>("[" + (string)Request.Query.searches + "]");
			}
			// parse sorts
			if (Request.Query.sorts != null)
			{
				// Sorts use the same bracket wrapping as filters and searches, but deserialize to
				// DbSort.
				search.sorts = JsonConvert.DeserializeObject<DbSort[]>("[" + (string)Request.Query.sorts + "]");
			}
			return search;
		}
	}
}
