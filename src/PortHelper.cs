using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using Microsoft.Win32;
using MivaDex.ElviVan;

internal static class PortHelper
{
	public static bool HasPrefix(string text, string prefix)
	{
		// A null text or prefix gives false. Case is ignored, so "com3" matches "COM".
		return text != null && prefix != null && text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
	}

	public static bool HasPrefix(string text, string[] prefixes)
	{
		foreach (string prefix in prefixes)
		{
			if (HasPrefix(text, prefix))
			{
				return true;
			}
		}
		return false;
	}

	public static bool IsMatch(string a, string b)
	{
		return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
	}

	public static bool Contains(string text, string part)
	{
		// Unlike HasPrefix, this match is case-sensitive.
		return text != null && text.Contains(part);
	}

	public static bool Contains(PortInfo port, List<PortInfo> ports)
	{
		// Ports count as the same when their PortName is equal, case-sensitively; other fields are
		// ignored.
		return ports.Exists(listed => listed.PortName == port.PortName);
	}

	// Every registry walk holds this lock: Mono's registry emulation is not safe for concurrent readers,
	// and ListAllPorts runs the finders in parallel.
	public static object RegistryLock
	{
		get { return Registry.LocalMachine; }
	}

	public static object ReadRegistryValue(RegistryKey root, string subKey, string valueName)
	{
		lock (RegistryLock)
		using (RegistryKey key = root.OpenSubKey(subKey))
		{
			// A missing subkey yields null instead of throwing, and using tolerates the null key.
			return key == null ? null : key.GetValue(valueName);
		}
	}

	/// <summary>
	/// Gets the USB serial number: the name of the instance key under Enum\USB\&lt;device&gt;\&lt;instance&gt;
	/// whose value <paramref name="valueName"/> equals <paramref name="valueData"/>; "" when none.
	/// </summary>
	public static string FindUsbSerialNumber(string valueName, string valueData)
	{
		foreach (string instancePath in DeviceAddressTable.GetUsbInstancePaths())
		{
			// Compares against the raw registry object, so a value that is not a string never
			// matches.
			if (valueData.Equals(ReadRegistryValue(Registry.LocalMachine, instancePath, valueName)))
			{
				// Keeps the text after the last backslash: "A\B\XYZ9" gives "XYZ9".
				return instancePath.Substring(instancePath.LastIndexOf('\\') + 1);
			}
		}
		return "";
	}

	public static bool IsParsableIntPortNumber(string portName)
	{
		int number;
		// The && stops Substring from running on names shorter than "COM". "COM12" parses 12,
		// while a bare "COM" fails on the empty rest.
		return HasPrefix(portName, "COM") && int.TryParse(portName.Substring(3), out number);
	}

	public static bool IsParsableIntSerial(string serial)
	{
		int number;
		return int.TryParse(serial, out number);
	}

	public static bool IsParsableUsbEmulationGUID(string portName)
	{
		Guid guid;
		// With no ':' IndexOf gives -1, so the whole name is parsed.
		return Guid.TryParse(portName.Substring(portName.IndexOf(':') + 1), out guid);
	}

	public static bool HasTimedOut(DateTime start, long timeoutMillis)
	{
		return (DateTime.Now - start).TotalMilliseconds >= timeoutMillis;
	}

	public static bool HasTimedOutSeconds(DateTime start, int seconds)
	{
		// 1000L keeps the product in long, so large second counts do not wrap.
		return HasTimedOut(start, seconds * 1000L);
	}

	public static int GetRemainingMillis(int seconds, DateTime start)
	{
		// Clamped at 0 once time is up. For example, 5 s with 1200 ms elapsed leaves 3800.
		return Math.Max(0, seconds * 1000 - (int)(DateTime.Now - start).TotalMilliseconds);
	}

	public static bool Is64BitProcess()
	{
		return Environment.Is64BitProcess;
	}

	public static string GetAssemblyDirectory()
	{
		return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
	}

	/// <summary>
	/// Returns the bytes after <paramref name="header"/> up to <paramref name="terminator"/>, or null until the reply is complete.
	/// </summary>
	public static byte[] ExtractResponse(byte[] data, byte[] header, byte[] terminator)
	{
		int start = IndexOf(data, header, 0);
		if (start < 0)
		{
			return null;
		}
		start += header.Length;
		// The terminator is looked for only after the header, so bytes inside the header never end
		// the reply. Header {1B}, terminator {0A} and data {1B 41 42 0A} give {41 42}.
		int end = IndexOf(data, terminator, start);
		if (end < 0)
		{
			return null;
		}
		byte[] response = new byte[end - start];
		Array.Copy(data, start, response, 0, response.Length);
		return response;
	}

	private static int IndexOf(byte[] data, byte[] pattern, int start)
	{
		// The bound keeps index + matched inside data. An empty pattern matches at start.
		for (int index = start; index + pattern.Length <= data.Length; index++)
		{
			int matched = 0;
			while (matched < pattern.Length && data[index + matched] == pattern[matched])
			{
				matched++;
			}
			if (matched == pattern.Length)
			{
				return index;
			}
		}
		return -1;
	}

	public static byte[] Concat(byte[] header, byte[] response)
	{
		byte[] joined = new byte[header.Length + response.Length];
		header.CopyTo(joined, 0);
		response.CopyTo(joined, header.Length);
		return joined;
	}

	/// <summary>
	/// The model name of a firmware reply such as "TSP143 Ver1.0": the text before " Ver".
	/// </summary>
	public static string ParseModelName(byte[] response)
	{
		string text = Encoding.ASCII.GetString(response);
		// With no " Ver", the whole trimmed text is the model name.
		int index = text.IndexOf(" Ver");
		return (index < 0 ? text : text.Substring(0, index)).Trim();
	}

	/// <summary>
	/// The firmware version of a firmware reply such as "TSP143 Ver1.0": the text after "Ver".
	/// </summary>
	public static string ParseFirmwareVersion(byte[] response)
	{
		string text = Encoding.ASCII.GetString(response);
		// The first "Ver" wins, so a model name containing "Ver" splits there. No "Ver" gives "".
		int index = text.IndexOf("Ver");
		return index < 0 ? "" : text.Substring(index + 3).Trim();
	}

	public static PortFinderBase GetPortFinder(string portName)
	{
		PortFinderBase[] finders = { new TcpPortDiscovery(), new BluetoothPortFinder(), new UsbVirtualComDiscovery(), new UsbPrinterDiscovery(), new SerialPortDiscovery() };
		// Order matters: the first finder whose prefix matches is used. An unmatched name gets a
		// plain PortFinderBase.
		foreach (PortFinderBase finder in finders)
		{
			if (finder.MatchesPrefix(portName))
			{
				return finder;
			}
		}
		return new PortFinderBase();
	}

	/// <summary>
	/// Reads a printer's reply to the LAN search broadcast. Layout (byte offsets):
	///   0-8     "STR_BCAST"
	///   16-22   "RS1.0.0"
	///   78-83   MAC address (shown XX:XX:XX:XX:XX:XX)
	///   88-91   IPv4 address
	///   100-163 device name, NUL-padded ASCII
	///   164-195 model name, NUL-padded ASCII
	///   196-211 firmware version, NUL-padded ASCII
	/// A short or foreign reply gives an invalid TcpDeviceInfo.
	/// </summary>
	public static TcpDeviceInfo GetDeviceInformationFromResponseData(byte[] data)
	{
		// 212 is where the last field ends (196 + 16). Length is checked before any offset is
		// read.
		if (data == null || data.Length < 212 || ReadText(data, 0, 9) != "STR_BCAST" || ReadText(data, 16, 7) != "RS1.0.0")
		{
			return new TcpDeviceInfo();
		}
		// BitConverter writes "00-11-22-..."; the hyphens become colons.
		string macAddress = BitConverter.ToString(data, 78, 6).Replace('-', ':');
		string ipAddress = string.Join(".", data[88], data[89], data[90], data[91]);
		return new TcpDeviceInfo(ReadText(data, 100, 64), ReadText(data, 164, 32), ipAddress, macAddress, ReadText(data, 196, 16));
	}

	private static string ReadText(byte[] data, int offset, int length)
	{
		string text = Encoding.ASCII.GetString(data, offset, length);
		int end = text.IndexOf('\0');
		// Cut at the first NUL. A field filled to full width with no NUL is kept whole.
		return end < 0 ? text : text.Substring(0, end);
	}
}
