// Stand-in for a Star receipt printer (a device), for the native port library stand-in and the LAN search.
// TCP data port (default 9100), status port (data port + 1), UDP 22222 discovery replies.
// Data port: printed bytes go to OutputFile; it answers the firmware queries (standard ESC # * LF NUL,
// escpos GS I A, mini ESC GS), the remembered-printer query ESC # D LF NUL, desktop Bluetooth AT commands
// after "///" (until AT*ADDM) and portable Bluetooth ESC FS & R n / S n / W.
// Status port: ESC ACK SOH answers a 9-byte ASB (bits as stubs/ElviVanPort/ElviVanPort.c reads them),
// ESC ACK CAN resets the printer.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;

namespace VirtualPrinter
{
    public class VirtualPrinter : IDisposable
    {
        public const int DiscoveryPort = 22222;

        public string Model = "TSP143";
        public string Firmware = "1.0";
        public string DeviceName = "Star TSP143";
        public string MacAddress = "00:11:62:0A:0B:0C";
        public string IpAddress = "127.0.0.1";
        public string BluetoothAddress = "0012F3010203";
        public string UsbSerialNumber = "1234567";
        public string WLanMacAddress = "00:11:62:0D:0E:0F";
        public string OutputFile;
        public int DataPort = 9100;
        public bool Offline;
        public bool CoverOpen;
        public bool PaperEmpty;
        public bool PaperNearEnd;
        public bool AnswersAddressQuery = true;
        // Portable settings (ESC FS & R/S n) this printer lacks, e.g. "4:" for the iOS port name and diagnostic mode.
        public string UnsupportedPortableSettings = "";

        public int ResetCount;

        // Desktop Bluetooth module settings: AT*KEY=v,1 stores v, AT*KEY? answers *KEY:v.
        public readonly Dictionary<string, string> DesktopSettings = new Dictionary<string, string>
        {
            { "AGLN", "\"Star Micronics\"" },
            { "ADIPS", "\"Star Micronics\",1" },
            { "AGSM", "4" },
            { "AGPM", "2" },
            { "ADDCP", "255" },
            { "ADNRP", "0" },
            { "ADWDRP", "0,000000000000,0,0,\"\"" },
            { "AGFP", "\"1234\"" },
        };

        // Portable Bluetooth settings by number: 1 PIN code, 2 device name, 3 security, 4 iOS port name,
        // 5 auto connect, 9 discovery permission, ':' diagnostic mode ('0' on, '1' off).
        public readonly Dictionary<char, string> PortableSettings = new Dictionary<char, string>
        {
            { '1', "1234" }, { '2', "Star Portable" }, { '3', "0" }, { '4', "Star Portable" }, { '5', "1" }, { '9', "0" }, { ':', "1" },
        };

        private static readonly byte[] StandardQuery = { 0x1b, 0x23, 0x2a, 0x0a, 0x00 };
        private static readonly byte[] AddressQuery = { 0x1b, 0x23, 0x44, 0x0a, 0x00 };
        private static readonly byte[] EscPosQuery = { 0x1d, 0x49, 0x41 };
        private static readonly byte[] MiniQuery = { 0x1b, 0x1d };
        private static readonly byte[] PortablePrefix = { 0x1b, 0x1c, 0x26 };
        private static readonly byte[] CommandModeEntry = Encoding.ASCII.GetBytes("///");

        private readonly List<Socket> sockets = new List<Socket>();
        private readonly object sync = new object();

        public void Start()
        {
            Listen(DataPort, ServeData);
            Listen(DataPort + 1, ServeStatus);
            Socket udp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            udp.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            udp.Bind(new IPEndPoint(IPAddress.Any, DiscoveryPort));
            sockets.Add(udp);
            Run(() => ServeDiscovery(udp));
        }

        public void Dispose()
        {
            lock (sync)
            {
                foreach (Socket socket in sockets)
                {
                    socket.Close();
                }
                sockets.Clear();
            }
        }

        public static void Main(string[] args)
        {
            VirtualPrinter printer = new VirtualPrinter();
            for (int index = 0; index + 1 < args.Length; index += 2)
            {
                FieldInfo field = typeof(VirtualPrinter).GetField(args[index].TrimStart('-'), BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (field == null)
                {
                    Console.Error.WriteLine("Unknown option " + args[index]);
                    Environment.Exit(2);
                }
                field.SetValue(printer, Convert.ChangeType(args[index + 1], field.FieldType));
            }
            printer.Start();
            Console.WriteLine("Virtual printer " + printer.Model + " on port " + printer.DataPort + " (status " + (printer.DataPort + 1) + ", discovery UDP " + DiscoveryPort + "). Ctrl+C ends it.");
            Thread.Sleep(Timeout.Infinite);
        }

        private void Listen(int port, Action<Socket> serve)
        {
            Socket listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            listener.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Bind(new IPEndPoint(IPAddress.Any, port));
            listener.Listen(8);
            sockets.Add(listener);
            Run(() =>
            {
                while (true)
                {
                    Socket client = listener.Accept();
                    lock (sync)
                    {
                        sockets.Add(client);
                    }
                    Run(() => serve(client));
                }
            });
        }

        private static void Run(Action action)
        {
            Thread thread = new Thread(() =>
            {
                try
                {
                    action();
                }
                catch (SocketException)
                {
                }
                catch (ObjectDisposedException)
                {
                }
            });
            thread.IsBackground = true;
            thread.Start();
        }

        private void ServeStatus(Socket client)
        {
            byte[] buffer = new byte[3];
            while (client.Receive(buffer) == 3)
            {
                if (buffer[0] == 0x1b && buffer[1] == 0x06 && buffer[2] == 0x01)
                {
                    client.Send(GetStatus());
                }
                else if (buffer[0] == 0x1b && buffer[1] == 0x06 && buffer[2] == 0x18)
                {
                    // ESC ACK CAN only increments ResetCount here. The Offline, cover and paper
                    // flags and the stored settings are left as they were, whereas a real printer
                    // resets on this command.
                    Interlocked.Increment(ref ResetCount);
                }
            }
            client.Close();
        }

        private byte[] GetStatus()
        {
            byte[] status = new byte[9];
            status[0] = 0x23;
            status[1] = 0x86;
            status[2] = (byte)((Offline ? 0x08 : 0) | (CoverOpen ? 0x20 : 0));
            status[5] = (byte)((PaperNearEnd ? 0x04 : 0) | (PaperEmpty ? 0x08 : 0));
            return status;
        }

        private void ServeData(Socket client)
        {
            List<byte> pending = new List<byte>();
            bool commandMode = false;
            byte[] buffer = new byte[4096];
            int count;
            while ((count = client.Receive(buffer)) > 0)
            {
                pending.AddRange(buffer.Take(count));
                commandMode = Process(client, pending, commandMode);
            }
            client.Close();
        }

        // Handles every complete command in pending; what is not a command is printed.
        private bool Process(Socket client, List<byte> pending, bool commandMode)
        {
            List<byte> printed = new List<byte>();
            while (pending.Count > 0)
            {
                byte[] data = pending.ToArray();
                int used;
                if (commandMode)
                {
                    int end = pending.IndexOf((byte)'\r');
                    if (end < 0)
                    {
                        break;
                    }
                    string line = Encoding.ASCII.GetString(data, 0, end);
                    client.Send(Encoding.ASCII.GetBytes(AnswerAtCommand(line)));
                    commandMode = line != "AT*ADDM";
                    used = end + 1;
                }
                else if (StartsWith(data, PortablePrefix) && data.Length >= 4)
                {
                    used = AnswerPortableCommand(client, data);
                    if (used == 0)
                    {
                        break;
                    }
                }
                else if (StartsWith(data, StandardQuery))
                {
                    Reply(client, new byte[] { 0x1b, 0x23, 0x2a, 0x2c }, Model + " Ver" + Firmware, new byte[] { 0x0a, 0x00 });
                    used = StandardQuery.Length;
                }
                else if (StartsWith(data, AddressQuery))
                {
                    if (AnswersAddressQuery)
                    {
                        Reply(client, new byte[] { 0x1b, 0x23, 0x44, 0x2c }, "MAC=" + MacAddress + ",BT=" + BluetoothAddress + ",USB=" + UsbSerialNumber + ",WLAN=" + WLanMacAddress, new byte[] { 0x0a, 0x00 });
                    }
                    used = AddressQuery.Length;
                }
                else if (StartsWith(data, EscPosQuery))
                {
                    Reply(client, new byte[] { 0x5f }, Model + " Ver" + Firmware, new byte[] { 0x00 });
                    used = EscPosQuery.Length;
                }
                else if (StartsWith(data, MiniQuery))
                {
                    Reply(client, new byte[0], Model + " Ver" + Firmware, new byte[] { 0x0a, 0x00 });
                    used = MiniQuery.Length;
                }
                else if (StartsWith(data, CommandModeEntry))
                {
                    commandMode = true;
                    used = CommandModeEntry.Length;
                }
                else if (new[] { StandardQuery, AddressQuery, EscPosQuery, PortablePrefix, CommandModeEntry }.Any(command => data.Length < command.Length && StartsWith(command, data)))
                {
                    break;
                }
                else
                {
                    printed.Add(data[0]);
                    used = 1;
                }
                pending.RemoveRange(0, used);
            }
            if (printed.Count > 0 && OutputFile != null)
            {
                lock (sync)
                {
                    using (FileStream output = new FileStream(OutputFile, FileMode.Append))
                    {
                        output.Write(printed.ToArray(), 0, printed.Count);
                    }
                }
            }
            return commandMode;
        }

        private string AnswerAtCommand(string line)
        {
            const string ok = "\r\nOK\r\n";
            if (line == "AT*ADDM")
            {
                return ok;
            }
            if (line == "AT*AILBA?")
            {
                return "*AILBA:" + BluetoothAddress + ok;
            }
            lock (DesktopSettings)
            {
                int assign = line.IndexOf('=');
                if (line.StartsWith("AT*") && line.EndsWith("?") && DesktopSettings.ContainsKey(line.Substring(3, line.Length - 4)))
                {
                    string key = line.Substring(3, line.Length - 4);
                    return "*" + key + ":" + DesktopSettings[key] + ok;
                }
                if (line.StartsWith("AT*") && assign > 3 && line.EndsWith(",1") && DesktopSettings.ContainsKey(line.Substring(3, assign - 3)))
                {
                    DesktopSettings[line.Substring(3, assign - 3)] = line.Substring(assign + 1, line.Length - assign - 3);
                    return ok;
                }
            }
            return "\r\nERROR\r\n";
        }

        // ESC FS & R n reads setting n (a NUL value when unsupported), S n lo hi data stores it, W applies.
        // Returns the bytes used, or 0 while the command is incomplete.
        private int AnswerPortableCommand(Socket client, byte[] data)
        {
            byte kind = data[3];
            if (kind == 'W')
            {
                client.Send(new byte[] { 0x1b, 0x1c, 0x26, 0x30 });
                return 4;
            }
            if (data.Length < 5)
            {
                return 0;
            }
            char number = (char)data[4];
            bool supported = PortableSettings.ContainsKey(number) && UnsupportedPortableSettings.IndexOf(number) < 0;
            if (kind == 'R')
            {
                Reply(client, data.Take(5).ToArray(), supported ? PortableSettings[number] : "\0", new byte[] { 0x00 });
                return 5;
            }
            if (data.Length < 7 || data.Length < 7 + data[5] + data[6] * 256)
            {
                return 0;
            }
            int length = data[5] + data[6] * 256;
            if (supported)
            {
                PortableSettings[number] = Encoding.ASCII.GetString(data, 7, length);
            }
            client.Send(new byte[] { 0x1b, 0x1c, 0x26, (byte)(supported ? 0x30 : 0x32) });
            return 7 + length;
        }

        private static void Reply(Socket client, byte[] header, string text, byte[] terminator)
        {
            client.Send(header.Concat(Encoding.ASCII.GetBytes(text)).Concat(terminator).ToArray());
        }

        private static bool StartsWith(byte[] data, byte[] prefix)
        {
            return data.Length >= prefix.Length && data.Take(prefix.Length).SequenceEqual(prefix);
        }

        // Answers a LAN search (STR_BCAST ... RQ1.0.0) in the layout PortHelper.GetDeviceInformationFromResponseData reads.
        private void ServeDiscovery(Socket udp)
        {
            byte[] buffer = new byte[1024];
            while (true)
            {
                EndPoint sender = new IPEndPoint(IPAddress.Any, 0);
                int count = udp.ReceiveFrom(buffer, ref sender);
                if (count < 23 || Encoding.ASCII.GetString(buffer, 0, 9) != "STR_BCAST" || Encoding.ASCII.GetString(buffer, 16, 7) != "RQ1.0.0")
                {
                    continue;
                }
                byte[] reply = new byte[212];
                Encoding.ASCII.GetBytes("STR_BCAST").CopyTo(reply, 0);
                Encoding.ASCII.GetBytes("RS1.0.0").CopyTo(reply, 16);
                MacAddress.Split(':').Select(part => Convert.ToByte(part, 16)).ToArray().CopyTo(reply, 78);
                IPAddress.Parse(IpAddress).GetAddressBytes().CopyTo(reply, 88);
                Encoding.ASCII.GetBytes(DeviceName).CopyTo(reply, 100);
                Encoding.ASCII.GetBytes(Model).CopyTo(reply, 164);
                Encoding.ASCII.GetBytes(Firmware).CopyTo(reply, 196);
                udp.SendTo(reply, sender);
            }
        }
    }
}
