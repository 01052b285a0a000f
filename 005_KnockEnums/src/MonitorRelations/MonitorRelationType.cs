namespace Knock.Enums.MonitorRelations
{
    /// <summary>
    /// The monitor relation type.
    /// </summary>
    public enum MonitorRelationType
    {
        /// <summary>
        /// No relation type.
        /// </summary>
        None = 0,
        /// <summary>
        /// A client device type.
        /// </summary>
        ClientDevice = 1,
        /// <summary>
        /// A client device application type.
        /// </summary>
        ClientDeviceApplication = 2,
        /// <summary>
        /// A monitor type not client device or client device application.
        /// </summary>
        OtherMonitorTypes = 3,
        /// <summary>
        /// Client device - on second look.
        /// </summary>
        ClientDevice_Secondary = 4,
        /// <summary>
        /// Client device application - on second look.
        /// </summary>
        ClientDeviceApplication_Secondary = 5
    }
}
