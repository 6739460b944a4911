/*
 * Checks FSReader on its own: a local paste that reports each failure and goes on, the rules that
 * tell device URLs from local paths and find parents, the home folder aliases and the default
 * history, and the round trip of a discovery answer through SerializerHelpers.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using DuinoClient;
using MonoMobile.Dialogs.Remote.Discovery;
using Xunit;

namespace DuinoFinder.Tests
{
	public class ReaderTests
	{
		public ReaderTests ()
		{
			Gui.Start ();
		}

		[Fact]
		public void LocalPasteReportsEachFailureAndGoesOn ()
		{
			string src = Gui.Folder ("same.txt", "ok.txt");
			string dst = Gui.Folder ("same.txt");
			File.WriteAllText (Path.Combine (dst, "same.txt"), "kept");
			var reader = new FSReader ();
			var errors = new List<Exception> ();
			object result = null;
			reader.Exceptions = errors.Add;
			// Keeps the last non-null result, so a later null report does not wipe the list.
			reader.Result = r => result = r ?? result;
			// No wait follows, so the checks expect a local paste to report everything before
			// DoPaste returns; same.txt already exists in dst and missing does not exist, giving
			// the two errors in that order, while ok.txt is still copied.
			reader.DoPaste (dst, new StringCollection { Path.Combine (src, "same.txt"), Path.Combine (src, "missing"), Path.Combine (src, "ok.txt") });
			Assert.Equal (new[] { typeof(IOException), typeof(FileNotFoundException) }, errors.Select (e => e.GetType ()));
			Assert.Equal (new[] { "ok.txt" }, ((List<FileSystemItem>)result).Select (i => i.Name));
			// The file already in place must not be overwritten.
			Assert.Equal ("kept", File.ReadAllText (Path.Combine (dst, "same.txt")));
			Assert.True (File.Exists (Path.Combine (dst, "ok.txt")));
		}

		[Fact]
		public void PathRules ()
		{
			var reader = new FSReader ();
			// The scheme must match regardless of case, and only at the start of the path.
			Assert.True (reader.IsRemotePath ("HTTP://127.0.0.1/"));
			Assert.False (reader.IsRemotePath ("/http://"));
			Assert.Null (reader.GetParentDir ("/"));
			Assert.Equal ("/usr", reader.GetParentDir ("/usr/lib"));

			string home = Environment.GetFolderPath (Environment.SpecialFolder.Personal);
			// Home, in any case, is read as the personal folder, and every entry in it must be
			// listed.
			var listed = (List<FileSystemItem>)DeviceTests.Run (r => r.GetDirInfo ("Home"));
			Assert.Equal (Directory.GetFileSystemEntries (home).Length, listed.Count);
			string under = Path.Combine (home, Guid.NewGuid ().ToString ("N"));
			Directory.CreateDirectory (Path.Combine (under, "inner"));
			// The folder is made inside home and deleted in finally, so it goes even when the
			// listing fails; the check then runs on the saved list.
			try {
				listed = (List<FileSystemItem>)DeviceTests.Run (r => r.GetDirInfo ("home/" + Path.GetFileName (under) + "/"));
			} finally {
				Directory.Delete (under, true);
			}
			Assert.Equal (new[] { "inner" }, listed.Select (i => i.Name));
			Assert.Equal (Path.GetDirectoryName (home), reader.GetParentDir ("home"));

			Directory.CreateDirectory (Gui.AppDir);
			// An empty history file must give the home folder as its only entry.
			File.WriteAllText (Path.Combine (Gui.AppDir, "history.txt"), "");
			Assert.Equal (new[] { home }, reader.ReadHistory ());
		}

		[Fact]
		public void DiscoveryAnswerWithABadLengthIsRefused ()
		{
			var answer = SerializerHelpers.Serialize (new ResponseMessage { Description = "dev", IPAddress = "127.0.0.1", IPPort = 8221, PathPrefix = "/" });
			var read = (ResponseMessage)SerializerHelpers.Deserialize (answer, typeof(ResponseMessage));
			Assert.Equal (new object[] { "dev", "127.0.0.1", 8221, "/" }, new object[] { read.Description, read.IPAddress, read.IPPort, read.PathPrefix });
			// Overwriting the first byte must make Deserialize throw; Assert.Throws passes only
			// for an exception of exactly type Exception.
			answer [0] = 200;
			Assert.Throws<Exception> (() => SerializerHelpers.Deserialize (answer, typeof(ResponseMessage)));
		}
	}
}
