/*
 * Base port finder with an empty prefix and no ports. Subclasses such as BluetoothPortFinder
 * override GetPrefix to tag and recognise their port names.
 */
using MivaDex.ElviVan;
using System.Collections.Generic;

internal class PortFinderBase
{
	public virtual bool MatchesPrefix(string portName)
	{
		return PortHelper.HasPrefix(portName, this.GetPrefix());
	}

	/// <summary>
	/// Returns "" when HasPrefix rejects the name. Otherwise it drops GetPrefix().Length
	/// characters, so "BT:COM5" gives "COM5".
	/// </summary>
	public string StripPrefix(string portName)
	{
		string result = "";
		if (PortHelper.HasPrefix(portName, this.GetPrefix()))
		{
			result = portName.Substring(this.GetPrefix().Length);
		}
		return result;
	}

	protected virtual string GetPrefix()
	{
		return "";
	}

	public virtual List<PortInfo> ListPorts()
	{
		return new List<PortInfo>();
	}

	public virtual Dictionary<string, string> GetOptions(PrinterPort port)
	{
		return new Dictionary<string, string>();
	}
}
