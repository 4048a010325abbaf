using System;
using System.Runtime.InteropServices;

// ReSharper disable InconsistentNaming

namespace Brimerel.MIP.Platform.Instrument
{
	/// <summary>
	/// Thin pass-through to the 64-bit native USB library and Kernel32. No method adds checks or
	/// state.
	/// </summary>
	public class USBManaged64 : IUSBManaged
	{
		#region usb methods

		// This function opens a device based on its provided Vendor ID, Product ID, and serial number
		[DllImport("SkanItUSB64.dll")]
		private static extern IntPtr SkanItUSBOpen(Int16 vendorID, Int16 productID, [MarshalAs(UnmanagedType.LPStr)] string serialNumber);

		[DllImport("SkanItUSB64.dll")]
		private static extern void SkanItUSBClose(IntPtr hConn);

		// This function writes to the specified USB device opened
		[DllImport("SkanItUSB64.dll")]
		private static extern uint SkanItUSBWrite(IntPtr hConn, [MarshalAs(UnmanagedType.LPStr)] string buf);

		// This function reads from the specified USB device opened
		[DllImport("SkanItUSB64.dll")]
		private static extern uint SkanItUSBRead(IntPtr hConn, [MarshalAs(UnmanagedType.LPArray)] byte[] buf, Int16 bufsize);

		// This function aborts all pending I/O operations for the specified USB device
		[DllImport("SkanItUSB64.dll")]
		private static extern void SkanItUSBAbort(IntPtr hConn);

		// This function attaches a Windows event to the USB device to monitor the I/O operations
		[DllImport("SkanItUSB64.dll")]
		private static extern void SkanItUSBAttachEvent(IntPtr hConn, Int16 usb_event, IntPtr u_object);

		// Retrieves a ULONG value that indicates the last error that occurred during I/O operation
		[DllImport("SkanItUSB64.dll")]
		private static extern uint SkanItUSBGetError(IntPtr hConn);

		/// <summary>
		/// SetLastError lets Marshal.GetLastWin32Error report why a wait failed.
		/// </summary>
		[DllImport("Kernel32.dll", EntryPoint = "WaitForSingleObject", SetLastError = true)]
		private static extern Int32 WaitForSingleObjectUnManaged(IntPtr hHandle, Int32 dwMilliseconds);

		[DllImport("Kernel32.dll", EntryPoint = "CloseHandle")]
		private static extern IntPtr CloseHandleUnManaged(IntPtr handle);

		/// <summary>
		/// name may be null for an unnamed event. The handle must be released with CloseHandle.
		/// </summary>
		[DllImport("Kernel32.dll", EntryPoint = "CreateEvent", SetLastError=true)]
		private static extern IntPtr CreateEventUnManaged(IntPtr eventAttributes, bool manualReset, bool initialState, string name);

		#endregion
		#region IUSBMangaged methods

		public IntPtr USBOpen(short vendorID, short productID, string serialNumber)
		{
			return SkanItUSBOpen(vendorID, productID, serialNumber);
		}

		public void USBClose(IntPtr hConn)
		{
			SkanItUSBClose(hConn);
		}

		public uint USBWrite(IntPtr hConn, string buf)
		{
			return SkanItUSBWrite(hConn, buf);
		}

		public uint USBRead(IntPtr hConn, byte[] buf, short bufsize)
		{
			return SkanItUSBRead(hConn, buf, bufsize);
		}

		public void USBAbort(IntPtr hConn)
		{
			SkanItUSBAbort(hConn);
		}

		public void USBAttachEvent(IntPtr hConn, short usb_event, IntPtr u_object)
		{
			SkanItUSBAttachEvent(hConn, usb_event, u_object);
		}

		public uint USBGetError(IntPtr hConn)
		{
			return SkanItUSBGetError(hConn);
		}

		public int WaitForSingleObject(IntPtr hHandle, int dwMilliseconds)
		{
			return WaitForSingleObjectUnManaged(hHandle, dwMilliseconds);
		}

		public IntPtr CloseHandle(IntPtr handle)
		{
			return CloseHandleUnManaged(handle);
		}

		public IntPtr CreateEvent(IntPtr eventAttributes, bool manualReset, bool initialState, string name)
		{
			return CreateEventUnManaged(eventAttributes, manualReset, initialState, name);
		}

		#endregion
	}
}
