/*
 * Converts ADO.NET DataTables into DbItem rows or JSON, trimming every string value. It also adds
 * Nancy helpers that replace a response with 304 Not Modified based on ETag and Last-Modified,
 * plus small formatting helpers for commands and dates.
 */
using POSLib;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Web.Script.Serialization;

namespace POSSvr
{
    public static class PosServerUtils
    {
        /// <summary>
        /// Converts only the first row, so a three-row table yields its first row. A null or empty
        /// table gives null.
        /// </summary>
        public static DbItem DataTableToDBItem(DataTable dt)
        {
            if (dt == null || dt.Rows.Count == 0) return null;

            List<DbItem> rows = new List<DbItem>();
            //createing expandoobject item for each row
            DbItem row = new DbItem();
                //compling all columns
                DataRow dr = dt.Rows[0];
                foreach (DataColumn dc in dt.Columns)
                {
                    var value = dr[dc];
                    // DataRow returns DBNull.Value rather than null for empty cells, so GetType
                    // has an object to work on. Only string cells are trimmed.
                    if (value.GetType().Name == "String")
                        value = value.ToString().Trim();

                row[dc.ColumnName] = value;

                }
            return row;
        }

        /// <summary>
        /// A null table gives null and an empty table gives an empty list, with each row becoming a
        /// DbItem keyed by column name.
        /// </summary>
        public static List<DbItem> DataTableToRowsList(DataTable dt)
        {
            if (dt == null) return null;

            List<DbItem> rows = new List<DbItem>();
            //rows
            foreach (DataRow dr in dt.Rows)
            {
                //createing expandoobject item for eachrow
                DbItem row = new DbItem();
                //compling all columns
                foreach (DataColumn dc in dt.Columns)
                {
                    var value = dr[dc];
                    if (value.GetType().Name == "String")
                        value = value.ToString().Trim();

                    row.Add(dc.ColumnName, value);

                }
                //addin to rows List
                rows.Add(row);
            }
            return rows;
        }

        public static string DBItemsToJson(List<DbItem> rows)
        {
            var serializer = new JavaScriptSerializer();
            // A null list serializes as [] rather than as null.
            if (rows == null) return "[]";
            return serializer.Serialize(rows);
        }

        /// <summary>
        /// Uses the same row conversion as DataTableToRowsList, serialized with
        /// JavaScriptSerializer, and a null table gives [].
        /// </summary>
        public static string DataTableToJson(DataTable dt)
        {
            if (dt == null) return "[]";

            JavaScriptSerializer serializer = new JavaScriptSerializer();
            List<DbItem> rows = new List<DbItem>();
            //rows
            foreach (DataRow dr in dt.Rows)
            {
                //createing expandoobject item for eachrow
                DbItem row = new DbItem();
                //compling all columns
                foreach (DataColumn dc in dt.Columns)
                {
                    var value = dr[dc];
                    if (value.GetType().Name == "String")
                        value = value.ToString().Trim();

                    row.Add(dc.ColumnName, value);

                }
                //addin to rows List
                rows.Add(row);
            }
            return serializer.Serialize(rows);
        }

        public static string GetCommandText(this DbCommand cmd)
        {
            if (cmd == null) return "";

            var result = cmd?.CommandText != null ? cmd.CommandText : "";
            foreach (DbParameter parameter in cmd.Parameters)
            {
                result += " " + parameter.ParameterName + ": " + ((parameter.Value != null) ? parameter.Value.ToString() : "(null)") + ", ";
            }
            return result;
        }

		/// <summary>
		/// Must run after the handler has set the response and its headers. A response ETag listed
		/// in If-None-Match replaces the response with 304.
		/// </summary>
		public static void CheckForIfNoneMatch(this Nancy.NancyContext context) {
			var request = context.Request;
			var response = context.Response;

			string etag;
			if (!response.Headers.TryGetValue("ETag", out etag)) return;

			if (request.Headers.IfNoneMatch.Contains(etag))
				context.Response = Nancy.HttpStatusCode.NotModified;
		}

		public static void CheckForIfModifiedSince(this Nancy.NancyContext context)
		{
			var request = context.Request;
			var response = context.Response;

			string lastModified;
			if (!response.Headers.TryGetValue("Last-Modified", out lastModified)) return;

			DateTime dt;
			// Last-Modified is parsed in RFC1123 form. A missing If-Modified-Since or an
			// unparsable header leaves the response unchanged.
			if (!request.Headers.IfModifiedSince.HasValue || !DateTime.TryParseExact(lastModified, "R", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out dt)) return;

			// A resource not newer than the client's copy becomes 304, and equal timestamps count
			// as not modified.
			if (dt <= request.Headers.IfModifiedSince.Value)
				context.Response = Nancy.HttpStatusCode.NotModified;
		}

		public static Nancy.Response ToResponse(this Nancy.DynamicDictionary data) {
			return new Nancy.Responses.JsonResponse<Nancy.DynamicDictionary>(data,new Nancy.Responses.DefaultJsonSerializer());
		}

		public static string ToISOString(this DateTime date) {
			// The Z is a literal and no conversion happens, so the caller must pass a UTC time for
			// the suffix to hold.
			return date.ToString("yyyy-MM-ddTHH:mm:ssZ");
		}
	}
}
