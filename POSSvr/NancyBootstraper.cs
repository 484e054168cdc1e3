using POSLib;
using POSSvr.Utils;
using Nancy;
using Nancy.Authentication.Stateless;
using Nancy.Conventions;
using Nancy.ErrorHandling;
using Nancy.Session;
using Nancy.Bootstrapper;
using Nancy.Diagnostics;
using Nancy.TinyIoc;
using Nancy.Responses;
using Newtonsoft.Json;
using System.Diagnostics;
using System.Timers;
using System.Data.Common;
using Trace = System.Diagnostics.Trace;

namespace POSSvr
{
    public class NancyBootstraper : DefaultNancyBootstrapper
    {
        #region configuration
        private class CurrentRequest : ICurrentRequest
        {
            public CurrentRequest(NancyContext context)
            {
                this.Context = context;
            }

            public NancyContext Context { get; private set; }
        }

        /// <summary>
        /// Registra el contexto de la petición en curso en el contenedor
        /// </summary>
        /// <param name="container"></param>
        /// <param name="context"></param>
        protected override void ConfigureRequestContainer(TinyIoCContainer container, NancyContext context)
        {
            base.ConfigureRequestContainer(container, context);

            //almacenamos en una variable local el contexto porque en la función que vamos a pasar no tenemos acceso a él
            container.Register<ICurrentRequest>(
                    (c, o) => new CurrentRequest(context)  
            );
        }


        protected override void ConfigureApplicationContainer(TinyIoCContainer container)
        {
            base.ConfigureApplicationContainer(container);
            //para que salga más información en vez de un 404
            StaticConfiguration.EnableRequestTracing = true;
            //para que detecte cambios en la vista y no tenerla cacheada
            Nancy.StaticConfiguration.Caching.EnableRuntimeViewUpdates = true;
            //Registra el objeto DbData dentro del container Nancy
            container.Register<BaseDbData>().AsSingleton();
        }

        /// <summary>
        /// Configura las rutas a las carpetas de la aplicación
        /// </summary>
        /// <param name="nancyConventions"></param>
        protected override void ConfigureConventions(NancyConventions nancyConventions)
        {
            base.ConfigureConventions(nancyConventions);
            Trace.WriteLine("ConfigureConventions: enter");

            nancyConventions.StaticContentsConventions.AddDirectory("app", "app");
            nancyConventions.StaticContentsConventions.AddDirectory("app2", "app2");
            nancyConventions.StaticContentsConventions.AddDirectory("pdf", Server.Config.Server.ServerFolder + "pdf");
            nancyConventions.StaticContentsConventions.AddDirectory("config", "config");

            Trace.WriteLine("ConfigureConventions: ImagesFolder:" + Server.Config.Server.ImagesFolder);
            //en concreto acceder a las rutas de los artículos
            if (Server.Config.Server.ImagesFolder != "")
            {
                string imagesFolder = Server.Config.Server.ImagesFolder;
                if (imagesFolder[imagesFolder.Length - 1] == '\\')               
                   imagesFolder = imagesFolder.Substring(0,imagesFolder.Length-1);

                nancyConventions.StaticContentsConventions.AddDirectory("img", imagesFolder);
                GenericFileResponse.SafePaths.Add(imagesFolder);
                Trace.WriteLine("ConfigureConventions: img: " + imagesFolder);
            }
        }

        /// <summary>
        /// Configura y se ejecuta al inicio de la aplicación
        /// </summary>
        /// <param name="container"></param>
        /// <param name="pipelines"></param>
        protected override void ApplicationStartup(TinyIoCContainer container, IPipelines pipelines)
        {
            pipelines.AfterRequest.AddItemToEndOfPipeline((ctx) =>
            {
                PosServerUtils.CheckForIfNoneMatch(ctx);
                PosServerUtils.CheckForIfModifiedSince(ctx);
            });
            CookieBasedSessions.Enable(pipelines);

            base.ApplicationStartup(container, pipelines);


            ConfigureStatelessAuth(container, pipelines);
        }

        /// <summary>
        /// Configura la autentificación sin estado
        /// </summary>
        /// <param name="container"></param>
        /// <param name="pipelines"></param>
        private static void ConfigureStatelessAuth(TinyIoCContainer container, IPipelines pipelines)
        {

            var statelessAuthConfigurationFactory = container.Resolve<IStatelessAuthConfigurationFactory>();
            var config = statelessAuthConfigurationFactory.Create();
            StatelessAuthentication.Enable(pipelines, config);
        }

        /// <summary>
        /// Configura las cabeceras de acceso y el tratamiento de errores de cada petición
        /// </summary>
        /// <param name="container"></param>
        /// <param name="pipelines"></param>
        /// <param name="context"></param>
        protected override void RequestStartup(TinyIoCContainer container, IPipelines pipelines, NancyContext context)
        {
            base.RequestStartup(container, pipelines, context);

            pipelines.AfterRequest.AddItemToEndOfPipeline((ctx) =>
            {
                ctx.Response
                    .WithHeader("Access-Control-Allow-Origin", "*")
                    .WithHeader("Access-Control-Allow-Methods", "GET, POST, PUT, DELETE, OPTIONS")
                    .WithHeader("Access-Control-Allow-Headers", "Accept, Origin, Content-type, Authorization");
            });
            pipelines.OnError.AddItemToEndOfPipeline((ctx, exc) =>
            {                
                if (exc != null)
                {
                    Response response = (Response)exc.Message;
                    response
                        .WithHeader("Access-Control-Allow-Origin", "*")
                        .WithHeader("Access-Control-Allow-Methods", "GET, POST, PUT, DELETE, OPTIONS")
                        .WithHeader("Access-Control-Allow-Headers", "Accept, Origin, Content-type, Authorization" );
                    response.StatusCode = HttpStatusCode.InternalServerError;
                    return response;
                }
                else
                {
                    return HttpStatusCode.InternalServerError;
                }
            });
        }

        #endregion
        /// <summary>
        /// Parámetros de configuración de depuración
        /// </summary>
        protected override DiagnosticsConfiguration DiagnosticsConfiguration
        {
            get { return new DiagnosticsConfiguration { Password = @"<diagnostics-password>" }; }
        }
    }
}
