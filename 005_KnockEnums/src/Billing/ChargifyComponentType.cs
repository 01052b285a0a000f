/*
 * Numbers the billing components with explicit values. None is -1, no member has 0 or 13 through
 * 15, and the Azure entries start at 16, so a new member needs an explicit number that does not
 * clash. These numbers differ from the same-named FeaturePackage members; for example,
 * AzureWebAppFree is 16 here and 17 there.
 */
namespace Knock.Enums.Billing
{
    public enum ChargifyComponentType
    {
        None=-1,
        BaseErrorLogs=1,
        ErrorLogsMetered=2,
        MeteredServer=3,
        MeteredServerFreeEdition=4,

        V2ELMSmallPackageBase = 5,
        V2ELMStandardPackageBase=6,
        V2ELMProPackageBase=7,
        V2ELMMeteredBase=8,
        V2ELMMeteredBaseNonStandardRetention=9,
        V2ELMProPackageBaseNonStandardRetention=10,
        V2ELMStandardPackageBaseNonStandardRetention=11,

        APMMetered = 12,

        //Azure Billing Definitions here
        AzureWebAppFree = 16,
        AzureWebAppSmall = 17,
        AzureWebAppMedium = 18,
        AzureWebAppLarge = 19,

    }
}
