extern alias server;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using DuinoClient;
using Gtk;
using Xunit;

namespace DuinoFinder.Tests
{
	/// <summary>
	/// Runs the jobs on the device against the stand-in device, serving a folder on 127.0.0.1.
	/// </summary>
	public class DeviceTests
	{
		/// <summary>
		/// Must stay above Url: static initializers run in text order and Serve reads Root, so
		/// swapping them would start the server on a null folder and fail the type initializer.
		/// </summary>
		static readonly string Root = Gui.Folder ("b.js", "docs/my file.txt", "docs/#sub/z.txt");
		internal static readonly string Url = Serve ();

		static string Serve ()
		{
			// Binding port 0 lets the system pick a free port; the probe is stopped so the
			// HttpListener can take that same port.
			var probe = new TcpListener (IPAddress.Loopback, 0);
			probe.Start ();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop ();
			// Start returns once its listener threads are running; it also binds UDP port 8221 on
			// loopback for discovery, so a second Start in this process would fail to bind it.
			server::DuinoServer.Program.Start (Root, port);
			return "http://127.0.0.1:" + port + "/";
		}

		public DeviceTests ()
		{
			Gui.Start ();
		}

		/// <summary>
		/// Runs one FSReader operation, waits for its result and checks how many errors it reported.
		/// </summary>
		public static object Run (Action<FSReader> operation, FSReader reader = null, int failures = 0)
		{
			reader = reader ?? new FSReader ();
			bool done = false;
			object result = null;
			var errors = new List<Exception> ();
			// Result and Exceptions are set again on every call, so one reader can pass through
			// several Runs in turn, as the first test does; the error count is checked only after
			// the result has come.
			reader.Result = r => {
				result = r;
				done = true;
			};
			reader.Exceptions = errors.Add;
			operation (reader);
			Gui.Until (() => done);
			Assert.Equal (failures, errors.Count);
			return result;
		}

		static string Served (string path)
		{
			return Path.Combine (Root, path);
		}

		[Fact]
		public void AFailedCopyFromTheDeviceLeavesTheNextListingWhole ()
		{
			var reader = new FSReader ();
			// The server answers 404 for missing.txt, which must come back as exactly one reported
			// error.
			Run (r => r.DoCopy (new StringCollection { Url + "missing.txt" }), reader, 1);
			var listed = (List<FileSystemItem>)Run (r => r.GetDirInfo (Url), reader);
			Assert.Contains ("b.js", listed.Select (i => i.Name));

			// Cancelled while the device is still sending: the device goes on serving.
			using (var big = File.Create (Served ("big.bin")))
				big.SetLength (1500L << 20);
			bool sending = false;
			// 1500L << 20 is 1500 MiB, made by SetLength rather than written, so Cancel can land
			// while the transfer is still coming; the handler reads FSReader's private client
			// field to learn that bytes have begun to arrive.
			Gui.Get<HttpClient> (reader, "client").DownloadProgressChanged += (s, e) => sending = true;
			// Cancel is called inside the operation, before Run starts waiting, and the cancelled
			// copy is the one expected error.
			Run (r => {
				r.DoCopy (new StringCollection { Url + "big.bin" });
				Gui.Until (() => sending);
				r.Cancel ();
			}, reader, 1);
			listed = (List<FileSystemItem>)Run (r => r.GetDirInfo (Url), reader);
			Assert.Contains ("b.js", listed.Select (i => i.Name));
		}

		[Fact]
		public void BrowseDeviceFolders ()
		{
			// Browse waits for b.js and docs at the top; each expanded row lists that folder from
			// the device, and the names are checked once they come in.
			var win = Gui.Browse (Url, "b.js", "docs");
			Gui.Get<TreeView> (win, "treeview").ExpandRow (Gui.Row (win, "docs"), false);
			// The server's listing escapes names with EscapeDataString, so #sub arrives as %23sub
			// and the window is expected to show it unescaped.
			Gui.Until (() => Gui.Names (win, "docs").OrderBy (n => n).SequenceEqual (new[] { "#sub", "my file.txt" }));
			Gui.Get<TreeView> (win, "treeview").ExpandRow (Gui.Row (win, "#sub"), false);
			Gui.Until (() => Gui.Names (win, "#sub").SequenceEqual (new[] { "z.txt" }));

			// A raw # would begin a URL fragment, so the folder is written as %23sub in the path.
			win.SetPath (Url + "docs/%23sub/");
			Gui.Until (() => Gui.Names (win).SequenceEqual (new[] { "z.txt" }));
			var reader = new FSReader ();
			// The parent comes back without a trailing slash and still escaped; the root URL has
			// no parent.
			Assert.Equal (Url + "docs", reader.GetParentDir (Url + "docs/%23sub/"));
			Assert.Null (reader.GetParentDir (Url));

			// The server answers 404 for a folder that is not there, and the error dialog's text
			// must carry that code.
			Assert.Contains ("404", Gui.Error (() => win.SetPath (Url + "missing/")));
		}

		[Fact]
		public void ConnectFindsTheDeviceAndApplyListsIt ()
		{
			Environment.SetEnvironmentVariable ("DUINOFINDER_DISCOVERY", "127.0.0.1");
			var win = Gui.Browse ("/", "tmp");
			var select = new ServerSelect (win);
			var found = Gui.Get<ListStore> (select, "lstore");
			// One row means one discovery answer was listed; Apply must then switch the window to
			// a path equal to Url.
			Gui.Until (() => found.IterNChildren () == 1);
			Gui.Get<Button> (select, "btn_apply").Click ();
			Gui.Until (() => Gui.Names (win).Contains ("b.js"));
			Assert.Equal (Url, Gui.Get<ComboBoxEntry> (win, "pathSelect").Entry.Text);
		}

		[Fact]
		public void CopyFromTheDeviceThenPasteLocally ()
		{
			StringCollection staged = null;
			var reader = new FSReader ();
			// SetClipboardFileList receives what the copy staged, and the test hands that list
			// straight to DoPaste in place of a clipboard.
			reader.SetClipboardFileList = files => staged = files;
			// The third URL lies inside the first, yet all three are copied, so z.txt is expected
			// both under docs/#sub and under #sub at the top of the paste.
			Run (r => r.DoCopy (new StringCollection { Url + "docs/", Url + "b.js", Url + "docs/%23sub/" }), reader);
			Assert.Equal (3, staged.Count);

			string local = Gui.Folder ();
			var pasted = (List<FileSystemItem>)Run (r => r.DoPaste (local, staged));
			Assert.Equal (3, pasted.Count);
			Assert.Equal (File.ReadAllText (Served ("docs/#sub/z.txt")), File.ReadAllText (Path.Combine (local, "docs/#sub/z.txt")));
			Assert.Equal (File.ReadAllText (Served ("docs/my file.txt")), File.ReadAllText (Path.Combine (local, "docs/my file.txt")));
			Assert.Equal (File.ReadAllText (Served ("b.js")), File.ReadAllText (Path.Combine (local, "b.js")));
			Assert.Equal (File.ReadAllText (Served ("docs/#sub/z.txt")), File.ReadAllText (Path.Combine (local, "#sub/z.txt")));
		}

		[Fact]
		public void PasteLocalFilesOnTheDevice ()
		{
			// Each file holds "data of " plus its path relative to local, which the checks below
			// read back from the served folder.
			string local = Gui.Folder ("up.txt", "upfolder/#deep/x.txt", "upfolder/y.txt");
			var files = new StringCollection { Path.Combine (local, "up.txt"), Path.Combine (local, "upfolder") };
			var pasted = (List<FileSystemItem>)Run (r => r.DoPaste (Url, files));
			// Only the two pasted entries are reported, not the files inside upfolder.
			Assert.Equal (new[] { "up.txt", "upfolder" }, pasted.Select (i => i.Name));
			Assert.Equal ("data of up.txt", File.ReadAllText (Served ("up.txt")));
			Assert.Equal ("data of upfolder/#deep/x.txt", File.ReadAllText (Served ("upfolder/#deep/x.txt")));
			// y.txt is the only file directly in upfolder; x.txt must sit one level lower under
			// #deep, whose # has to be escaped in its URL.
			Assert.Equal (new[] { Served ("upfolder/y.txt") }, Directory.GetFiles (Served ("upfolder")));
		}

		[Fact]
		public void DeleteOnTheDevice ()
		{
			// The server's DELETE calls Directory.Delete without recursion, which throws on a
			// folder that has entries, so del/ can only vanish if inner and its two files are
			// removed before it.
			Directory.CreateDirectory (Served ("del/inner"));
			File.WriteAllText (Served ("del/inner/a.txt"), "a");
			File.WriteAllText (Served ("del/inner/a#b.txt"), "c");
			File.WriteAllText (Served ("del.txt"), "b");
			var files = new StringCollection { Url + "del/", Url + "del.txt" };
			// The result must be the very collection that was passed in.
			Assert.Same (files, Run (r => r.DoDelete (files)));
			Assert.False (Directory.Exists (Served ("del")) || File.Exists (Served ("del.txt")));
		}

		[Fact]
		public void NewFolderOnTheDevice ()
		{
			// Url already ends in /, giving a double slash, which the server's LocalPath passes
			// over, so the folder lands at Root/made.
			Run (r => r.InsertNewFolder (Url + "/made"));
			Assert.Empty (Directory.GetFileSystemEntries (Served ("made")));
		}

		[Fact]
		public void RenameOnTheDevice ()
		{
			File.WriteAllText (Served ("old.txt"), "old");
			Directory.CreateDirectory (Served ("olddir"));
			// Renaming a file reports the new name; the folder is given with a trailing slash and
			// its new name without one.
			Assert.Equal ("new.txt", Run (r => r.Rename (Url + "old.txt", "new.txt")));
			Run (r => r.Rename (Url + "olddir/", "newdir"));
			Assert.Equal ("old", File.ReadAllText (Served ("new.txt")));
			Assert.True (Directory.Exists (Served ("newdir")));
			Assert.False (File.Exists (Served ("old.txt")) || Directory.Exists (Served ("olddir")));
		}

		[Fact]
		public void JSEditorGetsAndPutsDeviceFiles ()
		{
			File.WriteAllText (Served ("script.js"), "print(1)");
			// The first send, with the method the editor starts with, must fill text_in with the
			// file and leave the same text in text_out.
			var editor = new JSEditor (null, Url + "script.js");
			var send = Gui.Get<Button> (editor, "btn_apply");
			var top = Gui.Get<TextView> (editor, "text_out").Buffer;
			var reply = Gui.Get<TextView> (editor, "text_in").Buffer;
			send.Click ();
			Gui.Until (() => reply.Text == "print(1)");
			Assert.Equal ("print(1)", top.Text);

			// Index 1 of methodSelect must write the file; text_in is cleared first so that any
			// reply, such as the server's OK, ends the wait.
			Gui.Get<ComboBoxEntry> (editor, "methodSelect").Active = 1;
			top.Text = "print(2)";
			reply.Text = "";
			send.Click ();
			Gui.Until (() => reply.Text != "");
			Assert.Equal ("print(2)", File.ReadAllText (Served ("script.js")));

			// An address with no host must open an error dialog that has some text.
			Gui.Get<ComboBoxEntry> (editor, "pathSelect").Entry.Text = "http://";
			Assert.NotEmpty (Gui.Error (send.Click));
		}
	}
}
