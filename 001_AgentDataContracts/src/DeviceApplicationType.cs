/*
 * Kinds of device application, numbered from 1, so zero names none.
 */
namespace AgentDataContracts
{
    public enum DeviceApplicationType
    {
        Service=1,
        WebApplication=2,
        Task=3
    }
}
