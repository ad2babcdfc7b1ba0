using System.Text;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using CompactFrameworkTransportManager.Properties;

namespace CompactFrameworkTransportManager
{  
  #region TransferHistoryXML
  /// <summary>
  /// This class stores the XML file containing the list of previously transfered files.
  /// This class should ONLY be invoked from the gateway.  It is a singleton and does NOT
  /// support multiple instances of itself.
  /// </summary>
  class TransferHistoryXML
  {
    #region Declarations
    /// <summary>
    /// The single shared instance. The list and the file path are static, so all callers see the
    /// same history.
    /// </summary>
    static TransferHistoryXML txRcvHistoryFile = null;
    static TransferedFile[] fileList = null;
    /// <summary>
    /// The history capacity. Newest entries sit at index 0, and the oldest is dropped once 25 are
    /// held.
    /// </summary>
    static int maxFiles = 25;
    #endregion

    #region Constructor
    public TransferHistoryXML()
    {
      // Loads an existing file, or writes an empty one, so the file exists after the first
      // initialisation.
      if (File.Exists(GalviVia.GlobalInfo.xmlFileTransferHistoryPath))
      {
        ReadXMLFileList();
      }
      else
      {
        SaveTxRcvHistoryFile();
      }
    }
    #endregion

    #region Instance Methods
    public static TransferHistoryXML InitTxRcvHistoryFile()
    {      
        /// Instantiate the class to get it's methods

        if (txRcvHistoryFile == null)
        {
            txRcvHistoryFile = new TransferHistoryXML();
        }

        /// Return the already instantiated class

        return txRcvHistoryFile;
    }
    #endregion

    #region Class Methods

    /// <summary>
    /// This method saves the information about transfered file to the XML file
    /// </summary>
    public static void SaveTxRcvHistoryFile()
    {
      // Allocated here when Save runs before anything has been read.
      if (fileList == null)
      {
        fileList = new TransferedFile[maxFiles];
      }

      // Append is false, so each save rewrites the whole file in UTF-16.
      XmlTextWriter writer = new XmlTextWriter(
        new StreamWriter(
          GalviVia.GlobalInfo.xmlFileTransferHistoryPath, false, System.Text.Encoding.Unicode));

      writer.Formatting = Formatting.Indented;
      writer.WriteStartElement("fileTransferHistory");
      if (fileList != null)
      {
        
        if (fileList.Length > 0)
        {
          for (int pos = 0; pos < fileList.Length; pos++)
          {
            // Slots are filled from index 0 without gaps, so the first null marks the end.
            if (fileList[pos] == null)
            {
              break;
            }
            else
            {
              writer.WriteStartElement("file");
              writer.WriteElementString("name", fileList[pos].fileName);
              writer.WriteElementString("date", fileList[pos].date);
              writer.WriteElementString("fileSize", fileList[pos].fileSize);
              writer.WriteElementString("fileType", fileList[pos].fileType);
              writer.WriteElementString("transferDirection", fileList[pos].transferDirection);
              writer.WriteEndElement(); //file            
            }
          }
        }
      }

      writer.WriteEndElement(); //fileTransferHistory
      writer.Flush();
      writer.Close();
    }

    /// <summary>
    /// This method saves the information about transfered file to a list
    /// </summary>
    /// <param name="_fileName"></param>
    /// <param name="_date"></param>
    /// <param name="_fileSize"></param>
    /// <param name="_fileType"></param>
    /// <param name="_transferDirection"></param>
    public static void AddFileToList(string _fileName, string _date, 
      string _fileSize, string _fileType, string _transferDirection)
    {

      // After this loop, i is the number of used slots: 3 for entries A, B, C.
      int i = 0;
      for (; i < fileList.Length; i++)
      {
        if (fileList[i] == null)
        {
          break;
        }
      }
      // Shifts every entry one slot down, then writes the new one at index 0. Adding D to A, B, C
      // gives D, A, B, C. The file is not saved here.
      for (int j = i - 1; j >= 0; j--)
      {
        if (j == i - 1)
        {
          // A new slot is allocated only while there is room. With 25 entries, none is added.
          if (i < maxFiles)
          {
            fileList[j + 1] = new TransferedFile();
          }
        }

        // When full, j = 24 is skipped, and index 24 is overwritten by the copy of index 23, so
        // the oldest entry drops out.
        if (j < maxFiles - 1)
        {
          // Fields are copied, not references moved, so each TransferedFile object stays in its
          // slot and its contents change.
          fileList[j + 1].fileName = fileList[j].fileName;
          fileList[j + 1].date = fileList[j].date;
          fileList[j + 1].fileSize = fileList[j].fileSize;
          fileList[j + 1].fileType = fileList[j].fileType;
          fileList[j + 1].transferDirection = fileList[j].transferDirection;
        }
      }

      // Null only on the first add to an empty list.
      if (fileList[0] == null)
      {
        fileList[0] = new TransferedFile();
      }

      fileList[0].fileName = _fileName;
      fileList[0].date = _date;
      fileList[0].fileSize = _fileSize;
      fileList[0].fileType = _fileType;
      fileList[0].transferDirection = _transferDirection;
    }

    /// <summary>
    /// This method returns the list of transfered files
    /// </summary>
    /// <returns></returns>
    public TransferedFile[] GetFileList()
    {
      // The live shared array, not a copy. Entries after the last used one are null.
      return fileList;
    }

    /// <summary>
    /// This method reads the previously save XML ccontaining the list of transfered files to memory
    /// </summary>
    void ReadXMLFileList()
    {
      XmlTextReader reader = null;

      if (fileList == null)
      {
        fileList = new TransferedFile[maxFiles];        
      }
      
      /// Open the file. End this call when the file was not found
      try
      {
        reader = new XmlTextReader(GalviVia.GlobalInfo.xmlFileTransferHistoryPath);
      }
      catch (FileNotFoundException)
      {
        reader = null;
        return;         
      }

      try
      {
        //parse the file and display each of the nodes.
        reader.MoveToContent();        
      }
      catch
      {
        reader.Close();
        reader = null;
        return;
      }

      // Starts at -1 so the first file element fills slot 0.
      int index = -1;
      while (reader.Read())
      {
        XmlNodeType nType = reader.NodeType;

        // if node type is an element
        if (nType == XmlNodeType.Element)
        {
          if (reader.Name == "file")
          {
            index++;
            fileList[index] = new TransferedFile();
          }
          if (reader.Name == "name")
          {
            fileList[index].fileName = ReadNodeValue(reader, reader.Name);
          }
          else if (reader.Name == "date")
          {
            fileList[index].date = ReadNodeValue(reader, reader.Name);
          }
          else if (reader.Name == "fileSize")
          {
            fileList[index].fileSize = ReadNodeValue(reader, reader.Name);
          }
          else if (reader.Name == "fileType")
          {
            fileList[index].fileType = ReadNodeValue(reader, reader.Name);
          }
          else if (reader.Name == "transferDirection")
          {
            fileList[index].transferDirection = ReadNodeValue(reader, reader.Name);
          }          
        }
      }
      
      reader.Close();
      reader = null;
    }

    /// <summary>
    /// This reads the XML node value for the current node being parsed
    /// </summary>
    /// <param name="reader"></param>
    /// <param name="tag"></param>
    /// <returns></returns>
    string ReadNodeValue(XmlTextReader reader, string tag)
    {
      // Returns the element's text: <date>d</date> gives "d". Any non-text node inside resets the
      // result to null.
      string nodeVal = string.Empty;

      // An empty element, written for an empty field, has no end tag.
      if (reader.IsEmptyElement) return nodeVal;
      while (reader.Read())
      {
        switch (reader.NodeType)
        {
          case XmlNodeType.Text:
            nodeVal = reader.Value;
            break;

          case XmlNodeType.EndElement:
            if (tag == reader.Name)
            {
              return nodeVal;
            }
              // End of node
            break;
          default:
            nodeVal = null;
            break;
        }
      }
      return nodeVal;
    }
    #endregion
  }
  #endregion

  #region TransferedFile
  /// <summary>
  /// This is the transfered file object.  It is used to store
  /// static information about transfered files in order to compare
  /// this data to what the download queue and upload queue indicate.
  /// </summary>
  
  class TransferedFile
  {
    public string fileName;
    public string date;
    public string fileSize;
    public string fileType;
    public string transferDirection;
  }
  #endregion
}
