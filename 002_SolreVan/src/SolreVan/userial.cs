/*
 * Wraps a System.IO.Ports.SerialPort as an ICommPort that polls for received bytes instead of
 * using the port's own events. A threading timer fires every 20 to 50 ms and marshals PollForData
 * onto the thread of a hidden form through Control.Invoke, so receive handlers run on that form's
 * thread. Each poll hands the raw bytes to OnRxDataEvent subscribers and builds printable text
 * into lines for OnRxLineEvent, carrying an unfinished line over to the next poll. Settings are
 * held in a TCommSettings and applied to the port on each Open through SetupCommState.
 */
using System;
using System.Threading;
using System.IO;
using System.Windows.Forms;
using System.Xml.Serialization;     // for comm setup serialization
using System.Text;

using Microsoft.Win32;              // to get at COM ports
using System.IO.Ports;              // for .net to access

namespace SolreVan
{
  #region Custom Exceptions

  public class CommPortException : ApplicationException
  {
    public CommPortException(string desc) : base(desc) {}
    /// <summary>
    /// Wraps another exception with the fixed message "Receive Thread Exception", keeping the cause
    /// as InnerException.
    /// </summary>
    public CommPortException( Exception e) 
      : base( "Receive Thread Exception", e)
    {}
  }
  #endregion

  // comm port implementation
  public class TComPortDotNet2: ICommPort
  {
    /// <summary>
    /// Staging buffer for each poll's read; its bytes are copied to an exactly sized array before
    /// any handler sees them.
    /// </summary>
    byte[] FInBuf;
    byte[] FOutBuf;
    const int FInBufSize = 24576;
    const int FOutBufSize = 8192;

    TCommSettings FCommSettings;
    System.Threading.Timer FReadTimer;
    /// <summary>
    /// Holds the text of a line not yet ended by CR or LF, so a line split over several polls is
    /// delivered whole.
    /// </summary>
    StringBuilder FRXStringQueue;

    /////////////////////////////////////
    TOnRxDataDelegate FOnRxDataDelegate;
    int FTimerInterval;
    SerialPort FSerialPort;

    /// <summary>
    /// Hidden form whose window thread runs each poll, so receive handlers fire there rather than
    /// on a thread-pool thread.
    /// </summary>
    Form FAsyncForm;

    /// <summary>
    /// Adding the first handler also switches BinaryMode on and calls SetUpBinaryAccess; later adds
    /// only join the delegate.
    /// </summary>
    public event TOnRxDataDelegate OnRxDataEvent
    {
      add 
      {
        FOnRxDataDelegate += value;
        if (BinaryMode == false)
        {
          BinaryMode = true;
          SetUpBinaryAccess() ;
        }
      }
      remove { FOnRxDataDelegate -= value; }
    }

    TOnRxLineDelegate FOnRxLine;
    public event TOnRxLineDelegate OnRxLineEvent
    {
      // The accessors lock the instance so adds and removes from several threads don't lose each
      // other's changes.
      add { lock (this) { FOnRxLine += value; } }
      remove { lock (this) { FOnRxLine -= value; } }
    }

    TOnRxExceptionDelegate FOnRxException;
    public event TOnRxExceptionDelegate OnRxExceptionEvent
    {
      add { lock (this) { FOnRxException += value; } }
      remove { lock (this) { FOnRxException -= value; } }
    }

    TOnTxLineDelegate FOnTxLine;
    public event TOnTxLineDelegate OnTxLineEvent
    {
      add { lock (this) { FOnTxLine += value; } }
      remove { lock (this) { FOnTxLine -= value; } }
    }

    TOnTxDataDelegate FOnTxData;
    public event TOnTxDataDelegate OnTxDataEvent
    {
      add { lock (this) { FOnTxData += value; } }
      remove { lock (this) { FOnTxData -= value; } }
    }

    bool BinaryMode = false;
    private delegate void ParamlessDelegate() ;

    /// <summary>
    /// Runs on a thread-pool thread; Invoke blocks until PollForData has finished on the form's
    /// thread, and that single thread keeps polls from overlapping.
    /// </summary>
    private void FReadTimer_Elapsed(Object target)
    {
      FAsyncForm.Invoke( new ParamlessDelegate(PollForData), null);
    }

    #region Constructers / Destructers
    // Constructors and destructors

    public TComPortDotNet2(int Port, int Baud)
    {
      // Negative numbers are refused here, and a port missing from the system's port list is
      // refused further down.
      if (Port < 0)
        throw new Exception("Invalid port number");

      FCommSettings = new TCommSettings();
      FCommSettings.SetStandard(Port,Baud);
      FRXStringQueue = new StringBuilder();


      FSerialPort = new SerialPort();
      FInBuf = new byte[FInBufSize];
      FOutBuf = new byte[FOutBufSize];
      FTimerInterval = 50;

      // Created stopped: Timeout.Infinite as due time means no poll runs until SetupCommState or
      // Open calls Change.
      FReadTimer = new System.Threading.Timer( new TimerCallback(FReadTimer_Elapsed), null, Timeout.Infinite, FTimerInterval);

      string[] portNames = SerialPort.GetPortNames();      

      FSerialPort.PortName = "COM"+Convert.ToString(Port);

      bool portExists = false;
      foreach (string s in portNames)
      {
        // Case-sensitive comparison, so the built name must match a listed name exactly, as "COM3"
        // to "COM3".
        if (String.Compare(FSerialPort.PortName,s) == 0)
        {
          portExists = true;
        }
      }

      if (!portExists)
          throw new Exception("Invalid port number");
     
      // create a windows form to poll this com port connection.
      // getting windows form handle is the most reliable way to create
      // this handle for Control.Invoke
      FAsyncForm = new Form();
      // Reading Handle forces the window handle to exist now; Control.Invoke from the timer thread
      // needs it.
      FAsyncForm.Handle.ToInt32();
      FAsyncForm.Visible = false;

    }

    ~TComPortDotNet2()
    {
      this.Close();
      FInBuf = null;
      FOutBuf = null;
      if (FReadTimer != null)
        FReadTimer.Dispose();
      if (FSerialPort != null)
        FSerialPort.Close();
      FSerialPort = null;
    }

    private void SetupCommState()
    {
      FSerialPort.Parity = FCommSettings.parity;
      FSerialPort.BaudRate = FCommSettings.baudRate;
      FSerialPort.DtrEnable = true;
      FSerialPort.RtsEnable = true;
      FSerialPort.DataBits = 8;
      FSerialPort.StopBits = FCommSettings.stopBits;
      // Note that we allow 200% overhead due to processing
      double temp;
      // Time in ms for 100 characters of 10 bits each: at 19200 baud, 1/19200 * 10 * 1000 * 100 =
      // 52.08.
      temp = 1.0/FCommSettings.baudRate * 10.0 * 1000.0 * 100.0 ;
      // Values of 20 or more are rounded up past the next whole ms, smaller ones become 20: 52.08
      // gives 53, 38400 baud gives 26.04 and so 27, 57600 gives 17.36 and so 20.
      FTimerInterval = Convert.ToInt32(temp >= 20.0 ? System.Math.Floor(temp+1) : 20.0) ;
      // Capped at 50 ms, so 19200 baud ends at 50 and the period always lies between 20 and 50 ms.
      FTimerInterval = FTimerInterval > 50 ? 50 : FTimerInterval;
                            // a sharper timer if we know that Com port bit timing gives us < 20 ms.
      FReadTimer.Change(FTimerInterval,FTimerInterval); // In ms.
    }

    private void SetUpBinaryAccess()
    {
    }

    private void PollForData()
    {
      char chTmp;                     // Single character
      uint dwBytesRead = 0;                // Char's read on call

      byte[] FBinBuf;               // placeholder into FInBuf
      int i = 0;

      // The timer can be running while the port is closed, as when SetupCommState has started it
      // and Open then fails, so a closed port just skips the poll.
      if (IsOpen == false)
      {
        return;
      }

      try
      {
        // Reads only what is already buffered, so the call doesn't block; a read error is logged
        // and leaves the count at 0, which ends this poll.
        dwBytesRead = (uint)FSerialPort.Read(FInBuf,0,FSerialPort.BytesToRead);
      }
      catch (Exception e)
      {
        Console.WriteLine( e.Message); 
      }
      if (dwBytesRead == 0)
        return;
      FBinBuf = new byte[dwBytesRead];
      for (i=0; i < (long)dwBytesRead; i++)        // transfer to correct sized block
      {
        FBinBuf[i] = FInBuf[i];                    
      };

      if (FOnRxDataDelegate != null)
      {
        try 
        { 
          FOnRxDataDelegate (null,FBinBuf); 
        } 
        catch (Exception e) 
        { 
          Console.WriteLine( e.Message+"\r"+e.StackTrace); 
        }
      }

      // Line building walks the same chunk byte by byte, taking each byte as the char of the same
      // value.
      if (FOnRxLine != null)
      {
        i = 0;
        while (i < (long)dwBytesRead)
        {
          chTmp = (char)FBinBuf[i++];
          switch(chTmp)
          {
            case '\r' :
            case '\n' : 
                        // it's an End Of Line
                        // remove any CRLF combo
                        if (i < (int)dwBytesRead)
                        {
                          // Looks one byte ahead within this chunk: a following CR, LF or 0xCC is
                          // swallowed so "\r\n" ends one line; a pair split across two polls gives
                          // an empty line, which is dropped below.
                          chTmp = (char)FBinBuf[i];
                          if (chTmp == '\r' || chTmp == '\n' || chTmp == 0xcc)
                          {
                            i ++;   // skip it
                          }
                        }
                        // fire the line event only if something is there
                        if (FRXStringQueue.Length > 0)
                        {
                          try 
                          { 
                            FOnRxLine(this, FRXStringQueue.ToString()); 
                          }
                          catch (Exception e) 
                          { 
                            Console.WriteLine( e.Message+"\r"+e.StackTrace); 
                          }
                          // Cleared only after a line fires; CR or LF with an empty queue fires
                          // nothing, so blank lines never reach subscribers.
                          FRXStringQueue.Remove(0,FRXStringQueue.Length);        // clear Q
                        }
                        break;

            default:
                        // see if it's an 'in range' ASCII character
                        // including ~ as delete char  
                          if ( chTmp == 127)
                          {
                            chTmp = '~';
                          }

                          // we don't want any control chars
                          if  (chTmp < ' ')
                          {
                            // For example tab 0x09 becomes ')' 0x29 and ESC 0x1B becomes ';' 0x3B.
                            chTmp = (char)(chTmp + 0x20); // convert to real (non) control
                            //    Ctrl Codes.
                          } ;
                          // Bytes of 128 and above pass through unchanged as chars of the same
                          // code.
                          FRXStringQueue.Append(chTmp);

                          break;
          }
        } ;
      } ;
      FBinBuf = null;         // conv req
    }

//--------------------- ICommPort Powered Methods ------------------------//
    public bool IsOpen
    {
      get
      {
        if (FSerialPort == null)
        {
          return false;
        }
        return FSerialPort.IsOpen;
      }
    }

    public void Open()
    {
      int port = FCommSettings.port;
      // Stops polling while the port is set up; SetupCommState restarts it at the newly derived
      // period.
      FReadTimer.Change(-1,FTimerInterval);
      if (IsOpen == false)
      {
        SetupCommState();

        try
        {
          // A first IOException gets one more attempt if the port still isn't open; a second
          // failure is only logged, and callers learn of it through IsOpen.
          FSerialPort.Open();
        }
        catch (IOException)
        {       
          if (FSerialPort.IsOpen == false)
          {
            try
            {              
              FSerialPort.Open();
            }
            catch (IOException e)
            {
              Console.WriteLine(e.Message);
            };
          }
          
        }
      
      }
      else
      {
         // An already open port just takes the current settings, such as a new baud rate.
         SetupCommState();
      }
      if (IsOpen)
      {
        FReadTimer.Change(FTimerInterval,FTimerInterval);
      }
    }

    public void Open(int Port, int Baud)
    {
      FCommSettings.port = Port;
      FCommSettings.baudRate = Baud;
      // SerialPort rejects a name change while open, so an open port keeps its name and only the
      // stored number changes.
      if (!IsOpen)
        FSerialPort.PortName = "COM"+Convert.ToString(Port);
      Open();
    }

    public void Close()
    {
      // After Close both the timer and the port are gone, so this object cannot be opened again;
      // the finalizer calls Close too, also when the constructor threw before making the timer.
      if (FReadTimer != null)
        FReadTimer.Dispose();

      //	Setup and flush the port parameters (deprogram the port)
      if (FSerialPort != null)
        FSerialPort.Close();
      FSerialPort = null;
      //			// Annoying with Win2K which has problem opening ports just after closing it
      System.Threading.Thread.Sleep(150);
    }

    public  void SendString(String s)
    {
      if (IsOpen)
      {
        // Each char is cast to one byte, keeping its low 8 bits: 'A' gives 0x41 and U+0100 gives
        // 0x00.
        byte [] FPortBuf = new byte[s.Length];
        for (int i=0; i<s.Length; i++)
          FPortBuf[i] = (byte)(s[i]);

        FSerialPort.Write(FPortBuf,0,s.Length);
        if (FOnTxLine != null)
        {
          try 
          { 
            // Subscribers see the text trimmed, without the CR or CRLF the helpers below append;
            // their exceptions are dropped.
            FOnTxLine(this,s.Trim()); 
          } 
          catch
          {}
        }
      } 
    }

    public  void SendStringCRLF(String s)
    {
      if (IsOpen)
      {
        SendString(s + "\r\n");
      }
    }

    public  void SendStringCR(String s)
    {
      if (IsOpen)
      {
        SendString(s + "\r");
      }
    }

    public  void SendData(byte [] data)
    {

      int numBytes = data.Length;

      FSerialPort.Write(data,0,data.Length);
      if (FOnTxLine != null)
      {
        try 
        { 
        } 
        catch
        {}
      }
    }

    public ICommSettings Settings
    {
      get {   return FCommSettings; }
      set 
      { 
        if (value != null)
        {
          // New settings take effect at the next Open, where SetupCommState reads them.
          FCommSettings = ((Object)value) as TCommSettings;
        }
      }
    }


    #endregion
//------------------------------------------------------------------------//

    #region To Provide .NET utilities compatible with COM based API's
    public PortStatus Available()
    {
      // Goes through CommUtils2, which checks the system port list and tries opening the port.
      return CommUtils2.IsPortAvailable(FCommSettings.port);
    }

    #endregion

    public override string ToString()
    {
      // Port 3, for example, gives "COM3".
      return CommUtils2.PortName(FCommSettings.port);
    }
  }
}
