/*
 * Tests CustomBootstrapper in process against an Elasticsearch.Server on a local port. xUnit
 * creates a fresh instance of the test class for each test, and with it a freshly initialised
 * bootstrapper named orders; Initialise finds OrdersModule through its assembly scan. Each test
 * sends requests through HandleRequest and checks the response, or the JSON documents stored in
 * the orders and error-orders indices.
 */
using Nancy;
using Xunit;

namespace Common.NancyServiceInfrastructure.Tests
{
    /// <summary>
    /// Gives the routes /orders/first and /orders/broken; the second throws, so the error path can
    /// be tested.
    /// </summary>
    public class OrdersModule : NancyModule
    {
        public OrdersModule()
            : base("/orders")
        {
            Get<object>("/first", args => new { OrderNumber = 1 });
            Get<object>("/broken", args => throw new InvalidOperationException("broken order"));
        }
    }

    public class CustomBootstrapperTests
    {
        private static readonly string _elasticsearchUri = "http://localhost:9201/";
        /// <summary>
        /// This field is static, so one server serves every test and its indices keep documents
        /// from earlier tests; for that reason the assertions only look for contained text.
        /// </summary>
        private static readonly Elasticsearch.Server _elasticsearch = new(_elasticsearchUri);
        private readonly CustomBootstrapper _bootstrapper = new("orders", new Uri(_elasticsearchUri));

        public CustomBootstrapperTests()
        {
            _bootstrapper.Initialise();
        }

        [Fact]
        public void HealthAnswersWithServiceNameAndLogsNothing()
        {
            var response = Get("/health");

            Assert.Equal((HttpStatusCode.OK, "Hello, orders!"), (response.StatusCode, response.Body));
            // Neither the request index nor the error index may hold an entry for /health.
            Assert.DoesNotContain("/health", Logged("orders") + Logged("error-orders"));
        }

        [Fact]
        public void RequestIsLoggedAndModelAnswersAsCamelCaseJson()
        {
            Assert.Equal("{\"orderNumber\":1}", Get("/orders/first").Body);
            Assert.Contains("{\"path\":\"/orders/first\",\"method\":\"GET\"", Logged("orders"));
        }

        [Fact]
        public void ErrorsAreLoggedAndUnhandledOnesAnswerServiceErrorResponse()
        {
            var notFound = Get("/nothing");
            var broken = Get("/orders/broken");

            Assert.Equal((HttpStatusCode.NotFound, HttpStatusCode.InternalServerError), (notFound.StatusCode, broken.StatusCode));
            Assert.Matches("\"message\":\"Internal server error\",.+\"trace\":null,\"machineName\":null", broken.Body);
            Assert.Contains("\"statusCode\":404", Logged("error-orders"));
            Assert.Contains("\"stackTrace\":\"System.InvalidOperationException: broken order", Logged("error-orders"));
        }

        [Fact]
        public void PreflightFromAnOriginAnswersCorsHeaders()
        {
            var request = new Request("OPTIONS", "/health") { Headers = { ["origin"] = "http://client.test", ["access-control-request-headers"] = "accept" } };

            // Exactly these three headers are expected; any extra header fails the dictionary
            // comparison.
            Assert.Equal(new Dictionary<string, string>
            {
                ["Access-Control-Allow-Origin"] = "*",
                ["Access-Control-Allow-Methods"] = "GET, POST, PUT, DELETE, OPTIONS",
                ["Access-Control-Allow-Headers"] = "Authorization, Accept, Origin, Content-type"
            }, _bootstrapper.HandleRequest(request).Response.Headers);
        }

        private Response Get(string path) => _bootstrapper.HandleRequest(new Request("GET", path)).Response;

        /// <summary>
        /// An index that was never created gives an empty string rather than an error, so a check
        /// made before anything was logged still works.
        /// </summary>
        private static string Logged(string index) => string.Join("\n", _elasticsearch.Indices.GetValueOrDefault(index, new()));
    }
}
