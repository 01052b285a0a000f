/*
 * Three kinds of activity stream, numbered 0 to 2.
 */
namespace AgentDataContracts
{
    public enum ActivityStreamType
    {
        Device = 0,
        App = 1,
        Elm =2
    }
}
