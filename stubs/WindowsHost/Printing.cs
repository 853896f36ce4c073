// Stand-in for the Windows print spooler (System.Printing), which Mono lacks: print queues are read
// from HKLM\SYSTEM\CurrentControlSet\Control\Print\Printers\<name> (values Name, Printer Driver, Port).
using System.Collections;
using System.Collections.Generic;
using Microsoft.Win32;

namespace System.Printing
{
    public class PrintDriver
    {
        internal PrintDriver(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    public class PrintPort
    {
        internal PrintPort(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    public class PrintQueue
    {
        internal PrintQueue(string fullName, string driverName, string portName)
        {
            FullName = fullName;
            QueueDriver = new PrintDriver(driverName);
            QueuePort = new PrintPort(portName);
        }

        public string FullName { get; private set; }

        public PrintDriver QueueDriver { get; private set; }

        public PrintPort QueuePort { get; private set; }
    }

    public class PrintQueueCollection : IEnumerable<PrintQueue>, IDisposable
    {
        private readonly List<PrintQueue> queues;

        internal PrintQueueCollection(List<PrintQueue> queues)
        {
            this.queues = queues;
        }

        public IEnumerator<PrintQueue> GetEnumerator()
        {
            return queues.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return queues.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    public class PrintServer : IDisposable
    {
        private const string PrintersKeyPath = "SYSTEM\\CurrentControlSet\\Control\\Print\\Printers";

        public PrintQueueCollection GetPrintQueues()
        {
            List<PrintQueue> queues = new List<PrintQueue>();
            lock (Registry.LocalMachine)
            using (RegistryKey printers = Registry.LocalMachine.OpenSubKey(PrintersKeyPath))
            {
                foreach (string key in printers == null ? new string[0] : printers.GetSubKeyNames())
                {
                    using (RegistryKey printer = printers.OpenSubKey(key))
                    {
                        // The registry may fold key names; the queue's own name is its Name value.
                        string name = (printer.GetValue("Name") ?? key).ToString();
                        queues.Add(new PrintQueue(name, (printer.GetValue("Printer Driver") ?? "").ToString(), (printer.GetValue("Port") ?? "").ToString()));
                    }
                }
            }
            return new PrintQueueCollection(queues);
        }

        /// <summary>
        /// Empty in this stub, whereas System.Printing's PrintServer releases its spooler handle on
        /// Dispose.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
