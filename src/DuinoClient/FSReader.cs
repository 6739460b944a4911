using System;
using System.IO;
using System.Collections.Specialized;
using System.Collections.Generic;

using System.Linq;
using MonoMobile.Dialogs.Remote.Discovery;
using System.Security.AccessControl;
using System.Security.Principal;
namespace DuinoClient
{
    public class FSReader
    {
        /// <summary>
        /// Read once, when the type is initialized, from the DUINOFINDER_SERVER environment
        /// variable; a built-in server address is used when it is unset.
        /// </summary>
        public static readonly string ServerPath = Environment.GetEnvironmentVariable("DUINOFINDER_SERVER") ?? "http://192.168.2.44:8221/";
        /// <summary>
        /// Returned by ReadHistory when no history file exists: the file system root, the home
        /// folder with a trailing slash, and the server.
        /// </summary>
        public static string[] DefaultPathes = new string[]{"/", Environment.GetFolderPath(Environment.SpecialFolder.Personal) + '/', ServerPath};

        static string appdir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "/DuinoFinder/";
        /// <summary>
        /// Emptied by ClearTmpDir before each remote copy, so after a download it holds only the
        /// items just fetched.
        /// </summary>
        static string tmpDir = appdir + "/tmpDir/";
        /// <summary>
        /// Rewritten in full by SaveHistory, one path per line, and read back by ReadHistory.
        /// </summary>
        static string history = appdir+ "history.txt";

        HttpClient client;

        /// <summary>
        /// Write-only; the action is passed straight to the client as its step callback.
        /// </summary>
        public Action DoStep
        {
            set
            {
                client.StepPerformed = value;
            }
        }
		
		public Action<Exception> Exceptions;

        public Action<StringCollection> SetClipboardFileList; //for clipboard access
        public Action<object> Result;
        /// <summary>
        /// Invoked before a remote operation starts: with the item count plus one for copies and
        /// pastes, and with -1 for listing, deleting, creating and renaming.
        /// </summary>
        public Action<int> IsRemote;  //Amount of getting data

        /// <summary>
        /// The client's callbacks point at this instance's emitters, so remote results and errors
        /// reach the same Result and Exceptions listeners as local ones.
        /// </summary>
        public FSReader()
        {
            client = new HttpClient();
            client.Exceptions = EmitException;
            client.Result = EmitResult;
        }

        public bool IsRemotePath(string path)
        {
            return path != null && path.StartsWith("http://", StringComparison.OrdinalIgnoreCase);
        }


        /// <summary>
        /// Local listings are emitted at once as a List of FileSystemItem. Remote listings are
        /// started on the client and arrive later through its Result callback.
        /// </summary>
        public void GetDirInfo(string path)
        {
            path = ConvertSpecialPathes(path);
            bool remote = IsRemotePath(path);
            if (remote && IsRemote != null) IsRemote(-1);
            try
            {
                if (remote)
                {
                    client.DirList(path);
                }
                else
                {
                    DirectoryInfo info = new DirectoryInfo(path);
                    FileSystemInfo[] res = info.GetFileSystemInfos();
                    EmitResult(Convert(res));
                }
            }
            catch (Exception exc)
            {
                EmitException(exc);
            }
        }

        public void Cancel()
        {
            client.CancelAsync();
        }

        /// <summary>
        /// The first path alone decides whether the whole collection is treated as remote. Remote
        /// items are downloaded into the temporary folder first, and the clipboard then receives
        /// the downloaded local paths.
        /// </summary>
        public void DoCopy(StringCollection files)
        {
			if (files == null || files.Count == 0)
				return;
			// Rewrites the caller's collection in place, replacing a leading "home" with the home
			// folder.
			ConvertSpecialPathes(files);
			if (IsRemotePath(files[0]))
            {

                if (IsRemote != null)
                {
                    IsRemote(files.Count + 1);
                }
				// Emptied first so that the listing taken after the download holds only this
				// copy's items.
				ClearTmpDir();
				// Temporarily replaces the client's result handler for this one download. It
				// restores EmitResult and then emits null to signal completion. If the folder is
				// empty, FullDirInfo returns null and the clipboard is left untouched.
				client.Result = (l) => {
					StringCollection sc = FullDirInfo(tmpDir);
					if (sc != null && SetClipboardFileList != null)
					SetClipboardFileList(sc);
					client.Result = EmitResult;
					EmitResult(null);
					return;
				};
                client.DownloadItems(files, tmpDir);
            }
            else if (SetClipboardFileList != null)
            {
                SetClipboardFileList(files);
            }
        }

        /// <summary>
        /// A remote target uploads the given files. A local target copies each file or folder into
        /// it and emits the list of copied items at the end.
        /// </summary>
        public void DoPaste(string path, StringCollection files)
        {
            if (IsRemotePath(path))
            {
                if (IsRemote != null)
                {
                    IsRemote(files.Count + 1);
                }
                // Ensures the target is passed as a folder URL ending in '/'.
                if (!string.IsNullOrEmpty(path) && path.Last() != '/') path += '/';
                client.UploadItems(files, path);
            }
            else
            {
                path = ConvertSpecialPathes(path);
                // Needed because the target is joined with names by plain concatenation below:
                // "/home/u/dst" plus "a.txt" would otherwise give "/home/u/dsta.txt".
                if (!string.IsNullOrEmpty(path) && path.Last() != Path.DirectorySeparatorChar) path += Path.DirectorySeparatorChar;
                var fsItems = new List<FileSystemItem>(files.Count);
                foreach (string path1 in files)
                {

                    try
                    {
                        FileInfo fi = new FileInfo(path1);
                        if (fi.Exists)
                        {
                            // With no overwrite flag, an existing file of the same name makes
                            // CopyTo throw; this is reported and the loop moves on to the next
                            // item.
                            fi.CopyTo(path + fi.Name);
                            fsItems.Add(FileSystemItem.FromFSInfo(fi));
                        }
                        else
                        {
                            DirectoryInfo di = new DirectoryInfo(path1);
                            if (di.Exists)
                            {
                                CoppyFolderTo(di, path);
                                fsItems.Add(FileSystemItem.FromFSInfo(di));
                            }
                            else
                            {
                                Console.WriteLine("not found: " + path1);
                                throw new FileNotFoundException("Not found", path1);
                            }
                        }
                    }
                    catch (Exception exc)
                    {
                        // Each failure also emits a null result through EmitException, so
                        // listeners can receive null results before the final list.
                        EmitException(exc);
                    }
                }
               	EmitResult(fsItems);
            }
        }

        /// <summary>
        /// Remote deletes go to the client. Local ones remove each entry, directories recursively,
        /// and then emit the converted collection whether or not every delete succeeded.
        /// </summary>
        public void DoDelete(StringCollection files)
        {
            if (files == null || files.Count == 0)
                return;
            ConvertSpecialPathes(files);
            if (IsRemotePath(files[0]))
            {
                if (IsRemote != null) IsRemote(-1);
                client.DeleteItems(files);

            }
            else
            {
                foreach (string name in files)
                {
                    try
                    {
                        if (Directory.Exists(name))
                        {
                            Directory.Delete(name, true);
                        }
                        else
                        {
                            File.Delete(name);
                        }
                    }
                    catch (System.Exception exc)
                    {
                        EmitException(exc);
                    }
                }
                EmitResult(files);
            }
        }
        /// <summary>
        /// On the local route the original, unconverted name is emitted.
        /// </summary>
        public void InsertNewFolder(string name)
        {
            try
            {
                if (IsRemotePath(name))
                {
                    if (IsRemote != null) IsRemote(-1);
                    client.CreateFolder(name);
                }
                else
                {
                    Directory.CreateDirectory(ConvertSpecialPathes(name));
                    EmitResult(name);
                }
            }
            catch (System.Exception exc)
            {
                EmitException(exc);
            }
        }

        /// <summary>
        /// newName is placed in the same parent folder as fullName, so it acts as a bare name, not
        /// a path. Anything that is not an existing file is handled as a directory; a missing one
        /// fails in MoveTo and is reported.
        /// </summary>
        public void Rename(string fullName, string newName)
        {
            try
            {
                if (IsRemotePath(fullName))
                {
                    if (IsRemote != null)
                        IsRemote(-1);
                    client.RenameItem(fullName, newName);
                }
                else
                {
                    fullName = ConvertSpecialPathes(fullName);
                    if (File.Exists(fullName))
                    {
                        FileInfo fi = new FileInfo(fullName);
                        fi.MoveTo(Path.Combine(fi.DirectoryName, newName));
                    }
                    else
                    {
                        DirectoryInfo di = new DirectoryInfo(fullName);
                        DirectoryInfo parent = di.Parent;
                        di.MoveTo(Path.Combine(parent.FullName, newName));
                    }
                    EmitResult(newName);
                }
            }
            catch (System.Exception exc)
            {
                EmitException(exc);
            }
        }

        /// <summary>
        /// Returns null for an empty path, for a local root, or for a remote path that has no
        /// folder left above the server part.
        /// </summary>
        public string GetParentDir(string path)
        {
            if (!string.IsNullOrEmpty(path))
            {
                if (!IsRemotePath(path))
                {
                    DirectoryInfo info = new DirectoryInfo(ConvertSpecialPathes(path));
                    var res = info.Parent;
                    return res != null ? res.FullName : null;
                }
                int indLast = path.TrimEnd('/').LastIndexOf('/');

                return (indLast > 6) ? path.Substring(0, indLast) : null;
            }
            return null;
        }


        /// <summary>
        /// Recursively copies folder as a new subfolder of path, overwriting existing files. A
        /// failure is reported and stops the rest of that folder, but the caller's loop continues
        /// with the sibling subfolders.
        /// </summary>
        void CoppyFolderTo(DirectoryInfo folder, string path)
        {
            path = Path.Combine(path, folder.Name);
            try
            {
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                FileInfo[] files = folder.GetFiles();
                foreach (FileInfo file in files)
                {
                    file.CopyTo(Path.Combine(path, file.Name), true);
                }
                DirectoryInfo[] folders = folder.GetDirectories();
                foreach (DirectoryInfo folderI in folders)
                {
                    CoppyFolderTo(folderI, path);
                }
            }
            catch(Exception exc)
            {
                EmitException(exc);
            }
        }


        List<FileSystemItem> Convert(FileSystemInfo[] fs)
        {
            var res = new List<FileSystemItem>(fs.Length);
            foreach (FileSystemInfo info in fs)
            {
                res.Add(FileSystemItem.FromFSInfo(info));
            }
            return res;
        }

        /// <summary>
        /// Returns the full paths of the direct entries of path, or null when it has none, which
        /// lets DoCopy skip the clipboard after an empty download.
        /// </summary>
        StringCollection FullDirInfo(string path)
        {
            DirectoryInfo info = new DirectoryInfo(path);
            FileSystemInfo[] fs = info.GetFileSystemInfos();
            if (fs.Length == 0)
                return null;
            var res = new StringCollection();
            foreach (FileSystemInfo info1 in fs)
            {
                res.Add(info1.FullName);
            }
            return res;
        }

        /// <summary>
        /// Creates the temporary folder if it is missing. Otherwise it deletes everything inside,
        /// subfolders recursively, and keeps the folder itself.
        /// </summary>
        void ClearTmpDir()
        {
            DirectoryInfo directory = new DirectoryInfo(tmpDir);
            if (!directory.Exists)
            {
                directory.Create();
                return;
            }
             FileSystemInfo[] res = directory.GetFileSystemInfos();
            foreach (FileSystemInfo info1 in res)
            {
                if (info1 is DirectoryInfo)
                    (info1 as DirectoryInfo).Delete(true);
                else
                    info1.Delete();
            }
        }

        /// <summary>
        /// Overwrites the history file with the non-empty items; a null array leaves an empty file.
        /// </summary>
        public void SaveHistory(string[] items)
        {
            try
            {
                if (!Directory.Exists(appdir)) Directory.CreateDirectory(appdir);
                using (StreamWriter sw = File.CreateText(history))
                {
                    if (items != null)
                    {
                        foreach (var item in items)
                        {
                            if (!string.IsNullOrEmpty(item)) sw.WriteLine(item);
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                EmitException(exc);
            }
        }

        /// <summary>
        /// Falls back to DefaultPathes when the file is missing or reading fails, and to the home
        /// folder alone when the file is empty.
        /// </summary>
        public string[] ReadHistory()
        {
            try
            {
                if (File.Exists(history))
                {
                    string[] hist = File.ReadAllLines(history);
                    return hist.Length > 0 ? hist : new string[] { Environment.GetFolderPath(Environment.SpecialFolder.Personal) };
                }
                else
                {
                    return DefaultPathes;
                }

            }
            catch (Exception exc)
            {
                EmitException(exc);
            }
            return DefaultPathes;

        }

        /// <summary>
        /// "home", alone or as the first part of a path, stands for the home folder.
        /// </summary>
        string ConvertSpecialPathes(string path)
        {
            // For "home/docs" the first four characters are cut and the home folder is prefixed,
            // giving the home folder followed by "/docs". "homework" is left unchanged because it
            // needs the slash.
            if (path.Equals("home", StringComparison.OrdinalIgnoreCase) || path.StartsWith("home/", StringComparison.OrdinalIgnoreCase))
            {
                return Environment.GetFolderPath(Environment.SpecialFolder.Personal) + path.Substring(4);
            }
            return path;
        }

        void ConvertSpecialPathes(StringCollection files)
        {
            for (int i = 0; i < files.Count; i++)
                files[i] = ConvertSpecialPathes(files[i]);
        }
        /// <summary>
        /// Delivers res to the Result listener, if one is set; remote completions arrive here
        /// through the client as well.
        /// </summary>
        public void EmitResult(object res)
        {
            if (Result != null)
            {
                Result(res);
            }
        }

        public void EmitException(Exception exc)
        {
            // A null result goes out first so a listener waiting for completion is released even
            // on failure. A failed or cancelled download from DoCopy never reaches its swapped
            // handler, so the normal one is restored here.
            client.Result = EmitResult;
            EmitResult(null);
            if (Exceptions != null)
                Exceptions(exc);
        }
    }
   
}
