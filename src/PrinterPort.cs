/*
 * Manages shared native printer port handles and locates a printer over USB, Bluetooth or LAN.
 * OpenPort keeps a static registry of PrinterPort instances. When a later call passes the same
 * name and settings it gets the existing instance back with a higher reference count; ClosePort
 * either drops one reference (settings containing "printerutility") or closes the port outright.
 * OpenPrinter reloads ConfigSettings, tries USB printer-class ports matched by stored serial
 * number, then Bluetooth, then LAN. It then waits for a reply to a command and saves the
 * destination addresses back into ConfigSettings. Instance I/O is synchronized per instance and
 * rejects a closed handle through EnsureOpen. Enumeration is done by PortFinderBase subclasses
 * chosen per interface type.
 */
using System.Linq;

/// <summary>
/// Lists parallel ports from the registry with empty MAC, model and serial fields. It returns no
/// options, so GetFirmwareInfo on a port whose finder is this class always falls back to
/// QueryFirmwareInfo.
/// </summary>
internal class ParallelPortEnumerator : PortFinderBase {
    protected override string GetPrefix() {
        return "";
    }

    public override System.Collections.Generic.List<MivaDex.ElviVan.PortInfo> ListPorts() {
        System.Collections.Generic.List<MivaDex.ElviVan.PortInfo> ports = new System.Collections.Generic.List<MivaDex.ElviVan.PortInfo>();
        foreach (string portName in GetParallelPortNames()) {
            MivaDex.ElviVan.PortInfo info = new MivaDex.ElviVan.PortInfo(GetPrefix() + portName, "", "", "");
            ports.Add(info);
        }
        return ports;
    }

    public override System.Collections.Generic.Dictionary<string, string> GetOptions(PrinterPort port) {
        return new System.Collections.Generic.Dictionary<string, string>();
    }

    private static string[] GetParallelPortNames() {
        System.Collections.Generic.List<string> names = new System.Collections.Generic.List<string>();
        string keyPath = @"HARDWARE\DEVICEMAP\PARALLEL PORTS";
        int missingCount = 0;
        // Probes value names "\Device\Parallel0" upward, at most 100 of them. One missing index is
        // skipped and the second ends the scan: with 0 present, 1 missing, 2 present and 3
        // missing, two names are returned.
        for (int index = 0; index < 100; index++) {
            string valueName = @"\Device\Parallel" + index.ToString();
            object value = PortHelper.ReadRegistryValue(Microsoft.Win32.Registry.LocalMachine, keyPath, valueName);
            if (value == null) {
                missingCount++;
                if (missingCount != 2) {
                    continue;
                }
                break;
            }
            string device = (string)value;
            // Keeps the registry text from "LPT" onward as the port name.
            string name = device.Substring(device.IndexOf("LPT"));
            names.Add(name);
        }
        return names.ToArray();
    }
}

public class PrinterPort : MivaDex.ElviVan.IPort {
    /// <summary>
    /// Milliseconds allowed for the destination-information query in LoadDestinationInfo.
    /// </summary>
    private const int DefaultTimeout = 1000;
    private readonly string portName;
    private readonly string portSettings;
    private readonly uint timeout;
    private int holdPrintTimeout;
    private CommandSet commandSet;
    /// <summary>
    /// Native port handle. IntPtr.Zero means closed, and EnsureOpen then rejects every I/O call.
    /// </summary>
    private System.IntPtr handle;
    /// <summary>
    /// Number of holders sharing this instance. The constructor starts it at 1 and OpenPort adds
    /// one per reuse.
    /// </summary>
    private int refCount;
    private PortFinderBase finder;
    /// <summary>
    /// Process-wide list of instances created by OpenPort. OpenPort adds to it, while ClosePort and
    /// ReleaseReference remove from it, under the type-level lock of their synchronized static
    /// methods.
    /// </summary>
    private static readonly System.Collections.ArrayList openPorts = new System.Collections.ArrayList();

    /// <summary>
    /// Returns the registered instance when both name and settings match, adding one reference. A
    /// matching name with different settings throws PortException, so a name never has two
    /// registered instances. Otherwise it opens a new native handle and registers it.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    public static MivaDex.ElviVan.IPort OpenPort(string portName, string portSettings, uint timeout) {
        for (int index = 0; index < openPorts.Count; index++) {
            PrinterPort existing = (PrinterPort)openPorts[index];
            if (PortHelper.IsMatch(existing.portName, portName)) {
                if (PortHelper.IsMatch(existing.portSettings, portSettings)) {
                    // Locking the instance takes the same monitor as its synchronized I/O methods,
                    // so the count changes only between reads and writes.
                    lock (existing) {
                        existing.refCount++;
                        return existing;
                    }
                }
                throw new MivaDex.ElviVan.PortException("This port is already opened and is configured with different settings.");
            }
        }
        PrinterPort port = new PrinterPort(portName, portSettings, timeout);
        // Applies the open timeout as the hold-print timeout through the native call. The
        // holdPrintTimeout field stays 0 until the IPort property is set.
        port.ApplyHoldPrintTimeout((int)timeout);
        openPorts.Add(port);
        return port;
    }

    /// <summary>
    /// Throws PortException when no USB, Bluetooth or LAN port is found. Once a port is obtained,
    /// it must answer WaitForInterfaceSwitch and LoadDestinationInfo before it is returned.
    /// </summary>
    public static MivaDex.ElviVan.IPort OpenPrinter(string portSettings, int timeout) {
        ConfigSettings.Reload();
        MivaDex.ElviVan.IPort port = FindUsbPort(portSettings, timeout);
        if (port == null) { throw new MivaDex.ElviVan.PortException("Fail to getPort."); }
        try {
            WaitForInterfaceSwitch(port);
            LoadDestinationInfo(port);
        } catch (MivaDex.ElviVan.PortException ex) {
            MivaDex.ElviVan.Factory.I.ReleasePort(port);
            throw ex;
        }
        return port;
    }

    /// <summary>
    /// Sends a query and copies four address fields from the reply into ConfigSettings, then saves
    /// them. FindBluetoothPort and FindLanPort read these values on later calls. A null port
    /// returns without touching the settings.
    /// </summary>
    private static void LoadDestinationInfo(MivaDex.ElviVan.IPort port) {
        if (port == null) {
            return;
        }
        ResponseBuffer response = new ResponseBuffer();
        if (SendQuery(port, response, DefaultTimeout) != ResponseStatus.Success) {
            throw new MivaDex.ElviVan.PortException("Fail to get destination infromation.");
        }
        ConfigSettings.MacAddress = response.GetValue(DestinationField.MacAddress);
        ConfigSettings.BluetoothAddress = response.GetValue(DestinationField.BluetoothAddress);
        ConfigSettings.UsbSerialNumber = response.GetValue(DestinationField.UsbSerialNumber);
        ConfigSettings.WLanMacAddress = response.GetValue(DestinationField.WLanMacAddress);
        ConfigSettings.Save();
    }

    /// <summary>
    /// Opens every USB printer-class port that reports a serial number, silently skipping those
    /// whose open throws PortException. With exactly one candidate, it is kept when the registry
    /// holds one port or its serial equals the stored one. With several, it keeps the one matching
    /// the stored serial and releases the rest: for serials A and B with B stored, B is kept and A
    /// released. A null stored serial matches nothing. With no selection, Bluetooth and then LAN
    /// are tried.
    /// </summary>
    private static MivaDex.ElviVan.IPort FindUsbPort(string portSettings, int timeout) {
        System.Collections.Generic.Dictionary<MivaDex.ElviVan.IPort, string> candidates = new System.Collections.Generic.Dictionary<MivaDex.ElviVan.IPort, string>();
        foreach (MivaDex.ElviVan.PortInfo info in MivaDex.ElviVan.Factory.I.SearchPrinter(MivaDex.ElviVan.PrinterInterfaceType.USBPrinterClass)) {
            if (!string.IsNullOrEmpty(info.USBSerialNumber)) {
                try {
                    MivaDex.ElviVan.IPort opened = MivaDex.ElviVan.Factory.I.GetPort(info.PortName, portSettings, timeout);
                    candidates.Add(opened, info.USBSerialNumber);
                } catch (MivaDex.ElviVan.PortException) {
                }
            }
        }
        string preferredSerial = ConfigSettings.UsbSerialNumber;
        MivaDex.ElviVan.IPort selected = null;
        if (candidates.Count == 1) {
            MivaDex.ElviVan.IPort candidate = candidates.First().Key;
            string serial = candidates.First().Value;
            if (openPorts.Count == 1 || preferredSerial?.Equals(serial) == true) {
                selected = candidate;
            } else {
                MivaDex.ElviVan.Factory.I.ReleasePort(candidate);
            }
        } else {
            foreach (System.Collections.Generic.KeyValuePair<MivaDex.ElviVan.IPort, string> entry in candidates) {
                MivaDex.ElviVan.IPort candidate = entry.Key;
                string serial = entry.Value;
                if (preferredSerial?.Equals(serial) == true) {
                    selected = candidate;
                } else {
                    MivaDex.ElviVan.Factory.I.ReleasePort(candidate);
                }
            }
        }
        if (selected == null) {
            return FindWirelessPort(portSettings, timeout);
        }
        return selected;
    }

    /// <summary>
    /// Sends a fixed command and polls every 10 ms until any byte arrives; the bytes read are
    /// discarded. After 15000 ms without data it throws PortException.
    /// </summary>
    private static void WaitForInterfaceSwitch(MivaDex.ElviVan.IPort port) {
        byte[] command = new byte[] {
                0x1b,
                0x23,
                0x2a,
                0x0a,
                0x00
            };
        port.WritePort(command, 0U, (uint)command.Length);
        byte[] buffer = new byte[1024];
        uint start = (uint)System.Environment.TickCount;
        do {
            if (port.ReadPort(ref buffer, 0U, (uint)buffer.Length) != 0u) {
                break;
            }
            // The subtraction is done in unsigned arithmetic, so the elapsed time stays correct
            // when TickCount wraps.
            if ((uint)System.Environment.TickCount - start >= 15000u) {
                throw new MivaDex.ElviVan.PortException("Wait interface switch time timedout.");
            }
            System.Threading.Thread.Sleep(10);
        } while (true);
    }

    /// <summary>
    /// Tries Bluetooth first and returns its port if there is one. Only when it yields nothing is
    /// LAN tried.
    /// </summary>
    private static MivaDex.ElviVan.IPort FindWirelessPort(string portSettings, int timeout) {
        MivaDex.ElviVan.IPort port = null;
        MivaDex.ElviVan.PortException bluetoothError = null;
        MivaDex.ElviVan.PortException lanError = null;
        try {
            port = FindBluetoothPort(portSettings, timeout);
        } catch (MivaDex.ElviVan.PortException bluetoothException) {
            bluetoothError = bluetoothException;
        }
        if (port != null) {
            return port;
        }
        try {
            port = FindLanPort(portSettings, timeout);
        } catch (MivaDex.ElviVan.PortException lanException) {
            lanError = lanException;
        }
        if (port != null) {
            return port;
        }
        // When both attempts fail, the LAN error is thrown in preference to the Bluetooth one.
        // When neither threw, null is returned and OpenPrinter reports the failure.
        if (lanError != null) {
            throw lanError;
        }
        if (bluetoothError != null) {
            throw bluetoothError;
        }
        return null;
    }

    /// <summary>
    /// Searches for the wired and wireless MAC addresses stored by LoadDestinationInfo, skipping
    /// empty ones. With neither stored it returns null without starting discovery.
    /// </summary>
    private static MivaDex.ElviVan.IPort FindLanPort(string portSettings, int timeout) {
        System.Collections.Generic.List<string> macAddresses = new System.Collections.Generic.List<string>();
        if (!string.IsNullOrEmpty(ConfigSettings.MacAddress)) {
            macAddresses.Add(ConfigSettings.MacAddress);
        }
        if (!string.IsNullOrEmpty(ConfigSettings.WLanMacAddress)) {
            macAddresses.Add(ConfigSettings.WLanMacAddress);
        }
        if (macAddresses.Count == 0) {
            return null;
        }

        MivaDex.ElviVan.PortInfo found = SearchLanByMacAddress(macAddresses);
        if (found == null) {
            return null;
        }
        return MivaDex.ElviVan.Factory.I.GetPort(found.PortName, portSettings, timeout);
    }

    /// <summary>
    /// Runs a discovery to completion and returns the first found port, in discovery order, whose
    /// MAC matches any wanted address. Returns null when none matches.
    /// </summary>
    private static MivaDex.ElviVan.PortInfo SearchLanByMacAddress(System.Collections.Generic.List<string> macAddresses) {
        PortDiscovery discovery = new PortDiscovery();
        // Stops discovery as soon as a matching MAC appears, so the search can end before the full
        // scan.
        discovery.PortFound += (object sender, PortFoundArgs args) => {
            foreach (string wanted in macAddresses) {
                if (PortHelper.IsMatch(args.PortInfo.MacAddress, wanted)) {
                    discovery.Stop();
                }
            }
        };
        discovery.Start();
        discovery.WaitForCompletion();
        MivaDex.ElviVan.PortInfo found = null;
        foreach (MivaDex.ElviVan.PortInfo info in discovery.FoundPorts) {
            foreach (string address in macAddresses) {
                if (PortHelper.IsMatch(info.MacAddress, address)) {
                    found = info;
                    break;
                }
            }
            if (found != null) {
                break;
            }
        }
        return found;
    }

    /// <summary>
    /// Only a null stored address skips Bluetooth; any other value is opened as "BT:" plus the
    /// address.
    /// </summary>
    private static MivaDex.ElviVan.IPort FindBluetoothPort(string portSettings, int timeout) {
        string address = ConfigSettings.BluetoothAddress;
        if (address == null) {
            return null;
        }
        return MivaDex.ElviVan.Factory.I.GetPort("BT:" + address, portSettings, timeout);
    }

    /// <summary>
    /// The port must be a PrinterPort. With the "printerutility" setting only one reference is
    /// released. Otherwise the handle is closed and the instance leaves the registry even if other
    /// holders still use it.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    public static void ClosePort(MivaDex.ElviVan.IPort port) {
        if (port == null) {
            return;
        }
        PrinterPort printerPort = (PrinterPort)port;
        if (printerPort.HasSetting("printerutility", false)) {
            ReleaseReference(port);
            return;
        }
        // Holding the instance monitor makes the close wait for any synchronized I/O already
        // running on this port.
        lock (port) {
            printerPort.CloseHandle();
            printerPort.refCount = 0;
            openPorts.Remove(port);
        }
    }

    /// <summary>
    /// Finds the instance by reference and decrements its count; at zero it closes the handle and
    /// unregisters it. The loop breaks right after any removal, so the shifted indexes are never
    /// visited. A port not in the registry is ignored.
    /// </summary>
    private static void ReleaseReference(MivaDex.ElviVan.IPort port) {
        for (int index = 0; index < openPorts.Count; index++) {
            PrinterPort entry = (PrinterPort)openPorts[index];
            if (entry == port) {
                lock (entry) {
                    int remaining = --entry.refCount;
                    if (remaining == 0) {
                        entry.CloseHandle();
                        openPorts.Remove(entry);
                    }
                }
                break;
            }
        }
    }

    /// <summary>
    /// Chooses a finder for the interface type; any type not listed falls back to the USB
    /// vendor-class finder.
    /// </summary>
    public static System.Collections.Generic.List<MivaDex.ElviVan.PortInfo> ListPortsByInterface(MivaDex.ElviVan.PrinterInterfaceType type) {
        PortFinderBase portFinder;
        switch (type) {
            case MivaDex.ElviVan.PrinterInterfaceType.USBVendorClass:
                portFinder = new UsbVirtualComDiscovery();
                break;
            case MivaDex.ElviVan.PrinterInterfaceType.USBPrinterClass:
                portFinder = new UsbPrinterDiscovery();
                break;
            case MivaDex.ElviVan.PrinterInterfaceType.Ethernet:
                portFinder = new TcpPortDiscovery();
                break;
            case MivaDex.ElviVan.PrinterInterfaceType.Bluetooth:
                portFinder = new BluetoothPortFinder();
                break;
            case MivaDex.ElviVan.PrinterInterfaceType.Serial:
                portFinder = new SerialPortDiscovery();
                break;
            case MivaDex.ElviVan.PrinterInterfaceType.Parallel:
                portFinder = new ParallelPortEnumerator();
                break;
            default:
                portFinder = new UsbVirtualComDiscovery();
                break;
        }
        return portFinder.ListPorts();
    }

    /// <summary>
    /// Lists every interface type in parallel, one thread each, and joins them all before
    /// returning. The order of results depends on which thread finishes first.
    /// </summary>
    public static System.Collections.Generic.List<MivaDex.ElviVan.PortInfo> ListAllPorts() {
        System.Collections.Generic.List<MivaDex.ElviVan.PortInfo> ports = new System.Collections.Generic.List<MivaDex.ElviVan.PortInfo>();
        System.Collections.Generic.List<System.Threading.Thread> threads = new System.Collections.Generic.List<System.Threading.Thread>();
        int bluetoothCount = 0;
        foreach (MivaDex.ElviVan.PrinterInterfaceType type in System.Enum.GetValues(typeof(MivaDex.ElviVan.PrinterInterfaceType))) {
            // Each loop iteration gets its own type variable, so each thread queries its own
            // interface.
            System.Threading.Thread worker = new System.Threading.Thread(() => {
                System.Collections.Generic.List<MivaDex.ElviVan.PortInfo> found = ListPortsByInterface(type);
                if (type == MivaDex.ElviVan.PrinterInterfaceType.Bluetooth) {
                    bluetoothCount = found.Count;
                }
                // The shared list is locked because several threads append to it at once.
                lock (ports) {
                    ports.AddRange(found);
                }
            });
            worker.Start();
            threads.Add(worker);
        }
        foreach (System.Threading.Thread thread in threads) {
            thread.Join();
        }
        // When the parallel pass found no Bluetooth ports, up to five more sequential attempts are
        // made. Only the first non-empty result is added.
        if (bluetoothCount == 0) {
            for (int attempt = 0; attempt < 5; attempt++) {
                System.Collections.Generic.List<MivaDex.ElviVan.PortInfo> bluetoothPorts = ListPortsByInterface(MivaDex.ElviVan.PrinterInterfaceType.Bluetooth);
                if (bluetoothPorts.Count != 0) {
                    ports.AddRange(bluetoothPorts);
                    break;
                }
            }
        }
        return ports;
    }

    /// <summary>
    /// Picks interfaces from the target prefix: "USB:" lists vendor-class then printer-class ports,
    /// "TCP:" Ethernet and "BT:" Bluetooth. Any other target lists all interfaces. The result is
    /// copied into a non-generic ArrayList.
    /// </summary>
    public static System.Collections.ArrayList SearchPrinter(string target) {
        System.Collections.Generic.List<MivaDex.ElviVan.PortInfo> ports;
        if (PortHelper.HasPrefix(target, "USB:")) {
            ports = ListPortsByInterface(MivaDex.ElviVan.PrinterInterfaceType.USBVendorClass);
            ports.AddRange(ListPortsByInterface(MivaDex.ElviVan.PrinterInterfaceType.USBPrinterClass));
        } else if (PortHelper.HasPrefix(target, "TCP:")) {
            ports = ListPortsByInterface(MivaDex.ElviVan.PrinterInterfaceType.Ethernet);
        } else if (PortHelper.HasPrefix(target, "BT:")) {
            ports = ListPortsByInterface(MivaDex.ElviVan.PrinterInterfaceType.Bluetooth);
        } else {
            ports = ListAllPorts();
        }
        return new System.Collections.ArrayList(ports);
    }

    public static string GetDllVersion() {
        System.Diagnostics.FileVersionInfo versionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location);
        string major = versionInfo.FileMajorPart.ToString();
        string minor = versionInfo.FileMinorPart.ToString();
        string build = versionInfo.FileBuildPart.ToString();
        return major + "." + minor + "." + build;
    }

    /// <summary>
    /// Writes the request's command, then keeps appending every read to one buffer and re-checks
    /// the whole buffer with CheckResponse each round, pausing 10 ms between rounds. A null port, a
    /// timeout and any PortException all report Timeout.
    /// </summary>
    private static ResponseStatus SendQuery(MivaDex.ElviVan.IPort port, QueryRequest request, int timeoutMilliseconds) {
        try {
            if (port == null) {
                return ResponseStatus.Timeout;
            }
            byte[] command = request.Command;
            port.WritePort(command, 0U, (uint)command.Length);
            byte[] buffer = new byte[1024];
            System.Collections.Generic.List<byte> received = new System.Collections.Generic.List<byte>();
            uint start = (uint)System.Environment.TickCount;
            uint readCount;
            byte[] chunk;
            do {
                readCount = port.ReadPort(ref buffer, 0U, (uint)buffer.Length);
                // A read of zero bytes adds an empty chunk, so the check simply runs again on the
                // same data.
                chunk = new byte[readCount];
                System.Array.Copy(buffer, 0L, chunk, 0L, readCount);
                received.AddRange(chunk);
                if (request.CheckResponse(received.ToArray(), received.Count) == ResponseStatus.Success) {
                    return ResponseStatus.Success;
                }
                if ((uint)(System.Environment.TickCount - (int)start) >= timeoutMilliseconds) {
                    return ResponseStatus.Timeout;
                }
                System.Threading.Thread.Sleep(10);
            } while (true);
        } catch (MivaDex.ElviVan.PortException) {
            return ResponseStatus.Timeout;
        }
    }

    /// <summary>
    /// The command set is chosen from the settings before the handle opens. The finder comes from
    /// the port name and is later used by GetFirmwareInfo.
    /// </summary>
    private PrinterPort(string portName, string portSettings, uint timeout) {
        this.portName = portName;
        this.portSettings = portSettings;
        this.timeout = timeout;
        DetectCommandSet();
        handle = StarPortInterop.OpenPortChecked(this.portName, this.portSettings, this.timeout);
        refCount = 1;
        Finder = PortHelper.GetPortFinder(portName);
    }

    /// <summary>
    /// Closes a handle still open when the object is collected. CloseHandle swallows exceptions, so
    /// the finalizer itself does not throw from that call.
    /// </summary>
    ~PrinterPort() {
        CloseHandle();
    }

    private PortFinderBase Finder {
        get {
            return finder;
        }
        set {
            finder = value;
        }
    }
    internal string OpenedPortName {
        get { return portName; }
    }
    internal string OpenedPortSettings {
        get { return portSettings; }
    }
    internal uint OpenedTimeout {
        get { return timeout; }
    }
    /// <summary>
    /// Opens a new native handle with the name, settings and timeout stored at construction.
    /// </summary>
    internal void Reopen() {
        handle = StarPortInterop.OpenPortChecked(portName, portSettings, timeout);
    }
    /// <summary>
    /// Does nothing when already closed. The handle is zeroed only after a successful close; a
    /// failing close is swallowed and leaves the handle non-zero.
    /// </summary>
    internal void CloseHandle() {
        if (handle != System.IntPtr.Zero) {
            try {
                StarPortInterop.ClosePortChecked(handle);
                handle = System.IntPtr.Zero;
            } catch (System.Exception) {
            }
        }
    }

    /// <summary>
    /// ESC/POS is checked before Mini, so settings naming both select EscPos. With null settings
    /// the field keeps its default, Standard.
    /// </summary>
    private void DetectCommandSet() {
        if (portSettings == null) {
            return;
        }
        if (IsEscPos()) {
            commandSet = CommandSet.EscPos;
            return;
        }
        if (IsMini()) {
            commandSet = CommandSet.Mini;
            return;
        }
        commandSet = CommandSet.Standard;
    }

    /// <summary>
    /// Throws PortException when the printer is offline. Finder options are used only when they
    /// hold exactly two entries; anything else, including null or empty, falls back to querying the
    /// device.
    /// </summary>
    private System.Collections.Generic.Dictionary<string, string> GetFirmwareInfo() {
        System.Collections.Generic.Dictionary<string, string> info = new System.Collections.Generic.Dictionary<string, string>();
        if (!StarPortInterop.IsOnline(handle)) {
            throw new MivaDex.ElviVan.PortException("printer is offline.");
        }
        info = Finder.GetOptions(this);
        if (info != null && info.Count == 2) {
            return info;
        }
        info = QueryFirmwareInfo();
        return info;
    }

    private System.Collections.Generic.Dictionary<string, string> QueryFirmwareInfo() {
        return QueryFirmwareInfo(timeout);
    }

    /// <summary>
    /// Each command set has its own request bytes plus the header and terminator that frame the
    /// reply.
    /// </summary>
    private System.Collections.Generic.Dictionary<string, string> QueryFirmwareInfo(uint timeoutMilliseconds) {
        System.Collections.Generic.Dictionary<string, string> info = new System.Collections.Generic.Dictionary<string, string>();
        byte[] command = null;
        byte[] header = null;
        byte[] terminator = null;
        switch (commandSet) {
            case CommandSet.Standard:
                command = new byte[] {
                        0x1b,
                        0x23,
                        0x2a,
                        0x0a,
                        0x00
                };
                header = new byte[] {
                        0x1b,
                        0x23,
                        0x2a,
                        0x2c
                };
                terminator = new byte[] {
                        0x0a,
                        0x00
                };
                break;
            case CommandSet.EscPos:
                command = new byte[] {
                        0x1d,
                        0x49,
                        0x41
                };
                header = new byte[] {
                        0x5f
                };
                terminator = new byte[] {
                        0x00
                };
                break;
            case CommandSet.Mini:
                command = new byte[] {
                        0x1b,
                        0x1d
                };
                header = new byte[] {
                        0x53,
                        0x4d,
                        0x2d
                };
                terminator = new byte[] {
                        0x0a,
                        0x00
                };
                break;
        }
        StarPortInterop.WritePortChecked(handle, command, 0U, (uint)command.Length);
        System.DateTime start = System.DateTime.Now;
        byte[] response;
        System.Collections.Generic.List<byte> received = new System.Collections.Generic.List<byte>();
        // Reads 128-byte chunks into one growing buffer until ExtractResponse finds a complete
        // framed reply, or until the timeout passes and PortException is thrown.
        while (true) {
            byte[] buffer = new byte[128];
            uint readCount = StarPortInterop.ReadPortChecked(handle, buffer, 0U, (uint)buffer.Length);
            if (readCount != 0u) {
                byte[] chunk = new byte[readCount];
                System.Array.Copy(buffer, 0L, chunk, 0L, readCount);
                received.AddRange(chunk);
                response = PortHelper.ExtractResponse(received.ToArray(), header, terminator);
                if (response != null) {
                    break;
                }
            }
            if (PortHelper.HasTimedOut(start, timeoutMilliseconds)) {
                throw new MivaDex.ElviVan.PortException("There was no response of the device within the timeout period.");
            }
        }
        // For Mini, the header bytes are prepended to the extracted reply before the model name
        // and firmware version are parsed.
        if (commandSet == CommandSet.Mini) {
            response = PortHelper.Concat(header, response);
        }
        info.Add("ModelName", PortHelper.ParseModelName(response));
        info.Add("FirmwareVersion", PortHelper.ParseFirmwareVersion(response));
        return info;
    }

    /// <summary>
    /// Throws PortException on a closed port before calling the native setter.
    /// </summary>
    private void ApplyHoldPrintTimeout(int holdTimeout) {
        EnsureOpen();
        StarPortInterop.SetHoldPrintTimeout(handle, holdTimeout);
    }

    private bool IsEscPos() {
        return HasSetting("escpos", false);
    }

    private bool IsMini() {
        return HasSetting("mini", false);
    }

    /// <summary>
    /// Splits the settings on ';' and compares whole tokens. With caseSensitive false both sides
    /// are upper-cased, so "Portable;EscPos" matches "escpos". Tokens are not trimmed, so " escpos"
    /// does not match. Null settings match nothing.
    /// </summary>
    private bool HasSetting(string name, bool caseSensitive) {
        string settings = portSettings ?? "";
        if (!caseSensitive) {
            settings = settings.ToUpper();
            name = name.ToUpper();
        }
        string[] parts = settings.Split(';');
        foreach (string part in parts) {
            if (name.Equals(part)) {
                return true;
            }
        }
        return false;
    }

    string MivaDex.ElviVan.IPort.PortName {
        get { return portName; }
    }

    string MivaDex.ElviVan.IPort.PortSettings {
        get { return portSettings; }
    }

    uint MivaDex.ElviVan.IPort.Timeout {
        get { return timeout; }
    }

    int MivaDex.ElviVan.IPort.HoldPrintTimeout {
        get { return holdPrintTimeout; }
        // The field is updated before the native call, so it keeps the new value even when the
        // closed-port check throws.
        set {
            holdPrintTimeout = value;
            ApplyHoldPrintTimeout(value);
        }
    }

    /// <summary>
    /// Like every IPort I/O member below, this is synchronized on the instance and throws
    /// PortException on a closed port before calling the native layer.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    uint MivaDex.ElviVan.IPort.WritePort(byte[] data, uint offset, uint size) {
        EnsureOpen();
        return StarPortInterop.WritePortChecked(handle, data, offset, size);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    uint MivaDex.ElviVan.IPort.ReadPort(ref byte[] data, uint offset, uint size) {
        EnsureOpen();
        return StarPortInterop.ReadPortChecked(handle, data, offset, size);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    MivaDex.ElviVan.StarPrinterStatus MivaDex.ElviVan.IPort.GetParsedStatus() {
        EnsureOpen();
        return StarPortInterop.GetPrinterStatus(handle);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    bool MivaDex.ElviVan.IPort.GetOnlineStatus() {
        EnsureOpen();
        return StarPortInterop.IsOnline(handle);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    MivaDex.ElviVan.StarPrinterStatus MivaDex.ElviVan.IPort.BeginCheckedBlock() {
        EnsureOpen();
        return StarPortInterop.BeginCheckedBlockStatus(handle);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    MivaDex.ElviVan.StarPrinterStatus MivaDex.ElviVan.IPort.BeginCheckedBlock(uint blockTimeout) {
        EnsureOpen();
        return StarPortInterop.BeginCheckedBlockWithTimeout(handle, blockTimeout);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    MivaDex.ElviVan.StarPrinterStatus MivaDex.ElviVan.IPort.EndCheckedBlock() {
        EnsureOpen();
        return StarPortInterop.EndCheckedBlockStatus(handle);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    MivaDex.ElviVan.StarPrinterStatus MivaDex.ElviVan.IPort.EndCheckedBlock(uint blockTimeout) {
        EnsureOpen();
        return StarPortInterop.EndCheckedBlockWithTimeout(handle, blockTimeout);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    void MivaDex.ElviVan.IPort.ResetDevice() {
        EnsureOpen();
        StarPortInterop.ResetDeviceChecked(handle);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    System.Collections.Generic.Dictionary<string, string> MivaDex.ElviVan.IPort.GetFirmwareInformation() {
        EnsureOpen();
        return GetFirmwareInfo();
    }

    private void EnsureOpen() {
        if (handle == System.IntPtr.Zero) {
            throw new MivaDex.ElviVan.PortException("This port has been closed.");
        }
    }
    /// <summary>
    /// Standard is the first member, so it is the value when DetectCommandSet returns early on null
    /// settings.
    /// </summary>
    private enum CommandSet {
        Standard,
        EscPos,
        Mini
    }
}
