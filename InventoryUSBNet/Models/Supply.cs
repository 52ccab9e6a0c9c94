/*
 * Plain data class for one supply reading, such as colour, capacity, part and serial numbers and
 * fill percent, all held as strings.
 */
namespace InventoryUSBNet.Models
{
    public class Supply
    {
        public string DateTimeRead { get; set; }
        public string ColorType { get; set; }
        public string MaxCapacity { get; set; }
        public string ModelName { get; set; }
        public string PartNumber { get; set; }
        public string SerialNumber { get; set; }
        public string StatusPercent { get; set; }
        public string Type { get; set; }
    }
}
