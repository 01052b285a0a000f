/*
 * Holds one event log record, with its log, source, IDs, level, type, category and message text,
 * tagged with the device and client it came from and a 64-bit row ID.
 */
using System;

namespace AgentDataContracts
{
  [Serializable]
  public class EventLogEntryModel
  {
    public string LogName { get; set; }
    public string Source { get; set; }
    public Int64 EventID { get; set; }
    public Int64 EventRecordID { get; set; }
    public int LogEntryType { get; set; }
    public int EventLevel { get; set; }
    public string EventType { get; set; }
    public string Category { get; set; }
    public string Message { get; set; }
    public string[] ShortMessage { get; set; }
    /// <summary>
    /// DateTimeOffset keeps the offset of the generating machine along with the time.
    /// </summary>
    public DateTimeOffset TimeGenerated { get; set; }
    public int DeviceID { get; set; }
    public int ClientID { get; set; }
    public long ClientDeviceEventLogID { get; set; }
  }
}
