/*
 * Plain settable properties describing one service namespace, with no behaviour.
 */
namespace Monitors.DAL
{
    public class ServiceNamespace
    {
       public int ServiceNamespaceID { get; set; }
        public string Namespace { get; set; }
        public int ClientAgentTotalCount { get; set; }
        public string IssuerKey { get; set; }
        public string IssuerName { get; set; }
        /// <summary>
        /// Held as short, unlike the int ids above.
        /// </summary>
        public short ConnectionTypeId { get; set; }
    }
}
