using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using CompactFrameworkTransportManager;

namespace GalviVia
{
    class GlobalInfo
    {
        public const string VPNNAME = "VPN";

        // This is the VPN Login
        public static string VPNLogin = null;

        // This is the VPN Password
        public static string VPNPassword = null;

        public static string cruizerVersion = string.Empty;

        public static CompactFrameworkTransportManager.SettingsXML settings;

        public const int FILE_SIZE_LIMIT = 20000000;

        public enum PLATFORMID
        {
            VIPER_PRO,
            ENVIZIO_PRO,
            CRUIZER,
            NONE
        }

        /// <summary>
        /// Checks only the first three platforms in order; the fourth entry is used only as the
        /// NONE fallback.
        /// </summary>
        public static int GetPlatformID()
        {
            for (int i = 0; i < 3; i++)
            {
                if (File.Exists(PlatformDir[i] + "\\" + PlatformProcess[i]))
                {
                    return i;
                }
            }

            return (int)GlobalInfo.PLATFORMID.NONE;
        }

        public static string GetBaseURL()
        {
            int platformID = GetPlatformID();

            // Falls back to the last entry when no platform is found, because NONE equals index 3.
            string serverFile = GlobalInfo.MailboxRoot[platformID] + "\\SERVER.txt";

            if (File.Exists(serverFile))
            {
                // The file is opened and closed but never read, and the method always returns null.
                StreamReader txtReader = new StreamReader(serverFile);
                txtReader.Close();
            }

            return null;
        }

        /// <summary>
        /// Indexed by PLATFORMID; all four arrays must keep the same order and length.
        /// </summary>
        public static string[] PlatformDir = { "D:\\Viper\\Bin", 
                                               "\\Storage Card\\ePro", 
                                               "\\hard disk\\miniz",
                                               "c:\\temp"};

        public static string[] MailboxRoot = { "D:\\Viper",
                                               ("\\Storage Card\\ePro\\File Transfer"), 
                                               "\\hard disk",
                                               "c:\\temp" };

        public static string[] PlatformProcess = { "zulu.exe",
                                                   "eProCE.exe",
                                                   "miniz.exe",
                                                   "miniz.exe"};

        public static string[] PlatformThumbDrive = { "D:\\",
                                                      "hard disk",
                                                      "usb hard disk",
                                                      "none" };

        public const string LOCAL_OUTBOX = "\\MailBox\\Outbox";
        // The platform's mailbox inbox, where TransportManager downloads, and the temp folder beside it
        public static string LOCAL_INBOX { get { return MailboxRoot[GetPlatformID()] + "\\MailBox\\Inbox"; } }
        public static string TEMP_FOLDER { get { return MailboxRoot[GetPlatformID()] + "\\MailBox\\Temp"; } }

        // The Wireless folder of the platform's mailbox root (settings.xml, PackageUtility.exe)
        public static string WIRELESS_FOLDER { get { return MailboxRoot[GetPlatformID()] + "\\Wireless"; } }

        // The field computer's folder (rxMaps, recommendations)
        public static string DATA_FOLDER { get { return PlatformDir[GetPlatformID()]; } }

        // The package manager's inbox run: busy while it runs, and its count of AGX packages
        public static bool busy = false;
        public static int agxPackageCount = 0;

        [DllImport("coredll.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("coredll.dll", CharSet = CharSet.Unicode)]
        private static extern bool GetDiskFreeSpaceEx(string directoryName, out ulong freeBytesAvailable, out ulong totalBytes, out ulong totalFreeBytes);

        public static bool ShowWindowInvk(IntPtr hWnd, int nCmdShow)
        {
            return ShowWindow(hWnd, nCmdShow);
        }

        public static bool GetDiskFreeSpaceExInvk(string directoryName, out ulong freeBytesAvailable, out ulong totalBytes, out ulong totalFreeBytes)
        {
            return GetDiskFreeSpaceEx(directoryName, out freeBytesAvailable, out totalBytes, out totalFreeBytes);
        }

        public const string WP_TRANSPORT_MANAGER = "TransportManager";
        public const string WP_PACKAGE_MANAGER = "PackageManager";
        public const string WP_REGISTRATION_MANAGER = "RegistrationManager";

        public static string xmlFilePath = "";
        public static string xmlFileTransferHistoryPath = "";

        // <summary>
        // Test message to the field computer and the package manager
        // </summary>
        public const uint WM_TEST_TM = 0xAAAAu;

        // <summary>
        // These Messages are to Start the Ethernet Connection on Transfer Start
        // 0 is FREE STACK, 1 is ACTIVE
        // These Messages are sent from File Transfer App
        // </summary>
        public const uint WM_ETHERNET_FREE_FCA_TM = 0xAD00u;
        public const uint WM_ETHERNET_USED_FCA_TM = 0xAD01u;

        // <summary>
        // These Messages are to Start and Stop the Ethernet Connections
        // </summary>
        public const uint WM_TRANSFER_NOW_FCA_TM = 0xAD09u;
        public const uint WM_REGISTER_NOW_FCA_TM = 0xAD0Au;
        public const uint WM_REG_STATUS_FCA_TM = 0xAD0Cu;

        // <summary>
        // These Messages are the codes to start and stop the remote service
        // These messages are sent from File Transfer App
        // </summary>
        public const uint WM_START_REMOTE_SERVICE_FCA_TM = 0xED00u;
        public const uint WM_STOP_REMOTE_SERVICE_FCA_TM = 0xED01u;
        public const uint IS_REMOTE_SERVICE_ACTIVE_FCA_TM = 0xED02u;

        // <summary>
        // These Messages are the codes to Block and Unblock the ETHERNET Adapter
        // These messages are sent from the Package Manager
        // </summary>
        public const uint WM_RECEIVE_INBOX_TM_PM = 0xDE02u;
        public const uint WM_VPN_CONNECTED_TM_PM = 0xDE04u;
        public const uint WM_VPN_DISCONNECTED_TM_PM = 0xDE05u;

        // <summary>
        // These Messages are the codes send to file transfer interface
        // </summary>
        public const uint WM_RECEIVE_INBOX_TM_FCA = 0xDA02u;
        public const uint WM_VPN_CONNECTED_TM_FCA = 0xDA04u;
        public const uint WM_VPN_DISCONNECTED_TM_FCA = 0xDA05u;
        public const uint WM_VPN_FAIL_TO_CONNECT_TM_FCA = 0xDA06u;
        public const uint WM_REGISTER_COMPLETE_TM_FCA = 0xDA0Bu;
        public const uint WM_REGISTER_FAILED_TM_FCA = 0xDA1Bu;
        public const uint WM_TRANSFER_COMPLETE_TM_FCA = 0xDA0Cu;
        public const uint WM_MACHINE_IS_REGISTERED_TM_FCA = 0xDA0Du;
        public const uint WM_UPLOAD_COMPLETED_TM_FCA = 0xDA0Eu;
        public const uint WM_UPLOAD_FAILED_TM_FCA = 0xDA0Fu;
        public const uint WM_DOWNLOAD_FAILED_TM_FCA = 0xDA10u;

    
        // <summary>
        // These Messages are status codes sent from the Package Manager
        // </summary>
        
        public const uint WM_STATUS_NEEDDISKSPACE_PM_FCA = 0xEA10u;
        public const uint WM_STATUS_PACKAGEERROR_PM_FCA = 0xEA11u;
        public const uint WM_STATUS_ERROR_PM_FCA = 0xEAFFu;
        public const uint WM_STATUS_VRAPACKAGEREADY_PM_FCA = 0xEA01u;
        public const uint WM_STATUS_INSTALLPACKAGEREADY_PM_FCA = 0xEA02u;

        // <summary>
        // These messages are to tell other applications to shut down too
        // </summary>
        public const uint WM_STATUS_SHUTDOWN_FCA_ALL = 0xAF00u;

        // <summary>
        // These Message Queue Constants refer to what other applications will be sending transport manager
        // </summary>
        public const int MAX_QUE_MSGS = 10; //this is set low in the que
        public const int MAX_QUE_BUFFER_SIZE = 1024;

        /// <summary>
        /// Each queue is named after the reader: the first two letters pairs name the senders and
        /// the last names the receiver.
        /// </summary>
        public const string PM_READQUE_NAME = "TmFcToPmQueue";
        public const string TM_READQUE_NAME = "PmFcToTmQueue";
        public const string FC_READQUE_NAME = "TmPmToFcQueue";
    }
}
