// Stands in for Nancy 1.x and Nancy.Authentication.Stateless (not served here): identities,
// stateless authentication, route security and cookie sessions, written from their callers.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Nancy.Bootstrapper;
using Nancy.Security;

namespace Nancy.Security
{
    public interface IUserIdentity
    {
        string UserName { get; }
        IEnumerable<string> Claims { get; }
    }

    public static class ModuleSecurity
    {
        /// <summary>
        /// Called while the module is built, it guards all its routes; called inside a route, it
        /// ends that route at once. An anonymous request is answered 401.
        /// </summary>
        public static void RequiresAuthentication(this INancyModule module)
        {
            AddBeforeHookOrExecute(module, ctx => IsAuthenticated(ctx) ? null : (Response)HttpStatusCode.Unauthorized);
        }

        /// <summary>
        /// As RequiresAuthentication, and a user without every one of the claims is answered 403.
        /// </summary>
        public static void RequiresClaims(this INancyModule module, params string[] requiredClaims)
        {
            module.RequiresAuthentication();
            AddBeforeHookOrExecute(module, ctx => !IsAuthenticated(ctx) || requiredClaims.All(c => (ctx.CurrentUser.Claims ?? new string[0]).Contains(c)) ? null : (Response)HttpStatusCode.Forbidden);
        }

        private static bool IsAuthenticated(NancyContext context)
        {
            return context.CurrentUser != null && !String.IsNullOrEmpty(context.CurrentUser.UserName);
        }

        private static void AddBeforeHookOrExecute(INancyModule module, Func<NancyContext, Response> hook)
        {
            if (module.Context == null)
            {
                ((NancyModule)module).Before.AddItemToEndOfPipeline(hook);
                return;
            }
            Response response = hook(module.Context);
            if (response != null)
            {
                throw new RouteExecutionEarlyExitException(response);
            }
        }
    }
}

namespace Nancy.Authentication.Stateless
{
    public class StatelessAuthenticationConfiguration
    {
        public StatelessAuthenticationConfiguration(Func<NancyContext, IUserIdentity> getUserIdentity)
        {
            GetUserIdentity = getUserIdentity;
        }

        public Func<NancyContext, IUserIdentity> GetUserIdentity { get; private set; }
    }

    public static class StatelessAuthentication
    {
        /// <summary>
        /// Before each request the configuration names the user of the request, or none.
        /// </summary>
        public static void Enable(IPipelines pipelines, StatelessAuthenticationConfiguration configuration)
        {
            pipelines.BeforeRequest.AddItemToStartOfPipeline(ctx =>
            {
                try
                {
                    ctx.CurrentUser = configuration.GetUserIdentity(ctx);
                }
                catch (Exception)
                {
                    ctx.CurrentUser = null;
                }
                return null;
            });
        }
    }
}

namespace Nancy.Session
{
    public interface ISession
    {
        object this[string key] { get; set; }
    }

    public class Session : ISession
    {
        private readonly ConcurrentDictionary<string, object> values = new ConcurrentDictionary<string, object>();

        public object this[string key]
        {
            get { object v; return values.TryGetValue(key, out v) ? v : null; }
            set { values[key] = value; }
        }

        internal bool IsEmpty
        {
            get { return values.IsEmpty; }
        }
    }

    /// <summary>
    /// Keeps each browser's session in the server's memory under a random id carried by the
    /// "_nc" cookie.
    /// </summary>
    public static class CookieBasedSessions
    {
        private const string CookieName = "_nc";
        private static readonly ConcurrentDictionary<string, Session> sessions = new ConcurrentDictionary<string, Session>();

        public static void Enable(IPipelines pipelines)
        {
            pipelines.BeforeRequest.AddItemToStartOfPipeline(ctx =>
            {
                string id;
                Session session;
                if (ctx.Request.Cookies.TryGetValue(CookieName, out id) && sessions.TryGetValue(id, out session))
                {
                    ctx.Request.Session = session;
                }
                return null;
            });
            pipelines.AfterRequest.AddItemToEndOfPipeline(ctx =>
            {
                string id;
                if (ctx.Response == null || ((Session)ctx.Request.Session).IsEmpty || (ctx.Request.Cookies.TryGetValue(CookieName, out id) && sessions.ContainsKey(id)))
                {
                    return;
                }
                id = Guid.NewGuid().ToString("N");
                sessions[id] = (Session)ctx.Request.Session;
                ctx.Response.Headers["Set-Cookie"] = CookieName + "=" + id + "; path=/; HttpOnly";
            });
        }
    }
}
