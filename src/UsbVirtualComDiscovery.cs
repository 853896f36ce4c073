/*
 * Lists USB devices whose description starts with a fixed device name as ports with a USBVEN:
 * prefix, and supplies fixed options for a small set of models. ListPorts reads the Windows device
 * list and looks up each device's model name and USB serial number through helpers. GetModelName
 * resolves a port name to a model by listing the ports again and matching by lowest COM number, by
 * port name or by serial. GetOptions uses that lookup to decide whether the opened port belongs to
 * one of the listed models.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MivaDex.ElviVan;

internal class UsbVirtualComDiscovery : PortFinderBase
{
	// Specific device of stA
	private static string[] stADevices =
		{
			"TSP113 (STR_T-001)",
			"TSP143 (STR_T-001)",
			"TSP113GT (STR_T-001)",
			"TSP143GT (STR_T-001)"
		};

	protected override string GetPrefix()
	{
		return "USBVEN:";
	}

	public override List<PortInfo> ListPorts()
	{
		List<PortInfo> ret = new List<PortInfo>();
		foreach (var winDevice in DeviceAddressTable.GetWindowsDeviceList())
		{
			if (IsUsbVendorPort(winDevice))
			{
				string portName = $"{GetPrefix()}{winDevice.DeviceId}";
				string modelName = DeviceAddressTable.GetDeviceModelName(winDevice);
				string deviceUsbId = GetDeviceUsbVendorId(winDevice);
				PortInfo p = new PortInfo(portName, "", modelName, deviceUsbId);
				ret.Add(p);
			}
		}
		return ret;
	}

	public override Dictionary<string, string> GetOptions(PrinterPort portSettings)
	{
		Dictionary<string, string> ret = new Dictionary<string, string>();

		// The opened handle is closed before the device lookup and reopened right after it,
		// whatever the lookup finds; a match yields a fixed model and an empty firmware value,
		// otherwise the dictionary stays empty.
		portSettings.CloseHandle();
		bool isValid = IsValidDevice(portSettings.OpenedPortName);
		portSettings.Reopen();
		if (isValid == true)
		{
			// Currently can not get Model and Firmware version of stA Tethered Printer by UsbVendorPort. 
			ret.Add("ModelName", "TSP100");
			ret.Add("FirmwareVersion", "");
		}

		return ret;
	}

	private bool IsValidDevice(string portName)
	{
		string matchedModelName = GetModelName(portName);

		if (stADevices.Contains<string>(matchedModelName))
		{
			return true;
		}
		return false;
	}

	private bool IsUsbVendorPort(UsbDeviceInfo device)
	{
		return PortHelper.HasPrefix(device.Description, "SMJ USB Device");
	}

	private string GetDeviceUsbVendorId(UsbDeviceInfo device)
	{
		// Tries three spellings of the friendly name in turn: description D and id X give "D (X)",
		// then "D(X)", then "D (X) ". The first non-empty serial wins, and an empty string means
		// none matched.
		string friendlyName = $"{device.Description} ({device.DeviceId})";
		string ret = PortHelper.FindUsbSerialNumber("FriendlyName", friendlyName);

		if (PortHelper.IsMatch(ret, ""))
		{
			string friendlyNameWithoutSpace = $"{device.Description}({device.DeviceId})";
			ret = PortHelper.FindUsbSerialNumber("FriendlyName", friendlyNameWithoutSpace);
		}

		if (PortHelper.IsMatch(ret, ""))
		{
			string friendlyNameWithTrailingSpace = $"{device.Description} ({device.DeviceId}) ";
			ret = PortHelper.FindUsbSerialNumber("FriendlyName", friendlyNameWithTrailingSpace);
		}
		return ret;
	}

	public string GetModelName(string portName)
	{
		ListPorts();
		string matchedPortNameOrIDOrSerial = StripPrefix(portName);

		string ret = "";
		// An empty stripped name picks the port with the lowest COM number; a parsable port number
		// is matched against the stripped port name; a parsable serial is matched against the USB
		// serial number; anything else gives an empty model.
		if (PortHelper.IsMatch(matchedPortNameOrIDOrSerial, ""))
		{
			ret = GetDeviceModelNameOfMinPortIndex();
		}
		else if (PortHelper.IsParsableIntPortNumber(matchedPortNameOrIDOrSerial))
		{
			ret = GetDeviceModelNameByPortNumber(matchedPortNameOrIDOrSerial);
		}
		else if (PortHelper.IsParsableIntSerial(matchedPortNameOrIDOrSerial))
		{
			ret = GetDeviceModelNameBySerial(matchedPortNameOrIDOrSerial);
		}

		return ret;
	}

	private string GetDeviceModelNameOfMinPortIndex()
	{
		string portNamePrefix = "COM";

		var portList = ListPorts();

		List<int> portNumberList = new List<int>();

		foreach (var portInfo in portList)
		{
			// Each stripped port name must be COM followed by digits, or int.Parse throws; for
			// example, COM7 and COM3 give 7 and 3, the sorted list [3, 7] selects COM3, and that
			// port's model is returned.
			string portNumberTmp = StripPrefix(portInfo.PortName).Substring(portNamePrefix.Length);
			portNumberList.Add(int.Parse(portNumberTmp));
		}

		if (portNumberList.Count == 0)
		{
			return "";
		}

		portNumberList.Sort();

		string portNameToBeFind = portNamePrefix + portNumberList[0].ToString();

		foreach (var portInfo in portList)
		{
			string portNameTmp = StripPrefix(portInfo.PortName);

			if (PortHelper.IsMatch(portNameToBeFind, portNameTmp))
			{
				return portInfo.ModelName;
			}
		}

		return "";
	}

	private string GetDeviceModelNameBySerial(string matchedSerialNumber)
	{
		var deviceList = ListPorts();

		foreach (var portInfo in deviceList)
		{
			if (PortHelper.IsMatch(matchedSerialNumber, portInfo.USBSerialNumber))
			{
				return portInfo.ModelName;
			}
		}

		return "";
	}

	private string GetDeviceModelNameByPortNumber(string matchedPortNumber)
	{
		var deviceList = ListPorts();

		foreach (var portInfo in deviceList)
		{
			string portNumTmp = StripPrefix(portInfo.PortName);

			if (PortHelper.IsMatch(matchedPortNumber, portNumTmp))
			{
				return portInfo.ModelName;
			}
		}

		return "";
	}
}
