using System.Collections.Generic;
using Microsoft.Win32;
using MivaDex.ElviVan;

internal class SerialPortDiscovery : PortFinderBase
{
	protected override string GetPrefix()
	{
		return "";
	}

	public override bool MatchesPrefix(string portName)
	{
		return PortHelper.HasPrefix(portName, "COM");
	}

	public override List<PortInfo> ListPorts()
	{
		var ret = new List<PortInfo>();
		// Get registered serial ports from registry
		var comPortNames = GetRegisteredSerialPorts();
		foreach (var comPortName in comPortNames)
		{
			// GetPrefix is empty, so the port name is the registry value itself, such as "COM3".
			var p = new PortInfo($@"{GetPrefix()}{comPortName}", "", "", "");
			ret.Add(p);
		}
		return ret;
	}

	public override Dictionary<string, string> GetOptions(PrinterPort portSettings)
	{
		return new Dictionary<string, string>();
	}

	/// <summary>
	/// Get registered serial ports from registry.
	/// </summary>
	/// <returns>Registered serial port array.</returns>
	private static string[] GetRegisteredSerialPorts()
	{
		var comPortNames = new List<string>();

		// Get serial port names from registry
		string subKeyName = "HARDWARE\\DEVICEMAP\\SERIALCOMM";

		// The start of subkey name
		string[] subKeyNameStarts = { "\\Device\\Serial" };
		// Counted over the whole scan and never reset, so the scan stops at the second missing
		// index. With Serial0 and Serial2 present and Serial1 and Serial3 absent, both ports are
		// found and Serial4 onward is never read.
		int notFoundCount = 0;
		foreach (var subKeyNameStr in subKeyNameStarts)
		{
			for (int i = 0; i < 100; i++)
			{
				// The end of subkey name
				string comIndex = subKeyNameStr + i.ToString();
				object name = PortHelper.ReadRegistryValue(Registry.LocalMachine, subKeyName, comIndex);
				if (name == null)
				{
					notFoundCount++;
					if (notFoundCount == 2)
						break;
					continue;
				}
				comPortNames.Add((string)name);
			}
		}

		return comPortNames.ToArray();
	}
}
