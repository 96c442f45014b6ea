/*
 * Loads SiUSBXp.dll at run time and exposes its exports as public delegate fields, along with the
 * constants and result codes those exports use. The constructor calls LoadDriver, which maps the
 * DLL with LoadLibrary and then turns each of the 22 exports into a typed delegate through
 * LoadExportedFunction. If the DLL or any export cannot be found, construction throws and no
 * instance reaches the caller. Callers invoke the fields directly; SI_Open fills the handle that
 * every delegate taking cyHandle expects. Dispose frees the library, so no delegate may be called
 * after it, because the code each one points to is unloaded.
 */
namespace PRIVIVAN.DNL2.Core.API.USBExpress
{
	using System;
	using System.ComponentModel;
	using System.Runtime.InteropServices;
	using System.Security;
	using System.Text;
	using System.Threading;
	using PRIVIVAN.Win32.NativeAPI;

	/// <summary>
	/// Silicon Laboratories USB Express API wrapper.
	/// </summary>
	public class USBExpressAPI : IDisposable
	{
		#region Constants

		/// <summary>
		/// Defines max serial/description string length allowed by driver
		/// </summary>
		public const int SI_MAX_DEVICE_STRLEN = 256; 

		/// <summary>
		/// Defines max number of bytes read by SI_Read API call 
		/// </summary>
		public const int SI_MAX_READ_SIZE = 1024 * 64; 

		/// <summary>
		/// Defines max number of bytes written by SI_Write API call 
		/// </summary>
		public const int SI_MAX_WRITE_SIZE = 1024 * 4; 

		/// <summary>
		/// These are plain ints with no enum type to check them, and SI_FIRMWARE_CONTROLLED and
		/// SI_RECEIVE_FLOW_CONTROL share the value 2, so a stored 2 cannot tell which name was
		/// meant.
		/// </summary>
		public const int SI_HELD_INACTIVE = 0;
		public const int SI_HELD_ACTIVE = 1;
		public const int SI_FIRMWARE_CONTROLLED = 2;
		public const int SI_RECEIVE_FLOW_CONTROL = 2;
		public const int SI_TRANSMIT_ACTIVE_SIGNAL = 3;

		/// <summary>
		/// GPIO in/out types 
		/// </summary>
		public const int SI_STATUS_INPUT = 0;
		public const int SI_HANDSHAKE_LINE = 1;

		/// <summary>
		/// GPIO pin definitions 
		/// </summary>
		public const int SI_GPIO_0 = (0x0001);
		/// <summary>
		/// Each pin is one bit, so pins combine with |. For example, SI_GPIO_0 | SI_GPIO_2 gives
		/// 0x0005, and all four give 0x000F, which fits the byte parameters of delSIWriteLatch
		/// after a cast.
		/// </summary>
		public const int SI_GPIO_1 = (0x0002);
		public const int SI_GPIO_2 = (0x0004);
		public const int SI_GPIO_3 = (0x0008);

		public const int SI_CP2101_VERSION = 0x01;
		public const int SI_CP2102_VERSION = 0x02;
		public const int SI_CP2103_VERSION = 0x03;

		#endregion

		#region Enumerations

		/// <summary>
		/// delSIGetProductString takes dwFlags as a plain int, so callers cast one of these
		/// members, and the numbers must stay as declared for the DLL to read them correctly.
		/// </summary>
		public enum SI_ProductStringResult : int
		{
			/// <summary>
			/// Serial number
			/// </summary>
			SI_RETURN_SERIAL_NUMBER = 0,
			/// <summary>
			/// Product description
			/// </summary>
			SI_RETURN_DESCRIPTION = 1,
			/// <summary>
			/// Full device path name
			/// </summary>
			SI_RETURN_LINK_NAME = 2,
			/// <summary>
			/// Vendor ID
			/// </summary>
			SI_RETURN_VID = 3,
			/// <summary>
			/// Product ID
			/// </summary>
			SI_RETURN_PID = 4
		}

		/// <summary>
		/// SI_RX_NO_OVERRUN and SI_RX_EMPTY both equal 0, so ToString on a zero status may print
		/// either name and a switch cannot hold both as separate cases. The status arrives as the
		/// int lpdwQueueStatus of SI_CheckRXQueue and must be cast.
		/// </summary>
		public enum SI_RXQueueStatus : int
		{
			SI_RX_NO_OVERRUN = 0,
			SI_RX_EMPTY = 0,
			SI_RX_OVERRUN = 1,
			SI_RX_READY = 2,
		}

		/// <summary>
		/// Every delegate below returns this type; compare results against SI_SUCCESS (0). A code
		/// the DLL returns that is not listed here still converts and simply prints as its number.
		/// </summary>
		public enum SI_Result : int
		{
			SI_SUCCESS = 0x00,
			SI_DEVICE_NOT_FOUND = 0xFF,  
			SI_INVALID_HANDLE = 0x01,
			SI_READ_ERROR = 0x02,
			SI_RX_QUEUE_NOT_READY = 0x03,
			SI_WRITE_ERROR = 0x04,
			SI_RESET_ERROR = 0x05,
			SI_INVALID_PARAMETER = 0x06,
			SI_INVALID_REQUEST_LENGTH = 0x07,
			SI_DEVICE_IO_FAILED = 0x08,
			SI_INVALID_BAUDRATE = 0x09,
			SI_FUNCTION_NOT_SUPPORTED = 0x0A,
			SI_GLOBAL_DATA_ERROR = 0x0B,
			SI_SYSTEM_ERROR_CODE = 0x0C,
			SI_READ_TIMED_OUT = 0x0D,
			SI_WRITE_TIMED_OUT = 0x0E,
			SI_IO_PENDING = 0x0F,
		}

		#endregion

		#region API Delegates

		/// <summary>
		/// Each signature must match its export's native parameters exactly, because
		/// GetDelegateForFunctionPointer trusts the delegate type it is given. No
		/// UnmanagedFunctionPointer attribute is applied, so the default platform calling
		/// convention is used.
		/// </summary>
		public delegate SI_Result delSICheckRXQueue(IntPtr cyHandle, out int lpdwNumBytesInQueue, out int lpdwQueueStatus);
		public delegate SI_Result delSIClose(IntPtr cyHandle);
		public delegate SI_Result delSIDeviceIOControl(IntPtr cyHandle, int dwIoControlCode, IntPtr lpInBuffer, int dwBytesToRead,IntPtr lpOutBuffer, int dwBytesToWrite, out int lpdwBytesSucceeded);
		public delegate SI_Result delSIFlushBuffers(IntPtr cyHandle, byte FlushTransmit, byte FlushReceive);
		public delegate SI_Result delSIGetDLLVersion(out int HighVersion, out int LowVersion);
		public delegate SI_Result delSIGetDriverVersion(out int HighVersion, out int LowVersion);
		public delegate SI_Result delSIGetModemStatus(IntPtr cyHandle, out byte ModemStatus);
		public delegate SI_Result delSIGetNumDevices(out int nClientID);
		public delegate SI_Result delSIGetPartNumber(IntPtr cyHandle, out byte lpbPartNum);
		/// <summary>
		/// The StringBuilder is marshalled as a writable character buffer sized by its capacity, so
		/// give it at least SI_MAX_DEVICE_STRLEN of capacity before the call.
		/// </summary>
		public delegate SI_Result delSIGetProductString(int dwDeviceNum, StringBuilder lpvDeviceString, int dwFlags);
		public delegate SI_Result delSIGetTimeouts(out int lpdwReadTimeout, out int lpdwWriteTimeout);
		public delegate SI_Result delSIOpen(int dwDevice, out IntPtr cyHandle);
		/// <summary>
		/// lpBuffer is a raw pointer, so the caller allocates, sizes and frees that memory itself,
		/// with SI_MAX_READ_SIZE as the per-call read limit.
		/// </summary>
		public delegate SI_Result delSIRead(IntPtr cyHandle, IntPtr lpBuffer, int dwBytesToRead, out int lpdwBytesReturned, [In, Out] ref NativeOverlapped o);
		public delegate SI_Result delSIReadLatch(IntPtr cyHandle, out byte lpbLatch);
		public delegate SI_Result delSISetBaudDivisor(IntPtr cyHandle, short wBaudDivisor);
		public delegate SI_Result delSISetBaudRate(IntPtr cyHandle, int dwBaudRate);
		public delegate SI_Result delSISetBreak(IntPtr cyHandle, short wBreakState);
		public delegate SI_Result delSISetFlowControl(IntPtr cyHandle, byte bCTS_MaskCode, byte bRTS_MaskCode, byte bDTR_MaskCode, byte bDSR_MaskCode, byte bDCD_MaskCode, byte bFlowXonXoff);
		public delegate SI_Result delSISetLineControl(IntPtr cyHandle, short wLineControl);
		public delegate SI_Result delSISetTimeouts(int dwReadTimeout, int dwWriteTimeout);
		/// <summary>
		/// Unlike delSIRead, the overlapped argument here is a plain IntPtr rather than a ref
		/// NativeOverlapped, and SI_MAX_WRITE_SIZE is the per-call write limit.
		/// </summary>
		public delegate SI_Result delSIWrite(IntPtr cyHandle, IntPtr lpBuffer, int dwBytesToWrite, out int lpdwBytesWritten, IntPtr o);
		public delegate SI_Result delSIWriteLatch(IntPtr cyHandle, byte bMask, byte bLatch);

		#endregion

		#region Object Properties

		// These are delegates to instantiations of the exported driver functions (See associated delegate definitions above) 

		public delSIGetNumDevices SI_GetNumDevices;
		/// <summary>
		/// These fields are public and writable, so any code holding the instance can replace a
		/// delegate. A constructed instance has all of them set, because LoadDriver throws before
		/// returning if any one is missing.
		/// </summary>
		public delSIGetProductString SI_GetProductString;
		public delSIOpen SI_Open;
		public delSIClose SI_Close;
		public delSIRead SI_Read;
		public delSIWrite SI_Write;
		public delSIDeviceIOControl SI_DeviceIOControl;
		public delSIFlushBuffers SI_FlushBuffers;
		public delSISetTimeouts SI_SetTimeouts;
		public delSIGetTimeouts SI_GetTimeouts;
		public delSICheckRXQueue SI_CheckRXQueue;
		public delSISetBaudRate SI_SetBaudRate;
		public delSISetBaudDivisor SI_SetBaudDivisor;
		public delSISetLineControl SI_SetLineControl;
		public delSISetFlowControl SI_SetFlowControl;
		public delSIGetModemStatus SI_GetModemStatus;
		public delSISetBreak SI_SetBreak;
		public delSIReadLatch SI_ReadLatch;
		public delSIWriteLatch SI_WriteLatch;
		public delSIGetPartNumber SI_GetPartNumber;
		public delSIGetDLLVersion SI_GetDLLVersion;
		public delSIGetDriverVersion SI_GetDriverVersion;

		// Handle to the driver being loaded
		private IntPtr _driver;

		// Flag for object dispose() pattern.
		private bool _disposed;

		#endregion

		#region Constructors

		public USBExpressAPI()
		{
			// Loading happens here, so a missing DLL surfaces as a Win32Exception, and a missing
			// export surfaces as an InvalidOperationException, before any field can be used.
			LoadDriver("SiUSBXp.dll");
		}

		#endregion

		#region IDisposable

		public void Dispose()
		{
			// Frees the library. A second call does nothing because Dispose(bool) sets _disposed
			// on the first pass.
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		#endregion

		#region Object Functions

		// NOTE: The USBExpress SDK also comes with SiUSBXp.LIB, which we could link in statically as an alternative to dynamic linkage via LoadLibrary.

		private void LoadDriver(string dllFileName)
		{
			// Load the given driver.
			_driver = Kernel32.LoadLibrary(dllFileName);

			// Check for problems...
			if (_driver == IntPtr.Zero)
			{
				// Read straight after the failed LoadLibrary, before any other call can overwrite
				// the thread's last-error value.
				int lastError = Marshal.GetLastWin32Error();

				throw new Win32Exception(lastError);
			}//End if (_driver == IntPtr.Zero)

			try
			{
				// Load each function delegate.
				SI_GetNumDevices = LoadExportedFunction<delSIGetNumDevices>("SI_GetNumDevices");
				SI_GetProductString = LoadExportedFunction<delSIGetProductString>("SI_GetProductString");
				SI_Open = LoadExportedFunction<delSIOpen>("SI_Open");
				SI_Close = LoadExportedFunction<delSIClose>("SI_Close");
				SI_Read = LoadExportedFunction<delSIRead>("SI_Read");
				SI_Write = LoadExportedFunction<delSIWrite>("SI_Write");
				SI_DeviceIOControl = LoadExportedFunction<delSIDeviceIOControl>("SI_DeviceIOControl");
				SI_FlushBuffers = LoadExportedFunction<delSIFlushBuffers>("SI_FlushBuffers");
				SI_SetTimeouts = LoadExportedFunction<delSISetTimeouts>("SI_SetTimeouts");
				SI_GetTimeouts = LoadExportedFunction<delSIGetTimeouts>("SI_GetTimeouts");
				SI_CheckRXQueue = LoadExportedFunction<delSICheckRXQueue>("SI_CheckRXQueue");
				SI_SetBaudRate = LoadExportedFunction<delSISetBaudRate>("SI_SetBaudRate");
				SI_SetBaudDivisor = LoadExportedFunction<delSISetBaudDivisor>("SI_SetBaudDivisor");
				SI_SetLineControl = LoadExportedFunction<delSISetLineControl>("SI_SetLineControl");
				SI_SetFlowControl = LoadExportedFunction<delSISetFlowControl>("SI_SetFlowControl");
				SI_GetModemStatus = LoadExportedFunction<delSIGetModemStatus>("SI_GetModemStatus");
				SI_SetBreak = LoadExportedFunction<delSISetBreak>("SI_SetBreak");
				SI_ReadLatch = LoadExportedFunction<delSIReadLatch>("SI_ReadLatch");
				SI_WriteLatch = LoadExportedFunction<delSIWriteLatch>("SI_WriteLatch");
				SI_GetPartNumber = LoadExportedFunction<delSIGetPartNumber>("SI_GetPartNumber");
				SI_GetDLLVersion = LoadExportedFunction<delSIGetDLLVersion>("SI_GetDLLVersion");
				SI_GetDriverVersion = LoadExportedFunction<delSIGetDriverVersion>("SI_GetDriverVersion");
			} //End try
			catch (Exception e)
			{
				// The first export that cannot be resolved ends the sequence. Its Win32Exception
				// is kept as InnerException, and the message names the DLL but not the missing
				// export.
				throw new InvalidOperationException(string.Format("Unable to locate one or more required function exports from driver {0}", dllFileName), e);
			}//End catch (Exception e)

		} //End LoadDriver()


		/// <summary>
		/// Looks up one export by its exact name in _driver, so LoadDriver must have set that
		/// handle first. The class constraint allows the `as` cast. A ProxyType that is not a
		/// delegate type makes GetDelegateForFunctionPointer throw ArgumentException.
		/// </summary>
		private ProxyType LoadExportedFunction<ProxyType>(string functionName) where ProxyType : class
		{
			IntPtr function = Kernel32.GetProcAddress(_driver, functionName);
			
			// A zero pointer means the name is not exported; the parameterless Win32Exception
			// takes its error code from the thread's last Win32 error.
			if (function != IntPtr.Zero)
				return Marshal.GetDelegateForFunctionPointer(function, typeof(ProxyType)) as ProxyType;
			else
				throw new Win32Exception();
		} //End LoadExportedFunction<ProxyType>(string functionName)

		// Dispose() pattern, CA1063
		private void Dispose(bool disposing)
		{
			if (!_disposed)
			{
				// The library is released only when disposing is true, which is the value the
				// public Dispose passes.
				if (disposing)
				{
					if (_driver != IntPtr.Zero)
						Kernel32.FreeLibrary(_driver);
				}

				// Indicate that the instance has been disposed.
				_disposed = true;
			}
		}

		#endregion
		

	}
}
