/*
 * Holds the details of one request that ended in an error, with its stack trace and its status
 * code as a plain int, ready to be logged.
 */
namespace Common.ServiceInfrastructure.Logging
{
    public class ErrorResponseLogEntry
    {
        public string Path { get; set; }
        public string Method { get; set; }
        public string Parameters { get; set; }
        public string UserHostAddress { get; set; }
        public DateTime Timestamp { get; set; }
        public string StackTrace { get; set; }
        public int StatusCode { get; set; }
    }
}
