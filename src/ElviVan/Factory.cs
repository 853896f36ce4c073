/*
 * Singleton facade over PrinterPort: the single eagerly created instance, reached through I,
 * forwards opening, closing and interface-based searching to PrinterPort's static methods.
 */
namespace MivaDex.ElviVan {
    public class Factory {
        private static readonly Factory instance = new Factory();

        private Factory() { }

        public static Factory I {
            get { return instance; }
        }

        public IPort GetPort(string portName, string portSettings, int timeoutMillis) {
            // The signed timeout is cast to uint, so a negative value wraps to a large unsigned
            // one.
            return PrinterPort.OpenPort(portName, portSettings, (uint)timeoutMillis);
        }

        public void ReleasePort(IPort port) {
            PrinterPort.ClosePort(port);
        }

        public System.Collections.Generic.List<PortInfo> SearchPrinter(PrinterInterfaceType type) {
            return PrinterPort.ListPortsByInterface(type);
        }
    }
}
