/*
 * Declares the step enumerations for account provisioning and setup, plus the workflow kinds. In
 * all three, numeric order differs from declaration order, so comparing values with < or > does
 * not follow the order in which the members are listed.
 */
namespace Knock.Enums
{
    /// <summary>
    /// SettingUpPermissions is 6 but is declared before Complete at 5. Error is 99, and no member
    /// has 7 to 98.
    /// </summary>
    public enum ProvisionState
    {
        Pending = 0,
        CreateDb = 1,
        CreatingDb = 2,

        SetUpAccount=3,
        SettingUpAccount=4,
        
        SettingUpPermissions=6,

        Complete = 5,
        Error = 99

    }

	/// <summary>
	/// Values 0 through 24 are each used exactly once; SetupPrefixBilling (24) is declared among
	/// the teens and the workflow markers 1 to 4 come last. A new step therefore needs 25 or
	/// higher.
	/// </summary>
	public enum SetupAccountState
	{
        Start = 0,
        ActivateMasterClient = 5,
        UpdateDBNameAndAddAddress=6,
        SendClientAndAddressToClientDB=7,
        SendUserToClientDB = 8,
        MakeUserAdmin = 9,
        SeedTemplates = 10,
        SeedClient=11,
        ApplyPermissions = 12,
        SetupPrefixBilling=24,
        CreateChargifyCustomer = 13,
        CreateChargifySubscription = 14,
        UpdateKnockMasterClientSubscription = 15,
        UpdateClientDbClientSubscription = 16,
        ReactivateChargifyCustomer = 17,
        UpdateAccountType=18,
        MigrateChargifyCustomer = 19,
        UpdatePendingSignup = 20,
        SendToHubspot = 21,
        ActivateFeatures=22,
	    RefreshSecurity = 23,
		SendToStartOfWorkflow = 1,
		WorkflowDecisionPoint1 = 2,
		WorkflowDecisionPoint2 = 3,
		Complete = 4,
	}

    /// <summary>
    /// Members without an explicit value continue from the previous one. This gives 0 to 3, 5 to 8
    /// and 10 to 14, with NewPrefixPremium at 14 and no member for 4 or 9.
    /// </summary>
    public enum Workflow
    {
        None,
        NewBelnoniaTrial,
        NewAzureFreemium,
        NewBelnoniaFreemium,
        ReactivateBelnoniaTrial = 5,
        ReactivateBelnoniaFreemium,
        ReactivateAzureFreemium,
        ReactivateBelnoniaStandard,
        RepoBelnoniaTrial = 10,
        RepoBelnoniaFreemium,
        RepoAzureFreemium,
        RepoBelnoniaStandard,
        NewPrefixPremium
    }
}
