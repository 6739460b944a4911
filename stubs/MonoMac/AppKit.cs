// Stands in for MonoMac on Linux: the MonoMac.AppKit members that DuinoFinder calls. The main loop
// is GLib's, the main menu is never drawn, and the pasteboard lives in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml;
using MonoMac.Foundation;

namespace MonoMac.AppKit
{
	public class NSApplication : NSObject
	{
		public static NSApplication SharedApplication { get; private set; }

		public NSMenu MainMenu { get; set; }

		public static void Init ()
		{
			SharedApplication = new NSApplication ();
			SharedApplication.MainMenu = new NSMenu ("MainMenu");
			SharedApplication.MainMenu.AddItem (new NSMenuItem ("Edit", null));
			MainThread = Thread.CurrentThread;
			MainContext = new GLibSynchronizationContext ();
			SynchronizationContext.SetSynchronizationContext (MainContext);
		}

		/// <summary>
		/// Does what MainMenu.xib does on a Mac: creates the entry assembly's "AppDelegate" and
		/// tells it that the application has launched.
		/// </summary>
		public static void Main (string[] args)
		{
			// Returns as soon as FinishedLaunching does, unlike MonoMac's NSApplication.Main,
			// which runs the Cocoa event loop and does not return while the application runs.
			Type type = Assembly.GetEntryAssembly ().GetTypes ().First (t =>
				t.IsSubclassOf (typeof(NSApplicationDelegate)) &&
				t.GetCustomAttributes (typeof(RegisterAttribute), false).Cast<RegisterAttribute> ().Any (r => r.Name == "AppDelegate"));
			var appDelegate = (NSApplicationDelegate)Activator.CreateInstance (type);
			appDelegate.FinishedLaunching (new NSObject ());
		}

		public void Terminate (NSObject sender)
		{
			Environment.Exit (0);
		}

		/// <summary>
		/// Queues posted calls onto the GLib main loop, which Gtk.Application.Run drives.
		/// </summary>
		class GLibSynchronizationContext : SynchronizationContext
		{
			public override void Post (SendOrPostCallback d, object state)
			{
				GLib.Idle.Add (() => {
					d (state);
					return false;
				});
			}

			public override void Send (SendOrPostCallback d, object state)
			{
				using (var done = new ManualResetEvent (false)) {
					Post (s => {
						try {
							d (s);
						} finally {
							done.Set ();
						}
					}, state);
					done.WaitOne ();
				}
			}
		}
	}

	public class NSApplicationDelegate : NSObject
	{
		public virtual void FinishedLaunching (NSObject notification)
		{
		}
	}

	public class NSMenu : NSObject
	{
		readonly List<NSMenuItem> items = new List<NSMenuItem> ();

		public NSMenu (string title)
		{
		}

		public bool AutoEnablesItems { get; set; }
		public NSMenuDelegate Delegate { get; set; }

		public void AddItem (NSMenuItem item)
		{
			items.Add (item);
		}

		public NSMenuItem[] ItemArray ()
		{
			return items.ToArray ();
		}
	}

	public class NSMenuItem : NSObject
	{
		/// <summary>
		/// The handler is dropped here, so choosing the item runs nothing, unlike MonoMac, whose
		/// constructor hooks the handler to the item's Activated event.
		/// </summary>
		public NSMenuItem (string title, EventHandler handler)
		{
			Title = title;
			Enabled = true;
		}

		public static NSMenuItem SeparatorItem {
			get { return new NSMenuItem ("", null); }
		}

		public string Title { get; set; }
		public bool Enabled { get; set; }
		public NSMenu Submenu { get; set; }
	}

	public class NSMenuDelegate : NSObject
	{
		public virtual void MenuWillOpen (NSMenu menu)
		{
		}

		public virtual void MenuWillHighlightItem (NSMenu menu, NSMenuItem item)
		{
		}
	}

	public class NSPasteboardItem : NSObject
	{
		internal readonly Dictionary<string, NSData> Data = new Dictionary<string, NSData> ();

		public NSData GetDataForType (string type)
		{
			NSData data;
			return Data.TryGetValue (type, out data) ? data : null;
		}
	}

	public class NSPasteboard : NSObject
	{
		public static readonly string NSFilenamesType = "NSFilenamesPboardType";
		public static readonly string NSStringType = "public.utf8-plain-text";
		public static readonly NSPasteboard GeneralPasteboard = new NSPasteboard ();

		readonly List<NSPasteboardItem> items = new List<NSPasteboardItem> ();

		public NSPasteboardItem[] PasteboardItems {
			get { return items.ToArray (); }
		}

		public void ClearContents ()
		{
			items.Clear ();
		}

		/// <summary>
		/// A filenames plist gives one item for each path, holding its "public.file-url"; other
		/// data goes on the first item.
		/// </summary>
		public void SetDataForType (NSData data, string type)
		{
			if (type != NSFilenamesType) {
				FirstItem ().Data [type] = data;
				return;
			}
			var plist = new XmlDocument ();
			plist.LoadXml (data.ToString ());
			foreach (XmlNode node in plist.SelectNodes ("/array/string")) {
				string url = "file://localhost" + string.Join ("/", node.InnerText.Split ('/').Select (Uri.EscapeDataString));
				var item = new NSPasteboardItem ();
				item.Data ["public.file-url"] = NSData.FromArray (System.Text.Encoding.UTF8.GetBytes (url));
				items.Add (item);
			}
		}

		public void SetStringForType (string str, string type)
		{
			FirstItem ().Data [type] = NSData.FromArray (System.Text.Encoding.UTF8.GetBytes (str));
		}

		public bool CanReadItemWithDataConformingToTypes (string[] types)
		{
			return items.Any (item => types.Any (item.Data.ContainsKey));
		}

		NSPasteboardItem FirstItem ()
		{
			if (items.Count == 0)
				items.Add (new NSPasteboardItem ());
			return items [0];
		}
	}
}
