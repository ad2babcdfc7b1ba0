using System;
using System.Runtime.InteropServices;

namespace SolreVan
{
    public class CommUtils
    {

        public static string PortName(int Port)
        {
            // Port 3 gives "COM3:".
            return "COM" + Port.ToString() + ":";
        }

        //For Com10 and above the string must be modified. See MSDN Library Documentation for the CreateFile api function
        public static string AltPortName(int Port)
        {
            return @"\\.\COM" + Port.ToString();
        }

        /// <summary>
        /// Expects "COMn" without a colon: the first three characters are dropped, so "COM7" gives
        /// 7.
        /// </summary>
        public static PortStatus IsPortAvailable(string port)
        {
            //used if making calls from .net rather than using port.tx.count etc, strips the COM bit

            port = port.Remove(0, 3);

            return IsPortAvailable(Convert.ToInt32(port));
        }

        /// <summary>
        /// Opens the port exclusively and closes it at once. Access denied means some handle holds
        /// it, including one in this process, so it reports unavailable. Any other failure retries
        /// with the "\\.\" name and then reports absent.
        /// </summary>
        public static PortStatus IsPortAvailable(int Port)
        {
            IntPtr fHandle = Win32Com.CreateFile(
                PortName(Port),
                Win32Com.GENERIC_READ | Win32Com.GENERIC_WRITE,
                0,	// exclusive access
                IntPtr.Zero,
                (int)Win32Com.FileAttributes.OPEN_EXISTING,
                0,  // Non Swpanned, or FILE_FLAG_OVERLAPPED
                IntPtr.Zero);

            if (fHandle == (IntPtr)(-1))
            {	//-1 is returned on fail
                int err = Marshal.GetLastWin32Error();
                if (err == Win32Com.ERROR_ACCESS_DENIED)
                {
                    return PortStatus.unavailable;
                }
                fHandle = Win32Com.CreateFile(
                    AltPortName(Port),
                    Win32Com.GENERIC_READ | Win32Com.GENERIC_WRITE,
                    0,	// exclusive access
                    IntPtr.Zero,
                    (int)Win32Com.FileAttributes.OPEN_EXISTING,
                    0,  // Non Swpanned, or FILE_FLAG_OVERLAPPED
                    IntPtr.Zero);
                if (fHandle == (IntPtr)(-1))
                {
                    if (Marshal.GetLastWin32Error() == Win32Com.ERROR_ACCESS_DENIED)
                    {
                        return PortStatus.unavailable;
                    }
                    else return PortStatus.absent;
                }
            }
            Win32Com.CloseHandle(fHandle);
            return PortStatus.available;

        }
    }
}
