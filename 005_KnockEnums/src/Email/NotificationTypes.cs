/*
 * Declares the monitor state, notification category, severity change and template category
 * enumerations used by notifications. NotificationMonitorStateType uses -1 for Unchanged and 0 for
 * New, so an unassigned value reads as New. The other three start at None (0) or at 1.
 */
namespace Knock.Enums.Email
{
    public enum NotificationMonitorStateType
    {
        Unchanged=-1,
        New = 0,
        Clearded = 1,
        Acknowledged = 2,
        Snoozed = 3
    }

    public enum NotificationCategoryType
    {
        Application=1,
        Server=2,
        NonDevice=3,
        Errors=4,
        Acknowledge=5,
        Snooze=6,
        APM=7
    }

    public enum NotificationSevertityStateChangeType
    {
        None = 0,
        Increased = 1,
        Decreased = 2
    }

    public enum EmailTemplateCategoryType
    {
        Application=1,
        Server=2,
        NonDevice=3,
        Errors=4,
        Generic=5,
        ErrorsLogs=6
    }
}    
