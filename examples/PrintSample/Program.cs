/*
 * Console sample that drives one printer port through the ElviVan factory singleton. It gets the
 * port, writes ASCII text, reads the parsed status and the firmware key/value pairs, then releases
 * the port in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Text;
using MivaDex.ElviVan;

// Opens the port named on the command line, prints a line, shows the printer's status and firmware, releases the port.
public static class Program
{
    public static int Main(string[] args)
    {
        // Exactly one argument is required, and exit code 2 separates usage errors from success
        // (0).
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: PrintSample.exe <port name, e.g. TCP:127.0.0.1>");
            return 2;
        }
        // The port is opened with empty settings and a 10000 ms timeout. Opening is outside the
        // try, so a failed open has nothing to release.
        IPort port = Factory.I.GetPort(args[0], "", 10000);
        try
        {
            byte[] text = Encoding.ASCII.GetBytes("Hello from ElviVan\n");
            port.WritePort(text, 0, (uint)text.Length);
            StarPrinterStatus status = port.GetParsedStatus();
            Console.WriteLine("Offline: " + status.Offline + ", cover open: " + status.CoverOpen + ", paper empty: " + status.ReceiptPaperEmpty);
            foreach (KeyValuePair<string, string> entry in port.GetFirmwareInformation())
            {
                Console.WriteLine(entry.Key + ": " + entry.Value);
            }
        }
        finally
        {
            Factory.I.ReleasePort(port);
        }
        return 0;
    }
}
