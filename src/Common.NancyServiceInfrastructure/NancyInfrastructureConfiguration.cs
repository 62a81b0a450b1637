/*
 * Holds the service name that CustomBootstrapper sets, used for greetings and index names.
 */
namespace Common.NancyServiceInfrastructure
{
    public static class NancyInfrastructureConfiguration
    {
        public static string ServiceName { get; set; }
    }
}
