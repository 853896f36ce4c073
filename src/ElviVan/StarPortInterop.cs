/*
 * Wraps a native port library for printer-style devices: it opens, reads, writes, queries status,
 * resets and closes a port that the native side identifies by an IntPtr handle. Each public method
 * calls a private Invoke method, and that method picks one of three imports of the same entry
 * point. It uses the unsuffixed library when IsLocalLibraryPresent is true, and otherwise the _x64
 * or _x86 library according to PortHelper.Is64BitProcess. A native return of zero is turned into a
 * PortException, and status results are converted from the marshaled PrinterStatusBuffer into
 * StarPrinterStatus. The handle returned by OpenPortChecked is shared by every other call and is
 * expected to be passed to ClosePortChecked once the caller is done with it.
 */
using System;
using System.Runtime.InteropServices;

internal sealed class StarPortInterop
{
	/// <summary>
	/// The private constructor keeps the class from being instantiated, since every member is
	/// static.
	/// </summary>
	private StarPortInterop()
	{
	}

	/// <summary>
	/// Uses ANSI strings and returns no result code. Only OpenPortChecked calls it, and only on
	/// Unix.
	/// </summary>
	[DllImport(LibraryName, CharSet = CharSet.Ansi, EntryPoint = "OpenPort", SetLastError = true)]
	private static extern IntPtr NativeOpenPort(string portName, string portSettings, uint timeout);

	/// <summary>
	/// The open imports come in three variants that share an entry point. The first loads the
	/// library beside the assembly and the other two load the bitness-specific libraries. Strings
	/// are marshaled as Unicode, and resultCode is passed by ref so the native side can overwrite
	/// the caller's preset value.
	/// </summary>
	[DllImport(LibraryName, CharSet = CharSet.Unicode, EntryPoint = "OpenPortWithResultCode", SetLastError = true)]
	private static extern IntPtr NativeOpenPortWithResultCode(string portName, string portSettings, uint timeout, ref int resultCode);

	[DllImport(LibraryNameX86, CharSet = CharSet.Unicode, EntryPoint = "OpenPortWithResultCode", SetLastError = true)]
	private static extern IntPtr NativeOpenPortWithResultCodeX86(string portName, string portSettings, uint timeout, ref int resultCode);

	[DllImport(LibraryNameX64, CharSet = CharSet.Unicode, EntryPoint = "OpenPortWithResultCode", SetLastError = true)]
	private static extern IntPtr NativeOpenPortWithResultCodeX64(string portName, string portSettings, uint timeout, ref int resultCode);

	/// <summary>
	/// A zero return from ClosePort is treated as failure by ClosePortChecked.
	/// </summary>
	[DllImport(LibraryName, EntryPoint = "ClosePort")]
	private static extern int NativeClosePort(IntPtr handle);

	[DllImport(LibraryNameX86, EntryPoint = "ClosePort")]
	private static extern int NativeClosePortX86(IntPtr handle);

	[DllImport(LibraryNameX64, EntryPoint = "ClosePort")]
	private static extern int NativeClosePortX64(IntPtr handle);

	/// <summary>
	/// The raw byte pointer means the caller must keep the buffer pinned for the length of the
	/// call. ReadPortChecked does this with a fixed block.
	/// </summary>
	[DllImport(LibraryName, EntryPoint = "ReadPort")]
	private static extern unsafe int NativeReadPort(IntPtr handle, byte* buffer, uint size, out uint bytesRead);

	[DllImport(LibraryNameX86, EntryPoint = "ReadPort")]
	private static extern unsafe int NativeReadPortX86(IntPtr handle, byte* buffer, uint size, out uint bytesRead);

	[DllImport(LibraryNameX64, EntryPoint = "ReadPort")]
	private static extern unsafe int NativeReadPortX64(IntPtr handle, byte* buffer, uint size, out uint bytesRead);

	/// <summary>
	/// Shares the pointer contract of the ReadPort imports. The native side reports the count it
	/// actually wrote through bytesWritten.
	/// </summary>
	[DllImport(LibraryName, EntryPoint = "WritePort")]
	private static extern unsafe int NativeWritePort(IntPtr handle, byte* buffer, uint size, out uint bytesWritten);

	[DllImport(LibraryNameX86, EntryPoint = "WritePort")]
	private static extern unsafe int NativeWritePortX86(IntPtr handle, byte* buffer, uint size, out uint bytesWritten);

	[DllImport(LibraryNameX64, EntryPoint = "WritePort")]
	private static extern unsafe int NativeWritePortX64(IntPtr handle, byte* buffer, uint size, out uint bytesWritten);

	/// <summary>
	/// The native side fills the status struct in place through the ref parameter. The level
	/// argument is passed through unchanged, and every caller in this class passes 2.
	/// </summary>
	[DllImport(LibraryName, EntryPoint = "GetParsedStatusEx")]
	private static extern int NativeGetParsedStatus(IntPtr handle, ref PrinterStatusBuffer status, uint level);

	[DllImport(LibraryNameX86, EntryPoint = "GetParsedStatusEx")]
	private static extern int NativeGetParsedStatusX86(IntPtr handle, ref PrinterStatusBuffer status, uint level);

	[DllImport(LibraryNameX64, EntryPoint = "GetParsedStatusEx")]
	private static extern int NativeGetParsedStatusX64(IntPtr handle, ref PrinterStatusBuffer status, uint level);

	[DllImport(LibraryName, EntryPoint = "GetOnlineStatus")]
	private static extern int NativeGetOnlineStatus(IntPtr handle, out uint online);

	[DllImport(LibraryNameX86, EntryPoint = "GetOnlineStatus")]
	private static extern int NativeGetOnlineStatusX86(IntPtr handle, out uint online);

	[DllImport(LibraryNameX64, EntryPoint = "GetOnlineStatus")]
	private static extern int NativeGetOnlineStatusX64(IntPtr handle, out uint online);

	/// <summary>
	/// Combines a status fill with a result code that is written back through the ref int. This
	/// variant has no timeout parameter.
	/// </summary>
	[DllImport(LibraryName, EntryPoint = "BeginCheckedBlockExWithResultCode")]
	private static extern int NativeBeginCheckedBlock(IntPtr handle, ref PrinterStatusBuffer status, uint level, ref int resultCode);

	[DllImport(LibraryNameX86, EntryPoint = "BeginCheckedBlockExWithResultCode")]
	private static extern int NativeBeginCheckedBlockX86(IntPtr handle, ref PrinterStatusBuffer status, uint level, ref int resultCode);

	[DllImport(LibraryNameX64, EntryPoint = "BeginCheckedBlockExWithResultCode")]
	private static extern int NativeBeginCheckedBlockX64(IntPtr handle, ref PrinterStatusBuffer status, uint level, ref int resultCode);

	/// <summary>
	/// The timeout variant takes the timeout by value and has no result-code parameter, so failures
	/// reported through it carry no native code.
	/// </summary>
	[DllImport(LibraryName, EntryPoint = "BeginCheckedBlockExWithTimeoutMillis")]
	private static extern int NativeBeginCheckedBlockWithTimeout(IntPtr handle, ref PrinterStatusBuffer status, uint level, uint timeoutMillis);

	[DllImport(LibraryNameX86, EntryPoint = "BeginCheckedBlockExWithTimeoutMillis")]
	private static extern int NativeBeginCheckedBlockWithTimeoutX86(IntPtr handle, ref PrinterStatusBuffer status, uint level, uint timeoutMillis);

	[DllImport(LibraryNameX64, EntryPoint = "BeginCheckedBlockExWithTimeoutMillis")]
	private static extern int NativeBeginCheckedBlockWithTimeoutX64(IntPtr handle, ref PrinterStatusBuffer status, uint level, uint timeoutMillis);

	[DllImport(LibraryName, EntryPoint = "EndCheckedBlockEx")]
	private static extern int NativeEndCheckedBlock(IntPtr handle, ref PrinterStatusBuffer status, uint level);

	[DllImport(LibraryNameX86, EntryPoint = "EndCheckedBlockEx")]
	private static extern int NativeEndCheckedBlockX86(IntPtr handle, ref PrinterStatusBuffer status, uint level);

	[DllImport(LibraryNameX64, EntryPoint = "EndCheckedBlockEx")]
	private static extern int NativeEndCheckedBlockX64(IntPtr handle, ref PrinterStatusBuffer status, uint level);

	[DllImport(LibraryName, EntryPoint = "EndCheckedBlockExWithTimeoutMillis")]
	private static extern int NativeEndCheckedBlockWithTimeout(IntPtr handle, ref PrinterStatusBuffer status, uint level, uint timeoutMillis);

	[DllImport(LibraryNameX86, EntryPoint = "EndCheckedBlockExWithTimeoutMillis")]
	private static extern int NativeEndCheckedBlockWithTimeoutX86(IntPtr handle, ref PrinterStatusBuffer status, uint level, uint timeoutMillis);

	[DllImport(LibraryNameX64, EntryPoint = "EndCheckedBlockExWithTimeoutMillis")]
	private static extern int NativeEndCheckedBlockWithTimeoutX64(IntPtr handle, ref PrinterStatusBuffer status, uint level, uint timeoutMillis);

	[DllImport(LibraryName, EntryPoint = "ResetDevice")]
	private static extern int NativeResetDevice(IntPtr handle);

	[DllImport(LibraryNameX86, EntryPoint = "ResetDevice")]
	private static extern int NativeResetDeviceX86(IntPtr handle);

	[DllImport(LibraryNameX64, EntryPoint = "ResetDevice")]
	private static extern int NativeResetDeviceX64(IntPtr handle);

	/// <summary>
	/// Declared void, so the native side gives no success or failure signal for this call.
	/// </summary>
	[DllImport(LibraryName, EntryPoint = "SetHoldPrintTimeoutMillis")]
	private static extern void NativeSetHoldPrintTimeout(IntPtr handle, int timeoutMillis);

	[DllImport(LibraryNameX86, EntryPoint = "SetHoldPrintTimeoutMillis")]
	private static extern void NativeSetHoldPrintTimeoutX86(IntPtr handle, int timeoutMillis);

	[DllImport(LibraryNameX64, EntryPoint = "SetHoldPrintTimeoutMillis")]
	private static extern void NativeSetHoldPrintTimeoutX64(IntPtr handle, int timeoutMillis);

	/// <summary>
	/// Native flags arrive as int and become true for any nonzero value, so 1, -1 and 2 all read as
	/// set. Byte fields such as ETBCounter, PresenterState and DetectedPaperWidth are copied
	/// unchanged.
	/// </summary>
	private static MivaDex.ElviVan.StarPrinterStatus ToPrinterStatus(PrinterStatusBuffer status)
	{
		MivaDex.ElviVan.StarPrinterStatus statusEx = new MivaDex.ElviVan.StarPrinterStatus();
		statusEx.CoverOpen = status.CoverOpen != 0;
		statusEx.Offline = status.Offline != 0;
		statusEx.CompulsionSwitch = status.CompulsionSwitch != 0;
		statusEx.OverTemp = status.OverTemp != 0;
		statusEx.UnrecoverableError = status.UnrecoverableError != 0;
		statusEx.CutterError = status.CutterError != 0;
		statusEx.MechanicalError = status.MechanicalError != 0;
		statusEx.HeadThermistorError = status.HeadThermistorError != 0;
		statusEx.ReceiveBufferOverflow = status.ReceiveBufferOverflow != 0;
		statusEx.PageModeCommandError = status.PageModeCommandError != 0;
		statusEx.PaperDetectionError = status.PaperDetectionError != 0;
		statusEx.BlackMarkError = status.BlackMarkError != 0;
		statusEx.JamError = status.JamError != 0;
		statusEx.PresenterPaperJamError = status.PresenterPaperJamError != 0;
		statusEx.HeadUpError = status.HeadUpError != 0;
		statusEx.VoltageError = status.VoltageError != 0;
		statusEx.ReceiptBlackMarkDetection = status.ReceiptBlackMarkDetection != 0;
		statusEx.RollPositionError = status.RollPositionError != 0;
		statusEx.ReceiptPaperEmpty = status.ReceiptPaperEmpty != 0;
		statusEx.ReceiptPaperNearEmptyInner = status.ReceiptPaperNearEmptyInner != 0;
		statusEx.ReceiptPaperNearEmptyOuter = status.ReceiptPaperNearEmptyOuter != 0;
		statusEx.PaperPresent = status.PaperPresent != 0;
		statusEx.PresenterPaperPresent = status.PresenterPaperPresent != 0;
		statusEx.PeelerPaperPresent = status.PeelerPaperPresent != 0;
		statusEx.StackerFull = status.StackerFull != 0;
		statusEx.SlipTOF = status.SlipTOF != 0;
		statusEx.SlipCOF = status.SlipCOF != 0;
		statusEx.SlipBOF = status.SlipBOF != 0;
		statusEx.ValidationPaperPresent = status.ValidationPaperPresent != 0;
		statusEx.SlipPaperPresent = status.SlipPaperPresent != 0;
		statusEx.ETBAvailable = status.ETBAvailable != 0;
		statusEx.ETBCounter = status.ETBCounter;
		statusEx.PresenterState = status.PresenterState;
		statusEx.ConnectedInterface = status.ConnectedInterface;
		statusEx.Drawer1OpenedMethod = status.Drawer1OpenedMethod;
		statusEx.Drawer1OpenCloseSignal = status.Drawer1OpenCloseSignal != 0;
		statusEx.Drawer2OpenedMethod = status.Drawer2OpenedMethod;
		statusEx.Drawer2OpenCloseSignal = status.Drawer2OpenCloseSignal != 0;
		statusEx.ExternalDevice1Connected = status.ExternalDevice1Connected != 0;
		statusEx.ExternalDevice2Connected = status.ExternalDevice2Connected != 0;
		statusEx.PartsReplacementNotification = status.PartsReplacementNotification != 0;
		statusEx.CleaningNotification = status.CleaningNotification != 0;
		statusEx.DetectedPaperWidth = status.DetectedPaperWidth;
		// Only the bytes the native side marked as valid are kept. For example, a RawStatusLength
		// of 9 gives a 9-byte array holding the first 9 of the 63 marshaled bytes.
		statusEx.RawStatus = new byte[(int)status.RawStatusLength];
		Array.Copy(status.RawStatus, 0, statusEx.RawStatus, 0, (int)status.RawStatusLength);
		return statusEx;
	}

	public static IntPtr OpenPortChecked(string portName, string portSettings, uint timeout)
	{
		// The preset value survives whenever the native call leaves resultCode untouched. On the
		// Unix path resultCode is never passed to native code, so a Unix failure always reports
		// ErrorFailed.
		int resultCode = MivaDex.ElviVan.StarResultCode.ErrorFailed;
		IntPtr ptr;
		// Windows NT and Windows CE go through the bitness-aware dispatch and Unix calls the ANSI
		// export directly. Any other platform gets a zero handle without a native call, so it
		// always ends in the failure branch below.
		if (Environment.OSVersion.Platform == PlatformID.Win32NT || Environment.OSVersion.Platform == PlatformID.WinCE)
		{
			ptr = InvokeOpenPort(portName, portSettings, timeout, ref resultCode);
		}
		else if (Environment.OSVersion.Platform == PlatformID.Unix)
		{
			ptr = NativeOpenPort(portName, portSettings, timeout);
		}
		else
		{
			ptr = IntPtr.Zero;
		}
		// A zero handle is the only failure signal checked here, and any nonzero value is returned
		// to the caller as an open port.
		if (ptr == IntPtr.Zero)
		{
			// The open imports set SetLastError, so the error the native call left behind can be
			// read here. Code 183 is mapped to the PortException constructor that takes the true
			// flag. That exception does not carry the result code.
			if (Marshal.GetLastWin32Error() == 183)
			{
				throw new MivaDex.ElviVan.PortException(true, "Native OpenPort operation failed because another process has already got the port opened.");
			}
			throw new MivaDex.ElviVan.PortException("Native OpenPort operation failed.")
			{
				ErrorCode = resultCode
			};
		}
		// The caller owns this handle and every other public method expects it as its first
		// argument.
		return ptr;
	}

	private static IntPtr InvokeOpenPort(string portName, string portSettings, uint timeout, ref int resultCode)
	{
		IntPtr result;
		// The local library is checked first and is always chosen on Unix. Only when it is absent
		// on Windows does process bitness choose between the x64 and x86 libraries. Each Invoke
		// method in this class repeats this same order.
		if (IsLocalLibraryPresent())
		{
			result = NativeOpenPortWithResultCode(portName, portSettings, timeout, ref resultCode);
		}
		else if (PortHelper.Is64BitProcess())
		{
			result = NativeOpenPortWithResultCodeX64(portName, portSettings, timeout, ref resultCode);
		}
		else
		{
			result = NativeOpenPortWithResultCodeX86(portName, portSettings, timeout, ref resultCode);
		}
		return result;
	}

	public static void ClosePortChecked(IntPtr handle)
	{
		// Any return other than zero counts as success, so the closing value itself is discarded.
		if (InvokeClosePort(handle) == 0)
		{
			throw new MivaDex.ElviVan.PortException("Native ClosePort operation failed.");
		}
	}

	private static int InvokeClosePort(IntPtr handle)
	{
		int result;
		if (IsLocalLibraryPresent())
		{
			result = NativeClosePort(handle);
		}
		else if (PortHelper.Is64BitProcess())
		{
			result = NativeClosePortX64(handle);
		}
		else
		{
			result = NativeClosePortX86(handle);
		}
		return result;
	}

	public static unsafe uint ReadPortChecked(IntPtr handle, byte[] buffer, uint offset, uint size)
	{
		// Guards the pinned pointer arithmetic below. With a 10-byte buffer, offset 4 and size 6
		// sum to 10 and pass, while size 7 sums to 11 and throws. The sum is computed in uint.
		if (offset + size > (uint)buffer.Length)
		{
			throw new ArgumentOutOfRangeException("offset + size", buffer.Length, "The specified offset + size exceeds the array size.");
		}
		// Pinning stops the garbage collector from moving the array while native code writes into
		// it. The pointer is valid only inside this block.
		fixed (byte* start = buffer)
		{
			// The native read starts writing at buffer[offset] and is limited to size bytes.
			byte* ptr = start + offset;
			uint bufferLength = 0u;
			if (InvokeReadPort(handle, ptr, size, out bufferLength) == 0)
			{
				throw new MivaDex.ElviVan.PortException("Native ReadPort operation failed.");
			}
			// Returns the byte count the native side reported rather than the requested size.
			return bufferLength;
		}
	}

	private static unsafe int InvokeReadPort(IntPtr handle, byte* buffer, uint size, out uint bytesRead)
	{
		int result;
		if (IsLocalLibraryPresent())
		{
			result = NativeReadPort(handle, buffer, size, out bytesRead);
		}
		else if (PortHelper.Is64BitProcess())
		{
			result = NativeReadPortX64(handle, buffer, size, out bytesRead);
		}
		else
		{
			result = NativeReadPortX86(handle, buffer, size, out bytesRead);
		}
		return result;
	}

	public static unsafe uint WritePortChecked(IntPtr handle, byte[] buffer, uint offset, uint size)
	{
		// Applies the same bounds rule as ReadPortChecked. For example, offset 2 and size 8 on a
		// 10-byte buffer pass, and size 9 throws.
		if (offset + size > (uint)buffer.Length)
		{
			throw new ArgumentOutOfRangeException("offset + size", buffer.Length, "The specified offset + size exceeds the array size.");
		}
		fixed (byte* start = buffer)
		{
			// The native write sends size bytes starting at buffer[offset] from the pinned array.
			byte* ptr = start + offset;
			uint bufferLength = 0u;
			if (InvokeWritePort(handle, ptr, size, out bufferLength) == 0)
			{
				throw new MivaDex.ElviVan.PortException("Native WritePort operation failed.");
			}
			// Returns the count the native side reported as written.
			return bufferLength;
		}
	}

	private static unsafe int InvokeWritePort(IntPtr handle, byte* buffer, uint size, out uint bytesWritten)
	{
		int result;
		if (IsLocalLibraryPresent())
		{
			result = NativeWritePort(handle, buffer, size, out bytesWritten);
		}
		else if (PortHelper.Is64BitProcess())
		{
			result = NativeWritePortX64(handle, buffer, size, out bytesWritten);
		}
		else
		{
			result = NativeWritePortX86(handle, buffer, size, out bytesWritten);
		}
		return result;
	}

	public static MivaDex.ElviVan.StarPrinterStatus GetPrinterStatus(IntPtr handle)
	{
		// The struct starts zeroed, and the native call fills it through the ref parameter.
		PrinterStatusBuffer status = default(PrinterStatusBuffer);
		// Level 2 is the same value used by every status-returning call in this class.
		if (InvokeGetParsedStatus(handle, ref status, 2u) == 0)
		{
			throw new MivaDex.ElviVan.PortException("Native GetParsedStatusEx operation failed.");
		}
		return ToPrinterStatus(status);
	}

	private static int InvokeGetParsedStatus(IntPtr handle, ref PrinterStatusBuffer status, uint level)
	{
		int result;
		if (IsLocalLibraryPresent())
		{
			result = NativeGetParsedStatus(handle, ref status, level);
		}
		else if (PortHelper.Is64BitProcess())
		{
			result = NativeGetParsedStatusX64(handle, ref status, level);
		}
		else
		{
			result = NativeGetParsedStatusX86(handle, ref status, level);
		}
		return result;
	}

	public static bool IsOnline(IntPtr handle)
	{
		uint online;
		if (InvokeGetOnlineStatus(handle, out online) == 0)
		{
			throw new MivaDex.ElviVan.PortException("Native GetOnlineStatus operation failed.");
		}
		// Any nonzero native value counts as online.
		return online != 0u;
	}

	private static int InvokeGetOnlineStatus(IntPtr handle, out uint online)
	{
		int result;
		if (IsLocalLibraryPresent())
		{
			result = NativeGetOnlineStatus(handle, out online);
		}
		else if (PortHelper.Is64BitProcess())
		{
			result = NativeGetOnlineStatusX64(handle, out online);
		}
		else
		{
			result = NativeGetOnlineStatusX86(handle, out online);
		}
		return result;
	}

	public static MivaDex.ElviVan.StarPrinterStatus BeginCheckedBlockStatus(IntPtr handle)
	{
		PrinterStatusBuffer status = default(PrinterStatusBuffer);
		// This variable is passed as the result-code argument and is preset to ErrorFailed. The
		// preset is what surfaces if the native side fails without writing a code.
		int timeoutOrResultCode = MivaDex.ElviVan.StarResultCode.ErrorFailed;
		if (InvokeBeginCheckedBlock(handle, ref status, 2u, ref timeoutOrResultCode) == 0)
		{
			// This is the only status method that copies a native result code into the exception's
			// ErrorCode.
			throw new MivaDex.ElviVan.PortException("Native BeginCheckedBlock operation failed.")
			{
				ErrorCode = timeoutOrResultCode
			};
		}
		return ToPrinterStatus(status);
	}

	private static int InvokeBeginCheckedBlock(IntPtr handle, ref PrinterStatusBuffer status, uint level, ref int resultCode)
	{
		int result;
		if (IsLocalLibraryPresent())
		{
			result = NativeBeginCheckedBlock(handle, ref status, level, ref resultCode);
		}
		else if (PortHelper.Is64BitProcess())
		{
			result = NativeBeginCheckedBlockX64(handle, ref status, level, ref resultCode);
		}
		else
		{
			result = NativeBeginCheckedBlockX86(handle, ref status, level, ref resultCode);
		}
		return result;
	}

	/// <summary>
	/// Unlike BeginCheckedBlockStatus, failures here raise a PortException whose ErrorCode is not
	/// set by this method, because the timeout import returns no result code.
	/// </summary>
	public static MivaDex.ElviVan.StarPrinterStatus BeginCheckedBlockWithTimeout(IntPtr handle, uint timeoutMillis)
	{
		PrinterStatusBuffer status = default(PrinterStatusBuffer);
		if (InvokeBeginCheckedBlockWithTimeout(handle, ref status, 2u, timeoutMillis) == 0)
		{
			throw new MivaDex.ElviVan.PortException("Native BeginCheckedBlock operation failed.");
		}
		return ToPrinterStatus(status);
	}

	private static int InvokeBeginCheckedBlockWithTimeout(IntPtr handle, ref PrinterStatusBuffer status, uint level, uint timeoutMillis)
	{
		int result;
		if (IsLocalLibraryPresent())
		{
			result = NativeBeginCheckedBlockWithTimeout(handle, ref status, level, timeoutMillis);
		}
		else if (PortHelper.Is64BitProcess())
		{
			result = NativeBeginCheckedBlockWithTimeoutX64(handle, ref status, level, timeoutMillis);
		}
		else
		{
			result = NativeBeginCheckedBlockWithTimeoutX86(handle, ref status, level, timeoutMillis);
		}
		return result;
	}

	/// <summary>
	/// Mirrors BeginCheckedBlockStatus without a result code. It returns the status the native side
	/// reports when the block ends.
	/// </summary>
	public static MivaDex.ElviVan.StarPrinterStatus EndCheckedBlockStatus(IntPtr handle)
	{
		PrinterStatusBuffer status = default(PrinterStatusBuffer);
		if (InvokeEndCheckedBlock(handle, ref status, 2u) == 0)
		{
			throw new MivaDex.ElviVan.PortException("Native EndCheckedBlock operation failed.");
		}
		return ToPrinterStatus(status);
	}

	private static int InvokeEndCheckedBlock(IntPtr handle, ref PrinterStatusBuffer status, uint level)
	{
		int result;
		if (IsLocalLibraryPresent())
		{
			result = NativeEndCheckedBlock(handle, ref status, level);
		}
		else if (PortHelper.Is64BitProcess())
		{
			result = NativeEndCheckedBlockX64(handle, ref status, level);
		}
		else
		{
			result = NativeEndCheckedBlockX86(handle, ref status, level);
		}
		return result;
	}

	/// <summary>
	/// Takes the timeout in milliseconds and passes it straight to the native call. As in
	/// BeginCheckedBlockWithTimeout, the exception carries no native code.
	/// </summary>
	public static MivaDex.ElviVan.StarPrinterStatus EndCheckedBlockWithTimeout(IntPtr handle, uint timeoutMillis)
	{
		PrinterStatusBuffer status = default(PrinterStatusBuffer);
		if (InvokeEndCheckedBlockWithTimeout(handle, ref status, 2u, timeoutMillis) == 0)
		{
			throw new MivaDex.ElviVan.PortException("Native EndCheckedBlock operation failed.");
		}
		return ToPrinterStatus(status);
	}

	private static int InvokeEndCheckedBlockWithTimeout(IntPtr handle, ref PrinterStatusBuffer status, uint level, uint timeoutMillis)
	{
		int result;
		if (IsLocalLibraryPresent())
		{
			result = NativeEndCheckedBlockWithTimeout(handle, ref status, level, timeoutMillis);
		}
		else if (PortHelper.Is64BitProcess())
		{
			result = NativeEndCheckedBlockWithTimeoutX64(handle, ref status, level, timeoutMillis);
		}
		else
		{
			result = NativeEndCheckedBlockWithTimeoutX86(handle, ref status, level, timeoutMillis);
		}
		return result;
	}

	public static void ResetDeviceChecked(IntPtr handle)
	{
		// A zero return means the reset failed and raises a PortException.
		if (InvokeResetDevice(handle) == 0)
		{
			throw new MivaDex.ElviVan.PortException("Native ResetDevice operation failed.");
		}
	}

	private static int InvokeResetDevice(IntPtr handle)
	{
		int result;
		if (IsLocalLibraryPresent())
		{
			result = NativeResetDevice(handle);
		}
		else if (PortHelper.Is64BitProcess())
		{
			result = NativeResetDeviceX64(handle);
		}
		else
		{
			result = NativeResetDeviceX86(handle);
		}
		return result;
	}

	/// <summary>
	/// Nothing is checked or thrown here, because the native call returns void.
	/// </summary>
	public static void SetHoldPrintTimeout(IntPtr handle, int timeoutMillis)
	{
		InvokeSetHoldPrintTimeout(handle, timeoutMillis);
	}

	private static void InvokeSetHoldPrintTimeout(IntPtr handle, int timeoutMillis)
	{
		if (IsLocalLibraryPresent())
		{
			NativeSetHoldPrintTimeout(handle, timeoutMillis);
		}
		else if (PortHelper.Is64BitProcess())
		{
			NativeSetHoldPrintTimeoutX64(handle, timeoutMillis);
		}
		else
		{
			NativeSetHoldPrintTimeoutX86(handle, timeoutMillis);
		}
	}

	private static bool IsLocalLibraryPresent()
	{
		// On Unix this is always true, so Unix always binds to the unsuffixed library. On Windows
		// it checks for ElviVanPort.dll in the assembly directory using a backslash separator. The
		// file system is queried on every call.
		return Environment.OSVersion.Platform == PlatformID.Unix || System.IO.File.Exists(PortHelper.GetAssemblyDirectory() + "\\ElviVanPort.dll");
	}

	/// <summary>
	/// These names feed the DllImport attributes, and the runtime resolves each one to a platform
	/// library file when the first import from it is called.
	/// </summary>
	private const string LibraryName = "ElviVanPort";

	private const string LibraryNameX86 = "ElviVanPort_x86";

	private const string LibraryNameX64 = "ElviVanPort_x64";

	/// <summary>
	/// Marshaled by ref to the native status calls with default sequential layout. Field order and
	/// widths must match the native struct exactly: the flags are int, the counters, states and
	/// widths are single bytes, and RawStatus is a 63-byte array stored inline.
	/// </summary>
	private struct PrinterStatusBuffer
	{
		public int CoverOpen;
		public int Offline;
		public int CompulsionSwitch;
		public int OverTemp;
		public int UnrecoverableError;
		public int CutterError;
		public int MechanicalError;
		public int HeadThermistorError;
		public int ReceiveBufferOverflow;
		public int PageModeCommandError;
		public int PaperDetectionError;
		public int BlackMarkError;
		public int JamError;
		public int PresenterPaperJamError;
		public int HeadUpError;
		public int VoltageError;
		public int ReceiptBlackMarkDetection;
		public int RollPositionError;
		public int ReceiptPaperEmpty;
		public int ReceiptPaperNearEmptyInner;
		public int ReceiptPaperNearEmptyOuter;
		public int PaperPresent;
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
		public byte ConnectedInterface;
		public byte Drawer1OpenedMethod;
		public int Drawer1OpenCloseSignal;
		public byte Drawer2OpenedMethod;
		public int Drawer2OpenCloseSignal;
		public int ExternalDevice1Connected;
		public int ExternalDevice2Connected;
		public int PartsReplacementNotification;
		public int CleaningNotification;
		public byte DetectedPaperWidth;
		/// <summary>
		/// Gives the number of valid bytes at the start of RawStatus. ToPrinterStatus uses it both
		/// to size the copied array and as the copy length.
		/// </summary>
		public uint RawStatusLength;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 63)]
		public byte[] RawStatus;
	}
}
