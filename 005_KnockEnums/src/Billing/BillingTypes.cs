/*
 * Declares billing threshold, notification and strategy enumerations. Only BillingThresholdType
 * has a member for 0 (None), so a default value of either of the other two has no name.
 */
using System;

namespace Knock.Enums.Billing
{
    public enum BillingThresholdType
    {
        None=0,
        Warning=1,
        Critical=2
    }

    [Serializable]
    public enum BillingNotificationType
    {
        ELM = 1,
        APM = 2
    }

    public enum BillingStrategyType
    {
        Legacy = 1,
        DeviceBased = 2
    }
}
