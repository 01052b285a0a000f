/*
 * Account kinds. Unknown is the zero default and has no label; every other member has a
 * Description attribute that gives its display text, such as "Unlimited" for Free_Unlimited.
 */
using System.ComponentModel;

namespace AgentDataContracts
{
    public enum AccountType
    {
        Unknown = 0,
        [Description("Standard")]
        Standard = 1,
        [Description("Azure Freemium")]
        Azure_Freemium = 2,
        [Description("Freemium")]
        Freemium = 3,
        [Description("Trial")]
        Trial = 4,
        [Description("Azure Standard")]
        Azure_Standard = 5,
        [Description("Unlimited")]
        Free_Unlimited = 6,
        [Description("Azure Upgrade")]
        Azure_Upgrade = 7,
        [Description("Annual Purchase Order")]
        Annual_Purchase_Order = 8
    }
}
