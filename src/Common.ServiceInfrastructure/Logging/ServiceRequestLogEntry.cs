/*
 * Holds the details of one incoming request for logging, with the client's position as a NEST
 * GeoLocation.
 */
using Nest;

namespace Common.ServiceInfrastructure.Logging
{
    public class ServiceRequestLogEntry
    {
        public string Path { get; set; }
        public string Method { get; set; }
        public string Parameters { get; set; }
        public string UserHostAddress { get; set; }
        public DateTime Timestamp { get; set; }
        public GeoLocation GeoLocation { get; set; }
    }
}
