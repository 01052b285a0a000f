/*
 * Describes one task on a device: its name, state, last and next run times, last result code,
 * creator process, path and identity, plus the same app monitoring fields as ClientDeviceService.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Monitors.DAL
{
    public class ClientDeviceTask
    {
        public int ClientDeviceTaskID { get; set; }

        public string Name { get; set; }

        public string State { get; set; }

        /// <summary>
        /// Both run times are nullable and stay null until set.
        /// </summary>
        public DateTime? LastRun { get; set; }

        public DateTime? NextRun { get; set; }

        public int? LastTaskResult { get; set; }

        public int? CreatorProcessID { get; set; }

        public string path { get; set; }

        public string TaskIdentity { get; set; }

        public short? AppTypeID { get; set; }
        public string AppMonitorProfiles { get; set; }
        public string EnvironmentSetting { get; set; }
        public string OverrideDisplayName { get; set; }
    }
}
