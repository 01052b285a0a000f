// Stand-in for the vendor logging library's LogMessage (that library can't be used here): a log4net
// message object that carries text and a data object; log4net renders it through ToString.
using Newtonsoft.Json;

namespace StackifyLib.Models
{
    public class LogMessage
    {
        public string message { get; set; }
        public object json { get; set; }

        public override string ToString()
        {
            return json == null ? message : message + " " + JsonConvert.SerializeObject(json);
        }
    }
}
