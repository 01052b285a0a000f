/*
 * Serializable credential record for a client, with title, note, EncUserName and EncPassword
 * strings and a record status.
 */
using System;

namespace AgentDataContracts
{
    [Serializable]
    public class ClientDeviceAuthModel
    {
		public Int32 ClientDeviceAuthId { get; set; }
		public Int32 ClientID { get; set; }
		public String Title { get; set; }
		public String Note { get; set; }
		public String EncUserName { get; set; }
		public String EncPassword { get; set; }
		public Int32 RecordStatus { get; set; }
    }
}
