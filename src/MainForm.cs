/*
 * Builds the tabbed main window for three read-only scans: installed applications, PC details and
 * large files by folder. Each scan button calls a CareServices method on a Task.Run worker, then
 * binds the returned DataTable to a grid through its DefaultView. Export buttons stay disabled
 * until a scan returns at least one row. The storage tab indexes the scan result into two
 * path-keyed dictionaries, which the folder tree and contents grid read on demand as the user
 * expands or selects folders. One CancellationTokenSource field ties together the storage scan,
 * the Cancel button and form closing, and worker progress reaches controls only through SafeUi.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using StorageNode = EvdaRa.CareServices.StorageNode;
using StorageResult = EvdaRa.CareServices.StorageResult;

namespace EvdaRa {
public sealed class MainForm : Form {
  /// <summary>
  /// Shared palette used by buttons, the header accent and grid styling, so changing a value here
  /// restyles every screen that uses it.
  /// </summary>
  readonly Color Purple=Color.FromArgb(88,66,207), Green=Color.FromArgb(109,193,122), BackgroundShade=Color.FromArgb(246,247,251), Ink=Color.FromArgb(35,44,65);
  readonly Font regular=new Font("Segoe UI",10), heading=new Font("Segoe UI Semibold",12,FontStyle.Bold);
  TabControl tabs; Label globalStatus;
  /// <summary>
  /// The three tables hold the latest successful scan of each tab and stay null until then; SaveCsv
  /// and SaveReport return early on null or empty tables.
  /// </summary>
  DataTable apps,storage,pc; DataGridView appsGrid, storageGrid, pcGrid;
  Label appsStatus, storageStatus, pcStatus; Button appsPdf,appsCsv,storageCsv,pcPdf,scanStorageButton,cancelStorageButton;
  /// <summary>
  /// storageCancel is non-null only while a storage scan is running: ScanStorageClick creates it
  /// and its finally block disposes and clears it, which is why the Cancel button and OnFormClosing
  /// check for null first.
  /// </summary>
  ComboBox drivePicker; NumericUpDown threshold; CheckBox showHidden; ProgressBar storageProgress; CancellationTokenSource storageCancel;
  TreeView storageTree; Label selectedFolderLabel; Button upFolderButton;
  /// <summary>
  /// storageChildren maps a parent path to its child file and folder nodes, sorted largest first,
  /// and storageFolders maps a folder path to its node; both use case-insensitive ordinal keys, are
  /// rebuilt on every storage scan and stay null before the first one.
  /// </summary>
  Dictionary<string,List<StorageNode>> storageChildren; Dictionary<string,StorageNode> storageFolders;
  public MainForm() {
    Text="WeltaRix Computer Care | v0.5.1"; Width=1200; Height=790; MinimumSize=new Size(990,650); StartPosition=FormStartPosition.CenterScreen;
    // If the icon cannot be extracted, the failure is ignored and the form keeps its default icon.
    BackColor=BackgroundShade; ForeColor=Ink; Font=regular; try { Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch {}
    BuildUi();
  }
  static Label LabelText(string text,int size,bool bold) => new Label { Text=text, AutoSize=false, Font=new Font("Segoe UI",size,bold?FontStyle.Bold:FontStyle.Regular), ForeColor=Color.FromArgb(40,49,74) };
  /// <summary>
  /// The secondary flag swaps the colours: a pale fill with purple text instead of a purple fill
  /// with white text.
  /// </summary>
  Button Btn(string text,bool secondary) => new Button { Text=text, AutoSize=true, Height=37, MinimumSize=new Size(100,37), Padding=new Padding(11,5,11,5), BackColor=secondary?Color.FromArgb(235,233,248):Purple, ForeColor=secondary?Purple:Color.White, FlatStyle=FlatStyle.Flat, FlatAppearance={BorderSize=0}, Font=new Font("Segoe UI",9,FontStyle.Bold), Cursor=Cursors.Hand, Margin=new Padding(3,3,8,3) };
  static FlowLayoutPanel Buttons() => new FlowLayoutPanel { Dock=DockStyle.Fill, WrapContents=true, Padding=new Padding(8,6,8,0) };
  DataGridView Grid() => new DataGridView { Dock=DockStyle.Fill, AllowUserToAddRows=false, AllowUserToDeleteRows=false, AllowUserToOrderColumns=true, ReadOnly=true, MultiSelect=false, SelectionMode=DataGridViewSelectionMode.FullRowSelect, AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill, BackgroundColor=Color.White, BorderStyle=BorderStyle.None, RowHeadersVisible=false, AutoGenerateColumns=true, ColumnHeadersHeight=37, RowTemplate={Height=27}, ColumnHeadersDefaultCellStyle={BackColor=Color.FromArgb(236,234,248),ForeColor=Ink}, EnableHeadersVisualStyles=false, AlternatingRowsDefaultCellStyle={BackColor=Color.FromArgb(249,249,253)} };

  /// <summary>
  /// Builds a one-column layout with one row per height; -1 makes a row take all remaining space,
  /// and any other value is a fixed pixel height. For example, (98,55,36,-1) gives fixed rows of
  /// 98, 55 and 36 pixels and a last row that fills the rest, which each screen uses for its grid.
  /// </summary>
  static TableLayoutPanel CreateScreenLayout(params int[] heights) {
    var layout=new TableLayoutPanel(); layout.Dock=DockStyle.Fill; layout.ColumnCount=1; layout.RowCount=heights.Length;
    layout.Padding=new Padding(13,11,13,12);
    foreach(int height in heights) layout.RowStyles.Add(height==-1?new RowStyle(SizeType.Percent,100):new RowStyle(SizeType.Absolute,height));
    return layout;
  }
  Label Note(string text) { var note=LabelText(text,9,false); note.Dock=DockStyle.Fill; note.ForeColor=Color.FromArgb(83,91,110); note.Padding=new Padding(4,4,2,2); return note; }

  void BuildUi() {
    var header=new Panel { Height=112, Dock=DockStyle.Top, BackColor=Color.White };
    var logo=new PictureBox { Location=new Point(20,8), Size=new Size(330,81), SizeMode=PictureBoxSizeMode.Zoom };
    // The embedded logo is copied into a MemoryStream and then into a new Bitmap, so both streams
    // and the decoded source image can be disposed while the Bitmap stays valid. Any failure
    // leaves the picture box empty.
    try { using(var s=System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("WeltaRixLogo")) if(s!=null) using(var ms=new MemoryStream()){ s.CopyTo(ms); ms.Position=0; using(var src=Image.FromStream(ms)) logo.Image=new Bitmap(src); } } catch {}
    header.Controls.Add(logo);
    var title=LabelText("COMPUTER CARE   |   v0.5.1",10,true); title.ForeColor=Purple; title.Location=new Point(365,26); title.Size=new Size(340,24); header.Controls.Add(title);
    var subtitle=LabelText("Local computer inventory, specifications and storage",9,false); subtitle.Location=new Point(365,55); subtitle.Size=new Size(350,23); header.Controls.Add(subtitle);
    var accent=new Panel { Height=5, Dock=DockStyle.Bottom, BackColor=Green }; header.Controls.Add(accent);
    globalStatus=Note("Ready. No computer information is uploaded. Scans do not delete or repair files."); globalStatus.Dock=DockStyle.Fill; globalStatus.BackColor=Color.FromArgb(233,235,247);
    tabs=new TabControl { Dock=DockStyle.Fill, Padding=new Point(15,8), Font=new Font("Segoe UI",10,FontStyle.Bold) };
    // Tabs appear in the order they are added here.
    tabs.TabPages.Add(Tab("Installed Apps",BuildApps())); tabs.TabPages.Add(Tab("PC Specs",BuildPc())); tabs.TabPages.Add(Tab("Find Large Files",BuildStorage())); tabs.TabPages.Add(Tab("Help",BuildAbout()));
    var layout=new TableLayoutPanel { Dock=DockStyle.Fill, ColumnCount=1, RowCount=3, Margin=Padding.Empty, Padding=Padding.Empty };
    // The first row's 112 pixels match the header panel height, the tab control fills the middle,
    // and the status bar gets a fixed 32 pixels.
    layout.RowStyles.Add(new RowStyle(SizeType.Absolute,112)); layout.RowStyles.Add(new RowStyle(SizeType.Percent,100)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute,32));
    layout.Controls.Add(header,0,0); layout.Controls.Add(tabs,0,1); layout.Controls.Add(globalStatus,0,2); Controls.Add(layout);
  }
  TabPage Tab(string name,Control content) { var page=new TabPage(name); page.BackColor=BackgroundShade; content.Dock=DockStyle.Fill; page.Controls.Add(content); return page; }
  Control BuildApps() {
    var layout=CreateScreenLayout(98,55,36,-1);
    layout.Controls.Add(Note("Moving to a new computer or documenting your PC for recovery? Scan your installed apps before you switch. Save the list as a PDF or export a CSV file (opens in Excel), then share it with your technician so they know which programs you may need reinstalled. This is a helpful starting list, not a backup: some Microsoft Store, portable and other apps may not appear. Installation paths are shown where available."),0,0);
    // The checkbox is read on the UI thread before Task.Run, because the worker must not touch
    // controls. Scan and export buttons are disabled while scanning, exports are re-enabled only
    // when rows came back, and the finally block re-enables Scan even after a failure. showHidden
    // is assigned further down, but the handler only runs after construction has finished.
    var buttons=Buttons(); var scan=Btn("Scan installed apps",false); scan.Click+=async delegate { var includeHidden=showHidden.Checked; scan.Enabled=false; appsPdf.Enabled=appsCsv.Enabled=false; appsStatus.Text="Scanning application registry..."; try { apps=await Task.Run(()=>CareServices.ScanApplications(includeHidden)); appsGrid.DataSource=apps.DefaultView; appsStatus.Text=apps.Rows.Count+" entries found. Product IDs, when published, may not be activation keys."; appsPdf.Enabled=appsCsv.Enabled=apps.Rows.Count>0; } catch(Exception ex){ Error("Application scan failed: "+ex.Message);} finally { scan.Enabled=true; } }; buttons.Controls.Add(scan);
    appsPdf=Btn("Save PDF",false); appsPdf.BackColor=Color.FromArgb(61,142,79); appsPdf.Enabled=false; appsPdf.Click+=(s,e)=>SaveReport(apps,"Installed Applications",true); buttons.Controls.Add(appsPdf);
    appsCsv=Btn("Export CSV",true); appsCsv.Enabled=false; appsCsv.Click+=(s,e)=>SaveCsv(apps,"WeltaRix Computer Care - Installed Apps.csv"); buttons.Controls.Add(appsCsv);
    showHidden=new CheckBox { AutoSize=true, Text="Show hidden/system entries", Padding=new Padding(8,9,0,0), Font=regular }; buttons.Controls.Add(showHidden); layout.Controls.Add(buttons,0,1);
    // Column widths are set in DataBindingComplete because AutoGenerateColumns creates the columns
    // only when DataSource is assigned. The Contains checks skip any column the table does not
    // have.
    appsStatus=Note("Not scanned yet."); layout.Controls.Add(appsStatus,0,2); appsGrid=Grid(); appsGrid.DataBindingComplete+=delegate { if(appsGrid.Columns.Contains("Name"))appsGrid.Columns["Name"].FillWeight=115; if(appsGrid.Columns.Contains("Version"))appsGrid.Columns["Version"].FillWeight=65; if(appsGrid.Columns.Contains("Install path"))appsGrid.Columns["Install path"].FillWeight=180; if(appsGrid.Columns.Contains("Product ID (if published)"))appsGrid.Columns["Product ID (if published)"].FillWeight=75; }; layout.Controls.Add(appsGrid,0,3); return layout;
  }
  Control BuildStorage() {
    var layout=CreateScreenLayout(53,62,44,-1);
    layout.Controls.Add(Note("Scan a drive, then expand folders on the left or double-click a folder on the right to drill down. Folder sizes include their contents. The minimum size applies to individual files shown, not folders. No files are modified or deleted."),0,0);
    var buttons=Buttons(); buttons.Controls.Add(new Label { Text="Drive:", AutoSize=true, Padding=new Padding(0,10,0,0) }); drivePicker=new ComboBox { Width=85, DropDownStyle=ComboBoxStyle.DropDownList, Margin=new Padding(0,5,15,0) };
    // Only fixed and removable drives are offered. If none exist, nothing is selected and
    // ScanStorageClick returns at once.
    foreach(var d in DriveInfo.GetDrives()) if(d.DriveType==DriveType.Fixed||d.DriveType==DriveType.Removable) drivePicker.Items.Add(d.Name); if(drivePicker.Items.Count>0) drivePicker.SelectedIndex=0; buttons.Controls.Add(drivePicker);
    // The minimum size is in whole megabytes, between 1 and 1,000,000, and applies only to the
    // file rows the scan keeps.
    buttons.Controls.Add(new Label { Text="Minimum file MB:", AutoSize=true, Padding=new Padding(0,10,0,0) }); threshold=new NumericUpDown { Width=94, Minimum=1, Maximum=1000000, Value=100, ThousandsSeparator=true, Margin=new Padding(2,5,16,0) }; buttons.Controls.Add(threshold);
    scanStorageButton=Btn("Scan drive",false); scanStorageButton.Click+=ScanStorageClick; buttons.Controls.Add(scanStorageButton);
    // Cancel only signals the token; the scan stops when CareServices.ScanStorage observes it, and
    // the await then throws OperationCanceledException.
    cancelStorageButton=Btn("Cancel",true); cancelStorageButton.Enabled=false; cancelStorageButton.Click+=(s,e)=>{ if(storageCancel!=null) storageCancel.Cancel(); }; buttons.Controls.Add(cancelStorageButton);
    // Exports the whole-scan table held in storage, not the per-folder table currently shown in
    // the grid.
    storageCsv=Btn("Export full scan CSV",true); storageCsv.Enabled=false; storageCsv.Click+=(s,e)=>SaveCsv(storage,"WeltaRix Computer Care - Large Files.csv"); buttons.Controls.Add(storageCsv); layout.Controls.Add(buttons,0,1);
    var state=new Panel { Dock=DockStyle.Fill }; storageStatus=Note("Choose a drive, then select Scan drive."); storageStatus.Dock=DockStyle.Top; storageStatus.Height=27;
    storageProgress=new ProgressBar { Dock=DockStyle.Bottom, Height=5, Style=ProgressBarStyle.Marquee, Visible=false }; state.Controls.Add(storageStatus); state.Controls.Add(storageProgress); layout.Controls.Add(state,0,2);
    var split=new SplitContainer { Size=new Size(1100,470), Dock=DockStyle.Fill, Orientation=Orientation.Vertical, Panel1MinSize=190, Panel2MinSize=350, SplitterDistance=330, SplitterWidth=6, BackColor=BackgroundShade };
    var treeTitle=LabelText("Folders (expand to explore)",10,true); treeTitle.Dock=DockStyle.Top; treeTitle.Height=29; treeTitle.Padding=new Padding(6,4,0,0);
    storageTree=new TreeView { Dock=DockStyle.Fill, Font=new Font("Segoe UI",9), BackColor=Color.White, BorderStyle=BorderStyle.FixedSingle, HideSelection=false };
    storageTree.BeforeExpand+=StorageTreeBeforeExpand;
    // Real folder nodes carry their path as a string Tag, while the expand placeholder has a null
    // Tag and is ignored here.
    storageTree.AfterSelect+=(s,e)=>{ if(e.Node!=null&&e.Node.Tag is string) ShowStorageFolder((string)e.Node.Tag); };
    split.Panel1.Controls.Add(storageTree); split.Panel1.Controls.Add(treeTitle);
    var folderPanel=new Panel { Dock=DockStyle.Fill };
    var folderHeader=new Panel { Dock=DockStyle.Top, Height=57 };
    upFolderButton=Btn("Up one folder",true); upFolderButton.Location=new Point(2,2); upFolderButton.Enabled=false;
    // Moving the selection to the parent raises AfterSelect, which refreshes the grid through
    // ShowStorageFolder.
    upFolderButton.Click+=(s,e)=>{ if(storageTree.SelectedNode!=null&&storageTree.SelectedNode.Parent!=null) storageTree.SelectedNode=storageTree.SelectedNode.Parent; };
    selectedFolderLabel=Note("Select a folder to see its immediate contents. Double-click a folder to open it."); selectedFolderLabel.Location=new Point(155,4); selectedFolderLabel.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right; selectedFolderLabel.Size=new Size(560,47);
    // Keeps the label beside the Up button, which takes about 164 pixels on the left, and never
    // narrower than 100 pixels.
    folderHeader.Resize+=(s,e)=>selectedFolderLabel.Width=Math.Max(100,folderHeader.Width-164);
    folderHeader.Controls.Add(upFolderButton); folderHeader.Controls.Add(selectedFolderLabel);
    // Sizes are shown with two decimals and percentages with one, both right-aligned; these column
    // names must match the ones ShowStorageFolder creates.
    storageGrid=Grid(); storageGrid.DataBindingComplete+=delegate{ if(storageGrid.Columns.Contains("Type"))storageGrid.Columns["Type"].FillWeight=52; if(storageGrid.Columns.Contains("Name"))storageGrid.Columns["Name"].FillWeight=130; if(storageGrid.Columns.Contains("Full path"))storageGrid.Columns["Full path"].FillWeight=155; if(storageGrid.Columns.Contains("Size (MB)")) { var c=storageGrid.Columns["Size (MB)"]; c.FillWeight=80; c.DefaultCellStyle.Format="N2"; c.DefaultCellStyle.Alignment=DataGridViewContentAlignment.MiddleRight; } if(storageGrid.Columns.Contains("% of folder")) { var c=storageGrid.Columns["% of folder"]; c.FillWeight=68; c.DefaultCellStyle.Format="N1"; c.DefaultCellStyle.Alignment=DataGridViewContentAlignment.MiddleRight; } }; storageGrid.CellDoubleClick+=StorageGridDoubleClick;
    folderPanel.Controls.Add(storageGrid); folderPanel.Controls.Add(folderHeader); split.Panel2.Controls.Add(folderPanel);
    layout.Controls.Add(split,0,3); return layout;
  }
  /// <summary>
  /// The threshold is converted from megabytes to bytes: 100 MB becomes 100×1024×1024 = 104,857,600
  /// bytes. The method returns before changing any state when no drive is selected.
  /// </summary>
  async void ScanStorageClick(object sender,EventArgs e) {
    if(drivePicker.SelectedItem==null) return; string root=Convert.ToString(drivePicker.SelectedItem); long min=Convert.ToInt64(threshold.Value)*1024*1024;
    // Drive and threshold inputs are locked for the duration, so the shown settings match the
    // running scan and only Cancel stays active.
    scanStorageButton.Enabled=false; cancelStorageButton.Enabled=true; storageCsv.Enabled=false; drivePicker.Enabled=false; threshold.Enabled=false; storageProgress.Visible=true; storageStatus.Text="Scanning "+root+". Junctions are skipped to prevent loops.";
    // The token is copied to a local because the worker lambda must not read the field, which the
    // finally block sets to null.
    storageCancel=new CancellationTokenSource(); var token=storageCancel.Token;
    // Cancellation is reported in the status line rather than as an error dialog. Other exceptions
    // go to Error, and the finally block restores every control and disposes the token source
    // whether the scan succeeded, failed or was cancelled.
    try {
      // The progress callback runs on the worker thread, so it updates the status label only
      // through SafeUi.
      var result=await Task.Run(()=>CareServices.ScanStorage(root,min,token,count=>SafeUi(()=>storageStatus.Text="Scanned "+count.ToString("N0")+" files...")));
      // The tree is rebuilt from the full node list, while the CSV button depends only on the row
      // count of the exported table.
      storage=result.Table; PopulateStorageTree(result); storageStatus.Text=result.FilesSeen.ToString("N0")+" files scanned, "+storage.Rows.Count.ToString("N0")+" exported entries, "+result.Inaccessible.ToString("N0")+" skipped. Browse all accessible folders on the left."+(result.Limited?" File listing limited to 60,000 entries.":""); storageCsv.Enabled=storage.Rows.Count>0;
    } catch(OperationCanceledException){ storageStatus.Text="Scan cancelled. No files were changed."; } catch(Exception ex){ Error("Storage scan failed: "+ex.Message);} finally { storageProgress.Visible=false; scanStorageButton.Enabled=true; cancelStorageButton.Enabled=false; threshold.Enabled=true; drivePicker.Enabled=true; storageCancel.Dispose(); storageCancel=null; }
  }
  /// <summary>
  /// Indexes the scan's flat node list by path and by parent path, then creates only the root tree
  /// node; deeper levels are built lazily in StorageTreeBeforeExpand.
  /// </summary>
  void PopulateStorageTree(StorageResult result) {
    storageChildren=new Dictionary<string,List<StorageNode>>(StringComparer.OrdinalIgnoreCase); storageFolders=new Dictionary<string,StorageNode>(StringComparer.OrdinalIgnoreCase);
    foreach(var node in result.TreeNodes) {
      // If two folder nodes share a path, which is compared case-insensitively, the later one
      // replaces the earlier.
      if(node.IsFolder) storageFolders[node.Path]=node;
      // Nodes with an empty ParentPath, such as the scan root, are indexed as folders but never
      // listed as anyone's child.
      if(!string.IsNullOrEmpty(node.ParentPath)) { List<StorageNode> list; if(!storageChildren.TryGetValue(node.ParentPath,out list)) { list=new List<StorageNode>(); storageChildren.Add(node.ParentPath,list);} list.Add(node);}    }
    // Children are ordered by size, largest first, with ties broken by case-insensitive name. For
    // example, 5 MB and 2 MB give 5 then 2, and two 3 MB items named "b" and "A" give "A" then
    // "b". Both the tree and the grid rows keep this order.
    foreach(var list in storageChildren.Values) list.Sort((a,b)=>{ int order=b.Bytes.CompareTo(a.Bytes); return order==0?string.Compare(a.Name,b.Name,StringComparison.CurrentCultureIgnoreCase):order; });
    // BeginUpdate suppresses repainting during the rebuild, and the finally block guarantees the
    // matching EndUpdate.
    storageTree.BeginUpdate();
    // Selecting the root raises AfterSelect, which fills the grid, and Expand raises BeforeExpand,
    // which replaces the placeholder with the first folder level. If the root path is missing from
    // the index, the tree stays empty.
    try { storageTree.Nodes.Clear(); StorageNode root; if(storageFolders.TryGetValue(result.RootPath,out root)) { var node=MakeFolderTreeNode(root); storageTree.Nodes.Add(node); storageTree.SelectedNode=node; node.Expand(); } } finally { storageTree.EndUpdate(); }
  }
  /// <summary>
  /// The label shows the size in MB using 1,048,576 bytes per MB, so 1,572,864 bytes reads "1.50
  /// MB". A single untagged placeholder child is added only when at least one child is a folder, so
  /// the expand arrow appears only where there is something to open.
  /// </summary>
  TreeNode MakeFolderTreeNode(StorageNode folder) {
    var node=new TreeNode(folder.Name+"  ("+(folder.Bytes/1048576m).ToString("N2")+" MB)"); node.Tag=folder.Path; List<StorageNode> children;
    if(storageChildren!=null&&storageChildren.TryGetValue(folder.Path,out children)) foreach(var child in children) if(child.IsFolder) { node.Nodes.Add(new TreeNode("…")); break; }
    return node;
  }
  void StorageTreeBeforeExpand(object sender,TreeViewCancelEventArgs e) {
    // Children are filled only when the node has exactly one child with a null Tag, which marks
    // the untouched placeholder. Already-filled nodes, even those with one real folder child,
    // carry tagged children and are left alone. Folder children are added in the pre-sorted size
    // order, and file children are never shown in the tree.
    var node=e.Node; if(!(node.Tag is string)||node.Nodes.Count!=1||node.Nodes[0].Tag!=null) return; string path=(string)node.Tag; node.Nodes.Clear(); List<StorageNode> children; if(storageChildren==null||!storageChildren.TryGetValue(path,out children)) return; foreach(var child in children) if(child.IsFolder) node.Nodes.Add(MakeFolderTreeNode(child));
  }
  /// <summary>
  /// Rebuilds the grid from the selected folder's direct children. It does nothing before the first
  /// scan or for a path that is not an indexed folder.
  /// </summary>
  void ShowStorageFolder(string path) {
    if(storageChildren==null||storageFolders==null) return; StorageNode folder; if(!storageFolders.TryGetValue(path,out folder)) return;
    // A new table is created per selection, and "% of folder" is appended after the StorageTable
    // columns. Row values are passed positionally, so their order must match the column order of
    // StorageTable followed by the added column.
    var table=CareServices.StorageTable(); table.Columns.Add("% of folder",typeof(decimal)); List<StorageNode> children; int folders=0,files=0;
    // Each percentage is the child's bytes over the folder's bytes, rounded to one decimal: 250 MB
    // in a 1,000 MB folder gives 25.0. A zero-byte folder yields 0 instead of dividing by zero.
    if(storageChildren.TryGetValue(path,out children)) foreach(var item in children) { decimal percent=folder.Bytes>0?Math.Round(item.Bytes*100m/folder.Bytes,1):0; table.Rows.Add(item.IsFolder?"Folder":"File",item.Name,item.Path,Math.Round(item.Bytes/1048576m,2),percent); if(item.IsFolder) folders++; else files++; }
    // Sorting through the view keeps largest-first order, and the user can still re-sort by
    // clicking a column header.
    table.DefaultView.Sort="[Size (MB)] DESC"; storageGrid.DataSource=table.DefaultView;
    selectedFolderLabel.Text="Selected: "+path+"  |  "+(folder.Bytes/1048576m).ToString("N2")+" MB  |  "+folders.ToString("N0")+" folders, "+files.ToString("N0")+" large files";
    // The root has no parent, so Up is disabled there.
    upFolderButton.Enabled=storageTree.SelectedNode!=null&&storageTree.SelectedNode.Parent!=null;
  }
  /// <summary>
  /// Header clicks arrive with RowIndex -1 and are ignored, and so are file rows. The grid always
  /// shows the selected tree node's contents, so the target folder must be one of that node's
  /// children. Expand runs first so the placeholder is replaced by real, tagged children before the
  /// case-insensitive path search.
  /// </summary>
  void StorageGridDoubleClick(object sender,DataGridViewCellEventArgs e) {
    if(e.RowIndex<0||e.RowIndex>=storageGrid.Rows.Count) return; var view=storageGrid.Rows[e.RowIndex].DataBoundItem as DataRowView; if(view==null||Convert.ToString(view["Type"])!="Folder") return;
    string path=Convert.ToString(view["Full path"]); TreeNode current=storageTree.SelectedNode; if(current==null) return; current.Expand(); foreach(TreeNode child in current.Nodes) if(string.Equals(child.Tag as string,path,StringComparison.OrdinalIgnoreCase)) { storageTree.SelectedNode=child; child.EnsureVisible(); child.Expand(); break; }
  }
  Control BuildPc() {
    var layout=CreateScreenLayout(57,55,34,-1);
    layout.Controls.Add(Note("Gather Windows and hardware details: processor, RAM, motherboard, BIOS, graphics, storage and network. Save a PDF for replacement planning or disaster recovery records. Nothing is sent automatically."),0,0);
    // Follows the same pattern as the application scan: buttons are disabled during the worker
    // call, Save is enabled only when rows exist, and Scan is re-enabled in finally.
    var buttons=Buttons(); var scan=Btn("Scan This PC",false); scan.Click+=async delegate { scan.Enabled=false; pcPdf.Enabled=false; pcStatus.Text="Reading Windows and hardware information..."; try { pc=await Task.Run(()=>CareServices.PcDetails()); pcGrid.DataSource=pc.DefaultView; pcPdf.Enabled=pc.Rows.Count>0; pcStatus.Text=pc.Rows.Count+" system details found. Review the report before sharing; it includes the device name and network addresses."; } catch(Exception ex){ Error("System scan failed: "+ex.Message);} finally { scan.Enabled=true; } }; buttons.Controls.Add(scan);
    // Passing false makes SaveReport write one Section/Property/Value line per row instead of the
    // per-application block.
    pcPdf=Btn("Save as PDF",false); pcPdf.BackColor=Color.FromArgb(61,142,79); pcPdf.Enabled=false; pcPdf.Click+=(s,e)=>SaveReport(pc,"PC Specs",false); buttons.Controls.Add(pcPdf); layout.Controls.Add(buttons,0,1);
    pcStatus=Note("Not scanned yet."); layout.Controls.Add(pcStatus,0,2); pcGrid=Grid(); pcGrid.DataBindingComplete+=delegate { if(pcGrid.Columns.Contains("Section"))pcGrid.Columns["Section"].FillWeight=65; if(pcGrid.Columns.Contains("Property"))pcGrid.Columns["Property"].FillWeight=85; if(pcGrid.Columns.Contains("Value"))pcGrid.Columns["Value"].FillWeight=180; }; layout.Controls.Add(pcGrid,0,3); return layout;
  }
  Control BuildAbout() {
    // Six rows: intro, buttons, contact, service note, heading, and a fill row for the scrolling
    // history.
    var layout=CreateScreenLayout(56,62,83,80,44,-1);
    layout.Controls.Add(Note("WeltaRix Computer Care    Version 0.5.1    |    November 3, 2026\r\nFree PC inventory and reporting for computer replacement and recovery planning."),0,0);
    var buttons=Buttons(); var website=Btn("Visit WeltaRix",false); website.Click+=(s,e)=>OpenLink("https://www.pc-support.example"); buttons.Controls.Add(website);
    var email=Btn("Email support",true); email.Click+=(s,e)=>OpenLink("mailto:support@pc-support.example"); buttons.Controls.Add(email); layout.Controls.Add(buttons,0,1);
    var contact=Note("Support: (555) 010-0100    |    support@pc-support.example\r\nNo licence key, subscription, cloud account or external service is required to use the application. PDF/CSV reports stay on this computer until you choose to share them. No repair or network-scan tools are included."); contact.BackColor=Color.FromArgb(242,240,251); contact.Padding=new Padding(9,9,9,6); layout.Controls.Add(contact,0,2);
    var markets=Note("Need computer help or a replacement PC? If you are in Georgina or nearby communities in Ontario, Canada, WeltaRix may be a good fit. Outside our service area? You're welcome to use these free tools and share the exported reports with your preferred local technician."); markets.BackColor=Color.White; markets.ForeColor=Ink; markets.Padding=new Padding(9,9,9,4); layout.Controls.Add(markets,0,3);
    var heading=LabelText("Version history",14,true); heading.ForeColor=Purple; heading.Dock=DockStyle.Fill; heading.Padding=new Padding(4,8,0,0); layout.Controls.Add(heading,0,4);
    var history=new RichTextBox { Dock=DockStyle.Fill, ReadOnly=true, BackColor=Color.White, ForeColor=Ink, BorderStyle=BorderStyle.None, Font=new Font("Segoe UI",10), ScrollBars=RichTextBoxScrollBars.Vertical, DetectUrls=false };
    history.Text="v0.5.1 (November 3, 2026)\nFind Large Files now includes a folder tree with on-demand expansion and a sortable list of each selected folder's immediate contents. Double-click folders to drill down, or use Up one folder. Folder sizes include nested content; CSV export still covers the full scan. No files are opened, deleted or modified.\n\nv0.5.0 (October 30, 2026)\nFocused the app on read-only computer inventory: Installed Apps, PC Specs and Find Large Files. Removed Windows Repair, administrator elevation, and Security Scan functionality and their code. Retained PDF/CSV exports, WeltaRix branding and version history.\n\nv0.4.0 (October 28, 2026)\nStandardized the WeltaRix Computer Care name and executable, renamed/reordered PC Specs and Help tabs, and added an authorized private-LAN Security Scan for common open TCP ports, risk explanations and optional Windows share visibility checks. Added saveable PDF and CSV scan results.\n\nv0.3.5 (October 27, 2026)\nRenamed About This PC to About My PC, removed contact links from the main banner, and added guidance for Ontario customers and users outside our service area. About My PC PDF now uses the new title.\n\nv0.3.4 (October 27, 2026)\nAdded Installed Apps guidance for replacing a computer, with PDF/Excel-compatible CSV sharing tips and a reminder that the list is not a complete software or licence backup.\n\nv0.3.3 (October 27, 2026)\nVersion history moved below licence information; all Windows Repair buttons remain visible and unlock as appropriate; added free self-help and billable guidance notice; updated application and exported report filenames.\n\nv0.3.2 (October 26, 2026)\nSeparated website and email links; formatted MB values with commas; pinned ScanHealth button.\n\nv0.3.1 (October 26, 2026)\nFixed C# compiler error and warning.\n\nv0.3 (October 26, 2026)\nRebuilt as a C#/.NET Windows desktop application without the Go/PowerShell wrapper.\n\nv0.2 (October 26, 2026)\nAdded installation paths, About This PC hardware report and PDF export.\n\nv0.1 (October 26, 2026)\nInitial installed-app inventory, large file scan, guided repairs and WeltaRix branding.";
    layout.Controls.Add(history,0,5); return layout;
  }
  /// <summary>
  /// Does nothing for a null or empty table or a cancelled dialog, and write failures are shown
  /// through Error instead of propagating.
  /// </summary>
  void SaveCsv(DataTable table,string filename) { if(table==null||table.Rows.Count==0) return; using(var dialog=new SaveFileDialog { Filter="CSV files (*.csv)|*.csv", FileName=filename, DefaultExt="csv" }) { if(dialog.ShowDialog(this)!=DialogResult.OK) return; try { CareServices.ExportCsv(table,dialog.FileName); globalStatus.Text="Saved CSV: "+dialog.FileName; } catch(Exception ex){ Error("Could not save CSV: "+ex.Message);} } }
  /// <summary>
  /// Rows are read through DefaultView, so the PDF follows any sort order the user chose in the
  /// grid. Inventory mode reads Name, Version, Publisher, Install path, product ID and Source, and
  /// writes the product ID line only when it is not blank; otherwise each row becomes one
  /// Section/Property/Value line. Entries are separated by 4 or 2 points of space respectively.
  /// </summary>
  void SaveReport(DataTable table,string name,bool inventory) { if(table==null||table.Rows.Count==0) return; using(var dialog=new SaveFileDialog { Filter="PDF files (*.pdf)|*.pdf", DefaultExt="pdf", FileName=inventory?"WeltaRix Computer Care - Installed Apps.pdf":"WeltaRix Computer Care - PC Specs.pdf" }) { if(dialog.ShowDialog(this)!=DialogResult.OK) return; try { var report=new PdfReport(name); report.Text("Private diagnostic report. Review before sharing. No report was uploaded by this application.",false); report.Gap(11); foreach(DataRowView row in table.DefaultView) { if(inventory) { report.Heading(Convert.ToString(row["Name"])); report.Text("Version: "+row["Version"]+"    |    Publisher: "+row["Publisher"],false); report.Text("Install path: "+row["Install path"],false); var id=Convert.ToString(row["Product ID (if published)"]); if(!string.IsNullOrWhiteSpace(id)) report.Text("Published product ID: "+id+" (not necessarily a licence key)",false); report.Text("Source: "+row["Source"],false); } else report.Text("["+row["Section"]+"]  "+row["Property"]+": "+row["Value"],false); report.Gap(inventory?4:2); } report.Save(dialog.FileName); globalStatus.Text="Saved PDF: "+dialog.FileName; } catch(Exception ex){ Error("Could not save PDF: "+ex.Message);} } }
  /// <summary>
  /// UseShellExecute lets Windows open the web or mailto link with whatever handler the user has
  /// set as default.
  /// </summary>
  void OpenLink(string url) { try { Process.Start(new ProcessStartInfo { FileName=url, UseShellExecute=true }); } catch(Exception ex) { Error("Could not open link: "+ex.Message); } }
  /// <summary>
  /// Updates the status bar and shows a modal box, so it must run on the UI thread, as every caller
  /// in this form does after its await.
  /// </summary>
  void Error(string message) { globalStatus.Text=message; MessageBox.Show(this,message,"WeltaRix Computer Care Tool",MessageBoxButtons.OK,MessageBoxIcon.Error); }
  /// <summary>
  /// BeginInvoke posts the update without blocking the worker. Updates are skipped once the form is
  /// disposed or before its handle exists, and the two caught exceptions cover the form closing
  /// between that check and the call.
  /// </summary>
  void SafeUi(Action action) { try { if(!IsDisposed && IsHandleCreated) BeginInvoke(action); } catch(ObjectDisposedException) { } catch(InvalidOperationException) { } }
  /// <summary>
  /// Closing signals any running storage scan to stop so the worker does not keep walking the drive
  /// after the window is gone.
  /// </summary>
  protected override void OnFormClosing(FormClosingEventArgs e) { if(storageCancel!=null) storageCancel.Cancel(); base.OnFormClosing(e); }
}
}
