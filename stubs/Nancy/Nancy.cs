// Stands in for Nancy 1.x (not served here): the core types the project's modules use, written
// from their callers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Nancy.Bootstrapper;
using Nancy.Conventions;
using Nancy.Diagnostics;
using Nancy.Responses;
using Nancy.Security;
using Nancy.Session;
using Nancy.TinyIoc;

namespace Nancy
{
    /// <summary>
    /// Only these codes are named in this stub, unlike Nancy, whose enum names the standard HTTP
    /// codes; other numbers still cast to this type and are written out as they are.
    /// </summary>
    public enum HttpStatusCode
    {
        OK = 200,
        NotModified = 304,
        Unauthorized = 401,
        Forbidden = 403,
        NotFound = 404,
        NotAcceptable = 406,
        NoResponse = 444,
        InternalServerError = 500
    }

    /// <summary>
    /// One value of a DynamicDictionary; an absent key gives a value whose Value is null. It is
    /// IConvertible, because the code passes query values on as objects that bind as parameters.
    /// </summary>
    public class DynamicDictionaryValue : DynamicObject, IConvertible
    {
        private readonly object value;

        public DynamicDictionaryValue(object value)
        {
            this.value = value;
        }

        public bool HasValue
        {
            get { return value != null; }
        }

        public object Value
        {
            get { return value; }
        }

        public override bool TryConvert(ConvertBinder binder, out object result)
        {
            result = ConvertTo(binder.Type);
            return true;
        }

        private object ConvertTo(Type type)
        {
            Type target = Nullable.GetUnderlyingType(type) ?? type;
            if (value == null)
            {
                return type.IsValueType && target == type ? Activator.CreateInstance(type) : null;
            }
            if (target.IsInstanceOfType(value))
            {
                return value;
            }
            if (target == typeof(string))
            {
                return value.ToString();
            }
            if (target.IsEnum)
            {
                return Enum.Parse(target, value.ToString(), true);
            }
            if (target == typeof(Guid))
            {
                return Guid.Parse(value.ToString());
            }
            return Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
        }

        public override string ToString()
        {
            return value == null ? null : value.ToString();
        }

        public override bool Equals(object obj)
        {
            object other = obj is DynamicDictionaryValue ? ((DynamicDictionaryValue)obj).value : obj;
            return value == null ? other == null : other != null && value.ToString() == other.ToString();
        }

        public override int GetHashCode()
        {
            return value == null ? 0 : value.GetHashCode();
        }

        public static bool operator ==(DynamicDictionaryValue a, object b)
        {
            return ReferenceEquals(a, null) ? b == null || (b is DynamicDictionaryValue && !((DynamicDictionaryValue)b).HasValue) : a.Equals(b);
        }

        public static bool operator !=(DynamicDictionaryValue a, object b)
        {
            return !(a == b);
        }

        public TypeCode GetTypeCode()
        {
            return value == null ? TypeCode.Empty : Type.GetTypeCode(value.GetType());
        }

        public bool ToBoolean(IFormatProvider provider) { return (bool)ConvertTo(typeof(bool)); }
        public byte ToByte(IFormatProvider provider) { return (byte)ConvertTo(typeof(byte)); }
        public char ToChar(IFormatProvider provider) { return (char)ConvertTo(typeof(char)); }
        public DateTime ToDateTime(IFormatProvider provider) { return (DateTime)ConvertTo(typeof(DateTime)); }
        public decimal ToDecimal(IFormatProvider provider) { return (decimal)ConvertTo(typeof(decimal)); }
        public double ToDouble(IFormatProvider provider) { return (double)ConvertTo(typeof(double)); }
        public short ToInt16(IFormatProvider provider) { return (short)ConvertTo(typeof(short)); }
        public int ToInt32(IFormatProvider provider) { return (int)ConvertTo(typeof(int)); }
        public long ToInt64(IFormatProvider provider) { return (long)ConvertTo(typeof(long)); }
        public sbyte ToSByte(IFormatProvider provider) { return (sbyte)ConvertTo(typeof(sbyte)); }
        public float ToSingle(IFormatProvider provider) { return (float)ConvertTo(typeof(float)); }
        public string ToString(IFormatProvider provider) { return ToString(); }
        public object ToType(Type conversionType, IFormatProvider provider) { return ConvertTo(conversionType); }
        public ushort ToUInt16(IFormatProvider provider) { return (ushort)ConvertTo(typeof(ushort)); }
        public uint ToUInt32(IFormatProvider provider) { return (uint)ConvertTo(typeof(uint)); }
        public ulong ToUInt64(IFormatProvider provider) { return (ulong)ConvertTo(typeof(ulong)); }

        public static implicit operator string(DynamicDictionaryValue v) { return v == null ? null : (string)v.ConvertTo(typeof(string)); }
        public static implicit operator int(DynamicDictionaryValue v) { return (int)v.ConvertTo(typeof(int)); }
        public static implicit operator long(DynamicDictionaryValue v) { return (long)v.ConvertTo(typeof(long)); }
        public static implicit operator decimal(DynamicDictionaryValue v) { return (decimal)v.ConvertTo(typeof(decimal)); }
        public static implicit operator double(DynamicDictionaryValue v) { return (double)v.ConvertTo(typeof(double)); }
        public static implicit operator bool(DynamicDictionaryValue v) { return (bool)v.ConvertTo(typeof(bool)); }
        public static implicit operator DateTime(DynamicDictionaryValue v) { return (DateTime)v.ConvertTo(typeof(DateTime)); }
        public static implicit operator int?(DynamicDictionaryValue v) { return (int?)v.ConvertTo(typeof(int?)); }
        public static implicit operator long?(DynamicDictionaryValue v) { return (long?)v.ConvertTo(typeof(long?)); }
        public static implicit operator DateTime?(DynamicDictionaryValue v) { return (DateTime?)v.ConvertTo(typeof(DateTime?)); }
    }

    /// <summary>
    /// A case-insensitive dictionary read by member access or indexer; each read gives a
    /// DynamicDictionaryValue. Enumerated as a dictionary it gives the plain values.
    /// </summary>
    public class DynamicDictionary : DynamicObject, IDictionary<string, object>
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public dynamic this[string name]
        {
            get
            {
                object v;
                values.TryGetValue(name, out v);
                return new DynamicDictionaryValue(v is DynamicDictionaryValue ? ((DynamicDictionaryValue)v).Value : v);
            }
            set { values[name] = value is DynamicDictionaryValue ? ((DynamicDictionaryValue)value).Value : value; }
        }

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            result = this[binder.Name];
            return true;
        }

        public override bool TrySetMember(SetMemberBinder binder, object value)
        {
            this[binder.Name] = value;
            return true;
        }

        public ICollection<string> Keys { get { return values.Keys; } }
        public ICollection<object> Values { get { return values.Values; } }
        public int Count { get { return values.Count; } }
        public bool IsReadOnly { get { return false; } }
        public void Add(string key, object value) { this[key] = value; }
        public void Add(KeyValuePair<string, object> item) { this[item.Key] = item.Value; }
        public bool ContainsKey(string key) { return values.ContainsKey(key); }
        public bool Contains(KeyValuePair<string, object> item) { return values.ContainsKey(item.Key); }
        public bool Remove(string key) { return values.Remove(key); }
        public bool Remove(KeyValuePair<string, object> item) { return values.Remove(item.Key); }
        public void Clear() { values.Clear(); }
        public bool TryGetValue(string key, out object value) { return values.TryGetValue(key, out value); }
        public void CopyTo(KeyValuePair<string, object>[] array, int arrayIndex) { ((ICollection<KeyValuePair<string, object>>)values).CopyTo(array, arrayIndex); }
        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() { return values.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return values.GetEnumerator(); }
    }

    /// <summary>
    /// The request body, read again from the start by AsString.
    /// </summary>
    public class RequestStream : MemoryStream
    {
        public RequestStream(byte[] body) : base(body, false)
        {
        }
    }

    public class RequestHeaders
    {
        private readonly Dictionary<string, IEnumerable<string>> headers = new Dictionary<string, IEnumerable<string>>(StringComparer.OrdinalIgnoreCase);

        public RequestHeaders(IDictionary<string, IEnumerable<string>> headers)
        {
            foreach (var h in headers)
            {
                this.headers[h.Key] = h.Value;
            }
        }

        public IEnumerable<string> this[string name]
        {
            get { IEnumerable<string> v; return headers.TryGetValue(name, out v) ? v : Enumerable.Empty<string>(); }
        }

        public string Authorization { get { return this["Authorization"].FirstOrDefault() ?? ""; } }

        public IEnumerable<string> IfNoneMatch
        {
            get { return this["If-None-Match"].SelectMany(v => v.Split(',')).Select(v => v.Trim()).Where(v => v != ""); }
        }

        public DateTime? IfModifiedSince
        {
            get
            {
                DateTime d;
                string v = this["If-Modified-Since"].FirstOrDefault();
                return v != null && DateTime.TryParseExact(v, "R", CultureInfo.InvariantCulture, DateTimeStyles.None, out d) ? d : (DateTime?)null;
            }
        }
    }

    public class Request
    {
        public Request(string method, string path, DynamicDictionary query, RequestHeaders headers, IDictionary<string, string> cookies, byte[] body, string userHostAddress)
        {
            Method = method;
            Path = path;
            Query = query;
            Headers = headers;
            Cookies = cookies;
            Body = new RequestStream(body ?? new byte[0]);
            UserHostAddress = userHostAddress;
            Session = new Session.Session();
        }

        public string Method { get; private set; }
        public string Path { get; private set; }
        public dynamic Query { get; private set; }
        public RequestHeaders Headers { get; private set; }
        public IDictionary<string, string> Cookies { get; private set; }
        public RequestStream Body { get; private set; }
        public string UserHostAddress { get; private set; }
        public ISession Session { get; set; }
    }

    public class Response
    {
        public Response()
        {
            StatusCode = HttpStatusCode.OK;
            ContentType = "text/html";
            Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Contents = s => { };
        }

        public HttpStatusCode StatusCode { get; set; }
        public string ContentType { get; set; }
        public IDictionary<string, string> Headers { get; set; }
        public Action<Stream> Contents { get; set; }

        public Response WithHeader(string name, string value)
        {
            Headers[name] = value;
            return this;
        }

        public Response WithHeaders(params Tuple<string, string>[] headers)
        {
            foreach (var h in headers)
            {
                Headers[h.Item1] = h.Item2;
            }
            return this;
        }

        public Response WithStatusCode(HttpStatusCode statusCode)
        {
            StatusCode = statusCode;
            return this;
        }

        public Response WithContentType(string contentType)
        {
            ContentType = contentType;
            return this;
        }

        public static implicit operator Response(string contents)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(contents ?? "");
            return new Response { ContentType = "text/html; charset=utf-8", Contents = s => s.Write(bytes, 0, bytes.Length) };
        }

        public static implicit operator Response(HttpStatusCode statusCode)
        {
            return new Response { StatusCode = statusCode };
        }

        public static implicit operator Response(int statusCode)
        {
            return new Response { StatusCode = (HttpStatusCode)statusCode };
        }
    }

    /// <summary>
    /// The same status, type and headers as the given response, without its body.
    /// </summary>
    public class HeadResponse : Response
    {
        public HeadResponse(Response response)
        {
            StatusCode = response.StatusCode;
            ContentType = response.ContentType;
            Headers = response.Headers;
        }
    }

    public class NancyContext
    {
        public Request Request { get; set; }
        public Response Response { get; set; }
        public IUserIdentity CurrentUser { get; set; }
    }

    public interface INancyModule
    {
        Request Request { get; }
        NancyContext Context { get; set; }
    }

    /// <summary>
    /// Thrown by a route hook that answers in the middle of a route; the host returns its response.
    /// </summary>
    public class RouteExecutionEarlyExitException : Exception
    {
        public RouteExecutionEarlyExitException(Response response)
        {
            Response = response;
        }

        public Response Response { get; private set; }
    }

    /// <summary>
    /// Get, Post and Delete collect the module's routes: path pattern and action.
    /// </summary>
    public abstract class NancyModule : INancyModule
    {
        internal readonly List<Tuple<string, string, Func<dynamic, dynamic>>> Routes = new List<Tuple<string, string, Func<dynamic, dynamic>>>();

        protected NancyModule()
        {
            Before = new BeforePipeline();
            Response = new ResponseFormatter();
        }

        /// <summary>
        /// Only GET, POST and DELETE routes can be declared in this stub; Nancy's module also
        /// offers Put, Patch, Head and Options.
        /// </summary>
        public RouteBuilder Get { get { return new RouteBuilder("GET", this); } }
        public RouteBuilder Post { get { return new RouteBuilder("POST", this); } }
        public RouteBuilder Delete { get { return new RouteBuilder("DELETE", this); } }

        public NancyContext Context { get; set; }
        public Request Request { get { return Context == null ? null : Context.Request; } }
        public ResponseFormatter Response { get; private set; }
        public BeforePipeline Before { get; private set; }

        public class RouteBuilder
        {
            private readonly string method;
            private readonly NancyModule module;

            public RouteBuilder(string method, NancyModule module)
            {
                this.method = method;
                this.module = module;
            }

            public Func<dynamic, dynamic> this[string path]
            {
                set { module.Routes.Add(Tuple.Create(method, path, value)); }
            }
        }
    }

    public class ResponseFormatter
    {
        public Response AsFile(string applicationRelativeFilePath)
        {
            return new GenericFileResponse(applicationRelativeFilePath);
        }
    }

    public static class StaticConfiguration
    {
        public static bool EnableRequestTracing { get; set; }

        public static class Caching
        {
            public static bool EnableRuntimeViewUpdates { get; set; }
        }
    }

    /// <summary>
    /// The program's bootstrapper overrides these steps; the host calls them in Nancy's order.
    /// </summary>
    public class DefaultNancyBootstrapper
    {
        protected virtual void ConfigureApplicationContainer(TinyIoCContainer container) { }
        protected virtual void ConfigureRequestContainer(TinyIoCContainer container, NancyContext context) { }
        protected virtual void ConfigureConventions(NancyConventions nancyConventions) { }
        protected virtual void ApplicationStartup(TinyIoCContainer container, IPipelines pipelines) { }
        protected virtual void RequestStartup(TinyIoCContainer container, IPipelines pipelines, NancyContext context) { }
        /// <summary>
        /// Neither InitialiseApplication nor InitialiseRequest reads this property, so this stub
        /// serves no diagnostics dashboard; in Nancy this configuration controls that dashboard.
        /// </summary>
        protected virtual DiagnosticsConfiguration DiagnosticsConfiguration { get { return new DiagnosticsConfiguration(); } }

        internal void InitialiseApplication(TinyIoCContainer container, NancyConventions conventions, IPipelines pipelines)
        {
            ConfigureApplicationContainer(container);
            ConfigureConventions(conventions);
            ApplicationStartup(container, pipelines);
        }

        internal void InitialiseRequest(TinyIoCContainer container, IPipelines pipelines, NancyContext context)
        {
            ConfigureRequestContainer(container, context);
            RequestStartup(container, pipelines, context);
        }
    }
}
