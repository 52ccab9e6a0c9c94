/*
 * Plain data class for one counter reading; every value, including counts and read time, is a
 * string.
 */
namespace InventoryUSBNet.Models
{
    public class Counter
    {
        public string DateTimeRead { get; set; }
        public string Type { get; set; }
        public string Number { get; set; }
        public string NumberBlack { get; set; }
        public string NumberColor { get; set; }
    }
}
