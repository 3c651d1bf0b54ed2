using System;
using System.Runtime.InteropServices;

namespace torneTec.Common.Matlab.Utils
{
    /// <summary>
    /// Turns the file system redirection of WOW64 off until it is disposed, so that a 32 bit
    /// process on a 64 bit operating system sees the native system folders. Elsewhere it does
    /// nothing.
    /// </summary>
    public sealed class DisableWow64Redirect : IDisposable
    {
        private readonly bool redirectionDisabled;
        private IntPtr oldValue;

        /// <summary>
        /// Turns the file system redirection off where it applies.
        /// </summary>
        public DisableWow64Redirect()
        {
            if (!Is64BitProcess() && Is64BitOperatingSystem())
            {
                redirectionDisabled = Wow64DisableWow64FsRedirection(out oldValue);
            }
        }

        /// <summary>
        /// Turns the file system redirection back on.
        /// </summary>
        public void Dispose()
        {
            if (redirectionDisabled)
            {
                Wow64RevertWow64FsRedirection(oldValue);
            }
        }

        /// <summary>
        /// Is true in a 64 bit process.
        /// </summary>
        public static bool Is64BitProcess()
        {
            return Environment.Is64BitProcess;
        }

        /// <summary>
        /// Is true on a 64 bit operating system.
        /// </summary>
        public static bool Is64BitOperatingSystem()
        {
            return Environment.Is64BitOperatingSystem;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool Wow64DisableWow64FsRedirection(out IntPtr oldValue);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool Wow64RevertWow64FsRedirection(IntPtr oldValue);
    }
}
