using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElviVan.Tests
{
    // The Windows host for the tests: a registry of its own (MONO_REGISTRY_PATH, set by tests/run) and
    // in-process virtual printers.
    internal static class TestHost
    {
        public const int DeviceDataPort = 9200;

        public static void ClearRegistry()
        {
            // Passing false lets a first run on an empty registry go through without throwing.
            Registry.LocalMachine.DeleteSubKeyTree("SYSTEM", false);
            Registry.LocalMachine.DeleteSubKeyTree("HARDWARE", false);
        }

        public static void SetValue(string keyPath, string name, object value)
        {
            // CreateSubKey builds every missing key along the path. The value kind follows the
            // object passed in, so a byte[] is stored as binary.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(keyPath))
            {
                key.SetValue(name, value);
            }
        }

        // A printer on TCP 9100 (for TCP: port names) or, with device set, on 9200 as ELVIVANPORT_DEVICE.
        public static VirtualPrinter.VirtualPrinter StartPrinter(bool device = false, Action<VirtualPrinter.VirtualPrinter> configure = null)
        {
            VirtualPrinter.VirtualPrinter printer = new VirtualPrinter.VirtualPrinter();
            if (device)
            {
                printer.DataPort = DeviceDataPort;
            }
            // The variable is set whether or not device is given. GetPort reaches USBVEN: printers
            // through it, so it has to point at DeviceDataPort.
            Environment.SetEnvironmentVariable("ELVIVANPORT_DEVICE", "127.0.0.1:" + DeviceDataPort);
            printer.OutputFile = Path.GetTempFileName();
            // Settings from configure are applied before Start, so they hold from the printer's
            // first reply.
            configure?.Invoke(printer);
            printer.Start();
            return printer;
        }
    }
}
