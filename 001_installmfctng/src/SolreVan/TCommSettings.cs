/*
 * Holds serial settings as public fields, by default port 1, 19200 baud, no parity, 8 data bits
 * and one stop bit. It saves and loads them as XML through XmlSerializer, which writes the public
 * fields. Loading reads with DTDs prohibited and no resolver, and any failure, including malformed
 * XML, returns null instead of throwing.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;

namespace SolreVan
{
    public class TCommSettings : ICommSettings
    {

        public static  int DefaultPort
        {
            get { return 1; }
        }


        public static int DefaultBaud
        {
            get { return 19200; }
        }

        public int port = DefaultPort;

        public int baudRate = DefaultBaud;

        public Parity parity = Parity.none;

        public int dataBits = 8;

        public StopBits stopBits = StopBits.one;
       

        public void SetStandard(int Port, int Baud)
        {
            dataBits = 8;
            stopBits = StopBits.one;
            parity = Parity.none;

            port = Port;
            baudRate = Baud;
        }

        //save/load as xml in a stream
        public void SaveAsXML(Stream s)
        {
            // GetType gives the runtime type, so a subclass is written with its own fields and
            // element name.
            XmlSerializer x = new XmlSerializer(GetType());
            x.Serialize(s, this);

        }

        public static TCommSettings LoadFromXML(Stream s)
        {
            //load factory method
            return (LoadFromXML(s, typeof(TCommSettings)));
        }

        /// <summary>
        /// Subclasses pass their own type here, and the result is cast back to TCommSettings.
        /// </summary>
        protected static TCommSettings LoadFromXML(Stream s, Type t)
        {
            XmlSerializer x = new XmlSerializer(t);
            try
            {
                XmlReaderSettings readerSettings = new XmlReaderSettings();
                readerSettings.DtdProcessing = DtdProcessing.Prohibit;
                readerSettings.XmlResolver = null;
                using (XmlReader reader = XmlReader.Create(s, readerSettings))
                {
                    return (TCommSettings)x.Deserialize(reader);
                }
            }
            catch
            {
                return null;
            }
        }


    }
}
