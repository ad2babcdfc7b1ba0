#region File description
/**************************************************************
 * This contains C# code written all by hand (like the G2 core), in
 * an effort to determine what is needed for very low level communications
 * with the CZ-1 and CZ-4.
 * **********************************************************/
#endregion

using System;
using System.IO.Ports;

namespace SolreVan
{
    #region COMMON INTERFACE TO DESIGNATE HIGH LEVEL COMMUNICATIONS METHODS

        #region Delegates and Events
            /// <summary>
            /// Shared by every notification hook that carries no payload; only the sender is
            /// passed.
            /// </summary>
            public delegate void TOnNotifyDelegate (object sender);
            public delegate void TOnRxDataDelegate (object sender, byte[] data);
            public delegate void TOnTxDataDelegate (object sender, byte[] data);
            public delegate void TOnRxLineDelegate (object sender, string s);
            public delegate void TOnTxLineDelegate (object sender, string s);
            /// <summary>
            /// Receive-side failures are reported through this hook rather than thrown to the
            /// caller.
            /// </summary>
            public delegate void TOnRxExceptionDelegate (object sender,  System.Exception e);
        #endregion
    /// <summary>
    /// A port's settings; callers cast it to the concrete settings class of the port.
    /// </summary>
    public interface ICommSettings
    {
    }

    /// <summary>
    /// Common interface for high level Raven communications
    /// </summary>
    public interface ICommPort
    {
            #region Delegates and Events
        event TOnRxDataDelegate OnRxDataEvent;
        event TOnRxLineDelegate OnRxLineEvent;
        event TOnRxExceptionDelegate OnRxExceptionEvent;
        
        event TOnTxLineDelegate OnTxLineEvent;
        event TOnTxDataDelegate OnTxDataEvent;
            #endregion
            #region ICommPort Properties 
        ICommSettings Settings {get; set;}
        bool IsOpen {get;}
            #endregion
            #region ICommPort Methods  
        void Open ();
        /// <summary>
        /// Overload taking the port number and baud rate directly, as an alternative to opening
        /// from Settings.
        /// </summary>
        void Open (int Port, int Baud);
        void Close ();
        /// <summary>
        /// Reports whether the port can be used without opening it; see PortStatus for the three
        /// outcomes.
        /// </summary>
        PortStatus Available ();
        void SendString (string s);
        void SendStringCRLF (string s);
        /// <summary>
        /// Unlike SendStringCRLF, this ends the line with a carriage return alone, for devices that
        /// expect only CR.
        /// </summary>
        void SendStringCR (string s);
        void SendData (byte[] data);
        string ToString ();
        #endregion
    }

    #endregion

    #region COMMON ENUMERATES

        /// <summary>
        /// absent is -1 so it stays distinct from unavailable, which is 0, and available, which is
        /// 1.
        /// </summary>
        public enum PortStatus { unavailable=0, available=1, absent=-1};
        /// <summary>
        /// Serial Port Parity options
        /// </summary>
        public enum Parity
        {
            none,
            odd,
            even,
            mark,
            space
        };
        /// <summary>
        /// Serial Port stop bits 
        /// </summary>
        public enum StopBits
        {
        one,
        onePointFive,
        two
        };
        /// <summary>
        /// RTS options
        /// </summary>
        public enum RTS_CONTROL
        {
        DISABLE,
        ENABLE,        
        HANDSHAKE,
        TOGGLE
        };
        /// <summary>
        /// DTR options
        /// </summary>
        public enum DTR_CONTROL
        {
        DISABLE,
        ENABLE,
        HANDSHAKE
        };


    #endregion
}
