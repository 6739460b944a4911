/*
 * Lists servers found by UDP discovery and lets the user pick one. The constructor starts a
 * UsidClient and sends a probe. Each reply is deserialized into a ResponseMessage and added as a
 * row holding a description and a URL. Apply hands the selected URL to MainWindow.SetPath, and
 * every close path stops the UDP client before destroying the window.
 */
using System;
using Gtk;
using MonoMobile.Dialogs;
using MonoMobile.Dialogs.Remote.Discovery;
using System.Net.Sockets;
using System.Net;

namespace DuinoClient
{
	public class ServerSelect : Window 
	{		
		UsidClient uclient;
		ListStore lstore;
		TreeView tview;
		Button btn_apply;

		private MainWindow _main;

		public ServerSelect(MainWindow main) : base(WindowType.Toplevel)
		{
			_main = main;
			Build ();
			// LocalPort is left at 0, so the socket binds to an ephemeral port.
			uclient = new UsidClient ();
			uclient.EnableBroadcast = true;
			uclient.DataReceived += DataReceived;
			uclient.Start( );
			// A one-byte zero payload is sent to UDP port 8221 on the limited broadcast address, or
			// on the address in DUINOFINDER_DISCOVERY. Replies come back to the port chosen by Start.
			uclient.SendTo( Environment.GetEnvironmentVariable("DUINOFINDER_DISCOVERY") ?? "255.255.255.255", 8221, new byte[1] { 0 });
		}

		private void Build()
		{
			Title = "Server found:";			
			WindowPosition = WindowPosition.Center;
			BorderWidth = 6;
			var vbox = new VBox();
			vbox.Spacing = 6;
			vbox.PackEnd (CmdLine(), false, false, 0);
			vbox.Add (Listview ());
			Add (vbox);
			this.DeleteEvent += new DeleteEventHandler(OnDeleteEvent);
			Child.ShowAll();
			DefaultWidth = 400;
			DefaultHeight = 300;
		}

		private Widget CmdLine()
		{
			btn_apply = new Button();
			btn_apply.Label = "Apply";
			// Apply stays disabled until exactly one row is selected.
			btn_apply.Sensitive = false;

			Button btnCancel = new Button();
			btnCancel.Label = "Cancel";

			var hbox = new HBox();
			hbox.Spacing = 6;
			hbox.PackEnd(btnCancel, false, false, 0);
			hbox.PackEnd(btn_apply, false, false, 0);
			btnCancel.Clicked += new EventHandler(OnDeleteEvent);
			btn_apply.Clicked += new EventHandler(HandleApplyClicked);

			return hbox;
		}

		void HandleApplyClicked (object sender, EventArgs e)
		{
			TreeIter iter;
			if (tview.Selection.GetSelected (out iter)) {
				var pth = lstore.GetValue (iter, 1).ToString();
				_main.SetPath (pth);
				OnDeleteEvent (null, null);
			}
		}

		private Widget Listview()
		{
			// Column 0 is the description shown as Name; column 1 is the URL that Apply reads.
			lstore = new ListStore (typeof(string), typeof(string));
			tview = new TreeView (lstore);

			var c = tview.AppendColumn ("Name", new CellRendererText (), "text", 0);
			c.Resizable = true;
			c.MinWidth = 100;
			tview.AppendColumn ("IP Address", new CellRendererText (), "text", 1);

			tview.Selection.Changed += ( (sender, e) => {
				btn_apply.Sensitive = tview.Selection.CountSelectedRows() == 1;
			});

			return tview;
		}			

		public void DataReceived(object sender, DataReceivedEventArgs e)
		{
			var resp = (ResponseMessage)SerializerHelpers.Deserialize(e.Data, typeof(ResponseMessage));
			var path = "http://" + resp.IPAddress + (resp.IPPort == 80 ? null : ":" + resp.IPPort) + '/';
			var iter = lstore.AppendValues(resp.Description, path);
			// Only the first reply is selected automatically, which also enables Apply; later rows
			// leave the selection alone.
			if (tview.Selection.CountSelectedRows () == 0) {
				tview.Selection.SelectIter (iter);
			}
		}

		protected void OnDeleteEvent (object sender, EventArgs a)
		{
			// Stopping sets the flag that makes later receive callbacks return early, so no more
			// rows are added.
			uclient.Stop( );
			Destroy ();
			Dispose();
		}

	}
}
