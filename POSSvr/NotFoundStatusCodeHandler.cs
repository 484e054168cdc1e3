/*
 * Turns every 404 from Nancy into an empty response, wrapped in a HeadResponse, with no-cache
 * headers, a zero Content-Length and an empty content type.
 */
using System;
using Nancy;
using Nancy.ErrorHandling;
using Nancy.Responses;

namespace POSSvr
{
    public class NotFoundStatusCodeHandler : IStatusCodeHandler
    {
        /// <summary>
        /// Only NotFound is claimed, so other status codes keep Nancy's default handling.
        /// </summary>
        public bool HandlesStatusCode(HttpStatusCode statusCode, NancyContext context)
        {
            return statusCode == HttpStatusCode.NotFound;
        }

        public void Handle(HttpStatusCode statusCode, NancyContext context)
        {
            var headers = new[]
		        {
                    Tuple.Create("Cache-Control", "no-cache"),
                    Tuple.Create("Pragma", "no-cache"),
                    Tuple.Create("Expires", "-1"),
			        Tuple.Create("Content-Length", "0"),
		        };
            context.Response = new HeadResponse(new Response()
                .WithStatusCode(statusCode)
                .WithHeaders(headers)
                .WithContentType(string.Empty));
        }
    }
}
