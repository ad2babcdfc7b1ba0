/*
 * Tests for NmeaString, which loads a sentence and checks its checksum, and for the GGA and ZDA
 * messages that decode from it and encode back to text. Load returns 0 when it refuses a sentence
 * and clears valid. Decode returns false for a wrong header, a short or an invalid sentence,
 * unless it is built with the Throw option.
 */
using System;
using SolreVan;
using Xunit;

namespace Tests
{
	public class NmeaTests
	{
		const string GGA = "$GPGGA,123519,4807.038,N,01131.000,E,1,08,0.9,545.4,M,46.9,M,,*47";
		const string ZDA = "$GPZDA,201530.00,04,07,2002,00,00*60";

		[Fact]
		public void LoadChecksTheChecksum()
		{
			NmeaString nmea = new NmeaString();
			Assert.Equal(16, nmea.Load(GGA));
			Assert.True(nmea.valid && nmea.checksumDetected);
			// The two hex digits after '*' are read as the received checksum.
			Assert.Equal(0x47, nmea.receivedChecksum);

			// A wrong checksum makes Load return 0 and clears valid.
			Assert.Equal(0, nmea.Load(GGA.Replace("*47", "*48")));
			Assert.False(nmea.valid);

			// Cutting the last three characters removes "*47". Such a sentence is accepted until
			// RequireChecksum is set.
			string bare = GGA.Substring(0, GGA.Length - 3);
			Assert.True(nmea.Load(bare) > 0);
			nmea.RequireChecksum = true;
			Assert.Equal(0, nmea.Load(bare));
			Assert.False(nmea.valid);
			// A sentence without its leading '$' is refused as well.
			Assert.Equal(0, nmea.Load("GPGGA,1*00"));
		}

		[Fact]
		public void GgaDecodesAndEncodes()
		{
			NmeaString nmea = new NmeaString();
			nmea.Load(GGA);
			NmeaGGA gga = new NmeaGGA();
			Assert.True(gga.Decode(nmea));
			// Latitude comes as degrees and minutes: 4807.038 is 48° plus 7.038/60, and it is
			// stored in radians.
			Assert.Equal(48 + 7.038 / 60, gga.Latitude / SolreVan.Math.D2R, 6);
			Assert.Equal(11 + 31.0 / 60, gga.Longitude / SolreVan.Math.D2R, 6);
			Assert.Equal(NmeaGGA.GGAMode.NonDifferential, gga.Mode);
			Assert.Equal(8, gga.NumberOfSatellites);
			Assert.Equal(545.4, gga.Altitude, 6);
			Assert.Equal(new TimeSpan(12, 35, 19), gga.Time.TimeOfDay);
			// Encode writes fixed decimals (.00 on the time, six places on coordinates, two on
			// altitudes). It drops the leading zero of 08, writes 0 for the empty field and adds
			// no checksum.
			Assert.Equal("$GPGGA,123519.00,4807.038000,N,01131.000000,E,1,8,0.9,545.40,M,46.90,M,0,", gga.Encode());

			NmeaGGA again = new NmeaGGA();
			// The encoded text loads and decodes back to the same latitude, to nine places.
			nmea.Load(gga.Encode());
			Assert.True(again.Decode(nmea));
			Assert.Equal(gga.Latitude, again.Latitude, 9);
		}

		[Fact]
		public void ZdaDecodesAndEncodes()
		{
			NmeaString nmea = new NmeaString();
			nmea.Load(ZDA);
			NmeaZDA zda = new NmeaZDA();
			Assert.True(zda.Decode(nmea));
			Assert.Equal(new DateTime(2002, 7, 4, 20, 15, 30), zda.dateTime);
			// ZDA encoding drops the leading zeros of the day, the month and the zone fields.
			Assert.Equal("$GPZDA,201530.00,4,7,2002,0,0", zda.Encode());
		}

		[Fact]
		public void FieldsReadTheSameInAnyCultureAndALeapDayKeepsItsDate()
		{
			System.Globalization.CultureInfo culture = System.Threading.Thread.CurrentThread.CurrentCulture;
			// de-DE uses a comma as its decimal separator, so 545.4 and 4807.038 decode correctly
			// only if field parsing does not follow the thread culture.
			System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
			try
			{
				NmeaString nmea = new NmeaString();
				// Leading spaces are accepted. The time's .35 fraction becomes 350 ms.
				Assert.True(nmea.Load("  $GPGGA,123519.35,4807.038,N,01131.000,E,1,08,0.9,545.4,M,46.9,M,,") > 0);
				NmeaGGA gga = new NmeaGGA();
				Assert.True(gga.Decode(nmea));
				Assert.Equal(48 + 7.038 / 60, gga.Latitude / SolreVan.Math.D2R, 6);
				Assert.Equal(545.4, gga.Altitude, 6);
				Assert.Equal(new TimeSpan(0, 12, 35, 19, 350), gga.Time.TimeOfDay);

				// 29 February 2020 is a valid leap day and must decode to that exact date.
				nmea.Load("$GPZDA,201530.00,29,02,2020,00,00");
				NmeaZDA zda = new NmeaZDA();
				Assert.True(zda.Decode(nmea));
				Assert.Equal(new DateTime(2020, 2, 29, 20, 15, 30), zda.dateTime);
			}
			finally
			{
				// The culture is restored even when an assertion fails, so other tests are not
				// affected.
				System.Threading.Thread.CurrentThread.CurrentCulture = culture;
			}
		}

		[Fact]
		public void DecodeRefusesOtherHeadersShortSentencesAndInvalidStrings()
		{
			NmeaString nmea = new NmeaString();
			nmea.Load(ZDA);
			// The GGA decoder refuses a ZDA sentence. After that come a ZDA with too few fields
			// and one with a wrong checksum.
			Assert.False(new NmeaGGA().Decode(nmea));
			nmea.Load("$GPZDA,201530.00,04");
			Assert.False(new NmeaZDA().Decode(nmea));
			nmea.Load("$GPZDA,201530.00,04,07,2002,00,00*61");
			Assert.False(new NmeaZDA().Decode(nmea));
			nmea.Load(ZDA);
			// With the Throw option, the wrong header raises an Exception instead of returning
			// false.
			Assert.Throws<Exception>(() => new NmeaGGA(NmeaMessage.DecodeExceptionsOption.Throw).Decode(nmea));
		}
	}
}
