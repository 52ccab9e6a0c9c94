/*
 * Wraps calls into the native InventoryUSB.dll behind IInventoryUsb. The full printer query comes
 * back as a JSON string and is deserialized into UsbPrinterData. Each single-value lookup passes
 * an empty string by ref and returns the filled value only when the native call reports success.
 */
using System;
using System.Runtime.InteropServices;
using InventoryUSBNet.Models;
using InventoryUSBNet.PrinterPrivateInformation.Native;
using Newtonsoft.Json;

namespace InventoryUSBNet
{
    public class InventoryUsb : IInventoryUsb
    {
        public UsbPrinterData GetPrivateInformation(
            string manufacturerName,
            string modelName,
            string devicePath)
        {
            try
            {
                string jsonResult = PrivateInformationNative.NDDUSB_GetPrivateInformationJson(
                    manufacturerName,
                    modelName,
                    devicePath);
                
                return JsonConvert.DeserializeObject<UsbPrinterData>(jsonResult);
            }
            catch (SEHException)
            {
                // A structured exception raised inside native code arrives as SEHException, so the
                // native side's last error text is fetched and rethrown as a plain Exception.
                var errorMsg = PrivateInformationNative.NDDUSB_LastException();
                throw new Exception(errorMsg);
            }   
        }

        public string GetManufacturer(string devicePath)
        {
            var manufacturer = "";
            // On a false result the output is dropped and string.Empty returned, so failure and an
            // empty value look alike.
            return PrivateInformationNative.NDDUSB_GetManufacturer(devicePath, ref manufacturer) ? manufacturer : string.Empty;
        }

        public string GetModel(string devicePath)
        {
            var model = "";
            return PrivateInformationNative.NDDUSB_GetModel(devicePath, ref model) ? model : string.Empty;
        }

        public string GetQueueName(string devicePath)
        {
            var queueName = "";
            return PrivateInformationNative.NDDUSB_GetQueueName(devicePath, ref queueName) ? queueName : string.Empty;
        }

    }
}
