/*
 * Severities run from Outage (1) to Info (4); no member is zero.
 */
using System.Runtime.Serialization;

namespace AgentDataContracts
{
    [DataContract]
    public enum AlertSeverityLevel
    {
        Outage = 1,
        Critical = 2,
        Warning = 3,
        Info = 4
    }
}
