/*
 * Pairs two preference enums with their default values. In both enums Disabled is -1 and the next
 * members count up implicitly from 0, so Automatic and Normal are 0. Each default constant
 * therefore equals default(T) of its enum.
 */
namespace Knock.Enums
{
    public static class AgentPreferenceDefaults
    {
        public const AgentUpdatePreference DefaultAgentUpdatePreference = AgentUpdatePreference.Automatic;
        public const ApmExceptionCollectionPreference DefaultApmExceptionCollectionPreference = ApmExceptionCollectionPreference.Normal;
    }

    public enum AgentUpdatePreference
    {
        Disabled = -1,
        Automatic,
        BetaVersion,
    }

    public enum ApmExceptionCollectionPreference
    {
        Disabled = -1,
        Normal,
        FirstChance,
    }
}
