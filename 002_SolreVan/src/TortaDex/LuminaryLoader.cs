/*
 * Sends a hex image to a serial bootloader as a chain of small command packets, one step per
 * reply. Run opens the port at 115200 baud and sends sync bytes; the forms timer then repeats ping
 * and sync until an Ack arrives. Each success is routed by FLastCommand: an acked ping leads to
 * the download command, an acked download or data packet to a status request, and a good status to
 * an Ack plus the next data bytes or the next hex line. Received bytes are gathered in
 * OnRxData_Handler until FDataWaitCount reaches zero, and ProcessRxData posts the outcome to
 * ProcessEvent through BeginInvoke on a hidden form. A timeout, failure, cancel or the end record
 * finishes the run and raises OnFinishedEvent.
 */
using System;
using System.IO;
using System.Windows.Forms;
using SolreVan;

namespace TortaDex
{
  public class LuminaryLoader : ILoader
  {
    const string RESPONSE_OK = @"[Ok]";
    const string RESPONSE_PROGRAMMING_OK = @"Programming Ok";
    const string RESPONSE_END   = @"[End]";

    THexUtils FHexUtils;
    Stream FInputStream;
    ICommPort FCommPort;
    StreamReader FInputReader;
    Timer  FTimer;
    /// <summary>
    /// Once set, ProcessEvent ignores every further event, so late replies or timer ticks after the
    /// end do nothing.
    /// </summary>
    bool FFinished = false;
    /// <summary>
    /// Set only when the end record is reached; timeouts, failures and cancels leave it false.
    /// </summary>
    bool FSuccessful = false;
    string FLastReport;
    uint FImageChecksum;
    int FErrorLimit = 20;
    bool FCompression = true;

    enum TLoaderEvent
    {
      leSuccess,
      leTimeOut,
      leCancel,
      leFailure,
      leDone
    } ;

    /// <summary>
    /// Members without a value follow on from the previous one, so cmd_Download is 0x21 and
    /// cmd_Ret_UnknownCmd is 0x41.
    /// </summary>
    public enum TLuminaryBLConsts
    {
      cmd_None  =0x00,
      cmd_Ping  =0x20,      // 32
      cmd_Download  ,       // 33
      cmd_Run       ,       // 34
      cmd_Get_Status,       // 35
      cmd_Send_Data ,       // 36
      cmd_Reset     ,       // 37

      // responses
      cmd_Ack  =0xCC      ,   // 204
      cmd_Nack =0x33      ,   // 51

      cmd_Ret_Success = 0x40,
      cmd_Ret_UnknownCmd,
      cmd_Ret_InvalidCmd,
      cmd_Ret_InvalidAddr,
      cmd_Ret_Flash_Fail
    } ;

    enum TSendState
    {
      ssIdle,
      ssFullSpeed,
      ssFlushing,
      ssSyncronous
    } ;

    /// <summary>
    /// Count of nonzero reply bytes still awaited; at 0 the receive handler drops incoming data.
    /// </summary>
    uint FDataWaitCount = 0;
    /// <summary>
    /// 0 when not syncing; from Run on it counts sync and ping attempts, and at 100 the retries end
    /// with a timeout. An acked ping sets it back to 0.
    /// </summary>
    int  FDataSync = 0;
    /// <summary>
    /// Decides what an Ack leads to in ProcessEvent and how a reply is read in ProcessRxData.
    /// </summary>
    TLuminaryBLConsts FLastCommand = TLuminaryBLConsts.cmd_None;
    /// <summary>
    /// When set, the download and data commands send a ping in place of their real packet, and that
    /// ping's Ack is handled as the real command's success; timer lapses are then ignored.
    /// </summary>
    bool FTestStateMachine = false;

    /// <summary>
    /// Reply bytes are stored at FDataIndex, which ProcessRxData resets after each reply.
    /// </summary>
    byte[] FDataBuffer;
    uint   FDataIndex;
    Form   FAsyncForm;
    /// <summary>
    /// Bytes of the current hex line from THexUtils; element 0 counts the data bytes not yet sent,
    /// and data is read from FParsedStringIndex + 1 on.
    /// </summary>
    byte[] FParsedString;
    int    FParsedStringIndex;

    private delegate void TProcessEventDelegate( TLoaderEvent aEvent);

    ParamLessDelegate FOnFinished;
    public event ParamLessDelegate OnFinishedEvent
    {
      add { lock (this) { FOnFinished += value; } }
      remove { lock (this) { FOnFinished -= value; } }
    }

    public LuminaryLoader(Stream InputStream, ICommPort CommPort)
      :this(InputStream, CommPort, 0x120000)
    {
    }

    public LuminaryLoader(Stream InputStream, ICommPort CommPort, uint ApplicationBase)
    {
      FInputStream = InputStream;
      // An empty stream is refused, which also keeps PercentDone from dividing by zero.
      if (FInputStream.Length == 0)
      {
        throw new Exception("Input stream empty");
      } ;

      FHexUtils = new THexUtils();
      FHexUtils.ApplicationBase = ApplicationBase;

      FInputReader = new StreamReader(FInputStream);
      // The reader has read nothing yet, so rewinding the stream underneath it still starts
      // reading at the first line.
      FInputStream.Seek(0,SeekOrigin.Begin);

      FCommPort = CommPort;

      // A Windows Forms timer, so Tick runs on the thread pumping messages; each command resets
      // the interval, 500 ms for pings and status, 3000 ms for the download command.
      FTimer = new Timer();
      FTimer.Interval = 3000;
      FTimer.Tick += new EventHandler(FTimer_Elapsed);

      FAsyncForm = new Form();
      // Reading Handle creates the window now so BeginInvoke in ProcessRxData has a target.
      FAsyncForm.Handle.ToInt32();

      // The longest reply awaited here is 4 bytes, the status reply, so 20 leaves room to spare.
      FDataBuffer = new byte[20];
      FLastCommand = TLuminaryBLConsts.cmd_None;
    }
    /// <summary>
    /// Copy of every data byte sent, up to 1 MiB, written out by WriteSentImage when the run ends.
    /// </summary>
    byte[] FSentImage = new byte[1048576];

    public void Run()
    {
      try
      {
        // RaiseFinished removes this handler with a new delegate that compares equal to this one.
        FCommPort.OnRxDataEvent += new TOnRxDataDelegate(OnRxData_Handler);
        // Only the port number comes from the settings; the baud rate is always 115200 here.
        FCommPort.Open(((TCommSettings)FCommPort.Settings).port,115200);

        // Clears any wait count, so nothing received around the sync bytes is taken as a reply.
        ClearDataBuffers();

        if (FCommPort.IsOpen) 
          AutoBaud();
        else
        {
          Console.WriteLine("Com Port open failure");
          ProcessEvent(TLoaderEvent.leFailure);
        }
      }
      catch (Exception e)
      {
        Console.WriteLine( e.Message);
        ProcessEvent(TLoaderEvent.leFailure);
      }
    }

    public uint ImageChecksum
    {
      get {return FImageChecksum;}
      set {FImageChecksum = value;}
    }

    public bool Compression
    {
      get { return FCompression; }
      set { FCompression = value; }
    }

    public bool Successful
    {
      get { return FSuccessful; }
    }

    public float PercentDone
    {
      // Fraction from 0 to 1 of the stream read; StreamReader reads ahead in blocks, so it moves
      // in jumps and can run ahead of the lines actually sent.
      get {return (float)FInputStream.Position / FInputStream.Length;}
    }

    public int ErrorLimit
    {
      get { return FErrorLimit; }
      set { FErrorLimit = value;}
    }

    public bool ExpectEcho
    {
      // Always false; the setter ignores its value.
      get { return false;}
      set {}
    }

    public bool Finished
    {
      get {return FFinished;}
    }

    public string LastReport
    {
      get {return FLastReport;}
    }

    public void Cancel()
    {
      ProcessEvent(TLoaderEvent.leCancel);
    }

    public string CompressTo64bitEncLine(string line)
    {
      if (FCompression)
      {
        return FHexUtils.CompressTo64bitEncLine(line);
      }
      else
      {
        return line;
      }
    }

    int FSentImageIndex = 0;
    private void InternalSend(string line)
    {
      int i;
      int numBytes;
      // Packet layout: length 11, checksum, command 0x24, then 8 data bytes.
      Byte[] SendBuf = new byte[11];

      if (line != "")
      {
        // A non-empty line starts a new record; an empty one continues the record already parsed,
        // used when it holds more than 8 data bytes.
        FParsedString = FHexUtils.CompressToByteArray(line);
        FParsedStringIndex = 3;          // skip 77794004
      }
      if (FParsedString[0] > 0)
      {
        FLastCommand = TLuminaryBLConsts.cmd_Send_Data;
        SendBuf[0] = 11;              // 11 bytes
        SendBuf[2] = (byte)FLastCommand;
        numBytes = FParsedString[0];
        // Takes up to 8 bytes, decrementing FParsedString[0] for each, so a 16-byte record goes
        // out as two packets of 8 and a 5-byte one as 5 bytes plus three 0xFF.
        for (i=3; i < 11; i++)
        {
          if (i < (numBytes+3))
          {
            SendBuf[i] = FParsedString[FParsedStringIndex+1];
            FSentImage[FSentImageIndex++] = FParsedString[FParsedStringIndex+1];
            FParsedStringIndex ++;
            FParsedString[0] --;
          }
          else
          {
            SendBuf[i] = 0xff;                // Pad to 8 bytes
          }
        } ;

        SendBuf[1] = 0;
        // Checksum is the byte sum of positions 2 to 10, wrapping at 256: command 0x24, data 0x01
        // 0x02 and six 0xFF pads sum to 1569, giving 0x21.
        for (i=2; i<= 10; i++)
        {
          SendBuf[1] += SendBuf[i];
        }
        // Only the Ack is awaited for a data packet.
        FDataWaitCount = 1;
        if (FTestStateMachine)
          CmdPing(FLastCommand);
        else
          FCommPort.SendData(SendBuf);
      }
      // The interval stays as the previous command set it, 500 ms after a status request.
      ResetTimer();
    }

    public void WriteSentImage()
    {
      // Writes sentimage.bin in the current directory, replacing any earlier file.
      FileStream f = new FileStream("sentimage.bin", FileMode.Create, FileAccess.Write);
      f.Position = 0;
      for (int i=0; i < FSentImageIndex; i++)
      {
        f.WriteByte(FSentImage[i]);
      }
      f.Close();
    }

    private void SendLine()
    {
      bool Done = false;
      string line;

      while (!Done)
      {
        // Records other than data and end are read past without sending anything, and the loop
        // takes the next line.
        line = FInputReader.ReadLine();
        if (line != null)
        {
          switch(FHexUtils.ProcessHexLine (line))
          {
            case THexUtils.HexRecordType .HEX_DATA_RECORD:
              Done = true;
              InternalSend(line);
              break;

            case THexUtils.HexRecordType .HEX_END_RECORD:
              Done = true;
              ProcessEvent(TLoaderEvent. leDone);
              break;
          }
        }
        else
        {
          Done = true;
          // End of input without an end record means the image is incomplete.
          FLastReport = "No end record";
          ProcessEvent(TLoaderEvent.leFailure);        // HEX_Reader gives up
        }
      }
    }

    private void ReSend()
    {
      FLastReport = "Error Limit Exceeded";
      ProcessEvent(TLoaderEvent.leCancel);
    }

    /// <summary>
    /// Toggling Enabled restarts the countdown, so each command gets the full interval from the
    /// moment it is sent.
    /// </summary>
    private void ResetTimer()
    {
      FTimer.Enabled = false;
      FTimer.Enabled = true;
    }

    private void RaiseFinished()
    {
      // Taken from THexUtils over the image it has processed; read through ImageChecksum after the
      // run.
      FImageChecksum = FHexUtils.ChecksumOnesCompliment32OnImage();
      FTimer.Enabled = false;
      FCommPort.OnRxDataEvent -= new TOnRxDataDelegate (OnRxData_Handler);
      FTimer.Tick -= new EventHandler(FTimer_Elapsed);
      FAsyncForm.Dispose();
      FHexUtils.WriteImage();

      Console.WriteLine("Finished");
      if (FOnFinished != null)
      {
        try 
        {
          FOnFinished (); 
        } 
        catch (Exception e) 
        { 
          Console.WriteLine( e.Message); 
        }

      }

    }

    private void ProcessEvent(TLoaderEvent AEvent)
    {
      // Pumps pending messages first, so queued posts and ticks can run; the Finished check then
      // drops anything arriving after the end.
      Application.DoEvents();

      if (Finished)
      {
        FTimer.Enabled = false;
        return;
      } ;

      switch (AEvent)
      {
        case TLoaderEvent.leSuccess:
          switch (FLastCommand)
          {
            // Back to 0 ends the sync retries in FTimer_Elapsed and makes any later Nack a
            // failure.
            case TLuminaryBLConsts.cmd_Ping:        FDataSync = 0;
                                                    CmdDownload();
                                                    break;
            case TLuminaryBLConsts.cmd_Download:   
            case TLuminaryBLConsts.cmd_Send_Data:   CmdGetStatus();
                                                    break;
            case TLuminaryBLConsts.cmd_Get_Status:  SendAck();
                                                    // A null or exhausted record reads the next hex
                                                    // line; otherwise the rest of the current record is
                                                    // sent.
                                                    if (FParsedString == null || FParsedString[0] == 0)
                                                      SendLine();
                                                    else
                                                      InternalSend("");
                                                    break;
          } ;
          break;

        case TLoaderEvent.leTimeOut:
        case TLoaderEvent.leFailure:
        case TLoaderEvent.leDone:
                                    if (AEvent != TLoaderEvent.leDone)
                                      Console.WriteLine("Time Out or failure");
                                    // The sent image is written on each ending through this
                                    // branch, successful or not.
                                    WriteSentImage();
                                    FFinished = true;
                                    FSuccessful = (AEvent == TLoaderEvent.leDone);
                                    RaiseFinished();
                                    break;

        // Only leCancel reaches here; it ends the run without writing the sent image and leaves
        // Successful false.
        default:
                                    FFinished = true;
                                    RaiseFinished();
          break;
      }
    }

    private void FCommPort_OnRxLineEvent(object sender, String msg)
    {
     if (msg != "canAck")
     {
       Console.WriteLine(msg);
       ProcessEvent(TLoaderEvent.leFailure);
     }
    }

    private void FTimer_Elapsed(object sender, EventArgs e )
    {
      // Each sync tick raises FDataSync by one and pings; CmdPing adds a sync burst on odd values,
      // which from the second tick on gives 3, 5, 7 and so on, until the value 100 stops retries
      // after about 51 ticks, some 25 seconds at 500 ms.
      if (FDataSync > 0 && FDataSync < 100)
      {
        FDataSync ++;
        CmdPing();
      }
      else if ( !FTestStateMachine )
      {
        // Outside sync, any lapse of the interval is a timeout that ends the run.
        ProcessEvent(TLoaderEvent.leTimeOut);
        Console.WriteLine("Response timeout on command {0}", FLastCommand);
        Console.WriteLine("No response from Bootloader");
        Console.WriteLine("JTAG is needed to reload CAN firmware");
        Console.WriteLine("Please see Contoso Associate");
      }
    }

    private bool ProcessRxData()
    {
      // process FDataBuffer[FDataIndex]
      bool Result = false;
      
      // FDataBuffer[0] is the first nonzero byte received, which selects Ack or Nack handling.
      if (FDataIndex != 0)
      {
        switch((TLuminaryBLConsts)FDataBuffer[0])
        {
          // A lone Ack answers ping, download or data; after a status request byte 3 holds the
          // status, so receiving 0xCC 0x03 0x40 0x40 gives 0x40, success.
          case TLuminaryBLConsts.cmd_Ack:           if (FDataIndex < 2)
                                                    {
                                                      // BeginInvoke queues ProcessEvent on the loader's
                                                      // form instead of running it inside the port's
                                                      // receive handler, so the next command goes out
                                                      // after this handler returns.
                                                      FAsyncForm.BeginInvoke( new TProcessEventDelegate(ProcessEvent), new Object[] {TLoaderEvent.leSuccess});
                                                    }
                                                    else if (FLastCommand == TLuminaryBLConsts.cmd_Get_Status)
                                                    {
                                                      if (FDataBuffer[3] == (int)TLuminaryBLConsts.cmd_Ret_Success)
                                                      {
                                                        FAsyncForm.BeginInvoke( new TProcessEventDelegate(ProcessEvent), new Object[] {TLoaderEvent.leSuccess});
                                                      }
                                                      else
                                                      {
                                                        Console.WriteLine("CMD_GET_STATUS returned {0}", FDataBuffer[3]);
                                                        FAsyncForm.BeginInvoke( new TProcessEventDelegate(ProcessEvent), new Object[] {TLoaderEvent.leFailure});
                                                      }
                                                    }
                                                    else
                                                    {
                                                      Console.WriteLine("Unkown data {0}", FDataBuffer[3]);
                                                      FAsyncForm.BeginInvoke( new TProcessEventDelegate(ProcessEvent), new Object[] {TLoaderEvent.leFailure});
                                                    }
                                                    Result = true;
                                                    break;

         // During sync a Nack is ignored and Result stays false, so the caller waits for another
         // byte; once synced it fails the run.
         case TLuminaryBLConsts.cmd_Nack:           Console.WriteLine("Received NAK");
                                                    if (FDataSync == 0)
                                                      FAsyncForm.BeginInvoke( new TProcessEventDelegate(ProcessEvent), new Object[] {TLoaderEvent.leFailure});
                                                    break;

        } ;
      } ;
      // Each reply starts filling FDataBuffer at 0 again.
      FDataIndex = 0;
      return Result;
    }

    void OnRxData_Handler(object sender,byte[] data)
    {
      bool NonZeroSeen;
      byte y;

      if (data.Length == 0)
      {
        return;
      }

      // Nothing is awaited between commands or right after the first sync burst, so such bytes are
      // dropped.
      if (FDataWaitCount == 0)
        return;

      NonZeroSeen = true;
      foreach (byte b in data)
      {
        y = b;

        // NonZeroSeen is never cleared, so this test drops every zero byte; zeros neither fill the
        // buffer nor count toward FDataWaitCount.
        if ((NonZeroSeen && y == 0) == false)
        {
          FDataBuffer[FDataIndex++] = y;
          FDataWaitCount -= 1;
          if (FDataWaitCount == 0)
            if (FDataSync > 0)
            {
              // While syncing, a reply that isn't an Ack keeps one more byte awaited, so the next
              // byte is judged on its own.
              if (ProcessRxData() == false)
                FDataWaitCount = 1;
            }
            else
            {
              ProcessRxData();
            }
        }
      }

      // A byte beyond the awaited count takes the unsigned counter below zero, wrapping it to a
      // large value, and this clears the buffers.
      if (FDataWaitCount > 4)
        ClearDataBuffers();
    }

    private void ClearDataBuffers()
    {
      FDataIndex =0;
      FDataWaitCount = 0;
    }

    private void CmdGetStatus()
    {
      Byte[] SendBuf;

      SendBuf = new Byte[3];

      FLastCommand = TLuminaryBLConsts.cmd_Get_Status;; 

      SendBuf[0] = 3;
      SendBuf[1] = (byte)FLastCommand;
      SendBuf[2] = (byte)FLastCommand;

      // Four nonzero bytes are awaited, the Ack and three more, with byte 3 read as the status.
      FDataWaitCount = 4;
      FCommPort.SendData(SendBuf);
      FTimer.Interval = 500;
      ResetTimer();
    }

    private void SendAck()
    {
      Byte[] SendBuf;

      SendBuf = new Byte[1] ;

      SendBuf[0] = (byte)TLuminaryBLConsts.cmd_Ack;
      FCommPort.SendData(SendBuf);
    }

    private void CmdDownload()
    {
      FLastCommand = TLuminaryBLConsts.cmd_Download;
      Byte[] SendBuf = new Byte[11];

      SendBuf[0] = 11;              // 11 bytes
      SendBuf[2] = (byte)FLastCommand;
      // With the default base 0x120000 the address bytes are 00 12 00 00, and the checksum becomes
      // 0x21 + 0x12 + 0x60 = 0x93.
      SendBuf[3] = (byte)(FHexUtils.ApplicationBase >> 24);
      SendBuf[4] = (byte)(FHexUtils.ApplicationBase >> 16);
      SendBuf[5] = (byte)(FHexUtils.ApplicationBase >> 8);
      SendBuf[6] = (byte)FHexUtils.ApplicationBase;
      SendBuf[7] = 0x00;
      SendBuf[8] = 0x00;
      // The download command carries the big-endian ApplicationBase address and a size of
      // 0x00006000.
      SendBuf[9] = 0x60;              // 6000
      SendBuf[10] = 0x00;

      SendBuf[1] = 0;
      for (int i=2; i<= 10; i++)
      {
        SendBuf[1] += SendBuf[i];        // Checksum
      }

      FDataWaitCount = 1;
      if (FTestStateMachine)
        CmdPing(FLastCommand);
      else
        FCommPort.SendData(SendBuf);
      // The download command gets 3000 ms to answer; the other commands set 500 ms.
      FTimer.Interval = 3000;
      ResetTimer();
    }

    private void CmdPing(TLuminaryBLConsts aCommand)
    {
      Byte[] SendBuf;

      SendBuf = new Byte[3];

      // The packet goes out as a ping, but FLastCommand is then set to aCommand, so its Ack is
      // handled as that command's success.
      FLastCommand = TLuminaryBLConsts.cmd_Ping; 

      SendBuf[0] = 3;
      SendBuf[1] = (byte)FLastCommand;
      SendBuf[2] = (byte)FLastCommand;
      FLastCommand = aCommand;

      FDataWaitCount = 1;
      FCommPort.SendData(SendBuf);
      FTimer.Interval = 500;
      ResetTimer();
    }

    private void CmdPing()
    {
      // Odd FDataSync values resend the sync burst first; AutoBaud makes the value even again.
      if (FDataSync > 0 && (FDataSync & 0x01) > 0)
      {
        AutoBaud();
      }

      Byte[] SendBuf;
      SendBuf = new Byte[3];

      FLastCommand = TLuminaryBLConsts.cmd_Ping; 

      SendBuf[0] = 3;
      SendBuf[1] = (byte)FLastCommand;
      SendBuf[2] = (byte)FLastCommand;

      FDataWaitCount = 1;
      FCommPort.SendData(SendBuf);
      FTimer.Interval = 500;
      ResetTimer();
    }

    private void AutoBaud()
    {
      Console.WriteLine("Sending sync bytes");
      Byte[] SendBuf;
      SendBuf = new Byte[20] ;

      // FDataWaitCount is left as it is, so what is awaited is set by the ping that follows the
      // burst.
      for (int i=0; i < SendBuf.Length; i++)
        SendBuf[i] = 0x55;
      // Counting the burst in FDataSync is what makes FTimer_Elapsed treat the next lapses as sync
      // retries.
      FDataSync ++;
      FCommPort.SendData(SendBuf);
      FTimer.Interval = 500;
      ResetTimer();
    }
  }
}
