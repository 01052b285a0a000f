/*
 * Holds one drive's free and used space percentages, free megabytes, timing, throughput and queue
 * counters, and total size, all as unsigned integers that cannot be negative. SizeGB derives a
 * decimal figure from Size on each read.
 */
using System;

namespace AgentDataContracts
{
  [Serializable]
  public class DiskInfo
  {
    #region Disk Details
    public string DriveLetter { get; set; }
    public UInt32 PercentFreeSpace { get; set; }
    public UInt32 PercentUsedSpace { get; set; }
    public UInt32 FreeMegabytes { get; set; }
    public UInt64 PercentDiskTime { get; set; }
    public UInt64 PercentDiskReadTime { get; set; }
    public UInt64 PercentDiskWriteTime { get; set; }
    public UInt64 DiskWriteBytesPersec { get; set; }
    public UInt64 DiskReadBytesPersec { get; set; }
    public UInt64 AvgDiskQueueLength { get; set; }
    public UInt64 AvgDiskReadQueueLength { get; set; }
    public UInt64 AvgDiskWriteQueueLength { get; set; }
    public UInt32 DiskReadsPersec { get; set; }
    public UInt32 DiskWritesPersec { get; set; }
    public UInt64 PercentIdleTime { get; set; }
    public UInt64 Size { get; set; }

    #endregion

    #region Helper Methods

    /// <summary>
    /// Size in GB
    /// </summary>
    public decimal SizeGB
    {
      // The cast to decimal comes before the divisions, so nothing is truncated: a Size of
      // 1610612736 gives 1.5, and 536870912000 gives 500.
      get { return (decimal)Size / 1024 / 1024 / 1024; }
    }
    #endregion
  }
}
