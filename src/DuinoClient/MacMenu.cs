/*
 * Replaces the Edit menu's contents with items that call MainWindow actions. It also acts as that
 * menu's delegate, refreshing which items are enabled each time the menu opens.
 */
using System;
using MonoMac.AppKit;
using MonoMac.Foundation;


namespace DuinoClient
{
	class MacMenu : NSMenuDelegate
	{
		MainWindow _win;
		NSMenuItem copy, paste, delete, rename;
		public MacMenu (MainWindow win)
		{
			_win = win;
		}

		public void SetEditMenu(NSMenuItem item)
		{
			var submenu = new NSMenu ("Edit");
			copy = new NSMenuItem ("Copy", _win.DoCopy);
			paste = new NSMenuItem ("Paste", _win.DoPaste);
			delete = new NSMenuItem ("Delete", _win.DoDelete);
			var mkdir = new NSMenuItem ("New Folder", _win.DoNewFolder);
			rename = new NSMenuItem ("Rename", _win.BeginRename);
			var history = new NSMenuItem ("Edit History", _win.EditHistory);

			submenu.AddItem (copy);
			submenu.AddItem (paste);
			submenu.AddItem (delete);
			submenu.AddItem (NSMenuItem.SeparatorItem);
			submenu.AddItem (mkdir);
			submenu.AddItem (rename);
			submenu.AddItem (NSMenuItem.SeparatorItem);
			submenu.AddItem (history);
			// With auto-enabling off, the Enabled values set in MenuWillOpen are the ones that
			// show.
			submenu.AutoEnablesItems = false;

			item.Submenu = submenu;
			submenu.Delegate = this;
		}

		/// <summary>
		/// Requires SetEditMenu to have run first; New Folder and Edit History are never disabled
		/// here.
		/// </summary>
		public override void MenuWillOpen (NSMenu menu)
		{
			var e = _win.GetMenuArgs ();
			copy.Enabled = e.Copy;
			paste.Enabled = e.FilesAvailable;
			delete.Enabled = e.Delete;
			rename.Enabled = e.Rename;
		}

		public override void MenuWillHighlightItem (NSMenu menu, NSMenuItem item)
		{

		}
	}
}
