// Stand-in for the Nancy web framework: the members this project calls, run in process.
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Nancy.Bootstrapper;
using Nancy.Configuration;
using Nancy.ErrorHandling;
using Nancy.Responses;
using Nancy.TinyIoc;
using Nancy.ViewEngines;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace Nancy
{
    public enum HttpStatusCode
    {
        OK = 200,
        NotFound = 404,
        InternalServerError = 500
    }

    public record Request(string Method, string Path)
    {
        /// <summary>
        /// Url is just the path string here, while Nancy's Request.Url is a Url object with scheme,
        /// host, path and query.
        /// </summary>
        public string Url => Path;
        public string UserHostAddress { get; set; }
        public Dictionary<string, string> Headers { get; } = new(StringComparer.OrdinalIgnoreCase);
    }

    public class Response : IDisposable
    {
        public HttpStatusCode StatusCode { get; set; } = HttpStatusCode.OK;
        public Dictionary<string, string> Headers { get; } = new();
        public string Body { get; set; }

        public static implicit operator Response(string body) => new Response { Body = body };

        public void Dispose()
        {
        }
    }

    public record NancyContext(Request Request, INancyEnvironment Environment)
    {
        public Response Response { get; set; }
        public DynamicDictionary Parameters { get; } = new();
        public Dictionary<string, object> Items { get; } = new();
    }

    public class DynamicDictionary : Dictionary<string, object>;

    public class RequestExecutionException(Exception innerException) : Exception(innerException.Message, innerException);

    public record TraceConfiguration(bool Enabled, bool DisplayErrorTraces);

    public abstract class NancyModule(string modulePath)
    {
        internal Dictionary<string, Func<object, object>> Routes { get; } = new();

        /// <summary>
        /// Only literal paths are stored, matched without regard to case and with trailing slashes
        /// trimmed; Nancy also captures segments such as {id} into the parameters, which always
        /// stay empty here.
        /// </summary>
        public void Get<T>(string path, Func<dynamic, T> action) => Routes[(modulePath + path).TrimEnd('/')] = parameters => action(parameters);
    }

    public class DefaultNancyBootstrapper
    {
        private readonly TinyIoCContainer _container = new();
        private readonly Pipelines _pipelines = new();
        private readonly NancyEnvironment _environment = new();
        private IServiceProvider _provider;
        private Dictionary<string, Func<object, object>> _routes;
        private List<IStatusCodeHandler> _statusCodeHandlers;

        public virtual void Configure(INancyEnvironment environment)
        {
        }

        protected virtual void ConfigureApplicationContainer(TinyIoCContainer container) => container.Register<IViewFactory, ViewFactory>();

        protected virtual void ApplicationStartup(TinyIoCContainer container, IPipelines pipelines)
        {
        }

        protected virtual void RequestStartup(TinyIoCContainer container, IPipelines pipelines, NancyContext context)
        {
        }

        public void Initialise()
        {
            Configure(_environment);
            ConfigureApplicationContainer(_container);
            ApplicationStartup(_container, _pipelines);
            _provider = _container.BuildServiceProvider();
            var types = Directory.GetFiles(AppContext.BaseDirectory, "*.dll").Select(Assembly.LoadFrom)
                .Where(assembly => assembly.GetReferencedAssemblies().Any(name => name.Name == "Nancy"))
                .SelectMany(assembly => assembly.GetTypes()).Where(type => !type.IsAbstract).ToList();
            _routes = new(Build<NancyModule>(types).SelectMany(module => module.Routes), StringComparer.OrdinalIgnoreCase);
            _statusCodeHandlers = Build<IStatusCodeHandler>(types);
        }

        public NancyContext HandleRequest(Request request)
        {
            var context = new NancyContext(request, _environment);
            var pipelines = new Pipelines();
            // Registrations made in RequestStartup are never resolved here, because the provider
            // was already built in Initialise; Nancy passes a per-request child container instead.
            RequestStartup(_container, pipelines, context);
            try
            {
                context.Response = _pipelines.BeforeRequest.Concat(pipelines.BeforeRequest)
                    .Select(item => item(context)).OfType<Response>().FirstOrDefault() ?? Route(context);
                _pipelines.AfterRequest.Concat(pipelines.AfterRequest).ToList().ForEach(item => item(context));
            }
            catch (Exception ex)
            {
                context.Items["ERROR_EXCEPTION"] = new RequestExecutionException(ex);
                context.Response = _pipelines.OnError.Concat(pipelines.OnError).Select(item => item(context, ex)).OfType<Response>()
                    .FirstOrDefault() ?? new Response { StatusCode = HttpStatusCode.InternalServerError };
            }

            _statusCodeHandlers.Where(handler => handler.HandlesStatusCode(context.Response.StatusCode, context)).ToList()
                .ForEach(handler => handler.Handle(context.Response.StatusCode, context));
            return context;
        }

        private List<T> Build<T>(List<Type> types) => types.Where(typeof(T).IsAssignableFrom).Select(type => (T)ActivatorUtilities.CreateInstance(_provider, type)).ToList();

        private Response Route(NancyContext context)
        {
            var route = _routes.GetValueOrDefault(context.Request.Path.TrimEnd('/'));
            // A known path called with another method gets 404 here, where Nancy answers 405, and
            // OPTIONS gets a bare 200 without the Allow header that Nancy sets.
            var model = route != null && context.Request.Method == "GET" ? route(context.Parameters)
                : new Response { StatusCode = route != null && context.Request.Method == "OPTIONS" ? HttpStatusCode.OK : HttpStatusCode.NotFound };
            return model as Response ?? (model is string text ? text : new JsonResponse<object>(model, _provider.GetRequiredService<JsonSerializer>(), _environment));
        }
    }
}

namespace Nancy.Bootstrapper
{
    public interface IPipelines
    {
        Pipeline<Func<NancyContext, Response>> BeforeRequest { get; set; }
        Pipeline<Action<NancyContext>> AfterRequest { get; set; }
        Pipeline<Func<NancyContext, Exception, object>> OnError { get; set; }
    }

    public class Pipelines : IPipelines
    {
        public Pipeline<Func<NancyContext, Response>> BeforeRequest { get; set; } = new();
        public Pipeline<Action<NancyContext>> AfterRequest { get; set; } = new();
        public Pipeline<Func<NancyContext, Exception, object>> OnError { get; set; } = new();
    }

    public class Pipeline<T> : List<T>
    {
        public static Pipeline<T> operator +(Pipeline<T> pipeline, T item)
        {
            pipeline.Add(item);
            return pipeline;
        }

        public void AddItemToEndOfPipeline(T item) => Add(item);
    }
}

namespace Nancy.Configuration
{
    public interface INancyEnvironment
    {
        void AddValue<T>(T value);
    }

    public class NancyEnvironment : Dictionary<Type, object>, INancyEnvironment
    {
        public void AddValue<T>(T value) => this[typeof(T)] = value;
    }
}

namespace Nancy.Cryptography
{
    public class CryptographyConfiguration
    {
        public static readonly CryptographyConfiguration Default = new();
    }
}

namespace Nancy.Diagnostics
{
    public record DiagnosticsConfiguration(bool Enabled, string Password, string Path, string CookieName, int SlidingTimeout, Cryptography.CryptographyConfiguration CryptographyConfiguration);
}

namespace Nancy.ErrorHandling
{
    public interface IStatusCodeHandler
    {
        bool HandlesStatusCode(HttpStatusCode statusCode, NancyContext context);
        void Handle(HttpStatusCode statusCode, NancyContext context);
    }
}

namespace Nancy.Responses
{
    public class DefaultJsonSerializer : JsonSerializer
    {
        public DefaultJsonSerializer(INancyEnvironment environment)
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver();
        }
    }

    public class JsonResponse<T> : Response
    {
        public JsonResponse(T model, JsonSerializer serializer, INancyEnvironment environment)
        {
            // No Content-Type is set here, unlike Nancy's JsonResponse, which sets
            // application/json.
            Body = JToken.FromObject(model, serializer).ToString(Formatting.None);
        }
    }
}

namespace Nancy.TinyIoc
{
    public class TinyIoCContainer : ServiceCollection
    {
        public TinyIoCContainer Register<TRegister, TImplementation>() => (TinyIoCContainer)this.AddTransient(typeof(TRegister), typeof(TImplementation));

        // Applies to the registration just made.
        public void AsSingleton() => this[^1] = ServiceDescriptor.Singleton(this[^1].ServiceType, this[^1].ImplementationType);
    }
}

namespace Nancy.ViewEngines
{
    public interface IViewFactory;

    public class ViewFactory : IViewFactory;

    public class DefaultViewRenderer
    {
        public DefaultViewRenderer(IViewFactory factory)
        {
        }
    }
}
