using System.ComponentModel;
using MediaTagger.Controls;
using MediaTagger.Logic;

namespace MediaTagger;

partial class FormMain
{
    private IContainer? components = null;

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
            components.Dispose();
        base.Dispose(disposing);
    }

    internal SplitContainer splitMain;
    internal ComboBox comboBoxPath;
    internal CustomTabControl tabControlLeft;
    internal TabPage tabPageFolders;
    internal TabPage tabPageFilter;
    internal TabPage tabPageTags;
    internal TabPage tabPageTagDefs;
    internal TreeView treeViewDirs;
    internal TreeView treeViewFilter;
    internal Panel panelTags;
    internal TagDefinitionEditor tagDefinitionEditor;
    internal FlowLayoutPanel panelTop;
    internal TrackBar trackBarZoom;
    internal ComboBox comboBoxOrder;
    internal CheckBox checkBoxAscending;
    internal CheckBox checkBoxShuffle;
    internal NumericUpDown numericImageCount;
    internal CheckBox checkBoxDark;
    internal HeaderLabelControl labelHeader;
    internal ListView listViewFiles;
    internal VirtualScrollPanel panelMulti;
    internal Panel panelSingle;
    internal PictureBoxExif pictureBoxMain;
    public LibVLCSharp.WinForms.VideoView videoBoxMain;
    internal VlcControlPanel vlcControlPanelMain;
    internal Panel panelShow;
    public ContextMenuStrip contextMenuTag;

    private void InitializeComponent()
    {
        this.components = new Container();
        this.splitMain = new SplitContainer();
        this.comboBoxPath = new ComboBox();
        this.tabControlLeft = new CustomTabControl();
        this.tabPageFolders = new TabPage("Folders");
        this.tabPageFilter = new TabPage("Filter");
        this.tabPageTags = new TabPage("Tags");
        this.tabPageTagDefs = new TabPage("Tag definitions");
        this.treeViewDirs = new TreeView();
        this.treeViewFilter = new TreeView();
        this.panelTags = new Panel();
        this.tagDefinitionEditor = new TagDefinitionEditor();
        this.panelTop = new FlowLayoutPanel();
        this.trackBarZoom = new TrackBar();
        this.comboBoxOrder = new ComboBox();
        this.checkBoxAscending = new CheckBox();
        this.checkBoxShuffle = new CheckBox();
        this.numericImageCount = new NumericUpDown();
        this.checkBoxDark = new CheckBox();
        this.labelHeader = new HeaderLabelControl();
        this.listViewFiles = new ListView();
        this.panelMulti = new VirtualScrollPanel();
        this.panelSingle = new Panel();
        this.pictureBoxMain = new PictureBoxExif();
        this.videoBoxMain = new LibVLCSharp.WinForms.VideoView();
        this.vlcControlPanelMain = new VlcControlPanel();
        this.panelShow = new Panel();
        this.contextMenuTag = new ContextMenuStrip(this.components);
        this.splitMain.Panel1.SuspendLayout();
        this.splitMain.Panel2.SuspendLayout();
        this.splitMain.SuspendLayout();
        this.SuspendLayout();
        // 
        // splitMain
        // 
        this.splitMain.Dock = DockStyle.Fill;
        this.splitMain.Name = "splitMain";
        this.splitMain.Size = new Size(1200, 760);
        this.splitMain.FixedPanel = FixedPanel.Panel1;
        this.splitMain.SplitterDistance = 280;
        this.splitMain.Panel1.Controls.Add(this.tabControlLeft);
        this.splitMain.Panel1.Controls.Add(this.comboBoxPath);
        this.splitMain.Panel2.Controls.Add(this.panelMulti);
        this.splitMain.Panel2.Controls.Add(this.panelSingle);
        this.splitMain.Panel2.Controls.Add(this.panelShow);
        this.splitMain.Panel2.Controls.Add(this.labelHeader);
        this.splitMain.Panel2.Controls.Add(this.panelTop);
        // 
        // comboBoxPath
        // 
        this.comboBoxPath.Dock = DockStyle.Top;
        this.comboBoxPath.Name = "comboBoxPath";
        // 
        // tabControlLeft
        // 
        this.tabControlLeft.Dock = DockStyle.Fill;
        this.tabControlLeft.Name = "tabControlLeft";
        this.tabControlLeft.TabPages.AddRange(new[] { this.tabPageFolders, this.tabPageFilter, this.tabPageTags, this.tabPageTagDefs });
        this.tabPageFolders.Controls.Add(this.treeViewDirs);
        this.tabPageFilter.Controls.Add(this.treeViewFilter);
        this.tabPageTags.Controls.Add(this.panelTags);
        this.tabPageTagDefs.Controls.Add(this.tagDefinitionEditor);
        this.treeViewDirs.Dock = DockStyle.Fill;
        this.treeViewDirs.HideSelection = false;
        this.treeViewDirs.Name = "treeViewDirs";
        this.treeViewFilter.Dock = DockStyle.Fill;
        this.treeViewFilter.CheckBoxes = true;
        this.treeViewFilter.Name = "treeViewFilter";
        this.panelTags.Dock = DockStyle.Fill;
        this.panelTags.AutoScroll = true;
        this.panelTags.Name = "panelTags";
        this.tagDefinitionEditor.Dock = DockStyle.Fill;
        this.tagDefinitionEditor.Name = "tagDefinitionEditor";
        // 
        // panelTop: zoom, order, slideshow and skin settings
        // 
        this.panelTop.Dock = DockStyle.Top;
        this.panelTop.Height = 32;
        this.panelTop.Name = "panelTop";
        this.trackBarZoom.Minimum = 1;
        this.trackBarZoom.Maximum = 10;
        this.trackBarZoom.Value = 4;
        this.trackBarZoom.Width = 160;
        this.trackBarZoom.AutoSize = false;
        this.trackBarZoom.Height = 28;
        this.trackBarZoom.Name = "trackBarZoom";
        this.comboBoxOrder.DropDownStyle = ComboBoxStyle.DropDownList;
        this.comboBoxOrder.Width = 100;
        this.comboBoxOrder.Name = "comboBoxOrder";
        this.checkBoxAscending.Text = "Ascending";
        this.checkBoxAscending.AutoSize = true;
        this.checkBoxShuffle.Text = "Shuffle show";
        this.checkBoxShuffle.AutoSize = true;
        this.numericImageCount.Minimum = 1;
        this.numericImageCount.Maximum = 6;
        this.numericImageCount.Width = 40;
        this.checkBoxDark.Text = "Dark";
        this.checkBoxDark.AutoSize = true;
        this.panelTop.Controls.AddRange(new Control[] { this.trackBarZoom, this.comboBoxOrder, this.checkBoxAscending, this.checkBoxShuffle, new Label { Text = "Images per slide", AutoSize = true, Margin = new Padding(3, 8, 0, 0) }, this.numericImageCount, this.checkBoxDark });
        // 
        // labelHeader
        // 
        this.labelHeader.Dock = DockStyle.Top;
        this.labelHeader.Name = "labelHeader";
        // 
        // listViewFiles: holds the files in display order; the panels show them
        // 
        this.listViewFiles.Visible = false;
        this.listViewFiles.Name = "listViewFiles";
        this.Controls.Add(this.listViewFiles);
        // 
        // panelMulti
        // 
        this.panelMulti.Dock = DockStyle.Fill;
        this.panelMulti.Name = "panelMulti";
        this.panelMulti.ContextMenuStrip = this.contextMenuTag;
        // 
        // panelSingle
        // 
        this.panelSingle.Dock = DockStyle.Fill;
        this.panelSingle.AutoScroll = true;
        this.panelSingle.Visible = false;
        this.panelSingle.Name = "panelSingle";
        this.panelSingle.Controls.Add(this.pictureBoxMain);
        this.panelSingle.Controls.Add(this.videoBoxMain);
        this.panelSingle.Controls.Add(this.vlcControlPanelMain);
        this.pictureBoxMain.Dock = DockStyle.Fill;
        this.pictureBoxMain.SizeMode = PictureBoxSizeMode.Zoom;
        this.pictureBoxMain.Name = "pictureBoxMain";
        this.pictureBoxMain.ContextMenuStrip = this.contextMenuTag;
        this.videoBoxMain.Dock = DockStyle.Fill;
        this.videoBoxMain.BackColor = Color.Black;
        this.videoBoxMain.Visible = false;
        this.videoBoxMain.Name = "videoBoxMain";
        this.videoBoxMain.ContextMenuStrip = this.contextMenuTag;
        this.vlcControlPanelMain.Dock = DockStyle.Bottom;
        this.vlcControlPanelMain.Visible = false;
        this.vlcControlPanelMain.Name = "vlcControlPanelMain";
        // 
        // panelShow: the slideshow's players
        // 
        this.panelShow.Dock = DockStyle.Fill;
        this.panelShow.BackColor = Color.Black;
        this.panelShow.Visible = false;
        this.panelShow.Name = "panelShow";
        this.panelShow.ContextMenuStrip = this.contextMenuTag;
        // 
        // contextMenuTag
        // 
        this.contextMenuTag.Name = "contextMenuTag";
        // 
        // FormMain
        // 
        this.ClientSize = new Size(1200, 760);
        this.Controls.Add(this.splitMain);
        this.KeyPreview = true;
        this.Name = "FormMain";
        this.Text = "MediaTagger";
        this.splitMain.Panel1.ResumeLayout(false);
        this.splitMain.Panel2.ResumeLayout(false);
        this.splitMain.ResumeLayout(false);
        this.ResumeLayout(false);
        this.PerformLayout();
    }
}
