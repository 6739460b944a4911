/*
 * Once Cocoa finishes launching, the delegate initializes GTK, shows the main window, and runs
 * GTK's main loop, which blocks until GTK quits.
 */
using MonoMac.Foundation;
using MonoMac.AppKit;
using Gtk;

namespace DuinoFinder
{
	[Register ("AppDelegate")]
	public class AppDelegate : NSApplicationDelegate
	{

		public AppDelegate ()
		{
		}

		public override void FinishedLaunching (NSObject notification)
		{
			string[] args = {};
			Gtk.Application.Init("DuinoFinder", ref args);
			DuinoClient.MainWindow win = new DuinoClient.MainWindow();
			win.Show();
			Gtk.Application.Run();
		}
	}
}
