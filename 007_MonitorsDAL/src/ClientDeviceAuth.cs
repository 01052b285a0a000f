/*
 * Holds one credential entry for a device: EncUserName, EnvPassword, a note and a title, all as
 * strings.
 */
namespace Monitors.DAL
{
    public class ClientDeviceAuth
    {
        public int ClientDeviceAuthID { get; set; }

        public string EncUserName { get; set; }
        public string EnvPassword { get; set; }
        public string Note { get; set; }
        public string Title { get; set; }
    }
}
