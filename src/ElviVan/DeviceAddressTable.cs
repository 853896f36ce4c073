/*
 * Reads the local machine registry to list USB device instances that have a port name, to find one
 * device's location string, and to list paired Bluetooth devices by address. GetUsbInstancePaths
 * builds every Enum\USB\<device>\<instance> path, and the two USB methods then probe each path
 * value by value through PortHelper.ReadRegistryValue. Each key walk and each value read holds
 * PortHelper.RegistryLock.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Win32;

internal static class DeviceAddressTable
{
	private const string UsbEnumKeyPath = "SYSTEM\\CurrentControlSet\\Enum\\USB";

	private const string BluetoothDevicesKeyPath = "SYSTEM\\CurrentControlSet\\Services\\BTHPORT\\Parameters\\Devices";

	/// <summary>
	/// Pairs the address parsed from a Bluetooth Devices subkey name with the text decoded from
	/// that subkey's Name value.
	/// </summary>
	public struct DeviceAddressEntry
	{
		public ulong Address;

		public string Name;

		public DeviceAddressEntry(ulong address, string name)
		{
			this.Address = address;
			this.Name = name;
		}
	}

	/// <summary>
	/// The USB device instances that have a port name (Device Parameters\PortName).
	/// </summary>
	public static List<UsbDeviceInfo> GetWindowsDeviceList()
	{
		List<UsbDeviceInfo> list = new List<UsbDeviceInfo>();
		// Instances without a PortName value under Device Parameters are skipped, and a missing
		// DeviceDesc becomes "".
		foreach (string instancePath in DeviceAddressTable.GetUsbInstancePaths())
		{
			object portName = PortHelper.ReadRegistryValue(Registry.LocalMachine, instancePath + "\\Device Parameters", "PortName");
			if (portName != null)
			{
				object description = PortHelper.ReadRegistryValue(Registry.LocalMachine, instancePath, "DeviceDesc");
				list.Add(new UsbDeviceInfo(portName.ToString(), description == null ? "" : description.ToString()));
			}
		}
		return list;
	}

	/// <summary>
	/// The product string that the device reports (LocationInformation of the instance with the device's port name).
	/// </summary>
	public static string GetDeviceModelName(UsbDeviceInfo device)
	{
		foreach (string instancePath in DeviceAddressTable.GetUsbInstancePaths())
		{
			object portName = PortHelper.ReadRegistryValue(Registry.LocalMachine, instancePath + "\\Device Parameters", "PortName");
			// The first instance in registry enumeration order whose PortName equals DeviceId,
			// ignoring case, wins. "" comes back both when none matches and when
			// LocationInformation is absent.
			if (portName != null && PortHelper.IsMatch(portName.ToString(), device.DeviceId))
			{
				object location = PortHelper.ReadRegistryValue(Registry.LocalMachine, instancePath, "LocationInformation");
				return location == null ? "" : location.ToString();
			}
		}
		return "";
	}

	/// <summary>
	/// The paired Bluetooth devices whose address starts with one of the prefixes.
	/// </summary>
	public static DeviceAddressEntry[] GetBluetoothDevices(string[] prefixes)
	{
		List<DeviceAddressEntry> list = new List<DeviceAddressEntry>();
		// The lock is held for the whole walk. The nested ReadRegistryValue call takes the same
		// lock again, which Monitor allows on the same thread.
		lock (PortHelper.RegistryLock)
		using (RegistryKey devices = Registry.LocalMachine.OpenSubKey(BluetoothDevicesKeyPath))
		{
			if (devices == null)
			{
				return list.ToArray();
			}
			foreach (string address in devices.GetSubKeyNames())
			{
				ulong value;
				// Names must be exactly 12 hex digits. For example, "0012F3010203" with prefix
				// "0012F3" parses to 0x0012F3010203, while shorter names, unlisted prefixes or
				// non-hex text are skipped.
				if (address.Length != 12 || !PortHelper.HasPrefix(address, prefixes) || !ulong.TryParse(address, System.Globalization.NumberStyles.HexNumber, null, out value))
				{
					continue;
				}
				object name = PortHelper.ReadRegistryValue(devices, address, "Name");
				byte[] bytes = name as byte[];
				// A binary Name is cut at the first NUL, so the bytes "Star\0\0" give "Star".
				// Other value types use ToString, and a missing value gives "".
				string text = bytes != null ? Encoding.ASCII.GetString(bytes).Split('\0')[0] : (name == null ? "" : name.ToString());
				list.Add(new DeviceAddressEntry(value, text));
			}
		}
		return list.ToArray();
	}

	public static List<string> GetUsbInstancePaths()
	{
		List<string> paths = new List<string>();
		lock (PortHelper.RegistryLock)
		using (RegistryKey usb = Registry.LocalMachine.OpenSubKey(UsbEnumKeyPath))
		{
			if (usb == null)
			{
				return paths;
			}
			foreach (string device in usb.GetSubKeyNames())
			{
				using (RegistryKey deviceKey = usb.OpenSubKey(device))
				{
					foreach (string instance in deviceKey.GetSubKeyNames())
					{
						// Paths are relative to HKLM, and the last segment is the instance key
						// name that callers read as the serial number.
						paths.Add(UsbEnumKeyPath + "\\" + device + "\\" + instance);
					}
				}
			}
		}
		return paths;
	}
}
