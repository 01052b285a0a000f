using DevDash.Models;

namespace DevDash
{
    /// <summary>
    /// Identifies the type of feature a user can use.
    /// </summary>
    public enum ResourceType
    {
        /// <summary>
        /// Determines if the user can see suggestions.
        /// </summary>
        Suggestions,

        /// <summary>
        /// Determines if the user can see banners in the trace list.
        /// </summary>
        TraceListBanners,

        /// <summary>
        /// Determines if the user can see the trace list popup modal
        /// </summary>
        MarketingTraceOpenedPopup
    }

    /// <summary>
    /// Validates that a user has valid resource access.
    /// </summary>
    public static class AuthorizationProvider
    {
        /// <summary>
        /// Check that a user can access a resource.
        /// </summary>
        /// <param name="resource">
        /// The Resources to check for permissions.
        /// </param>
        /// <returns>
        /// The resource access
        /// </returns>
        public static bool IsAuthorized(ResourceType resource)
        {
            // A null account is passed into GetLicenseType, which treats it as Free, so only
            // SettingsManager must be available.
            var licenseType = AccountManager.GetAccountInfo().GetLicenseType();
            var data = SettingsManager.DashSettings;

            switch (resource)
            {
                case  ResourceType.Suggestions:
                    // Trial users count as premium here, so they can see suggestions.
                    if ( IsPremium()) 
                    {
                        return data.ShowSuggestions;
                    }
                    else 
                    {
                        return false;
                    }

                case ResourceType.TraceListBanners:
                case ResourceType.MarketingTraceOpenedPopup:
                    // Banners and popups are shown to every tier except Premium and Demo, which
                    // includes Free and Trial.
                    return licenseType != Profiler.Models.LicenseType.Premium 
                        && licenseType != Profiler.Models.LicenseType.Demo;
            }

            // Any resource type that has no case here is denied.
            return false;
        }


        /// <summary>
        /// Checks if the user is premium or not
        /// </summary>
        /// <returns></returns>
        public static bool IsPremium()
        {
            // Demo and Trial are counted as premium.
            var licenseType = AccountManager.GetAccountInfo().GetLicenseType();
            return licenseType == Profiler.Models.LicenseType.Premium 
                || licenseType == Profiler.Models.LicenseType.PremiumTrial
                || licenseType == Profiler.Models.LicenseType.Demo;
        }
    }
}
