/*
 * Lists subscription statuses numbered 0 through 22 with no gaps; None is 0 and the default.
 * ToString returns the member names with their underscores, for example "Trial_Installed".
 * statusTrial_Installed (5) and Trial_Installed (8) are separate values.
 */
namespace Knock.Enums.Hubspot
{
    public enum SubscriptionStatus
    {
        None = 0,
        Test_Mode = 1,
        Beta = 2,
        Initial_Registration = 3,
        Registration_Completed = 4,
        statusTrial_Installed = 5,
        Trial_Expiring = 6,
        Trial_Lapsed = 7,
        Trial_Installed = 8,
        Standard_Subscriber = 9,
        Canceled = 10,
        Azure_Freemium = 11,
        Azure_Freemium_Installed = 12,
        Azure_Disabled = 13,
        Azure_Reenabled = 14,
        Azure_Subscription_Deleted = 15,
        Azure_Freemium_Unsubscribed = 16,
        Azure_Standard_Subscriber = 17,
        Trial_Reactivated = 18,
        Freemium_Initial_Registration = 19,
        Freemium_Installed = 20,
        Freemium_Registration_Completed = 21,
        Freemium_Canceled = 22
    }
}
