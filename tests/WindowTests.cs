using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using DuinoClient;
using Gtk;
using MonoMac.AppKit;
using Xunit;

namespace DuinoFinder.Tests
{
	public class WindowTests
	{
		/// <summary>
		/// Lies under the temporary XDG_CONFIG_HOME that Gui's static constructor sets, which every
		/// test class in the process shares.
		/// </summary>
		string history = Path.Combine (Gui.AppDir, "history.txt");

		public WindowTests ()
		{
			Gui.Start ();
		}

		[Fact]
		public void StartListsTheFirstHistoryEntry ()
		{
			string dir = Gui.Folder ("start.txt");
			Directory.CreateDirectory (Gui.AppDir);
			// The folder goes first so it is the entry listed on start; / follows to show that
			// only the first entry counts.
			File.WriteAllLines (history, new[] { dir, "/" });
			bool listed = false;
			DateTime end = DateTime.Now.AddSeconds (20);
			// The timer is set before FinishedLaunching, which the test expects not to return
			// until Application.Quit ends the loop it runs; the timer quits once start.txt is
			// listed or after 20 seconds, and listed keeps which of the two happened.
			GLib.Timeout.Add (50, () => {
				var win = Window.ListToplevels ().OfType<MainWindow> ().FirstOrDefault ();
				listed = win != null && Gui.Names (win).Contains ("start.txt");
				if (!listed && DateTime.Now < end)
					return true;
				Application.Quit ();
				return false;
			});
			new global::DuinoFinder.AppDelegate ().FinishedLaunching (null);
			Assert.True (listed);
		}

		[Fact]
		public void BrowseLocalFolders ()
		{
			string dir = Gui.Folder ("a.txt", "folder/inner.txt");
			var win = new MainWindow ();
			Gui.Flush ();
			var path = Gui.Get<ComboBoxEntry> (win, "pathSelect");
			// Typing a path and pressing Enter must list it and put it first in the history file.
			path.Entry.Text = dir;
			path.Entry.Activate ();
			Gui.Until (() => Gui.Names (win).Contains ("folder"));
			Assert.Equal (dir, File.ReadAllLines (history) [0]);

			Gui.Get<TreeView> (win, "treeview").ExpandRow (Gui.Row (win, "folder"), false);
			Gui.Until (() => Gui.Names (win, "folder").Contains ("inner.txt"));

			// The up button is taken as the first Button of the first HBox in the window's child;
			// clicking it lists the parent, where the temporary folder shows by name.
			var up = ((Container)win.Child).AllChildren.OfType<HBox> ().First ().Children.OfType<Button> ().First ();
			up.Click ();
			Gui.Until (() => Gui.Names (win).Contains (Path.GetFileName (dir)));

			// The error text for a missing path must name it.
			Assert.Contains ("missing", Gui.Error (() => win.SetPath (Path.Combine (dir, "missing"))));
		}

		[Fact]
		public void CopyAndPasteLocalFilesThroughThePasteboard ()
		{
			// The & matters: the stub's pasteboard reads the filenames as XML, so an unescaped &
			// would fail to load.
			string src = Gui.Folder ("a & b.txt", "folder/inner.txt");
			string dst = Gui.Folder ();
			var win = Gui.Browse (src, "a & b.txt", "folder");
			Gui.Get<TreeView> (win, "treeview").ExpandRow (Gui.Row (win, "folder"), false);
			Gui.Until (() => Gui.Names (win, "folder").Contains ("inner.txt"));
			// The selected child of a selected folder is copied with the folder, not on its own.
			Gui.Select (win, "a & b.txt", "folder", "inner.txt");
			win.DoCopy (null, null);
			// Two entries: the file and the folder, with inner.txt going along inside its folder.
			Assert.Equal (2, new MacHelper ().ClipboardFileList ().Count);

			win.SetPath (dst);
			// Flush runs pending events so that dst is shown before the paste.
			Gui.Flush ();
			win.DoPaste (null, null);
			Gui.Until (() => Gui.Names (win).Count == 2);
			Assert.Equal ("data of a & b.txt", File.ReadAllText (Path.Combine (dst, "a & b.txt")));
			Assert.Equal ("data of folder/inner.txt", File.ReadAllText (Path.Combine (dst, "folder", "inner.txt")));
		}

		[Fact]
		public void DeleteLocalRows ()
		{
			string dir = Gui.Folder ("gone.txt", "keep.txt", "folder/inner.txt");
			var win = Gui.Browse (dir, "gone.txt", "keep.txt", "folder");
			Gui.Select (win, "gone.txt", "folder");
			// No wait follows: a local delete must remove the rows before DoDelete returns, and
			// the folder goes with the file inside it.
			win.DoDelete (null, null);
			Assert.Equal (new[] { "keep.txt" }, Gui.Names (win));
			Assert.Equal (new[] { Path.Combine (dir, "keep.txt") }, Directory.GetFileSystemEntries (dir));
		}

		[Fact]
		public void NewLocalFolder ()
		{
			string dir = Gui.Folder ("a.txt");
			var win = Gui.Browse (dir, "a.txt");
			// DoNewFolder opens an editable name cell; Type fills it and presses Enter, which must
			// create the folder.
			win.DoNewFolder (null, null);
			Gui.Type (win, "made");
			Gui.Flush ();
			Assert.True (Directory.Exists (Path.Combine (dir, "made")));
			Assert.Contains ("made", Gui.Names (win));

			// Left with Escape: no folder and no placeholder row, and the next Rename renames.
			win.DoNewFolder (null, null);
			var entry = Gui.Get<TreeView> (win, "treeview").Children.OfType<Entry> ().Single ();
			// What the entry does on Escape: marks the edit cancelled, then ends it.
			typeof(GLib.Object).GetMethod ("SetProperty", BindingFlags.NonPublic | BindingFlags.Instance).Invoke (entry, new object[] { "editing-canceled", new GLib.Value (true) });
			entry.FinishEditing ();
			entry.RemoveWidget ();
			Gui.Flush ();
			Assert.Equal (new[] { "a.txt", "made" }, Gui.Names (win).OrderBy (n => n));
			Gui.Select (win, "a.txt");
			// BeginRename must rename a.txt rather than finish the abandoned new folder.
			win.BeginRename (null, null);
			Gui.Type (win, "b.txt");
			Gui.Flush ();
			Assert.Equal (new[] { "b.txt", "made" }, Directory.GetFileSystemEntries (dir).Select (Path.GetFileName).OrderBy (n => n));
		}

		[Fact]
		public void RenameLocalRow ()
		{
			string dir = Gui.Folder ("old.txt");
			var win = Gui.Browse (dir, "old.txt");
			Gui.Select (win, "old.txt");
			// The selected row's name is edited, and the file must keep its contents under the new
			// name.
			win.BeginRename (null, null);
			Gui.Type (win, "new.txt");
			Gui.Flush ();
			Assert.Equal ("data of old.txt", File.ReadAllText (Path.Combine (dir, "new.txt")));
			Assert.Equal (new[] { "new.txt" }, Gui.Names (win));
		}

		[Fact]
		public void EditHistoryClearsTheTickedEntriesOrAll ()
		{
			Directory.CreateDirectory (Gui.AppDir);
			File.WriteAllLines (history, new[] { "/", "/tmp", "/usr", "/var", "/opt" });
			var win = new MainWindow ();
			// Ticks the check buttons in the dialog's last VBox by index, and the indexes follow
			// the history lines in order; it then responds 3, which must remove only the ticked
			// lines.
			Action<int[]> tick = rows => Gui.OnDialog<Dialog> (d => {
				foreach (int row in rows)
					d.VBox.AllChildren.OfType<VBox> ().Last ().Children.OfType<CheckButton> ().ElementAt (row).Active = true;
				d.Respond (3);
			});
			tick (new[] { 1 });
			win.EditHistory (null, null);
			Assert.Equal (new[] { "/", "/usr", "/var", "/opt" }, File.ReadAllLines (history));

			// With a device folder open, removing rows from the path list starts no listings.
			win.SetPath (DeviceTests.Url);
			Gui.Until (() => Gui.Names (win).Contains ("b.js"));
			var errors = new System.Collections.Generic.List<Exception> ();
			// Errors from the window's own reader are gathered here, and the list must still be
			// empty at the end.
			Gui.Get<FSReader> (win, "reader").Exceptions = errors.Add;
			tick (new[] { 1, 2 });
			win.EditHistory (null, null);
			Assert.Equal (new[] { "/", "/opt" }, File.ReadAllLines (history));

			// Response 2 must clear the whole history, ticked or not.
			Gui.OnDialog<Dialog> (d => d.Respond (2));
			win.EditHistory (null, null);
			Assert.Empty (File.ReadAllLines (history));
			Assert.Empty (errors);
		}

		[Fact]
		public void MacEditMenuEnablesItemsFromTheSelection ()
		{
			string dir = Gui.Folder ("a.txt", "b.txt");
			var win = Gui.Browse (dir, "a.txt", "b.txt");
			// The stub's Init adds only a bare Edit item, so its submenu and delegate must be
			// supplied by the program, not the test.
			var edit = NSApplication.SharedApplication.MainMenu.ItemArray ().Single (i => i.Title == "Edit").Submenu;
			var items = edit.ItemArray ();
			Func<string, bool> enabled = title => items.Single (i => i.Title == title).Enabled;
			// Empty titles are the separators, which the stub makes as items with an empty title.
			Assert.Equal (new[] { "Copy", "Paste", "Delete", "", "New Folder", "Rename", "", "Edit History" }, items.Select (i => i.Title));

			// GeneralPasteboard is static and outlives each test, so it is cleared here so that
			// Paste starts disabled.
			NSPasteboard.GeneralPasteboard.ClearContents ();
			Gui.Select (win);
			// MenuWillOpen is called by hand, as opening the menu would call it, so that the
			// delegate sets each item's Enabled.
			edit.Delegate.MenuWillOpen (edit);
			Assert.False (enabled ("Copy") || enabled ("Delete") || enabled ("Rename") || enabled ("Paste"));

			Gui.Select (win, "a.txt");
			win.DoCopy (null, null);
			edit.Delegate.MenuWillOpen (edit);
			Assert.True (enabled ("Copy") && enabled ("Delete") && enabled ("Rename") && enabled ("Paste"));

			// Rename wants exactly one row; with two rows selected, Copy and Delete stay on.
			Gui.Select (win, "a.txt", "b.txt");
			edit.Delegate.MenuWillOpen (edit);
			Assert.True (enabled ("Copy") && enabled ("Delete"));
			Assert.False (enabled ("Rename"));
		}

		[Fact]
		public void FileExitEndsTheProgram ()
		{
			// The program runs under mono in a process of its own, with a config folder of its
			// own.
			var start = new ProcessStartInfo ("mono", "\"" + Path.Combine (AppDomain.CurrentDomain.BaseDirectory, "DuinoFinder.exe") + "\"");
			start.UseShellExecute = false;
			start.RedirectStandardError = true;
			start.EnvironmentVariables ["XDG_CONFIG_HOME"] = Gui.Folder ();
			var program = Process.Start (start);
			try {
				// xdotool waits for a visible window from that process titled exactly DuinoFinder
				// and focuses it. After a second it presses F10, which opens GTK's menu bar, then
				// Down and Return to pick the item that must end the program.
				Xdotool ("search --sync --onlyvisible --pid " + program.Id + " --name ^DuinoFinder$ windowfocus --sync sleep 1 key F10 Down Return");
				Assert.True (program.WaitForExit (20000));
				// Exit code 0 is required, and stderr is shown if the code is anything else.
				Assert.True (0 == program.ExitCode, program.StandardError.ReadToEnd ());
			} finally {
				// The program is killed if it is still running, so a failed test leaves no window
				// behind.
				if (!program.HasExited)
					program.Kill ();
			}
		}

		static void Xdotool (string args)
		{
			// Only the exit within 20 seconds is checked, not xdotool's exit code.
			var xdotool = Process.Start (new ProcessStartInfo ("xdotool", args) { UseShellExecute = false });
			Assert.True (xdotool.WaitForExit (20000));
		}
	}
}
