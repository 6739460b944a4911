/*
 * A GTK# file browser window that lists a local or device directory as a tree and lets the user
 * copy, paste, delete, rename and create folders. MainWindow hands its work to an FSReader and
 * gets answers back through delegates: IsRemote starts the wait state, DoStep advances the
 * progress bar, Result delivers the outcome and Exceptions reports errors. The treepath field
 * records which row a pending result belongs to; when it is null, results fill the top level of
 * the tree. Delete and rename swap the Result delegate for their own handler, and that handler
 * restores the default. MTreeView passes right clicks, double clicks and copy/paste keys to the
 * window's handlers, and EditArgs turns the selection count into enabled menu items.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Collections.Specialized;
using System.Collections.Generic;
using Gtk;
using System.Linq;

namespace DuinoClient
{
/// <summary>
/// Main window: a path box with history, a tree with four columns and a status bar with progress,
/// all driven by FSReader callbacks.
/// </summary>
public class MainWindow: Gtk.Window
{
    /// <summary>
    /// Does the listing, copy, paste, delete, rename and history storage; its results come back
    /// only through the delegates set in the constructor.
    /// </summary>
    private FSReader reader;

    /// <summary>
    /// Custom response ids for the Edit History dialog; they are positive, so they cannot collide
    /// with GTK's built-in negative ResponseType values.
    /// </summary>
    private const int ResponseCancel = 1;
    private const int ResponseClearAll = 2;
    private const int ResponseClearSelection = 3;

    /// <summary>
    /// Only writes the entry text; any reload follows from the pathSelect.Changed handler.
    /// </summary>
    public void SetPath(string path)
    {
        pathSelect.Entry.Text = path;
    }

    Statusbar statusbar;
    ProgressBar progressbar;
    ComboBoxEntry pathSelect;
    // Set while Edit History removes rows from pathSelect's list, which raises Changed per row.
    bool editingHistory;
    TreeView treeview;
    Button btn_refresh;
    Button btn_cancel;
    Gdk.Pixbuf dirimg, fileimg;
    TreeStore tstore;
    MacHelper mac;
    /// <summary>
    /// String form of the TreePath that the next Result should fill or update, such as "0:2"; null
    /// sends listing results to the top level.
    /// </summary>
    private string treepath;

    /// <summary>
    /// Order matters: reader must exist before Build, because CmdLine reads the history from it,
    /// and the icons must be loaded before any result adds rows.
    /// </summary>
    public MainWindow(): base(WindowType.Toplevel)
    {
        reader = new FSReader();
        mac = new MacHelper();
        reader.Exceptions = delegate(Exception ex) {
            HandleExceptions(ex);
        };
        reader.IsRemote = delegate(int arg) {
            BeginWait(arg);
        };
        reader.Result = delegate(object obj) {
            DefaultResultHandle(obj);
        };
        reader.SetClipboardFileList = delegate(StringCollection sc) {
            mac.SetClipboard(sc);
        };
        reader.DoStep = delegate() {
            // One step per DoStep call; BeginWait sets the bar's Upper to the expected count.
            progressbar.Adjustment.Value += 1;
        };

        dirimg = IconLoader.LoadIcon(this, Stock.Directory, IconSize.SmallToolbar);
        fileimg = IconLoader.LoadIcon(this, Stock.File, IconSize.SmallToolbar);

        Build();
        // Build calls ShowAll, which also shows the progress bar, so it is hidden here until a
        // wait begins.
        progressbar.Hide();
        mac.InitNSMenu(this);
        // Selecting the first history entry fires Changed while the entry is unfocused, which
        // loads that path at startup.
        pathSelect.Active = 0;
    }

    private void Build()
    {
        this.Title = "DuinoFinder";
        WindowPosition = WindowPosition.Center;
        BorderWidth = 6;

        VBox vb_main = new VBox();
        vb_main.Spacing = 6;
        vb_main.PackStart(MainMenuBar(), false, true, 0);
        vb_main.PackStart(CmdLine(), false, false, 0);
        vb_main.Add(Treeview());
        vb_main.PackEnd(StatusBar(), false, true, 0);
        this.Add(vb_main);
        this.DeleteEvent += new Gtk.DeleteEventHandler(OnDeleteEvent);
        // Shows the children before the window itself, so the constructor can hide the progress
        // bar afterwards.
        Child.ShowAll();
        this.DefaultWidth = 800;
        this.DefaultHeight = 600;
        this.Show();
    }

    private MenuBar MainMenuBar()
    {
        MenuBar mainbar = new MenuBar();

        Menu menu_file = new Menu();
        MenuItem mi_exit = new MenuItem("Exit");
        mi_exit.Activated += delegate(object sender, EventArgs e) {
            // Passes null arguments; OnDeleteEvent only sets RetVal when it gets real arguments.
            OnDeleteEvent(null, null);
        };
        menu_file.Append(mi_exit);
        MenuItem m_file = new MenuItem("File");
        m_file.Submenu = menu_file;
        mainbar.Append(m_file);

        mainbar.Append(Menu_Edit());

        MenuItem m_hist = new MenuItem("History");
        Menu menu_history = new Menu();
        MenuItem mi_hist_edit = new MenuItem("Edit History");
        menu_history.Append(mi_hist_edit);
        m_hist.Submenu = menu_history;
        mainbar.Append(m_hist);
        mi_hist_edit.Activated += EditHistory;

        MenuItem m_Commands = new MenuItem("Commands");
        MenuItem m_JSEditor = new MenuItem("JSEditor");
        m_Commands.Submenu = new Menu();
        (m_Commands.Submenu as Menu).Append(m_JSEditor);
        m_JSEditor.Activated += openJSEditor;
        mainbar.Append(m_Commands);

        return mainbar;
    }

    private Widget CmdLine()
    {
        Button btn_goparent = new Button();
        Image img_goparent = new Image(IconLoader.LoadIcon(this, Stock.GoUp, IconSize.Menu));
        btn_goparent.Image = img_goparent;
        // Built from a string array, so the combo's model is a ListStore with the text in column
        // 0; GetHistory and the Activated handler rely on that layout.
        pathSelect = new ComboBoxEntry(reader.ReadHistory());

        btn_refresh = new Button();
        Image img_refresh = new Image(IconLoader.LoadIcon(this, Stock.Refresh, IconSize.Menu));
        btn_refresh.Image = img_refresh;
        btn_cancel = new Button();
        Image img_cancel = new Image(IconLoader.LoadIcon(this, Stock.Cancel, IconSize.Menu));
        btn_cancel.Image = img_cancel;
        btn_cancel.Sensitive = false;
        Button btn_connect = new Button();
        Image img_connect = new Image(IconLoader.LoadIcon(this, Stock.Connect, IconSize.Menu));
        btn_connect.Image = img_connect;

        HBox hb_path = new HBox();
        hb_path.Spacing = 6;
        hb_path.PackStart(btn_goparent, false, false, 0);
        hb_path.Add(pathSelect);
        hb_path.PackEnd(btn_connect, false, false, 0);
        hb_path.PackEnd(btn_cancel, false, false, 0);
        hb_path.PackEnd(btn_refresh, false, false, 0);

        btn_connect.Clicked += delegate(object sender, EventArgs e) {
            ServerSelect win = new ServerSelect(this);
            win.Show();
        };
        btn_goparent.Clicked += delegate(object sender, EventArgs e) {
            string parentPath = reader.GetParentDir(pathSelect.Entry.Text);
            // A null parent leaves the path unchanged.
            if (parentPath != null) pathSelect.Entry.Text = parentPath;
        };
        btn_refresh.Clicked += delegate(object sender, EventArgs e) {
            Reload();
        };
        btn_cancel.Clicked += delegate(object sender, EventArgs e) {
            reader.Cancel();
            // Cancelling ends the wait here directly rather than through a result callback.
            EndWait();
        };
        // Reloads only for changes made while the entry is unfocused (choosing from the list or
        // setting Text in code); typing goes through Activated instead, so each keystroke does not
        // start a reload. Rows removed by Edit History start none either.
        pathSelect.Changed += delegate(object sender, EventArgs e) {
            if (!pathSelect.Entry.HasFocus && !editingHistory)
            {
                Reload();
            }
        };
        // Enter adds the typed path to the front of the history unless it is already there, saves
        // the history and reloads. For example, "/tmp" that is not yet in the list is prepended
        // and saved, while one already listed only reloads.
        pathSelect.Entry.Activated += delegate(object sender, EventArgs e) {
            bool found = false;
            foreach (object o in pathSelect.Model as ListStore)
            {
                object[] objs = o as object[];
                if (objs[0].ToString() == pathSelect.ActiveText)
                {
                    found = true;
                    break;
                }
            }
            if (!found)
            {
                pathSelect.PrependText(pathSelect.ActiveText);
                reader.SaveHistory(GetHistory());
            }
            Reload();
        };

        return hb_path;
    }

    private Widget StatusBar()
    {
        statusbar = new Statusbar();
        statusbar.Spacing = 6;
        statusbar.HasResizeGrip = false;

        progressbar = new ProgressBar();
        statusbar.PackEnd(progressbar, false, true, 0);

        return statusbar;
    }

    private void openJSEditor(object sender, EventArgs e)
    {
        // The editor receives a URL only when the current path is remote; for local paths it gets
        // null.
        string remoteUrl = reader.IsRemotePath(pathSelect.Entry.Text) ? pathSelect.Entry.Text : null;
        JSEditor jse = new JSEditor(this, remoteUrl);
        jse.Show();
    }

    public EditArgs GetMenuArgs()
    {
        int cnt = treeview.Selection.CountSelectedRows();
        // Combines the number of selected rows with whether the clipboard holds files; EditArgs
        // derives each item's state from these two.
        return new EditArgs(cnt, mac.ClipboardHasFiles());
    }


    private MenuItem Menu_Edit()
    {
        MenuItem cop = new MenuItem("Copy");
        cop.Activated += DoCopy;
        MenuItem pas = new MenuItem("Paste");
        pas.Activated += DoPaste;
        MenuItem del = new MenuItem("Delete");
        del.Activated += DoDelete;
        MenuItem newFolder = new MenuItem("New Folder");
        newFolder.Activated += DoNewFolder;
        MenuItem ren = new MenuItem("Rename");
        ren.Activated += BeginRename;

        Menu menu_edit = new Menu();
        menu_edit.Append(cop);
        menu_edit.Append(pas);
        menu_edit.Append(del);
        menu_edit.Append(new SeparatorMenuItem());
        menu_edit.Append(newFolder);
        menu_edit.Append(ren);

        MenuItem m_Edit = new MenuItem("Edit");
        m_Edit.Submenu = menu_edit;

        // Sensitivity is recomputed every time the Edit menu opens; New Folder is always enabled.
        m_Edit.Activated += delegate(object sender, EventArgs e) {
            EditArgs args = GetMenuArgs();
            cop.Sensitive = args.Copy;
            pas.Sensitive = args.FilesAvailable;
            del.Sensitive = args.Delete;
            ren.Sensitive = args.Rename;
        };

        return m_Edit;
    }

    private string PathFromIter(TreeIter iter)
    {
        // Column 1 holds the bare name; walking up through the parents builds the path relative to
        // the current root. For "a" inside "docs" with root "/home" the result is "/home/docs/a",
        // plus a trailing '/' when the row is a folder. On the device each name is escaped for the URL.
        Func<string, string> name = n => reader.IsRemotePath(pathSelect.Entry.Text) ? Uri.EscapeDataString(n) : n;
        string path = name(tstore.GetValue(iter, 1).ToString());
        TreeIter parent;
        TreeIter curr = iter;
        while (tstore.IterParent(out parent, curr))
        {
            path = name((tstore.GetValue(parent, 1)).ToString()) + '/' + path;
            curr = parent;
        }

        // Ensures exactly one '/' between root and relative path: "/home" becomes "/home/", while
        // "/home/" stays as it is.
        string rootpath = pathSelect.Entry.Text;
        if (rootpath.Last() != '/') rootpath += '/';
        // Folders get a trailing '/', which is how the reader receives directory paths from
        // PathFromIter.
        if (IsDir(iter))
        {
            path += '/';
        }
        return rootpath + path;
    }

    /// <summary>
    /// Clearing first lets the listing result fill an empty top level.
    /// </summary>
    private void Reload()
    {
        tstore.Clear();
        reader.GetDirInfo(pathSelect.Entry.Text);
    }

    /// <summary>
    /// Quits the GTK loop, sets RetVal true to stop GTK's default destroy, then terminates the
    /// NSApplication so the whole process ends.
    /// </summary>
    protected void OnDeleteEvent(object sender, DeleteEventArgs a)
    {
        Gtk.Application.Quit();
        if (a != null)
        {
            a.RetVal = true;
        }
        MonoMac.AppKit.NSApplication.SharedApplication.Terminate(new MonoMac.Foundation.NSObject());
    }

    private Widget Treeview()
    {
        // MTreeView skips its own handling of right clicks, double clicks and the copy/paste key
        // combinations, so the two handlers attached below deal with them.
        treeview = new MTreeView();
        treeview.RulesHint = true;
        treeview.ButtonPressEvent += new ButtonPressEventHandler(HandleTVButtonPressEvent);
        treeview.KeyPressEvent += new KeyPressEventHandler(HandleTVKeyPressEvent);
        ScrolledWindow scrolled_tree = new ScrolledWindow();
        scrolled_tree.ShadowType = ShadowType.EtchedIn;
        scrolled_tree.Add(treeview);

        // Columns: 0 icon, 1 name, 2 date, 3 size. Column 3 also marks folders, because it holds
        // FileSystemItem.DirSize for them (see IsDir).
        treeview.Model = tstore = new TreeStore(typeof(Gdk.Pixbuf), typeof(string), typeof(string), typeof(string));
        treeview.Selection.Mode = SelectionMode.Multiple;

        Gtk.CellRendererPixbuf cr_pix = new CellRendererPixbuf();
        cr_pix.Xalign = 0;
        TreeViewColumn col_name = treeview.AppendColumn("", cr_pix, new object[]{"pixbuf", 0});
        col_name.Sizing = TreeViewColumnSizing.Autosize;
        CellRendererText cr_text = new CellRendererText();
        // The name cell is editable. BeginRename and DoNewFolder start editing through SetCursor;
        // a finished edit goes to DoRename and an abandoned one to CancelRename.
        cr_text.Editable = true;
        cr_text.Edited += DoRename;
        cr_text.EditingCanceled += CancelRename;
        col_name = treeview.AppendColumn("Name", cr_text, new object[]{"text", 1});
        col_name.Resizable = true;
        treeview.AppendColumn("Date", new Gtk.CellRendererText(), new object[]{"text", 2});

        cr_text = new CellRendererText();
        cr_text.Xalign = 1;
        cr_text.Xpad = 20;
        col_name = treeview.AppendColumn("Size", cr_text, new object[]{"text", 3});
        col_name.Resizable = true;
        treeview.AppendColumn(new TreeViewColumn());
        treeview.HeadersClickable = true;
        treeview.HeadersVisible = true;
        // Expanding a folder row asks the reader for its children (see RowExpandedHandle).
        treeview.RowExpanded += RowExpandedHandle;
        return scrolled_tree;
    }

    /// <summary>
    /// Returns the history in list order, or null when the list is empty; n is reset and reused as
    /// the write index inside Foreach.
    /// </summary>
    private string[] GetHistory()
    {
        int n = pathSelect.Model.IterNChildren();
        if (n == 0) return null;
        string[] res = new string[n];
        n = 0;
        pathSelect.Model.Foreach((TreeModel mod, TreePath path, TreeIter iter) => {
            res[n++] = mod.GetValue(iter, 0).ToString();
            return false;
        });
        return res;
    }

    private void HandleTVKeyPressEvent(object o, KeyPressEventArgs e)
    {
        Console.WriteLine(e.Event.State);
        // Besides plain Control, also accepts exactly Meta with Mod1; any other extra modifier
        // disables the shortcut.
        if (e.Event.State == Gdk.ModifierType.ControlMask || e.Event.State == (Gdk.ModifierType.MetaMask | Gdk.ModifierType.Mod1Mask))
        {
            if (e.Event.Key == Gdk.Key.c)
            {
                DoCopy(o, e);
            }
            else if (e.Event.Key == Gdk.Key.v)
            {
                DoPaste(o, e);
            }
        }
    }

    private void HandleTVButtonPressEvent(object o, ButtonPressEventArgs e)
    {
        // A double click with a selection opens the first selected row if it is a folder, by
        // putting its path in the entry. Any other press, or a double click with nothing selected,
        // pops up the context menu.
        if (e.Event.Type == Gdk.EventType.TwoButtonPress && treeview.Selection.CountSelectedRows() > 0)
        {
            TreeIter iter;
            TreePath path = treeview.Selection.GetSelectedRows()[0];
            if (tstore.GetIter(out iter, path))
            {
                if (IsDir(iter))
                {
                    string curPath = PathFromIter(iter);
                    pathSelect.Entry.Text = curPath;
                }
                else
                {
                    Console.WriteLine("is file"); 
                }
            }
        }
        else
        {
            OpenContextMenu();
        }
    }

    /// <summary>
    /// Built fresh on each call, so sensitivity reflects the current selection; New Folder and Edit
    /// History are always enabled.
    /// </summary>
    private void OpenContextMenu()
    {
        EditArgs menuArgs = GetMenuArgs();

        MenuItem cop = new MenuItem("Copy");
        cop.Activated += DoCopy;
        cop.Sensitive = menuArgs.Copy;

        MenuItem pas = new MenuItem("Paste");
        pas.Activated += DoPaste;
        pas.Sensitive = menuArgs.FilesAvailable;

        MenuItem del = new MenuItem("Delete");
        del.Activated += DoDelete;
        del.Sensitive = menuArgs.Delete;

        MenuItem newFolder = new MenuItem("New Folder");
        newFolder.Activated += DoNewFolder;

        MenuItem ren = new MenuItem("Rename");
        ren.Activated += this.BeginRename;
        ren.Sensitive = menuArgs.Rename;

        MenuItem mi_hist_edit = new MenuItem("Edit History");
        mi_hist_edit.Activated += EditHistory;

        Menu menu = new Menu();
        menu.Append(cop);
        menu.Append(pas);
        menu.Append(del);
        menu.Append(new SeparatorMenuItem());
        menu.Append(newFolder);
        menu.Append(ren);
        menu.Append(new SeparatorMenuItem());
        menu.Append(mi_hist_edit);
        menu.ShowAll();
        menu.Popup();
    }

    public void DoCopy(object sender, EventArgs ea)
    {
        // Descendants of other selected rows are dropped from the list first, so a folder and
        // items inside it are not both sent.
        reader.DoCopy(SelectionToPathlist());
    }

    /// <summary>
    /// Pastes the clipboard files into the single selected folder, or else into the current root.
    /// An empty or null clipboard does nothing.
    /// </summary>
    public void DoPaste(object sender, EventArgs ea)
    {
        StringCollection sc = mac.ClipboardFileList();
        if (sc == null || sc.Count == 0) return;

        string dirpath = null;
        TreePath[] treePaths = treeview.Selection.GetSelectedRows();
        TreeIter iter;
        if (treePaths.Length == 1 && tstore.GetIter(out iter, treePaths[0]) && IsDir(iter))
        {
            dirpath = PathFromIter(iter);
            // Recording the row makes DefaultResultHandle append the pasted items under that
            // folder instead of at the top level.
            this.treepath = treePaths[0].ToString();
        }

        if (dirpath == null)
        {
            dirpath = pathSelect.Entry.Text;
        }
        // Makes DefaultResultHandle keep the folder's existing children, so pasted items are added
        // to the folder rather than replacing its contents.
        this.isPaste = true;
        reader.DoPaste(dirpath, sc);
    }
            
    public void DoDelete(object sender, EventArgs ea)
    {
        // DeleteResultHandle restores the default handler once it runs.
        reader.Result = delegate(object obj) {
            DeleteResultHandle(obj);
        };

        reader.DoDelete(SelectionToPathlist());
    }

    /// <summary>
    /// Adds a placeholder folder row at the top level and opens its name for editing; isNewFolder
    /// makes DoRename create the folder instead of renaming it.
    /// </summary>
    public void DoNewFolder(object sender, EventArgs ea)
    {
        // The size column gets DirSize so that IsDir treats the placeholder as a folder.
        TreeIter iter = tstore.AppendValues(
            dirimg, "NewFolder", DateTime.Now.ToString(), FileSystemItem.DirSize
        );
        treeview.SetCursor(tstore.GetPath(iter), treeview.Columns[1], true);
        this.isNewFolder = true;
    }

    public void BeginRename(object sender, EventArgs ea)
    {
        // Uses the first selected row; the menus enable Rename only when exactly one row is
        // selected.
        TreePath path = treeview.Selection.GetSelectedRows()[0];
        TreeViewColumn col = treeview.Columns[1];
        treeview.SetCursor(path, col, true);
    }

    private void DoRename(object o, EditedArgs ea)
    {
        Console.WriteLine("render.Edited " + ea.NewText);
        TreeIter iter;
        // ea.Path is the string path of the edited row; if it no longer resolves, nothing is sent.
        if (!tstore.GetIterFromString(out iter, ea.Path))
            return;

        reader.Result = delegate(object obj) {
            RenameResultHandle(obj);
        };
        this.treepath = ea.Path;
        // A new folder's path is the root plus the typed name: "/home" and "docs" give
        // "/home/docs". A rename sends the row's full path and the new bare name.
        if (isNewFolder)
        {
            reader.InsertNewFolder(pathSelect.ActiveText + '/' + ea.NewText);
        }
        else
        {
            reader.Rename(PathFromIter(iter), ea.NewText);
        }
    }

    private void CancelRename(object o, EventArgs ea)
    {
        // A New Folder left without a name ends as a failed creation: its placeholder row goes.
        if (isNewFolder)
        {
            TreePath path;
            TreeViewColumn col;
            // The cursor still sits on the placeholder row that DoNewFolder created; with a null
            // result, RenameResultHandle removes that row and clears isNewFolder.
            treeview.GetCursor(out path, out col);
            this.treepath = path.ToString();
            RenameResultHandle(null);
        }
    }

    /// <summary>
    /// Removes rows from last to first, so earlier removals cannot shift paths still to be used.
    /// With rows 0 and 2 selected, removing 0 first would make path 2 point to a different row.
    /// </summary>
    private void RemoveSelection()
    {
        TreePath[] paths = treeview.Selection.GetSelectedRows();
        TreeIter iter;
        for (int i = paths.Length-1; i >= 0; i--)
        {
            if (tstore.GetIter(out iter, paths[i]))
            {
                tstore.Remove(ref iter);
            }
        }
    }

    /// <summary>
    /// Returns the text after the last '/' before any trailing slashes: "/home/docs" gives "docs",
    /// while "/home/docs/" gives "docs/" because the substring is taken from the untrimmed path. A
    /// path with no '/' comes back whole.
    /// </summary>
    private string NameFromPath(string path)
    {
        int n = path.TrimEnd('/').LastIndexOf('/');
        return path.Substring(n + 1);
    }

    private StringCollection SelectionToPathlist()
    {
        TreePath[] paths = treeview.Selection.GetSelectedRows();
        paths = RemoveDescendants(paths);
        StringCollection res = new StringCollection();
        TreeIter iter;
        for (int i = 0; i < paths.Length; i++)
        {
            if (tstore.GetIter(out iter, paths[i]))
            {
                res.Add(PathFromIter(iter));
            }
        }
        return res;
    }

    /// <summary>
    /// Modifies the given array in place: it nulls each path that lies under another path still
    /// present, then packs the rest. For example, [0, 0:1, 2] becomes [0, 2].
    /// </summary>
    private TreePath[] RemoveDescendants(TreePath[] items)
    {
        int cnt = 0;
        for (int i = 0; i < items.Length; i++)
        {
            for (int j = 0; j < items.Length; j++)
            {
                if (j == i) continue;
                if (items[j] != null && items[i].IsDescendant(items[j]))
                {
                    items[i] = null;
                    cnt++;
                    break;
                }
            }
        }

        // When nothing was dropped, the same array is returned.
        if (cnt == 0) return items;

        TreePath[] res = new TreePath[items.Length - cnt];
        int k = 0;
        for (int i = 0; i < res.Length; i++)
        {
            while (items[k] == null) k++;
            res[i] = items[k];
            k++;
        }

        return res;
    }

    /// <summary>
    /// Set by DoNewFolder and cleared by RenameResultHandle; it decides whether an edit creates a
    /// folder or renames one.
    /// </summary>
    private bool isNewFolder = false;
    /// <summary>
    /// Keeps BeginWait and EndWait paired, so repeated calls do not push extra status messages or
    /// pop ones never pushed.
    /// </summary>
    private bool isWaiting = false;
    private bool isPaste = false;

    /// <summary>
    /// Called through reader.IsRemote. Disables the tree, enables Cancel and shows progress, using
    /// message context 1, which EndWait pops. A count of zero or less leaves the previous Upper
    /// unchanged.
    /// </summary>
    private void BeginWait(int cnt)
    {
        if (isWaiting) return;
        isWaiting = true;
        treeview.Sensitive = false;
        btn_cancel.Sensitive = true;

        statusbar.Push(1, "loading ...");
        progressbar.Adjustment.Value = 0;
        if (cnt > 0)
        {
            progressbar.Adjustment.Upper = cnt;
        }
        progressbar.Show();
    }

    private void EndWait()
    {
        if (!isWaiting) return;

        isWaiting = false;
        treeview.Sensitive = true;
        btn_cancel.Sensitive = false;
        statusbar.Pop(1);
        progressbar.Hide();
    }

    /// <summary>
    /// Runs its work from the GTK idle loop; returning false makes it run once.
    /// </summary>
    private void DefaultResultHandle(object obj)
    {
        Gdk.Threads.AddIdle(1, delegate {
            EndWait();

            List<FileSystemItem> files = obj as List<FileSystemItem>;
            // A result that is not a file list counts as failure: the target row gets a cancel
            // icon and all its children are removed, since -1 never reaches zero in
            // RemoveChildren.
            if (files == null)
            {
                if (isPaste)
                {
                    isPaste = false;
                }
                TreeIter curIter;
                if (treepath != null && tstore.GetIterFromString(out curIter, treepath))
                {
                    Gdk.Pixbuf img = IconLoader.LoadIcon(this, Stock.Cancel, IconSize.Menu);
                    tstore.SetValue(curIter, 0, img);
                    RemoveChildren(curIter, -1);
                }
                treepath = null;
                return false;
            }

            TreeIter iter;
            if (treepath != null && tstore.GetIterFromString(out iter, treepath))
            {
                // New children are appended after the old ones, and then the first cnt old ones
                // are removed. A folder holding only its placeholder that receives 3 items ends up
                // with those 3. When pasting, the old children are kept.
                int cnt = tstore.IterNChildren(iter);
                foreach (FileSystemItem item in files)
                {
                    TreeIter nwIter = tstore.AppendValues(iter,
                        (item.IsDir ? dirimg : fileimg), item.Name, item.Date, item.Size);
                    if (item.IsDir)
                    {
                        // A child with an empty name gives each folder an expander; expanding the
                        // folder loads the real children, which replace this row.
                        tstore.AppendValues(nwIter, null, "");
                    }
                }
                treepath = null;
                if (!isPaste)
                {
                    RemoveChildren(iter, cnt);
                }
            }
            else
            {
                foreach (FileSystemItem item in files)
                {
                    TreeIter nwIter = tstore.AppendValues(
                        (item.IsDir ? dirimg : fileimg), item.Name, item.Date, item.Size);
                    if (item.IsDir)
                    {
                        tstore.AppendValues(nwIter, null, "");
                    }
                }
            }
            isPaste = false;

            return false;
        });
    }

    /// <summary>
    /// Restores the default Result handler first, so later listings are shown normally. The
    /// selected rows are removed only when the result is a StringCollection.
    /// </summary>
    private void DeleteResultHandle(object obj)
    {
        reader.Result = delegate(object o2) {
            DefaultResultHandle(o2);
        };

        EndWait();

        StringCollection invalid = obj as StringCollection;
        if (invalid != null)
        {
            RemoveSelection();
        }
    }

    /// <summary>
    /// For a new folder, a null result removes the placeholder and a path renames the row to its
    /// last segment. For a rename, column 1 is set to the returned string unchanged.
    /// </summary>
    private void RenameResultHandle(object obj)
    {
        reader.Result = delegate(object o2) {
            DefaultResultHandle(o2);
        };

        EndWait();

        string nwPath = obj as string;
        TreeIter iter;
        if (treepath != null && tstore.GetIterFromString(out iter, treepath))
        {
            if (isNewFolder)
            {
                if (nwPath == null)
                {
                    tstore.Remove(ref iter);
                }
                else
                {
                    string nwName = NameFromPath(nwPath);
                    tstore.SetValue(iter, 1, nwName);
                }
            }
            else if (nwPath != null)
            {
                tstore.SetValue(iter, 1, nwPath);
            }
        }
        treepath = null;
        isNewFolder = false;
    }

    /// <summary>
    /// Recording the expanded row makes the listing result fill that row (see DefaultResultHandle).
    /// </summary>
    private void RowExpandedHandle(object o, RowExpandedArgs args)
    {
        treepath = args.Path.ToString();
        string fullPath = PathFromIter(args.Iter);
        reader.GetDirInfo(fullPath);
    }

    /// <summary>
    /// Repeatedly removes the first child until cnt removals have been made or no children remain;
    /// any negative cnt removes all of them. With 5 children and cnt 2, the last 3 remain.
    /// </summary>
    private void RemoveChildren(TreeIter iter, int cnt)
    {
        TreeIter child;
        while (cnt != 0 && tstore.IterChildren(out child, iter))
        {
            tstore.Remove(ref child);
            cnt--;
        }
    }

    /// <summary>
    /// A null exception is ignored; otherwise the message is shown in a modal error dialog run from
    /// the idle loop.
    /// </summary>
    private void HandleExceptions(Exception ex)
    {
        if (ex == null) return;

        Console.WriteLine(ex.StackTrace);
        Gdk.Threads.AddIdle(0, delegate {
            Gtk.MessageDialog dial = new Gtk.MessageDialog(
                this, DialogFlags.DestroyWithParent,
                MessageType.Error, ButtonsType.Close, false,
                ex.Message
            );
            dial.Title = "an error has occurred";
            dial.Run();
            dial.Destroy();
            return false;
        });
    }

    /// <summary>
    /// Folder rows are recognised by the size column text matching DirSize, not by their icon.
    /// </summary>
    private bool IsDir(TreeIter it)
    {
        return FileSystemItem.DirSize == tstore.GetValue(it, 3).ToString();
    }

    /// <summary>
    /// Shows one checkbox per history entry, in list order, so index k matches both the model row
    /// and hist[k].
    /// </summary>
    public void EditHistory(object sender, EventArgs ea)
    {
        string[] hist = GetHistory();
        if (hist == null)
        {
            return;
        }

        VBox hlist = new VBox(true, 10);

        CheckButton[] chbtns = new CheckButton[hist.Length];
        int i = 0;
        foreach (string item in hist)
        {
            chbtns[i] = new CheckButton(item);
            hlist.Add(chbtns[i++]);
        }

        Dialog histDialog = new Dialog("Edit History", this, DialogFlags.Modal,
            "Cancel", ResponseCancel,
            "Clear All", ResponseClearAll,
            "Clear Selection", ResponseClearSelection
        );

        hlist.ShowAll();
        (histDialog.VBox).Add(hlist);

        histDialog.Response += delegate(object o, ResponseArgs args) {
            ListStore model = pathSelect.Model as ListStore;
            // Guards the Changed handler so that removing rows does not start reloads.
            editingHistory = true;
            if ((int)args.ResponseId == ResponseClearAll)
            {
                model.Clear();
                reader.SaveHistory(null);
            }
            else if ((int)args.ResponseId == ResponseClearSelection)
            {
                TreeIter iter;
                // Goes from the last row to the first so that removing a row leaves the indexes
                // still to be checked valid; removed entries become null in the array passed to
                // SaveHistory.
                for (int k = model.IterNChildren()-1; k >= 0; k--)
                {
                    if (chbtns[k].Active)
                    {
                        hist[k] = null;
                        if (model.IterNthChild(out iter, k))
                        {
                            model.Remove(ref iter);
                        }
                    }
                }
                reader.SaveHistory(hist);
            }
            editingHistory = false;
        };
        histDialog.Run();
        histDialog.Destroy();
    }
}

/// <summary>
/// For right clicks, double clicks and the copy/paste modifier keys (the same test as
/// HandleTVKeyPressEvent), skips the base TreeView handling and reports the event as not handled.
/// </summary>
public class MTreeView: Gtk.TreeView
{
    public MTreeView()
    {}

    protected override bool OnButtonPressEvent(Gdk.EventButton evnt)
    {
        if (evnt.Button == 3 || evnt.Type == Gdk.EventType.TwoButtonPress)
            return false;
        else
            return base.OnButtonPressEvent(evnt);
    }

    protected override bool OnKeyPressEvent(Gdk.EventKey evnt)
    {
        if (evnt.State == Gdk.ModifierType.ControlMask || evnt.State == (Gdk.ModifierType.MetaMask | Gdk.ModifierType.Mod1Mask))
        {
            return false;
        }
        return base.OnKeyPressEvent(evnt);
    }
}

/// <summary>
/// Derives menu enablement from the selection count: Copy and Delete need at least one row, and
/// Rename needs exactly one. With 2 rows selected, Copy and Delete are on and Rename is off. Paste
/// follows FilesAvailable.
/// </summary>
public class EditArgs
{
    int cnt;
    public EditArgs(int selectionCnt, bool filesAvailable)
    {
        cnt = selectionCnt;
        FilesAvailable = filesAvailable;
    }
    
    public bool FilesAvailable { get; private set; }

    public bool Copy { get { return cnt > 0; } }
    public bool Delete { get { return cnt > 0; } }
    public bool Rename { get { return cnt == 1; } }

}

}
