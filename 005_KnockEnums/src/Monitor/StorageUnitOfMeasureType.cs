/*
 * Megabytes and Gigabytes get the implicit values 0 and 1. Megabytes is therefore the default, and
 * inserting a member before Gigabytes would renumber it.
 */
namespace Knock.Enums.Monitor
{
    public enum StorageUnitOfMeasureType
    {
        Megabytes,
        Gigabytes
    }
}
