using System;
using System.IO;
using System.Net;
using CompactFrameworkHelperFunctions;
using LoggingFacilities;
using GalviVia;

namespace CompactFrameworkTransportManager 
{ 
    internal class SellelinFile { 
        private string _aDirectory; 
        private string _aName; 

        public 
        SellelinFile() { } 

        ~SellelinFile() { } 

        public 
        SellelinFile(string aDirectory, string aName) { 
            _aDirectory = aDirectory; 
            _aName = aName; 
        } 
        public 
        string Directory() { return _aDirectory; } 

        public 
        string Name() { return _aName; } 
    }
}

namespace RegistrationManager 
{ 
    public class DeviceRegistrator 
    { 
        /// <summary>
        /// The default server address is taken from the third entry of the site list, so that list
        /// must hold at least three entries when this class is created.
        /// </summary>
        private string _sBase = CompactFrameworkTransportManager.WirelessDNS.siteList[(int)CompactFrameworkTransportManager.WirelessDNS.siteIndex.WIRELESS_FILE_TRANSFER].address;

        public string   Base { get { return _sBase; } } 

        /// <summary>
        /// Wraps GetRegistrationIdThrows so that callers receive any failure as a return value
        /// instead of an exception. deviceId is replaced by the ID the server returns, and the out
        /// values stay empty on failure.
        /// </summary>
        public Exception GetRegistrationId(ref string deviceId, out string registrationKey, out string vpnPassword ) 
        { 
            registrationKey = ""; 
            vpnPassword = ""; 

            Exception except = null; 
            try { 
                // GetRegistrationIdThrows can return null, and reading DeviceId from it then
                // throws; that exception is returned like any other.
                RegDevPair regDevPair = GetRegistrationIdThrows(deviceId); 

                deviceId = regDevPair.DeviceId; 
                registrationKey = regDevPair.RegistrationKey; 
                vpnPassword = regDevPair.RegistrationPassword; 
            } catch (Exception ex) { 
                except = ex; 
            } 
            return except; 
        }

        /// <summary> 
        /// Sets the URL for the registration server.    
        /// </summary> 
        /// <param name="baseStr"> 
        /// New URL for the registration server.  If <code>null</code>, the current 
        /// URL is checked again. 
        /// </param> 
        public void  SetBaseThrows(string baseStr)
        {
            // Passing null checks the current address again; the stored address changes only when
            // the check passes.
            if (null == baseStr) 
            { 
                baseStr = _sBase; 
            } 

            WebResponse wr = null;
            try
            {
                String uri1 = baseStr + "/";
                WebRequest req1 = WebRequest.Create(uri1);
                wr = req1.GetResponse();
                String uri1Head = wr.Headers.Get("X-Sellelin-Server");
                // A server counts as valid only when its response to baseStr + "/" carries the
                // X-Sellelin-Server header.
                if (uri1Head == null)
                {
                    throw new Exception("Bad URI");
                }
                this._sBase = baseStr;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (wr != null) wr.Close();
            }
        }

        /// <summary> 
        /// Obtains the registration number for the specified device and returns a 
        /// pair that contains the registration and the device IDs as received 
        /// from the server. 
        /// </summary> 
        /// <param name="deviceId"> 
        /// Unique device ID. 
        /// </param> 
        /// <returns> 
        /// A pair object that has both the registration number and the device 
        /// number that were received from the server.  If nothing was read from 
        /// the server, <code>null</code> will be returned. 
        /// </returns> 
        public RegDevPair GetRegistrationIdThrows(string deviceId) 
        {
            WebResponse wr = null;
            StreamReader sr = null;
            string resp = null;
            try
            {
                string qs = "{0}/registration?deviceID={1}&platform={2}&version={3}";
                string uri = String.Format(qs, Base, deviceId, "Cruizer", GlobalInfo.cruizerVersion);

                Log.MessageLine("LOG: uri is," + uri);

                WebRequest req = WebRequest.Create(uri);
                wr = req.GetResponse();
                sr = new StreamReader(wr.GetResponseStream());
                resp = sr.ReadToEnd();
            }
            catch (Exception ex)
            {
                Log.MessageLine("ERROR: Exception caught GetRegistrationIdThrows:," + ex.Message);
                // Catch_Exception always throws, so after a failed request execution never reaches
                // the null check on resp.
                Catch_Exception(ex);
            }
            finally
            {
                if (sr != null) sr.Close();
                if (wr != null) wr.Close();
            }

            if (resp == null)
            {
                Log.MessageLine("Error: Nothing was read GetRegistrationIdThrows");
                return null;
            }

            Log.MessageLine("GetRegistrationId(): Response data received, length " + resp.Length + "\n");
            String CRLF = "\r\n";
            // The response is expected to be CRLF-separated lines in the order registration key,
            // device ID, VPN password. Blank lines are dropped, and lines after the third are
            // ignored.
            String[] parts = CF_HelperFunctions.CF_SplitString(resp, CRLF, true);
            if (parts.Length < 3)
            {
                Log.MessageLine("Bad registration: did not obtain all data");
                throw new Exception("Bad registration: did not obtain all data");
            }

            string regKey = parts[0];
            string devId = parts[1];
            string vpnPass = parts[2];

            // The password is masked so that it never reaches the log.
            Log.MessageLine("Returning Reg Code=" + regKey + ", Device Id=" + devId + ", VPN Password=****");

            return new RegDevPair(regKey, devId, vpnPass);
        }

        /// <summary>
        /// Always throws. When the failure is a WebException with a response, the response body
        /// becomes the message of the new exception, so that the server's error text reaches the
        /// caller; any other exception is rethrown.
        /// </summary>
        protected void Catch_Exception(Exception inEx) 
        { 
            WebResponse wr = null; 
            StreamReader sr = null; 

            WebException webEx = inEx as WebException; 

            if ((webEx == null) || (webEx.Response == null)) 
            { 
                throw inEx; 
            } 

            try 
            { 
                wr = webEx.Response; 
                sr = new StreamReader(wr.GetResponseStream()); 
                string msg = sr.ReadToEnd(); 
                throw new Exception(msg); 
            } 
            catch (Exception ex) 
            { 
                throw ex; 
            } 
            finally 
            { 
                if (wr != null) wr.Close(); 
                if (sr != null) sr.Close();
            } 
        }

    } 


    /// <summary> 
    /// Data structure holding the registration key, the device ID and the VPN password. 
    /// </summary> 
    public class RegDevPair 
    { 
        private string _sRegistration; 
        private string _sDevice; 
        private string _sPassword;

        /// <summary> 
        /// Returns the registration key. 
        /// </summary> 
        public string   RegistrationKey { get { return _sRegistration; } } 

        /// <summary> 
        /// Returns the device ID. 
        /// </summary> 
        public string   DeviceId { get { return _sDevice; } }

        /// <summary> 
        /// Returns the VPN password. 
        /// </summary> 
        public string RegistrationPassword { get { return _sPassword; } }

        /// <summary> 
        /// Creates a new 3-tuple with a key, a device ID and a password. 
        /// </summary> 
        /// <param name="registrationKey"> 
        /// Registration key parameter. 
        /// </param> 
        /// <param name="deviceId"> 
        /// Device ID parameter. 
        /// </param> 
        /// <param name="vpnPassword">
        /// VPN password parameter.
        /// </param>
        public RegDevPair(string registrationKey, string deviceId, string vpnPassword) 
        { 
            _sRegistration = registrationKey; 
            _sDevice = deviceId; 
            _sPassword = vpnPassword; 
        } 
    } 
} 
