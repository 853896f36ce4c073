/*
 * Lists Bluetooth serial ports as PortInfo entries whose names start with "BT:". ListPorts scans
 * WMI Win32_PnPEntity devices whose Name contains "COM". For each one it takes an address from the
 * DeviceID, keeps it if PortHelper.HasPrefix accepts it against KnownVendorPrefixes, and parses
 * its COM port name. Each record is then joined to DeviceAddressTable's entries by address, and
 * only records with a named entry become ports.
 */
using MivaDex.ElviVan;
using System;
using System.Collections.Generic;
using System.Management;

internal class BluetoothPortFinder : PortFinderBase
{
	/// <summary>
	/// Pairs the parsed COM port info with the 12-character address from the device's DeviceID so
	/// ListPorts can join it with a table entry.
	/// </summary>
	private struct DeviceRecord
	{
		private UsbDeviceInfo port;

		private string address;

		public UsbDeviceInfo Port
		{
			get
			{
				return this.port;
			}
			set
			{
				this.port = value;
			}
		}

		public string Address
		{
			get
			{
				return this.address;
			}
			set
			{
				this.address = value;
			}
		}

		public DeviceRecord(UsbDeviceInfo port, string address) : this()
		{
			this.Port = port;
			this.Address = address;
		}
	}

	protected override string GetPrefix()
	{
		return "BT:";
	}

	/// <summary>
	/// A new array is built on each read and is passed to both
	/// DeviceAddressTable.GetBluetoothDevices and the WMI scan.
	/// </summary>
	private static string[] KnownVendorPrefixes
	{
		get
		{
			return new string[]
			{
				"0012F3",
				"001162",
				"00150E",
				"1CB857",
				"8CDE52",
				"3481F4"
			};
		}
	}

	public override List<PortInfo> ListPorts()
	{
		List<PortInfo> list = new List<PortInfo>();
		DeviceAddressTable.DeviceAddressEntry[] entries = DeviceAddressTable.GetBluetoothDevices(BluetoothPortFinder.KnownVendorPrefixes);
		BluetoothPortFinder.DeviceRecord[] records = this.FindSerialPortDevices(BluetoothPortFinder.KnownVendorPrefixes);
		for (int i = 0; i < records.Length; i++)
		{
			BluetoothPortFinder.DeviceRecord record = records[i];
			DeviceAddressTable.DeviceAddressEntry entry = this.FindEntry(record, entries);
			// FindEntry returns an entry with an empty name when no address matched, so this skips
			// WMI devices that are absent from the table.
			if (!entry.Name.Equals(""))
			{
				string portName = this.GetPrefix() + record.Port.DeviceId;
				string macAddress = this.FormatMacAddress(record.Address);
				string modelName = entry.Name;
				PortInfo item = new PortInfo(portName, macAddress, modelName);
				list.Add(item);
			}
		}
		return list;
	}

	public override Dictionary<string, string> GetOptions(PrinterPort port)
	{
		return new Dictionary<string, string>();
	}

	/// <summary>
	/// Inserts colons into a 12-character address, and each index counts the colons already added,
	/// so "A1B2C3D4E5F6" becomes "A1:B2:C3:D4:E5:F6". Input shorter than 10 characters makes an
	/// Insert throw.
	/// </summary>
	private string FormatMacAddress(string address)
	{
		System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder(address);
		stringBuilder.Insert(2, ":");
		stringBuilder.Insert(5, ":");
		stringBuilder.Insert(8, ":");
		stringBuilder.Insert(11, ":");
		stringBuilder.Insert(14, ":");
		return stringBuilder.ToString();
	}

	private BluetoothPortFinder.DeviceRecord[] FindSerialPortDevices(string[] prefixes)
	{
		List<BluetoothPortFinder.DeviceRecord> list = new List<BluetoothPortFinder.DeviceRecord>();
		using (ManagementClass managementClass = new ManagementClass("Win32_PnPEntity"))
		{
			using (ManagementObjectCollection instances = managementClass.GetInstances())
			foreach (ManagementObject managementObject in instances)
			using (managementObject)
			{
				// A device is recorded only when it has a Name, a usable address, a prefix match
				// and a COM port name.
				if (this.IsComPort(managementObject))
				{
					object name = managementObject.GetPropertyValue("Name");
					if (name != null)
					{
						string deviceName = name.ToString();
						string bluetoothAddress = this.GetBluetoothAddress(managementObject);
						if (bluetoothAddress != null && PortHelper.HasPrefix(bluetoothAddress, prefixes))
						{
							string comPortName = this.GetComPortName(managementObject);
							if (comPortName != null)
							{
								UsbDeviceInfo deviceInfo = new UsbDeviceInfo(comPortName, deviceName);
								list.Add(new BluetoothPortFinder.DeviceRecord(deviceInfo, bluetoothAddress));
							}
						}
					}
				}
			}
		}
		return list.ToArray();
	}

	private bool IsComPort(ManagementObject device)
	{
		return this.NameContains(device, "COM");
	}

	private bool NameContains(ManagementObject device, string text)
	{
		object name = device.GetPropertyValue("Name");
		if (name == null)
		{
			return false;
		}
		return name.ToString().Contains(text);
	}

	/// <summary>
	/// Takes the 12 characters just before the last underscore in DeviceID, so a DeviceID ending
	/// "&amp;A1B2C3D4E5F6_C00000000" gives "A1B2C3D4E5F6".
	/// </summary>
	private string GetBluetoothAddress(ManagementObject device)
	{
		object deviceId = device.GetPropertyValue("DeviceID");
		if (deviceId == null)
		{
			return null;
		}
		string deviceIdText = deviceId.ToString();
		// This also covers a missing underscore, where LastIndexOf returns -1, so Substring never
		// gets a negative start.
		if (deviceIdText.LastIndexOf("_") < 12)
		{
			return null;
		}
		string address = deviceIdText.Substring(deviceIdText.LastIndexOf("_") - 12, 12);
		if (PortHelper.IsMatch(address, "000000000000"))
		{
			return null;
		}
		return address;
	}

	/// <summary>
	/// Trims Name to start at "COM", then tries 3, 2 and then 1 digits, stopping at the first
	/// candidate PortHelper.IsParsableIntPortNumber accepts. For "(COM12)" the 3-digit try gives
	/// "COM12)" and the 2-digit try gives "COM12".
	/// </summary>
	private string GetComPortName(ManagementObject device)
	{
		object name = device.GetPropertyValue("Name");
		if (name == null)
		{
			return null;
		}
		string portName = name.ToString();
		string prefix = "COM";
		int prefixIndex = portName.IndexOf(prefix);
		if (prefixIndex < 0)
		{
			return null;
		}
		portName = portName.Substring(prefixIndex);
		int[] digitCounts = new int[]
		{
			3,
			2,
			1
		};
		string result = null;
		for (int i = 0; i < digitCounts.Length; i++)
		{
			int digitCount = digitCounts[i];
			int length = prefix.Length + digitCount;
			if (portName.Length >= length)
			{
				result = portName.Substring(0, length);
				if (PortHelper.IsParsableIntPortNumber(result))
				{
					break;
				}
			}
		}
		// If no candidate is accepted, this holds the last one tried. It is null only when the
		// text from "COM" on is shorter than four characters.
		return result;
	}

	/// <summary>
	/// Renders the numeric address as lowercase hex, left-padded with zeros to 12 digits, so 0x1A2B
	/// gives "000000001a2b".
	/// </summary>
	private string ToHexAddress(ulong value)
	{
		string hex = value.ToString("x");
		for (int i = hex.Length; i < 12; i++)
		{
			hex = "0" + hex;
		}
		return hex;
	}

	/// <summary>
	/// Returns the first entry whose address matches the record's. Otherwise it returns a
	/// placeholder with address 0 and an empty name.
	/// </summary>
	private DeviceAddressTable.DeviceAddressEntry FindEntry(BluetoothPortFinder.DeviceRecord record, DeviceAddressTable.DeviceAddressEntry[] entries)
	{
		DeviceAddressTable.DeviceAddressEntry result = new DeviceAddressTable.DeviceAddressEntry(0uL, "");
		for (int i = 0; i < entries.Length; i++)
		{
			DeviceAddressTable.DeviceAddressEntry entry = entries[i];
			if (PortHelper.IsMatch(this.ToHexAddress(entry.Address), record.Address))
			{
				result = entry;
				break;
			}
		}
		return result;
	}
}
