using System;
using System.Linq;

namespace Brimerel.MIP.Platform.Common
{
    /// <summary>
    /// Facts about the running process.
    /// </summary>
    public static class AssemblyTools
    {
        /// <summary>
        /// True in a 32-bit process.
        /// </summary>
        public static bool Isx86()
        {
            return !Environment.Is64BitProcess;
        }
    }

    /// <summary>
    /// Tells whether the process runs unit tests.
    /// </summary>
    public static class UnitTestDetector
    {
        /// <summary>
        /// True when the xunit test framework is loaded in the process.
        /// </summary>
        public static bool IsInUnitTest
        {
            get
            {
                return AppDomain.CurrentDomain.GetAssemblies().Any(a => a.FullName.StartsWith("xunit", StringComparison.OrdinalIgnoreCase));
            }
        }
    }

    /// <summary>
    /// Small conversions shared by the platform.
    /// </summary>
    public static class CommonHelpers
    {
        /// <summary>
        /// Converts milliseconds to centiseconds.
        /// </summary>
        public static double ToCentiSeconds(double milliseconds)
        {
            return milliseconds / 10;
        }
    }
}
