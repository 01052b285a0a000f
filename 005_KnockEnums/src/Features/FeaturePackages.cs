/*
 * Declares feature packages, package types, feature states and feature types. FeaturePackage and
 * FeaturePackageType share several member names but not their numbers. Converting between them by
 * cast therefore lands on the wrong member or on an unnamed value, so it has to go by name or by
 * an explicit mapping.
 */
using System;

namespace Knock.Enums.Features
{
    /// <summary>
    /// The values are sparse: None at -1, then 3, 5 to 8, 12, and 16 to 20.
    /// </summary>
    public enum FeaturePackage
    {
        None = -1,

        ELMSmallPackage = 3,
        ELMStandardPackage = 5,
        ELMProPackage = 6,
        ELMLegacyPackage = 7,
        APMPackage = 8,
        AppMonitoringPackage = 12,
        Dashboards = 16,

        //Azure WebApp Billing Plans:
        AzureWebAppFree = 17,
        AzureWebAppSmall = 18,
        AzureWebAppMedium = 19,
        AzureWebAppLarge = 20,
    }

    /// <summary>
    /// Members are numbered 1 through 14 without gaps. For example, AzureWebAppFree is 11 here but
    /// 17 in FeaturePackage, and (FeaturePackageType)17 has no name.
    /// </summary>
    public enum FeaturePackageType
    {
        None = -1,
        ELMSmall = 1,
        ELMStandard = 2,
        ELMPro = 3,
        ELMLegacy = 4,
        APMStandard = 5,
        AppMonitoring = 6,
        APMSmall = 7,
        APMPro = 8,
        ELMTrial = 9,
        Dashboard = 10,

        //Azure WebApp Billing Plans:
        AzureWebAppFree = 11,
        AzureWebAppSmall = 12,
        AzureWebAppMedium = 13,
        AzureWebAppLarge = 14,
    }

    /// <summary>
    /// Active is 0, so an unassigned FeatureState reads as Active.
    /// </summary>
    public enum FeatureState
    {
        Active = 0,
        InActive = 1,
        InTrial = 2,
        Expired = 3,
        NeverUsed = 4
    }
    
    /// <summary>
    /// Stored as short, with NotSet at 0 as the default. No member is numbered 1.
    /// </summary>
    public enum FeatureType:short
    {
        NotSet = 0,
        Stacks = 2,
        Logs = 3,
        Profiling = 4,
        AppMonitoring = 5,
        CustomDash = 6,
        /// <summary>
        /// Marked obsolete without the error flag, so references to JavaApmBeta still compile, with
        /// a warning.
        /// </summary>
        [Obsolete("Used for manually enabling UI for Java APM private beta clients")]
        JavaApmBeta = 7,
        PublicDashboards = 8,
        PrefixIntegration = 9,
        SimplifiedSecurity = 10,
        ExportsLogs = 11,
        PrefixPremium = 12
    }
}
