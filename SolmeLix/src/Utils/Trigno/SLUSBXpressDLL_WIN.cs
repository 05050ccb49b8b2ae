using System;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;

namespace SolmeLix.Utils.Trigno
{
	/// <summary>
	/// P/Invoke declarations for the SiUSBXp.dll functions. Every entry returns the library's int
	/// status code and never throws for a failed call, so callers have to check that value
	/// themselves.
	/// </summary>
	class SLUSBXpressDLL
	{
		//
		// USB.NET DLL wrapper for SiLabs USBXpress-based SLUsb devices
		//
		[DllImport("SiUSBXp.dll", EntryPoint = "SI_GetNumDevices")] // Get the number of devices connected
		public static extern int SI_GetNumDevices(ref uint lpdwNumDevices);
		/// <summary>
		/// The StringBuilder has to be created with enough capacity beforehand, because its
		/// capacity sets the size of the buffer the native side writes into.
		/// </summary>
		[DllImport("SiUSBXp.dll", EntryPoint = "SI_GetProductString")] // Get the product string of connected devices.
		public static extern int SI_GetProductString(int dwDeviceNum, StringBuilder lpvDeviceString, uint dwFlags);
		/// <summary>
		/// The handle comes back through the ref argument and stays open until it is passed to
		/// SI_Close.
		/// </summary>
		[DllImport("SiUSBXp.dll", EntryPoint = "SI_Open")] // Open a USB Device
		public static extern int SI_Open(uint dwDevice, ref IntPtr cyHandle);
		[DllImport("SiUSBXp.dll", EntryPoint = "SI_Close")] // Close the USB device
		public static extern int SI_Close(IntPtr cyHandle);
		/// <summary>
		/// dwBytesToRead must not exceed lpBuffer.Length. The count actually read comes back in
		/// lpdwBytesReturned and can be smaller than requested.
		/// </summary>
		[DllImport("SiUSBXp.dll", EntryPoint = "SI_Read")] // Read data from the device
		public static extern int SI_Read(IntPtr cyHandle, byte[] lpBuffer, uint dwBytesToRead, ref uint lpdwBytesReturned, IntPtr o);
		[DllImport("SiUSBXp.dll", EntryPoint = "SI_Write")] // Write data to the device
		public static extern int SI_Write(IntPtr cyHandle, byte[] lpBuffer, uint dwBytesToWrite, ref uint lpdwBytesWritten, IntPtr o);
		[DllImport("SiUSBXp.dll", EntryPoint = "SI_DeviceIOControl")] // Send a device specific control command
		public static extern int SI_DeviceIOControl(IntPtr cyHandle, uint dwIoControlCode, byte[] lpInBuffer,
		   uint dwBytesToRead, byte[] lpOutBuffer, uint dwBytesToWrite, ref uint lpdwBytesSucceeded);
		[DllImport("SiUSBXp.dll", EntryPoint = "SI_FlushBuffers")] // Purge the TX and RX buffers
		public static extern int SI_FlushBuffers(
		   IntPtr cyHandle,
		   byte FlushTransmit,
		   byte FlushReceive
			);
		/// <summary>
		/// This takes no handle, so the timeouts are not tied to one opened device.
		/// </summary>
		[DllImport("SiUSBXp.dll", EntryPoint = "SI_SetTimeouts")]
		public static extern int SI_SetTimeouts(uint dwReadTimeout, uint dwWriteTimeout);
		[DllImport("SiUSBXp.dll", EntryPoint = "SI_GetTimeouts")]
		public static extern int SI_GetTimeouts(ref uint lpdwReadTimeout, ref uint lpdwWriteTimeout);
		[DllImport("SiUSBXp.dll", EntryPoint = "SI_CheckRXQueue")]
		public static extern int SI_CheckRXQueue(IntPtr cyHandle, ref uint lpdwNumBytesInQueue, ref uint lpdwQueueStatus);
		[DllImport("SiUSBXp.dll", EntryPoint = "SI_SetBaudRate")]
		public static extern int SI_SetBaudRate(IntPtr cyHandle, uint dwBaudRate);
		[DllImport("SiUSBXp.dll", EntryPoint = "SI_SetBaudDivisor")]
		public static extern int SI_SetBaudDivisor(IntPtr cyHandle, ushort wBaudDivisor);
		[DllImport("SiUSBXp.dll", EntryPoint = "SI_SetLineControl")] // Set the line control
		public static extern int SI_SetLineControl(
			IntPtr cyHandle,
			ushort wLineControl
		   );
		[DllImport("SiUSBXp.dll", EntryPoint = "SI_SetFlowControl")] // Set the flow control
		public static extern int SI_SetFlowControl(
			IntPtr cyHandle,
			byte bCTS_MaskCode,
			byte bRTS_MaskCode,
			byte bDTR_MaskCode,
			byte bDSR_MaskCode,
			byte bDCD_MaskCode,
			bool bFlowXonXoff
		   );
		[DllImport("SiUSBXp.dll", EntryPoint = "SI_GetModemStatus")] // Get status of modem control inputs
		public static extern int SI_GetModemStatus(
			IntPtr cyHandle,
			ref byte ModemStatus
		   );
		[DllImport("SiUSBXp.dll", EntryPoint = "SI_SetBreak")]
		public static extern int SI_SetBreak(IntPtr cyHandle, ushort wBreakState);
		[DllImport("SiUSBXp.dll", EntryPoint = "SI_ReadLatch")] // Get the state of the product's I/O pins
		public static extern int SI_ReadLatch(
			IntPtr cyHandle,
			ref byte lpbLatch
		   );
		[DllImport("SiUSBXp.dll", EntryPoint = "SI_WriteLatch")] // Set the state of the products's I/O pins
		public static extern int SI_WriteLatch(
			IntPtr cyHandle,
			byte bMask,
			byte bLatch
		   );
		[DllImport("SiUSBXp.dll", EntryPoint = "SI_GetPartNumber")] // Get the USBXpress part number
		public static extern int SI_GetPartNumber(
			IntPtr cyHandle,
			ref byte lpbPartNum
		   );
		/// <summary>
		/// The caller allocates lpProduct. The length comes back through lpbLength.
		/// </summary>
		[DllImport("SiUSBXp.dll", EntryPoint = "SI_GetDeviceProductString")] // Get the USB product string
		public static extern int SI_GetDeviceProductString(
			IntPtr cyHandle,
			byte[] lpProduct,
			ref byte lpbLength,
			bool bConvertToASCII
		   );
		[DllImport("SiUSBXp.dll", EntryPoint = "SI_GetDLLVersion")]
		public static extern int SI_GetDLLVersion(ref uint HighVersion, ref uint LowVersion);
		[DllImport("SiUSBXp.dll", EntryPoint = "SI_GetDriverVersion")]
		public static extern int SI_GetDriverVersion(ref uint HighVersion, ref uint LowVersion);
	}
}
