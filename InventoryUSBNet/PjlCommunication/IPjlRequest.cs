namespace InventoryUSBNet.PjlCommunication
{
    /// <summary>
    /// PJL queries by USB device path; results come back as raw strings.
    /// </summary>
    public interface IPjlRequest
    {
        /// <summary>
        /// Retrieves the page count of the device
        /// </summary>
        string InfoPageCount(string devicePath);

        /// <summary>
        /// Retrieves the device config data
        /// </summary>
        string InfoConfig(string devicePath);
    }
}
