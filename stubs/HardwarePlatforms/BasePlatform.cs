// STAND-IN for the field console's hardware layer (HardwarePlatforms.BasePlatform): the board,
// its CAN nodes and their loopback test. There is no such hardware here; its state is what the
// run or test that uses it sets, with the members the downloader calls. A run can set flags in
// the setting HARDWARE_PLATFORM, e.g. "luminary,canbootloader".
using System;

namespace HardwarePlatforms
{
	public class BasePlatform
	{
		public bool LuminaryPlatform, CanDownloadPossible, CanBootloaderPresent;
		public bool CanTestFinished, CanTestSuccessful;
		/// <summary>How many times the CAN node was reset.</summary>
		public int CanResets;

		public BasePlatform()
		{
			string flags = "," + Environment.GetEnvironmentVariable("HARDWARE_PLATFORM") + ",";
			LuminaryPlatform = flags.Contains(",luminary,");
			CanDownloadPossible = flags.Contains(",candownload,");
			CanBootloaderPresent = flags.Contains(",canbootloader,");
		}

		public bool hasCanTestProcessFinished() { return CanTestFinished; }
		public bool hasCanTestSuccessfullyRun() { return CanTestSuccessful; }
		public bool IsLuminaryPlatform() { return LuminaryPlatform; }
		public bool IsCanDownloadPossible() { return CanDownloadPossible; }
		public bool IsCanBootloaderPresent() { return CanBootloaderPresent; }
		public void ResetCanNode() { CanResets++; }
	}
}
