/*
 * Forwards each IUSBManaged call unchanged through P/Invoke to a native USB library or to one of
 * three kernel32 functions. Callers therefore work with raw IntPtr handles and uint results rather
 * than with managed objects.
 */
namespace Brimerel.MIP.Platform.Instrument
{
  using System;
  using System.Runtime.InteropServices;
  using MIP.Platform.Domain;

  public class USBManaged32 : IUSBManaged
  {
    #region Calls into SkanItUSB.dll

    /// <summary>
    /// String arguments are marshalled as null-terminated strings (LPStr) converted to the system
    /// ANSI code page.
    /// </summary>
    [DllImport("SkanItUSB.dll")]
    private static extern IntPtr SkanItUSBOpen(short vendorID, short productID, [MarshalAs(UnmanagedType.LPStr)] string serialNumber);

    [DllImport("SkanItUSB.dll")]
    private static extern void SkanItUSBClose(IntPtr hConn);

    [DllImport("SkanItUSB.dll")]
    private static extern uint SkanItUSBWrite(IntPtr hConn, [MarshalAs(UnmanagedType.LPStr)] string buf);

    /// <summary>
    /// The caller's byte array is passed as a pointer to its data, and because bufsize is a short,
    /// the stated size can be at most 32767 bytes.
    /// </summary>
    [DllImport("SkanItUSB.dll")]
    private static extern uint SkanItUSBRead(IntPtr hConn, [MarshalAs(UnmanagedType.LPArray)] byte[] buf, short bufsize);

    [DllImport("SkanItUSB.dll")]
    private static extern void SkanItUSBAbort(IntPtr hConn);

    [DllImport("SkanItUSB.dll")]
    private static extern void SkanItUSBAttachEvent(IntPtr hConn, short usb_event, IntPtr u_object);

    [DllImport("SkanItUSB.dll")]
    private static extern uint SkanItUSBGetError(IntPtr hConn);

    /// <summary>
    /// SetLastError lets callers read Marshal.GetLastWin32Error after a wait or after creating an
    /// event; CloseHandle is declared without it.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "WaitForSingleObject", SetLastError = true)]
    private static extern int WaitForSingleObjectUnManaged(IntPtr hHandle, int dwMilliseconds);

    [DllImport("kernel32.dll", EntryPoint = "CloseHandle")]
    private static extern IntPtr CloseHandleUnManaged(IntPtr handle);

    /// <summary>
    /// CreateEvent returns a Win32 event handle, which the caller must release with CloseHandle.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "CreateEvent", SetLastError = true)]
    private static extern IntPtr CreateEventUnManaged(IntPtr eventAttributes, bool manualReset, bool initialState, string name);

    #endregion Calls into SkanItUSB.dll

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

    /// <summary>
    /// u_object is passed straight through as a raw pointer; this wrapper adds no lifetime handling
    /// for whatever it points to.
    /// </summary>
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
  }
}
