/*
 * Entry point that starts the Cocoa application and runs its main loop.
 */
using MonoMac.Foundation;
using MonoMac.AppKit;

namespace DuinoClient
{
	class MainClass
	{
		static void Main (string[] args)
		{
			NSApplication.Init ();
			NSApplication.Main (args);
		}
	}
}
