using Brimerel.MIP.Platform.Common;

namespace Brimerel.MIP.Platform.Instrument
{
    /// <summary>
    /// class that will be called by the Dispatcher. This class returns the good
    /// instance of USBManaged. It means that if we are on a 64bit architecture, we will 
    /// get a instance of USBManaged64. Otherwise, we will get instance of USBManaged32
    /// </summary>
    public static class ManagedUSBFactory
    {
        private static bool _isx86;

        /// <summary>
        /// The architecture check runs once, before first use, so every call to GetUSBDll picks the
        /// same implementation for the process lifetime.
        /// </summary>
        static ManagedUSBFactory()
        {
            _isx86 = AssemblyTools.Isx86();
        }

        /// <summary>
        /// factory method that returns the correct instance of the managed USB access
        /// </summary>
        /// <returns>
        /// an instance of IUSBManaged adapted to the architecture.
        /// </returns>
        public static IUSBManaged GetUSBDll()
        {
            // Each call builds a new instance, and callers never share one.
            if(_isx86)
            {
                return new USBManaged32();
            }
            return new USBManaged64();
        }
    }
}
