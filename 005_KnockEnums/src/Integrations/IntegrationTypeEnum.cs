/*
 * Names the integration kinds as 1 to 3. No member is 0, so an unset value has no name.
 */
namespace Knock.Enums.Integrations
{
    public enum IntegrationTypeEnum
    {
        Slack = 1,
        Jira = 2,
        Tfs = 3
    }
}
