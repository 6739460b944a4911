// Stands in for the networked device on Linux: serves one folder over HTTP in the form that
// DuinoFinder's HttpClient reads, and answers the discovery datagram on UDP port 8221.
// Usage: DuinoServer.exe <folder> [http port]
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using DuinoClient;
using MonoMobile.Dialogs.Remote.Discovery;

namespace DuinoServer
{
	public class Program
	{
		public static void Main (string[] args)
		{
			Start (args [0], args.Length > 1 ? int.Parse (args [1]) : 8221);
			Thread.Sleep (Timeout.Infinite);
		}

		public static void Start (string folder, int port)
		{
			string root = Path.GetFullPath (folder).TrimEnd (Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
			var http = new HttpListener ();
			http.Prefixes.Add ("http://127.0.0.1:" + port + "/");
			http.Start ();
			Run (() => Serve (root, http.GetContext ()));

			var udp = new UdpClient (new IPEndPoint (IPAddress.Loopback, 8221));
			byte[] answer = SerializerHelpers.Serialize (new ResponseMessage {
				Description = "DuinoServer", IPAddress = "127.0.0.1", IPPort = port, PathPrefix = "/"
			});
			Run (() => {
				var sender = new IPEndPoint (IPAddress.Any, 0);
				udp.Receive (ref sender);
				udp.Send (answer, answer.Length, sender);
			});
			Console.WriteLine ("serving " + root + " on http://127.0.0.1:" + port + "/");
		}

		static void Run (Action step)
		{
			new Thread (() => {
				while (true) {
					// A client that goes away while its reply is going out ends that request only.
					try {
						step ();
					} catch (Exception e) {
						Console.WriteLine (e.Message);
					}
				}
			}) { IsBackground = true }.Start ();
		}

		static void Serve (string root, HttpListenerContext context)
		{
			var request = context.Request;
			var response = context.Response;
			string reply = "OK";
			try {
				string path = LocalPath (root, request.RawUrl.Split ('?') [0]);
				switch (request.HttpMethod) {
				case "GET":
					if (Directory.Exists (path))
						reply = Listing (path);
					else if (File.Exists (path)) {
						using (var file = File.OpenRead (path))
							file.CopyTo (response.OutputStream);
						reply = null;
					} else
						throw new FileNotFoundException ();
					break;
				case "PUT":
				case "POST":
					Directory.CreateDirectory (Path.GetDirectoryName (path));
					using (var file = File.Create (path))
						request.InputStream.CopyTo (file);
					break;
				case "DELETE":
					if (Directory.Exists (path))
						Directory.Delete (path);
					else if (File.Exists (path))
						File.Delete (path);
					else
						throw new FileNotFoundException ();
					break;
				case "MOVE":
					string name = new StreamReader (request.InputStream).ReadToEnd ();
					string target = Inside (root, Path.Combine (Path.GetDirectoryName (path), name));
					if (Directory.Exists (path))
						Directory.Move (path, target);
					else if (File.Exists (path))
						File.Move (path, target);
					else
						throw new FileNotFoundException ();
					break;
				default:
					response.StatusCode = 405;
					break;
				}
			} catch (FileNotFoundException) {
				response.StatusCode = 404;
				reply = "not found";
			} catch (UnauthorizedAccessException) {
				response.StatusCode = 403;
				reply = "forbidden";
			} catch (Exception e) {
				response.StatusCode = 500;
				reply = e.Message;
			}
			if (reply != null) {
				byte[] text = Encoding.UTF8.GetBytes (reply);
				response.OutputStream.Write (text, 0, text.Length);
			}
			response.Close ();
		}

		/// <summary>
		/// Maps a URL path into root; empty segments are passed over.
		/// </summary>
		static string LocalPath (string root, string urlPath)
		{
			string path = root;
			foreach (string segment in urlPath.Split ('/').Where (s => s.Length > 0))
				path = Path.Combine (path, Uri.UnescapeDataString (segment));
			return Inside (root, path);
		}

		static string Inside (string root, string path)
		{
			path = Path.GetFullPath (path);
			if (!(path + Path.DirectorySeparatorChar).StartsWith (root, StringComparison.Ordinal))
				throw new UnauthorizedAccessException ();
			return path;
		}

		/// <summary>
		/// One line per entry: date and size (or "dir"), then a link whose text is the escaped name.
		/// </summary>
		static string Listing (string folder)
		{
			var page = new StringBuilder ("<html><body>\n");
			foreach (var info in new DirectoryInfo (folder).GetFileSystemInfos ()) {
				var file = info as FileInfo;
				string name = Uri.EscapeDataString (info.Name);
				page.AppendFormat ("{0} {1}<a href=\"{2}{3}\">{2}</a><br>\n", info.LastWriteTime.ToString ("yyyy-MM-dd HH:mm"),
					file != null ? file.Length.ToString () : "dir", name, file != null ? "" : "/");
			}
			return page.Append ("</body></html>\n").ToString ();
		}
	}
}
