/*
 * WCF contract for sending a batch of monitor task results; the call is one-way, so the caller
 * gets no reply or fault.
 */
using System.Collections.Generic;
using System.ServiceModel;
using AgentDataContracts;

namespace AgentDataContracts
{
    [ServiceContract]
    public interface IMonitorResultService
    {
        [OperationContract(IsOneWay = true)]
        void SubmitResults(List<MonitorTaskResult> results);
    }
}
