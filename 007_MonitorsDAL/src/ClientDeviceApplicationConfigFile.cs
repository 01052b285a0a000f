/*
 * Records one config file of a device application: both owner IDs, the path, the file name and the
 * modification time.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;

namespace Monitors.DAL
{
    public class ClientDeviceApplicationConfigFile
    {
        public int ClientDeviceApplicationConfigFileID { get; set; }
        public int ClientDeviceApplicationID { get; set; }
        public int ClientDeviceID { get; set; }
        public string PhysicalLocationPath { get; set; }
        /// <summary>
        /// Non-nullable, so an unset value reads as DateTime.MinValue rather than null.
        /// </summary>
        public DateTime LastModified { get; set; }
        public string FileName { get; set; }
    }
}
