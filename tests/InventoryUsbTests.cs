/*
 * Tests USB printer inventory and PJL queries by passing text files as device paths. Device writes
 * a sectioned file into a per-instance temporary folder. Its sections, such as [DEVICEID],
 * [QUEUE], [INFO PAGECOUNT], [INFO CONFIG] and [SUPPLIES], hold what the code under test reads for
 * each query. Dispose removes the folder.
 */
using InventoryUSBNet;
using InventoryUSBNet.PjlCommunication;

namespace Tests;

public class InventoryUsbTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;

    private string Device(string text)
    {
        var path = Path.Combine(_folder, Guid.NewGuid() + ".txt");
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Uses the long device-id keys MANUFACTURER and MODEL and a CRLF-separated page count answer.
    /// The supply line holds semicolon-separated fields, one of them empty.
    /// </summary>
    private string Kyocera() => Device("[DEVICEID]\nMANUFACTURER:Kyocera;COMMAND SET:PJL;MODEL:ECOSYS P2040dn;SN:VCF9X00001;\n[QUEUE]\nKyocera_P2040\n[INFO PAGECOUNT]\n@PJL INFO PAGECOUNT\r\n951\r\n[SUPPLIES]\nToner;Black;TK-1160;1T02RY0NL0;;7200;80\n");

    /// <summary>
    /// A path that does not exist: the getters return empty strings and GetPrivateInformation
    /// returns null.
    /// </summary>
    private readonly string _missing = "/nonexistent/usb/lp0";

    [Fact]
    public void Identifies_a_printer_from_its_device_id_in_short_or_long_keys()
    {
        var inventory = new InventoryUsb();
        // Uses the short keys MFG and MDL, which must give the same results as the long ones.
        var brother = Device("[DEVICEID]\nMFG:Brother;CMD:PJL,PCL;MDL:HL-L2350DW;CLS:PRINTER;\n[QUEUE]\nBrother_HL\n");

        Assert.Equal(["Brother", "HL-L2350DW", "Brother_HL"], new[] { inventory.GetManufacturer(brother), inventory.GetModel(brother), inventory.GetQueueName(brother) });
        Assert.Equal(["Kyocera", "ECOSYS P2040dn", "Kyocera_P2040"], new[] { inventory.GetManufacturer(Kyocera()), inventory.GetModel(Kyocera()), inventory.GetQueueName(Kyocera()) });
        Assert.Equal(["", "", ""], new[] { inventory.GetManufacturer(_missing), inventory.GetModel(_missing), inventory.GetQueueName(_missing) });
    }

    [Fact]
    public void Pjl_queries_answer_what_the_printer_answers()
    {
        var pjl = new PjlRequest();
        var withConfig = Device("[INFO PAGECOUNT]\n@PJL INFO PAGECOUNT\nPAGECOUNT=42\n[INFO CONFIG]\n@PJL INFO CONFIG\nDUPLEX\n");

        Assert.Equal("@PJL INFO PAGECOUNT\nPAGECOUNT=42", pjl.InfoPageCount(withConfig));
        Assert.Equal("@PJL INFO CONFIG\nDUPLEX", pjl.InfoConfig(withConfig));
        // The answer comes back exactly as stored, CRLF included.
        Assert.Equal("@PJL INFO PAGECOUNT\r\n951", pjl.InfoPageCount(Kyocera()));
        // The Kyocera file has no INFO CONFIG section, so the answer is empty.
        Assert.Equal("", pjl.InfoConfig(Kyocera()));
        Assert.Equal("", pjl.InfoPageCount(_missing));
    }

    [Fact]
    public void Private_information_takes_manufacturer_and_model_from_the_caller_and_the_rest_from_the_device()
    {
        var device = Kyocera();
        // The caller's manufacturer and model differ from the device id on purpose, to show that
        // the caller's values win.
        var data = new InventoryUsb().GetPrivateInformation("KYOCERA Document Solutions", "P2040dn", device);

        Assert.Equal(("KYOCERA Document Solutions", "P2040dn", "VCF9X00001", "Kyocera_P2040", device), (data.Manufacturer, data.Model, data.SerialNumber, data.QueueName, data.PortName));
        Assert.Equal("951", Assert.Single(data.Counters).Number);
        var toner = Assert.Single(data.Supplies);
        // From "Toner;Black;TK-1160;1T02RY0NL0;;7200;80", the model name is the third field, the
        // capacity the sixth and the percentage the seventh.
        Assert.Equal(("TK-1160", "7200", "80"), (toner.ModelName, toner.MaxCapacity, toner.StatusPercent));
        // The Kyocera file has no INFO CONFIG answer, and both color and duplex come out false.
        Assert.False(data.IsColor);
        Assert.False(data.IsDuplex);
        Assert.Null(new InventoryUsb().GetPrivateInformation("Kyocera", "P2040dn", _missing));
    }

    public void Dispose() => Directory.Delete(_folder, true);
}
