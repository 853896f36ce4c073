using System.Collections.Generic;
using System.IO;
using System.Text;
using MivaDex.ElviVan;
using Xunit;

namespace ElviVan.Tests
{
    public class PortTests
    {
        [Fact]
        public void OpensWritesAndReleasesAPort()
        {
            using (VirtualPrinter.VirtualPrinter printer = TestHost.StartPrinter())
            {
                IPort port = Factory.I.GetPort("TCP:127.0.0.1", "", 3000);
                byte[] text = Encoding.ASCII.GetBytes("Hello\n");
                Assert.Equal(6u, port.WritePort(text, 0, 6));
                Assert.True(port.GetOnlineStatus());
                Dictionary<string, string> firmware = port.GetFirmwareInformation();
                Assert.Equal("TSP143", firmware["ModelName"]);
                Assert.Equal("1.0", firmware["FirmwareVersion"]);
                Factory.I.ReleasePort(port);
                Assert.Equal("Hello\n", File.ReadAllText(printer.OutputFile));
            }
        }
    }
}
