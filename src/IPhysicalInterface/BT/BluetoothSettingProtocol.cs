using System;

/// <summary>
/// Configures a device through text AT commands sent on an opened port. Call Open, then LoadSetting
/// and/or Apply, then Close. Each command must be answered with "\r\nOK\r\n", and "\r\nERROR\r\n"
/// anywhere in the reply throws.
/// </summary>
internal class StarBluetoothSettings : BluetoothPortBase {
    private static readonly System.String OkResponse = "\r\nOK\r\n";
    private static readonly System.String ErrorResponse = "\r\nERROR\r\n";
    private MivaDex.ElviVan.IPort port;
    private MivaDex.ElviVan.StarBluetoothManager.StarBluetoothSettingCapability bluetoothDeviceNameCapability;
    private MivaDex.ElviVan.StarBluetoothManager.StarBluetoothSettingCapability iosPortNameCapability;
    private MivaDex.ElviVan.StarBluetoothManager.StarBluetoothSettingCapability pinCodeCapability;
    private MivaDex.ElviVan.StarBluetoothManager.StarBluetoothSettingCapability autoConnectCapability;
    private MivaDex.ElviVan.StarBluetoothManager.StarBluetoothSettingCapability securityTypeCapability;
    private MivaDex.ElviVan.StarBluetoothManager.StarBluetoothSettingCapability pairingPermissionCapability;
    private MivaDex.ElviVan.StarBluetoothManager.StarBluetoothSettingCapability discoveryPermissionCapability;
    private MivaDex.ElviVan.StarBluetoothManager.StarBluetoothSettingCapability bluetoothDiagnosticModeCapability;
    private System.String bluetoothDeviceName;
    private System.String iosPortName;
    private System.String pinCode;
    private System.Boolean autoConnect;
    private MivaDex.ElviVan.StarBluetoothManager.StarBluetoothSecurity securityType;
    private System.String portName;
    private System.String portSettings;
    private System.Int32 timeoutMillis;
    private MivaDex.ElviVan.StarBluetoothManager.StarDeviceType deviceType;
    private System.Boolean isOpened;
    private System.Boolean pairingPermission;
    private System.Boolean discoveryPermission;
    private System.Boolean bluetoothDiagnosticMode;

    /// <summary>
    /// Discovery permission and diagnostic mode are marked NOSUPPORT here and are never written by
    /// Apply.
    /// </summary>
    public StarBluetoothSettings(
        System.String portName,
        System.String portSettings,
        System.Int32 timeoutMillis, 
        MivaDex.ElviVan.StarBluetoothManager.StarDeviceType deviceType)
    {
        this.PortName = portName;
        this.PortSettings = portSettings;
        this.TimeoutMillis = timeoutMillis;
        this.DeviceType = deviceType;
        this.PairingPermission = true;
        this.DiscoveryPermission = true;
        this.BluetoothDiagnosticMode = true;
        // SSP also forces PairingPermission to true through SetSecurityType.
        this.SecurityType = MivaDex.ElviVan.StarBluetoothManager.StarBluetoothSecurity.SSP;
        this.PinCodeCapability = MivaDex.ElviVan.StarBluetoothManager.StarBluetoothSettingCapability.SUPPORT;
        this.BluetoothDeviceNameCapability = MivaDex.ElviVan.StarBluetoothManager.StarBluetoothSettingCapability.SUPPORT;
        this.iOSPortNameCapability = MivaDex.ElviVan.StarBluetoothManager.StarBluetoothSettingCapability.SUPPORT;
        this.SecurityTypeCapability = MivaDex.ElviVan.StarBluetoothManager.StarBluetoothSettingCapability.SUPPORT;
        this.AutoConnectCapability = MivaDex.ElviVan.StarBluetoothManager.StarBluetoothSettingCapability.SUPPORT;
        this.PairingPermissionCapability = MivaDex.ElviVan.StarBluetoothManager.StarBluetoothSettingCapability.SUPPORT;
        this.DiscoveryPermissionCapability = MivaDex.ElviVan.StarBluetoothManager.StarBluetoothSettingCapability.NOSUPPORT;
        this.BluetoothDiagnosticModeCapability = MivaDex.ElviVan.StarBluetoothManager.StarBluetoothSettingCapability.NOSUPPORT;
    }

    public void Open() {
      if (this.IsOpened) {
        return;
      }

      // If getting the port or entering command mode fails, the port is released and IsOpened
      // stays false before the exception is rethrown.
      try {
        this.OpenPort();
        this.EnterCommandMode();
        this.IsOpened = true;
      } catch (MivaDex.ElviVan.PortException e) {
        ReleasePort();
        throw new MivaDex.ElviVan.PortException(e.Message);
      }
    }

    public void Close() {
      // ReleasePort runs in finally, so the port is freed even when leaving command mode fails.
      try {
        this.ExitCommandMode();
      }
      catch (MivaDex.ElviVan.PortException e) {
        throw new MivaDex.ElviVan.PortException(e.Message);
      }
      finally {
        this.ReleasePort();
      }
    }

    private void ReleasePort()  {
      MivaDex.ElviVan.Factory.I.ReleasePort(port);
      this.port = null;
      this.IsOpened = false;
    }

    public void Apply() {
      if (!this.IsOpened) {
        throw new MivaDex.ElviVan.PortException("Do not open a port.");
      }

      // Steps run in this order and each one waits for OK. A failure partway leaves the earlier
      // settings already written on the device.
      this.ApplyBluetoothDeviceName();
      this.ApplyIOSPortName();
      // AutoConnect and SecurityType both call ValidateAutoConnect first, so the PINCODE plus auto
      // connect conflict throws before either of them writes anything.
      this.ApplyAutoConnect();
      this.ApplySecurityType();
      this.ApplyPinCode();
      this.ApplyPairingPermission();
    }

    public void LoadSetting() {
      if (!this.IsOpened) {
        throw new MivaDex.ElviVan.PortException("Do not open a port.");
      }

      // No PIN query is sent, so PinCode keeps its local value after a load.
      this.LoadBluetoothDeviceName();
      this.LoadIOSPortName();
      this.LoadAutoConnect();
      this.LoadSecurityType();
      this.LoadPairingPermission();
    }

    private void OpenPort() {
      port = MivaDex.ElviVan.Factory.I.GetPort(this.PortName, this.PortSettings, this.TimeoutMillis);
      // Together with the 1000 ms and 1500 ms pauses in EnterCommandMode, Open waits at least 1500
      // + 1000 + 1500 = 4000 ms.
      System.Threading.Thread.Sleep(1500);
    }

    public MivaDex.ElviVan.StarBluetoothManager.StarBluetoothSettingCapability BluetoothDeviceNameCapability
    {
      get{ return this.bluetoothDeviceNameCapability; }
      set{ this.bluetoothDeviceNameCapability = value; }
    }
    
    public MivaDex.ElviVan.StarBluetoothManager.StarBluetoothSettingCapability iOSPortNameCapability
    {
      get{ return this.iosPortNameCapability; }
      set{ this.iosPortNameCapability = value; }
    } 
 
    public MivaDex.ElviVan.StarBluetoothManager.StarBluetoothSettingCapability PinCodeCapability 
    {
      get{ return this.pinCodeCapability; }
      set{ this.pinCodeCapability = value; }
    } 
 
    public MivaDex.ElviVan.StarBluetoothManager.StarBluetoothSettingCapability AutoConnectCapability 
    {
      get{ return this.autoConnectCapability; }
      set{ this.autoConnectCapability = value; }
    } 
 
    public MivaDex.ElviVan.StarBluetoothManager.StarBluetoothSettingCapability SecurityTypeCapability 
    {
      get{ return this.securityTypeCapability; }
      set{ this.securityTypeCapability = value; }
    } 
 
    public MivaDex.ElviVan.StarBluetoothManager.StarBluetoothSettingCapability PairingPermissionCapability 
    {
      get{ return this.pairingPermissionCapability; }
      set{ this.pairingPermissionCapability = value; }
    } 
 
    public MivaDex.ElviVan.StarBluetoothManager.StarBluetoothSettingCapability DiscoveryPermissionCapability 
    {
      get{ return this.discoveryPermissionCapability; }
      set{ this.discoveryPermissionCapability = value; }
    } 
 
    public MivaDex.ElviVan.StarBluetoothManager.StarBluetoothSettingCapability BluetoothDiagnosticModeCapability 
    {
      get{ return this.bluetoothDiagnosticModeCapability; }
      set{ this.bluetoothDiagnosticModeCapability = value; }
    } 
 
    public String BluetoothDeviceName 
    {
      get{ return this.bluetoothDeviceName; }
      set{ this.SetBluetoothDeviceName(value); }
    } 
 
    public void SetBluetoothDeviceName(System.String bluetoothDeviceName) 
    {
      if (bluetoothDeviceName == null) {
        this.bluetoothDeviceName = null;
        return;
      }
 
      // A name must be 1 to 16 characters from the listed set. The double quote is not in the set
      // because the value is sent inside quotes. Null clears the value, and Apply then skips it.
      if (bluetoothDeviceName.Length < 1 || bluetoothDeviceName.Length > 16) {
        throw new MivaDex.ElviVan.PortException("Invalid bluetooth device name length. length = " + bluetoothDeviceName.Length);
      }
 
      if (System.Text.RegularExpressions.Regex.IsMatch(bluetoothDeviceName,"^[0-9a-zA-Z;:!?#$%&,.@_\\-= \\\\/\\*\\+~\\^\\[\\{\\(\\]\\}\\)\\|]+$")) {
        this.bluetoothDeviceName = bluetoothDeviceName;
      } else {
        throw new MivaDex.ElviVan.PortException("Invalid bluetooth device name characters.");
      }
    } 
 
    private void LoadBluetoothDeviceName() 
    {
      System.Byte[] cmd = System.Text.Encoding.GetEncoding("ASCII").GetBytes("AT*AGLN?\r");
      this.port.WritePort(cmd, 0, (uint)cmd.Length);
 
      System.String rtn = ReadResponseFor("*AGLN:");
      this.bluetoothDeviceName = ExtractQuotedValue(rtn);
    }

    private void ApplyBluetoothDeviceName()  {
      if (this.bluetoothDeviceName == null) {
        return;
      }
 
      // Every set command in this class ends with ",1" and waits for OK.
      System.Byte[] cmd = System.Text.Encoding.GetEncoding("ASCII").GetBytes("AT*AGLN=\"" + this.bluetoothDeviceName + "\",1\r");
      this.port.WritePort(cmd, 0, (uint)cmd.Length);
      WaitForOk();
    }

    public String iOSPortName 
    {
      get{ return this.iosPortName; }
      set{ this.SetIOSPortName(value); }
    } 
 
    public void SetIOSPortName(System.String iosPortName) 
    {
      if (iosPortName == null) {
        this.iosPortName = null;
        return;
      }
 
      if (iosPortName.Length < 1 || iosPortName.Length > 16) {
        throw new MivaDex.ElviVan.PortException("Invalid iOS port name length. length = " + iosPortName.Length);
      }
 
      if (System.Text.RegularExpressions.Regex.IsMatch(iosPortName, "^[0-9a-zA-Z;:!?#$%&,.@_\\-= \\\\/\\*\\+~\\^\\[\\{\\(\\]\\}\\)\\|]+$")) {
        this.iosPortName = iosPortName;
      } else {
        throw new MivaDex.ElviVan.PortException("Invalid iOS port name characters.");
      }
    } 
 
    private void LoadIOSPortName()  {
      System.Byte[] cmd = System.Text.Encoding.GetEncoding("ASCII").GetBytes("AT*ADIPS?\r");
      this.port.WritePort(cmd, 0, (uint)cmd.Length);
 
      System.String strBuffer = ReadResponseFor("*ADIPS:");
      this.iosPortName = ExtractQuotedValue(strBuffer);
    }

    private void ApplyIOSPortName()  {
      if (this.iosPortName == null) {
        return;
      }
 
      // The current value is queried first so the fields after the quoted name can be sent back
      // unchanged. For example, the reply *ADIPS:"old",5,1\r is cut to ,5,1, and the command
      // becomes AT*ADIPS="new",5,1,1\r.
      System.Byte[] cmd = System.Text.Encoding.GetEncoding("ASCII").GetBytes("AT*ADIPS?\r");
      this.port.WritePort(cmd, 0, (uint)cmd.Length);
 
      System.String strBuffer = ReadResponseFor("*ADIPS:");
      strBuffer = strBuffer.Substring(0, strBuffer.IndexOf("\r"));
      strBuffer = strBuffer.Substring(strBuffer.IndexOf("\"") + 1);
      strBuffer = strBuffer.Substring(strBuffer.IndexOf("\"") + 1);
 
      String cmdStr = "AT*ADIPS=\"" + this.iosPortName + "\"" + strBuffer + ",1\r";
      System.Byte[] setCommand = System.Text.Encoding.GetEncoding("ASCII").GetBytes(cmdStr);
      this.port.WritePort(setCommand, 0, (uint)setCommand.Length);
      WaitForOk();
    }

    public System.String PinCode 
    {
      get{ return this.pinCode; }
      set{ this.SetPinCode(value); }
    } 
 
    public void SetPinCode(System.String pinCode) 
    {
      if (pinCode == null) {
        this.pinCode = null;
        return;
      }
 
      // A PIN must be 4 to 16 letters or digits. Null leaves the PIN unsent.
      if (pinCode.Length < 4 || pinCode.Length > 16) {
        throw new MivaDex.ElviVan.PortException("Invalid pincode characters length. length = " + pinCode.Length);
      }
 
      if (System.Text.RegularExpressions.Regex.IsMatch(pinCode, "^[0-9a-zA-Z]+$")) {
        this.pinCode = pinCode;
      } else {
        throw new MivaDex.ElviVan.PortException("Invalid pincode characters.");
      }
    } 
 
    private void ApplyPinCode() {
      if (this.pinCode == null) {
        return;
      }
 
      System.Byte[] cmd = System.Text.Encoding.GetEncoding("ASCII").GetBytes("AT*AGFP=\"" + this.pinCode + "\",1\r");
      this.port.WritePort(cmd, 0, (uint)cmd.Length);
      WaitForOk();
    }

    public System.Boolean AutoConnect 
    {
      get{ return this.autoConnect; }
      set{ this.autoConnect = value; }
    } 
 
    private void LoadAutoConnect() 
    {
      // AutoConnect is true only when default connect reports 0 and reconnect reports 1. Any other
      // combination, including unrecognised replies, gives false.
      System.Boolean defaultConnect = IsDefaultConnectEnabled();
      System.Boolean reconnect = IsReconnectEnabled();
 
      if (defaultConnect == true && reconnect == true)
        this.AutoConnect = true;
      else
        this.AutoConnect = false;
    }

    private void ApplyAutoConnect() {
      ValidateAutoConnect();
      // The three commands go out in this order. A failure partway can leave default connect and
      // reconnect out of step.
      ApplyDefaultConnect();
      ApplyReconnect();
      ApplyRemotePeer();
    }

    public MivaDex.ElviVan.StarBluetoothManager.StarBluetoothSecurity SecurityType 
    {
      get{ return this.securityType; }
      set{ this.SetSecurityType(value); }
    } 
 
    public void SetSecurityType(MivaDex.ElviVan.StarBluetoothManager.StarBluetoothSecurity securityType) 
    {
      // SSP and PINCODE force PairingPermission to true. DISABLE leaves it as it is.
      switch (securityType) {
        case MivaDex.ElviVan.StarBluetoothManager.StarBluetoothSecurity.SSP:
        case MivaDex.ElviVan.StarBluetoothManager.StarBluetoothSecurity.PINCODE:
          this.PairingPermission = true; 
          break;
      }
      this.securityType = securityType;
    } 
 
    private void LoadSecurityType() 
    {
      System.Byte[] cmd = System.Text.Encoding.GetEncoding("ASCII").GetBytes("AT*AGSM?\r");
      this.port.WritePort(cmd, 0, (uint)cmd.Length);
 
      System.String strBuffer = ReadResponseFor("*AGSM:");
      // Reply 2 maps to PINCODE, 4 to SSP and 1 to DISABLE. Any other reply leaves securityType
      // unchanged.
      if (PortHelper.HasPrefix(strBuffer, "*AGSM:2")) {
        this.securityType = MivaDex.ElviVan.StarBluetoothManager.StarBluetoothSecurity.PINCODE;
      } else {
        if (PortHelper.HasPrefix(strBuffer, "*AGSM:4")) {
          this.securityType = MivaDex.ElviVan.StarBluetoothManager.StarBluetoothSecurity.SSP;
        } else {
          if (PortHelper.HasPrefix(strBuffer, "*AGSM:1")) {
            this.securityType = MivaDex.ElviVan.StarBluetoothManager.StarBluetoothSecurity.DISABLE;
          }
        }
      }
    } 
 
    private void ApplySecurityType() {
      ValidateAutoConnect();
 
      String cmd_str;
      switch (this.securityType) {
        case MivaDex.ElviVan.StarBluetoothManager.StarBluetoothSecurity.DISABLE:
          cmd_str = "AT*AGSM=1,1\r";
          break;
        case MivaDex.ElviVan.StarBluetoothManager.StarBluetoothSecurity.SSP:
        // Every type other than DISABLE and PINCODE sends mode 4.
        default: 
          cmd_str = "AT*AGSM=4,1\r";
          break;
        case MivaDex.ElviVan.StarBluetoothManager.StarBluetoothSecurity.PINCODE:
          cmd_str = "AT*AGSM=2,1\r";
          break;
      }
 
      System.Byte[] cmd = System.Text.Encoding.GetEncoding("ASCII").GetBytes(cmd_str);
      this.port.WritePort(cmd, 0, (uint)cmd.Length);
      WaitForOk();
    }

    public System.String PortName 
    {
      get{ return this.portName; }
      set{ this.portName = value; }
    } 
 
    public System.String PortSettings 
    {
      get{ return this.portSettings; }
      set{ this.portSettings = value; }
    } 
 
    public System.Int32 TimeoutMillis 
    {
      get{ return this.timeoutMillis; }
      set{ this.timeoutMillis = value; }
    } 
 
    public MivaDex.ElviVan.StarBluetoothManager.StarDeviceType DeviceType 
    {
      get{ return this.deviceType; }
      set{ this.deviceType = value; }
    } 
 
    public System.Boolean IsOpened 
    {
      get{ return this.isOpened; }
      set{ this.isOpened = value; }
    } 
 
    public System.Boolean PairingPermission 
    {
      get{ return this.pairingPermission; }
      set{ this.SetPairingPermission(value); }
    } 
 
    public void SetPairingPermission(System.Boolean pairingPermission) 
    {
      // While the security type is SSP or PINCODE, the requested value is ignored and permission
      // stays true. Only DISABLE lets false through.
      switch (this.SecurityType) {
        case MivaDex.ElviVan.StarBluetoothManager.StarBluetoothSecurity.SSP:
        case MivaDex.ElviVan.StarBluetoothManager.StarBluetoothSecurity.PINCODE:
          this.pairingPermission = true;
          return;
      }
      this.pairingPermission = pairingPermission;
    } 
 
    private void LoadPairingPermission() 
    {
      System.Byte[] cmd = System.Text.Encoding.GetEncoding("ASCII").GetBytes("AT*AGPM?\r");
      this.port.WritePort(cmd, 0, (uint)cmd.Length);
 
      System.String strBuffer = ReadResponseFor("*AGPM:");
      // Reply 1 means not permitted and 2 means permitted. Other replies keep the current value.
      // The field is written directly here, so the SSP/PINCODE rule is not applied.
      if (strBuffer.StartsWith("*AGPM:1")) {
        this.pairingPermission = false;
      } else {
        if (strBuffer.StartsWith("*AGPM:2"))
          this.pairingPermission = true;
      }
    } 
 
    private void ApplyPairingPermission() 
    {
      String cmd_str;
      if (this.pairingPermission)
        cmd_str = "AT*AGPM=2,1\r";
      else {
        cmd_str = "AT*AGPM=1,1\r";
      }
 
      System.Byte[] cmd = System.Text.Encoding.GetEncoding("ASCII").GetBytes(cmd_str);
      this.port.WritePort(cmd, 0, (uint)cmd.Length);
      WaitForOk();
    } 
 
    public System.Boolean DiscoveryPermission 
    {
      get{ return this.discoveryPermission; }
      set{ this.discoveryPermission = value; }
    } 
 
    public System.Boolean BluetoothDiagnosticMode 
    {
      get{ return this.bluetoothDiagnosticMode; }
      set{ this.bluetoothDiagnosticMode = value; }
    } 
 
    private void EnterCommandMode() {
      if (this.port == null) {
        throw new MivaDex.ElviVan.PortException("The port is null");
      }
 
      System.Threading.Thread.Sleep(1000);
 
      // The escape bytes switch the port into command mode. The pauses on both sides of this write
      // are part of that sequence.
      System.Byte[] escapeSequence = new Byte[]{47, 47, 47};
      this.port.WritePort(escapeSequence, 0, (uint)escapeSequence.Length);
 
      System.Threading.Thread.Sleep(1500);
 
      System.Byte[] localAddressQuery = System.Text.Encoding.GetEncoding("ASCII").GetBytes("AT*AILBA?\r");
      this.port.WritePort(localAddressQuery, 0, (uint)localAddressQuery.Length);
 
      // The local address query confirms command mode. The reply must contain OK and *AILBA:
      // followed by 12 characters, or Open fails.
      ReadResponse("*AILBA:", 12);
    }

    private void ExitCommandMode() {
      if (this.port == null) {
        throw new MivaDex.ElviVan.PortException("The port is null");
      }
 
      System.Byte[] cmd = System.Text.Encoding.GetEncoding("ASCII").GetBytes("AT*ADDM\r");
      this.port.WritePort(cmd, 0, (uint)cmd.Length);
      WaitForOk();
    }

    private System.Boolean IsDefaultConnectEnabled() 
    {
      System.Boolean autoConnect = false;
 
      System.Byte[] cmd = System.Text.Encoding.GetEncoding("ASCII").GetBytes("AT*ADDCP?\r");
      this.port.WritePort(cmd, 0, (uint)cmd.Length);
      System.String strBuffer = ReadResponseFor("*ADDCP:");
 
      if (PortHelper.HasPrefix(strBuffer, "*ADDCP:0")) {
        autoConnect = true;
      } else {
        // Reply 0 means enabled and 255 means disabled. Any other reply counts as disabled.
        if (PortHelper.HasPrefix(strBuffer, "*ADDCP:255"))
          autoConnect = false;
      }
      return autoConnect;
    }

    private System.Boolean IsReconnectEnabled() 
    {
      System.Boolean autoConnect = false;
 
      System.Byte[] cmd = System.Text.Encoding.GetEncoding("ASCII").GetBytes("AT*ADNRP?\r");
      this.port.WritePort(cmd, 0, (uint)cmd.Length);
      System.String strBuffer = ReadResponseFor("*ADNRP:");
 
      if (PortHelper.HasPrefix(strBuffer, "*ADNRP:1")) {
        autoConnect = true;
      } else {
        if (PortHelper.HasPrefix(strBuffer, "*ADNRP:0"))
          autoConnect = false;
      }
      return autoConnect;
    }

    private void ApplyDefaultConnect() 
    {
      System.String cmd_str = this.AutoConnect ? "0" : "255";
 
      System.Byte[] cmd = System.Text.Encoding.GetEncoding("ASCII").GetBytes("AT*ADDCP=" + cmd_str + ",1\r");
      this.port.WritePort(cmd, 0, (uint)cmd.Length);
      WaitForOk();
    }

    private void ApplyReconnect() 
    {
      String cmd_str = this.AutoConnect ? "1" : "0";
 
      System.Byte[] cmd = System.Text.Encoding.GetEncoding("ASCII").GetBytes("AT*ADNRP=" + cmd_str + ",1\r");
      this.port.WritePort(cmd, 0, (uint)cmd.Length);
      WaitForOk();
    }

    private void ApplyRemotePeer() 
    {
      // Enabling writes the fixed peer entry, and disabling writes the zeroed entry. Both end with
      // an empty quoted string.
      System.String cmd_str = this.AutoConnect ? "0,0012F3112233,2,1,\"\"" : "0,000000000000,0,0,\"\"";
 
      System.Byte[] cmd = System.Text.Encoding.GetEncoding("ASCII").GetBytes("AT*ADWDRP=" + cmd_str + ",1\r");
      this.port.WritePort(cmd, 0, (uint)cmd.Length);
      WaitForOk();
    }

    /// <summary>
    /// Bytes are collected until OK appears. An ERROR anywhere throws, even if OK arrived too. With
    /// a null keyword the result is OkResponse. Otherwise the result is the text from the keyword
    /// on, cut to keyword length plus valueLength when that is non-zero. For example, "*AILBA:"
    /// with 12 gives 19 characters, and a shorter remainder throws from Substring.
    /// </summary>
    private System.String ReadResponse(System.String respStr, Int32 valueLength)  {
      //The keyword what is used for recognizing response to command like "*AGLN:"
      System.Collections.Generic.List<byte> all = new System.Collections.Generic.List<byte>();
      // The timeout runs from the first read, so the whole reply must arrive within TimeoutMillis.
      System.DateTime baseTime = System.DateTime.Now;
 
      while (true) {
        if (PortHelper.HasTimedOut(baseTime, this.TimeoutMillis)) {
          throw new MivaDex.ElviVan.PortException("Occured the timeout during reading the response data.");
        }
 
        System.Byte[] buffer = new System.Byte[512];
        System.UInt32 readSize = this.port.ReadPort(ref buffer, 0, (uint)buffer.Length);
 
        if (readSize < 0) {
          throw new MivaDex.ElviVan.PortException("Could not read the response data.");
        }
 
        Byte[] readBuffer = new Byte[readSize];
        System.Array.Copy(buffer, 0, readBuffer, 0, readSize);
        all.AddRange(readBuffer);
 
        // The whole buffer is decoded again on each pass, so a keyword split across two reads is
        // still found.
        System.String response = System.Text.Encoding.GetEncoding("ASCII").GetString(all.ToArray());
        if (PortHelper.Contains(response, ErrorResponse)) {
          throw new MivaDex.ElviVan.PortException("Returned the error response from printer.");
        }
        if (!PortHelper.Contains(response, OkResponse)) {
          System.Threading.Thread.Sleep(200);
          continue;
        }
        if (respStr == null) {
          return OkResponse;
        }
        if (!PortHelper.Contains(response, respStr)) {
          // OK has arrived but the keyword has not, so reading continues without a pause until the
          // keyword shows up or the timeout hits.
          continue;
        }
        Int32 sIdx = response.IndexOf(respStr);
        response = response.Substring(sIdx);
        if (valueLength == 0) {
          return response;
        }
 
        return response.Substring(0, respStr.Length + valueLength);
      }
    }

    private System.String ReadResponseFor(System.String respStr) {
      return ReadResponse(respStr, 0);
    }

    private System.String ReadResponseOfLength(Int32 length) {
      return ReadResponse(null, length);
    }

    private void WaitForOk() {
      ReadResponse(null, 0);
    }

    private void ValidateAutoConnect() 
    {
      // Auto connect is refused with PINCODE security. Both Apply steps check this before sending
      // anything.
      if (AutoConnect && this.securityType == MivaDex.ElviVan.StarBluetoothManager.StarBluetoothSecurity.PINCODE)
        throw new MivaDex.ElviVan.PortException("When securityType is PINCODE, autoConnect can not set \"true\".");
    }

    /// <summary>
    /// Returns the text between the first two quotes, for example abc from *X:"abc",1. A reply
    /// without a closing quote throws from Substring.
    /// </summary>
    private System.String ExtractQuotedValue(System.String response) 
    {
      Int32 sIdx = response.IndexOf("\"") + 1;
      response = response.Substring(sIdx);
      Int32 eIdx = response.IndexOf("\"");
      return response.Substring(0, eIdx);
    }
}
