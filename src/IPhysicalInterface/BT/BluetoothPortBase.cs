/*
 * Declares the members of a Bluetooth printer connection. Each configurable setting is paired with
 * a StarBluetoothManager capability value. IsOpened tracks the state between Open and Close. The
 * interface itself fixes no call order for Open, LoadSetting, Apply and Close.
 */
using System;
using MivaDex.ElviVan;

public interface BluetoothPortBase
{
    void Open();
    void Close();
    void Apply();
    void LoadSetting();

    /// <summary>
    /// Each of these eight capabilities matches, by name, one of the eight settable properties
    /// below.
    /// </summary>
    StarBluetoothManager.StarBluetoothSettingCapability BluetoothDeviceNameCapability { get; }
    StarBluetoothManager.StarBluetoothSettingCapability iOSPortNameCapability { get; }
    StarBluetoothManager.StarBluetoothSettingCapability PinCodeCapability { get; }
    StarBluetoothManager.StarBluetoothSettingCapability AutoConnectCapability { get; }
    StarBluetoothManager.StarBluetoothSettingCapability SecurityTypeCapability { get; }
    StarBluetoothManager.StarBluetoothSettingCapability PairingPermissionCapability { get; }
    StarBluetoothManager.StarBluetoothSettingCapability DiscoveryPermissionCapability { get; }
    StarBluetoothManager.StarBluetoothSettingCapability BluetoothDiagnosticModeCapability { get; }

    String BluetoothDeviceName { get; set; }
    String iOSPortName { get; set; }
    String PinCode { get; set; }
    bool AutoConnect { get; set; }
    StarBluetoothManager.StarBluetoothSecurity SecurityType { get; set; }
    /// <summary>
    /// PortName, PortSettings, TimeoutMillis, DeviceType and IsOpened are read-only. TimeoutMillis
    /// is signed here, while IPort.Timeout is uint.
    /// </summary>
    String PortName { get; }
    String PortSettings { get; }
    int TimeoutMillis { get; }
    StarBluetoothManager.StarDeviceType DeviceType { get; }
    bool IsOpened { get; }
    bool PairingPermission { get; set; }
    bool DiscoveryPermission { get; set; }
    bool BluetoothDiagnosticMode { get; set; }
}
