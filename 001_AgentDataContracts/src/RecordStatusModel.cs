/*
 * Pairs a record status ID with its text; ServiceUrlModel treats status 1 as active.
 */
namespace AgentDataContracts
{
    public class RecordStatusModel
    {
        public int RecordStatusID { get; set; }
        public string Description { get; set; }
    }
}
