/*
 * Summarises one log folder of a device application: its file count, the oldest and newest file
 * times, and the newest file's name.
 */
using System;

namespace Monitors.DAL
{
    public class ClientDeviceApplicationLogLocation
    {
        public int ClientDeviceApplicationLogLocationID { get; set; }
        public int ClientDeviceApplicationID { get; set; }
        public int ClientDeviceID { get; set; }
        public string LogFolderPath { get; set; }
        /// <summary>
        /// A short, so counts above 32767 cannot be stored.
        /// </summary>
        public short LogFileCount { get; set; }
        public DateTime? OldestLogFile { get; set; }
        public DateTime? NewestLogFile { get; set; }
        public string NewestLogFileName { get; set; }
    }
}
