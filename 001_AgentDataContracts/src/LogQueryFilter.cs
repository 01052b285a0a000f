/*
 * Plain record of six strings for one log query filter: category, field, value, name, type and
 * icon.
 */
namespace AgentDataContracts
{
    public class LogQueryFilter
    {
        public string category { get; set; }
        public string field { get; set; }
        public string value { get; set; }
        public string name { get; set; }
        public string type { get; set; }
        public string icon { get; set; }
    }
}
