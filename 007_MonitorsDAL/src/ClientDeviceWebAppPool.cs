/*
 * Describes one application pool: its name, its worker process and web app counts as nullable
 * shorts, framework version, identity account and Status text.
 */
namespace Monitors.DAL
{
    public class ClientDeviceWebAppPool
    {
        public int ClientDeviceWebAppPoolID { get; set; }
        public string AppPoolName { get; set; }
        public short? WorkerProcesses { get; set; }
        public string FrameworkVersion { get; set; }
        public string IdentityAccount { get; set; }
        public short? WebAppCount { get; set; }
        public string Status { get; set; }
    }
}
