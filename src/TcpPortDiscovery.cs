/*
 * Finds network printers by sending a UDP search broadcast from every IPv4 address of each
 * non-loopback interface, and collects the replies as port entries named with a TCP: prefix.
 * ListPorts starts one background worker per local address. Each worker calls GetDeviceInfos,
 * which broadcasts, reads replies until the receive timeout and keeps those that parse into a
 * valid device. GetOptions instead sends the same search directly to the opened address through
 * QueryDevice and returns values only for recognised model names. All workers share one results
 * list, guarded by one lock.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;

using MivaDex.ElviVan;

internal class TcpPortDiscovery : PortFinderBase
{
	protected override string GetPrefix()
	{
		return "TCP:";
	}

	public override List<PortInfo> ListPorts()
	{
		List<PortInfo> ret = new List<PortInfo>();
		var list = new List<BackgroundWorker>();
		object _sync = new object();

		foreach (var n in NetworkInterface.GetAllNetworkInterfaces())
		{
			if (n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.Supports(NetworkInterfaceComponent.IPv4))
			{
				foreach (var ip in n.GetIPProperties().UnicastAddresses)
				{
					if (ip.Address.AddressFamily == AddressFamily.InterNetwork)
					{
						// Each worker captures its own loop address, so every local address is
						// searched in parallel with a 3000 ms receive timeout.
						var worker = new BackgroundWorker();
						worker.DoWork += (sender, e) =>
						{
							var deviceInfos = GetDeviceInfos(ip.Address, 3000);
							foreach (var deviceInfo in deviceInfos)
							{
								var portInfo = deviceInfo.ToPortInfo();
								lock (_sync)
								{
									// The lock serialises access to the shared list, and an entry
									// is added only if the helper does not report it as already
									// present.
									if (!PortHelper.Contains(portInfo, ret)) ret.Add(portInfo);
								}
							}
						};
						worker.RunWorkerAsync();
						list.Add(worker);
					}
				}
			}
		}

		// Polls every 10 ms until each worker has finished, so ListPorts blocks until every search
		// has ended before returning the merged list.
		foreach (var worker in list)
		{
			while (worker.IsBusy)
			{
				Thread.Sleep(10);
			}
		}

		return ret;
	}

	private static readonly int SearchPortNumber = 22222;
	/// <summary>
	/// A fixed search request, sent unchanged by both the broadcast search and the direct query;
	/// SearchPortNumber is the UDP destination port for both.
	/// </summary>
	private static readonly byte[] SearchMsg = { 0x53, 0x54, 0x52, 0x5F, 0x42, 0x43, 0x41, 0x53, 0x54, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x52, 0x51, 0x31, 0x2E, 0x30, 0x2E, 0x30, 0x00, 0x00, 0x1C, 0x64, 0x31 };

	/// <summary>
	/// Get all device informations answering a broadcast search.
	/// </summary>
	/// <param name="ipAddress">Local IP Address to send from</param>
	/// <param name="timeout">Port scan timeout</param>
	/// <returns>Device informations</returns>
	private TcpDeviceInfo[] GetDeviceInfos(IPAddress ipAddress, int timeout)
	{
		List<TcpDeviceInfo> deviceInformations = new List<TcpDeviceInfo>();
		Socket socket = null;

		// Any failure in setup, and any non-socket error while reading, is swallowed and the
		// devices collected so far are returned; the finally block closes the socket either way.
		try
		{
			IPEndPoint localEndPoint = new IPEndPoint(ipAddress, 0);
			IPEndPoint remoteEndPoint = new IPEndPoint(IPAddress.Broadcast, SearchPortNumber);

			socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
			// Broadcast must be enabled before SendTo targets the broadcast address; binding to
			// the given local address with port 0 lets the system pick the source port that
			// replies come back to.
			socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);
			socket.ReceiveTimeout = timeout;
			socket.Bind(localEndPoint);
			socket.SendTo(SearchMsg, remoteEndPoint);

			byte[] receiveData = new byte[1024];

			// Reads one datagram at a time; with a nonzero timeout the loop condition stays true,
			// so the loop ends when Receive times out and throws SocketException, which is 3000 ms
			// after the last reply in ListPorts.
			do
			{
				try
				{
					socket.Receive(receiveData);

					TcpDeviceInfo device = PortHelper.GetDeviceInformationFromResponseData(receiveData);
					if (device.IsValid)
					{
						deviceInformations.Add(device);
					}
				}
				catch (SocketException)
				{
					break;
				}
			} while (socket.ReceiveTimeout != 0);
		}
		catch (Exception)
		{
		}
		finally
		{
			socket?.Close();
		}

		return deviceInformations.ToArray();
	}

	/// <summary>
	/// Get device information from the device at the IP Address.
	/// </summary>
	/// <param name="address">IP Address</param>
	/// <param name="timeout">Port scan timeout</param>
	/// <returns>Device Information</returns>
	private TcpDeviceInfo QueryDevice(IPAddress address, int timeout)
	{
		// Starts as the all-null instance, so an unanswered or failed query returns an invalid
		// result rather than null.
		TcpDeviceInfo deviceInformation = new TcpDeviceInfo();
		Socket socket = null;

		try
		{
			IPEndPoint ipEndPoint = new IPEndPoint(address, SearchPortNumber);

			socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
			socket.ReceiveTimeout = timeout;

			socket.SendTo(SearchMsg, ipEndPoint);

			byte[] receiveData = new byte[1024];

			// Unlike the broadcast search, this stops at the first reply that parses into a valid
			// device; invalid replies are skipped until Receive times out or fails.
			do
			{
				try
				{
					socket.Receive(receiveData);

					deviceInformation = PortHelper.GetDeviceInformationFromResponseData(receiveData);
					if (deviceInformation.IsValid)
					{
						break;
					}
				}
				catch
				{
					break;
				}
			} while (socket.ReceiveTimeout != 0);
		}
		catch
		{
		}
		finally
		{
			socket?.Close();
		}

		return deviceInformation;
	}

	/// <summary>
	/// Get device information from the device at the IP Address.
	/// </summary>
	/// <param name="ipAddress">IP Address</param>
	/// <param name="timeout">Port scan timeout</param>
	/// <returns>Device Information</returns>
	public TcpDeviceInfo QueryDevice(string ipAddress, int timeout)
	{
		IPAddress address;
		// Text that does not parse as an address after StripPrefix yields the all-null device
		// without sending anything.
		if (!IPAddress.TryParse(StripPrefix(ipAddress), out address))
		{
			return new TcpDeviceInfo();
		}
		return QueryDevice(address, timeout);
	}

	public override Dictionary<string, string> GetOptions(PrinterPort portSettings)
	{
		Dictionary<string, string> ret = new Dictionary<string, string>();

		// The opened timeout is cast to int and used as the socket receive timeout in
		// milliseconds.
		var deviceInfo = QueryDevice(portSettings.OpenedPortName, (int)portSettings.OpenedTimeout);

		// Only two recognised model groups produce entries, and both report DeviceName under the
		// ModelName key; the second group has no firmware value, so an empty string is stored.
		// Invalid replies or other models give an empty dictionary.
		if (deviceInfo.IsValid)
		{
			if (deviceInfo.ModelName.Equals("SAC10"))
			{
				ret.Add("ModelName", deviceInfo.DeviceName);
				ret.Add("FirmwareVersion", deviceInfo.FirmwareVersion);
			}
			else if (deviceInfo.ModelName.Equals("TSP113 (STR_T-001)") || deviceInfo.ModelName.Equals("TSP143 (STR_T-001)"))
			{
				// We don't know following values, so set these information individually
				ret.Add("ModelName", deviceInfo.DeviceName);
				ret.Add("FirmwareVersion", "");
			}
		}

		return ret;
	}

	/// <summary>
	/// Retries connect-and-send every 10 ms until a send succeeds or the helper reports that the
	/// timeout in seconds has elapsed, then returns whether any send succeeded. The client is bound
	/// to the same local port it sends to.
	/// </summary>
	private bool DataPolling(IPAddress address, int port, byte[] data, int timeoutSeconds)
	{
		bool ret = false;
		DateTime startDT = DateTime.Now;

		var client = new UdpClient(port);

		while (true)
		{
			try
			{
				var ip = new IPEndPoint(address, port);
				client.Connect(ip);
				client.Send(data, data.Length);
				ret = true;
			}
			catch (Exception)
			{
			}
			if (ret || PortHelper.HasTimedOutSeconds(startDT, timeoutSeconds))
			{
				break;
			}
			Thread.Sleep(10);
		}

		client.Close();

		return ret;
	}

	/// <summary>
	/// Listens on the given local port and collects every datagram from any sender; each wait uses
	/// only the time left, so the whole call is bounded by timeoutSeconds. A non-null
	/// receiveTermString ends it early once a reply's ASCII text contains that term; timeouts
	/// inside Receive are ignored, and the deadline check ends the loop.
	/// </summary>
	private List<byte[]> ReceiveDeviceResponses(int port, int timeoutSeconds, string receiveTermString)
	{
		List<byte[]> retList = new List<byte[]>();

		UdpClient client = new UdpClient(port);
		IPEndPoint ep = new IPEndPoint(IPAddress.Any, port);

		DateTime startDT = DateTime.Now;
		while (true)
		{
			var remainingMillis = PortHelper.GetRemainingMillis(timeoutSeconds, startDT);
			// Zero remaining time means the deadline passed before another wait could start.
			if (remainingMillis == 0)
			{
				break;
			}

			client.Client.ReceiveTimeout = remainingMillis;

			bool isBreak = false;
			try
			{
				byte[] data = client.Receive(ref ep);
				retList.Add(data);

				// Break here as far as the device is found by respected search device term
				if (receiveTermString != null)
				{
					if (Encoding.ASCII.GetString(data).Contains(receiveTermString))
					{
						isBreak = true;
					}
				}
			}
			catch (SocketException)
			{
			}

			// Exit while-loop once data as expected is received or time expired
			if ((isBreak == true) || PortHelper.HasTimedOutSeconds(startDT, timeoutSeconds))
			{
				break;
			}
		}

		client.Close();

		return retList;
	}

	private List<byte[]> SearchDevice(int port, int timeoutSeconds, string searchDeviceTerm)
	{
		return ReceiveDeviceResponses(port, timeoutSeconds, searchDeviceTerm);
	}

	/// <summary>
	/// The byte term is decoded as ASCII and matched the same way as in the string overload; the
	/// overload without a term collects until the deadline.
	/// </summary>
	private List<byte[]> SearchDevice(int port, int timeoutSeconds, byte[] searchDeviceTerm)
	{
		return ReceiveDeviceResponses(port, timeoutSeconds, Encoding.ASCII.GetString(searchDeviceTerm));
	}

	private List<byte[]> SearchDevice(int port, int timeoutSeconds)
	{
		return ReceiveDeviceResponses(port, timeoutSeconds, null);
	}
}
