// Stands in for Nancy 1.x (not served here): JSON and file responses, written from their callers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

namespace Nancy.Responses
{
    public interface ISerializer
    {
        void Serialize<TModel>(string contentType, TModel model, Stream outputStream);
    }

    /// <summary>
    /// Writes JSON with Json.NET, keeping the names as they are.
    /// </summary>
    public class DefaultJsonSerializer : ISerializer
    {
        public void Serialize<TModel>(string contentType, TModel model, Stream outputStream)
        {
            StreamWriter writer = new StreamWriter(outputStream, new UTF8Encoding(false));
            JsonSerializer.CreateDefault().Serialize(writer, model);
            writer.Flush();
        }
    }

    public class JsonResponse<TModel> : Response
    {
        public JsonResponse(TModel model, ISerializer serializer)
        {
            ContentType = "application/json; charset=utf-8";
            Contents = stream => serializer.Serialize(ContentType, model, stream);
        }
    }

    /// <summary>
    /// A file under the program's folder or one of the SafePaths; anything else, or a file that
    /// is not there, is answered 404.
    /// </summary>
    public class GenericFileResponse : Response
    {
        public static IList<string> SafePaths { get; set; } = new List<string>();

        internal static string RootPath = Path.GetDirectoryName(new Uri(typeof(GenericFileResponse).Assembly.CodeBase).LocalPath);

        private static readonly Dictionary<string, string> MimeTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { ".html", "text/html" }, { ".htm", "text/html" }, { ".js", "application/javascript" }, { ".css", "text/css" },
            { ".json", "application/json" }, { ".png", "image/png" }, { ".jpg", "image/jpeg" }, { ".jpeg", "image/jpeg" },
            { ".gif", "image/gif" }, { ".svg", "image/svg+xml" }, { ".ico", "image/x-icon" }, { ".pdf", "application/pdf" },
            { ".txt", "text/plain" }, { ".woff", "font/woff" }, { ".woff2", "font/woff2" }, { ".ttf", "font/ttf" }
        };

        public GenericFileResponse(string filePath)
        {
            string fullPath = ResolvePath(filePath);
            if (fullPath == null)
            {
                StatusCode = HttpStatusCode.NotFound;
                return;
            }
            string mime;
            ContentType = MimeTypes.TryGetValue(Path.GetExtension(fullPath), out mime) ? mime : "application/octet-stream";
            FileInfo info = new FileInfo(fullPath);
            Headers["ETag"] = "\"" + info.LastWriteTimeUtc.Ticks.ToString("x") + "\"";
            Headers["Last-Modified"] = info.LastWriteTimeUtc.ToString("R");
            Contents = stream =>
            {
                using (FileStream file = File.OpenRead(fullPath))
                {
                    file.CopyTo(stream);
                }
            };
        }

        /// <summary>
        /// The program names its folders the Windows way; here they take this system's separator.
        /// </summary>
        internal static string Normalize(string path)
        {
            return Path.DirectorySeparatorChar == '/' ? path.Replace('\\', '/') : path;
        }

        internal static string ResolvePath(string filePath)
        {
            try
            {
                filePath = Normalize(filePath);
                string fullPath = Path.GetFullPath(Path.IsPathRooted(filePath) ? filePath : Path.Combine(RootPath, filePath));
                bool safe = new[] { RootPath }.Concat(SafePaths).Any(p => fullPath.StartsWith(Path.GetFullPath(Normalize(p)).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
                return safe && File.Exists(fullPath) ? fullPath : null;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}

namespace Nancy.Responses.Negotiation
{
    /// <summary>
    /// The weighing service imports this namespace and uses nothing in it.
    /// </summary>
    public class MediaRange
    {
    }
}
