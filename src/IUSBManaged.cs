/*
 * Declares USB access in native style. USBOpen returns a connection handle chosen by vendor ID,
 * product ID and serial number, and the write, read, abort, event and error calls then take that
 * handle.
 */
using System.Runtime.InteropServices;

namespace Brimerel.MIP.Platform.Instrument
{
    public interface IUSBManaged
    {
        nint USBOpen(short vendorID, short productID, [MarshalAs(UnmanagedType.LPStr)] string serialNumber);

        void USBClose(nint hConn);

        uint USBWrite(nint hConn, [MarshalAs(UnmanagedType.LPStr)] string buf);

        /// <summary>
        /// bufsize is a short, so the buffer size passed in one read call cannot exceed 32767
        /// bytes.
        /// </summary>
        uint USBRead(nint hConn, [MarshalAs(UnmanagedType.LPArray)] byte[] buf, short bufsize);

        void USBAbort(nint hConn);

        void USBAttachEvent(nint hConn, short usb_event, nint u_object);

        uint USBGetError(nint hConn);

        int WaitForSingleObject(nint hHandle, int dwMilliseconds);

        nint CloseHandle(nint handle);

        nint CreateEvent(nint eventAttributes, bool manualReset, bool initialState, string name);
    }
}
