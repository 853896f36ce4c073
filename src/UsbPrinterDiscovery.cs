using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

using MivaDex.ElviVan;


internal class UsbPrinterDiscovery : PortFinderBase
{
	private static string[] targetPrinterNameList =
		{
			"Star SM-L200",
			"Star SM-L300",
			"Star SM-S210i",
			"Star SM-S220i",
			"Star SM-S230i",
			"Star SM-T300i",
			"Star SM-T400i",
			"Star BSC10",
			"Star BSC10BR",
			"Star TSP043",
			"Star FVP10",
			"Star SP500 Cutter (SP542)",
			"Star SP500 TearBar (SP512)",
			"Star SP700 TearBar (SP717)",
			"Star SP700 Cutter (SP747)",
			"Star SP700 TearBar (SP712)",
			"Star SP700 Cutter (SP742)",
			"Star TSP650II Cutter (TSP654II)",
			"Star TSP700II (TSP743II)",
			"Star TSP800II (TSP847II)",
			"Star TUP500 (TUP542)",
			"Star TUP500 Presenter (TUP592)",
			"Star TUP900 (TUP942)",
			"Star TUP900 Presenter (TUP992)",
			"Star POP10",
			"Star MCP21/20",
			"Star MCP30",
			"Star MCP31",
			"Star MCL21",
			"Star MCL32",
			"Star TSP100",
			"Star BSC10II",
		};

	private static string[] printerNameListStA =
		{
			"Star TSP100 Cutter (TSP143)",
			"Star TSP100 Tear Bar (TSP113)",
			"Star TSP143GT Cutter",
			"Star TSP113GT Tear Bar",
		};

	/// <summary>
	/// Both lists together. The stA names are also checked on their own by IsValidDeviceStA.
	/// </summary>
	private string[] GetTargetPrinterNameList()
	{
		List<string> list = new List<string>();
		list.AddRange(targetPrinterNameList);
		list.AddRange(printerNameListStA);
		return list.ToArray();
	}

	protected override string GetPrefix()
	{
		return "USBPRN:";
	}


	public override List<PortInfo> ListPorts()
	{
		List<PortInfo> ret = new List<PortInfo>();
		using (System.Printing.PrintServer printServer = new System.Printing.PrintServer())
		using (System.Printing.PrintQueueCollection printQueues = printServer.GetPrintQueues())
		foreach (var printQueue in printQueues)
		{
			// A queue is listed only when its driver name is exactly one of the target names and
			// its port name contains "USB".
			if (IsTargetPrinter(printQueue) && IsUsbPrinter(printQueue))
			{
				// The queue's full name follows the "USBPRN:" prefix. This is the name
				// IsValidDeviceStA compares with after stripping the prefix.
				string portName = $"{GetPrefix()}{printQueue.FullName}";
				string modelName = printQueue.QueueDriver.Name;
				string deviceUsbId = this.GetDeviceUsbVendorId(printQueue);
				PortInfo p = new PortInfo(portName, "", modelName, deviceUsbId);
				ret.Add(p);
			}
		}

		return ret;
	}

	public override Dictionary<string, string> GetOptions(PrinterPort portSettings)
	{
		Dictionary<string, string> ret = new Dictionary<string, string>();

		bool isValidStA = IsValidDeviceStA(portSettings.OpenedPortName);
		if (isValidStA == true)
		{
			// Only for stA driver names whose port name is not a USB emulation GUID. All other
			// cases give an empty dictionary.
			if ((PortHelper.IsParsableUsbEmulationGUID(portSettings.OpenedPortName) == false))
			{
				// Currently can not get Model and Firmware version of stA Tethered Printer by USB printer port. 
				ret.Add("ModelName", "TSP100");
				ret.Add("FirmwareVersion", "");
			}
		}

		return ret;
	}

	/// <summary>
	/// Determines whether the specified port name is valid device stA.
	/// </summary>
	/// <param name="portName">Port name.</param>
	/// <returns>True.if the specified port name is valid; otherwise, false.</returns>
	private static bool IsValidDeviceStA(string portName)
	{
		// StripPrefix is an instance member, hence this extra finder.
		UsbPrinterDiscovery finder = new UsbPrinterDiscovery();
		string matchedAddress = finder.StripPrefix(portName);

		string matchedPrinterName = "";

		using (System.Printing.PrintServer printServer = new System.Printing.PrintServer())
		using (System.Printing.PrintQueueCollection printQueues = printServer.GetPrintQueues())
		foreach (var printQueue in printQueues)
		{
			string printQueueFullName = printQueue.FullName;
			// The first queue whose full name matches wins. With no match the name stays empty,
			// which is in neither list, so the result is false.
			if (PortHelper.IsMatch(matchedAddress, printQueueFullName))
			{
				matchedPrinterName = printQueue.QueueDriver.Name;
				break;
			}
		}

		if (printerNameListStA.Contains<string>(matchedPrinterName))
		{
			return true;
		}

		return false;
	}

	/// <summary>
	/// Determines whether the specified printerQueue is target printer.
	/// </summary>
	/// <param name="printerQueue">Printer queue.</param>
	/// <returns>True if the specified printerQueue is target printer; otherwise, false.</returns>
	private bool IsTargetPrinter(System.Printing.PrintQueue printerQueue)
	{
		// Driver names use default string equality, so case and spacing must match exactly.
		return GetTargetPrinterNameList().Contains<string>(printerQueue.QueueDriver.Name);
	}

	/// <summary>
	/// Determines whether the specified printerQueue is usb printer.
	/// </summary>
	/// <returns>True if the specified printerQueue is usb printer; otherwise, false.</returns>
	/// <param name="printerQueue">Printer queue.</param>
	private bool IsUsbPrinter(System.Printing.PrintQueue printerQueue)
	{
		return PortHelper.Contains(printerQueue.QueuePort.Name, "USB");
	}

	/// <summary>
	/// Gets the device usb vendor identifier.
	/// </summary>
	/// <returns>The device usb vendor identifier.</returns>
	/// <param name="printerQueue">Printer queue.</param>
	private string GetDeviceUsbVendorId(System.Printing.PrintQueue printerQueue)
	{
		string deviceId = GetDeviceId(printerQueue);
		// Without a registry DeviceInstanceId, or without a prefix in it, the result is an empty
		// string.
		if (PortHelper.IsMatch(deviceId, ""))
		{
			return "";
		}

		string valueIdPrefix = this.GetVndIdPrefix(deviceId);
		if (PortHelper.IsMatch(valueIdPrefix, ""))
		{
			return "";
		}
		// The prefix is looked up as a ParentIdPrefix value.
		return PortHelper.FindUsbSerialNumber("ParentIdPrefix", valueIdPrefix);
	}

	/// <summary>
	/// Gets the device identifier.
	/// </summary>
	/// <returns>The device identifier.</returns>
	/// <param name="printerQueue">Printer queue.</param>
	private string GetDeviceId(System.Printing.PrintQueue printerQueue)
	{
		string deviceId = "";

		string matchedAddress = printerQueue.FullName;
		string path = $"SYSTEM\\CurrentControlSet\\Control\\Print\\Printers\\{matchedAddress}\\PnPData";
		object obj = PortHelper.ReadRegistryValue(Registry.LocalMachine, path, "DeviceInstanceId");
		if (obj != null)
		{
			deviceId = (string)obj;
		}

		return deviceId;
	}

	private string GetVndIdPrefix(string deviceId)
	{
		string ret = "";

		// Keeps the text after the last backslash, up to its last '&'. For example,
		// "USBPRINT\ABC\7&2A3B&0&USB001" gives "7&2A3B&0". With no backslash or no '&' the result
		// is "".
		var separatorIndex = deviceId.LastIndexOf("\\");
		if (0 <= separatorIndex && (separatorIndex + 1) <= deviceId.Length)
		{
			string matchedDriverInfo = deviceId.Substring(separatorIndex + 1);

			int ampersandIndex = matchedDriverInfo.LastIndexOf("&");
			if (0 <= ampersandIndex)
			{
				ret = matchedDriverInfo.Substring(0, ampersandIndex);
			}
		}

		return ret;
	}
}
