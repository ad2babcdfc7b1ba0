using System;
using System.IO;
using System.Xml.Schema;
using System.Xml.Serialization;

using CompactFrameworkTransportManager;

using GalviVia;


namespace CompactFrameworkTransportManager
{
    /// <summary>
    /// Saves to, loads from the settings XML file.
    /// </summary>
    public partial class SettingsXML
    {
        #region Private Members

        /// <summary>
        /// What our object will be stored in.
        /// </summary>
        private XmlSerializer serializer;

        #endregion

        #region Constructor

        public SettingsXML()
        {
            // Seed the serializer with the type we'll be using.
            try
            { 
                this.serializer = new XmlSerializer(typeof(Serializable));
            }
            catch (Exception e)
            {
                System.Console.WriteLine(e.Message);
            }
        }

        #endregion

        #region Public Methods
        /// <summary>
        /// Allows us to write out to an XML file
        /// </summary>
        /// <param name="value">The object to store, serializable.</param>
        /// <param name="filePath">The file to write to.</param>
        public void WriteXML(Serializable value, string filePath)
        {
            lock (this)
            {
                FileStream fs = null;
                try
                {
                    // FileMode.Create truncates an existing file, so a failed serialization leaves
                    // the settings file empty or partial, and the error goes to the caller.
                    fs = new FileStream(filePath, FileMode.Create);
                    StreamWriter sw = new StreamWriter(fs);

                    // Stream out the XML.
                    this.serializer.Serialize(sw, value);
                    sw.Flush();
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine(ex.Message);
                    throw;
                }
                finally
                {
                    if (fs != null) fs.Close();
                }
            }
        }

        /// <summary>
        /// Allows us to read from our XML settings file.
        /// </summary>
        /// <param name="filePath">The file to read from.</param>
        /// <returns>An object containg our settings.</returns>
        public Serializable ReadXML(string filePath)
        {
            lock (this)
            {
                FileStream fs = null;
                //Read xml settings
                try
                {
                    fs = new FileStream(filePath, FileMode.Open);
                }
                catch (FileNotFoundException)
                {
                    LoggingFacilities.Log.MessageLine("File not found :  " + filePath);
                    return null;
                }
                catch (Exception e)
                {
                    // Log
                    System.Console.WriteLine(e.Message);
                    LoggingFacilities.Log.MessageLine("SettingsXML::Error : " + e.Message);
                    return null;
                }

                // Declare an object variable of the type to be deserialized.
                Serializable settings = null;
                // Use the Deserialize method to restore the object's state.
                try
                {
                    settings = (Serializable)this.serializer.Deserialize(fs);
                }
                catch (Exception e)
                {
                    // Log
                    System.Console.WriteLine(e.Message);
                    LoggingFacilities.Log.MessageLine("SettingsXML::Error : " + e.Message);
                }
                finally
                {
                    fs.Close();
                }

                // Return our object packed full of juicy settings.
                return settings;
            }
        }

        #endregion
    }
}
