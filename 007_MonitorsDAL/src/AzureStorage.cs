/*
 * Holds the name and the two access key strings of one storage account, with no logic.
 */
namespace Monitors.DAL
{
    public class AzureStorage
    {
        public int AzureStorageID { get; set; }
        public string StorageName { get; set; }

        public string PrimaryAccessKey { get; set; }
        public string SecondaryAccessKey { get; set; }
    }
}
