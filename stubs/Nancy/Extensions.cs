// Stands in for Nancy 1.x (not served here): the small namespaces the project imports, written
// from their callers.
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Newtonsoft.Json.Linq;
using Nancy.Responses;

namespace Nancy.Extensions
{
    public static class RequestStreamExtensions
    {
        /// <summary>
        /// The whole body as UTF-8 text, read from its start.
        /// </summary>
        public static string AsString(this RequestStream stream)
        {
            stream.Position = 0;
            string text = new StreamReader(stream, Encoding.UTF8).ReadToEnd();
            stream.Position = 0;
            return text;
        }
    }
}

namespace Nancy.Json
{
    public static class JsonSettings
    {
        /// <summary>
        /// In this stub it is only a stored value that nothing reads, whereas Nancy's JSON
        /// serializer uses it as its length limit.
        /// </summary>
        public static int MaxJsonLength { get; set; }
    }
}

namespace Nancy.Helpers
{
    public static class HttpUtility
    {
        /// <summary>
        /// Decodes a query string, "a=1&amp;b=x+y", into its names and values ('+' is a space).
        /// </summary>
        public static DynamicDictionary ParseQueryString(string query)
        {
            DynamicDictionary result = new DynamicDictionary();
            foreach (string pair in (query ?? "").TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = pair.Split(new[] { '=' }, 2);
                string name = UrlDecode(parts[0]);
                if (name != "")
                {
                    // A repeated name keeps only its last value here, while Nancy's own parser
                    // returns a NameValueCollection that keeps every value of the name.
                    result[name] = parts.Length > 1 ? UrlDecode(parts[1]) : "";
                }
            }
            return result;
        }

        public static string UrlDecode(string text)
        {
            return Uri.UnescapeDataString(text.Replace('+', ' '));
        }
    }
}

namespace Nancy.ModelBinding
{
    public static class ModuleExtensions
    {
        /// <summary>
        /// Fills the public fields and properties of simple types from a JSON body, then from the
        /// query, matching names without case.
        /// </summary>
        public static T Bind<T>(this INancyModule module) where T : new()
        {
            T model = new T();
            Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            try
            {
                string body = Nancy.Extensions.RequestStreamExtensions.AsString(module.Request.Body).Trim();
                if (body.StartsWith("{"))
                {
                    foreach (var p in JObject.Parse(body).Properties().Where(p => p.Value is JValue))
                    {
                        values[p.Name] = ((JValue)p.Value).Value;
                    }
                }
            }
            catch (Exception)
            {
            }
            foreach (var q in (IDictionary<string, object>)module.Request.Query)
            {
                values[q.Key] = q.Value;
            }
            foreach (MemberInfo member in typeof(T).GetMembers(BindingFlags.Public | BindingFlags.Instance))
            {
                FieldInfo field = member as FieldInfo;
                PropertyInfo property = member as PropertyInfo;
                Type type = field != null ? field.FieldType : property != null && property.CanWrite ? property.PropertyType : null;
                object value;
                if (type == null || !values.TryGetValue(member.Name, out value) || value == null)
                {
                    continue;
                }
                Type target = Nullable.GetUnderlyingType(type) ?? type;
                // Lists, arrays and nested objects are left unset in this stub, while Nancy's
                // binder fills them as well.
                if (!target.IsPrimitive && target != typeof(string) && target != typeof(decimal) && target != typeof(DateTime) && !target.IsEnum)
                {
                    continue;
                }
                // A value that cannot be converted leaves the member at its default in this stub;
                // Nancy's binder throws a ModelBindingException instead.
                try
                {
                    object converted = target.IsInstanceOfType(value) ? value : TypeDescriptor.GetConverter(target).ConvertFromInvariantString(value.ToString());
                    if (field != null)
                    {
                        field.SetValue(model, converted);
                    }
                    else
                    {
                        property.SetValue(model, converted);
                    }
                }
                catch (Exception)
                {
                }
            }
            return model;
        }
    }
}

namespace Nancy.Conventions
{
    public class NancyConventions
    {
        public NancyConventions()
        {
            StaticContentsConventions = new StaticContentsConventions();
        }

        public StaticContentsConventions StaticContentsConventions { get; private set; }
    }

    /// <summary>
    /// Folders served as they are: a GET of /requestedPath/... gives the file under contentPath.
    /// </summary>
    public class StaticContentsConventions
    {
        internal readonly List<Tuple<string, string>> Directories = new List<Tuple<string, string>>();

        public void AddDirectory(string requestedPath, string contentPath)
        {
            Directories.Add(Tuple.Create("/" + requestedPath.Trim('/'), contentPath));
        }

        internal Response Resolve(string path)
        {
            foreach (var directory in Directories)
            {
                if (path.StartsWith(directory.Item1 + "/", StringComparison.OrdinalIgnoreCase))
                {
                    string file = StaticContentConventionBuilder.Find(path, directory.Item2);
                    if (file != null)
                    {
                        return new GenericFileResponse(file);
                    }
                }
            }
            return null;
        }
    }

    /// <summary>
    /// Keeps the file found for each static URL; RemoveFile drops one, so that it is looked up
    /// again.
    /// </summary>
    public static class StaticContentConventionBuilder
    {
        private static readonly ConcurrentDictionary<string, string> cache = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        internal static string Find(string url, string contentPath)
        {
            return cache.GetOrAdd(url, u =>
            {
                string relative = Uri.UnescapeDataString(u.Substring(u.IndexOf('/', 1) + 1)).Replace('/', Path.DirectorySeparatorChar);
                contentPath = GenericFileResponse.Normalize(contentPath);
                string root = Path.IsPathRooted(contentPath) ? contentPath : Path.Combine(GenericFileResponse.RootPath, contentPath);
                return GenericFileResponse.ResolvePath(Path.Combine(root, relative));
            });
        }

        public static void RemoveFile(string url, string root)
        {
            string removed;
            cache.TryRemove("/" + url.TrimStart('/'), out removed);
        }
    }
}

namespace Nancy.ErrorHandling
{
    public interface IStatusCodeHandler
    {
        bool HandlesStatusCode(HttpStatusCode statusCode, NancyContext context);
        void Handle(HttpStatusCode statusCode, NancyContext context);
    }
}

namespace Nancy.Diagnostics
{
    public class DiagnosticsConfiguration
    {
        public string Password { get; set; }
    }
}
