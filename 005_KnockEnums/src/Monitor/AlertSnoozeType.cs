/*
 * Gives the scope of a snooze. The two selection scopes use negative numbers, and Everything at 0
 * is the default value.
 */
namespace Knock.Enums.Monitor
{
    public enum AlertSnoozeType
    {
        SelectedAlertsOnly = -2,
        AllOpenAlerts = -1,
        Everything = 0,
        Monitor = 1,
        GroupMonitor = 2,
        Device = 3,
        AppGroupInSingleEnvironment = 4,
        AppInstance = 5,
        AppGroupAllEnvironments = 6,
        RelatedToEnvironment = 7,
        EverythingAndErrors = 8
    }
}
