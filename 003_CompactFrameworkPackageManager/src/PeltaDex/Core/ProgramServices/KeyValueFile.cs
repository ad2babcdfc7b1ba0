using System;
using System.IO;
using System.Collections;


namespace PeltaDex.Core.ProgramServices
{  
    /// <summary>
    /// Holds key=value pairs from a text file, sorted by key in a SortedList, with every value
    /// stored as a string.
    /// </summary>
    public class KeyValueFile
    {
        protected SortedList data;
        protected string filename;
        protected bool dataLoaded;
        protected DateTime fileWriteTime;

        public KeyValueFile()
        {
			Init();
        }

        public KeyValueFile(string filename)
        {
			Init();
			Load( filename );
        }

        /// <summary>
        /// The finalizer writes the data back to the last loaded file, so reading a file with this
        /// class also rewrites it, including any defaults the getters filled in. A file that was
        /// changed or deleted since it was loaded or saved here is left alone.
        /// </summary>
        ~KeyValueFile()
        {
			if(filename != null && File.GetLastWriteTime(filename) == fileWriteTime)
				Save();
        }

		protected virtual void Init()
		{
			data = new SortedList();
			dataLoaded = false;
			filename = null;
		}

		/// <summary>
		/// Returns true only when at least one pair was read; pairs held before are dropped. A
		/// missing or unreadable file gives false and no exception, but the file name is still
		/// kept for Save.
		/// </summary>
		public bool Load(string filename)
		{
			bool bret = false;

			bool fileEnd = false;
			StreamReader sr = null;
			string fileLine;

			this.filename = filename;
			data.Clear();
			fileWriteTime = File.GetLastWriteTime(filename);

			try
			{
				sr = new StreamReader(filename);

				while(!fileEnd)
				{
					fileLine = sr.ReadLine();
					if( fileLine != null )
					{
						// Only lines that start with a letter or digit are read, so lines starting
						// with '#', ';' or a space act as comments.
						if(fileLine.Length > 0 && Char.IsLetterOrDigit(fileLine, 0 ))
						{
							// only lines with a character or a digit start are considered
							// force it to have a '=' in it now
							if(fileLine.IndexOf("=", 0)!=-1)
							{
								// valid properties are only key "=" values
								string[] keyvalsplit = fileLine.Split(new Char[] { '=' } );

								// A line with more than one '=' splits into more than two parts
								// and is dropped whole. For example "a=b=c" gives three parts and
								// is skipped.
								if( keyvalsplit.Length == 2 )
								{
									string key = keyvalsplit[0].Trim();
									string val = keyvalsplit[1].Trim();
									SetString(key, val);
								}
							}
						}
					}
					else 
					{
						// no more lines to read
						fileEnd = true;
					}
				}

				if( data.Count > 0 )
					bret = true;
			}
			catch
			{
			}
			finally
			{
				// always close the file
				if( sr != null )
					sr.Close();
			}

			dataLoaded = bret;
			return bret;
		}

        /// <summary>
        /// Does nothing when no file name is set. Write errors are swallowed; the result is true
        /// only when every pair was written.
        /// </summary>
        public bool Save()
        {
            bool bret = false;
            StreamWriter sw = null;
			string valstr;

            try
            {
                if(filename != null)
                {
                    sw = new StreamWriter(filename);
                    // now write all the key values
                    foreach(string key in data.Keys)
                    {
                        valstr = (string)data[key];
                        sw.WriteLine(key+"="+valstr);
                    }
                    sw.Close();
                    fileWriteTime = File.GetLastWriteTime(filename);
                    bret = true;
                }
            }
            catch
            {

            }
            finally
            {
                if(sw != null)
                    sw.Close(); // always close the file
            }
            return bret;
        }

        public bool SaveAs(string filename)
        {
            this.filename = filename;
            return Save();
        }

        /// <summary>
        /// A missing key is added with the default value, so the default is saved on the next Save.
        /// If the default is null, the result is null and nothing is added.
        /// </summary>
        public virtual string GetString( string keyString, string defaultString) 
        {
            string str = null;

			if(data.ContainsKey(keyString))
				str = (string)data[keyString];
			
			if(str == null && defaultString != null)
			{
				str = defaultString;
				Set( keyString, str);
			}
            return str;
        }

        public virtual int GetInt( string keyString, int defaultValue) 
        {
            string str;
			int rint = defaultValue;

			str = GetString( keyString, defaultValue.ToString() );
			
			try{
				// str cannot be null here because the default's ToString is never null. A value
				// that does not parse is replaced in the data by the default.
				rint = Convert.ToInt32( str.Trim() );
			}
			catch
			{
				Set(keyString, rint);
			}

            return rint;
        }

        public virtual double GetDouble( string keyString, double defaultValue) 
        {
            string str;
			double rdouble = defaultValue;

			str = GetString( keyString, defaultValue.ToString() );
			
			try{
				rdouble = Convert.ToDouble( str.Trim() );
			}
			catch
			{
				Set(keyString, rdouble);
			}

            return rdouble;
        }

        public virtual bool GetBool( string keyString, bool defaultBool) 
        {
            string str;
			bool rbool = defaultBool;

			str = GetString( keyString, defaultBool.ToString() );
			// Case is ignored. Any text outside these ten words is overwritten with the default.
			switch(str.ToLower())
			{
				case "1" :
					rbool = true;
					break;
				case "y" :
					rbool = true;
					break;
				case "yes" :
					rbool = true;
					break;
				case "on":
					rbool = true;
					break;
				case "true":
					rbool = true;
					break;
				case "0":
					rbool = false;
					break;
				case "n":
					rbool = false;
					break;
				case "no":
					rbool = false;
					break;
				case "off":
					rbool = false;
					break;
				case "false":
					rbool = false;
					break;
				default:
					Set(keyString, rbool);
					break;
			}
			return rbool;
        }

		protected virtual bool Set( string keyString, Object valueItem)
		{
			// valueItem must not be null, because ToString on it would throw.
			string val = valueItem.ToString();

			// if it is already there replace it
			if(data.ContainsKey(keyString) )
			{
				data[keyString] = val;
			}
			else
			{
				// otherwise add it
				data.Add(keyString, val);
			}
			return true;
		}

		public virtual bool SetString(string keyString, string valueString)
		{
			// A null or empty key is ignored silently, and the result is still true.
			if( keyString != null && keyString != "" )
				Set( keyString, valueString );
			return true;
		}

		public virtual bool SetInt(string keyString, int valueInt)
		{
			return SetString( keyString, valueInt.ToString() );
		}

		public virtual bool SetBool(string keyString, bool valueBool)
		{
			return SetString( keyString, valueBool.ToString() );
		}

		public virtual bool SetDouble(string keyString, double valueDouble)
		{
			return SetString( keyString, valueDouble.ToString() );
		}

    }
}
