/*
 * Starts the Windows Forms message loop on the package manager form.
 */
using System.Windows.Forms;

namespace CompactFrameworkPackageManager
{
	public class EntryPoint
	{
		private EntryPoint()
		{
		}

		private static void Main()
		{
			Application.Run(new Form1());
		}
	}
}
