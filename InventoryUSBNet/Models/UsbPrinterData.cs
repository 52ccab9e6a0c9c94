/*
 * Holds the printer snapshot that InventoryUsb.GetPrivateInformation deserializes from native JSON
 * with Newtonsoft, matching JSON keys to these property names. Capability flags are booleans, and
 * the counter and supply lists hold one entry per reading.
 */
using System.Collections.Generic;
using InventoryUSBNet.PrinterPrivateInformation.Native;

namespace InventoryUSBNet.Models
{
    public class UsbPrinterData
    {
        public bool IsColor { get; set; }
        public bool IsCopier { get; set; }
        public bool IsDuplex { get; set; }
        public bool IsFax { get; set; }
        public bool IsScan { get; set; }
        public bool IsLargeMedia { get; set; }
        public string Firmware { get; set; }
        public string Manufacturer { get; set; }
        public string Model { get; set; }
        public string PortName { get; set; }
        public string QueueName { get; set; }
        public string SerialNumber { get; set; }
        public List<Counter> Counters { get; set; }
        public List<Supply> Supplies { get; set; }
    }
}
