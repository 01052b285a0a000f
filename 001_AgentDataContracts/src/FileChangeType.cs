/*
 * Kinds of file change; Deleted is 1 and Modified 2, unlike ItemDeltaType.
 */
namespace AgentDataContracts
{
    public enum FileChangeType
    {
        Added=0,
        Deleted=1,
        Modified=2
    }
}
