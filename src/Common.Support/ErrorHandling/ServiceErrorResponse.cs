/*
 * Shape of the error body a failed request receives; the tests read it back as camel-case JSON.
 */
namespace Common.Support.ErrorHandling
{
    public class ServiceErrorResponse
    {
        public string Message { get; set; }
        public string Request { get; set; }
        public string Trace { get; set; }
        public string MachineName { get; set; }
        public DateTime Timestamp { get; set; }
    }
}
