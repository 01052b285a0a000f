/*
 * Plain record of one error reported by an agent, with its client and agent IDs, source, type,
 * message and stack trace.
 */
namespace AgentDataContracts
{
    public class AgentErrorData
    {
        public int ClientId { get; set; }
        public int AgentId { get; set; }
        public string ErrorSource { get; set; }
        public string ErrorType { get; set; }
        public string ErrorMessage { get; set; }
        public string StackTrace { get; set; }
    }
}
