/*
 * Gives callers one Bluetooth settings interface that picks an implementation from the device type
 * and forwards every call to it. The constructor rejects port names that BluetoothPortFinder does
 * not accept as Bluetooth, then builds either PortablePrinterBluetoothPort or
 * StarBluetoothSettings. All later methods and properties pass straight through, so call-order
 * rules such as Open before LoadSetting or Apply come from the chosen implementation. The nested
 * enums define the device types, security modes and capability flags used by
 * PortablePrinterBluetoothPort.
 */
using System;
using MivaDex.ElviVan;

namespace MivaDex.ElviVan
{
    /// <summary>
    /// Wraps one BluetoothPortBase chosen at construction; mPortManager is never replaced
    /// afterwards.
    /// </summary>
    public class StarBluetoothManager : BluetoothPortBase
    {
        /// <summary>
        /// Only StarDeviceTypePortablePrinter selects the portable implementation; any other value,
        /// including an undefined cast, goes to StarBluetoothSettings.
        /// </summary>
        public enum StarDeviceType
        {
            StarDeviceTypeDesktopPrinter = 0,
            StarDeviceTypePortablePrinter = 1
        };

        /// <summary>
        /// In PortablePrinterBluetoothPort, SSP is written with the same byte as DISABLE and is
        /// never returned by a load.
        /// </summary>
        public enum StarBluetoothSecurity
        {
            DISABLE = 0, SSP = 1, PINCODE = 2
        };

        /// <summary>
        /// SUPPORT is 0, so a default-initialised value reads as SUPPORT;
        /// PortablePrinterBluetoothPort sets NOSUPPORT explicitly in its constructor.
        /// </summary>
        public enum StarBluetoothSettingCapability
        {
            SUPPORT = 0, NOSUPPORT = 1
        };

        private BluetoothPortBase mPortManager;

        /// <summary>
        /// Throws PortException before creating anything when the port name fails the Bluetooth
        /// prefix check; no port is opened here.
        /// </summary>
        public StarBluetoothManager(String portName, String portSettings, int timeoutMillis, StarDeviceType starDeviceType)
        {
            BluetoothPortFinder discovery = new BluetoothPortFinder();
            if (!discovery.MatchesPrefix(portName))
            {
                throw new PortException("This fuction is available form the bluetooth interface.");
            }

            if (starDeviceType == StarDeviceType.StarDeviceTypePortablePrinter)
            {
                mPortManager = new PortablePrinterBluetoothPort(portName, portSettings, timeoutMillis, starDeviceType);
            }
            else
            {
                mPortManager = new StarBluetoothSettings(portName, portSettings, timeoutMillis, starDeviceType);
            }
        }

        public void Open()
        {
            mPortManager.Open();
        }

        public void Close()
        {
            mPortManager.Close();
        }

        public void Apply()
        {
            mPortManager.Apply();
        }

        public void LoadSetting()
        {
            mPortManager.LoadSetting();
        }

        /// <summary>
        /// The capability properties have only getters here; in PortablePrinterBluetoothPort their
        /// values change when settings are loaded.
        /// </summary>
        public StarBluetoothSettingCapability BluetoothDeviceNameCapability
        {
            get
            {
                return mPortManager.BluetoothDeviceNameCapability;
            }
        }

        public StarBluetoothSettingCapability iOSPortNameCapability
        {
            get
            {
                return mPortManager.iOSPortNameCapability;
            }
        }

        public StarBluetoothSettingCapability PinCodeCapability
        {
            get
            {
                return mPortManager.PinCodeCapability;
            }
        }

        public StarBluetoothSettingCapability AutoConnectCapability
        {
            get
            {
                return mPortManager.AutoConnectCapability;
            }
        }

        public StarBluetoothSettingCapability SecurityTypeCapability
        {
            get
            {
                return mPortManager.SecurityTypeCapability;
            }
        }

        public StarBluetoothSettingCapability PairingPermissionCapability
        {
            get
            {
                return mPortManager.PairingPermissionCapability;
            }
        }

        public StarBluetoothSettingCapability DiscoveryPermissionCapability
        {
            get
            {
                return mPortManager.DiscoveryPermissionCapability;
            }
        }

        public StarBluetoothSettingCapability BluetoothDiagnosticModeCapability
        {
            get
            {
                return mPortManager.BluetoothDiagnosticModeCapability;
            }
        }

        /// <summary>
        /// Setters forward directly, so the wrapped object's validation applies; in
        /// PortablePrinterBluetoothPort an invalid name throws PortException from this setter.
        /// </summary>
        public String BluetoothDeviceName
        {
            get
            {
                return mPortManager.BluetoothDeviceName;
            }
            set
            {
                mPortManager.BluetoothDeviceName = value;
            }
        }

        public String iOSPortName
        {
            get
            {
                return mPortManager.iOSPortName;
            }
            set
            {
                mPortManager.iOSPortName = value;
            }
        }

        /// <summary>
        /// In PortablePrinterBluetoothPort the PIN is never read from the printer, so the getter
        /// returns only what was set here.
        /// </summary>
        public String PinCode
        {
            get
            {
                return mPortManager.PinCode;
            }
            set
            {
                mPortManager.PinCode = value;
            }
        }

        public bool AutoConnect
        {
            get
            {
                return mPortManager.AutoConnect;
            }
            set
            {
                mPortManager.AutoConnect = value;
            }
        }

        public StarBluetoothSecurity SecurityType
        {
            get
            {
                return mPortManager.SecurityType;
            }
            set
            {
                mPortManager.SecurityType = value;
            }
        }

        /// <summary>
        /// Connection values are exposed read-only here, though the wrapped object's own setters
        /// are public.
        /// </summary>
        public String PortName
        {
            get
            {
                return mPortManager.PortName;
            }
        }

        public String PortSettings
        {
            get
            {
                return mPortManager.PortSettings;
            }
        }

        public int TimeoutMillis
        {
            get
            {
                return mPortManager.TimeoutMillis;
            }
        }

        public StarDeviceType DeviceType
        {
            get
            {
                return mPortManager.DeviceType;
            }
        }

        public bool IsOpened
        {
            get
            {
                return mPortManager.IsOpened;
            }
        }

        /// <summary>
        /// Settable here, but PortablePrinterBluetoothPort never writes it to the printer and
        /// resets it to true on LoadSetting.
        /// </summary>
        public bool PairingPermission
        {
            get
            {
                return mPortManager.PairingPermission;
            }
            set
            {
                mPortManager.PairingPermission = value;
            }
        }

        public bool DiscoveryPermission
        {
            get
            {
                return mPortManager.DiscoveryPermission;
            }
            set
            {
                mPortManager.DiscoveryPermission = value;
            }
        }

        public bool BluetoothDiagnosticMode
        {
            get
            {
                return mPortManager.BluetoothDiagnosticMode;
            }
            set
            {
                mPortManager.BluetoothDiagnosticMode = value;
            }
        }
    }
}
