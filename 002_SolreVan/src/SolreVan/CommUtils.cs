using System;
using System.IO.Ports;

namespace SolreVan
{
  /// <summary>
  /// Helper class for common usage (.NET style name formats and finding valid ports)
  /// </summary>
  public class CommUtils2
  {
    /// <summary>
    /// Generate a standard port name from a port number
    /// </summary>
    /// <param name="Port">the port number</param>
    /// <returns></returns>
    public static string  PortName (int Port)
    {
      return "COM" + Port.ToString() ;
    }
    /// <summary>
    /// Generate a .NET (older) version of a port number, used by MSComm32.OCX
    /// </summary>
    /// <param name="Port">the port number</param>
    /// <returns></returns>
    public static string AltPortName (int Port)
    {
      return @"\\.\COM" + Port.ToString();
    }

    /// <summary>
    /// Determine if a port exits, etc.
    /// </summary>
    /// <param name="port">a value of the format COMX, where x is a number or DosPath equilavent</param>
    /// <returns>A port status indicating wether the port is absent, unavailable or available</returns>
    public static PortStatus IsPortAvailable(string port)
    {
      // Keeps what follows "COM", so "COM3" and "\\.\COM3" both give 3.
      port = port.Substring(port.LastIndexOf("COM") + 3);
      return IsPortAvailable(Convert.ToInt32(port));
    }

    /// <summary>
    /// Determine if a port exits, etc.
    /// </summary>
    /// <param name="Port">the port number to check</param>
    /// <returns>A port status indicating wether the port is absent, unavailable or available</returns>
    public static PortStatus IsPortAvailable(int Port)
    {
      SerialPort test = new SerialPort();

      string[] portNames = SerialPort.GetPortNames();
      foreach (string s in portNames)
      {
        // A system port name that is not COM followed by a number is skipped.
        string newS = s.Remove(0, 3);
        int newnum;
        if (!Int32.TryParse(newS, out newnum))
          continue;

        if (newnum == Port)
        {
          PortStatus Result = PortStatus.available;
          try
          {
            test.PortName = PortName(newnum);
            test.Open();
          }
          catch (System.IO.IOException)
          {

          }
          catch
          {
            Result = PortStatus.unavailable;

          };
          if (test.IsOpen == false)
            Result = PortStatus.unavailable;
          test.Close();
          return Result;
        }
      }
      return PortStatus.absent;
    }
  }

  public class TCommSettings : ICommSettings
  {
    /// <summary>
    /// A standard definition for port
    /// </summary>
    public static int DefaultPort { get { return 1; } }

    /// <summary>
    /// A standard definition for baud
    /// </summary>
    /// <Remarks></Remarks> <PermitTo public=true />
    public static int DefaultBaud { get { return 19200; } }

    /// <summary>
    /// Set comm port defaults
    /// </summary>
    /// <param name="Port">the port number</param>
    /// <param name="Baud">the baud rate</param>
    /// <Remarks></Remarks> <PermitTo public=true />
    public void SetStandard(int Port, int Baud)
    {
      dataBits = 8;
      stopBits = StopBits.One;
      parity = Parity.None;
      port = Port;
      baudRate = Baud;
    }

    /// <summary>
    /// For serialization
    /// </summary>
    /// <remarks>
    /// This class is serializable to XML format. Use this method to save 
    /// out this data. At the time of writing this object, I did not know
    /// what a binary formatter was.
    /// </remarks> <PermitTo public=true />
    public void  SaveAsXML(System.IO.Stream s)
    {
      System.Xml.Serialization.XmlSerializer xs;
      xs = new System.Xml.Serialization.XmlSerializer(GetType());
      xs.Serialize(s,this);
    }

    public static TCommSettings LoadFromXML(System.IO.Stream s)
    {
      return LoadFromXML(s,typeof(TCommSettings));
    }

    protected static TCommSettings LoadFromXML(System.IO.Stream s, Type t)
    {
      System.Xml.Serialization.XmlSerializer xs;
      xs = new System.Xml.Serialization.XmlSerializer(t);
      try
      {
        System.Xml.XmlReaderSettings readerSettings = new System.Xml.XmlReaderSettings();
        // DTD processing and external resolution are switched off for the settings XML; any parse
        // error returns null instead of throwing.
        readerSettings.DtdProcessing = System.Xml.DtdProcessing.Prohibit;
        readerSettings.XmlResolver = null;
        return (TCommSettings)xs.Deserialize(System.Xml.XmlReader.Create(s, readerSettings));
      }
      catch
      {
        return null;
      }
    }

    // Members 
    public int port = DefaultPort;
    public int baudRate = DefaultBaud;
    public Parity parity = Parity.None;
    public int dataBits = 8;
    public StopBits stopBits = StopBits.One;
  }
}
