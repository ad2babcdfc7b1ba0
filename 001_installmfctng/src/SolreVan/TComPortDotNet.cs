/*
 * Drives a serial port through raw Win32 calls. Open probes the port, opens it for exclusive
 * access, applies 8-bit framing and timeouts, then starts a background thread that sleeps
 * FTimerInterval ms between calls that marshal PollForData onto the thread that built the hidden
 * form. PollForData reads whatever bytes are waiting, gives a copy to binary listeners and builds
 * text lines for line listeners in FRXStringQueue, which carries a partial line from one read to
 * the next. A non-zero FHandle is the open flag read by IsOpen, the read loop and the send
 * methods. Close zeroes it to end the loop, and FReadThreadPaused lets Open and Close stop polling
 * while they change the handle.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Diagnostics; 

namespace SolreVan
{
    /// <summary>
    /// COM Port Class (Win32 interop).
    /// Provides serial port access via win32 low-level file interface.
    /// </summary>
    public class TComPortDotNet : ICommPort
    {
        /// <summary>
        /// Has the same shape as PollForData, so PollForData can be passed to Control.Invoke.
        /// </summary>
        private delegate void ParamlessDelegate();

        /// <summary>
        /// Size of the receive buffer. Each ReadFile asks for one byte less than this, so one poll
        /// reads at most 24575 bytes.
        /// </summary>
        const int FInBufSize = 24576;
        const int FOutBufSize = 8192;

        /// <summary>
        /// Set true on the first OnRxDataEvent subscription, so SetUpBinaryAccess runs only for the
        /// first binary listener.
        /// </summary>
        private bool BinaryMode = false;

        private byte[] FInBuf;
        private byte[] FOutBuf;
        private TCommSettings FCommSettings;
        /// <summary>
        /// Holds the current partial line. Its characters carry over between polls until a CR or LF
        /// ends the line.
        /// </summary>
        private StringBuilder FRXStringQueue; // strings received get stored here.


        //Delegates....
     
        private TOnRxDataDelegate FOnRxDataDelegate;
        /// <summary>
        /// Binary listeners get a new array for each poll that holds exactly the bytes read, with a
        /// null sender.
        /// </summary>
        public event TOnRxDataDelegate OnRxDataEvent
        {
            add
            {
                FOnRxDataDelegate += value;
                if (!BinaryMode)
                {
                    BinaryMode = true;
                    SetUpBinaryAccess();

                }
            }
            remove
            {
                FOnRxDataDelegate -= value;
            }
        }
      

        private TOnRxLineDelegate FOnRxLineEvent;
        public event TOnRxLineDelegate OnRxLineEvent
        {
            // Synchronized makes this accessor lock on this instance, so subscriptions made at the
            // same time on different threads do not drop one another's handlers.
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                FOnRxLineEvent += value;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                FOnRxLineEvent -= value;
            }
        }

        private TOnRxExceptionDelegate FOnRxExceptionEvent;
        public event TOnRxExceptionDelegate OnRxExceptionEvent
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
           add
            {
                FOnRxExceptionEvent += value;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                FOnRxExceptionEvent -= value;
            }
        }

        private TOnTxLineDelegate FOnTxLineEvent;
        public event TOnTxLineDelegate OnTxLineEvent
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                FOnTxLineEvent += value;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                FOnTxLineEvent -= value;
            }
        }

        private TOnTxDataDelegate FOnTxDataEvent;
        public event TOnTxDataDelegate OnTxDataEvent
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                FOnTxDataEvent += value;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                FOnTxDataEvent -= value;
            }
        }


        /// <summary>
        /// IntPtr.Zero means closed. Every open-state check reads this field, and Close zeroes it
        /// to stop the read loop.
        /// </summary>
        private IntPtr FHandle;
        /// <summary>
        /// A hidden form used only as an Invoke target, so PollForData and the listener calls run
        /// on the thread that created it.
        /// </summary>
        private Form FAsyncForm;
        /// <summary>
        /// Sleep time in ms between the read loop's polls.
        /// </summary>
        private int FTimerInterval;
        /// <summary>
        /// While this is true, the read loop and PollForData skip reading. Open and Close set it
        /// around changes to the handle.
        /// </summary>
        private bool FReadThreadPaused;
        private System.Threading.Thread FReadThread;

        /// <summary>
        /// create a port by identifier pair (string, int)
        /// </summary>
        /// <param name="Port">Port name COM1:, etc</param>
        /// <param name="Baud">Baud rate to initialise port at</param>
        public TComPortDotNet
            (
              string Port,
              int Baud
            )
        {
            int portNum = 1;
            // The digits before a trailing colon, if there is one, are read, so "COM3:", "COM3"
            // and "COM10:" give 3, 3 and 10.
            string digits = Port.TrimEnd(':');
            int first = digits.Length;
            while (first > 0 && Char.IsDigit(digits[first - 1])) first--;
            // A name with no trailing digits, such as "COM", leaves an empty string, and
            // Convert.ToInt32 then throws FormatException.
            portNum = Convert.ToInt32(digits.Substring(first));

            Init(portNum, Baud);
        }

        /// <summary>
        /// create a port by an int specifier and a baud rate
        /// </summary>
        /// <param name="Port">Port to open transformed from COM1 == 1</param>
        /// <param name="Baud">Baud Rate to open port at</param>
        public TComPortDotNet
            (
              int Port,
              int Baud
            )
        {
            Init(Port, Baud);
        }

        /// <summary>
        /// normalise the initialisation of sub-members
        /// </summary>
        private void Init(int Port, int Baud)
        {

            FCommSettings = new TCommSettings();
            // SetStandard fixes 8 data bits, one stop bit and no parity, so only the port and baud
            // rate come from the caller.
            FCommSettings.SetStandard(Port, Baud);

            FRXStringQueue = new StringBuilder();
            FInBuf = new byte[FInBufSize];
            FOutBuf = new byte[FOutBufSize];
            FTimerInterval = 100;
            FHandle = IntPtr.Zero;
            FAsyncForm = new Form();
            // Reading Handle forces the window to be created now, on this thread. Invoke needs a
            // created handle, and calls from the read thread wait until this thread processes its
            // messages.
            FAsyncForm.Handle.ToInt32();
            FAsyncForm.Visible = false;

        }

        /// <summary>
        /// Only drops the buffer references. The port handle is released only by Close.
        /// </summary>
        ~TComPortDotNet()
        {

            FInBuf = null;
            FOutBuf = null;
        }

        /// <summary>
        /// set up the port setting by internally initialised Comm settings
        /// </summary>
        private void SetupCommState()
        {
            Boolean setCommTimouts = true;
           Win32Com.DCB FCommState;
            FCommState = new Win32Com.DCB();
            Win32Com.COMMTIMEOUTS FCommTimouts;
            FCommTimouts = new Win32Com.COMMTIMEOUTS();

            // With no open handle there is nothing to configure, so the settings are applied when
            // Open runs.
            if (FHandle == IntPtr.Zero) return;
            if (Win32Com.GetCommState(FHandle, ref FCommState))
            {
                // The first argument is true exactly when parity is odd or even.
                FCommState.init(FCommSettings.parity == Parity.odd || FCommSettings.parity == Parity.even, false, false, 1, false, true, false, false, 1);
      
                FCommState.BaudRate = FCommSettings.baudRate;
                // The byte size is always 8 here, whatever the settings hold.
                FCommState.ByteSize = 8;
                FCommState.Parity = (byte)FCommSettings.parity;
                FCommState.StopBits = (byte)FCommSettings.stopBits;

                if (!Win32Com.SetCommState(FHandle, ref FCommState))
                {
                    throw new Exception("SetCommState failed. Errno: " +
                       Marshal.GetLastWin32Error().ToString() + ": " + new Win32Exception().Message);
                }

                if (setCommTimouts)
                {
                    if (Win32Com.GetCommTimeouts(FHandle, out FCommTimouts))
                    {

                        // A maximum interval with a zero read multiplier and constant makes
                        // ReadFile return at once with whatever is already buffered, possibly zero
                        // bytes, so a poll never blocks.
                        FCommTimouts.ReadIntervalTimeout = UInt32.MaxValue;
                        FCommTimouts.ReadTotalTimeoutConstant = 0;
                        FCommTimouts.ReadTotalTimeoutMultiplier = 0;
                        // Per-byte write timeout in ms is floor(10000/baud + 1), about one ten-bit
                        // character time plus 1. At 19200 baud 0.52+1 gives 1, at 9600 1.04+1
                        // gives 2, and at 1200 8.33+1 gives 9. The total allowed is this value
                        // times the byte count plus the 10 ms constant.
                        FCommTimouts.WriteTotalTimeoutMultiplier = (uint)(Math.Floor((1d / FCommSettings.baudRate) * 10 * 1000 + 1));
                        FCommTimouts.WriteTotalTimeoutConstant = 10;


                        if (!Win32Com.SetCommTimeouts(FHandle, ref FCommTimouts))
                        {
                            throw new Exception("SetCommTimeouts failed. Errno: " +
                               Marshal.GetLastWin32Error().ToString() + ": " + new Win32Exception().Message);
                        }
                        FTimerInterval = 100;
                        // This also clears the pause that Open sets. Open clears it again once the
                        // read thread is running.
                        FReadThreadPaused = false;

                    }
                    else
                    {
                        throw new Exception("GetCommTimeouts failed. Errno: " +
                           Marshal.GetLastWin32Error().ToString() + ": " + new Win32Exception().Message);
                    }
                }
            }
            else
            {
                throw new Exception("GetCommState failed. Errno: " +
                   Marshal.GetLastWin32Error().ToString() + ": " + new Win32Exception().Message);
            }
        }

        /// <summary>
        /// set up binary access to port
        /// </summary>
        private void SetUpBinaryAccess()
        {
        } // SetUpBinaryAccess()

        private void PollForData()
        {
            
            uint dwCntRead = 0;

            int j = 0;
            if (!IsOpen)
            {
            }
            else
            {
                // A paused port is not read, and bytes stay in the driver buffer until the next
                // poll.
                if (FReadThreadPaused)
                    return;
                // On failure the port is closed before the throw. Through the read loop's Invoke,
                // the exception reaches ReadThreadProc, which drops it, and the loop ends because
                // IsOpen is now false.
                if (!Win32Com.ReadFile(FHandle, FInBuf, FInBufSize - 1, out dwCntRead, IntPtr.Zero))
                {
                    Close();
                    throw new Exception("Read error: " + ToString());
                }
                // Copied so that listeners get an array the size of this read, which the next poll
                // does not overwrite.
                byte[] bytes = new byte[dwCntRead];

               j = 0;
                for (; j < dwCntRead; j++)
                {
                    bytes[j] = FInBuf[j];
                }

                if (FOnRxDataDelegate != null) //binary delegate
                {
                    try
                    {
                        // Exceptions from the handler are written to the console and do not stop
                        // line handling.
                        FOnRxDataDelegate(null, bytes);
                    }
                    catch (Exception e)
                    {
                        System.Console.WriteLine(e.Message + "\r" + e.StackTrace);
                    }
                }
                if (FOnRxLineEvent != null) // line delegate
                {
                    j = 0;
                    
                    while (j < dwCntRead)
                    {
                        
                        //filter out unprintables, with exclusion of \r\n
                        char achr = (char)bytes[j++];
                        // Either CR or LF ends a line, and a CR or LF right after it in the same
                        // read is consumed too, so CRLF, LFCR and CRCR each give one line. If the
                        // pair is split across two reads, the second char starts the next read,
                        // ends an empty line and raises nothing.
                        if (achr == '\r' || achr == '\n')//complete line
                        {
                            //read ahead next char
                            if (j < dwCntRead)
                            {
                                achr = (char)bytes[j];
                                if (achr == '\r' || achr == '\n')
                                {

                                    j++;//skip ahead
                                }
                            }
                            // Empty lines are never raised, so blank lines in the input produce no
                            // events.
                            if (FRXStringQueue.Length > 0)
                            {

                                try
                                {
                                    if (FOnRxLineEvent != null)
                                    {
                                        FOnRxLineEvent(this, FRXStringQueue.ToString());
                                    }
                                }
                                catch (Exception e)
                                {
                                    System.Console.WriteLine(e.Message + "\r" + e.StackTrace);
                                }
                                // Cleared even when a listener threw, so the next line starts
                                // empty.
                                FRXStringQueue.Remove(0, FRXStringQueue.Length);
                            }
                        }
                        else
                        {
                            if (achr == 127)//unprintable delete replaced with '~'
                            {
                                achr = '~';
                            }
                            // Control bytes 0-31 are shifted up by 32: tab (9) becomes ')' and ESC
                            // (27) becomes ';'. Bytes of 128 and above pass through as the char
                            // with the same number.
                            if (achr < 32)//other char < space = ascii(32)
                            {
                                achr = (char)(achr + 32);//move to alpha
                            }
                            FRXStringQueue.Append(achr);

                        }
                    }
                }
                bytes = null;
            }



        }  // PollForData() 

        private void FReadTimer_Elapsed(Object target)
        {
          FAsyncForm.Invoke(new ParamlessDelegate(PollForData));
       }
        
        private void ReadThreadProc()
        {
            // The loop ends once Close zeroes FHandle, including the Close that PollForData makes
            // after a read error.
            while (IsOpen)
            {
                if (!FReadThreadPaused)
                {
                    try
                    {
                        // Invoke blocks until the form's thread has run PollForData. Any exception
                        // from it, including a read error, is swallowed here.
                        FAsyncForm.Invoke(new ParamlessDelegate(PollForData));
                    }
                    catch 
                    {
                    }

                }
                // FTimerInterval is set to 100 ms, so the loop polls at most about ten times per
                // second.
                Thread.Sleep(FTimerInterval);
            }


        }
        //now transport interface

        public bool IsOpen
        {
            get
            {
                return FHandle != IntPtr.Zero;

            }
        }

        public void Open()
        {
            int Port = FCommSettings.port;
            // Pauses any running read loop while the handle is being created and set up.
            FReadThreadPaused = true;

            if (!IsOpen) //don't reopen already open port
            {
                // The probe opens and closes the port, so a port that is denied or absent throws
                // before any handle is kept.
                if (CommUtils.IsPortAvailable(FCommSettings.port) != PortStatus.available)
                    throw new CommPortException("Port: " + FCommSettings.port + " not available");
                // Ports below 9 use the "COMn:" form and the rest use "\\.\COMn", so 3 gives
                // "COM3:" and 12 gives "\\.\COM12".
                string portName = (Port < 9) ?      // Com1:..Com9 doesn't need special threatmen
                    CommUtils.PortName(Port) :     // Com10 and above needs the prefix
                    CommUtils.AltPortName(Port);
                FHandle = Win32Com.CreateFile(
                    portName,
                    Win32Com.GENERIC_READ | Win32Com.GENERIC_WRITE,
                    0,	// exclusive access
                    IntPtr.Zero,
                    (int)Win32Com.FileAttributes.OPEN_EXISTING,
                    0,  // or FILE_FLAG_OVERLAPPED
                    IntPtr.Zero);
                if (FHandle == (IntPtr)(-1))
                {
                    // Reset so that IsOpen stays false after a failed open.
                    FHandle = IntPtr.Zero;
                    throw new CommPortException("Port: " + FCommSettings.port + " not available");
                }
                SetupCommState();
                System.Threading.Thread.Sleep(50);
                // After a short settle, both queues are aborted and cleared, so bytes from before
                // the open are not delivered.
                Win32Com.PurgeComm(FHandle, Win32Com.PF_TXABORT | Win32Com.PF_RXABORT | Win32Com.PF_TXCLEAR | Win32Com.PF_RXCLEAR);
            }
            else
            {
                // An open port only has its baud and framing applied again to the existing handle.
                // A new port number is not used until the port is closed and opened again.
                SetupCommState();
            }
            if (IsOpen)
            {

                // Background, so it never keeps the process alive on its own. A port opened again
                // keeps its running read thread.
                if (FReadThread == null || !FReadThread.IsAlive)
                {
                    FReadThread = new System.Threading.Thread(new System.Threading.ThreadStart(ReadThreadProc));
                    // Runs at AboveNormal priority, and Close lowers it to Normal before joining.
                    FReadThread.Priority = ThreadPriority.AboveNormal;
                    FReadThread.IsBackground = true;
                    FReadThread.Start();
                }
                // Polling resumes only here, for a new thread or for one that is still alive.
                FReadThreadPaused = false;
            }

        }  // Open()

        public void Open(int Port, int Baud)
        {
            // These change the same settings object that Settings returns.
            FCommSettings.port = Port;
            FCommSettings.baudRate = Baud;

            Open();
        }
        public void Close()
        {
            IntPtr fHandle = FHandle;  //save a handle value if we want to check handle status during this proc

            FReadThreadPaused = true;
           
            if (FHandle != IntPtr.Zero)
                if (!Win32Com.CloseHandle(FHandle))
                {
                    System.Console.WriteLine("CloseHandle failed. Errno: " +
                   Marshal.GetLastWin32Error().ToString() + ": " + new Win32Exception().Message);
                    
                    // retry closing the handle anyway
                    for (int i = 0; i < 5; i++)
                    {
                        // Retries use the saved copy of the handle, up to five more times, and
                        // stop at the first success.
                        if (Win32Com.CloseHandle(fHandle)) break;
                    }
                }

            FHandle = IntPtr.Zero;  //signal close befor we stop thread
            if (FReadThread != null)
            {
                FReadThread.Priority = ThreadPriority.Normal;
                // Waits at most 100 ms for the loop to see the zeroed handle. The thread is a
                // background thread, so one still alive after that does not keep the process
                // running.
                FReadThread.Join(100);
            }
                Thread.Sleep(150); //allow it to finish its close proc and pending frame

        }  // Close()

        public void SendString(String s)
        {
            if (IsOpen)
            {

                int i;
                // One byte per char, keeping only the low 8 bits, so 'A' gives 0x41 and U+20AC
                // gives 0xAC.
                byte[] bytes = new byte[s.Length];
                for (i = 0; i < s.Length; i++)
                    bytes[i] = (byte)s[i];

                uint wrt;
                Win32Com.WriteFile(FHandle, bytes, (uint)s.Length, out wrt, IntPtr.Zero);

                if (FOnTxLineEvent != null)
                {
                    try
                    {
                        // Listeners get the text trimmed, so they do not see the CR or LF added by
                        // SendStringCR or SendStringCRLF, or other surrounding whitespace. Their
                        // exceptions are swallowed.
                        FOnTxLineEvent(this, s.Trim());
                    }
                    catch
                    {
                    }
                }

            }
        }

        public void SendStringCRLF(string s)
        {
            if (IsOpen)
            {
                SendString(s + "\r\n");
            }
        }
        public void SendStringCR(string s)
        {
            if (IsOpen)
            {
                SendString(s + "\r");
            }
        }

        public void SendData(byte[] data)
        {
            throw new Exception("Not Implemented");
        }

        public ICommSettings Settings
        {
            get
            {
                return FCommSettings;
            }

            set
            {
                // A null value is ignored. A value of another ICommSettings type leaves the field
                // null, because of the as cast.
                if (value != null)
                    FCommSettings = value as TCommSettings;

            }
        }

        public PortStatus Available()
        {
            // While the port is open it is not probed, because the probe's exclusive open would
            // fail against this object's own handle.
            if (FHandle == IntPtr.Zero)
                return CommUtils.IsPortAvailable(FCommSettings.port);
            else return PortStatus.available;
        }
        //key methods
        public override string ToString()
        {
            // Always the "COMn:" form, which also appears in the read error message.
            return CommUtils.PortName(FCommSettings.port);
        }
    }
}
