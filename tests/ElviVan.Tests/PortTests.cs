/*
 * Drives IPort instances obtained from Factory.I against a virtual printer on the local host,
 * covering writes, reads, status, checked blocks, firmware queries, reset and port sharing. Each
 * use of a port is bracketed by GetPort and ReleasePort. An open port is shared by name regardless
 * of case, refused to a caller asking for different settings, and unusable once released. Ports
 * opened with "printerutility" settings are the exception: they close only when every GetPort has
 * had a matching release.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using MivaDex.ElviVan;
using Xunit;

namespace ElviVan.Tests
{
    public class PortTests
    {
        /// <summary>
        /// Polls up to 200 times with a 10 ms pause between reads, appending whatever ASCII bytes
        /// arrive. It returns whatever text it has collected even if end never appeared, so the
        /// caller's assertion shows the partial reply.
        /// </summary>
        private static string ReadUntil(IPort port, string end)
        {
            StringBuilder text = new StringBuilder();
            byte[] buffer = new byte[64];
            for (int attempt = 0; attempt < 200 && !text.ToString().Contains(end); attempt++)
            {
                uint count = port.ReadPort(ref buffer, 0, (uint)buffer.Length);
                text.Append(Encoding.ASCII.GetString(buffer, 0, (int)count));
                Thread.Sleep(10);
            }
            return text.ToString();
        }

        [Fact]
        public void OpensWritesReadsAndReleasesAPort()
        {
            using (VirtualPrinter.VirtualPrinter printer = TestHost.StartPrinter())
            {
                IPort port = Factory.I.GetPort("TCP:127.0.0.1", "", 3000);
                byte[] text = Encoding.ASCII.GetBytes("Hello\n");
                Assert.Equal(6u, port.WritePort(text, 0, 6));
                // These query bytes make the virtual printer answer with a reply that ends in a
                // NUL byte, which ReadUntil waits for.
                byte[] query = { 0x1b, 0x23, 0x2a, 0x0a, 0x00 };
                port.WritePort(query, 0, (uint)query.Length);
                Assert.EndsWith("TSP143 Ver1.0\n\0", ReadUntil(port, "\0"));
                Factory.I.ReleasePort(port);
                // The file is read after release and contains only "Hello\n", so the query bytes
                // were not printed as data.
                Assert.Equal("Hello\n", File.ReadAllText(printer.OutputFile));
            }
        }

        [Fact]
        public void ReadsStatusRunsCheckedBlocksAndResets()
        {
            using (VirtualPrinter.VirtualPrinter printer = TestHost.StartPrinter())
            {
                IPort port = Factory.I.GetPort("TCP:127.0.0.1", "", 3000);
                Assert.True(port.GetOnlineStatus());
                StarPrinterStatus status = port.GetParsedStatus();
                Assert.False(status.Offline);
                // The raw status is 9 bytes long.
                Assert.Equal(9, status.RawStatus.Length);
                Assert.False(port.BeginCheckedBlock().Offline);
                Assert.False(port.EndCheckedBlock().Offline);
                // The timeout overloads behave like the parameterless calls while the printer is
                // online.
                Assert.False(port.BeginCheckedBlock(500).Offline);
                Assert.False(port.EndCheckedBlock(500).Offline);
                port.ResetDevice();
                // The reset is counted asynchronously, so the test waits before reading
                // ResetCount.
                Thread.Sleep(200);
                Assert.Equal(1, printer.ResetCount);
                port.HoldPrintTimeout = 2000;
                Assert.Equal(2000, port.HoldPrintTimeout);
                Factory.I.ReleasePort(port);
            }
        }

        [Fact]
        public void AnOfflinePrinterFailsCheckedBlocksUntilItComesBack()
        {
            using (VirtualPrinter.VirtualPrinter printer = TestHost.StartPrinter(configure: p => p.Offline = true))
            {
                IPort port = Factory.I.GetPort("TCP:127.0.0.1", "", 3000);
                // The printer starts offline, so status reports it offline and the checked-block
                // calls throw.
                Assert.False(port.GetOnlineStatus());
                Assert.True(port.GetParsedStatus().Offline);
                Assert.Throws<PortException>(() => port.BeginCheckedBlock());
                port.HoldPrintTimeout = 100;
                Assert.Throws<PortException>(() => port.EndCheckedBlock());
                Assert.Equal("printer is offline.", Assert.Throws<PortException>(() => port.GetFirmwareInformation()).Message);
                // Another thread brings the printer back online after 300 ms.
                // BeginCheckedBlock(3000) keeps waiting long enough to succeed, whereas the call
                // without a timeout failed at once.
                new Thread(() => { Thread.Sleep(300); printer.Offline = false; }).Start();
                Assert.False(port.BeginCheckedBlock(3000).Offline);
                Factory.I.ReleasePort(port);
            }
        }

        [Fact]
        public void ParsedStatusShowsCoverOpenAndPaperEmpty()
        {
            using (TestHost.StartPrinter(configure: p => { p.CoverOpen = true; p.PaperEmpty = true; }))
            {
                IPort port = Factory.I.GetPort("TCP:127.0.0.1", "", 3000);
                StarPrinterStatus status = port.GetParsedStatus();
                Factory.I.ReleasePort(port);
                Assert.True(status.CoverOpen);
                Assert.True(status.ReceiptPaperEmpty);
                // An empty roll does not also set the inner near-empty flag.
                Assert.False(status.ReceiptPaperNearEmptyInner);
            }
        }

        [Theory]
        [InlineData("", "TSP654", "TSP654")]
        [InlineData("escpos", "TSP654", "TSP654")]
        [InlineData("portable;mini", "SM-S210i", "SM-S210i")]
        public void ReadsFirmwareInTheCommandSetOfThePortSettings(string settings, string model, string expectedModel)
        {
            // Passing true places the printer on the device port that BT:COM5 reaches. The
            // expected model equals the configured one for every settings string, including
            // "escpos" and "portable;mini".
            using (TestHost.StartPrinter(true, p => { p.Model = model; p.Firmware = "3.2"; }))
            {
                IPort port = Factory.I.GetPort("BT:COM5", settings, 3000);
                Dictionary<string, string> firmware = port.GetFirmwareInformation();
                Factory.I.ReleasePort(port);
                Assert.Equal(expectedModel, firmware["ModelName"]);
                Assert.Equal("3.2", firmware["FirmwareVersion"]);
            }
        }

        [Fact]
        public void SharesAnOpenPortAndRefusesOtherSettings()
        {
            using (TestHost.StartPrinter())
            {
                IPort port = Factory.I.GetPort("TCP:127.0.0.1", "", 3000);
                // A lowercase scheme finds the same open instance, so port names match regardless
                // of case.
                Assert.Same(port, Factory.I.GetPort("tcp:127.0.0.1", "", 3000));
                PortException refused = Assert.Throws<PortException>(() => Factory.I.GetPort("TCP:127.0.0.1", "escpos", 3000));
                Assert.Equal("This port is already opened and is configured with different settings.", refused.Message);
                Factory.I.ReleasePort(port);
                byte[] text = Encoding.ASCII.GetBytes("x");
                // After release, the old instance refuses writes instead of reopening.
                Assert.Equal("This port has been closed.", Assert.Throws<PortException>(() => port.WritePort(text, 0, 1)).Message);
                // Null settings are accepted, just like an empty string.
                IPort withoutSettings = Factory.I.GetPort("TCP:127.0.0.1", null, 3000);
                Factory.I.ReleasePort(withoutSettings);
                Assert.Equal("This port has been closed.", Assert.Throws<PortException>(() => withoutSettings.WritePort(text, 0, 1)).Message);
            }
        }

        [Fact]
        public void ClosesPrinterUtilityPortsByReferenceCount()
        {
            using (TestHost.StartPrinter())
            {
                IPort port = Factory.I.GetPort("TCP:127.0.0.1", "printerutility", 3000);
                // This second GetPort returns the same shared port, raising its count to two.
                Factory.I.GetPort("TCP:127.0.0.1", "printerutility", 3000);
                Factory.I.ReleasePort(port);
                // One release is not enough: the port still answers.
                Assert.True(port.GetOnlineStatus());
                Factory.I.ReleasePort(port);
                // The second release closes the port, so a status request now throws.
                Assert.Throws<PortException>(() => port.GetOnlineStatus());
            }
        }

        [Fact]
        public void TellsTheLibraryVersion()
        {
            Assert.Equal("1.0.0", PrinterPort.GetDllVersion());
        }
    }
}
