/*
 * Wraps the native "ElviVanPort" library so the rest of the program can open, read, write, query
 * and close a device port through a raw handle. NativeOpenPort picks the native open entry point
 * by platform and returns a handle. The other public methods take that handle, call one native
 * function, and treat a zero return as failure by throwing PortException. The status methods have
 * the native side fill a NativeStatus struct, and MakePrinterStatus turns it into a managed
 * StarPrinterStatus.
 */
using System;
using System.Runtime.InteropServices;

namespace MivaDex.ElviVan
{
	internal sealed class NativeAPI
	{
		/// <summary>
		/// Sequential layout must match the native struct field for field, in order and size.
		/// Reordering, removing or resizing a field shifts every field after it. Each int flag
		/// counts as set when it is nonzero.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
		private struct NativeStatus
		{
			public int CoverOpen;
			public int Offline;
			public int CompulsionSwitch;
			public int OverTemp;
			public int UnrecoverableError;
			public int CutterError;
			public int MechError;
			public int HeadThermistorError;
			public int ReceiveBufferOverflow;
			public int PageModeCmdError;
			public int BlackMarkError;
			public int PresenterPaperJamError;
			public int HeadUpError;
			public int VoltageError;
			public int ReceiptBlackMarkDetection;
			public int ReceiptPaperEmpty;
			public int ReceiptPaperNearEmptyInner;
			public int ReceiptPaperNearEmptyOuter;
			public int PresenterPaperPresent;
			public int PeelerPaperPresent;
			public int StackerFull;

			public int SlipTOF;
			public int SlipCOF;
			public int SlipBOF;
			public int ValidationPaperPresent;
			public int SlipPaperPresent;
			public int ETBAvailable;
			public byte ETBCounter;
			public byte PresenterState;

			// L2
			public uint RawLength;                                                                      
			/// <summary>
			/// The struct always holds a fixed 63 bytes inline, but only the first RawLength of
			/// them are meaningful.
			/// </summary>
			[MarshalAs(UnmanagedType.ByValArray, SizeConst=63)]
			public byte[] Raw;
		}

		/// <summary>
		/// Unix entry point, with strings passed as narrow characters. SetLastError lets
		/// NativeOpenPort read the native error code through Marshal.GetLastWin32Error.
		/// </summary>
		[DllImport("ElviVanPort", EntryPoint="OpenPort", CharSet=CharSet.Ansi, SetLastError=true)]
		private static extern IntPtr OpenPortLinux(string portName, string portSettings, uint ioTimeoutMillis);

		/// <summary>
		/// Windows entry point taking wide-character strings, selected in NativeOpenPort for
		/// Win32NT and WinCE.
		/// </summary>
		[DllImport("ElviVanPort", EntryPoint="OpenPortW", CharSet=CharSet.Unicode, SetLastError=true)]
		private static extern IntPtr OpenPortWindows(string portName, string portSettings, uint ioTimeoutMillis);

		[DllImport("ElviVanPort")]
		private static extern int ClosePort(IntPtr port);

		/// <summary>
		/// Takes a raw pointer into a pinned managed array. sizeCommunicated receives the byte
		/// count the native side reports as transferred.
		/// </summary>
		[DllImport("ElviVanPort")]
		private static extern unsafe int ReadPort(IntPtr port,
			[In] byte* readBuffer, uint size, out uint sizeCommunicated);

		[DllImport("ElviVanPort")]
		private static extern unsafe int WritePort(IntPtr port,
			[In] byte* writeBuffer, uint size, out uint sizeCommunicated);

		/// <summary>
		/// The level argument tells the native side which struct size to fill.
		/// </summary>
		[DllImport("ElviVanPort")]
		private static extern int GetParsedStatusEx(IntPtr port, ref NativeStatus starPrinterStatus, uint level);

		[DllImport("ElviVanPort")]
		private static extern int GetOnlineStatus(IntPtr port, out uint onlineStatus);

		/// <summary>
		/// BeginCheckedBlockEx and EndCheckedBlockEx each report the device status through the same
		/// struct as GetParsedStatusEx.
		/// </summary>
		[DllImport("ElviVanPort")]
		private static extern int BeginCheckedBlockEx(IntPtr port, ref NativeStatus starPrinterStatus, uint level);

		[DllImport("ElviVanPort")]
		private static extern int EndCheckedBlockEx(IntPtr port, ref NativeStatus starPrinterStatus, uint level);
		
		[DllImport("ElviVanPort")]
		private static extern int ResetDevice(IntPtr port);

		/// <summary>
		/// All members are static, so the private constructor keeps the class from being
		/// instantiated.
		/// </summary>
		private NativeAPI()
		{
		}

		/// <summary>
		/// Each int flag becomes true when nonzero. ETBCounter and PresenterState are copied
		/// unchanged. Only the first RawLength bytes of Raw are copied into a new array of exactly
		/// that length. For example, RawLength 9 gives a 9-byte RawStatus, and RawLength 0 gives an
		/// empty array.
		/// </summary>
		private static StarPrinterStatus MakePrinterStatus(NativeStatus nativeStatus)
		{
			StarPrinterStatus printerStatus = new StarPrinterStatus();

			printerStatus.CoverOpen = (nativeStatus.CoverOpen != 0);
			printerStatus.Offline = (nativeStatus.Offline != 0);
			printerStatus.CompulsionSwitch = (nativeStatus.CompulsionSwitch != 0);
			printerStatus.OverTemp = (nativeStatus.OverTemp != 0);
			printerStatus.UnrecoverableError = (nativeStatus.UnrecoverableError != 0);
			printerStatus.CutterError = (nativeStatus.CutterError != 0);
			printerStatus.MechanicalError = (nativeStatus.MechError != 0);
			printerStatus.HeadThermistorError = (nativeStatus.HeadThermistorError != 0);
			printerStatus.ReceiveBufferOverflow = (nativeStatus.ReceiveBufferOverflow != 0);
			printerStatus.PageModeCommandError = (nativeStatus.PageModeCmdError != 0);
			printerStatus.BlackMarkError = (nativeStatus.BlackMarkError != 0);
			printerStatus.PresenterPaperJamError = (nativeStatus.PresenterPaperJamError != 0);
			printerStatus.HeadUpError = (nativeStatus.HeadUpError != 0);
			printerStatus.VoltageError = (nativeStatus.VoltageError != 0);
			printerStatus.ReceiptBlackMarkDetection = (nativeStatus.ReceiptBlackMarkDetection != 0);
			printerStatus.ReceiptPaperEmpty = (nativeStatus.ReceiptPaperEmpty != 0);
			printerStatus.ReceiptPaperNearEmptyInner = (nativeStatus.ReceiptPaperNearEmptyInner != 0);
			printerStatus.ReceiptPaperNearEmptyOuter = (nativeStatus.ReceiptPaperNearEmptyOuter != 0);
			printerStatus.PresenterPaperPresent = (nativeStatus.PresenterPaperPresent != 0);
			printerStatus.PeelerPaperPresent = (nativeStatus.PeelerPaperPresent != 0);
			printerStatus.StackerFull = (nativeStatus.StackerFull != 0);

			printerStatus.SlipTOF = (nativeStatus.SlipTOF != 0);
			printerStatus.SlipCOF = (nativeStatus.SlipCOF != 0);
			printerStatus.SlipBOF = (nativeStatus.SlipBOF != 0);
			printerStatus.ValidationPaperPresent = (nativeStatus.ValidationPaperPresent != 0);
			printerStatus.SlipPaperPresent = (nativeStatus.SlipPaperPresent != 0);
			printerStatus.ETBAvailable = (nativeStatus.ETBAvailable != 0);
			printerStatus.ETBCounter = nativeStatus.ETBCounter;
			printerStatus.PresenterState = nativeStatus.PresenterState;

			printerStatus.RawStatus = new byte[nativeStatus.RawLength];
			Array.Copy(nativeStatus.Raw, 0, printerStatus.RawStatus, 0, (int) nativeStatus.RawLength);

			return printerStatus;
		}

		/// <summary>
		/// On a platform other than Win32NT, WinCE or Unix, neither entry point is called. The
		/// handle stays zero and the method throws PortException with false.
		/// </summary>
		public static IntPtr NativeOpenPort(string portName, string portSettings, uint ioTimeoutMillis)
		{
			IntPtr port = IntPtr.Zero;

			if (Environment.OSVersion.Platform == PlatformID.Win32NT || Environment.OSVersion.Platform == PlatformID.WinCE)
			{
				port = OpenPortWindows(portName, portSettings, ioTimeoutMillis);
			}
			else if (Environment.OSVersion.Platform == PlatformID.Unix)
			{
				port = OpenPortLinux(portName, portSettings, ioTimeoutMillis);
			}

			// A zero handle is the only failure signal. The last error is read right after the
			// native call, before another call can overwrite it.
			if (port == IntPtr.Zero)
			{
				if (Marshal.GetLastWin32Error() == 183) // ERROR_ALREADY_EXISTS
				{
					// The true flag is passed only for this error code, so callers can tell a port
					// held elsewhere from other failures.
					throw new PortException(true, "Native OpenPort operation failed because another process has already got the port opened.");
				}
				else
				{
					throw new PortException(false, "Native OpenPort operation failed.");
				}
			}

			return port;
		}

		/// <summary>
		/// Any nonzero return counts as success.
		/// </summary>
		public static void NativeClosePort(IntPtr port)
		{
			// return value (false: failure, true: success)
			if (ClosePort(port) == 0)
			{
				throw new PortException("Native ClosePort operation failed.");
			}
		}

		/// <summary>
		/// offset + size must not exceed the array length. With length 10 and offset 4, size 6
		/// passes and size 7 throws.
		/// </summary>
		public static unsafe uint NativeReadPort(IntPtr port, byte[] readBuffer, uint offset, uint size)
		{
			if (offset + size > readBuffer.Length)
			{
				throw new ArgumentOutOfRangeException("offset + size", readBuffer.Length, "The specified offset + size exceeds the array size.");
			}

			// fixed pins the array so the garbage collector cannot move it while the native code
			// writes into it. The pointer is then advanced by offset.
			fixed (byte* readStart = readBuffer)
			{
				byte* cReadBuffer = readStart + offset;
				uint sizeCommunicated = 0;

				// return value (false: failure, true: success)
				if (ReadPort(port, cReadBuffer, size, out sizeCommunicated) == 0)
				{
					throw new PortException("Native ReadPort operation failed.");
				}

				// Returns the count the native side reports, not the requested size.
				return sizeCommunicated;
			}
		}

		/// <summary>
		/// Same bounds check, pinning and offset handling as NativeReadPort, with data flowing to
		/// the device.
		/// </summary>
		public static unsafe uint NativeWritePort(IntPtr port, byte[] writeBuffer, uint offset, uint size)
		{
			if (offset + size > writeBuffer.Length)
			{
				throw new ArgumentOutOfRangeException("offset + size", writeBuffer.Length, "The specified offset + size exceeds the array size.");
			}

			fixed (byte* writeStart = writeBuffer)
			{
				byte* cWriteBuffer = writeStart + offset;
				uint sizeCommunicated = 0;

				// return value (false: failure, true: success)
				if (WritePort(port, cWriteBuffer, size, out sizeCommunicated) == 0)
				{
					throw new PortException("Native WritePort operation failed.");
				}

				return sizeCommunicated;
			}
		}

		/// <summary>
		/// Fills a fresh NativeStatus in native code, then converts it into a new
		/// StarPrinterStatus.
		/// </summary>
		public static StarPrinterStatus NativeGetParsedStatus(IntPtr port)
		{
			NativeStatus nativeStatus = new NativeStatus();

            // return value (false: failure, true: success)
			// Level is now 0x00000002 to indicate that we should be returning an L2-sized struct.
            if (GetParsedStatusEx(port, ref nativeStatus, 0x00000002) == 0)
			{
				throw new PortException("Native GetParsedStatusEx operation failed.");
			}

			return MakePrinterStatus(nativeStatus);
		}

		/// <summary>
		/// Any nonzero onlineStatus value means online.
		/// </summary>
		public static bool NativeGetOnlineStatus(IntPtr port)
		{
			uint onlineStatus = 0;

			// return value (false: failure, true: success)
			if (GetOnlineStatus(port, out onlineStatus) == 0)
			{
				throw new PortException("Native GetOnlineStatus operation failed.");
			}

			return onlineStatus != 0;
		}

		/// <summary>
		/// Returns the status reported when the checked block starts.
		/// </summary>
		public static StarPrinterStatus NativeBeginCheckedBlock(IntPtr port)
		{
			NativeStatus nativeStatus = new NativeStatus();

			// return value (false: failure, true: success)
			if (BeginCheckedBlockEx(port, ref nativeStatus, 0x00000002) == 0)
			{
				throw new PortException("Native BeginCheckedBlock operation failed.");
			}

			return MakePrinterStatus(nativeStatus);
		}

		/// <summary>
		/// Returns the status reported when the checked block ends, converted the same way as the
		/// other status calls.
		/// </summary>
		public static StarPrinterStatus NativeEndCheckedBlock(IntPtr port)
		{
			NativeStatus nativeStatus = new NativeStatus();

			// return value (false: failure, true: success)
			if (EndCheckedBlockEx(port, ref nativeStatus, 0x00000002) == 0)
			{
				throw new PortException("Native EndCheckedBlock operation failed.");
			}

			return MakePrinterStatus(nativeStatus);
		}
		
		/// <summary>
		/// Throws when the native reset returns zero and returns nothing on success.
		/// </summary>
		public static void NativeResetDevice(IntPtr port)
		{
			// return value (false: failure, true: success)
			if (ResetDevice(port) == 0)
			{
				throw new PortException("Native ResetDevice operation failed.");
			}
		}
	}
}
