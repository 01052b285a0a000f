/*
 * Identifies email and SMS templates by fixed numbers. Members are grouped by purpose rather than
 * by value, so the numbers are not in declaration order. Every value from 1 to 45 is used except
 * 21 and 27, and None is -1. A new template therefore needs an explicit unused number, such as 46.
 */
using System;

namespace Knock.Enums.Email
{
    [Serializable]
    public enum EmailTemplateType
    {
        None = -1,
        AlertEmailMaster = 1,
        AlertEmailBody = 4,
        AlertEmailMonitorGridRow = 6,
        AlertEmailAltMonitorGridRow = 7,
        ErrorEmailSubject = 12,
        ErrorEmailBody = 13,

        /// <summary>
        /// AlertSummary is 9 even though it is declared after 13; the following groups likewise
        /// pick numbers from across the whole range.
        /// </summary>
        AlertSummary = 9,
        MonitorBadgeRow = 30,
        MonitorBadgeRowEmpty = 31,
        MasterReminderSummary = 32,

        MasterEmailTemplate = 33,

        /// <summary>
        /// AlertSms takes 2, one of the low numbers left between the alert email templates.
        /// </summary>
        AlertSms = 2,
        ErrorSmsBody = 14,
        ErrorSmsLink = 15,

        //Application Emails
        AlertEmailMonitorGrid = 3,
        AlertEmailMonitorParentHeaderGridRow = 16,
        AlertEmailNonDeviceMonitorGrid = 5,
        AlertEmailErrorsGrid = 8,
        AlertExceptionGridTemplate = 10,
        AlertExceptionGridRow = 11,
        AlertAltExceptionGridRow = 34,

        //Server Emails
        ServerMonitorGrid = 17,
        ServerMonitorEmailBody = 18,
        ServerMonitorGridRow = 19,
        ServerAlternateMonitorGridRow = 20,
        ServerAlertExceptionGridTemplate = 22,
        ServerAlertExceptionGridRow = 23,
        ServerMonitorHeaderRow = 24,

        //Non-Device Emails
        NonDeviceMonitorEmailBody = 25,
        NonDeviceMonitorGrid = 26,
        NonDeviceMonitorGridRow = 28,
        NonDeviceAlternateMonitorGridRow = 29,

        ErrorsLogsWarningForTrialBody = 35,
        ErrorsLogsWarningForPaidBody = 36,
        ErrorsLogsLimitReachedTrialBody = 37,
        ErrorsLogsLimitReachedPaidBody = 38,
        ErrorsLogsSmsWarning = 39,
        ErrorsLogsMasterTemplate = 40,
        ErrorsLogsSMSLimitReached = 41,
        SharingMaster = 42,

        //Password reset emails
        ForgotPasswordLink = 43,
        PasswordResetConfirmation = 44,

        /// <summary>
        /// This is the highest value so far, 45.
        /// </summary>
        TwoFactorDeactivation = 45,
    }
}
