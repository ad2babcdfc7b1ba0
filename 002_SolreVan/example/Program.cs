using System;
using System.IO;
using System.Windows.Forms;
using SolreVan;

namespace SolreVanExample
{
	/// <summary>
	/// A short tour of the SolreVan library: NMEA decoding and encoding, navigation maths, and a
	/// log port manager talking to the stand-in NMEA unit of stubs/SerialDevice.
	/// </summary>
	class Program
	{
		static void Main(string[] args)
		{
			NmeaString nmea = new NmeaString();
			nmea.Load("$GPGGA,123519,4807.038,N,01131.000,E,1,08,0.9,545.4,M,46.9,M,,*47");
			NmeaGGA gga = new NmeaGGA();
			gga.Decode(nmea);
			Console.Write(gga.ToString());
			Console.WriteLine("Encoded: " + gga.Encode());

			nmea.Load("$GPZDA,201530.00,04,07,2002,00,00*60");
			NmeaZDA zda = new NmeaZDA();
			zda.Decode(nmea);
			Console.Write(zda.ToString());
			Console.WriteLine("Encoded: " + zda.Encode());

			FastNavMath nav = new FastNavMath();
			nav.SetReference(gga.Latitude, gga.Longitude);
			nav.SetFromPoint(gga.Latitude, gga.Longitude);
			nav.SetToPoint(gga.Latitude + 0.001 * SolreVan.Math.D2R, gga.Longitude + 0.001 * SolreVan.Math.D2R);
			Console.WriteLine("Range {0:0.0} m, bearing {1:0.0} deg", nav.GetRange(), nav.GetBearing() / SolreVan.Math.D2R);

			string folder = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "solrevan-example");
			Directory.CreateDirectory(folder);
			Stubs.TStubCommPort device = new Stubs.TStubCommPort(1);
			TLogPortManager manager = new TLogPortManager(device);
			manager.FilePath = folder;
			manager.QueryAndPopulateFields();
			Pump(delegate { return manager.SerialNumber != null; });
			Console.WriteLine("RID: model {0}, firmware {1}, bootloader {2}, serial {3}",
				manager.Model, manager.FirmwareVersion, manager.BootloaderVersion, manager.SerialNumber);

			manager.BeginLogging();
			Pump(delegate { return false; });
			manager.StopLogging();
			Console.WriteLine("Log file: " + manager.FullFileName);
		}

		/// <summary>Runs the Forms message loop until done or half a second passes.</summary>
		static void Pump(Func<bool> done)
		{
			DateTime end = DateTime.Now.AddMilliseconds(500);
			while (!done() && DateTime.Now < end)
			{
				Application.DoEvents();
				System.Threading.Thread.Sleep(5);
			}
		}
	}
}
