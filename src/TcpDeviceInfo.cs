/*
 * Holds one network device's identity from a discovery reply; callers keep only instances whose
 * IsValid holds and turn them into port entries.
 */
using MivaDex.ElviVan;
using System;
using System.Net;
using System.Text.RegularExpressions;

class TcpDeviceInfo
{
	public string DeviceName { get; private set; }
	public string ModelName { get; private set; }
	public string IpAddress { get; private set; }
	public string MacAddress { get; private set; }
	public string FirmwareVersion { get; private set; }

	/// <summary>
	/// True only when the three text fields are non-null, the address parses as an IP address and
	/// the MAC text contains six colon-separated hex pairs; the pattern is not anchored, so
	/// surrounding text still passes.
	/// </summary>
	public bool IsValid => DeviceName != null && ModelName != null && IsValidIpAddr(IpAddress) && IsValidMacAddr(MacAddress) && FirmwareVersion != null;

	public TcpDeviceInfo(string deviceName, string modelName, string ipAddress, string macAddress, string firmwareVersion)
	{
		DeviceName = deviceName;
		ModelName = modelName;
		IpAddress = ipAddress;
		MacAddress = macAddress;
		FirmwareVersion = firmwareVersion;
	}

	/// <summary>
	/// All fields are null, so IsValid is false; this serves as the not-found result.
	/// </summary>
	public TcpDeviceInfo() : this(null, null, null, null, null) { }

	/// <summary>
	/// Convert to an instance of PortInfo.
	/// </summary>
	/// <returns>PortInfo</returns>
	public PortInfo ToPortInfo()
	{
		return new PortInfo($"TCP:{IpAddress}", MacAddress, ModelName);
	}

	private bool IsValidIpAddr(string ipAddr)
	{
		IPAddress address;
		return IPAddress.TryParse(ipAddr, out address);
	}

	private bool IsValidMacAddr(string macAddr)
	{
		return Regex.IsMatch(macAddr, @"[0-9A-Fa-f]{2}:[0-9A-Fa-f]{2}:[0-9A-Fa-f]{2}:[0-9A-Fa-f]{2}:[0-9A-Fa-f]{2}:[0-9A-Fa-f]{2}");
	}
}
