/*
 * Holds the display text for one directory entry, built from a FileSystemInfo or from separate
 * name, date and size strings.
 */
using System.IO;

namespace DuinoClient
{
    public class FileSystemItem
    {
        public bool IsDir {get; private set;}	
		public string Name  {get; private set;}	
		public string Size  {get; private set;}	
		public string Date  {get; private set;}
        /// <summary>
        /// Size text shown for every directory.
        /// </summary>
        public static string DirSize = "--";

        public FileSystemItem(string name, bool isDir, string date, string size)
        {
            Name = name;
            IsDir = isDir;            
            Size = size;
            Date = date;
        }
		
		public static FileSystemItem Directory(string name, string date)
		{
            return new FileSystemItem(name, true, date, DirSize);
		}
		
		public static FileSystemItem File(string name, string date, string size)
		{
            return new FileSystemItem(name, false, date, size);
		}

        public static FileSystemItem FromFSInfo(FileSystemInfo info)
        {
            
            // Dates use the current culture's default format, and file sizes are bytes with a " B"
            // suffix, such as "1024 B".
            if (info is DirectoryInfo)
                return Directory(info.Name, info.LastWriteTime.ToString());
            else
                return File(info.Name, info.LastWriteTime.ToString(), (info as FileInfo).Length + " B");
                
        }
    }
}
