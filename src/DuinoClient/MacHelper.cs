/*
 * Connects the client to the Mac pasteboard and main menu. It writes a list of file paths to the
 * general pasteboard both as a filenames property list and as newline-joined text, and it reads
 * file URLs back as local paths. It also attaches the custom Edit menu.
 */
using System;
using System.Linq;
using System.Text;
using MonoMac.Foundation;
using MonoMac.AppKit;
using System.Collections.Specialized;


namespace DuinoClient
{
	public class MacHelper : NSObject
	{
		public MacHelper ()
		{
		}

		public void SetClipboard(StringCollection files)
		{
			// The pasteboard is written on the Cocoa main thread, whichever thread calls this.
			InvokeOnMainThread(delegate {				
				var pb = NSPasteboard.GeneralPasteboard;

				pb.ClearContents ();
				pb.SetDataForType (FilesToData (files), NSPasteboard.NSFilenamesType);
				var sb = new StringBuilder ();
				foreach (string s in files) {
					sb.Append (s);
					sb.Append ("\n");
				}
				pb.SetStringForType (sb.ToString(), NSPasteboard.NSStringType);
			});
		}

		/// <summary>
		/// Each path is XML-escaped into a &lt;string&gt; element inside an &lt;array&gt;, so
		/// "/a&amp;b" becomes &lt;string&gt;/a&amp;amp;b&lt;/string&gt;, and the whole text is
		/// encoded as UTF-8.
		/// </summary>
		public NSData FilesToData(StringCollection pths)
		{
			var sb = new StringBuilder();
			foreach (string s in pths) {
				sb.Append ("<string>");
				sb.Append (System.Security.SecurityElement.Escape (s));
				sb.Append ("</string>");
				sb.Append (Environment.NewLine);
			}

			string plist = String.Format("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<array>\n{0}</array>", sb.ToString());					
			byte[] data = Encoding.UTF8.GetBytes(plist);
			return NSData.FromArray(data);
		}

		public StringCollection ClipboardFileList()
		{
			var pb = NSPasteboard.GeneralPasteboard;
			var pitems = pb.PasteboardItems;
			var scl = new StringCollection();

			foreach (var pitem in pitems) {
				var dat = pitem.GetDataForType ("public.file-url");
				if (dat != null) {
					string pthstr = dat.ToString ();
					pthstr = Uri.UnescapeDataString (pthstr);
					if (pthstr.StartsWith ("file://localhost")) {
						scl.Add (pthstr.Substring ("file://localhost".Length));
						Console.WriteLine (scl[scl.Count - 1]);
					}
				}
			}

			// When no items match, this returns null rather than an empty collection.
			return scl.Count > 0 ? scl : null;
		}

		public bool ClipboardHasFiles()
		{
			var pb = NSPasteboard.GeneralPasteboard;
			return pb.CanReadItemWithDataConformingToTypes (new string[]{ "public.file-url" });
		}

		public void InitNSMenu(MainWindow win)
		{
			var m = new MacMenu (win);
			var nsmenu = NSApplication.SharedApplication.MainMenu;

			var items = nsmenu.ItemArray ();
			foreach (var item in items) {
				// Only the first top-level item titled Edit, in any letter case, gets the new
				// submenu; if there is none, nothing changes.
				if (item.Title.Equals("edit", StringComparison.CurrentCultureIgnoreCase)) {
					m.SetEditMenu (item);
					break;
				}
			}
		}
	}
}
