/*
 * Configures a portable printer's Bluetooth settings over an open port by sending ESC FS & command
 * sequences and parsing the printer's replies. A caller opens the port, can call LoadSetting to
 * read capabilities and current values into the fields, changes values through the properties, and
 * calls Apply to write them back; both LoadSetting and Apply require Open first. Each setting has
 * a query that also decides whether the setting is supported, and a write step that is skipped
 * unless that capability is SUPPORT. Two reply readers exist: one waits for a four-byte status
 * reply to a write, the other waits for the query echo and then a value ended by a terminator
 * byte.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using MivaDex.ElviVan;

/// <summary>
/// Holds the port handle, one capability flag per setting and the pending setting values; the flags
/// gate each setting write in Apply, and the values are either filled from the printer by
/// LoadSetting or set by the caller.
/// </summary>
class PortablePrinterBluetoothPort : BluetoothPortBase
{
    /// <summary>
    /// Set by OpenPort and cleared by Close; only Apply and LoadSetting check IsOpened before using
    /// it.
    /// </summary>
    private IPort port;

    /// <summary>
    /// Set by the first LoadSetting call of either kind; Close does not clear it, so after a reopen
    /// Apply skips the capability queries and reuses the earlier flags.
    /// </summary>
    private bool isLoadedSetting;

    /// <summary>
    /// Reset to NOSUPPORT in the constructor and updated by the matching Load...Capability query; a
    /// ...ChangeSetting step writes only when its flag is SUPPORT.
    /// </summary>
    private StarBluetoothManager.StarBluetoothSettingCapability mBluetoothDeviceNameCapability;
    private StarBluetoothManager.StarBluetoothSettingCapability mIOSPortNameCapability;
    private StarBluetoothManager.StarBluetoothSettingCapability mPinCodeCapability;
    private StarBluetoothManager.StarBluetoothSettingCapability mAutoConnectCapability;
    private StarBluetoothManager.StarBluetoothSettingCapability mPairingPermissionCapability;
    private StarBluetoothManager.StarBluetoothSettingCapability mDiscoveryPermissionCapability;
    private StarBluetoothManager.StarBluetoothSettingCapability mBluetoothDiagnosticModeCapability;
    private StarBluetoothManager.StarBluetoothSettingCapability mSecurityTypeCapability;

    /// <summary>
    /// Pending values sent by Apply; a null name, iOS port name or PIN leaves that setting
    /// unchanged on the printer.
    /// </summary>
    private String mBluetoothDeviceName;
    private String miOSPortName;
    private String mPinCode;
    private bool mAutoConnect;
    private StarBluetoothManager.StarBluetoothSecurity mSecurityType;

    /// <summary>
    /// Read by OpenPort when the port is obtained; mTimeoutMillis also bounds each reply wait in
    /// both GetResponse overloads.
    /// </summary>
    private String mPortName;
    private String mPortSettings;
    private int mTimeoutMillis;
    private StarBluetoothManager.StarDeviceType mStarDeviceType;
    private bool mIsOpened;

    /// <summary>
    /// PairingPermission is loaded but never written to the printer; DiscoveryPermission and
    /// BluetoothDiagnosticMode are written by Apply when supported.
    /// </summary>
    private bool mPairingPermission;
    private bool mDiscoveryPermission;
    private bool mBluetoothDiagnosticMode;

    #region constructor

    /// <summary>
    /// Stores the connection parameters without opening anything and sets defaults: both
    /// permissions and diagnostic mode on, security DISABLE, and every capability NOSUPPORT until a
    /// query says otherwise.
    /// </summary>
    public PortablePrinterBluetoothPort(String portName, String portSettings, int timeoutMillis, StarBluetoothManager.StarDeviceType starDeviceType)
    {
        this.PortName = portName;
        this.PortSettings = portSettings;
        this.TimeoutMillis = timeoutMillis;
        this.DeviceType = starDeviceType;

        this.PairingPermission = true;
        this.DiscoveryPermission = true;
        this.BluetoothDiagnosticMode = true;
        this.SecurityType = StarBluetoothManager.StarBluetoothSecurity.DISABLE;

        this.PinCodeCapability = StarBluetoothManager.StarBluetoothSettingCapability.NOSUPPORT;
        this.BluetoothDeviceNameCapability = StarBluetoothManager.StarBluetoothSettingCapability.NOSUPPORT;
        this.iOSPortNameCapability = StarBluetoothManager.StarBluetoothSettingCapability.NOSUPPORT;
        this.SecurityTypeCapability = StarBluetoothManager.StarBluetoothSettingCapability.NOSUPPORT;
        this.AutoConnectCapability = StarBluetoothManager.StarBluetoothSettingCapability.NOSUPPORT;
        this.PairingPermissionCapability = StarBluetoothManager.StarBluetoothSettingCapability.NOSUPPORT;
        this.DiscoveryPermissionCapability = StarBluetoothManager.StarBluetoothSettingCapability.NOSUPPORT;
        this.BluetoothDiagnosticModeCapability = StarBluetoothManager.StarBluetoothSettingCapability.NOSUPPORT;
    }

    #endregion

    #region BluetoothPortBase functions

    /// <summary>
    /// Does nothing if already open. Only a PortException from OpenPort is caught; Close then
    /// releases whatever port was obtained and resets the flag, and a new PortException with the
    /// same message is thrown, so the object is left closed and can be opened again.
    /// </summary>
    public void Open()
    {
        if (IsOpened)
        {
            return;
        }

        try
        {
            OpenPort();

            mIsOpened = true;
        }
        catch (PortException ex)
        {
            Close();

            throw new PortException(ex.Message);
        }
    }

    public void Close()
    {
        // Also reached from Open after a failed GetPort, where port may still be null.
        Factory.I.ReleasePort(port);
        port = null;
        mIsOpened = false;
    }

    /// <summary>
    /// Writes every supported setting in a fixed order and finishes with the ESC FS &amp; W
    /// sequence. On the first call it runs LoadSetting(true), which refreshes only the capability
    /// flags and discards the values the queries return, so values the caller set through the
    /// properties are not overwritten before being sent. Any write that draws an error or
    /// non-supported reply throws, and the settings after it are not sent.
    /// </summary>
    public void Apply()
    {
        if (!IsOpened)
        {
            throw new PortException("Do not open a port.");
        }

        if (!isLoadedSetting)
        {
            LoadSetting(true);
        }

        // Each step returns without sending when its capability is not SUPPORT or, for the string
        // settings, when the value is null.
        BluetoothDeviceNameChangeSetting();
        iOSChangeSetting();
        AutoConnectChangeSetting();
        SecurityTypeChangeSetting();
        PinCodeChangeSetting();
        DiscoveryPermissionChangeSetting();
        BluetoothDiagnosticModeChangeSetting();

        // Sent after all setting writes and, like them, throws on an error or non-supported reply.
        SetupAdditionalSetting();
    }

    /// <summary>
    /// Reads capabilities and current values from the printer, replacing values set through the
    /// properties, except the PIN code, which is never read back.
    /// </summary>
    public void LoadSetting()
    {
        LoadSetting(false);
    }

    /// <summary>
    /// Each Load... value method calls its capability query and stores the result, so both branches
    /// send the same queries in the same order; the flag only decides whether the returned values
    /// are kept.
    /// </summary>
    private void LoadSetting(bool calledFromApply)
    {
        if (!IsOpened)
        {
            throw new PortException("Do not open a port.");
        }

        if (calledFromApply)
        {
            LoadPinCapability();
            LoadBluetoothDeviceNameCapability();
            LoadIOSPortNameCapability();

            LoadAutoConnectCapability();
            LoadSecurityTypeCapability();
            LoadPairingPermissionCapability();
            LoadDiscoveryPermissionCapability();
            LoadBluetoothDiagnosticModeCapability();
        }
        else
        {
            // The PIN query is sent in both branches, but its reply sets only the capability flag.
            LoadPinCapability();
            LoadBluetoothDeviceName();
            LoadIOSPortName();

            LoadAutoConnect();
            LoadSecurityType();
            LoadPairingPermission();
            LoadDiscoveryPermission();
            LoadBluetoothDiagnosticMode();
        }

        isLoadedSetting = true;
    }

    private void OpenPort()
    {
        // The port returned here is used by every later command; a PortException thrown here is
        // handled by Open.
        port = Factory.I.GetPort(PortName, PortSettings, TimeoutMillis);
    }

    #endregion

    #region BluetoothDeviceName functions

    public StarBluetoothManager.StarBluetoothSettingCapability BluetoothDeviceNameCapability
    {
        get
        {
            return mBluetoothDeviceNameCapability;
        }
        set
        {
            mBluetoothDeviceNameCapability = value;
        }
    }

    /// <summary>
    /// Sends the device-name query, then waits for a reply that repeats the five query bytes and
    /// ends with a 0x00 terminator. A 0x00 right after the echo means no value, which marks the
    /// setting NOSUPPORT and returns null; anything else marks it SUPPORT and returns the text
    /// between echo and terminator. For example, echo plus "Printer01" plus 0x00 is 15 bytes;
    /// dropping the first five characters leaves "Printer01\0" and dropping the last gives
    /// "Printer01".
    /// </summary>
    private String LoadBluetoothDeviceNameCapability()
    {
        String bluetoothDeviceName = null;

        byte[] getBluetoothDeviceName = { 0x1b, 0x1c, 0x26, 0x52, 0x32 }; // ESC FS & R 2
        port.WritePort(getBluetoothDeviceName, 0, (uint)getBluetoothDeviceName.Length);

        // This overload only reads, so the query has to be written first, as on the line above.
        byte[] retGetBluetoothDeviceName = ResponseProcessPortablePrinter(getBluetoothDeviceName, 0x00); //null
        if (retGetBluetoothDeviceName[getBluetoothDeviceName.Length] == 0x00)
        {
            BluetoothDeviceNameCapability = StarBluetoothManager.StarBluetoothSettingCapability.NOSUPPORT;
        }
        else
        {
            BluetoothDeviceNameCapability = StarBluetoothManager.StarBluetoothSettingCapability.SUPPORT;

            string responseString = System.Text.Encoding.ASCII.GetString(retGetBluetoothDeviceName);
            responseString = responseString.Substring(getBluetoothDeviceName.Length);

            bluetoothDeviceName = responseString.Substring(0, responseString.Length - 1);
        }

        return bluetoothDeviceName;
    }

    #endregion

    #region iOSPortName functions

    public StarBluetoothManager.StarBluetoothSettingCapability iOSPortNameCapability
    {
        get
        {
            return mIOSPortNameCapability;
        }
        set
        {
            mIOSPortNameCapability = value;
        }
    }

    /// <summary>
    /// Same query-and-parse pattern as the device-name query with sub-command 4; the returned text
    /// is stored in miOSPortName only when called through LoadIOSPortName.
    /// </summary>
    private String LoadIOSPortNameCapability()
    {
        String iosPortName = null;

        byte[] cmd = { 0x1b, 0x1c, 0x26, 0x52, 0x34 }; // ESC FS & R 4
        port.WritePort(cmd, 0, (uint)cmd.Length);

        byte[] ret = ResponseProcessPortablePrinter(cmd, 0x00); //null
        if (ret[cmd.Length] == 0x00)
        {
            iOSPortNameCapability = StarBluetoothManager.StarBluetoothSettingCapability.NOSUPPORT;
        }
        else
        {
            iOSPortNameCapability = StarBluetoothManager.StarBluetoothSettingCapability.SUPPORT;

            string responseString = System.Text.Encoding.ASCII.GetString(ret);
            responseString = responseString.Substring(cmd.Length);

            iosPortName = responseString.Substring(0, responseString.Length - 1);
        }

        return iosPortName;
    }

    #endregion

    #region PinCode functions

    public StarBluetoothManager.StarBluetoothSettingCapability PinCodeCapability
    {
        get
        {
            return mPinCodeCapability;
        }
        set
        {
            mPinCodeCapability = value;
        }
    }

    /// <summary>
    /// Only the capability is taken from the reply: 0x00 after the echo means NOSUPPORT, and any
    /// other byte means SUPPORT whatever its value.
    /// </summary>
    private void LoadPinCapability()
    {
        // Get the supported / not supported of the pin code settings.
        byte[] cmd = { 0x1b, 0x1c, 0x26, 0x52, 0x31 }; // ESC FS & R 1
        port.WritePort(cmd, 0, (uint)cmd.Length);

        byte[] retGetPinCode = ResponseProcessPortablePrinter(cmd, 0x00); //null
        if (retGetPinCode[cmd.Length] == 0x00)
        {
            PinCodeCapability = StarBluetoothManager.StarBluetoothSettingCapability.NOSUPPORT;
        }
        else
        {
            PinCodeCapability = StarBluetoothManager.StarBluetoothSettingCapability.SUPPORT;
        }
    }

    #endregion

    #region IsAutoConnect functions

    public StarBluetoothManager.StarBluetoothSettingCapability AutoConnectCapability
    {
        get
        {
            return mAutoConnectCapability;
        }
        set
        {
            mAutoConnectCapability = value;
        }
    }

    /// <summary>
    /// Reads one status byte after the echo: 0x00 gives NOSUPPORT and false; any other byte gives
    /// SUPPORT, and the result is true only for 0x30, so 0x31 or any other byte reads as off. This
    /// matches AutoConnectChangeSetting, which writes 0x30 for on.
    /// </summary>
    private bool LoadAutoConnectCapability()
    {
        bool isAutoConnect = false;

        // Get the supported / not supported of the auto connect settings.
        byte[] cmd = { 0x1b, 0x1c, 0x26, 0x52, 0x35 }; // ESC FS & R 5
        port.WritePort(cmd, 0, (uint)cmd.Length);

        byte[] retGetAutoConnect = ResponseProcessPortablePrinter(cmd, 0x00); //null
        if (retGetAutoConnect[cmd.Length] == 0x00)
        {
            AutoConnectCapability = StarBluetoothManager.StarBluetoothSettingCapability.NOSUPPORT;
        }
        else
        {
            AutoConnectCapability = StarBluetoothManager.StarBluetoothSettingCapability.SUPPORT;

            if (retGetAutoConnect[cmd.Length] == 0x30)
            {
                isAutoConnect = true;
            }
        }

        return isAutoConnect;
    }

    #endregion

    #region PairingPermission functions

    public StarBluetoothManager.StarBluetoothSettingCapability PairingPermissionCapability
    {
        get
        {
            return mPairingPermissionCapability;
        }
        set
        {
            mPairingPermissionCapability = value;
        }
    }

    /// <summary>
    /// Sends no command: pairing permission is always reported NOSUPPORT, and the true returned
    /// becomes PairingPermission when LoadSetting() runs.
    /// </summary>
    private bool LoadPairingPermissionCapability()
    {
        PairingPermissionCapability = StarBluetoothManager.StarBluetoothSettingCapability.NOSUPPORT;
        return true;
    }

    #endregion

    #region DiscoveryPermission functions

    public StarBluetoothManager.StarBluetoothSettingCapability DiscoveryPermissionCapability
    {
        get
        {
            return mDiscoveryPermissionCapability;
        }
        set
        {
            mDiscoveryPermissionCapability = value;
        }
    }

    /// <summary>
    /// Same encoding as auto connect with sub-command 9: 0x00 gives NOSUPPORT and false, 0x30 gives
    /// SUPPORT and true, other bytes give SUPPORT and false.
    /// </summary>
    private bool LoadDiscoveryPermissionCapability()
    {
        bool isDiscoveryPermission = false;

        // Get the supported / not supported of the discovery permission settings.
        byte[] cmd = { 0x1b, 0x1c, 0x26, 0x52, 0x39 }; // ESC FS & R 9
        port.WritePort(cmd, 0, (uint)cmd.Length);

        byte[] retGetDiscoveryPermission = ResponseProcessPortablePrinter(cmd, 0x00); //null
        if (retGetDiscoveryPermission[cmd.Length] == 0x00)
        {
            DiscoveryPermissionCapability = StarBluetoothManager.StarBluetoothSettingCapability.NOSUPPORT;
        }
        else
        {
            DiscoveryPermissionCapability = StarBluetoothManager.StarBluetoothSettingCapability.SUPPORT;

            if (retGetDiscoveryPermission[cmd.Length] == 0x30)
            {
                isDiscoveryPermission = true;
            }
        }

        return isDiscoveryPermission;
    }

    #endregion

    #region BluetoothDiagnosticMode functions

    public StarBluetoothManager.StarBluetoothSettingCapability BluetoothDiagnosticModeCapability
    {
        get
        {
            return mBluetoothDiagnosticModeCapability;
        }
        set
        {
            mBluetoothDiagnosticModeCapability = value;
        }
    }

    /// <summary>
    /// Same pattern as auto connect; true only when the byte after the echo is 0x30.
    /// </summary>
    private bool LoadBluetoothDiagnosticModeCapability()
    {
        bool isBluetoothDiagnosticMode = false;

        // Get the supported / not supported of the bluetooth diagnostic mode settings.
        byte[] cmd = { 0x1b, 0x1c, 0x26, 0x52, 0x3a }; // ESC FS & R :
        port.WritePort(cmd, 0, (uint)cmd.Length);

        byte[] retGetBluetoothDiagnosticMode = ResponseProcessPortablePrinter(cmd, 0x00); //null
        if (retGetBluetoothDiagnosticMode[cmd.Length] == 0x00)
        {
            BluetoothDiagnosticModeCapability = StarBluetoothManager.StarBluetoothSettingCapability.NOSUPPORT;
        }
        else
        {
            BluetoothDiagnosticModeCapability = StarBluetoothManager.StarBluetoothSettingCapability.SUPPORT;

            if (retGetBluetoothDiagnosticMode[cmd.Length] == 0x30)
            {
                isBluetoothDiagnosticMode = true;
            }
        }

        return isBluetoothDiagnosticMode;
    }

    #endregion

    #region SecurityType functions

    public StarBluetoothManager.StarBluetoothSettingCapability SecurityTypeCapability
    {
        get
        {
            return mSecurityTypeCapability;
        }
        set
        {
            mSecurityTypeCapability = value;
        }
    }

    /// <summary>
    /// Returns PINCODE only for 0x33 after the echo; 0x00 gives NOSUPPORT with DISABLE, and every
    /// other byte gives SUPPORT with DISABLE, so SSP is never reported.
    /// </summary>
    private StarBluetoothManager.StarBluetoothSecurity LoadSecurityTypeCapability()
    {
        StarBluetoothManager.StarBluetoothSecurity starBluetoothSecurity = StarBluetoothManager.StarBluetoothSecurity.DISABLE;

        // Get the supported / not supported of the security type settings.
        byte[] cmd = { 0x1b, 0x1c, 0x26, 0x52, 0x33 }; // ESC FS & R 3
        port.WritePort(cmd, 0, (uint)cmd.Length);

        byte[] retGetSecurityType = ResponseProcessPortablePrinter(cmd, 0x00); //null
        if (retGetSecurityType[cmd.Length] == 0x00)
        {
            SecurityTypeCapability = StarBluetoothManager.StarBluetoothSettingCapability.NOSUPPORT;
        }
        else
        {
            SecurityTypeCapability = StarBluetoothManager.StarBluetoothSettingCapability.SUPPORT;

            if (retGetSecurityType[cmd.Length] == 0x33) //0x30:DISABLE, 0x33:PIN
            {
                starBluetoothSecurity = StarBluetoothManager.StarBluetoothSecurity.PINCODE;
            }
        }

        return starBluetoothSecurity;
    }

    #endregion

    #region BluetoothDeviceName functions

    /// <summary>
    /// The setter validates before storing and throws PortException on a bad value, leaving the old
    /// value in place; null is accepted and means the printer's name is left unchanged.
    /// </summary>
    public String BluetoothDeviceName
    {
        get
        {
            return mBluetoothDeviceName;
        }
        set
        {
            this.BluetoothDeviceNameValueCheck(value);
        }
    }

    /// <summary>
    /// Replaces any name set through the property with the printer's current name, or null when
    /// unsupported.
    /// </summary>
    private void LoadBluetoothDeviceName()
    {
        // Get the setting value of the bluetooth device name.
        mBluetoothDeviceName = LoadBluetoothDeviceNameCapability();
    }

    /// <summary>
    /// Accepts 1 to 16 characters from the regex set of digits, letters, space and the listed
    /// punctuation; besides the double quote, the set also leaves out the single quote, angle
    /// brackets and backtick. An empty string fails the length check, unlike null.
    /// </summary>
    private void BluetoothDeviceNameValueCheck(String val)
    {
        if (val == null)
        {
            mBluetoothDeviceName = null;
            return;
        }

        // Check the matching 0x20 - 0x7e (no including " )
        if (val.Length >= 1 && val.Length <= 16)
        {
            if (System.Text.RegularExpressions.Regex.IsMatch(val, @"^[0-9a-zA-Z;:!?#$%&,.@_\-= \\/\*\+~\^\[\{\(\]\}\)\|]+$"))
            {
                mBluetoothDeviceName = val;
            }
            else
            {
                throw new PortException("Invalid bluetooth device name characters.");
            }
        }
        else
        {
            throw new PortException("Invalid bluetooth device name length. length = " + val.Length);
        }
    }

    /// <summary>
    /// Builds ESC FS &amp; S 2, a two-byte little-endian length, then the ASCII name. For
    /// "Printer01" the header ends 0x09 0x00, giving 16 bytes in all; the call then waits for the
    /// four-byte status reply.
    /// </summary>
    private void BluetoothDeviceNameChangeSetting()
    {
        if (BluetoothDeviceNameCapability != StarBluetoothManager.StarBluetoothSettingCapability.SUPPORT)
        {
            return;
        }

        if (mBluetoothDeviceName == null)
        {
            return;
        }

        // Set the value of the bluetooth device name.
        List<byte> cmd = new List<byte>();
        cmd.AddRange(new byte[] { 0x1b, 0x1c, 0x26, 0x53, 0x32, (byte)(mBluetoothDeviceName.Length % 256), (byte)(mBluetoothDeviceName.Length / 256) });
        cmd.AddRange(Encoding.ASCII.GetBytes(mBluetoothDeviceName));

        ResponseProcessPortablePrinter(cmd.ToArray());
    }

    #endregion

    #region iOSPortName functions

    /// <summary>
    /// Validated through BluetoothiOSValueCheck before storing, with the same null handling as
    /// BluetoothDeviceName.
    /// </summary>
    public String iOSPortName
    {
        get
        {
            return miOSPortName;
        }
        set
        {
            this.BluetoothiOSValueCheck(value);
        }
    }

    /// <summary>
    /// Replaces the pending iOS port name with the printer's value, or null when unsupported.
    /// </summary>
    private void LoadIOSPortName()
    {
        // Get the setting value of the ios port name.
        this.miOSPortName = LoadIOSPortNameCapability ();
    }

    /// <summary>
    /// Same rules as BluetoothDeviceNameValueCheck: null clears, 1 to 16 characters from the same
    /// set, otherwise PortException.
    /// </summary>
    private void BluetoothiOSValueCheck(String val)
    {
        if (val == null)
        {
            miOSPortName = null;
            return;
        }

        // Check the matching 0x20 - 0x7e (no including " )
        if (val.Length >= 1 && val.Length <= 16)
        {
            if (System.Text.RegularExpressions.Regex.IsMatch(val, @"^[0-9a-zA-Z;:!?#$%&,.@_\-= \\/\*\+~\^\[\{\(\]\}\)\|]+$"))
            {
                miOSPortName = val;
            }
            else
            {
                throw new PortException("Invalid iOS port name characters.");
            }
        }
        else
        {
            throw new PortException("Invalid iOS port name length. length = " + val.Length);
        }
    }

    /// <summary>
    /// Same length-prefixed framing as the device-name write, with sub-command 4 (0x34).
    /// </summary>
    private void iOSChangeSetting()
    {
        if (iOSPortNameCapability != StarBluetoothManager.StarBluetoothSettingCapability.SUPPORT)
        {
            return;
        }

        if (miOSPortName == null)
        {
            return;
        }

        // Set the value of the iOS port name.
        List<byte> cmd = new List<byte>();
        cmd.AddRange(new byte[] { 0x1b, 0x1c, 0x26, 0x53, 0x34, (byte)(miOSPortName.Length % 256), (byte)(miOSPortName.Length / 256) });
        cmd.AddRange(Encoding.ASCII.GetBytes(miOSPortName));

        ResponseProcessPortablePrinter(cmd.ToArray());
    }

    #endregion

    #region PinCode functions

    /// <summary>
    /// Never filled from the printer; it holds only what the caller sets and starts null, so Apply
    /// sends no PIN unless one is given.
    /// </summary>
    public String PinCode
    {
        get
        {
            return mPinCode;
        }
        set
        {
            this.PinCodeValueCheck(value);
        }
    }

    /// <summary>
    /// Requires 4 to 16 ASCII letters or digits; for example "1234" passes, "123" fails on length
    /// and "12-4" fails on characters.
    /// </summary>
    private void PinCodeValueCheck(String val)
    {
        if (val == null)
        {
            mPinCode = null;
            return;
        }

        // Check the matching alphanumeric characters.
        if (val.Length >= 4 && val.Length <= 16)
        {
            if (System.Text.RegularExpressions.Regex.IsMatch(val, @"^[0-9a-zA-Z]+$"))
            {
                mPinCode = val;
            }
            else
            {
                throw new PortException("Invalid pincode characters.");
            }
        }
        else
        {
            throw new PortException("Invalid pincode characters length. length = " + val.Length);
        }

    }

    /// <summary>
    /// Uses the same length-prefixed framing with sub-command 1; Apply sends it after
    /// SecurityTypeChangeSetting.
    /// </summary>
    private void PinCodeChangeSetting()
    {
        if (PinCodeCapability != StarBluetoothManager.StarBluetoothSettingCapability.SUPPORT)
        {
            return;
        }

        // pincode is not set if the pin code setting is not required.
        if (mPinCode == null)
        {
            return;
        }

        // Set the pincode.
        List<byte> cmd = new List<byte>();
        cmd.AddRange(new byte[] { 0x1b, 0x1c, 0x26, 0x53, 0x31, (byte)(mPinCode.Length % 256), (byte)(mPinCode.Length / 256) });
        cmd.AddRange(Encoding.ASCII.GetBytes(mPinCode));

        ResponseProcessPortablePrinter(cmd.ToArray());
    }

    #endregion

    #region IsAutoConnect functions

    public bool AutoConnect
    {
        get
        {
            return mAutoConnect;
        }
        set
        {
            mAutoConnect = value;
        }
    }

    private void LoadAutoConnect()
    {
        // Get the current setting of isAutoConnect.
        mAutoConnect = LoadAutoConnectCapability();
    }

    /// <summary>
    /// Starts from the off byte 0x31 and changes the last byte to 0x30 when AutoConnect is true;
    /// the 0x01 0x00 before it is a one-byte length in the same little-endian form as the string
    /// writes.
    /// </summary>
    private void AutoConnectChangeSetting()
    {
        if (AutoConnectCapability != StarBluetoothManager.StarBluetoothSettingCapability.SUPPORT)
        {
            return;
        }

        // Set the auto connect setting.
        byte[] autoConnectParameter = { 0x1b, 0x1c, 0x26, 0x53, 0x35, 0x01, 0x00, 0x31 }; // ESC FS & S 5 0x01 0x00 0x31
        if (AutoConnect)
        {
            autoConnectParameter[autoConnectParameter.Length - 1] = 0x30;
        }

        ResponseProcessPortablePrinter(autoConnectParameter);
    }

    #endregion

    #region SecurityType functions

    public StarBluetoothManager.StarBluetoothSecurity SecurityType
    {
        get
        {
            return mSecurityType;
        }
        set
        {
            mSecurityType = value;
        }
    }

    private void LoadSecurityType()
    {
        // Get SecurityType value.
        mSecurityType = LoadSecurityTypeCapability();
    }

    /// <summary>
    /// Any security type other than PINCODE, including SSP, is written as 0x31; PINCODE is written
    /// as 0x33.
    /// </summary>
    private void SecurityTypeChangeSetting()
    {
        if (SecurityTypeCapability != StarBluetoothManager.StarBluetoothSettingCapability.SUPPORT)
        {
            return;
        }

        // Set the security type.
        byte[] securityTypeParameter = { 0x1b, 0x1c, 0x26, 0x53, 0x33, 0x01, 0x00, 0x31 }; //ESC FS & S 3 0x01 0x00 0x31
        if (SecurityType == StarBluetoothManager.StarBluetoothSecurity.PINCODE) // 0x33:PIN
        {
            securityTypeParameter[securityTypeParameter.Length - 1] = 0x33;
        }

        ResponseProcessPortablePrinter(securityTypeParameter);
    }

    #endregion

    /// <summary>
    /// PortName, PortSettings and TimeoutMillis are read by OpenPort, so changing them after Open
    /// does not affect the current port; TimeoutMillis still applies to later reply waits.
    /// </summary>
    public String PortName
    {
        get
        {
            return mPortName;
        }
        set
        {
            mPortName = value;
        }
    }

    public String PortSettings
    {
        get
        {
            return mPortSettings;
        }
        set
        {
            mPortSettings = value;
        }
    }

    public int TimeoutMillis
    {
        get
        {
            return mTimeoutMillis;
        }
        set
        {
            mTimeoutMillis = value;
        }
    }

    public StarBluetoothManager.StarDeviceType DeviceType
    {
        get
        {
            return mStarDeviceType;
        }
        set
        {
            mStarDeviceType = value;
        }
    }

    /// <summary>
    /// The public setter changes only the flag, not the port; Apply and LoadSetting rely on this
    /// flag alone to decide whether to proceed.
    /// </summary>
    public bool IsOpened
    {
        get
        {
            return mIsOpened;
        }
        set
        {
            mIsOpened = value;
        }
    }

    public bool PairingPermission
    {
        get
        {
            return mPairingPermission;
        }
        set
        {
            mPairingPermission = value;
        }
    }

    /// <summary>
    /// Always sets PairingPermission to true, because the capability method sends nothing and
    /// returns true.
    /// </summary>
    private void LoadPairingPermission()
    {
        // Get the current setting of isPairing.
        mPairingPermission = LoadPairingPermissionCapability();
    }

    public bool DiscoveryPermission
    {
        get
        {
            return mDiscoveryPermission;
        }
        set
        {
            mDiscoveryPermission = value;
        }
    }

    private void LoadDiscoveryPermission()
    {
        // Get the current setting of isDiscovery.
        mDiscoveryPermission = LoadDiscoveryPermissionCapability();
    }

    /// <summary>
    /// Same on/off encoding as auto connect with sub-command 9: 0x30 when permitted, 0x31
    /// otherwise.
    /// </summary>
    private void DiscoveryPermissionChangeSetting()
    {
        if (DiscoveryPermissionCapability != StarBluetoothManager.StarBluetoothSettingCapability.SUPPORT)
        {
            return;
        }

        // Set the discovery permission setting.
        byte[] discoveryPermissionParameter = { 0x1b, 0x1c, 0x26, 0x53, 0x39, 0x01, 0x00, 0x31 }; // ESC FS & S 9 0x01 0x00 0x31
        if (DiscoveryPermission)
        {
            discoveryPermissionParameter[discoveryPermissionParameter.Length - 1] = 0x30;
        }

        ResponseProcessPortablePrinter(discoveryPermissionParameter);
    }

    public bool BluetoothDiagnosticMode
    {
        get
        {
            return mBluetoothDiagnosticMode;
        }
        set
        {
            mBluetoothDiagnosticMode = value;
        }
    }

    private void LoadBluetoothDiagnosticMode()
    {
        // Get the setting value of the bluetooth diagnostic mode.
        mBluetoothDiagnosticMode = LoadBluetoothDiagnosticModeCapability();
    }

    /// <summary>
    /// Same on/off encoding as auto connect: 0x30 when the mode is on, 0x31 otherwise.
    /// </summary>
    private void BluetoothDiagnosticModeChangeSetting()
    {
        if (BluetoothDiagnosticModeCapability != StarBluetoothManager.StarBluetoothSettingCapability.SUPPORT)
        {
            return;
        }

        // Set the bluetooth diagnostic mode setting.
        byte[] bluetoothDiagnosticModeParameter = { 0x1b, 0x1c, 0x26, 0x53, 0x3a, 0x01, 0x00, 0x31 }; // ESC FS & S : 0x01 0x00 0x31
        if (BluetoothDiagnosticMode)
        {
            bluetoothDiagnosticModeParameter[bluetoothDiagnosticModeParameter.Length - 1] = 0x30;
        }

        ResponseProcessPortablePrinter(bluetoothDiagnosticModeParameter);
    }

    private void SetupAdditionalSetting()
    {
        // A bare four-byte command with no parameters, answered by the standard status reply.
        byte[] setupAdditionalParameter = { 0x1b, 0x1c, 0x26, 0x57 } ; //ESC FS & W
        ResponseProcessPortablePrinter(setupAdditionalParameter);
    }

    /// <summary>
    /// Writes the command itself, then classifies the status reply by its last byte: 0x32 and 0x31
    /// throw PortException, anything else, such as a 1B 1C 26 30 acknowledgement, returns normally.
    /// Unlike the two-argument overload, no reply data is returned.
    /// </summary>
    private void ResponseProcessPortablePrinter(byte[] cmd)
    {
        port.WritePort(cmd, 0, (uint)cmd.Length);

        byte[] read = GetResponse();

        if (read[read.Length - 1] == 0x32)
        {
            throw new PortException("Returned the non-supported response from printer.");
        }
        else if (read[read.Length - 1] == 0x31)
        {
            throw new PortException("Returned the error response from printer.");
        }
    }

    /// <summary>
    /// Polls the port in reads of up to 128 bytes, sleeping 100 ms between reads, until at least
    /// four bytes have arrived; it then requires ESC FS &amp; followed by 0x30, 0x31 or 0x32 and
    /// returns everything read. The timeout is measured from the call and checked only before each
    /// read.
    /// </summary>
    private byte[] GetResponse()
    {
        List<byte> read = new List<byte>();
        DateTime startTime = DateTime.Now;

        while (true)
        {
            if (PortHelper.HasTimedOut(startTime, TimeoutMillis))
            {
                throw new PortException("Occured the timeout during reading the response data.");
            }

            byte[] buffer = new byte[128];
            uint readSize = port.ReadPort(ref buffer, 0, (uint)buffer.Length);

            if (readSize < 0)
            {
                throw new PortException("Could not read the response data.");
            }

            byte[] readBuf = new byte[readSize];
            Array.Copy(buffer, 0, readBuf, 0, readSize);

            read.AddRange(readBuf);

            // The prefix is checked as soon as four bytes exist, so a reply whose first four bytes
            // differ fails at once rather than waiting for more data.
            if (read.Count >= 4)
            {
                if (read[0] == 0x1b && read[1] == 0x1c && read[2] == 0x26)
                {
                    // 0x30: ACK
                    // 0x31: ERR
                    // 0x32: NOSUPPORT
                    if (read[3] == 0x30 || read[3] == 0x31 || read[3] == 0x32)
                    {
                        return read.ToArray();
                    }
                }

                throw new PortException("Read unexpected response data.");
            }

            Thread.Sleep(100);
        }
    }

    /// <summary>
    /// Reads only; callers must write the query themselves before calling.
    /// </summary>
    private byte[] ResponseProcessPortablePrinter(byte[] cmd, byte end)
    {
        return GetResponse(cmd, end);
    }

    /// <summary>
    /// Accumulates reads of up to 256 bytes until the reply starts with the exact bytes of match
    /// and, scanning back from the newest byte toward the echo, an end byte is found before any
    /// 0xFF. A mismatch in the echo throws at once; a 0xFF seen first stops the scan and reading
    /// continues. The whole reply, echo included, is returned.
    /// </summary>
    private byte[] GetResponse(byte[] match, byte end)
    {
        List<byte> read = new List<byte>();
        DateTime startTime = DateTime.Now;

        while (true)
        {
            if (PortHelper.HasTimedOut(startTime, TimeoutMillis))
            {
                throw new PortException("Occured the timeout during reading the response data.");
            }

            byte[] buffer = new byte[256];
            uint readSize = port.ReadPort(ref buffer, 0, (uint)buffer.Length);

            if (readSize < 0)
            {
                throw new PortException("Could not read the response data.");
            }

            byte[] readBuf = new byte[readSize];
            Array.Copy(buffer, 0, readBuf, 0, readSize);

            read.AddRange(readBuf);

            // Waits until the echo plus at least two more bytes have arrived; for a five-byte
            // query that is seven bytes.
            if (read.Count >= match.Length + 1 + 1)
            {
                for (int i = 0; i < match.Length; i++)
                {
                    if (match[i] != read[i])
                    {
                        throw new PortException("Read unexpected response data.");
                    }
                }

                // The scan stops at index match.Length, so bytes inside the echo are never taken
                // as the terminator.
                for (int i = read.Count - 1; i >= match.Length; i--)
                {
                    if (read[i] == end)
                    {
                        return read.ToArray();
                    }
                    if (read[i] == 0xFF)
                    {
                        break;
                    }
                }
            }

            Thread.Sleep(100);
        }
    }
}
