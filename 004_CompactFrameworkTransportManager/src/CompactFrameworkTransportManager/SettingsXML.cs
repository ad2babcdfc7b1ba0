/*
 * Keeps the settings in memory as nine fixed keys, each mapped to an ArrayList of strings, fills
 * them from the XML file at GlobalInfo.xmlFilePath when constructed, and writes them back with
 * SaveSettings. GetSettingsFile hands out one shared instance, so the file is read only when that
 * instance is first built and later edits to it are not seen. Each property exposes only the first
 * string in its key's list, and SaveSettings writes only that string, so a load followed by a save
 * keeps one value per key.
 */
using System;
using System.Collections;
using System.IO;
using System.Xml;
using GalviVia;
namespace CompactFrameworkTransportManager
{
	public partial class SettingsXML
	{

        /// <summary>
        /// Keys double as element names; ParseConfig ignores any element whose name is not already
        /// a key, so a new setting needs an entry here, a property and a line in SaveSettings.
        /// </summary>
        private Hashtable table;

        private static SettingsXML xml;

        public SettingsXML()
        {
            XmlTextReader readerXML = null;
            try
            {
                // The table is filled before the file is opened, so even when reading fails every
                // property finds its list and returns null instead of throwing.
                table = new Hashtable();
                table.Add("debug-mode", new ArrayList());
                table.Add("poll-time-min", new ArrayList());
                table.Add("device-id", new ArrayList());
                table.Add("registration-id", new ArrayList());
                table.Add("download-name", new ArrayList());
                table.Add("download-path", new ArrayList());
                table.Add("upload-name", new ArrayList());
                table.Add("upload-path", new ArrayList());
                table.Add("vpn-code", new ArrayList());
                try
                {
                    readerXML = new XmlTextReader(GlobalInfo.xmlFilePath);
                    // A file containing a DTD raises an XmlException, and with no resolver nothing
                    // external is fetched; such failures land in the outer catch, keeping any
                    // values read before them.
                    readerXML.DtdProcessing = DtdProcessing.Prohibit;
                    readerXML.XmlResolver = null;
                    ParseConfig(readerXML);
                }
                catch (FileNotFoundException)
                {
                    // A missing file is not an error: every list stays empty until values are set
                    // and saved.
                    readerXML = null;
                }
            }
            catch (Exception){}
            finally
            {
                if(readerXML != null) readerXML.Close();
            }
        }
 
        /// <summary>
        /// Creates the instance on the first call and returns that same one on every later call.
        /// </summary>
        public static SettingsXML GetSettingsFile()
        {
            if( xml == null){
                xml = new SettingsXML();
            }
            return xml;
        }

        public string DebugMode		{

            get { 
                // Returns the first collected string, or null when the file had no text for this
                // key or the value was cleared; the eight properties below follow the same pattern
                // with their own keys.
                ArrayList arrayList = (ArrayList)table["debug-mode"];
                if (arrayList.Count == 0)
                   return null;
	      
                return (string) arrayList[0] ;

            }
            // Setting replaces every stored value; null or an empty string leaves the list empty,
            // so the getter returns null and SaveSettings omits the element.
            set {                 
                ((ArrayList)table["debug-mode"]).Clear();
                if (value == null || value.Length == 0) return;
                ((ArrayList)table["debug-mode"]).Insert(0, value);		}
        }

        public string PollTime		{
            get { 
                ArrayList arrayList = (ArrayList)table["poll-time-min"];
                if (arrayList.Count == 0)
                    return null;
	      
                return (string) arrayList[0] ;

            }
            set {                 
                ((ArrayList)table["poll-time-min"]).Clear();
                if (value == null || value.Length == 0) return;
                ((ArrayList)table["poll-time-min"]).Insert(0, value);		}
        }

        public string DeviceID		{
            get { 
                ArrayList arrayList = (ArrayList)table["device-id"];
                if (arrayList.Count == 0)
                    return null;
	      
                return (string) arrayList[0] ;

            }
            set {                 
                ((ArrayList)table["device-id"]).Clear();
                if (value == null || value.Length == 0) return;
                ((ArrayList)table["device-id"]).Insert(0, value);		}
        }


		public string RegistrationID		{
            get { 
                ArrayList arrayList = (ArrayList)table["registration-id"];
                if (arrayList.Count == 0)
                    return null;
	      
                return (string) arrayList[0] ;

            }
            set {                 
                ((ArrayList)table["registration-id"]).Clear();
                if (value == null || value.Length == 0) return;
                ((ArrayList)table["registration-id"]).Insert(0, value);		}
		}

		public string DownloadName		{
            get { 
                ArrayList arrayList = (ArrayList)table["download-name"];
                if (arrayList.Count == 0)
                    return null;
	      
                return (string) arrayList[0] ;

            }
            set {                 
                ((ArrayList)table["download-name"]).Clear();
                if (value == null || value.Length == 0) return;
                ((ArrayList)table["download-name"]).Insert(0, value);		}

		}

		public string DownloadPath		{
            get { 
                ArrayList arrayList = (ArrayList)table["download-path"];
                if (arrayList.Count == 0)
                    return null;
	      
                return (string) arrayList[0] ;

            }
            set {                 
                ((ArrayList)table["download-path"]).Clear();
                if (value == null || value.Length == 0) return;
                ((ArrayList)table["download-path"]).Insert(0, value);		}
		}

		public string UploadName		{
            get { 
                ArrayList arrayList = (ArrayList)table["upload-name"];
                if (arrayList.Count == 0)
                    return null;
	      
                return (string) arrayList[0] ;

            }
            set {                 
                ((ArrayList)table["upload-name"]).Clear();
                if (value == null || value.Length == 0) return;
                ((ArrayList)table["upload-name"]).Insert(0, value);		}
		}


		public string UploadPath		{
            get { 
                ArrayList arrayList = (ArrayList)table["upload-path"];
                if (arrayList.Count == 0)
                    return null;
	      
                return (string) arrayList[0] ;

            }
            set {                 
                ((ArrayList)table["upload-path"]).Clear();
                if (value == null || value.Length == 0) return;
                ((ArrayList)table["upload-path"]).Insert(0, value);		}
		}

        public string VPNCode
        {
            get
            {
                ArrayList arrayList = (ArrayList)table["vpn-code"];
                if (arrayList.Count == 0)
                    return null;

                return (string)arrayList[0];

            }
            set
            {
                ((ArrayList)table["vpn-code"]).Clear();
                if (value == null || value.Length == 0) return;
                ((ArrayList)table["vpn-code"]).Insert(0, value);
            }
        }

        public void SaveSettings()
        {
            // Append is false, so the file is overwritten; no XML declaration is written, and I/O
            // errors reach the caller.
            XmlTextWriter writerXML = new XmlTextWriter(
                new StreamWriter(GlobalInfo.xmlFilePath, false));

            writerXML.Formatting = Formatting.Indented;
            writerXML.WriteStartElement("settings");

            // Elements come in this fixed order and only for keys with a value, e.g. a cleared
            // DeviceID gives a settings element with no device-id child.
            if (((ArrayList)table["debug-mode"]).Count != 0)
                writerXML.WriteElementString("debug-mode", (string)(((ArrayList)table["debug-mode"])[0]));

            if (((ArrayList)table["poll-time-min"]).Count != 0)
                writerXML.WriteElementString("poll-time-min", (string)(((ArrayList)table["poll-time-min"])[0]));

            if (((ArrayList)table["device-id"]).Count != 0)
                writerXML.WriteElementString("device-id", (string)(((ArrayList)table["device-id"])[0]));

            if (((ArrayList)table["registration-id"]).Count != 0)
                writerXML.WriteElementString("registration-id", (string)(((ArrayList)table["registration-id"])[0]));

            if (((ArrayList)table["download-name"]).Count != 0)
                writerXML.WriteElementString("download-name", (string)(((ArrayList)table["download-name"])[0]));

            if (((ArrayList)table["download-path"]).Count != 0)
                writerXML.WriteElementString("download-path", (string)(((ArrayList)table["download-path"])[0]));

            if (((ArrayList)table["upload-name"]).Count != 0)
                writerXML.WriteElementString("upload-name", (string)(((ArrayList)table["upload-name"])[0]));

            if (((ArrayList)table["upload-path"]).Count != 0)
                writerXML.WriteElementString("upload-path", (string)(((ArrayList)table["upload-path"])[0]));

            if (((ArrayList)table["vpn-code"]).Count != 0)
                writerXML.WriteElementString("vpn-code", (string)(((ArrayList)table["vpn-code"])[0]));


            writerXML.WriteEndElement();
            writerXML.Flush();
            writerXML.Close();
        }

        private void ParseConfig(XmlTextReader reader)
        {
            // Key elements match at any depth, not only under settings; a key appearing twice
            // collects both texts, and the getter returns the first.
            while (reader.Read())
            {
                XmlNodeType nType = reader.NodeType;

                //Look for an element node containing our key:
                if (nType == XmlNodeType.Element
                    && table.ContainsKey(reader.Name))
                {
                    //Copy all elements to the hashtable:
                    ReadValue(reader, (ArrayList)table[reader.Name], reader.Name);
                }
            }
        }

        private void ReadValue(
            XmlTextReader reader,
            ArrayList list,
            string tag)
        {
            // Collects every text node up to the matching end tag. A nested element with the same
            // name ends the read early. An empty element has no end tag and adds nothing.
            if (reader.IsEmptyElement) return;
            while (reader.Read())
            {
                switch (reader.NodeType)
                {
                    case XmlNodeType.Text:
                        // Only Text nodes are kept; CDATA, whitespace and comments are skipped,
                        // and text split by a comment, as in a<!--x-->b, becomes two entries, "a"
                        // and "b".
                        list.Add(reader.Value);
                        break;
                    case XmlNodeType.EndElement:
                        // return when EndElement is the
                        // same as the starting element:
                        if (tag == reader.Name)
                        {
                            return;
                        }
                        break;
                }
            }
        }
	}
}
