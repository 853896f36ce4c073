/*
 * Exercises StarBluetoothManager against an in-process virtual printer that is reached through a
 * Bluetooth port name. Each settings test follows the same cycle: open a manager, load the
 * printer's current settings, change them, apply, close, then open a fresh manager to confirm the
 * values persisted. Desktop and portable types keep their values in separate stores on the virtual
 * printer, so assertions read DesktopSettings by string key or PortableSettings by character. The
 * remaining tests check the exact messages thrown by setters, by Apply and LoadSetting before
 * Open, and the rules that tie the security type to pairing permission and auto connect.
 */
using System;
using MivaDex.ElviVan;
using Xunit;
using DeviceType = MivaDex.ElviVan.StarBluetoothManager.StarDeviceType;
using Security = MivaDex.ElviVan.StarBluetoothManager.StarBluetoothSecurity;
using Capability = MivaDex.ElviVan.StarBluetoothManager.StarBluetoothSettingCapability;

namespace ElviVan.Tests
{
    public class BluetoothTests
    {
        /// <summary>
        /// Open must come before LoadSetting, which otherwise throws "Do not open a port.", as
        /// RefusesInvalidValuesAndUseBeforeOpen shows. Every manager in this class uses the same
        /// port name, empty settings and 5000 ms timeout, and the caller is responsible for closing
        /// the one returned here.
        /// </summary>
        private static StarBluetoothManager OpenAndLoad(DeviceType type)
        {
            StarBluetoothManager manager = new StarBluetoothManager("BT:COM5", "", 5000, type);
            manager.Open();
            manager.LoadSetting();
            return manager;
        }

        [Fact]
        public void ChangesDesktopPrinterSettings()
        {
            // The configure callback seeds desktop key AGSM with "2" before the printer starts.
            // Passing true puts the printer on the device data port, which BT: names reach through
            // the environment variable set by StartPrinter.
            using (VirtualPrinter.VirtualPrinter printer = TestHost.StartPrinter(true, p => p.DesktopSettings["AGSM"] = "2"))
            {
                StarBluetoothManager manager = OpenAndLoad(DeviceType.StarDeviceTypeDesktopPrinter);
                // These are the virtual printer's initial desktop values as read back by
                // LoadSetting.
                Assert.Equal("Star Micronics", manager.BluetoothDeviceName);
                Assert.Equal(Security.PINCODE, manager.SecurityType);
                Assert.False(manager.AutoConnect);
                Assert.Equal(Capability.NOSUPPORT, manager.DiscoveryPermissionCapability);
                Assert.Equal(Capability.NOSUPPORT, manager.BluetoothDiagnosticModeCapability);
                // The five new values are only staged on the manager; they reach the printer when
                // Apply runs.
                manager.BluetoothDeviceName = "Counter 1";
                manager.iOSPortName = "Counter";
                manager.PinCode = "9876";
                manager.SecurityType = Security.SSP;
                manager.AutoConnect = true;
                manager.Apply();
                manager.Close();
                Assert.False(manager.IsOpened);

                // A new manager reloads from the printer, so reading SSP proves Apply wrote the
                // value rather than the first instance holding it.
                StarBluetoothManager second = OpenAndLoad(DeviceType.StarDeviceTypeDesktopPrinter);
                Assert.Equal(Security.SSP, second.SecurityType);
                second.SecurityType = Security.DISABLE;
                second.Apply();
                second.Close();
                // These checks run after Close, so loaded values stay readable on a closed
                // manager.
                Assert.Equal("Counter 1", second.BluetoothDeviceName);
                Assert.Equal("Counter", second.iOSPortName);
                Assert.True(second.AutoConnect);
                // The desktop store keeps the pin code wrapped in double quotes, while the
                // portable test below finds it stored bare.
                Assert.Equal("\"9876\"", printer.DesktopSettings["AGFP"]);

                // A third load confirms that DISABLE, applied by the second manager, was written
                // too.
                StarBluetoothManager third = OpenAndLoad(DeviceType.StarDeviceTypeDesktopPrinter);
                third.Close();
                Assert.Equal(Security.DISABLE, third.SecurityType);
            }
        }

        [Fact]
        public void ChangesPortablePrinterSettings()
        {
            using (VirtualPrinter.VirtualPrinter printer = TestHost.StartPrinter(true))
            {
                StarBluetoothManager manager = OpenAndLoad(DeviceType.StarDeviceTypePortablePrinter);
                // "Star Portable" is the virtual printer's initial portable device name.
                Assert.Equal("Star Portable", manager.BluetoothDeviceName);
                Assert.False(manager.AutoConnect);
                manager.BluetoothDeviceName = "Van 7";
                manager.iOSPortName = "Van";
                manager.PinCode = "5555";
                manager.AutoConnect = true;
                // A portable printer accepts PINCODE together with AutoConnect true; the desktop
                // type rejects that pair on Apply in a later test.
                manager.SecurityType = Security.PINCODE;
                manager.Apply();
                manager.Close();

                StarBluetoothManager second = OpenAndLoad(DeviceType.StarDeviceTypePortablePrinter);
                second.Close();
                Assert.Equal("Van 7", second.BluetoothDeviceName);
                Assert.Equal("Van", second.iOSPortName);
                Assert.True(second.AutoConnect);
                Assert.Equal(Security.PINCODE, second.SecurityType);
                // The portable pin code is stored under setting '1' without quotes.
                Assert.Equal("5555", printer.PortableSettings['1']);
            }
        }

        [Fact]
        public void RefusesPortsOtherThanBluetooth()
        {
            // The constructor itself rejects a non-Bluetooth port name, before any port is opened;
            // the message is compared character for character.
            PortException refused = Assert.Throws<PortException>(() => new StarBluetoothManager("TCP:127.0.0.1", "", 5000, DeviceType.StarDeviceTypeDesktopPrinter));
            Assert.Equal("This fuction is available form the bluetooth interface.", refused.Message);
        }

        [Theory]
        [InlineData(DeviceType.StarDeviceTypeDesktopPrinter)]
        [InlineData(DeviceType.StarDeviceTypePortablePrinter)]
        public void RefusesInvalidValuesAndUseBeforeOpen(DeviceType type)
        {
            // No printer is started, so every check below runs on a manager that has never been
            // opened.
            StarBluetoothManager manager = new StarBluetoothManager("BT:COM5", "", 5000, type);
            // "Seventeen letters" is 9 + 1 + 7 = 17 characters, and the message reports that
            // length.
            Assert.Equal("Invalid bluetooth device name length. length = 17", Assert.Throws<PortException>(() => manager.BluetoothDeviceName = "Seventeen letters").Message);
            Assert.Equal("Invalid bluetooth device name characters.", Assert.Throws<PortException>(() => manager.BluetoothDeviceName = "Bad\"Name").Message);
            Assert.Equal("Invalid iOS port name characters.", Assert.Throws<PortException>(() => manager.iOSPortName = "Bad\"Name").Message);
            // A three-digit pin is refused, with its length in the message.
            Assert.Equal("Invalid pincode characters length. length = 3", Assert.Throws<PortException>(() => manager.PinCode = "123").Message);
            // Both Apply and LoadSetting require Open to have been called first.
            Assert.Equal("Do not open a port.", Assert.Throws<PortException>(() => manager.Apply()).Message);
            Assert.Equal("Do not open a port.", Assert.Throws<PortException>(() => manager.LoadSetting()).Message);
        }

        [Fact]
        public void DesktopSecurityForcesPairingPermission()
        {
            StarBluetoothManager manager = new StarBluetoothManager("BT:COM5", "", 5000, DeviceType.StarDeviceTypeDesktopPrinter);
            // While security is PINCODE, setting PairingPermission to false reads back true.
            // Security has to be set first for this check to mean anything.
            manager.SecurityType = Security.PINCODE;
            manager.PairingPermission = false;
            Assert.True(manager.PairingPermission);
            // Once security is DISABLE, the same false is kept.
            manager.SecurityType = Security.DISABLE;
            manager.PairingPermission = false;
            Assert.False(manager.PairingPermission);
        }

        [Fact]
        public void DesktopRefusesAutoConnectWithPinSecurityOnApply()
        {
            using (TestHost.StartPrinter(true))
            {
                StarBluetoothManager manager = OpenAndLoad(DeviceType.StarDeviceTypeDesktopPrinter);
                // Neither setter throws here, even though the pair conflicts; the conflict only
                // surfaces when Apply runs.
                manager.SecurityType = Security.PINCODE;
                manager.AutoConnect = true;
                PortException refused = Assert.Throws<PortException>(() => manager.Apply());
                // Close runs before the message assertion, so the port is closed even if that
                // assertion fails.
                manager.Close();
                Assert.Equal("When securityType is PINCODE, autoConnect can not set \"true\".", refused.Message);
            }
        }

        [Fact]
        public void PortableApplySkipsSettingsThePrinterLacks()
        {
            // Marking portable setting '4' as unsupported is what drives the capability and skip
            // checks below.
            using (VirtualPrinter.VirtualPrinter printer = TestHost.StartPrinter(true, p => p.UnsupportedPortableSettings = "4"))
            {
                StarBluetoothManager manager = OpenAndLoad(DeviceType.StarDeviceTypePortablePrinter);
                Assert.Equal(Capability.NOSUPPORT, manager.iOSPortNameCapability);
                Assert.Equal(Capability.SUPPORT, manager.BluetoothDeviceNameCapability);
                // An unsupported setting loads as null rather than as the printer's stored value.
                Assert.Null(manager.iOSPortName);
                manager.iOSPortName = "Van";
                manager.BluetoothDeviceName = "Van 8";
                manager.Apply();
                manager.Close();
                // Apply skipped the unsupported iOS port name, so '4' still holds its initial
                // value while the device name reached '2'.
                Assert.Equal("Star Portable", printer.PortableSettings['4']);
                Assert.Equal("Van 8", printer.PortableSettings['2']);
            }
        }
    }
}
