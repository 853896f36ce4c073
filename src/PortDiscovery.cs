/*
 * Runs TcpPortDiscovery.ListPorts on a background thread, storing each port under a lock and
 * raising PortFound for it. Stop sets a flag that is checked only between results.
 * WaitForCompletion joins the thread, so it needs Start to have run first.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using MivaDex.ElviVan;

internal class PortFoundArgs : EventArgs
{
	public PortFoundArgs(PortInfo portInfo)
	{
		this.PortInfo = portInfo;
	}

	public PortInfo PortInfo { get; private set; }
}

/// <summary>
/// Searches the LAN for printers in the background and reports each one found.
/// </summary>
internal class PortDiscovery
{
	private readonly List<PortInfo> foundPorts = new List<PortInfo>();

	private Thread worker;

	private volatile bool stopped;

	public event EventHandler<PortFoundArgs> PortFound;

	public List<PortInfo> FoundPorts
	{
		get
		{
			lock (foundPorts)
			{
				// Returns a copy, so callers can enumerate it while the worker keeps adding ports.
				return new List<PortInfo>(foundPorts);
			}
		}
	}

	public void Start()
	{
		stopped = false;
		worker = new Thread(() =>
		{
			foreach (PortInfo info in new TcpPortDiscovery().ListPorts())
			{
				if (stopped)
				{
					break;
				}
				lock (foundPorts)
				{
					foundPorts.Add(info);
				}
				// Raised on the worker thread and outside the lock, so handlers run concurrently
				// with readers of FoundPorts.
				PortFound?.Invoke(this, new PortFoundArgs(info));
			}
		});
		worker.IsBackground = true;
		worker.Start();
	}

	public void Stop()
	{
		stopped = true;
	}

	public void WaitForCompletion()
	{
		worker.Join();
	}
}
