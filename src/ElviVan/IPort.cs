/*
 * Contract for an open printer connection: raw byte writes and reads by offset and size, status
 * queries, checked-block bracketing and firmware lookup. Instances come from Factory.GetPort and
 * go back through Factory.ReleasePort.
 */
namespace MivaDex.ElviVan {
    public interface IPort {
        string PortName { get; }
        string PortSettings { get; }
        uint Timeout { get; }
        int HoldPrintTimeout { get; set; }
        uint WritePort(byte[] data, uint offset, uint size);
        /// <summary>
        /// Because data is passed by ref, an implementation may replace the caller's array.
        /// </summary>
        uint ReadPort(ref byte[] data, uint offset, uint size);
        StarPrinterStatus GetParsedStatus();
        bool GetOnlineStatus();
        StarPrinterStatus BeginCheckedBlock();
        StarPrinterStatus BeginCheckedBlock(uint blockTimeout);
        StarPrinterStatus EndCheckedBlock();
        StarPrinterStatus EndCheckedBlock(uint blockTimeout);
        void ResetDevice();
        System.Collections.Generic.Dictionary<string, string> GetFirmwareInformation();
    }
}
