/*
 * Replaces Nancy's default response for 500 errors with a fixed JSON body. It first looks in the
 * context items under "ERROR_EXCEPTION" and then "ERROR_TRACE" for a request execution exception
 * and takes its inner exception. If neither is found, it uses a generic exception instead. The
 * response body gives a general message, the request method and URL, and a timestamp, with no
 * exception details.
 */
using System;
using System.Dynamic;
using Common.Support.ErrorHandling;
using Nancy;
using Nancy.ErrorHandling;
using Nancy.Responses;
using Nancy.ViewEngines;

namespace Common.NancyServiceInfrastructure
{
    public class InternalServerErrorHandler : DefaultViewRenderer, IStatusCodeHandler
    {
        public InternalServerErrorHandler(IViewFactory factory)
            : base(factory)
        {
        }

        public bool HandlesStatusCode(HttpStatusCode statusCode, NancyContext context)
        {
            // No other status code reaches Handle.
            return statusCode == HttpStatusCode.InternalServerError;
        }

        public void Handle(HttpStatusCode statusCode, NancyContext context)
        {
            Exception innermostException = null;

            // "ERROR_EXCEPTION" is checked first, and "ERROR_TRACE" is read only if that key is
            // absent.
            if (context.Items != null && context.Items.Count > 0)
            {
                if (context.Items.ContainsKey("ERROR_EXCEPTION"))
                {
                    var reex = (RequestExecutionException)context.Items["ERROR_EXCEPTION"];
                    innermostException = reex?.InnerException;
                }
                else if (context.Items.ContainsKey("ERROR_TRACE"))
                {
                    var reex = (RequestExecutionException)context.Items["ERROR_TRACE"];
                    innermostException = reex?.InnerException;
                }
            }
            if (innermostException == null)
            {
                innermostException = new Exception("Unknown error - could not get exception from Nancy");
            }

            var res = new ServiceErrorResponse
            {
                Message = "Internal server error",
                Request = $"{context.Request.Method} {context.Request.Url}", 
                Timestamp = DateTime.Now 
            };

            // The body is serialized by a new DefaultJsonSerializer built from the request
            // environment, not by the serializer registered in the container.
            using (var response = new JsonResponse<ServiceErrorResponse>(res, new DefaultJsonSerializer(context.Environment), context.Environment))
            {
                response.StatusCode = HttpStatusCode.InternalServerError;
                context.Response = response;
            }
        }
    }
}
