/*
 * Groups the monitor records fed by one query under a primary monitor ID, together with the
 * connection type, server, database, login and SQL text needed to run it.
 */
#region Using Statements

using System;
using System.Collections.Generic;

#endregion

namespace AgentDataContracts {
  /// <summary>
  /// Monitors that collect data from a query connection
  /// </summary>
  [Serializable]
  public class ExecuteQueryMonitor {
    public int PrimaryMonitorID { get; set; }
    /// <summary>
    /// Null until assigned, because the class has no constructor that creates the list.
    /// </summary>
    public List<MonitorRecord> Monitors { get; set; }
    public short DataConnectionTypeID { get; set; }
    public string SQLStatement { get; set; }
    public string ServerAddress { get; set; }
    public string DatabaseName { get; set; }
    public string UserID { get; set; }
    public string Password { get; set; }
  }
}
