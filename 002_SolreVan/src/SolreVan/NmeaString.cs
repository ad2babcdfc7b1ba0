/*
 * Reads one NMEA sentence and gives typed access to its fields: Load trims and splits the line and
 * decides whether it is valid, and the getters read fields by their index from that split. Load
 * must run before any getter, which reads the fields array from the last call. Checksums are XORs
 * of the characters between '$' and '*', compared with the two hex digits after '*'. The static
 * methods go the other way, formatting a time, latitude and longitude into NMEA text for building
 * outgoing sentences.
 */
using System;
using System.Text;

namespace SolreVan
{
	/// <summary>
	/// Supports parsing NMEA messages into seperate fields.
	/// </summary>
	public class NmeaString
	{
		//
		// Public Constants Section
		//
		public const char NMEA_START_CHAR  = '$';
		public const char NMEA_CHKSUM_CHAR = '*';
		/// <summary>
		/// Splitting on both characters puts the header, with its '$', in field 0 and the checksum
		/// digits in the last field: "$GPZDA,1,2*4A" gives "$GPZDA", "1", "2" and "4A".
		/// </summary>
		public const string NMEA_DELIMITERS  = ",*";

		//
		// Public Type Section
		//
		public enum TalkerType
		{
			Unknown = 0,
			Proprietary,
			GPS
		};

		//
		// Public "Variable" Section
		//
		public string		data;				//The NMEA address string
		public char[]		delimiters;			// Array with NMEA delimiter characters
		/// <summary>
		/// Includes the header and checksum fields, and is set to zero whenever Load rejects a
		/// line.
		/// </summary>
		public int			numberOfFields;		// number of delineated fields in NMEA address
		public bool			requireChecksum;	// true to require a valid checksum
		public bool			checksumDetected;	// true if checksum was found
		public bool			valid;				// Returns True if the NMEA data is a valid, complete NMEA message.
		public int			calculatedChecksum;	// Calculated checksum for the input data
		public int			receivedChecksum;	//Checksum as read from input data

		//
		// Private Variable Section
		//
		private string[]	fields;


	#region Properties
		public bool RequireChecksum { get { return requireChecksum; } set { requireChecksum = value; } }
	#endregion	//Properties

	#region Constructors
		public NmeaString()
		{
			delimiters		= NMEA_DELIMITERS.ToCharArray();
			requireChecksum = false;
			calculatedChecksum = 0;
			receivedChecksum = 0;
			checksumDetected = false;
			valid = false;
		}
	#endregion	//Constructors

	#region Public Methods
		/// <summary>
		/// Returns the field count, or 0 when the line is rejected: one that is too short, lacks a
		/// leading '$', has a wrong checksum, or has none while RequireChecksum is set.
		/// </summary>
		public int Load( string nmeaLine)
		{
			data = nmeaLine.Trim();
			valid = false;

			if (data.Length > 1)
			{
				if (data[0] == '$')
				{
					fields = data.Split(delimiters);
					numberOfFields = fields.Length;
					// VerifyChecksum runs first because it sets checksumDetected, which this test
					// and the branch below both read.
					if (VerifyChecksum() || !checksumDetected)
					{
						if (checksumDetected)
						{
							valid = true;
						}
						else
						{
							if (!RequireChecksum)
							{
								valid = true;
							}
							else
							{
								valid = false;
							}
						}
					}
					else
					{
						valid = false;
					}
				}
			}

			// Zeroing the count makes every later getter throw rather than read fields left by an
			// earlier line.
			if (!valid)
			{
				numberOfFields = 0;
			}

			return(numberOfFields);

		}

		/// <summary>
		/// An index past the last field throws, through GetFieldString, rather than counting as
		/// null.
		/// </summary>
		public bool FieldIsNull( int fieldNumber)
		{
			bool returnValue = false;
			string  data = GetFieldString(fieldNumber);
			if (data == "")
			{
				returnValue = true;
			}

			return(returnValue);
		}

		public string GetFieldString( int fieldNumber)
		{
			string returnValue = "";
			if (fieldNumber < numberOfFields)
			{
				returnValue = fields[fieldNumber];
			}
			else
			{
				throw new Exception("NmeaString.GetField: Invalid field number");
			}

			return(returnValue);
		}

		/// <summary>
		/// Goes through a double and rounds, so "12.6" gives 13 and an empty field gives 0.
		/// </summary>
		public int GetFieldInterger( int fieldNumber)
		{
			int returnVal = 0;

			double Data = GetFieldDouble( fieldNumber);

			returnVal = (int) System.Math.Round(Data);

			return(returnVal);
		}

		public float GetFieldSingle( int fieldNumber)
		{
			float returnVal = 0.0F;
			double Data = GetFieldDouble( fieldNumber);
			returnVal = (float) Data;

			return(returnVal);
		}

		public double GetFieldDouble( int fieldNumber)
		{
			string data;
			double returnValue = 0.0;
			data = GetFieldString(fieldNumber);
			if (data != "")
			{
				// The invariant culture keeps '.' as the decimal point whatever the machine's
				// locale.
				returnValue = Convert.ToDouble(GetFieldString(fieldNumber), System.Globalization.CultureInfo.InvariantCulture);
			}

			return(returnValue);
		}


		//
		// Functions to Return Higher Level Information
		//
		public string GetHeader()
		{
			return(GetFieldString(0));
		}

		public TalkerType GetTalkerType()
		{
			string header = GetHeader();
			TalkerType returnValue = TalkerType.Unknown;
			// A header starting "$GP" does not start with "$P", so the two tests never both match.
			if (header.StartsWith("$P"))
			{
				returnValue = TalkerType.Proprietary;
			}
			if (header.StartsWith("$GP"))
			{
				returnValue = TalkerType.GPS;
			}

			return(returnValue);
		}

		public string GetMessageTypeName()
		{
			string returnValue = "Unknown";
			TalkerType talker = GetTalkerType();
				
			if ((talker != TalkerType.Proprietary) && (talker != TalkerType.Unknown))
			{
				string header = GetHeader();
				if (header.Length > 5)
				{
					// Characters 3 to 5 of the header are the sentence type, as in "ZDA" from
					// "$GPZDA".
					returnValue = header.Substring(3,3);
				}
			}

			if (talker == TalkerType.Proprietary)
			{
				returnValue = TalkerType.Proprietary.ToString();
			}

			return(returnValue);
		}


		/// <summary>
		/// Extracts the latitude from the specified field.
		/// </summary>
		/// <param name="fieldNumber">0 based index of the field</param>
		/// <returns>Latitude in units of radians.</returns>
		public double GetFieldLatitude( int fieldNumber)
		{
			string fieldValue;
			string directionValue;
			int		degreesInt;
			double	minutes;
			double	returnValue = 0.0;

			fieldValue = GetFieldString(fieldNumber);
			if (fieldValue != "")
			{
				degreesInt = Convert.ToInt32(fieldValue.Substring(0,2));
				minutes = Convert.ToDouble(fieldValue.Substring(2), System.Globalization.CultureInfo.InvariantCulture);
				// The field is ddmm.mmm: "4807.038" gives 48 + 7.038 / 60 = 48.1173 degrees before
				// the hemisphere sign and the change to radians.
				returnValue = degreesInt + (minutes / 60.0);
				directionValue = GetFieldString(fieldNumber + 1);
				// Any hemisphere letter other than 'N' makes the value negative.
				if (directionValue[0] != 'N')
				{
					returnValue = -returnValue;
				}
				returnValue = returnValue * Math.D2R;
			}
			
			return(returnValue);
		}
		public double GetFieldLongitude( int fieldNumber)
		{
			string fieldValue;
			string directionValue;
			int		degreesInt;
			double	minutes;
			double	returnValue = 0.0;

			fieldValue = GetFieldString(fieldNumber);
			if (fieldValue != "")
			{
				// Longitude has three degree digits, dddmm.mmm, so "01131.000","E" gives 11 + 31 /
				// 60 = 11.5167 degrees.
				degreesInt = Convert.ToInt32(fieldValue.Substring(0,3));
				minutes = Convert.ToDouble(fieldValue.Substring(3), System.Globalization.CultureInfo.InvariantCulture);
				returnValue = degreesInt + (minutes / 60.0);
				directionValue = GetFieldString(fieldNumber + 1);
				if (directionValue[0] != 'E')
				{
					returnValue = -returnValue;
				}
				returnValue = returnValue * Math.D2R;
			}
			
			return(returnValue);

		}

		/// <summary>
		/// Takes hhmmss with an optional fraction; the date parts come from defaultTime, which is
		/// also returned unchanged when the field is empty.
		/// </summary>
		public DateTime GetFieldTime( int fieldNumber, DateTime defaultTime)
		{
			DateTime returnValue = defaultTime;
			string fieldValue = GetFieldString(fieldNumber);
			if (fieldValue != "")
			{
				int hour	= Convert.ToInt32(fieldValue.Substring(0,2));
				int minute	= Convert.ToInt32(fieldValue.Substring(2,2));
				int second	= Convert.ToInt32(fieldValue.Substring(4,2));
				int millisecond = 0;
				// Any text after the six digits is read as seconds: ".25" becomes 0.25 / 0.001 =
				// 250 milliseconds, while a lone "." is ignored.
				if (fieldValue.Length > 7)
				{
					decimal tmp = Convert.ToDecimal(fieldValue.Substring(6), System.Globalization.CultureInfo.InvariantCulture);
					millisecond = (int) (tmp / 0.001m);
				}
				returnValue = new DateTime(defaultTime.Year,defaultTime.Month,defaultTime.Day,hour,minute,second,millisecond);
			}

			return(returnValue);
		}

		public DateTime GetFieldTime( int fieldNumber)
		{
			// The date parts come from the local clock at the time of the call.
			DateTime defaultTime = DateTime.Now;
			return(GetFieldTime(fieldNumber,defaultTime));
		}


	#endregion	//Public Methods

	#region Internal Methods
		private bool VerifyChecksum()
		{
			valid = false;
			calculatedChecksum = 0;
			receivedChecksum = 0;
			checksumDetected = false;
			// A checksum is only recognised as '*' followed by exactly two characters at the end
			// of the trimmed line.
			if ((data.Length > 3) && (data[data.Length - 3] == '*'))
			{
				checksumDetected = true;
				// Starts at index 1 to leave out the '$' and stops before the '*'.
				for(int i = 1; i < data.Length - 3; i++)
				{
					calculatedChecksum = calculatedChecksum ^ data[i];
				}

				try
				{ 
					receivedChecksum = Convert.ToInt32(fields[numberOfFields - 1],16);
				}
				catch
				{
					// -1 can never equal an XOR of non-negative character codes, so hex digits
					// that cannot be parsed fail the check.
					receivedChecksum = -1;
				}
				if (receivedChecksum == calculatedChecksum)
					valid = true;
			}

			return(valid);
		}
		
		public override string ToString()
		{
			string rs = "NmeaString Dump\r\n";
			rs += string.Format(" {0}\r\n",data);
			rs += string.Format(" Valid:            {0}\r\n",valid);
			rs += string.Format(" Checksum Present: {0}\r\n",checksumDetected);
			if (valid)
			{
				rs += string.Format(" Message Header:   {0}\r\n",GetHeader());
				rs += string.Format(" Number of fields: {0}\r\n",numberOfFields);
			}
			return(rs);
		}
		#endregion	//Internal Methods

	#region Static Methods
		/// <summary>
		/// 12:34:56.78 gives "123456.78".
		/// </summary>
		public static string TimeString( DateTime time)
		{
			return(string.Format("{0:HHmmss.ff}",time));
		}

		public static string LatitudeString( double latitude)
		{
			string direction = "N";
			System.Text.StringBuilder degreesMinutes = new System.Text.StringBuilder();
			if (latitude < 0.0)
			{
				direction = "S";
				latitude = -latitude;
			}

			// An empty culture name gives the invariant culture, so '.' is the decimal point in
			// the output.
			System.Globalization.CultureInfo InvComp = new System.Globalization.CultureInfo("");

			double degrees = latitude / Math.D2R;
			// Degrees are padded to two digits, so 48.1173 degrees gives "4807.038000,N".
			degreesMinutes.AppendFormat(InvComp,"{0:0#}",(int)degrees);
			double minutes = (degrees - (int)degrees) * 60;
			degreesMinutes.AppendFormat(InvComp,"{0:0#.000000}",minutes);

			return(string.Format("{0},{1}",degreesMinutes.ToString(),direction));
		}

		public static string LongitudeString( double longitude)
		{
			string direction = "E";
			System.Text.StringBuilder degreesMinutes = new System.Text.StringBuilder();
			if (longitude < 0.0)
			{
				direction = "W";
				longitude = -longitude;
			}

			System.Globalization.CultureInfo InvComp = new System.Globalization.CultureInfo("");

			double degrees = longitude / Math.D2R;
			// Longitude degrees are padded to three digits, as in "01131.000000,E".
			degreesMinutes.AppendFormat(InvComp,"{0:00#}",(int)degrees);
			double minutes = (degrees - (int)degrees) * 60;
			degreesMinutes.AppendFormat(InvComp,"{0:0#.000000}",minutes);

			return(string.Format("{0},{1}",degreesMinutes.ToString(),direction));
		}
		#endregion
	}
}
