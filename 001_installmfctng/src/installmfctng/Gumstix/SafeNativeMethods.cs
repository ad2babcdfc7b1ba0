using System;
using System.Runtime.InteropServices;

namespace Gumstix
{
    /// <summary>
    /// Device driver calls of the Windows CE kernel (coredll.dll).
    /// </summary>
    internal static class SafeNativeMethods
    {
        [DllImport("coredll.dll", SetLastError = true)]
        public static extern bool DeviceIoControl(IntPtr hDevice, int dwIoControlCode, byte[] lpInBuffer, int nInBufferSize,
            byte[] lpOutBuffer, int nOutBufferSize, ref int lpBytesReturned, int lpOverlapped);
    }
}
