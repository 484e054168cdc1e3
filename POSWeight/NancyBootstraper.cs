/*
 * Adds CORS headers to every normal response, and turns an unhandled exception into a 500 response
 * with the same headers. Both are hooked into the per-request pipelines after the default setup
 * runs.
 */
using System;
using Nancy;
using Nancy.Bootstrapper;
using Nancy.Conventions;
using Nancy.TinyIoc;
using Nancy.Responses;
using Nancy.Responses.Negotiation;
using POSWeight;
using Newtonsoft.Json;

namespace POSWeight {
    public class NancyBootstraper : DefaultNancyBootstrapper {

		/// <summary>
		/// The bootstrapper enables you to reconfigure the composition of the framework,
		/// by overriding the various methods and properties.
		/// For more information https://github.com/NancyFx/Nancy/wiki/Bootstrapper
		/// </summary>

		protected override void RequestStartup(
			TinyIoCContainer container, 
			IPipelines pipelines, 
			NancyContext context) {
			base.RequestStartup(container, pipelines, context);

			// Runs after the route handler, so the headers go onto whatever response it produced.
			pipelines.AfterRequest.AddItemToEndOfPipeline(ctx => {
				ctx.Response
				   .WithHeader("Access-Control-Allow-Origin", "*")
				   .WithHeader("Access-Control-Allow-Methods",
					"POST,GET,DELETE")
				   .WithHeader("Access-Control-Allow-Headers",
					"Accept, Origin, Content-type, timeout"); 
			});
			
			pipelines.OnError.AddItemToEndOfPipeline(delegate (NancyContext ctx, Exception exc) {
				if(exc != null) {
					// The exception text becomes the response body through the framework's
					// implicit string-to-Response conversion.
					Response r = exc.Message;
					r.WithHeader("Access-Control-Allow-Origin", "*")
						.WithHeader("Access-Control-Allow-Methods", "POST,GET,DELETE")
						.WithHeader("Access-Control-Allow-Headers", "Accept, Origin, Content-type");
					r.StatusCode = HttpStatusCode.InternalServerError;
					return r;
				}
				// With no exception object, a bare 500 status is returned without CORS headers.
				return HttpStatusCode.InternalServerError;
			});
		}
    }
}
