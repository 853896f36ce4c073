/*
 * Physical connection kinds that Factory.SearchPrinter filters ports by.
 */
namespace MivaDex.ElviVan {
    public enum PrinterInterfaceType {
        USBVendorClass,
        USBPrinterClass,
        Ethernet,
        Bluetooth,
        Serial,
        Parallel
    }
}
