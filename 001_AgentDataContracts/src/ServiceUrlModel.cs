using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace AgentDataContracts
{
    [DataContract]
    [Serializable]
    public class ServiceUrlModel
    {
        #region basic service url members

        [DataMember]
        public int ServiceUrlID { get; set; }
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public string Url { get; set; }
        /// <summary>
        /// These members lack DataMember, so a data contract round trip drops them and the receiver
        /// sees defaults such as 0 or null.
        /// </summary>
        public int DatacenterLocationID { get; set; }
        public int UrlID { get; set; }
        public string ServiceURLGroup { get; set; }
        public int ClientCount { get; set; }
        public int RecordStatus { get; set; }
        public bool? AutoProvision { get; set; }

        #endregion

        #region For ComboBox list and checkbox

        /// <summary>
        /// For the ComboBox. It is not meant to be serialized but I did not mark it as NonSerialized because this model can be used to send data back to the service
        /// </summary>
        public List<RecordStatusModel> RecordStatuses { get; set; }

        /// <summary>
        /// For the combobox. It is not meant to be serialized but I did not mark it as NonSerialized because this model can be used to send data back to the service
        /// </summary>
        public List<DatacenterLocationModel> DataCenters { get; set; }

        /// <summary>
        /// for Run a web check every X minutes.
        /// </summary>
        [DataMember]
        public short? ServiceUrlTypeID { get; set; }

        /// <summary>
        /// For the Checkbox
        /// </summary>
        public bool IsActive
        {
            // Only status 1 counts as active; 2 and any other value read as inactive.
            get
            {
                if (RecordStatus == 1)
                {
                    return true;
                }

                return false;
            }
            set
            {
                // Writing true stores 1 and false stores 2, so setting IsActive replaces any other
                // status value.
                var recordStatus = value ? 1 : 2;
                RecordStatus = (short)recordStatus;
            }
        }

        /// <summary>
        /// Returns "Checked" only when RecordStatus is 1, otherwise an empty string, matching
        /// IsActive.
        /// </summary>
        public string ActiveChecked     // allow for checked in box in list display
        {
            get
            {
                if (RecordStatus != 1)
                {
                    return "";
                }

                return "Checked";
            }
        }

        #endregion
    }

    public class ServiceUrlListModel
    {
        public List<ServiceUrlModel> ServiceUrlModels { get; set; }
    }
}
