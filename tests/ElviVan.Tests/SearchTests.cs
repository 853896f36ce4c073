/*
 * Tests Factory.I.SearchPrinter for each interface type, and Function.IFUNC.SearchPrinter by
 * port-name prefix. Each test first seeds the registry keys a Windows host would hold for serial
 * and parallel ports, USB vendor class devices, USB print queues and paired Bluetooth devices,
 * plus a virtual printer for LAN broadcast. The constructor clears the seeded registry trees, so
 * each test sees only its own devices. Every seed group includes an entry the search must leave
 * out: a USB serial adapter, a PDF print queue and a headset. The last tests open USB vendor class
 * and LAN ports to check where firmware information comes from.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MivaDex.ElviVan;
using Xunit;

namespace ElviVan.Tests
{
    public class SearchTests
    {
        private const string UsbEnum = @"SYSTEM\CurrentControlSet\Enum\USB\";
        private const string Printers = @"SYSTEM\CurrentControlSet\Control\Print\Printers\";
        /// <summary>
        /// Key under which paired Bluetooth serial links appear; the device address is embedded in
        /// each instance key name.
        /// </summary>
        private const string BluetoothEnum = @"SYSTEM\CurrentControlSet\Enum\BTHENUM\{00001101-0000-1000-8000-00805f9b34fb}_LOCALMFG&000f\";
        private const string BluetoothDevices = @"SYSTEM\CurrentControlSet\Services\BTHPORT\Parameters\Devices\";

        public SearchTests()
        {
            TestHost.ClearRegistry();
        }

        private static List<string> Names(IEnumerable ports)
        {
            // Port names are sorted so assertions do not depend on search order. Cast throws if
            // any returned item is not a PortInfo.
            return ports.Cast<PortInfo>().Select(port => port.PortName).OrderBy(name => name).ToList();
        }

        private static void SeedSerialPorts()
        {
            // The value name is the device path; the data holds the COM name that the search
            // returns.
            TestHost.SetValue(@"HARDWARE\DEVICEMAP\SERIALCOMM", @"\Device\Serial0", "COM1");
            TestHost.SetValue(@"HARDWARE\DEVICEMAP\SERIALCOMM", @"\Device\Serial1", "COM2");
        }

        private static void SeedParallelPorts()
        {
            // The data carries a \DosDevices\ prefix, which the search strips to return LPT1 and
            // LPT2.
            TestHost.SetValue(@"HARDWARE\DEVICEMAP\PARALLEL PORTS", @"\Device\Parallel0", @"\DosDevices\LPT1");
            TestHost.SetValue(@"HARDWARE\DEVICEMAP\PARALLEL PORTS", @"\Device\Parallel1", @"\DosDevices\LPT2");
        }

        private static void SeedVendorClassDevice(string serial, string comPort, string description, string productName)
        {
            // The instance key name holds the serial number, LocationInformation holds the model
            // name, and Device Parameters holds the COM port that follows "USBVEN:".
            string instance = UsbEnum + @"VID_0519&PID_0003\" + serial;
            TestHost.SetValue(instance, "DeviceDesc", description);
            TestHost.SetValue(instance, "FriendlyName", description + " (" + comPort + ")");
            TestHost.SetValue(instance, "LocationInformation", productName);
            TestHost.SetValue(instance + @"\Device Parameters", "PortName", comPort);
        }

        private static void SeedVendorClassDevices()
        {
            SeedVendorClassDevice("11111", "COM3", "SMJ USB Device", "TSP143 (STR_T-001)");
            SeedVendorClassDevice("22222", "COM4", "SMJ USB Device", "TSP654");
            SeedVendorClassDevice("33333", "COM9", "USB Serial Port", "FT232R");
        }

        internal static void SeedPrintQueue(string name, string driver, string port, string serial, string parentIdPrefix)
        {
            TestHost.SetValue(Printers + name, "Name", name);
            TestHost.SetValue(Printers + name, "Printer Driver", driver);
            TestHost.SetValue(Printers + name, "Port", port);
            // The parent-id prefix appears in both the queue's device instance id and the USB
            // device keyed by serial. It is the only value these two seeds share, so the search
            // must join on it to report serial 5002 for Kitchen.
            TestHost.SetValue(Printers + name + @"\PnPData", "DeviceInstanceId", @"USBPRINT\STAR\" + parentIdPrefix + "&" + port);
            TestHost.SetValue(UsbEnum + @"VID_0519&PID_0033\" + serial, "ParentIdPrefix", parentIdPrefix);
        }

        private static void SeedPrintQueues()
        {
            SeedPrintQueue("Star TSP100 Cutter (TSP143)", "Star TSP100 Cutter (TSP143)", "USB001", "5001", "7&1a&0");
            SeedPrintQueue("Kitchen", "Star TSP650II Cutter (TSP654II)", "USB002", "5002", "7&2b&0");
            // This queue has no USB port, and the search leaves it out.
            SeedPrintQueue("Microsoft Print to PDF", "Microsoft Print To PDF", "PORTPROMPT:", "5003", "7&3c&0");
        }

        private static void SeedBluetoothDevice(string address, string comPort, object name)
        {
            // The COM port sits in parentheses inside FriendlyName, and the address is taken from
            // the instance key name.
            TestHost.SetValue(BluetoothEnum + "7&11111111&0&" + address + "_C00000000", "FriendlyName", "Standard Serial over Bluetooth link (" + comPort + ")");
            TestHost.SetValue(BluetoothDevices + address, "Name", name);
        }

        private static void SeedBluetoothDevices()
        {
            // This name is stored as ASCII bytes padded with NULs, yet is reported as "Star
            // Micronics", so trailing NULs are dropped. The other two names are plain strings.
            SeedBluetoothDevice("0012F3010203", "COM5", Encoding.ASCII.GetBytes("Star Micronics\0\0"));
            SeedBluetoothDevice("00150E040506", "COM6", "SM-L200");
            SeedBluetoothDevice("AABBCC070809", "COM7", "Headset");
        }

        [Fact]
        public void SearchesSerialPorts()
        {
            SeedSerialPorts();
            Assert.Equal(new[] { "COM1", "COM2" }, Names(Factory.I.SearchPrinter(PrinterInterfaceType.Serial)));
        }

        [Fact]
        public void SearchesParallelPorts()
        {
            SeedParallelPorts();
            Assert.Equal(new[] { "LPT1", "LPT2" }, Names(Factory.I.SearchPrinter(PrinterInterfaceType.Parallel)));
        }

        [Fact]
        public void SearchesUsbVendorClassPortsWithModelAndSerial()
        {
            SeedVendorClassDevices();
            List<PortInfo> ports = Factory.I.SearchPrinter(PrinterInterfaceType.USBVendorClass).OrderBy(port => port.PortName).ToList();
            // COM9, described as "USB Serial Port", is left out even though it shares the vendor
            // and product path.
            Assert.Equal(new[] { "USBVEN:COM3", "USBVEN:COM4" }, ports.Select(port => port.PortName));
            Assert.Equal(new[] { "TSP143 (STR_T-001)", "TSP654" }, ports.Select(port => port.ModelName));
            Assert.Equal(new[] { "11111", "22222" }, ports.Select(port => port.USBSerialNumber));
        }

        [Fact]
        public void SearchesStarUsbPrintQueuesOnly()
        {
            SeedPrintQueues();
            List<PortInfo> ports = Factory.I.SearchPrinter(PrinterInterfaceType.USBPrinterClass).OrderBy(port => port.PortName).ToList();
            // Model names come from the driver name, and serials come from the parent-id join.
            Assert.Equal(new[] { "USBPRN:Kitchen", "USBPRN:Star TSP100 Cutter (TSP143)" }, ports.Select(port => port.PortName));
            Assert.Equal(new[] { "Star TSP650II Cutter (TSP654II)", "Star TSP100 Cutter (TSP143)" }, ports.Select(port => port.ModelName));
            Assert.Equal(new[] { "5002", "5001" }, ports.Select(port => port.USBSerialNumber));
        }

        [Fact]
        public void SearchesPairedStarBluetoothPorts()
        {
            SeedBluetoothDevices();
            List<PortInfo> ports = Factory.I.SearchPrinter(PrinterInterfaceType.Bluetooth).OrderBy(port => port.PortName).ToList();
            Assert.Equal(new[] { "BT:COM5", "BT:COM6" }, ports.Select(port => port.PortName));
            // The 12-digit address is returned as a colon-separated MAC address.
            Assert.Equal(new[] { "00:12:F3:01:02:03", "00:15:0E:04:05:06" }, ports.Select(port => port.MacAddress));
            Assert.Equal(new[] { "Star Micronics", "SM-L200" }, ports.Select(port => port.ModelName));
        }

        [Fact]
        public void SearchesLanPrintersByBroadcast()
        {
            using (TestHost.StartPrinter(configure: printer => { printer.IpAddress = "10.200.0.1"; printer.Model = "TSP654"; }))
            {
                // No device flag is passed, and exactly one broadcast reply is expected.
                PortInfo port = Assert.Single(Factory.I.SearchPrinter(PrinterInterfaceType.Ethernet));
                Assert.Equal("TCP:10.200.0.1", port.PortName);
                Assert.Equal("00:11:62:0A:0B:0C", port.MacAddress);
                Assert.Equal("TSP654", port.ModelName);
            }
        }

        [Fact]
        public void SearchesByTargetString()
        {
            SeedSerialPorts();
            SeedParallelPorts();
            SeedVendorClassDevices();
            SeedPrintQueues();
            SeedBluetoothDevices();
            using (TestHost.StartPrinter(configure: printer => printer.IpAddress = "10.200.0.1"))
            {
                // The lowercase "usb:" prefix returns both USB kinds, print queues and vendor
                // class ports.
                Assert.Equal(new[] { "USBPRN:Kitchen", "USBPRN:Star TSP100 Cutter (TSP143)", "USBVEN:COM3", "USBVEN:COM4" }, Names(Function.IFUNC.SearchPrinter("usb:")));
                Assert.Equal(new[] { "TCP:10.200.0.1" }, Names(Function.IFUNC.SearchPrinter("TCP:")));
                Assert.Equal(new[] { "BT:COM5", "BT:COM6" }, Names(Function.IFUNC.SearchPrinter("BT:")));
                // An empty target returns every interface's results together.
                Assert.Equal(new[] { "BT:COM5", "BT:COM6", "COM1", "COM2", "LPT1", "LPT2", "TCP:10.200.0.1", "USBPRN:Kitchen", "USBPRN:Star TSP100 Cutter (TSP143)", "USBVEN:COM3", "USBVEN:COM4" },
                    Names(Function.IFUNC.SearchPrinter("")));
            }
        }

        [Fact]
        public void UsbVendorClassFirmwareComesFromTheModelLookup()
        {
            SeedVendorClassDevices();
            using (TestHost.StartPrinter(device: true))
            {
                // A COM name, a serial number and an empty suffix all resolve to the COM3 device,
                // and each yields the same ModelName.
                foreach (string portName in new[] { "USBVEN:COM3", "USBVEN:11111", "USBVEN:" })
                {
                    IPort port = Factory.I.GetPort(portName, "", 3000);
                    Assert.Equal("TSP100", port.GetFirmwareInformation()["ModelName"]);
                    Factory.I.ReleasePort(port);
                }
                IPort other = Factory.I.GetPort("USBVEN:COM4", "", 3000);
                // COM4 yields a different model, so the result depends on which device was opened.
                Assert.Equal("TSP143", other.GetFirmwareInformation()["ModelName"]);
                Factory.I.ReleasePort(other);
            }
        }

        [Theory]
        [InlineData("SAC10", "2.1")]
        [InlineData("TSP143 (STR_T-001)", "")]
        public void LanFirmwareComesFromTheDiscoveryReply(string model, string expectedVersion)
        {
            using (TestHost.StartPrinter(configure: printer => { printer.Model = model; printer.DeviceName = "Shop Printer"; printer.Firmware = "2.1"; }))
            {
                IPort port = Factory.I.GetPort("TCP:127.0.0.1", "", 3000);
                Dictionary<string, string> firmware = port.GetFirmwareInformation();
                Factory.I.ReleasePort(port);
                // ModelName comes from the printer's DeviceName, not its Model. The version is
                // only filled in for the SAC10 row.
                Assert.Equal("Shop Printer", firmware["ModelName"]);
                Assert.Equal(expectedVersion, firmware["FirmwareVersion"]);
            }
        }
    }
}
