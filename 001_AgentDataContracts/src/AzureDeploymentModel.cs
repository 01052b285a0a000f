/*
 * Describes one Azure role instance for a client, with its deployment, role, instance name and
 * size, environment, public IP and host name. Subscription, service name, management certificate
 * and a roles collection sit alongside. The class has no serialization attributes.
 */
using System;
using System.Collections.Generic;

namespace AgentDataContracts
{
    public class AzureDeploymentModel
    {
        public int ClientId { get; set; }
        public string DeploymentGuid { get; set; }
        public int ClientDeviceID { get; set; }
        public string RoleName { get; set; }
        public string InstanceName { get; set; }
        public string InstanceSize { get; set; }
        public string Environment { get; set; }

        public ICollection<string> Roles { get; set; }
        public string ServiceName { get; set; }
        public string SubscriptionId { get; set; }
        public string ManagementCert { get; set; }
        public string PublicIP { get; set; }
        public string HostName { get; set; }
        public string Z01_RoleType { get; set; }
    }
}
