/*
 * Turns an incoming Nancy request into a DbItem, using a non-empty body as JSON and otherwise the
 * query string. It also provides shared JSON parsing and exception wrapping that subclasses can
 * override.
 */
using System;
using System.Data.SQLite;
using Nancy;
using Nancy.Extensions;
using System.Windows.Forms;
using System.Dynamic;

namespace POSSvr
{
    public class BaseDBUtils
    {
        /// <summary>
        /// Returns null when the body is empty and Query is null, so callers must check the result.
        /// </summary>
        public virtual DbItem CreateItem(INancyModule module)
        {
            DbItem item = null;
            string body = module.Request.Body.AsString();
            if (body != "")
            {
                item = CreateItem(body);
            }
            else if (module.Request.Query != null)
            {
                item = new DbItem(module.Request.Query);
            }
            return item;
        }
        public virtual DbItem CreateItem(string data)
        {
            // Decimal float handling asks Json.NET to read a number like 19.99 as decimal rather
            // than double.
            Newtonsoft.Json.JsonSerializerSettings settings = new Newtonsoft.Json.JsonSerializerSettings();
            settings.FloatParseHandling = Newtonsoft.Json.FloatParseHandling.Decimal;
            settings.NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore;
            return Newtonsoft.Json.JsonConvert.DeserializeObject<DbItem>(data, settings);
        }
        public static object CreateObject(string data)
        {
            Newtonsoft.Json.JsonSerializerSettings settings = new Newtonsoft.Json.JsonSerializerSettings();
            settings.FloatParseHandling = Newtonsoft.Json.FloatParseHandling.Decimal;
            settings.NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore;
            return Newtonsoft.Json.JsonConvert.DeserializeObject(data, settings);
        }

        public virtual void RethrowException(Exception exc)
        {
            // Throws a new exception rather than rethrowing. It keeps the original message and
            // passes exc as the inner exception, so the first stack trace is kept.
            throw new Exception(exc.Message, exc);
        }
    }
}
