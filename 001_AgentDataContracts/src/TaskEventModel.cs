/*
 * Holds one task scheduler event: time, record ID, event name and description, level, task
 * identity, user context, action path and result code. Unlike TaskHistoryModel, it is not marked
 * [Serializable].
 */
using System;

namespace AgentDataContracts
{
  public class TaskEventModel
  {
    public DateTimeOffset TimeStamp { get; set; }
    public Int64 EventRecordID { get; set; }
    public string TaskEventDesc { get; set; }
    public string TaskEventName { get; set; }
    public int Level { get; set; }
    public string TaskIdentity { get; set; }
    public string UserContext { get; set; }
    public string ActionPath { get; set; }
    public string ResultCode { get; set; }
  }
}
