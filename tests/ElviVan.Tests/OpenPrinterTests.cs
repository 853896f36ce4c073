/*
 * Checks how PrinterPort.OpenPrinter chooses a printer when given an empty port name. Each test
 * seeds Star USB print queues in the test registry, an appSettings file beside the library, or
 * both, then starts a virtual printer and compares the port name that was opened. The constructor
 * clears both the registry and that file, so seeded queues and saved addresses never carry over
 * between tests. After a successful open the file holds the printer's addresses; a failed open
 * throws "Fail to getPort." and leaves no port held.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using MivaDex.ElviVan;
using Xunit;

namespace ElviVan.Tests
{
    public class OpenPrinterTests
    {
        /// <summary>
        /// OpenPrinter reads saved addresses from this path and writes them back to it: the library
        /// assembly's location plus ".config".
        /// </summary>
        private static readonly string ConfigFile = typeof(Factory).Assembly.Location + ".config";

        public OpenPrinterTests()
        {
            TestHost.ClearRegistry();
            File.Delete(ConfigFile);
        }

        private static void SaveConfig(string key, string value)
        {
            // Writes a complete file holding a single entry, replacing any earlier one.
            new XDocument(new XElement("configuration", new XElement("appSettings",
                new XElement("add", new XAttribute("key", key), new XAttribute("value", value))))).Save(ConfigFile);
        }

        private static Dictionary<string, string> LoadConfig()
        {
            // ToDictionary throws if the file contains the same key twice.
            return XDocument.Load(ConfigFile).Descendants("add").ToDictionary(add => (string)add.Attribute("key"), add => (string)add.Attribute("value"));
        }

        /// <summary>
        /// The port is released before its name is returned, so later GetPort calls in the same
        /// test start from a closed port.
        /// </summary>
        private static string OpenPrinterName()
        {
            IPort port = PrinterPort.OpenPrinter("", 3000);
            Factory.I.ReleasePort(port);
            return port.PortName;
        }

        [Fact]
        public void OpensTheOnlyUsbPrinterAndSavesItsAddresses()
        {
            SearchTests.SeedPrintQueue("Star TSP100 Cutter (TSP143)", "Star TSP100 Cutter (TSP143)", "USB001", "5001", "7&1a&0");
            using (TestHost.StartPrinter(true))
            {
                // With one Star USB queue and no saved file, that queue is opened under its queue
                // name.
                Assert.Equal("USBPRN:Star TSP100 Cutter (TSP143)", OpenPrinterName());
            }
            // The file is read after the virtual printer has been disposed, so these addresses
            // were written during the open.
            Dictionary<string, string> saved = LoadConfig();
            Assert.Equal("00:11:62:0A:0B:0C", saved["MacAddress"]);
            Assert.Equal("0012F3010203", saved["BluetoothAddress"]);
            Assert.Equal("1234567", saved["USBSerialNumber"]);
            Assert.Equal("00:11:62:0D:0E:0F", saved["WLanMacAddress"]);
        }

        [Fact]
        public void OpensTheUsbPrinterWithTheSavedSerialNumber()
        {
            SearchTests.SeedPrintQueue("Star TSP100 Cutter (TSP143)", "Star TSP100 Cutter (TSP143)", "USB001", "5001", "7&1a&0");
            SearchTests.SeedPrintQueue("Kitchen", "Star TSP650II Cutter (TSP654II)", "USB002", "5002", "7&2b&0");
            // Serial 5002 is the one seeded for the Kitchen queue, so the saved serial wins over
            // the first queue.
            SaveConfig("USBSerialNumber", "5002");
            using (TestHost.StartPrinter(true))
            {
                Assert.Equal("USBPRN:Kitchen", OpenPrinterName());
            }
        }

        [Fact]
        public void OpensTheSavedBluetoothAddressWithoutUsbPrinters()
        {
            // With no USB queues present, the saved Bluetooth address becomes the port name
            // directly after "BT:".
            SaveConfig("BluetoothAddress", "0012F3010203");
            using (TestHost.StartPrinter(true))
            {
                Assert.Equal("BT:0012F3010203", OpenPrinterName());
            }
        }

        [Fact]
        public void FindsTheSavedMacAddressOnTheLan()
        {
            SaveConfig("MacAddress", "00:11:62:0A:0B:0C");
            // The saved MAC matches the one the virtual printer reports (see the first test), so
            // the LAN search resolves it to the configured IP address.
            using (TestHost.StartPrinter(configure: printer => printer.IpAddress = "10.200.0.1"))
            {
                Assert.Equal("TCP:10.200.0.1", OpenPrinterName());
            }
        }

        [Fact]
        public void FailsWhenNoPrinterIsFound()
        {
            // This first call runs with no printer, no queue and no saved file.
            Assert.Equal("Fail to getPort.", Assert.Throws<PortException>(() => PrinterPort.OpenPrinter("", 3000)).Message);
            SearchTests.SeedPrintQueue("Kitchen", "Star TSP650II Cutter (TSP654II)", "USB002", "5002", "7&2b&0");
            using (TestHost.StartPrinter(true))
            {
                // An unrelated Bluetooth port is held open while OpenPrinter fails.
                IPort other = Factory.I.GetPort("BT:COM9", "", 3000);
                Assert.Equal("Fail to getPort.", Assert.Throws<PortException>(() => PrinterPort.OpenPrinter("", 3000)).Message);
                // Opening Kitchen with different settings only succeeds if OpenPrinter left no
                // Kitchen port open.
                Factory.I.ReleasePort(Factory.I.GetPort("USBPRN:Kitchen", "other settings", 3000));
                // The unrelated port still writes its one byte, so the failed search did not close
                // it.
                Assert.Equal(1u, other.WritePort(new byte[] { 0x0a }, 0, 1));
                Factory.I.ReleasePort(other);
            }
        }

        [Fact]
        public void ReleasesThePortOfAPrinterThatDoesNotAnswer()
        {
            SaveConfig("BluetoothAddress", "0012F3010203");
            using (TestHost.StartPrinter(true, printer => printer.AnswersAddressQuery = false))
            {
                Assert.Throws<PortException>(() => PrinterPort.OpenPrinter("", 3000));
                // Succeeding with different settings proves the failed open released the Bluetooth
                // port.
                Factory.I.ReleasePort(Factory.I.GetPort("BT:0012F3010203", "other settings", 3000));
            }
        }
    }
}
