/*
 * Sends the text of the upper editable pane to a URL with PUT or POST, or fetches the URL with
 * GET, and shows the reply in the read-only pane. Each request disables the controls through
 * BeginWait. The WebClient completion events are moved onto the GTK main loop, where CheckArgs
 * re-enables the controls and then either fills the panes or reports the error.
 */
using System;
using System.Runtime;
using Gdk;
using Gtk;
using MonoMobile.Dialogs;
using System.ComponentModel;
using System.Net;

namespace DuinoClient
{
	public class JSEditor : Gtk.Window 
	{		
		private WebClient client;
		private Button btn_apply;
		private TextView text_out, text_in;
		private HBox cmdLine;
		private ComboBoxEntry pathSelect, methodSelect;

		public JSEditor (MainWindow main, string initAddr) : base(Gtk.WindowType.Toplevel)
		{			
			Title = "JSEditor";
			WindowPosition = WindowPosition.Center;

			// main vert box
			var vbox = new VBox();
			vbox.Spacing = 6;
			BorderWidth = 6;

			// input window
			text_out = new TextView();
			var scrollout = new ScrolledWindow();
			scrollout.Add (text_out);
			scrollout.ShadowType = ShadowType.EtchedIn;

			// output window
			text_in = new TextView();
			text_in.Editable = false;
			text_in.ModifyBase (StateType.Normal, new Color (180, 180, 180));
			var scrollin = new ScrolledWindow();
			scrollin.Add(text_in);
			scrollin.ShadowType = ShadowType.EtchedOut;

			// buttons and cmdline
			vbox.PackEnd (Buttons (), false, false, 0);
			vbox.PackEnd (scrollin, true, true, 5);
			vbox.PackEnd (scrollout, true, true, 5);
			vbox.PackStart (CmdLine(initAddr), false, false, 0);

			Add (vbox);
			DeleteEvent += new DeleteEventHandler(OnDeleteEvent);
			Child.ShowAll ();
			DefaultWidth = 400;
			DefaultHeight = 300;

			client = new WebClient ();
			client.DownloadStringCompleted += new DownloadStringCompletedEventHandler(client_DownloadStringCompleted);
			client.UploadStringCompleted += new UploadStringCompletedEventHandler(client_UploadStringCompleted);
		}

		private Widget Buttons()
		{
			btn_apply = new Button ();
			btn_apply.Label = "Send";

			var btnCancel = new Button ();
			btnCancel.Label = "Cancel";

			var hbox = new HBox();
			hbox.Spacing = 6;
			hbox.PackEnd (btnCancel, false, false, 0);
			hbox.PackEnd (btn_apply, false, false, 0);
			btnCancel.Clicked += new EventHandler (HandleCancelClicked);
			btn_apply.Clicked += new EventHandler (HandleApplyClicked);
			return hbox;
		}

		private Widget CmdLine(string addr)
		{
			cmdLine = new HBox (false, 6);
			if (String.IsNullOrEmpty(addr)) {
				addr = "http://";
			}
			pathSelect = new ComboBoxEntry (new string[] { addr });
			pathSelect.Active = 0;
			// Pressing Enter in the URL entry sends the request the same way the Send button does.
			pathSelect.Entry.Activated += HandleApplyClicked;
			// Index 0 is GET; HandleApplyClicked treats any other Active value as an upload and
			// passes the entry's text as the HTTP method.
			methodSelect = new ComboBoxEntry (new string[] { "GET", "PUT", "POST" });
			methodSelect.Active = 0;
			methodSelect.SetSizeRequest (80, 25);
			cmdLine.PackEnd (methodSelect, false, false, 6);
			cmdLine.Add (pathSelect);

			return cmdLine;
		}			

		void HandleCancelClicked (object sender, EventArgs e)
		{
			// When a request is pending, the "canceled" text stays in place, because CheckArgs
			// rejects the cancelled result without touching the panes.
			if (client.IsBusy) {
				client.CancelAsync ();
				text_in.Buffer.Text = "canceled";
			} else {
				OnDeleteEvent (sender, e);
			}
		}

		void HandleApplyClicked (object sender, EventArgs e)
		{
			try
			{
				BeginWait ();
				if (methodSelect.Active != 0) {
					client.Headers.Add ("Content-Type: text/js");
					client.UploadStringAsync (new Uri (pathSelect.ActiveText), methodSelect.ActiveText, text_out.Buffer.Text);
				} else {
					client.DownloadStringAsync(new Uri(pathSelect.ActiveText));
				}
			}catch(Exception ex){ 
				EndWait ();
				HandleExceptions (ex);
			}
		}

		#region Async call completed handlers
		// The client may complete on a worker thread, so the panes are filled on the GTK main loop.
		void client_UploadStringCompleted (object sender, UploadStringCompletedEventArgs e)
		{
			Threads.AddIdle (0, () => {
				if (CheckArgs (e)) {
					text_in.Buffer.Text = e.Result;
				}
				return false;
			});
		}

		void client_DownloadStringCompleted (object sender, DownloadStringCompletedEventArgs e)
		{
			Threads.AddIdle (0, () => {
				if (CheckArgs (e)) {
					// GET fills both panes, so the fetched text also lands in the editable pane,
					// ready to be sent back with PUT or POST.
					text_in.Buffer.Text = e.Result;
					text_out.Buffer.Text = e.Result;
				}
				return false;
			});
		}
		#endregion

		#region Waiting functions
		/// <summary>
		/// Runs on the main loop for each completion and re-enables the controls first. A
		/// cancellation has a null Error, so HandleExceptions shows nothing, and on an error or a
		/// cancel the panes are left untouched.
		/// </summary>
		private bool CheckArgs (AsyncCompletedEventArgs e)
		{
			EndWait ();
			if (e.Error != null || e.Cancelled) {
				HandleExceptions (e.Error);
				return false;
			}
			return true;
		}

		private void BeginWait ()
		{
			btn_apply.Sensitive = false;
			cmdLine.Sensitive = false;
			text_in.Sensitive = false;
			text_out.Sensitive = false;
		}

		private void EndWait ()
		{
			btn_apply.Sensitive = true;
			cmdLine.Sensitive = true;
			text_in.Sensitive = true;
			text_out.Sensitive = true;
		}
		#endregion

		#region Exception handling
		/// <summary>
		/// A null exception, as on cancellation, is ignored; otherwise the stack trace goes to the
		/// console and a modal error dialog is queued on the main loop.
		/// </summary>
		private void HandleExceptions (Exception ex)
		{
			if (ex == null) {
				return;
			}
			Console.WriteLine (ex.StackTrace);
			Threads.AddIdle (0, () => {
				var msgdialog = new MessageDialog (this, DialogFlags.DestroyWithParent, MessageType.Error, ButtonsType.Close, false, ex.Message);
				msgdialog.Title = "an error has occurred";
				msgdialog.Run ();
				msgdialog.Destroy ();
				return false;
			});
		}
		#endregion

		protected void OnDeleteEvent (object sender, EventArgs a)
		{			
			// Also reached from Cancel when no request is running; it cancels any pending request,
			// releases the client, then destroys the window.
			client.CancelAsync ();
			client.Dispose ();
			Destroy ();
			Dispose ();
		}
	}
}
