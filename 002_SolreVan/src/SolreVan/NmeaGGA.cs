/*
 * Holds one GGA fix sentence: DecodeFields fills the protected fields from a parsed NmeaString,
 * Encode writes them back out as a comma-separated $GPGGA line, and ToString gives a readable
 * dump. Init sets the message type and the minimum field count. It also sets the first-message
 * flag, which DecodeFields uses to compare each decoded time with the previous one and carry it
 * past midnight. Latitude and longitude are kept in radians, per the field docs, and only ToString
 * shows them in degrees. IsDGPSMode sorts fix modes into differential and non-differential, and
 * IsDiffernetial applies that test to the stored mode.
 */
using System;

namespace SolreVan
{
    /// <summary>
    ///  Nmea GGA message
    /// </summary>
    /// Fix information
    public class NmeaGGA : NmeaMessage
    {
        #region GGAMode enumeration
        /// <summary>
        /// GPS Fix Mode
        /// </summary>
        public enum GGAMode
        {
            /// <summary>
            /// The values must match the integer fix-quality field of the sentence, because
            /// DecodeFields casts that integer straight to this enum and Encode writes (int)mode
            /// back.
            /// </summary>
            NoFix = 0,              
		    NonDifferential = 1,
		    Differential = 2,
		    ValidPPSMode = 3,
		    RTKInteger = 4,
		    RTKFloat = 5,
		    DeadReckon = 6,
		    Manual = 7,
		    Simulator = 8,
		    NovAtelWAAS = 9,
        };
        #endregion

        #region Class variables

        /// <summary>        
        /// First message received
        /// </summary>
        protected bool firstMessage;

        /// <summary>
        /// Prior time
        /// </summary>
        protected DateTime oldTime;

		/// <summary>
		/// Current time
		/// </summary>
		protected DateTime time;

		/// <summary>
		/// Latitude radians
		/// </summary>
		protected double latitude;

		/// <summary>
		/// Longitude radian
		/// </summary>
		protected double longitude;

		/// <summary>
		/// Fix mode
		/// </summary>
        protected GGAMode mode;

		/// <summary>
		/// Number of satellites
		/// </summary>
		protected int numberOfSatellites;

		/// <summary>
		/// Horizontal dilution of precision
		/// </summary>
		protected double hDop;

		/// <summary>
		/// Altitude
		/// </summary>
		protected double altitude;

		/// <summary>
		/// Height above ellipsoid
		/// </summary>
		protected double geodialSeparation;

		/// <summary>
		/// Age of differential corrections
		/// </summary>
		protected int ageOfDifferentialCorrections;

        /// <summary>
        /// The reference station ID is read as raw text from the last decoded field and written
        /// back unchanged as the last field of Encode.
        /// </summary>
        protected string differentialReferenceStationID;

        #endregion

        #region Constructor

        /// <summary>
        /// Constructor
        /// </summary>
        public NmeaGGA () : base () {Init(); }

        /// <summary>
        /// Constructor with decodeExceptions option
        /// </summary>
        public NmeaGGA(DecodeExceptionsOption decodeExceptionsOption) : base(decodeExceptionsOption) { }
        
        #endregion

        #region Implementation

        /// <summary>
        /// Initialize variables
        /// </summary>
        protected override void Init()
        {
            // Runs from the parameterless constructor.
            base.Init();
			type = "$GPGGA";
            // DecodeFields advances through 14 fields, counting the skipped hemisphere and unit
            // slots; with the type field that makes 15.
            minimumNumberOfFields = 15;
            // Starts at the current UTC time, so the first DecodeFields call has a prior value to
            // pass into GetFieldTime.
            time = DateTime.UtcNow;
            // Makes the first decode skip the midnight check, since oldTime has no previous value
            // to compare against yet.
            firstMessage = true;
        }


        #region Protected methods
        /// <summary>
        /// Decode the message strings
        /// </summary>
        /// <param name="nmeaString">Message string class</param>
        /// <returns></returns>
        protected override bool DecodeFields(NmeaString nmeaString)
        {
            // Fields are read in sentence order, and each read post-increments fieldNumber. The
            // bare increments skip the hemisphere and unit-letter fields, so this sequence has to
            // match the GGA layout exactly or every later field shifts.
            time = nmeaString.GetFieldTime(fieldNumber++, time);
            latitude = nmeaString.GetFieldLatitude(fieldNumber++);
            fieldNumber++;
            longitude = nmeaString.GetFieldLongitude(fieldNumber++);
            fieldNumber++;
            // The cast has no range check, so an unlisted integer gives a GGAMode outside the
            // named values, which IsDGPSMode then reports as non-differential.
            mode = (GGAMode) nmeaString.GetFieldInterger(fieldNumber++);
            numberOfSatellites = nmeaString.GetFieldInterger(fieldNumber++);
            hDop = nmeaString.GetFieldSingle(fieldNumber++);
            altitude = nmeaString.GetFieldDouble(fieldNumber++);
            fieldNumber++;
            geodialSeparation = nmeaString.GetFieldDouble(fieldNumber++);
            fieldNumber++;
            ageOfDifferentialCorrections = nmeaString.GetFieldInterger(fieldNumber++);
			differentialReferenceStationID = nmeaString.GetFieldString(fieldNumber++); 

            valid = true;

            #region Check times
			// From the second message on, a time that reads earlier than the previous one is
			// pushed forward 24 hours if it falls in the first 10 seconds after midnight. For
			// example, a previous 23:59:58 and a decoded 00:00:02 on the same date becomes
			// 00:00:02 on the next date, so times keep increasing. Backward steps at any other
			// time are left unchanged.
			if (!firstMessage)
            {
                if (oldTime > time)
                {
                    if (time.Hour == 0 & time.Minute == 0 & time.Second < 10)
                    {
                        time = time.AddHours(24);                        
                    }
                }
            }

            // Stores the adjusted value, so the next comparison is made against the shifted time.
            oldTime = time;
            firstMessage = false;
            #endregion

			return valid;
        }
        #endregion

        #region public methods
        /// <summary>
        /// Encode to a message
        /// </summary>
        /// <returns>Message string</returns>
        public string Encode()
		{
			System.Text.StringBuilder message = new System.Text.StringBuilder();
			// An empty culture name gives the invariant culture, so decimals always use '.'
			// whatever the machine settings, which the comma-separated layout needs.
			System.Globalization.CultureInfo dF = new System.Globalization.CultureInfo("");

			message.Append("$GPGGA,");
			message.AppendFormat(dF, "{0},", NmeaString.TimeString(Time));
			message.AppendFormat(dF, "{0},", NmeaString.LatitudeString(latitude));
			message.AppendFormat(dF, "{0},", NmeaString.LongitudeString(longitude));
			message.AppendFormat(dF, "{0},", (int) mode);
			message.AppendFormat(dF, "{0},", numberOfSatellites);
			// One decimal place, so an HDOP of 1.26 is written as 1.3.
			message.AppendFormat(dF, "{0:0.0},", hDop);
			// The literal ",M," after each height fills the unit field that DecodeFields skips.
			message.AppendFormat(dF, "{0:0.#0},M,", altitude);
			message.AppendFormat(dF, "{0:0.#0},M,", geodialSeparation);
			message.AppendFormat(dF, "{0},", ageOfDifferentialCorrections);
			message.AppendFormat(dF, "{0}", differentialReferenceStationID);
            return message.ToString();

        }
        /// <summary>
        /// Decode message to a string
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            string s = "GGA Message Dump\r\n";
            s += string.Format(" Time:  {0}\r\n", time.ToString("HH:mm:ss.ff"));
            // Dividing the stored radians by Math.D2R shows the position in degrees.
            s += string.Format(" Lat:   {0}\r\n", latitude / Math.D2R);
            s += string.Format(" Lon:   {0}\r\n", longitude / Math.D2R);
			s += string.Format(" Alt:   {0}\r\n", altitude);
            s += string.Format(" Mode:  {0}\r\n", mode);
            s += string.Format(" Sats:  {0}\r\n", numberOfSatellites);
            s += string.Format(" HDOP:  {0}\r\n", hDop);
            s += string.Format(" GSep:  {0}\r\n", geodialSeparation);
			s += string.Format(" AOD:   {0}\r\n", ageOfDifferentialCorrections);
            s += string.Format(" RefID: {0}\r\n", differentialReferenceStationID);
			return s;
        }
        #endregion
        #endregion

        #region Properties

        /// <summary>
        /// Classifies a fix mode as differential or not, using a switch over the named values.
        /// </summary>
        public static bool IsDGPSMode(GGAMode mode)
        {
           bool result = false;

           switch (mode)
           {
           case GGAMode.NoFix:
           case GGAMode.NonDifferential:
           case GGAMode.DeadReckon:
           case GGAMode.Manual:
           case GGAMode.Simulator:
               result = false;
               break;
           case GGAMode.Differential:
           case GGAMode.ValidPPSMode:
           case GGAMode.RTKInteger:
           case GGAMode.RTKFloat:
           case GGAMode.NovAtelWAAS:
               result = true;
               break;
           // Integers outside the enum, which the unchecked cast in DecodeFields can produce, fall
           // here and leave the result false.
           default:
               break;
           }

           return result;
        }
        /// <summary>
        /// Time
        /// </summary>
        public DateTime Time
        {
            get { return time; }
            set { time = value; }
        }

        /// <summary>
        /// Latitude in radians
        /// </summary>
        public double Latitude
        {
            get { return latitude; }
            set { latitude = value; }
        }

        /// <summary>
        /// Longitude in radians
        /// </summary>
        public double Longitude
        {
            get { return longitude; }
            set { longitude = value; }
        }

		/// <summary>
		/// Mode
		/// </summary>
		public GGAMode Mode
		{
			get { return mode; }
			set { mode = value; }
		}

		/// <summary>
		/// Number of satellites on this fix
		/// </summary>
		public int NumberOfSatellites
		{
			get { return numberOfSatellites; }
			set { numberOfSatellites = value; }
		}

		/// <summary>
		/// Horizontal dilution of precision
		/// </summary>
		public double HDop
		{
			get { return hDop; }
			set { hDop = value; }
		}

		/// <summary>
		/// Altitude in meters
		/// </summary>
		public double Altitude
		{
			get { return altitude; }
			set { altitude = value; }
		}

		/// <summary>
		/// Geodial separation in meters
		/// </summary>
		public double GeodialSeparation
		{
			get { return geodialSeparation; }
			set { geodialSeparation = value; }
		}


		/// <summary>
		/// Age of differential corrections
		/// </summary>
		public int AgeOfDifferentialCorrections
		{
			get { return ageOfDifferentialCorrections; }
			set { ageOfDifferentialCorrections = value; }
		}

        /// <summary>
        /// DifferentialReferenceStationID
        /// </summary>
        public string DifferentialReferenceStationID
        {
            get { return differentialReferenceStationID; }
            set { differentialReferenceStationID = value; }
        }

        /// <summary>
        /// Computed from the current mode on each read rather than stored.
        /// </summary>
        public bool IsDiffernetial
        {
            get
            {
                return IsDGPSMode(this.mode);
            } 
        }

        #endregion
    }
}
