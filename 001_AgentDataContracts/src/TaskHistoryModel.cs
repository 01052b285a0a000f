/*
 * Tracks task runs on a device. TaskHistoryModel keeps the latest event seen for an activity,
 * TaskHistoryInstance summarizes one run's result, times and duration, and TaskHistoryPusher is
 * the compact copy of that summary that ToPusher makes.
 */
using System;


namespace AgentDataContracts
{
  [Serializable]
  public class TaskHistoryModel
  {
    public int DeviceID { get; set; }
    public Guid ActivityId { get; set; }
    public Int64 LastRecordID { get; set; }
    public int Level { get; set; }
    public string ResultCode { get; set; }
    public string LastEventName { get; set; }
    public string LastEventDesc { get; set; }
    public DateTimeOffset StartTime { get; set; }
    public DateTimeOffset StatusTime { get; set; }
    public string TaskIdentity { get; set; }
    public string ActionPath { get; set; }
    public string UserContext { get; set; }
  }

  [Serializable]
  public class TaskHistoryInstance
  {

    public int DeviceID { get; set; }
    public Guid ActivityId { get; set; }
    public string ResultCode { get; set; }
    public DateTimeOffset? StartTime { get; set; }
    public DateTimeOffset? EndTime { get; set; }
    public string Duration { get; set; }
    public long? LastRecordID { get; set; }

    /// <summary>
    /// Copies only ResultCode, StartTime, EndTime and Duration into the short property names.
    /// DeviceID, ActivityId and LastRecordID are left out, and null times pass through unchanged.
    /// </summary>
    public TaskHistoryPusher ToPusher()
    {
      return new TaskHistoryPusher() { Rc = ResultCode, St = StartTime, Et = EndTime, Dur = Duration };
    }
  }

  [Serializable]
  public class TaskHistoryPusher
  {
    public string Rc { get; set; }
    public DateTimeOffset? St { get; set; }
    public DateTimeOffset? Et { get; set; }
    public string Dur { get; set; }
  }

}
