/*
 * Plain record of one named URL and its type id, with no logic.
 */
namespace Monitors.DAL
{
    public class ServiceUrls
    {

        public int ServiceUrlID { get; set; }
        public string Name { get; set; }
        public string Url { get; set; }
        public int ServiceUrlTypeID { get; set; }
    }
}
