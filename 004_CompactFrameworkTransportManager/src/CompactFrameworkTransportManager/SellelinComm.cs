/*
 * Talks to the file-transfer web service over HTTP through .aspx endpoints under a base address
 * from WirelessDNS.siteList. GetSession must run first: the first line of its reply becomes the
 * session token that every later call sends as "sn". GetDirectory turns a line-based listing into
 * SellelinFile objects. PutFile uploads a local file as raw bytes, GetFile saves a server file
 * under a local inbox folder, and DeleteFile removes a server file. Each call logs a failure and
 * rethrows it after closing its streams in finally. SellelinRegistration is a plain holder pairing
 * a registration string with a device string.
 */
using System;
using System.Net;
using System.IO;
using System.Collections;
using CompactFrameworkHelperFunctions;

namespace CompactFrameworkTransportManager
{
  internal class SellelinRegistration
  {
    private String _aRegistration;
    private String _aDevice;
    public SellelinRegistration() { }
    ~SellelinRegistration() { }
    public SellelinRegistration(String aRegistration, String aDevice)
    {
      _aRegistration = aRegistration;
      _aDevice = aDevice;
    }
    public String Registration()
    {
      return _aRegistration;
    }
    public String Device()
    {
      return _aDevice;
    }
  }

  internal class SellelinHTTP : SellelinProtocol
  {
    private String _aBase;
    public SellelinHTTP()
    {
      // The base address is read once per instance, so a later change to the site list does not
      // affect an existing object.
      _aBase = WirelessDNS.siteList[(int)WirelessDNS.siteIndex.WIRELESS_FILE_TRANSFER].address;
    }
    ~SellelinHTTP() { }
    public String Base()
    {
      return _aBase;
    }
    /// <summary>
    /// Function to runs a command to the web server to get a session back
    /// </summary>
    /// <param name="aDevice"></param>
    /// <returns></returns>
    public override SellelinSession GetSession(String aDevice)
    {
      LoggingFacilities.Log.MessageLine("STATUS: Enter GetSession()");

      String url;
      WebRequest req;
      WebResponse resp = null;
      StreamReader sr = null;
      String results = null;
      try
      {
        url = String.Format("{0}/getsession.aspx?dv={1}", Base(), aDevice);
        req = WebRequest.Create(url);
        resp = req.GetResponse();
        sr = new StreamReader(resp.GetResponseStream());
        results = sr.ReadToEnd();
      }
      catch (Exception ex)
      {
        LoggingFacilities.Log.LogException("GetSession()", ex);
        throw ex;
      }
      finally
      {
        if (sr != null)
          sr.Close();
        if (resp != null)
          resp.Close();
      }
      // The reply is split on CRLF and only the first line is used as the session token; any
      // further lines are ignored.
      const string seperator = "\r\n";
      string[] delimitedStringSplit =
      CF_HelperFunctions.CF_SplitString(results, seperator, true);
      // An empty split result is treated as a failed session request and raised as an exception.
      if ((delimitedStringSplit.Length < 1))
      {
        throw new Exception("Bad Session");
      }
      SellelinSession session = new SellelinSession(delimitedStringSplit[0], aDevice);
      LoggingFacilities.Log.MessageLine("STATUS: Exit GetSession()");
      return session;
    }
    /// <summary>
    /// Function to get a directory listing back from the web server
    /// </summary>
    /// <param name="aSession"></param>
    /// <param name="aName"></param>
    /// <param name="aPath"></param>
    /// <returns></returns>
    public override SellelinDirectory GetDirectory(String aSession, String aName, String aPath)
    {
      LoggingFacilities.Log.MessageLine("STATUS: Enter GetDirectory()");

      String url;
      WebRequest req;
      WebResponse resp = null;
      StreamReader sr = null;
      String results = null;
      try
      {
        LoggingFacilities.Log.MessageLine("STATUS: Base - " + Base());
        LoggingFacilities.Log.MessageLine("STATUS: Session - " + aSession);
        LoggingFacilities.Log.MessageLine("STATUS: Name - " + aName);

        // Only the session and directory name go to the server; aPath is just stored in the
        // returned SellelinDirectory.
        url = String.Format("{0}/getdirectory.aspx?sn={1}&drName={2}", Base(), aSession, aName);
        req = WebRequest.Create(url);
        resp = req.GetResponse();
        sr = new StreamReader(resp.GetResponseStream());
        results = sr.ReadToEnd();
      }
      catch (Exception ex)
      {
        LoggingFacilities.Log.LogException("GetDirectory()", ex);
        throw;
      }
      finally
      {
        if (sr != null)
          sr.Close();
        if (resp != null)
          resp.Close();
      }

      const string seperator = "\r\n";
      const string delimiter = "?";
      string[] delimitedStringSplit = CF_HelperFunctions.CF_SplitString(results, seperator, true);
      ArrayList paramaters = new ArrayList();
      for (int pos = 0; pos < delimitedStringSplit.Length; pos++)
      {
        SellelinFile sellelinFileItem = null;
        // Each listing line is split on "?" and only the first field is kept as the file name, so
        // "a.txt?123" yields a file named "a.txt".
        string[] items = CF_HelperFunctions.CF_SplitString(delimitedStringSplit[pos], delimiter, true);
        if (items.Length > 0)
        {
          sellelinFileItem = new SellelinFile(aName, items[0]);
        }
        if (sellelinFileItem != null)
        {
          paramaters.Add(sellelinFileItem);
        }
      }
      // Copies the ArrayList into a typed array, keeping the server's listing order.
      SellelinFile[] pkgFiles = new SellelinFile[paramaters.Count];
      for (int cntr = 0; cntr < paramaters.Count; cntr++)
        pkgFiles[cntr] = (SellelinFile)paramaters[cntr];


      SellelinDirectory directory = new SellelinDirectory(aName, aPath, pkgFiles);
      LoggingFacilities.Log.MessageLine("STATUS: Exit GetDirectory()");
      return directory;
    }
    public override void PutFile(String aSession, String aDirectoryName, String aFileName)
    {
      LoggingFacilities.Log.MessageLine("STATUS: Enter PutFile()");
      System.IO.Stream POSTStream = null;
      String url;
      HttpWebRequest loHttp = null;
      Stream uploadStream = null;
      System.Net.WebResponse webResponse = null;
      System.IO.Stream responseStream = null;
      try
      {
        POSTStream = File.OpenRead(aFileName);
        // flName carries aFileName exactly as given, so the server sees the same path string that
        // was opened locally.
        url = String.Format("{0}/putfile.aspx?sn={1}&drName={2}&flName={3}",
          Base(), aSession, aDirectoryName, aFileName);
        loHttp = (HttpWebRequest)WebRequest.Create(url);
        // A ten-minute timeout (600000 ms) allows for large uploads; KeepAlive false closes the
        // connection after this one request.
        loHttp.Timeout = 600000;
        loHttp.KeepAlive = false;
        loHttp.Method = "POST";
        loHttp.ContentType = "application/octet-stream";
        // ContentLength must equal the bytes actually written, so it is taken from the open file
        // and also drives the copy loop below.
        loHttp.ContentLength = POSTStream.Length;
        uploadStream = loHttp.GetRequestStream();
        byte[] buffer = new Byte[1024];
        int bytesRead = 0;
        long toReadBytes = loHttp.ContentLength;

        LoggingFacilities.Log.MessageLine("STATUS: file name - " + aFileName);
        LoggingFacilities.Log.MessageLine("STATUS: file size - " + toReadBytes.ToString());

        // Copies in 1 KB chunks, subtracting each read from the remaining count until the declared
        // length has been sent.
        while (toReadBytes > 0)
        {
          bytesRead = POSTStream.Read(buffer, 0, buffer.Length);
          uploadStream.Write(buffer, 0, bytesRead);
          toReadBytes -= bytesRead;
        }
        // The request body must be closed before GetResponse, or the request is not completed.
        uploadStream.Close();
        webResponse = loHttp.GetResponse();
        responseStream = webResponse.GetResponseStream();
        
        LoggingFacilities.Log.MessageLine("STATUS: File Uploaded.");
      }
      catch (Exception ex)
      {
        LoggingFacilities.Log.MessageLine("Error sending file: " + aFileName);
        LoggingFacilities.Log.LogException("PutFile()", ex);
        throw;
      }
      finally
      {
        if (uploadStream != null)
          uploadStream.Close();
        if (POSTStream != null)
          POSTStream.Close();
        if (responseStream != null)
          responseStream.Close();
        if (webResponse != null)
          webResponse.Close();
      }
      LoggingFacilities.Log.MessageLine("STATUS: Exit PutFile()");
    }
    public override void DeleteFile(String aSession, String aDirectoryName, String aFileName)
    {
      String url;
      WebRequest req;
      WebResponse resp = null;
      try
      {
        url = String.Format("{0}/deletefile.aspx?sn={1}&drName={2}&flName={3}",
          Base(), aSession, aDirectoryName, aFileName);
        req = WebRequest.Create(url);
        // The response is only closed, never read; an HTTP error status surfaces as an exception
        // from GetResponse.
        resp = req.GetResponse();
      }
      catch (Exception ex)
      {
        LoggingFacilities.Log.LogException("DeleteFile()", ex);
        throw;
      }
      finally
      {
        if (resp != null)
          resp.Close();
      }
    }
    public override void GetFile(String aSession,
                                 String aDirectoryName,
                                 String aFileName,
                                 String localInbox)
    {
      LoggingFacilities.Log.MessageLine("STATUS: Enter GetFile()");

      String url;
      WebRequest req;
      WebResponse resp = null;
      System.IO.Stream input = null;
      System.IO.Stream output = null;
      try
      {
        url = String.Format("{0}/getfile.aspx?sn={1}&drName={2}&flName={3}",
           Base(), aSession, aDirectoryName, aFileName);
        req = WebRequest.Create(url);
        resp = req.GetResponse();
        input = resp.GetResponseStream();

        LoggingFacilities.Log.MessageLine("STATUS: Getting File - " + aFileName);

        // Rejects any server file name with a ".." segment before anything is written, so the file
        // cannot land outside localInbox.
        if (!StaysInsideFolder(aFileName))
          throw new IOException("Invalid file name: " + aFileName);

        // A relative name such as "sub\x.ini" becomes localInbox + "\sub\x.ini", and the missing
        // "sub" folder is created next.
        aFileName = localInbox + "\\" + aFileName;

        // Added this bit of code to ensure that the subdirectories
        // are created in the inbox.
        string strippedPath = Path.GetDirectoryName(aFileName);
        if (!(Directory.Exists(strippedPath)))
          Directory.CreateDirectory(strippedPath);

        // File.Create overwrites an existing file of the same name in the inbox.
        output = File.Create(aFileName);
        byte[] buffer = new Byte[1024];
        int bytesReadCount = 0;
        // Reads until the response stream returns 0 bytes, so no content length is needed.
        while ((bytesReadCount = input.Read(buffer, 0, buffer.Length)) > 0)
        {
            output.Write(buffer, 0, bytesReadCount);
        }
      }
      catch (Exception e)
      {
        LoggingFacilities.Log.LogException("GetFile()", e);
        throw;
      }
      finally
      {
        if (output != null) output.Close();
        if (input != null) input.Close();
        if (resp != null) resp.Close();
      }
      LoggingFacilities.Log.MessageLine("STATUS: Exit GetFile()");
    }
    /// <summary>
    /// Splits on both slash kinds and trims each part, so "a/ .. /b" is rejected; a null name is
    /// rejected outright.
    /// </summary>
    private static bool StaysInsideFolder(String relativePath)
    {
      if (relativePath == null)
        return false;
      foreach (String part in relativePath.Split('\\', '/'))
      {
        if (part.Trim() == "..")
          return false;
      }
      return true;
    }
  }
}
