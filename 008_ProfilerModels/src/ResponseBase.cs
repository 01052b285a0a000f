/*
 * Success flag and message shared by the response types that derive from it.
 */
namespace Profiler.Models
{
    public class ResponseBase
    {
        public string Message { get; set; }
        public bool Success { get; set; }
    }
}
