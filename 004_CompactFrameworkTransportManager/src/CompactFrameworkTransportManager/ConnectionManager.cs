/*
 * Dials a VPN connection through the Windows CE RAS functions in coredll.dll, hangs it up again,
 * and checks reachability with an HTTP request to the file-transfer site. Connect wraps
 * ConnectVPN, which packs GlobalInfo's name, login and password into a byte buffer for RasDial.
 * The handle returned through the out parameter is what Disconnect later passes to RasHangUp.
 * IsConnected ignores RAS state and relies on WirelessDNS.siteList having been filled beforehand.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Net;
using LoggingFacilities;
using GalviVia;

namespace CompactFrameworkTransportManager
{
    class ConnectionManager
    {
        //
        // RAS Calls and Methods
        //

        const int RAS_MaxDeviceType = 16;
        const int RAS_MaxPhoneNumber = 128;
        const int RAS_MaxDeviceName = 128;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]

        public struct RASCONNSTATUS
        {
            [MarshalAs(UnmanagedType.I4)]
            public int dwSize;

            [MarshalAs(UnmanagedType.I4)]
            public int rasconnstate;

            [MarshalAs(UnmanagedType.I4)]
            public int dwError;

            /// <summary>
            /// SizeConst counts characters, so these buffers hold 17, 129 and 129 characters, one
            /// more than each maximum.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = RAS_MaxDeviceType + 1)]
            public string szDeviceType;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = RAS_MaxDeviceName + 1)]
            public string szDeviceName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = RAS_MaxPhoneNumber + 1)]
            public string szPhoneNumber;
        }

        /// <summary>
        /// Values count up from zero until RASCS_Interactive jumps to 0x1000, making the next three
        /// 0x1001 to 0x1003; RASCS_Connected restarts at 0x2000, so RASCS_Disconnected is 0x2001.
        /// </summary>
        public enum RASCONNSTATE : int
        {
            RASCS_OpenPort,
            RASCS_PortOpened,
            RASCS_ConnectDevice,
            RASCS_DeviceConnected,
            RASCS_AllDevicesConnected,
            RASCS_Authenticate,
            RASCS_AuthNotify,
            RASCS_AuthRetry,
            RASCS_AuthCallback,
            RASCS_AuthChangePassword,
            RASCS_AuthProject,
            RASCS_AuthLinkSpeed,
            RASCS_AuthAck,
            RASCS_ReAuthenticate,
            RASCS_Authenticated,
            RASCS_PrepareForCallback,
            RASCS_WaitForModemReset,
            RASCS_WaitForCallback,
            RASCS_Projected,
            RASCS_Interactive = RASCS_PAUSED,
            RASCS_RetryAuthentication,
            RASCS_CallbackSetByCaller,
            RASCS_PasswordExpired,
            RASCS_Connected = RASCS_DONE,
            RASCS_Disconnected
        }

        const int RASCS_PAUSED = 0x1000;
        const int RASCS_DONE = 0x2000; 

        [DllImport("coredll.dll")]
        public static extern UInt32 RasDial(IntPtr dialExtensions, IntPtr phoneBookPath, IntPtr rasDialParam, UInt32 NotifierType, IntPtr notifier, ref IntPtr pRasConn);

        [DllImport("coredll.dll")]
        public static extern UInt32 RasHangUp(IntPtr pRasConn);

        //
        // PUBLIC METHODS
        //

        public UInt32 Connect(out IntPtr RasConn)
        {
            UInt32 retcode = 0;
            Log.MessageLine("VPN STATUS: Attempting RasDial Connect.");
            RasConn = IntPtr.Zero;

            // Any exception, such as the ArgumentNullException from Encoding.GetBytes while
            // VPNLogin or VPNPassword is still null, becomes UInt32.MaxValue. Otherwise RasDial's
            // code is returned, with zero meaning success.
            try
            {
                retcode = ConnectVPN(out RasConn);
                Log.MessageLine("VPN STATUS: RasDial Connected.");
            }
            catch (Exception e)
            {
                Log.LogException("Connect()", e);
                retcode = UInt32.MaxValue;
            }

            return retcode;
        }

        public unsafe UInt32 ConnectVPN(out IntPtr RasConn)
        {
            UInt32 retcode = 0;
            RasConn = IntPtr.Zero;
            // The array starts zero-filled, so bytes the copies below leave alone stay zero and
            // each string is followed by zeros.
            byte[] lpRasDialParams = new byte[1464];

            // To populate the minimum configuration members of this API...
            fixed (byte* lprdp = lpRasDialParams)
            {
                byte* prdp  = lprdp;

                Marshal.WriteInt32((IntPtr)prdp, lpRasDialParams.Length);
                prdp += 4;

                // Connect to the "VPN"
                foreach (byte b in System.Text.Encoding.Unicode.GetBytes(GlobalInfo.VPNNAME))
                {
                    // Each string is copied as UTF-16 with no terminator written; "VPN" fills the
                    // six bytes at offsets 4 through 9.
                    Marshal.WriteByte((IntPtr)prdp, b);
                    prdp++;
                }

                // The pointer is reset to a fixed offset from the start, so the login begins at
                // byte 402 and the password at byte 916, whatever lengths came before.
                prdp   = lprdp + 402;

                // Connect using a User Name.
                foreach (byte b in System.Text.Encoding.Unicode.GetBytes(GlobalInfo.VPNLogin))
                {
                    Marshal.WriteByte((IntPtr)prdp, b);
                    prdp++;
                }

                prdp   = lprdp + 916;

                // Connect using a Password.
                foreach (byte b in System.Text.Encoding.Unicode.GetBytes(GlobalInfo.VPNPassword))
                {
                    Marshal.WriteByte((IntPtr)prdp, b);
                    prdp++;
                }

                // With no notifier, RasDial returns only after the dial attempt ends; the handle
                // comes back through RasConn.
                retcode = RasDial(IntPtr.Zero, IntPtr.Zero, (IntPtr)lprdp, 0, IntPtr.Zero, ref RasConn);
            }

            return retcode;
        }

        public void Disconnect(IntPtr RasConn)
        {
            RasHangUp(RasConn);
        }

        public bool IsConnected()
        {
            bool isConnectDetected = true;
            HttpWebResponse reply = null;

            // siteList is static and filled only by constructing a WirelessDNS, and this lookup is
            // outside the try, so one must be built first.
            string vpnURL = WirelessDNS.siteList[(int)WirelessDNS.siteIndex.WIRELESS_FILE_TRANSFER].address;

            try
            {
                HttpWebRequest urlRequest = (HttpWebRequest)WebRequest.Create(vpnURL);

                // GetResponse throws WebException on failures and non-success HTTP statuses, so
                // reaching the next line counts as connected; the body is never read.
                reply = (HttpWebResponse)urlRequest.GetResponse();
            }
            catch (Exception excpt)
            {
                Log.MessageLine("ERROR: no response from " + vpnURL);
                Log.LogException("IsConnected()", excpt);
                isConnectDetected = false;
            }
            finally
            {
                if (reply != null)
                {
                    reply.Close();
                }
            }

            return isConnectDetected;
        }

    }
}
