using InventoryUSBNet.Models;

namespace InventoryUSBNet
{
    /// <summary>
    /// Printer queries keyed by a USB device path. In InventoryUsb, the string getters return an
    /// empty string when the native lookup reports failure.
    /// </summary>
    public interface IInventoryUsb
    {
        /// <summary>
        /// Returns basic collected information associated with an USB port device
        /// </summary>
        UsbPrinterData GetPrivateInformation(
                    string manufacturerName,
                    string modelName,
                    string devicePath);

        /// <summary>
        /// Returns the device's manufacturer
        /// 
        /// e.g.: Brother, Kyocera, Konica, Lexmark
        /// </summary>
        string GetManufacturer(string devicePath);

        /// <summary>
        /// Returns the device's model
        /// </summary>
        string GetModel(string devicePath);

        /// <summary>
        /// Returns the device's queue name
        /// </summary>
        string GetQueueName(string devicePath);
    }
}
