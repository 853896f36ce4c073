using System.Collections.Generic;
using System.Text;

internal enum DestinationField
{
	BluetoothAddress,
	MacAddress,
	UsbSerialNumber,
	WLanMacAddress
}

internal enum ResponseStatus
{
	Success,
	Timeout
}

internal abstract class QueryRequest
{
	public abstract byte[] Command { get; }

	public abstract ResponseStatus CheckResponse(byte[] data, int length);
}

/// <summary>
/// The query of the addresses a printer has on each interface: ESC # D LF NUL.
/// The reply is ESC # D ',' then "MAC=v,BT=v,USB=v,WLAN=v" then LF NUL; an empty value means that interface is absent.
/// </summary>
internal class ResponseBuffer : QueryRequest
{
	private static readonly byte[] Header = { 0x1b, 0x23, 0x44, 0x2c };

	private static readonly byte[] Terminator = { 0x0a, 0x00 };

	/// <summary>
	/// Indexed by (int)DestinationField, so this order must match the enum: BluetoothAddress is
	/// "BT", MacAddress is "MAC", UsbSerialNumber is "USB", WLanMacAddress is "WLAN".
	/// </summary>
	private static readonly string[] FieldNames = { "BT", "MAC", "USB", "WLAN" };

	private readonly Dictionary<string, string> values = new Dictionary<string, string>();

	public override byte[] Command
	{
		get { return new byte[] { 0x1b, 0x23, 0x44, 0x0a, 0x00 }; }
	}

	public override ResponseStatus CheckResponse(byte[] data, int length)
	{
		// Only the first length bytes are searched, so anything in data past length is ignored.
		byte[] received = new byte[length];
		System.Array.Copy(data, received, length);
		byte[] response = PortHelper.ExtractResponse(received, Header, Terminator);
		if (response == null)
		{
			return ResponseStatus.Timeout;
		}
		// Cleared only once a full reply is found, so a timeout keeps the values of the last
		// successful reply.
		values.Clear();
		foreach (string pair in Encoding.ASCII.GetString(response).Split(','))
		{
			int separator = pair.IndexOf('=');
			// Pairs without '=' or with an empty name are skipped, and a repeated name keeps its
			// last value.
			if (separator > 0)
			{
				values[pair.Substring(0, separator)] = pair.Substring(separator + 1);
			}
		}
		return ResponseStatus.Success;
	}

	public string GetValue(DestinationField field)
	{
		string value;
		// A missing name and an empty value both give null.
		if (!values.TryGetValue(FieldNames[(int)field], out value) || value.Length == 0)
		{
			return null;
		}
		return value;
	}
}
