/*
 * Conversion factors, each expressing a unit as a multiple of a base unit: radians, seconds,
 * meters, meters per second, square meters or liters. Multiply a value by its factor to get base
 * units, and divide to convert back. The file also holds WGS 84 ellipsoid values and the ISO R5 to
 * R40 preferred-number series from 10 to 100, and maps two length factors to names.
 */
namespace SolreVan
{
	/// <summary>
	///  Unit conversion factors.
	/// </summary>
	class Units
	{
		/// <summary>
		/// These are instance arrays filled by the constructor, so a Units object must exist before
		/// they can be read.
		/// </summary>
		public readonly double[] ISOR5;
		public readonly double[] ISOR10;
		public readonly double[] ISOR20;
		public readonly double[] ISOR40;
		public const double PI = 3.141592653589793;
		public const double TWOPI = PI * 2.0;
		public const double PERCENT = 0.01;

		//angles defined in radians
		public const double RADIANS = 1.0;
		/// <summary>
		/// One degree in radians; MINS2R and SECS2R are an arcminute and an arcsecond, so 30 *
		/// MINS2R equals 0.5 * DEGREES.
		/// </summary>
		public const double DEGREES = PI / 180.0;
		public const double MINS2R = DEGREES / 60.0;
		public const double SECS2R = MINS2R / 60.0;

		//time defined in reference to seconds
		public const double SECONDS = 1.0;
		public const double MILLISECONDS = SECONDS / 1000;
		/// <summary>
		/// HOURS is 3600, so 2.5 * HOURS gives 9000 seconds.
		/// </summary>
		public const double HOURS = SECONDS * 60 * 60;
		public const double MINUTES = SECONDS * 60;


		//distance defined in reference to meters
		public const double METERS = 1.0;
		public const double KILOMETERS = METERS * 1000.0;

		public const double CENTIMETERS = METERS * 0.01;
		public const double LEAGUES = 4828.0417;
		public const double MILLIMETERS = CENTIMETERS *0.1;
		public const double DECIMETERS = CENTIMETERS * 10.0;
		public const double FATHOMS = METERS * 1.8288;
		public const double MICRONS = MILLIMETERS * 0.001;
		public const double MILS = 2.54e-05;
		public const double NAUTICAL_MILES = 1852.0;
		/// <summary>
		/// Length factors are meters per unit: 10 * FEET is 3.048 m, and 5 m / FEET is about 16.4
		/// feet.
		/// </summary>
		public const double FEET = 0.3048;
		public const double MILES = 1609.344;
		public const double INCHES = 0.0254;
		public const double YARDS = 0.9144;
		public const double LINKS = 0.20116799999999999;
		public const double RODS = 5.0291999999999994;
		public const double CHAINS = 20.116799999999998;


		//velocity defined in reference to meters/second
		public const double METERS_SECOND = METERS / SECONDS;
		/// <summary>
		/// A fixed 330 m/s is used for the speed of sound.
		/// </summary>
		public const double MACH = METERS_SECOND * 330.0;
		public const double MPH = 0.44704;
		public const double KPH = 0.2777778;
		public const double KNOTS = 0.5144444;
		public const double FEET_SEC = FEET/SECONDS;


		//Acceleration = (m/s) / s --> m/s^2
		public const double METERS_SECOND_SQUARED = METERS_SECOND / SECONDS;
		public const double GRAVITATIONAL_CONSTANT = 9.80665; //NIST standard gravity


		//area defined in reference to square meters
		public const double SQUARE_METERS = METERS * METERS;
		public const double ACRES = SQUARE_METERS * 4046.8564224;
		public const double HECTARES = SQUARE_METERS * 10000.0;
		public const double SECTIONS = SQUARE_METERS * 2589988.110336;
		public const double SQUARE_FEET = SQUARE_METERS * 0.092903;
		public const double SQUARE_INCHS = SQUARE_METERS * 0.0006452;
		/// <summary>
		/// Same factor as SECTIONS, since a section is one square mile.
		/// </summary>
		public const double SQUARE_MILES = SQUARE_METERS *  2589988.110336;



		//Volume defined in reference to liters
		public const double LITERS = 1.0;
		/// <summary>
		/// Volumes are liters per unit; for example, 2 * GALLON is 7.5708235776 liters.
		/// </summary>
		public const double MILLILITERS = 0.001;
		public const double DECILITERS = 0.1;

		//Common liquid measurements
		public const double TEASPOONS = 0.00492892161;
		public const double TABLESPOONS = 0.0147867648;
		public const double FLUIDOUNCE = 0.0295735296;
		public const double QUARTERCUP = 0.0591470592;
		public const double GILL = 0.1182941184;
		public const double CUP = 0.2365882368;
		public const double PINT = 0.4731764736;
		public const double QUART = 0.9463529472;
		public const double POTTLE = 1.8927058944;
		public const double GALLON = 3.7854117888;

		//WGS 84 reference ellipsoid
		public const double EQUATORIAL_RADIUS = 6378137;
		public const double EARTH_FLATTENING = 0.0033528106647474805;
		/// <summary>
		/// Equals f(2 − f) for the flattening above: 2 * 0.00335281 − 0.00335281² ≈ 0.00669438.
		/// </summary>
		public const double SQUARE_OF_ECCENTRICITY = 0.0066943799901413165;

		public Units()
		{
			// ISOR5 holds 6 values, ISOR10 holds 11, ISOR20 holds 21 and ISOR40 holds 41, and each
			// series starts at 10 and ends at 100.
			ISOR5 = new double[] {10.0, 16.0, 25.0, 40.0, 63.0, 100.0};

			ISOR10 = new double[] {10.0, 12.5, 16.0, 20.0, 25.0, 31.5,
								   40.0, 50.0, 63.0, 80.0, 100.0};

			ISOR20 = new double[] {10.0, 11.2, 12.5, 14.0, 16.0, 18.0,
								   20.0, 22.4, 25.0, 28.0, 31.5, 35.5,
								   40.0, 45.0, 50.0, 56.0, 63.0, 71.0,
								   80.0, 90.0, 100.0};

			ISOR40 = new double[] {10.0, 10.6, 11.2, 11.8, 12.5, 13.2,
								   14.0, 15.0, 16.0, 17.0, 18.0, 19.0,
								   20.0, 21.2, 22.4, 23.6, 25.0, 26.5,
								   28.0, 30.0, 31.5, 33.5, 35.5, 37.5,
								   40.0, 42.5, 45.0, 47.5, 50.0, 53.0,
								   56.0, 60.0, 63.0, 67.0, 71.0, 75.0,
								   80.0, 85.0, 90.0, 95.0, 100.0};
		}

		public static string GetShortName(double unitFactor)
		{
			string result = "??";
			// Uses exact double equality, so pass the constant itself. Any other factor, METERS
			// included, returns "??", while Units.INCHES returns "in".
			if(unitFactor == Units.CENTIMETERS) result="cm";
			if(unitFactor == Units.INCHES) result="in";
			return result;
		}

		public static string GetName(double unitFactor)
		{
			// Matches the same way as GetShortName but returns the full unit name.
			string result = "??";
			if(unitFactor == Units.CENTIMETERS) result="centimeters";
			if(unitFactor == Units.INCHES) result="inches";
			return result;
	   }

	}
}
