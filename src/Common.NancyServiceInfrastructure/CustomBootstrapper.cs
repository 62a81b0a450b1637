/*
 * Bootstraps a Nancy service that records its traffic in Elasticsearch and adds CORS headers to
 * responses. The constructor writes the service name into the static
 * NancyInfrastructureConfiguration, so it must run before any module or hook reads that name.
 * ApplicationStartup attaches three hooks: OnBeforeRequest indexes each request that is not a
 * health check, OnAfterRequest indexes each non-200 response, and OnError indexes each exception.
 * Every hook builds a new Elasticsearch client, creates its index with auto-mapped fields if the
 * index is missing, and then indexes one entry synchronously, so each logged request waits for
 * these calls.
 */
using System;
using System.Linq;
using Common.ServiceInfrastructure;
using Common.ServiceInfrastructure.Logging;
using Nancy;
using Nancy.Bootstrapper;
using Nancy.Configuration;
using Nancy.Cryptography;
using Nancy.Diagnostics;
using Nancy.ErrorHandling;
using Nancy.TinyIoc;
using Nest;
using Newtonsoft.Json;

namespace Common.NancyServiceInfrastructure
{
    public class CustomBootstrapper : DefaultNancyBootstrapper
    {
        private readonly Uri _elasticSearchUri;
        public CustomBootstrapper(string serviceName, Uri elasticSearchUri)
        {
            NancyInfrastructureConfiguration.ServiceName = serviceName;
            _elasticSearchUri = elasticSearchUri;
        }

        public override void Configure(INancyEnvironment environment)
        {
            // The diagnostics dashboard is turned on, and its password comes from the
            // DIAGNOSTICS_PASSWORD environment variable, which is null if the variable is not set.
            environment.AddValue(new DiagnosticsConfiguration(true, Environment.GetEnvironmentVariable("DIAGNOSTICS_PASSWORD"), "dash", "VDSDash", 5, CryptographyConfiguration.Default));

            // Tracing is enabled, but error traces are not shown in responses.
            environment.AddValue(new TraceConfiguration(true, false));

            base.Configure(environment);
        }

        protected override void ConfigureApplicationContainer(TinyIoCContainer container)
        {
            base.ConfigureApplicationContainer(container);
            // The JSON serializer is a single shared instance, and the status code handler takes
            // over 500 responses.
            container.Register<JsonSerializer, CustomJsonSerializer>().AsSingleton();
            container.Register<IStatusCodeHandler, InternalServerErrorHandler>();
        }

        protected override void ApplicationStartup(TinyIoCContainer container, IPipelines pipelines)
        {

            // Hooks added here belong to the application pipelines and apply to every request.
            pipelines.BeforeRequest += OnBeforeRequest;
            pipelines.AfterRequest += OnAfterRequest;
            pipelines.OnError += OnError;

            base.ApplicationStartup(container, pipelines);
        }

        protected override void RequestStartup(TinyIoCContainer container, IPipelines pipelines, NancyContext context)
        {
            base.RequestStartup(container, pipelines, context);

            // RequestStartup runs for each request, so this CORS step is added to that request's
            // pipeline after the application-level hooks.
            pipelines.AfterRequest.AddItemToEndOfPipeline(ctx =>
            {
                // CORS headers are added only when the request sends an Origin header, and any
                // origin is then allowed.
                if (ctx.Request.Headers.Keys.Contains("Origin"))
                {
                    ctx.Response.Headers["Access-Control-Allow-Origin"] = "*";

                    // Only preflight requests get the list of allowed methods.
                    if (ctx.Request.Method == "OPTIONS")
                    {
                        ctx.Response.Headers["Access-Control-Allow-Methods"] = "GET, POST, PUT, DELETE, OPTIONS";

                        // Allowed headers are returned only when the preflight asks for specific
                        // headers.
                        if (ctx.Request.Headers.Keys.Contains("Access-Control-Request-Headers"))
                        {
                            ctx.Response.Headers["Access-Control-Allow-Headers"] = "Authorization, Accept, Origin, Content-type";
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Logs the failed request with the full exception text, including inner exceptions and
        /// stack traces, into the service's error index.
        /// </summary>
        private dynamic OnError(NancyContext context, Exception ex)
        {
            // Route parameters are stored as a JSON string; if there are no parameters, Json.NET
            // writes the text "null".
            var parameterDictionary = JsonConvert.SerializeObject(context.Parameters?.ToDictionary());

            var erl = new ErrorResponseLogEntry
            {
                Path = context.Request.Path,
                Method = context.Request.Method,
                Parameters = parameterDictionary,
                UserHostAddress = context.Request.UserHostAddress,
                Timestamp = DateTime.Now,
                StackTrace = ex.ToString()
            };

            // With the service name "orders", the index name becomes "error-orders", which
            // OnAfterRequest also uses.
            var errorIndexName = "error-" + NancyInfrastructureConfiguration.ServiceName;

            var elasticClient = new ElasticClient(new ConnectionSettings(_elasticSearchUri));

            if (!elasticClient.Indices.Exists(new IndexExistsRequest(errorIndexName)).Exists)
            {
                elasticClient.Indices.Create(errorIndexName, index => index
                    .Mappings(ms => ms
                        .Map<ErrorResponseLogEntry>(x => x.AutoMap()))
                );
            }

            elasticClient.Index(erl, idx => idx
                .Index(errorIndexName));

            // Returning null means no response is put in place here, so Nancy carries on with its
            // normal error handling.
            return null;
        }

        private void OnAfterRequest(NancyContext context)
        {
            // Every status other than 200 is logged, so 201, 204 and 404 responses are logged as
            // well as failures.
            if (context.Response.StatusCode != HttpStatusCode.OK)
            {
                var parameterDictionary = JsonConvert.SerializeObject(context.Parameters?.ToDictionary());

                // Unlike the entry from OnError, this entry carries the status code and has no
                // stack trace.
                var erl = new ErrorResponseLogEntry
                {
                    Path = context.Request.Path,
                    Method = context.Request.Method,
                    Parameters = parameterDictionary,
                    UserHostAddress = context.Request.UserHostAddress,
                    Timestamp = DateTime.Now,
                    StatusCode = (int)context.Response.StatusCode
                };

                var errorIndexName = "error-" + NancyInfrastructureConfiguration.ServiceName;

                var elasticClient = new ElasticClient(new ConnectionSettings(_elasticSearchUri));

                if (!elasticClient.Indices.Exists(new IndexExistsRequest(errorIndexName)).Exists)
                {
                    elasticClient.Indices.Create(errorIndexName, index => index
                        .Mappings(ms => ms
                            .Map<ErrorResponseLogEntry>(x => x.AutoMap()))
                    );
                }

                elasticClient.Index(erl, idx => idx
                    .Index(errorIndexName));
            }
        }

        private Response OnBeforeRequest(NancyContext context)
        {
            // health checks only create requests, no elasticlogging
            if (context.Request.Path.Contains("/health"))
            {
                return null;
            }

            var srl = new ServiceRequestLogEntry
            {
                Path = context.Request.Path,
                Method = context.Request.Method,
                Parameters = context.Parameters?.ToString(),
                UserHostAddress = context.Request.UserHostAddress,
                Timestamp = DateTime.Now,
                GeoLocation = new GeoLocation(0,0)
            };

            // Request entries go to an index named exactly after the service, separate from the
            // "error-" index.
            var serviceRequestIndexName = NancyInfrastructureConfiguration.ServiceName;

            var elasticClient = new ElasticClient(new ConnectionSettings(_elasticSearchUri));

            if (!elasticClient.Indices.Exists(new IndexExistsRequest(serviceRequestIndexName)).Exists)
            {
                elasticClient.Indices.Create(serviceRequestIndexName, index => index
                    .Mappings(ms => ms
                        .Map<ServiceRequestLogEntry>(x => x.AutoMap()))
                );
            }

            elasticClient.Index(srl, idx => idx
                .Index(serviceRequestIndexName));

            // Returning null lets the request go on to its route, because a non-null response
            // would end the request here.
            return null;
        }
    }
}
