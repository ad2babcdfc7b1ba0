using System;
using System.Threading;
using System.Windows.Forms;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	/// <summary>Runs the Windows Forms message loop, as the programs do, while a test waits.</summary>
	public static class Pump
	{
		/// <summary>Pumps until done() holds or the time is up; returns done().</summary>
		public static bool Until(Func<bool> done, int milliseconds = 5000)
		{
			DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
			while (!done() && DateTime.Now < end)
			{
				Application.DoEvents();
				Thread.Sleep(2);
			}
			return done();
		}

		public static void For(int milliseconds)
		{
			Until(() => false, milliseconds);
		}
	}
}
