/*
 * Serves GET /health/ with a greeting that names the service from
 * NancyInfrastructureConfiguration.
 */
using Nancy;

namespace Common.NancyServiceInfrastructure.Modules
{
    public class HealthModule : NancyModule
    {
        public HealthModule()
            : base("/health")
        {
            Get<string>("/", args => $"Hello, {NancyInfrastructureConfiguration.ServiceName}!");
        }
    }
}
