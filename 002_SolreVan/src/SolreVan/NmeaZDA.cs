using System;
using System.Text;

namespace SolreVan
{
	/// <summary>
	/// Summary description for NmeaZDA.
	/// $GPZDA,hhmmss.sss,xx,xx,xxxx,xx,xx*hh<CR><LF> 
	/// 	ZDA message fields 
	/// 		hhmmss.sss 	= UTC time of position fix 
	/// 		xx 			= UTC day 
	/// 		xx 			= UTC month 
	/// 		xxxx 		= UTC year 
	/// 		xx 			= local zone hour from -13 to +13 
	///			xx 			= local zone minute from 00 to +59
	/// </summary>
	public class NmeaZDA : NmeaMessage
	{
		//
		// Protected Class Variable Section
		//
		protected DateTime  _dateTime;
		protected int  _localZoneHours;
		protected int  _localZoneMinutes;

		private bool _isDateReceived = false;

		#region Class Properties
			/// <summary>
			/// The Date and Time reported by the ZDA message
			/// </summary>
			public DateTime dateTime { get { return _dateTime; } }

			/// <summary>
			/// The Local Hours Offset reported by the ZDA message
			/// </summary>
			public int localZoneHours { get { return _localZoneHours; } }

			/// <summary>
			/// The Local Minues reported by the ZDA message
			/// </summary>
			public int localZoneMinutes { get { return _localZoneMinutes; } }

			/// <summary>
			/// If flase then no GPS Date has been received since program started
			/// if true then some valid date has been received while the program is running
			/// </summary>
			public bool isDateReceived { get { return _isDateReceived; } }
		#endregion


		//
		// Public Function Section
		//
		public NmeaZDA()
		{
			// The base constructor has already called the virtual Init, so Init runs twice here;
			// both runs set the same values.
			Init();
		}

		public NmeaZDA(DecodeExceptionsOption decodeExceptionsOption):base(decodeExceptionsOption)
		{
		}

		protected override void Init()
		{
			base.Init();

			type = "$GPZDA";

			minimumNumberOfFields = 7;
		}

		protected override bool DecodeFields(NmeaString nmeaString)
		{
			// Starts from DateTime(0L), which is day 1, month 1, year 1, so day, month and year
			// are added as count minus one.
			_dateTime = nmeaString.GetFieldTime(fieldNumber++, new DateTime(0L));
			// Example: day 15, month 3, year 2020 adds 2019 years, 2 months and 14 days, giving 15
			// March 2020; the year and month go first so that a 29 February is not clamped.
			_dateTime = _dateTime.AddYears( nmeaString.GetFieldInterger(fieldNumber + 2) - 1);
			_dateTime = _dateTime.AddMonths( nmeaString.GetFieldInterger(fieldNumber + 1) - 1);
			_dateTime = _dateTime.AddDays(nmeaString.GetFieldInterger(fieldNumber) - 1);
			fieldNumber += 3;

			_localZoneHours = nmeaString.GetFieldInterger(fieldNumber++);
			_localZoneMinutes = nmeaString.GetFieldInterger(fieldNumber++);
			// Sets _isDateReceived once a field decode succeeds; it stays true even when later
			// decodes fail.
			valid = true;

			_isDateReceived = true;

			return(valid);
		}

		/// <summary>
		/// Encodes an EO NMEA message ($GPZDA)
		/// </summary>
		/// <returns>String containing encoded message</returns>
		public string Encode()
		{
			StringBuilder returnValue = new StringBuilder();

			// The empty culture name gives the invariant culture, so numbers never use locale
			// separators.
			System.Globalization.CultureInfo InvComp = new System.Globalization.CultureInfo("");

			returnValue.Append("$GPZDA,");
			returnValue.AppendFormat(InvComp, "{0},",NmeaString.TimeString(_dateTime));
			returnValue.AppendFormat(InvComp, "{0},",_dateTime.Day);
			returnValue.AppendFormat(InvComp, "{0},",_dateTime.Month);
			returnValue.AppendFormat(InvComp, "{0},",_dateTime.Year);
			returnValue.AppendFormat(InvComp, "{0},",_localZoneHours);
			// No checksum is appended; the result ends after the minute field.
			returnValue.AppendFormat(InvComp, "{0}",_localZoneMinutes);
			
			return(returnValue.ToString());
		}

		public override string ToString()
		{
			string rs = "ZDA Message Dump\r\n";
			rs += string.Format(" Time:  {0}\r\n",_dateTime.ToString("HH:mm:ss.ff"));
			rs += string.Format(" Date:  {0}\r\n",_dateTime.ToString("MM/dd/yyyy"));
			rs += string.Format(" LZHr:  {0}\r\n",_localZoneHours);
			rs += string.Format(" LZMin: {0}\r\n",_localZoneMinutes);

			return(rs);
		}

	}
}
