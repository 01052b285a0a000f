/*
 * Names three device types with the values 1, 2 and 6. The values 0 and 3 to 5 have no member.
 */
namespace Knock.Enums.MasterDevice
{
    public enum MasterDeviceType
    {
        WindowsServer = 1,
        LinuxServer = 2,
        WindowsPC = 6
    }
}
