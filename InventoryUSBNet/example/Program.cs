/*
 * Prints a printer's inventory for the one device path given: manufacturer and model, queue name,
 * page count, configuration, and private information as indented JSON.
 */
using System;
using InventoryUSBNet;
using InventoryUSBNet.PjlCommunication;
using Newtonsoft.Json;

namespace InventoryUSBNet.Example
{
    // Reads a printer through InventoryUSBNet: dotnet run --project InventoryUSBNet/example -- DEVICE_PATH
    public static class Program
    {
        public static void Main(string[] args)
        {
            // A wrong argument count only prints the usage and returns, so the exit code stays 0.
            if (args.Length != 1)
            {
                Console.Error.WriteLine("Usage: InventoryUSBNet.Example DEVICE_PATH");
                return;
            }

            var devicePath = args[0];
            var inventory = new InventoryUsb();
            var pjl = new PjlRequest();
            // Manufacturer and model are read once, printed, and passed again to
            // GetPrivateInformation.
            var manufacturer = inventory.GetManufacturer(devicePath);
            var model = inventory.GetModel(devicePath);

            Console.WriteLine("Manufacturer: " + manufacturer);
            Console.WriteLine("Model: " + model);
            Console.WriteLine("Queue name: " + inventory.GetQueueName(devicePath));
            Console.WriteLine("Page count: " + pjl.InfoPageCount(devicePath));
            Console.WriteLine("Config: " + pjl.InfoConfig(devicePath));
            Console.WriteLine("Private information: " + JsonConvert.SerializeObject(inventory.GetPrivateInformation(manufacturer, model, devicePath), Formatting.Indented));
        }
    }
}
