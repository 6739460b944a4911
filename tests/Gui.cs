using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using DuinoClient;
using Gtk;
using MonoMac.AppKit;
using Xunit;

[assembly: CollectionBehavior (DisableTestParallelization = true)]

namespace DuinoFinder.Tests
{
	/// <summary>
	/// Runs the program's GTK classes on the test's thread: FSReader keeps its history and staging
	/// folder under a temporary XDG_CONFIG_HOME, and the GLib loop is pumped until a result shows.
	/// </summary>
	static class Gui
	{
		public static readonly string AppDir;

		static Gui ()
		{
			string config = Folder ();
			Environment.SetEnvironmentVariable ("XDG_CONFIG_HOME", config);
			AppDir = Path.Combine (config, "DuinoFinder");
		}

		public static void Start ()
		{
			NSApplication.Init ();
			string[] args = {};
			Application.Init ("DuinoFinder.Tests", ref args);
			Flush ();
			// GTK's own popups (menus, tooltips) are toplevels too, and stay.
			foreach (var window in Window.ListToplevels ().Where (w => w.Type == WindowType.Toplevel))
				window.Destroy ();
			Flush ();
		}

		public static string Folder (params string[] files)
		{
			string dir = Path.Combine (Path.GetTempPath (), Guid.NewGuid ().ToString ("N"));
			Directory.CreateDirectory (dir);
			foreach (string file in files) {
				Directory.CreateDirectory (Path.GetDirectoryName (Path.Combine (dir, file)));
				File.WriteAllText (Path.Combine (dir, file), "data of " + file);
			}
			return dir;
		}

		public static void Until (Func<bool> done)
		{
			DateTime end = DateTime.Now.AddSeconds (20);
			while (!done ()) {
				Assert.True (DateTime.Now < end, "timed out");
				if (Application.EventsPending ())
					Application.RunIteration (false);
				else
					Thread.Sleep (10);
			}
		}

		public static void Flush ()
		{
			while (Application.EventsPending ())
				Application.RunIteration (false);
		}

		public static T Get<T> (object owner, string field)
		{
			return (T)owner.GetType ().GetField (field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue (owner);
		}

		/// <summary>
		/// The names of the rows under parent, or of the top rows when parent is null.
		/// </summary>
		public static List<string> Names (MainWindow win, string parent = null)
		{
			var store = Get<TreeStore> (win, "tstore");
			var names = new List<string> ();
			store.Foreach ((model, path, iter) => {
				TreeIter up;
				bool top = !model.IterParent (out up, iter);
				if (parent == null ? top : !top && (string)model.GetValue (up, 1) == parent)
					names.Add ((string)model.GetValue (iter, 1));
				return false;
			});
			return names;
		}

		public static TreePath Row (MainWindow win, string name)
		{
			TreePath found = null;
			Get<TreeStore> (win, "tstore").Foreach ((model, path, iter) => {
				if (found == null && (string)model.GetValue (iter, 1) == name)
					found = path.Copy ();
				return false;
			});
			return found;
		}

		public static void Select (MainWindow win, params string[] names)
		{
			var view = Get<TreeView> (win, "treeview");
			view.Selection.UnselectAll ();
			foreach (string name in names)
				view.Selection.SelectPath (Row (win, name));
		}

		public static MainWindow Browse (string path, params string[] expected)
		{
			var win = new MainWindow ();
			Flush ();
			win.SetPath (path);
			Until (() => expected.All (Names (win).Contains));
			return win;
		}

		/// <summary>
		/// Types into the name cell that the window has started to edit, as a user does.
		/// </summary>
		public static void Type (MainWindow win, string text)
		{
			var entry = Get<TreeView> (win, "treeview").Children.OfType<Entry> ().Single ();
			entry.Text = text;
			entry.Activate ();
		}

		/// <summary>
		/// Hands the next dialog that opens to answer, which closes it.
		/// </summary>
		public static void OnDialog<T> (Action<T> answer) where T : Dialog
		{
			GLib.Timeout.Add (20, () => {
				var dialog = Window.ListToplevels ().OfType<T> ().FirstOrDefault (d => d.Visible);
				if (dialog == null)
					return true;
				answer (dialog);
				return false;
			});
		}

		/// <summary>
		/// The text of the error dialog that trigger opens.
		/// </summary>
		public static string Error (System.Action trigger)
		{
			string text = null;
			OnDialog<MessageDialog> (d => {
				text = d.Text;
				d.Respond (ResponseType.Close);
			});
			trigger ();
			Until (() => text != null);
			return text;
		}
	}
}
