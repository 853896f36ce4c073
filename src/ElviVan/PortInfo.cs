/*
 * Holds one discovered port as read-only strings: port name, MAC address, model name and USB
 * serial number, all fixed at construction. FindUsbPort in PrinterPort skips any entry whose
 * serial number is null or empty.
 */
namespace MivaDex.ElviVan {
    public class PortInfo {
        private string portName;
        private string macAddress;
        private string modelName;
        private string usbSerialNumber;
        public PortInfo(string portName, string macAddress, string modelName, string usbSerialNumber) {
            this.portName = portName;
            this.macAddress = macAddress;
            this.modelName = modelName;
            this.usbSerialNumber = usbSerialNumber;
        }
        /// <summary>
        /// Stores an empty serial number, so ports built this way are never USB candidates in
        /// FindUsbPort.
        /// </summary>
        public PortInfo(string portName, string macAddress, string modelName) : this(portName, macAddress, modelName, "") { }

        public string PortName {
            get { return this.portName; }
        }
        public string MacAddress {
            get { return macAddress; }
        }
        public string ModelName {
            get { return modelName; }
        }
        public string USBSerialNumber {
            get { return usbSerialNumber; }
        }
    }
}
