/*
 * Starts and stops the remote-access program at VNC_SERVICE by launching it with command-line
 * switches through Process.Start. StartRemoteService and StopRemoteService turn an
 * InvalidOperationException into a false result. IsRemoteServiceActive only reports the VNCStatus
 * field.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Forms;
using System.IO;
using System.Threading;

namespace CompactFrameworkTransportManager
{
  internal class RemoteService
  {
    #region Fields
    private const int SERVICE_TIMEOUT = 10000;
    private const string VNC_SERVICE = @"C:\Program Files\TightVNC\WinVNC.exe";
    private bool VNCStatus;
    private System.Windows.Forms.Timer vpnActive = new System.Windows.Forms.Timer();
    #endregion

    #region Constructor
    public RemoteService()
    {
      VNCStatus = false;
      vpnActive.Tick += new System.EventHandler(SyncronizationTick);
    }
    #endregion

    #region Instance Methods
    public bool StartRemoteService()
    {
      try
      {
        // True here means both launches were issued, not that the program is confirmed running.
        bool status = StartService(VNC_SERVICE, SERVICE_TIMEOUT);
        return status;
      }
      catch (InvalidOperationException ex)
      {
        return false;
      }
    }

    public bool StopRemoteService()
    {
      try
      {
        StopService(VNC_SERVICE, SERVICE_TIMEOUT);
        // Reports true whenever no InvalidOperationException escapes, including when the
        // executable is absent.
        return true;
      }
      catch (InvalidOperationException ex)
      {
        return false;
      }
    }

    public bool IsRemoteServiceActive()
    {
      return VNCStatus;
    }

    /// <summary>
    /// Check the remote service status
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void SyncronizationTick(object sender, EventArgs e)
    {
      bool status = IsRemoteServiceActive();
    }

    #endregion

    #region Helper Methods
    public bool StartService(string serviceName, int timeoutMilliseconds)
    {
      string EncVar = "";
      if (EncVar != null)
      {
        if (EncVar.Contains("-"))
        {
            // Removes only the first hyphen, so "ab-cd-e" would become "abcd-e".
            EncVar = EncVar.Remove(EncVar.IndexOf('-'), 1);
        }
        //launch WinVNC
        if (File.Exists(serviceName))
        {
          string arguments = "-Password " + EncVar;
          System.Diagnostics.Process.Start(serviceName, arguments);
          // Pauses one second so the first invocation has time to act before the "-run" invocation
          // starts.
          System.Threading.Thread.Sleep(1000);
          arguments = "-run";
          System.Diagnostics.Process.Start(serviceName, arguments);
          return true;
        }
      }
      return false;
    }

    public void StopService(string serviceName, int timeoutMilliseconds)
    {
      if (File.Exists(serviceName))
      {
        // Stopping is a separate launch with "-kill"; if the executable is missing nothing happens
        // and no error is raised.
        System.Diagnostics.Process.Start(serviceName, "-kill");
      }
    }

    public bool IsServiceRunning(string serviceName)
    {
      return false;
    }
    #endregion
  }
}
