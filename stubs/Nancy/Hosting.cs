// Stands in for Nancy 1.x and Nancy.Hosting.Self (not served here): the self host over
// HttpListener, its routing and its request engine, written from their callers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using Nancy.Bootstrapper;
using Nancy.Conventions;
using Nancy.ErrorHandling;
using Nancy.Helpers;
using Nancy.Routing;
using Nancy.TinyIoc;

namespace Nancy.Routing
{
    /// <summary>
    /// One route's path: literal segments, {name}, optional {name?} and regular expression
    /// segments such as (.*), each matching one segment of the request path. Literals weigh most,
    /// so "/db/{table}/count" wins over "/db/{table}/{id}".
    /// </summary>
    public class RoutePattern
    {
        private readonly string[] segments;

        public RoutePattern(string method, string path)
        {
            Method = method;
            Path = path;
            segments = Split(path);
            Score = segments.Sum(s => IsCapture(s) ? (s.EndsWith("?}") ? 5 : 10) : IsRegex(s) ? 1 : 100);
        }

        public string Method { get; private set; }
        public string Path { get; private set; }
        public int Score { get; private set; }

        private static string[] Split(string path)
        {
            return path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
        }

        private static bool IsCapture(string segment)
        {
            return segment.StartsWith("{") && segment.EndsWith("}");
        }

        private static bool IsRegex(string segment)
        {
            return segment.IndexOfAny("()[]*+\\^$".ToCharArray()) >= 0;
        }

        /// <summary>
        /// The route's parameters when the path fits, else null.
        /// </summary>
        public DynamicDictionary Match(string method, string path)
        {
            if (method != Method)
            {
                return null;
            }
            string[] request = Split(path).Select(HttpUtility.UrlDecode).ToArray();
            DynamicDictionary parameters = new DynamicDictionary();
            for (int i = 0; i < segments.Length; i++)
            {
                string segment = segments[i];
                if (i >= request.Length)
                {
                    if (IsCapture(segment) && segment.EndsWith("?}"))
                    {
                        continue;
                    }
                    return null;
                }
                if (IsCapture(segment))
                {
                    parameters[segment.Trim('{', '}', '?')] = request[i];
                }
                else if (IsRegex(segment))
                {
                    Regex regex = new Regex("^" + segment + "$", RegexOptions.IgnoreCase);
                    Match match = regex.Match(request[i]);
                    if (!match.Success)
                    {
                        return null;
                    }
                    foreach (string name in regex.GetGroupNames().Where(n => !Char.IsDigit(n[0])))
                    {
                        parameters[name] = match.Groups[name].Value;
                    }
                }
                else if (!String.Equals(segment, request[i], StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }
            }
            return request.Length > segments.Length ? null : parameters;
        }
    }
}

namespace Nancy.Hosting.Self
{
    public class UrlReservations
    {
        public bool CreateAutomatically { get; set; }
    }

    public class HostConfiguration
    {
        public HostConfiguration()
        {
            UrlReservations = new UrlReservations();
        }

        public UrlReservations UrlReservations { get; set; }
    }

    /// <summary>
    /// Serves the program's modules over HttpListener. The bootstrapper is the program's
    /// DefaultNancyBootstrapper subclass, looked for first in the assembly that makes the host;
    /// the modules and status code handlers are those of the bootstrapper's assembly. A
    /// "localhost" address listens on every address of the port, as "+".
    /// </summary>
    public class NancyHost : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly NancyEngine engine;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public NancyHost(HostConfiguration configuration, params Uri[] baseUris)
        {
            Assembly caller = Assembly.GetCallingAssembly();
            Type bootstrapper = new[] { caller }.Concat(AppDomain.CurrentDomain.GetAssemblies())
                .SelectMany(TinyIoCContainer.TypesOf)
                .FirstOrDefault(t => typeof(DefaultNancyBootstrapper).IsAssignableFrom(t) && t != typeof(DefaultNancyBootstrapper) && !t.IsAbstract);
            engine = new NancyEngine((DefaultNancyBootstrapper)Activator.CreateInstance(bootstrapper ?? typeof(DefaultNancyBootstrapper)));
            foreach (Uri uri in baseUris)
            {
                // A "localhost" address is always rewritten to "+" in this stub; in
                // Nancy.Hosting.Self this rewrite is governed by
                // HostConfiguration.RewriteLocalhost, which this stub's configuration does not
                // have.
                string host = uri.Host == "localhost" ? "+" : uri.Host;
                listener.Prefixes.Add(uri.Scheme + "://" + host + ":" + uri.Port + uri.AbsolutePath.TrimEnd('/') + "/");
            }
        }

        /// <summary>
        /// When HttpListener.Start fails, its exception simply propagates here, and
        /// UrlReservations.CreateAutomatically is never read; Nancy.Hosting.Self instead tries to
        /// create the URL reservation and start again when that setting is on.
        /// </summary>
        public void Start()
        {
            listener.Start();
            Thread thread = new Thread(Listen) { IsBackground = true, Name = "NancyHost" };
            thread.Start();
        }

        private void Listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => engine.HandleRequest(context));
            }
        }

        /// <summary>
        /// Stops listening; as with HttpListener.Stop, requests still being answered are ended.
        /// </summary>
        public void Stop()
        {
            if (listener.IsListening)
            {
                listener.Stop();
            }
        }

        public void Dispose()
        {
            Stop();
            listener.Close();
        }
    }

    /// <summary>
    /// Runs each request through Nancy's steps: static content, the before pipelines, the route,
    /// the error pipeline, the after pipelines and the status code handlers.
    /// </summary>
    internal class NancyEngine
    {
        private readonly DefaultNancyBootstrapper bootstrapper;
        private readonly TinyIoCContainer container = new TinyIoCContainer();
        private readonly NancyConventions conventions = new NancyConventions();
        private readonly Pipelines pipelines = new Pipelines();
        private readonly List<Tuple<RoutePattern, Type>> routes = new List<Tuple<RoutePattern, Type>>();
        private readonly List<IStatusCodeHandler> statusCodeHandlers = new List<IStatusCodeHandler>();

        public NancyEngine(DefaultNancyBootstrapper bootstrapper)
        {
            this.bootstrapper = bootstrapper;
            bootstrapper.InitialiseApplication(container, conventions, pipelines);
            Type[] types = bootstrapper.GetType().Assembly.GetTypes().Where(t => !t.IsAbstract && !t.IsInterface).ToArray();
            foreach (Type type in types.Where(t => typeof(IStatusCodeHandler).IsAssignableFrom(t)))
            {
                statusCodeHandlers.Add((IStatusCodeHandler)Activator.CreateInstance(type));
            }
            foreach (Type type in types.Where(t => typeof(NancyModule).IsAssignableFrom(t)))
            {
                NancyModule module = (NancyModule)container.Resolve(type);
                routes.AddRange(module.Routes.Select(r => Tuple.Create(new RoutePattern(r.Item1, r.Item2), type)));
            }
        }

        public void HandleRequest(HttpListenerContext listenerContext)
        {
            try
            {
                NancyContext context = new NancyContext { Request = CreateRequest(listenerContext.Request) };
                Process(context);
                WriteResponse(context, listenerContext.Response);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("NancyHost: " + ex);
                try
                {
                    listenerContext.Response.StatusCode = 500;
                    listenerContext.Response.Close();
                }
                catch (Exception)
                {
                }
            }
        }

        private static Request CreateRequest(HttpListenerRequest request)
        {
            Dictionary<string, IEnumerable<string>> headers = new Dictionary<string, IEnumerable<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (string name in request.Headers.AllKeys)
            {
                headers[name] = request.Headers.GetValues(name);
            }
            Dictionary<string, string> cookies = new Dictionary<string, string>();
            foreach (string cookie in headers.ContainsKey("Cookie") ? headers["Cookie"].SelectMany(c => c.Split(';')) : new string[0])
            {
                string[] parts = cookie.Split(new[] { '=' }, 2);
                if (parts.Length == 2)
                {
                    cookies[parts[0].Trim()] = HttpUtility.UrlDecode(parts[1].Trim());
                }
            }
            MemoryStream body = new MemoryStream();
            request.InputStream.CopyTo(body);
            return new Request(request.HttpMethod, request.Url.AbsolutePath, HttpUtility.ParseQueryString(request.Url.Query), new RequestHeaders(headers), cookies, body.ToArray(), request.RemoteEndPoint == null ? "" : request.RemoteEndPoint.Address.ToString());
        }

        internal void Process(NancyContext context)
        {
            TinyIoCContainer requestContainer = container.GetChildContainer();
            Pipelines requestPipelines = new Pipelines(pipelines);
            bootstrapper.InitialiseRequest(requestContainer, requestPipelines, context);
            string method = context.Request.Method == "HEAD" ? "GET" : context.Request.Method;
            try
            {
                context.Response = method == "GET" ? conventions.StaticContentsConventions.Resolve(context.Request.Path) : null;
                if (context.Response == null)
                {
                    context.Response = requestPipelines.BeforeRequest.Invoke(context) ?? InvokeRoute(method, context, requestContainer);
                }
            }
            catch (Exception ex)
            {
                object result = ex is RouteExecutionEarlyExitException ? ((RouteExecutionEarlyExitException)ex).Response : requestPipelines.OnError.Invoke(context, ex);
                context.Response = result == null ? HttpStatusCode.InternalServerError : ToResponse(result);
            }
            requestPipelines.AfterRequest.Invoke(context);
            foreach (IStatusCodeHandler handler in statusCodeHandlers.Where(h => h.HandlesStatusCode(context.Response.StatusCode, context)))
            {
                handler.Handle(context.Response.StatusCode, context);
            }
        }

        private Response InvokeRoute(string method, NancyContext context, TinyIoCContainer requestContainer)
        {
            var candidates = routes
                .Select(r => new { Route = r, Parameters = r.Item1.Match(method, context.Request.Path) })
                .Where(c => c.Parameters != null)
                .OrderByDescending(c => c.Route.Item1.Score)
                .ToList();
            // A path that fits only routes of other methods also gives 404 in this stub, where
            // Nancy answers 405 Method Not Allowed.
            if (candidates.Count == 0)
            {
                return HttpStatusCode.NotFound;
            }
            var best = candidates[0];
            NancyModule module = (NancyModule)requestContainer.Resolve(best.Route.Item2);
            module.Context = context;
            Response response = module.Before.Invoke(context);
            if (response != null)
            {
                return response;
            }
            var action = module.Routes.First(r => r.Item1 == best.Route.Item1.Method && r.Item2 == best.Route.Item1.Path).Item3;
            context.Response = ToResponse(action(best.Parameters));
            return context.Response;
        }

        private static Response ToResponse(object result)
        {
            if (result is Response)
            {
                return (Response)result;
            }
            if (result is string)
            {
                return (string)result;
            }
            if (result is HttpStatusCode)
            {
                return (HttpStatusCode)result;
            }
            if (result is int)
            {
                return (int)result;
            }
            // Any other result is always serialized as JSON in this stub, whereas Nancy chooses
            // the response through content negotiation on the request's Accept header.
            return new Responses.JsonResponse<object>(result, new Responses.DefaultJsonSerializer());
        }

        private static void WriteResponse(NancyContext context, HttpListenerResponse output)
        {
            Response response = context.Response;
            MemoryStream body = new MemoryStream();
            if (context.Request.Method != "HEAD")
            {
                response.Contents(body);
            }
            output.StatusCode = (int)response.StatusCode;
            if (!String.IsNullOrEmpty(response.ContentType))
            {
                output.ContentType = response.ContentType;
            }
            foreach (var header in response.Headers.Where(h => !h.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase)))
            {
                output.AddHeader(header.Key, header.Value);
            }
            output.ContentLength64 = body.Length;
            body.Position = 0;
            body.CopyTo(output.OutputStream);
            output.Close();
        }
    }
}
