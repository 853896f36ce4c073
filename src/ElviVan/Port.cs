/*
 * Shares one reference-counted Port per port name through a static list. GetPort hands out the
 * existing instance when the name and settings match, and throws when the name matches but the
 * settings differ. Otherwise it opens a new native handle with a count of 1. ReleasePort lowers
 * the count and closes and removes the port at zero. Each IPort operation checks that the handle
 * is still open and then forwards to NativeAPI under the instance's own lock.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;

namespace MivaDex.ElviVan
{
	internal class Port : IPort
	{
		private readonly string m_portName;
		private readonly string m_portSettings;
		private readonly uint m_ioTimeoutMillis;
		private IntPtr m_nativePort;
		/// <summary>
		/// Counts GetPort callers sharing this instance. It starts at 1 when the constructor opens
		/// the port.
		/// </summary>
		private int m_usageCount;

		/// <summary>
		/// Registry of open ports, read and changed only inside the static synchronized methods,
		/// which lock on the Port type.
		/// </summary>
		private static readonly ArrayList s_ports = new ArrayList();

		/// <summary>
		/// Ports are matched by name with string Equals. The timeout is not compared, so a reused
		/// port keeps the timeout it was first opened with.
		/// </summary>
		[MethodImpl(MethodImplOptions.Synchronized)]
		public static IPort GetPort(string portName, string portSettings, uint ioTimeoutMillis)
		{
			for (int i = 0; i < s_ports.Count; i++)
			{
				Port port = (Port) s_ports[i];

				if (port.m_portName.Equals(portName))
				{
					if (port.m_portSettings.Equals(portSettings))
					{
						// Locking on the instance takes the same monitor as the synchronized
						// instance methods, so the count is never changed in the middle of an I/O
						// call.
						lock (port)
						{
							++port.m_usageCount;
							return port;
						}
					}
					else
					{
						throw new PortException("This port is already opened and is configured with different settings.");
					}
				}
			}

			// If NativeOpenPort throws in the constructor, nothing is added to the registry.
			Port newPort = new Port(portName, portSettings, ioTimeoutMillis);
			s_ports.Add(newPort);
			return newPort;
		}

		/// <summary>
		/// Ports are matched by reference, and a port not in the list is ignored. For example,
		/// after two GetPort calls the count is 2. The first release leaves the port open at 1, and
		/// the second closes and removes it at 0.
		/// </summary>
		[MethodImpl(MethodImplOptions.Synchronized)]
		public static void ReleasePort(IPort port)
		{
			for (int i = 0; i < s_ports.Count; i++)
			{
				Port p = (Port) s_ports[i];

				if (p == port)
				{
					lock (p)
					{
						if (--p.m_usageCount == 0)
						{
							p.CloseNative();
							s_ports.Remove(p);
						}
					}
					break;
				}
			}
		}

		private Port(string portName, string portSettings, uint ioTimeoutMillis)
		{
			m_portName = portName;
			m_portSettings = portSettings;
			m_ioTimeoutMillis = ioTimeoutMillis;

			m_nativePort = NativeAPI.NativeOpenPort(m_portName, m_portSettings, m_ioTimeoutMillis);

			m_usageCount = 1;
		}

		/// <summary>
		/// Closes the handle during finalization if it is still open.
		/// </summary>
		~Port()
		{
			CloseNative();
		}

		/// <summary>
		/// Close errors are swallowed. On failure the handle stays nonzero, so a later call tries
		/// again.
		/// </summary>
		private void CloseNative()
		{
			if (m_nativePort != IntPtr.Zero)
			{
				try
				{
					NativeAPI.NativeClosePort(m_nativePort);
					m_nativePort = IntPtr.Zero;
				}
				catch (Exception)
				{
					// ignore
				}
			}
		}

		string IPort.PortName
		{
			get { return m_portName; }
		}

		string IPort.PortSettings
		{
			get { return m_portSettings; }
		}

		uint IPort.Timeout
		{
			get { return m_ioTimeoutMillis; }
		}

		[MethodImpl(MethodImplOptions.Synchronized)]
		uint IPort.WritePort(byte[] writeBuffer, uint offset, uint size)
		{
			// A zero handle means CloseNative already closed the port, so the call is refused
			// before it reaches native code.
			if (m_nativePort == IntPtr.Zero)
			{
				throw new PortException("This port has been closed.");
			}

			return NativeAPI.NativeWritePort(m_nativePort, writeBuffer, offset, size);
		}

		[MethodImpl(MethodImplOptions.Synchronized)]
		uint IPort.ReadPort(ref byte[] readBuffer, uint offset, uint size)
		{
			if (m_nativePort == IntPtr.Zero)
			{
				throw new PortException("This port has been closed.");
			}

			return NativeAPI.NativeReadPort(m_nativePort, readBuffer, offset, size);
		}

		[MethodImpl(MethodImplOptions.Synchronized)]
		StarPrinterStatus IPort.GetParsedStatus()
		{
			if (m_nativePort == IntPtr.Zero)
			{
				throw new PortException("This port has been closed.");
			}

			return NativeAPI.NativeGetParsedStatus(m_nativePort);
		}

		[MethodImpl(MethodImplOptions.Synchronized)]
		bool IPort.GetOnlineStatus()
		{
			if (m_nativePort == IntPtr.Zero)
			{
				throw new PortException("This port has been closed.");
			}

			return NativeAPI.NativeGetOnlineStatus(m_nativePort);
		}

		[MethodImpl(MethodImplOptions.Synchronized)]
		StarPrinterStatus IPort.BeginCheckedBlock()
		{
			if (m_nativePort == IntPtr.Zero)
			{
				throw new PortException("This port has been closed.");
			}

			return NativeAPI.NativeBeginCheckedBlock(m_nativePort);
		}

		[MethodImpl(MethodImplOptions.Synchronized)]
		StarPrinterStatus IPort.EndCheckedBlock()
		{
			if (m_nativePort == IntPtr.Zero)
			{
				throw new PortException("This port has been closed.");
			}

			return NativeAPI.NativeEndCheckedBlock(m_nativePort);
		}

		[MethodImpl(MethodImplOptions.Synchronized)]
		void IPort.ResetDevice()
		{
			if (m_nativePort == IntPtr.Zero)
			{
				throw new PortException("This port has been closed.");
			}

			NativeAPI.NativeResetDevice(m_nativePort);
		}
	}
}
