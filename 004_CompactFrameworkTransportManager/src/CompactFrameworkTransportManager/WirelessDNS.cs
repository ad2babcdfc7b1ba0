/*
 * Builds, on construction, the shared table of named site addresses that other code, such as
 * ConnectionManager.IsConnected, reads by siteIndex through the static siteList. The constructor
 * looks for WirelessDNS.xml in the Wireless folder under the platform's mailbox root; if it is
 * missing, one is first written from the three built-in arrays, then parsed. The name, address and
 * status arrays are parallel, and their order, siteCount and the siteIndex values must stay in
 * step, because entries are stored by their position in the file.
 */
using System.Xml;
using System.IO;
using GalviVia;

namespace CompactFrameworkTransportManager
{
    class WirelessDNS
    {
        public enum siteIndex
        {
            WIRELESS_VPN_SERVER = 0,
            WIRELESS_REMOTE_SERVICE,
            WIRELESS_FILE_TRANSFER,
            WIRELESS_SYSTEM_STATUS,
            WIRELESS_ICMP_STATUS,
            WIRELESS_ZEDX_HOME,
            WIRELESS_SMARTFARM_HOME,
            WIRELESS_SITE_INFO,
            WIRELESS_GOOGLE_HOME,
        }

        public string wirelessDNSXMLpath = null;
        public string[] siteName = {
                                       "WIRELESS_VPN_SERVER", 
                                       "WIRELESS_REMOTE_SERVICE", 
                                       "WIRELESS_FILE_TRANSFER", 
                                       "WIRELESS_SYSTEM_STATUS", 
                                       "WIRELESS_ICMP_STATUS", 
                                       "WIRELESS_ZEDX_HOME", 
                                       "WIRELESS_SMARTFARM_HOME", 
                                       "WIRELESS_SITE_INFO",
                                       "WIRELESS_GOOGLE_HOME" };

        public string[] siteAddress = {
                                         "http://p00001.fieldserver.example",
                                         "http://p00002.fieldserver.example",
                                         "http://p00003.fieldserver.example",
                                         "http://p00004.fieldserver.example",
                                         "http://p00005.fieldserver.example",
                                         "http://p00011.fieldserver.example",
                                         "http://p00011.fieldserver.example",
                                         "http://p00004.fieldserver.example/default.aspx?deviceID=",
                                         "www.google.com"};

        public string[] siteStatus = { "T", "T", "T", "T", "T", "T", "T", "T", "T" };
        /// <summary>
        /// Sizes siteList and the default file, and equals the length of each of the three arrays.
        /// </summary>
        public int siteCount = 9;
        /// <summary>
        /// Static, so every instance fills the same array; it is allocated once and later
        /// constructions overwrite its entries in place.
        /// </summary>
        public static CompactFrameworkTransportManager.WirelessDNSName[] siteList = null;

        public WirelessDNS()
        {
            int platformID = GlobalInfo.GetPlatformID();
            // For platform 0 this gives D:\Viper\Wireless\WirelessDNS.xml; with no platform
            // detected GetPlatformID returns 3 and the root is c:\temp.
            wirelessDNSXMLpath = GlobalInfo.MailboxRoot[platformID] + "\\Wireless\\WirelessDNS.xml";

            if (File.Exists(wirelessDNSXMLpath))
            {
                ReadXMLFile();
            }
            else
            {
                // The new file is read straight back, so siteList is always filled through the
                // same parsing path.
                CreateXMLFile();
                ReadXMLFile();
            }
        }

        private void CreateXMLFile()
        {
            if (siteList == null)
            {
                siteList = new CompactFrameworkTransportManager.WirelessDNSName[siteCount];
            }

            // StreamWriter does not create folders, so the Wireless folder must already exist.
            XmlTextWriter xmlWriter = new XmlTextWriter(new StreamWriter(wirelessDNSXMLpath, false));
            xmlWriter.Formatting = Formatting.Indented;
            xmlWriter.WriteStartElement("WirelessDNSNames");

            for (int i = 0; i < siteCount; i++)
            {
                xmlWriter.WriteStartElement("site");
                xmlWriter.WriteElementString("name", siteName[i]);
                xmlWriter.WriteElementString("address", siteAddress[i]);
                xmlWriter.WriteElementString("status", siteStatus[i]);
                xmlWriter.WriteEndElement();
            }

            xmlWriter.WriteEndElement();
            xmlWriter.Flush();
            xmlWriter.Close();
        }

        private void ReadXMLFile()
        {
            if (siteList == null)
            {
                siteList = new CompactFrameworkTransportManager.WirelessDNSName[siteCount];
            }

            // Declare a parser object and a doc object.
            XmlTextReader parser = null;

            // Instantiate a parser and load the file.
            parser = new XmlTextReader(wirelessDNSXMLpath);
            parser.XmlResolver = null;

            // Make sure configuration file is there and is valid.
            try
            {
                // Move to the content.
                parser.MoveToContent();
            }
            catch
            {
                parser.Close();
                parser = null;
                return;
            }

            // The first site element raises this to 0; a name, address or status element before
            // any site, or more than siteCount sites, indexes outside the array and the exception
            // leaves the constructor.
            int index = -1; // Always starts out index to int = 0
            while (parser.Read())
            {
                XmlNodeType nType = parser.NodeType;

                if (nType == XmlNodeType.Element)
                {
                    if (parser.Name == "site")
                    {
                        index++;
                        siteList[index] = new CompactFrameworkTransportManager.WirelessDNSName();
                    }

                    // A separate if rather than else, since the site element has none of these
                    // names and only creates the entry.
                    if (parser.Name == "name")
                    {
                        siteList[index].name = ReadNodeValue(parser, parser.Name);
                    }
                    else if (parser.Name == "address")
                    {
                        siteList[index].address = ReadNodeValue(parser, parser.Name);
                    }
                    else if (parser.Name == "status")
                    {
                        siteList[index].status = ReadNodeValue(parser, parser.Name);
                    }
                }
            }

            // cleanup!
            parser.Close();
            parser = null;
        }

        private string ReadNodeValue(XmlTextReader reader, string tag)
        {
            string value = string.Empty;

            // Keeps the last text before the matching end tag and resets to null on any other
            // node, so <name></name> gives an empty string and <address>x<!--c--></address> gives
            // null.
            while (reader.Read())
            {
                switch (reader.NodeType)
                {
                    case XmlNodeType.Text:
                        value = reader.Value;
                        break;
                    case XmlNodeType.EndElement:
                        if (tag == reader.Name)
                            return value;
                        break;
                    default:
                        value = null;
                        break;
                }
            }

            // we should never arrive here...
            return value;
        }
    }

    /// <summary>
    /// Holds one parsed site; a field whose element is absent from the file stays null.
    /// </summary>
    class WirelessDNSName
    {
        public string name;
        public string address;
        public string status;
    }
}
