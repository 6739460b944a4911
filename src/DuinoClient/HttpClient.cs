/*
 * Drives a remote file store over HTTP on top of WebClient: it lists folders by parsing an HTML
 * listing page, downloads files and folders, uploads with PUT, deletes with DELETE, creates
 * folders and renames with MOVE. Each public operation starts one asynchronous request and stores
 * in _continue what to do with its result. When that request completes, the overrides check for
 * errors, and AsyncCompleted runs the continuation once and passes its return value to Result.
 * Continuations handle the remaining items with blocking calls on the same client. Starting a
 * second operation before the first completes replaces the pending continuation.
 */
using System;
using System.IO;
using System.Net;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace DuinoClient
{
	public class HttpClient: WebClient
	{
		/// <summary>
		/// Receives the continuation's return value, or null when no continuation was pending.
		/// </summary>
		public Action<object> Result;
		/// <summary>
		/// Receives exceptions caught in any operation, and the error of a failed or cancelled
		/// asynchronous request.
		/// </summary>
		public Action<Exception> Exceptions;
		/// <summary>
		/// Raised once for each top-level item handled by the download and upload continuations.
		/// </summary>
		public Action StepPerformed;

		/// <summary>
		/// Set just before each asynchronous request starts, and cleared by AsyncCompleted after it
		/// runs.
		/// </summary>
		Func<object, object> _continue;

		public HttpClient ()
		{
			// WebClient uses this encoding to decode listing pages and to encode string request
			// bodies.
			Encoding = System.Text.Encoding.UTF8;
		}

		#region List Get/Post
		
		public void DirList (string uri)
		{
			try {
				// Result receives the parsed List<FileSystemItem>, not the raw HTML.
				_continue = (o => ToDirInfo (o as string));
				DownloadStringAsync (new Uri(uri));
			} catch (Exception ex) {
				if (Exceptions != null)
					Exceptions (ex);
			}
		}

		#endregion

		#region download

		/// <summary>
		/// Only the first item is fetched asynchronously. A trailing slash marks a folder, which is
		/// fetched as a listing string; a file is fetched as bytes. The continuation tells the two
		/// apart by the result's type.
		/// </summary>
		public void DownloadItems (StringCollection files, string toDir)
		{
			if (files.Count == 0)
				return;
			try {
				// Appending the separator keeps toDir + name inside the folder, e.g. "out" +
				// "a.txt" becomes "out/a.txt" rather than "outa.txt".
				if (toDir.Last () != Path.DirectorySeparatorChar)
					toDir += Path.DirectorySeparatorChar;
				string src = files[0];
				
				_continue = (obj => _continueDownloadItems (files, toDir, obj));
				if (IsDir (src))
					DownloadStringAsync(new Uri(src));
				else 
					DownloadDataAsync (new Uri(src));
			} catch (Exception ex) {
				if (Exceptions != null)
					Exceptions (ex);
			}
		}

		/// <summary>
		/// Returns the local paths created for the top-level items only. When an exception is
		/// caught, it returns the paths finished before it.
		/// </summary>
		StringCollection _continueDownloadItems (StringCollection files, string toDir, object res0)
		{
			StringCollection downloaded = new StringCollection();

			if (StepPerformed != null)
				StepPerformed ();

			try {
				string src = files[0];
				string name = NameFromPath(Uri.UnescapeDataString(src));
				string to = toDir + name;
				
				// first step
				if (res0 is string) { 	// download folder
					Directory.CreateDirectory(to);
					downloaded.Add(to);
					List<FileSystemItem> list = ToDirInfo (res0 as string);
					_downloadFolder (src, to + Path.DirectorySeparatorChar, list);
				} else if (res0 is byte[]) { // download item
					File.WriteAllBytes (to, res0 as byte[]);
					downloaded.Add(to);
				}

				for (int i = 1; i < files.Count; i++) {
					src = files[i];
					name = NameFromPath(Uri.UnescapeDataString(src));
					to = toDir + name;

					if (IsDir (src)) { // directory
						string res = base.DownloadString(src);
						List<FileSystemItem> list = ToDirInfo (res);
						
						if (!Directory.Exists(to))
							Directory.CreateDirectory(to);
						downloaded.Add(to);
						_downloadFolder (src, to + Path.DirectorySeparatorChar, list);
					} else { // item
						byte[] data = DownloadData (src);
						File.WriteAllBytes (to, data);
						downloaded.Add(to);
					}
                    
					if (StepPerformed != null)
						StepPerformed ();
				}
				
			} catch (Exception ex) {
				if (Exceptions != null)
					Exceptions (ex);
			}
			return downloaded;
		}


		/// <summary>
		/// uri must end with '/'. Each subfolder's listing is fetched synchronously, and the method
		/// recurses with uri + escaped name + '/'.
		/// </summary>
		void _downloadFolder (string uri, string toDir, List<FileSystemItem> curr)
		{
			foreach (var it in curr) {
				string to = toDir + it.Name;
				// Skips any listing entry whose resolved path would fall outside toDir, e.g. a
				// name such as "..\x".
				if (!IsWithinFolder (toDir, to))
					continue;
				
				if (it.IsDir) {	
					string res = base.DownloadString(uri + Uri.EscapeDataString (it.Name) + '/');
					List<FileSystemItem> list = ToDirInfo (res);
					
					if (!Directory.Exists(to))
						Directory.CreateDirectory(to);
					
					_downloadFolder (uri + Uri.EscapeDataString (it.Name) + '/', to + Path.DirectorySeparatorChar, list);
				} else { // item
					byte[] data = DownloadData (uri + Uri.EscapeDataString (it.Name));
					File.WriteAllBytes (to, data);
				}
			}
		}


		#endregion

		#region upload

		/// <summary>
		/// The first item is sent asynchronously. For a folder, that request is a PUT of an empty
		/// "newFolder.tmp" inside it, and _uploadFolder later deletes that file.
		/// </summary>
		public void UploadItems (StringCollection files, string uri)
		{
			if (files.Count == 0)
				return;
			try {
				if (uri.Last () != '/')
					uri += '/';
				string file = files[0];
				string to = uri + Uri.EscapeDataString (NameFromPath (file));

				bool isDir = Directory.Exists (file);
				string tmp = isDir ? to + "/newFolder.tmp" : null;
				_continue = (obj => _continueUploadItems (files, uri, tmp, obj));
				if (isDir) 
					UploadDataAsync (new Uri(tmp), "PUT", new byte[] {});
				else {
					byte[] data = File.ReadAllBytes (file);
					UploadDataAsync (new Uri(to), "PUT", data);
				}
			} catch (Exception ex) {
				if (Exceptions != null)
					Exceptions (ex);
			}
		}

		/// <summary>
		/// tmpfile is non-null only when the first item was a folder whose placeholder PUT has
		/// already completed.
		/// </summary>
		List<FileSystemItem> _continueUploadItems (StringCollection files, string uri, string tmpfile, object res0)
		{
			List<FileSystemItem> items = new List<FileSystemItem>(files.Count);

			try {
				if (StepPerformed != null)
					StepPerformed ();
				if (tmpfile != null) {
					var d0 = new DirectoryInfo (files[0]);
					_uploadFolder (d0, uri, tmpfile);
					items.Add (FileSystemItem.FromFSInfo (d0));
				} else {
					FileInfo info = new FileInfo (files[0]);
					items.Add (FileSystemItem.FromFSInfo (info));
				}
				
				for (int i = 1; i < files.Count; i ++) {
					string src = files[i];
					if (Directory.Exists (src)) {
						var d0 = new DirectoryInfo (src);
						_uploadFolder (d0, uri, null);
						items.Add (FileSystemItem.FromFSInfo (d0));
					} else {
						var info = new FileInfo (src);
						byte[] data = File.ReadAllBytes (src);
						
						UploadData (uri + Uri.EscapeDataString (info.Name), "PUT", data);
						items.Add (FileSystemItem.FromFSInfo (info));
					}
					

					if (StepPerformed != null)
						StepPerformed ();
				}
			} catch (Exception ex) {
				if (Exceptions != null)
					Exceptions (ex);
			}
			return items;
		}

		/// <summary>
		/// If no placeholder exists yet, this PUTs one into the folder's URI, then deletes it. Only
		/// after that does it upload the contents, recursing into subfolders.
		/// </summary>
		void _uploadFolder (DirectoryInfo di, string uri, string tmp)
		{
			uri = uri + Uri.EscapeDataString (di.Name) + '/';

			if (tmp == null) {
				tmp = uri + "newFolder.tmp";
				UploadData (new Uri(tmp), "PUT", new byte[] {});
			}
			UploadString (tmp, "DELETE", "");
			
			var array = di.GetFileSystemInfos();
			foreach (var it in array){
				if (it is DirectoryInfo)
					_uploadFolder (it as DirectoryInfo, uri, null);
				else {
					byte[] data = File.ReadAllBytes (it.FullName);
					UploadData (uri + Uri.EscapeDataString (it.Name), "PUT", data);
				}
			}
		}


		#endregion

		#region delete

		/// <summary>
		/// A first item that is a folder has its listing fetched, so its contents can be deleted
		/// before the folder itself. A first item that is a file is deleted directly.
		/// </summary>
		public void DeleteItems (StringCollection files)
		{
			if (files.Count == 0)
				return;
			try {
				string dir0 = files[0];
				bool isDir = IsDir (dir0);
				_continue = (obj => _continueDeleteItems (files, isDir ? dir0 : null, obj));
				if (isDir)
					DownloadStringAsync(new Uri(dir0));
				else
					UploadStringAsync (new Uri(dir0), "DELETE", "");
			} catch (Exception ex) {
				if (Exceptions != null)
					Exceptions (ex);
			}
		}

		/// <summary>
		/// Returns the input collection on success and null after an exception. Items deleted
		/// before the failure stay deleted.
		/// </summary>
		StringCollection _continueDeleteItems (StringCollection files, string dir0, object res)
		{
			try {
				if (dir0 != null) {
					var c0 = ToDirInfo (res as string);
					_deleteFolder (dir0, c0);
				}
				for (int i = 1; i < files.Count; i ++) {
					string src = files[i];
					if (IsDir (src)) {
						_deleteFolder (src, null);
					} else {						
						UploadString (src, "DELETE", "");
					}
				}
				return files;
			} catch (Exception ex) {
				if (Exceptions != null)
					Exceptions (ex);
				return null;
			}
		}

		/// <summary>
		/// Works depth-first: files and subfolders go first and the folder itself last. A null cont
		/// means the listing is fetched here.
		/// </summary>
		void _deleteFolder (string uri, List<FileSystemItem> cont)
		{
			if (cont == null) {
				string res = DownloadString(uri);
				cont = ToDirInfo (res);
			}
			foreach (var it in cont) {
				if (it.IsDir)
					_deleteFolder (uri + Uri.EscapeDataString (it.Name) + '/', null);
				else {
					UploadString (uri + Uri.EscapeDataString (it.Name), "DELETE", "");
				}
			}
			UploadString (uri, "DELETE", "");
		}

		#endregion

		#region CreateFolder

		public void CreateFolder (string name)
		{
			string tmpName = name + (name.Last () != '/' ? "/" : null) + "newFolder.tmp";
			_continue = (obj => {
				UploadString (tmpName, "DELETE", "");
				return name;
			});
			try{
				UploadDataAsync(new Uri(tmpName), "PUT", new byte[] {});
			} catch (Exception ex) {
				if (Exceptions != null)
					Exceptions (ex);
			}
		}

		#endregion

		#region renameItem

		public void RenameItem (string fullName, string newName)
		{
			try {
				_continue = (obj => {
					Console.WriteLine ("rename: " + obj);
					return newName;
				});
				// The new name is sent as the MOVE request body, and Result receives newName.
				UploadStringAsync (new Uri(fullName), "MOVE", newName);
			} catch (Exception ex) {
				if (Exceptions != null)
					Exceptions (ex);
			}
		}

		#endregion

		#region overrides
		
		protected override void OnDownloadStringCompleted (DownloadStringCompletedEventArgs e)
		{
			// The base call raises WebClient's public completed event before the continuation
			// runs.
			base.OnDownloadStringCompleted (e);
			if (CheckArgs (e))
				AsyncCompleted (e.Result);
		}

		protected override void OnDownloadDataCompleted (DownloadDataCompletedEventArgs e)
		{
			base.OnDownloadDataCompleted (e);
			if (CheckArgs (e))
				AsyncCompleted (e.Result);
		}

		protected override void OnUploadStringCompleted (UploadStringCompletedEventArgs e)
		{
			base.OnUploadStringCompleted (e);
			if (CheckArgs (e))
				AsyncCompleted (e.Result);
		}

		protected override void OnUploadDataCompleted (UploadDataCompletedEventArgs e)
		{
			base.OnUploadDataCompleted (e);
			if (CheckArgs (e))
				AsyncCompleted (e.Result);
		}
		#endregion

		/// <summary>
		/// On failure or cancellation, this reports e.Error and returns false, so AsyncCompleted is
		/// not called and _continue stays set.
		/// </summary>
		bool CheckArgs (System.ComponentModel.AsyncCompletedEventArgs e)
		{
			if (e.Error != null || e.Cancelled) {
				if (Exceptions != null)
					Exceptions (e.Error);
				return false;
			}
			return true;
		}

		void AsyncCompleted (object res)
		{
			object result = null;
			if (_continue != null) {
				result = _continue (res);
				_continue = null;
			}
			if (Result != null)
				Result (result);
		}


		/// <summary>
		/// Reads the text between the previous '&gt;' and each "&lt;a href" as a date followed by a
		/// size, or by "dir". Anchors with no such text, such as header links, are skipped.
		/// Example: text "T 512" before &lt;a ...&gt;f.txt&lt;/a&gt; gives file "f.txt" with date
		/// "T" and size "512 B". Text "T dir" gives a folder.
		/// </summary>
		protected virtual List<FileSystemItem> ToDirInfo (string cont)
		{
			int ind = cont.IndexOf("<a href");
			int pos;
			var list = new List<FileSystemItem>();
			while (ind > 0) {
				pos = cont.LastIndexOf ('>', ind) + 1;
				string size = ind > pos ? cont.Substring (pos, ind - pos).Trim () : null;
				if (!string.IsNullOrEmpty (size)) {
					pos = cont.IndexOf ('>', ind + 7) + 1;
					ind = cont.IndexOf ('<', pos);
					string name = ind > pos ? cont.Substring (pos, ind - pos) : null;
					if (!string.IsNullOrEmpty (name)) {
						name = Uri.UnescapeDataString (name);
						bool dir = size.Contains ("dir");
						int ind_date = size.LastIndexOf (' ');
						
						// Entries whose info text has no space are dropped.
						if (ind_date > 0) {
							var date = size.Substring (0, ind_date);
							var byteSize = dir ? null : size.Substring (ind_date + 1) + " B";
							var fi = dir ? FileSystemItem.Directory(name, date) : FileSystemItem.File(name, date, byteSize);
							list.Add (fi);
						}
					}
				}
				// Searching from ind + 4 moves past the anchor that has just been parsed.
				ind = cont.IndexOf ("<a href", ind + 4);
			}
			return list;
		}


		bool IsDir (string path)
		{
			// Last() throws on an empty string.
			return path.Last () == '/' || path.Last () == '\\';
		}

		/// <summary>
		/// The separator added to root stops "out2/x" from matching "out".
		/// </summary>
		bool IsWithinFolder (string baseDir, string path)
		{
			string root = Path.GetFullPath (baseDir);
			if (root.Last () != Path.DirectorySeparatorChar)
				root += Path.DirectorySeparatorChar;
			return Path.GetFullPath (path).StartsWith (root, StringComparison.Ordinal);
		}

		string NameFromPath (string path)
		{
			if (string.IsNullOrEmpty (path))
				return "";
			
			char last = path.Last ();
			if (last == '/' || last == '\\') 
				path = path.TrimEnd (last);
			// Examples: "a/b/c/" gives "c", and "c" gives "c", because an index of -1 plus 1
			// starts at 0.
			return path.Substring (path.LastIndexOfAny (new char[] {'/', '\\' }) + 1);
		}


	}
}
