/*
 * Applies WinForms visual styles, then runs MainForm's message loop until it closes.
 */
using System.Windows.Forms;

namespace LorbeNia
{
	internal static class Program
	{
		[System.STAThread]
		private static void Main()
		{
			ApplicationConfiguration.Initialize();
			Application.Run( new MainForm() );
		}
	}
}
