/*
 * Kinds of item change; Modified is 1 and Deleted 2, the reverse of FileChangeType.
 */
namespace AgentDataContracts
{
    public enum ItemDeltaType
    {
        Added=0,
        Modified=1,
        Deleted=2
    }
}
