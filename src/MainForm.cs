/*
 * Main window of a tool that backs up, browses and pushes files on a serial-attached device.
 * Choosing a COM port opens a SerialConnection held in the static DeviceClient, probes the device
 * to set DeviceClient.Mode, and fills the Black Book list with identity lines. The File Explorer
 * tab lists app folders under /app/ and /app/user/ and pairs them with DeviceProfile entries from
 * ProfileStore; checked rows become CopyJob items that txfer downloads into timestamped local
 * folders. The Data Explorer tab draws a BackupEntry tree from client.ListDirectory and offers
 * extract, delete, upload, search and exclusions. Handlers share the copy_jobs queue, the static
 * copy_progress dialog, the DeviceClient.Cancelled flag and the DeviceClient.Exclusions list,
 * which is saved to blackbook.txt on close.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using DrareNix.WaveBackup.Properties;


public sealed class MainForm : Form
{
    private System.ComponentModel.IContainer components;
    private System.Windows.Forms.ComboBox cb_comport;
    private System.Windows.Forms.Button btn_identifydevice;
    private System.Windows.Forms.TextBox tbx_commandtosend;
    private System.Windows.Forms.RichTextBox rtb_responsefromdevice;
    private System.Windows.Forms.Button btn_reboot;
    private System.Windows.Forms.CheckBox cb_logcommunication;
    private System.Windows.Forms.CheckBox cb_al_readfromserial;
    private System.Windows.Forms.Label Label11;
    private System.Windows.Forms.GroupBox GroupBox5;
    private System.Windows.Forms.Label Label13;
    private System.Windows.Forms.TabControl tabControl1;
    private System.Windows.Forms.TabPage TP_explorer;
    private System.Windows.Forms.ListView lv_files;
    private System.Windows.Forms.ColumnHeader generic_columnheader;
    private System.Windows.Forms.ColumnHeader columnHeader1;
    private System.Windows.Forms.ColumnHeader columnHeader2;
    private System.Windows.Forms.TabPage TabPage4;
    private System.Windows.Forms.TabPage TP_command;
    private System.Windows.Forms.Button btn_dumpall;
    private System.Windows.Forms.Button btn_compressall;
    private System.Windows.Forms.Button btn_serial_cmd;
    private System.Windows.Forms.TextBox tbx_serial_log;
    private System.Windows.Forms.TextBox tbx_serial_rsp;
    private System.Windows.Forms.TextBox tbx_serial_cmd;
    private System.Windows.Forms.TextBox tbx_serial_result;
    private System.Windows.Forms.CheckBox ckb_cache;
    private System.Windows.Forms.ColumnHeader columnHeader5;
    private System.Windows.Forms.MenuStrip ToolStrip1;
    private System.Windows.Forms.ToolStripMenuItem FileToolStripMenuItem;
    private System.Windows.Forms.ToolStripMenuItem ToolsToolStripMenuItem;
    private System.Windows.Forms.ToolStripMenuItem ExitToolStripMenuItem;
    private System.Windows.Forms.ToolStripMenuItem OptionsToolStripMenuItem;
    private System.Windows.Forms.ColumnHeader columnHeader10;
    private System.Windows.Forms.CheckBox cb_autoanswer;
    private System.Windows.Forms.TextBox tbx_appsdir;
    private System.Windows.Forms.Label label15;
    private System.Windows.Forms.Button btn_appsdir_browse;
    private System.Windows.Forms.ToolTip ToolTip1;
    private System.Windows.Forms.ColumnHeader columnHeader6;
    private System.Windows.Forms.ColumnHeader columnHeader9;
    private System.Windows.Forms.StatusStrip StatusStrip1;
    private System.Windows.Forms.ToolStripStatusLabel ToolStripStatusLabel1;
    private System.Windows.Forms.ColumnHeader columnHeader8;
    private System.Windows.Forms.TabPage TP_serial;
    private System.Windows.Forms.TabPage tab_dataexplorer;
    private System.Windows.Forms.ListBox lbx_blackbook;
    private System.Windows.Forms.ColumnHeader columnHeader3;
    private System.Windows.Forms.ColumnHeader columnHeader4;
    private System.Windows.Forms.ColumnHeader columnHeader7;
    private System.Windows.Forms.ImageList ximageList;
    private System.Windows.Forms.TreeView tvw_filesystem;
    private System.Windows.Forms.Label label14;
    private System.Windows.Forms.NumericUpDown nud_pdepth;
    private System.Windows.Forms.Button btn_dir;
    private System.Windows.Forms.ContextMenuStrip cms_ex_tvw;
    private System.Windows.Forms.ToolStripMenuItem cms_ex_fileextract;
    private System.Windows.Forms.ToolStripMenuItem cms_ex_tvw_addultra;
    private System.Windows.Forms.ToolStripMenuItem cms_explorer_fileremove;
    private System.Windows.Forms.Button btn_search;
    private System.Windows.Forms.TextBox tbx_search;
    private System.Windows.Forms.Button btn_identify;
    private System.Windows.Forms.Button btn_cancel;
    private System.Windows.Forms.ContextMenuStrip ContextMenuStrip2;
    private System.Windows.Forms.ToolStripMenuItem cms_ex_filecontext_type;
    private System.Windows.Forms.Label label24;
    private System.Windows.Forms.ComboBox cb_comports;
    private System.Windows.Forms.TabPage TabPage3;
    private System.Windows.Forms.TextBox tbx_binfile;
    private System.Windows.Forms.CheckBox CheckBox24;
    private System.Windows.Forms.TabPage tab_protocol;
    private System.Windows.Forms.GroupBox gb_tcc;
    private System.Windows.Forms.GroupBox gb_autoanswer;
    private System.Windows.Forms.CheckBox cbx_noAck;
    private System.Windows.Forms.GroupBox gb_exsettings;
    private System.Windows.Forms.Label label16;
    private System.Windows.Forms.NumericUpDown NumericUpDown1;
    private System.Windows.Forms.NumericUpDown NumericUpDown5;
    private System.Windows.Forms.Label label18;
    private System.Windows.Forms.NumericUpDown NumericUpDown4;
    private System.Windows.Forms.Label label17;
    private System.Windows.Forms.NumericUpDown NumericUpDown6;
    private System.Windows.Forms.Label label19;
    private System.Windows.Forms.NumericUpDown NumericUpDown7;
    private System.Windows.Forms.Label label20;
    private System.Windows.Forms.Label label21;
    private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
    private System.Windows.Forms.ToolStripMenuItem cms_ex_tvw_exclusion_ignore;
    private System.Windows.Forms.ToolStripMenuItem cms_ex_tvw_exclusion_unignore;
    private System.Windows.Forms.ToolStripMenuItem cms_ex_filecontext_md5;
    private System.Windows.Forms.ToolStripMenuItem tms_fileexplorer;
    /// <summary>
    /// Second serial port, opened by the hidden cb_comports box. Its incoming text is appended to
    /// tbx_binfile and never reaches DeviceClient.
    /// </summary>
    private SerialPort events_comport;
    /// <summary>
    /// Write time of the file opened by the last double-click viewer launch. onProcessExit compares
    /// against it.
    /// </summary>
    private DateTime file2watch_lastmodified;
    /// <summary>
    /// Local path of the file last opened in an external viewer. It is set together with
    /// file2watch_lastmodified.
    /// </summary>
    private string file2watch_filename;

    /// <summary>
    /// Set in the constructor, so it refers to the most recently created MainForm.
    /// </summary>
    internal static MainForm Instance;

    /// <summary>
    /// Client for listing, downloading and uploading; onDisconnect replaces it with a new one, to
    /// which cb_comport_SelectedIndexChanged adds the message handler.
    /// </summary>
    private DeviceClient client = new DeviceClient();

    /// <summary>
    /// Work queue filled by the backup, extract and upload handlers. txfer and txfer_upload drain
    /// it and clear it when they finish. btn_compressall_Click also clears it before queueing.
    /// </summary>
    private List<CopyJob> copy_jobs = new List<CopyJob>();


    public MainForm()
    {
        // Set before InitializeComponent, so Instance is already assigned while the controls are
        // being built.
        Instance = this;

        InitializeComponent();

        // The three pages are taken out of the tab control but stay alive as fields.
        // UnlockAdvancedTabs adds them back later.
        tabControl1.TabPages.Remove(TabPage4);
        tabControl1.TabPages.Remove(TP_command);
        tabControl1.TabPages.Remove(TabPage3);

        Text = Application.ProductName + " - " + Application.ProductVersion.ToString();
    }


    /// <summary>
    /// Progress dialog shared by downloads and uploads. txfer and txfer_upload create it, and it is
    /// null between transfers. It is passed as-is, possibly null, to client.DownloadEntry.
    /// deviceOff closes it if it is still open.
    /// </summary>
    private static CopyProgressForm copy_progress = null;

    /// <summary>
    /// Set only by a Ctrl+double-click on the Backup folder label. Once true, it stays true for the
    /// rest of the process. It suppresses the confirmation prompt shown when the device mode stays
    /// None after probing.
    /// </summary>
    private static bool is_allow_auto_connect = false;


    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }


    /// <summary>
    /// Builds every control, wires all event handlers named in this class, and binds several
    /// controls two-way to Settings.Default with OnPropertyChanged, so edits write straight into
    /// the settings object. The timeout boxes, the prefetch depth, the backup folder and the option
    /// checkboxes are bound this way; Settings.Default.Save persists them.
    /// </summary>
    private void InitializeComponent()
    {
        this.components = new System.ComponentModel.Container();
        System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
        this.cb_comport = new System.Windows.Forms.ComboBox();
        this.btn_identifydevice = new System.Windows.Forms.Button();
        this.tbx_commandtosend = new System.Windows.Forms.TextBox();
        this.rtb_responsefromdevice = new System.Windows.Forms.RichTextBox();
        this.btn_reboot = new System.Windows.Forms.Button();
        this.cb_logcommunication = new System.Windows.Forms.CheckBox();
        this.cb_al_readfromserial = new System.Windows.Forms.CheckBox();
        this.Label11 = new System.Windows.Forms.Label();
        this.GroupBox5 = new System.Windows.Forms.GroupBox();
        this.lbx_blackbook = new System.Windows.Forms.ListBox();
        this.Label13 = new System.Windows.Forms.Label();
        this.tabControl1 = new System.Windows.Forms.TabControl();
        this.TP_explorer = new System.Windows.Forms.TabPage();
        this.btn_compressall = new System.Windows.Forms.Button();
        this.btn_dumpall = new System.Windows.Forms.Button();
        this.lv_files = new System.Windows.Forms.ListView();
        this.generic_columnheader = new System.Windows.Forms.ColumnHeader();
        this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
        this.columnHeader10 = new System.Windows.Forms.ColumnHeader();
        this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
        this.columnHeader5 = new System.Windows.Forms.ColumnHeader();
        this.columnHeader6 = new System.Windows.Forms.ColumnHeader();
        this.columnHeader9 = new System.Windows.Forms.ColumnHeader();
        this.columnHeader8 = new System.Windows.Forms.ColumnHeader();
        this.ContextMenuStrip2 = new System.Windows.Forms.ContextMenuStrip(this.components);
        this.cms_ex_filecontext_md5 = new System.Windows.Forms.ToolStripMenuItem();
        this.cms_ex_filecontext_type = new System.Windows.Forms.ToolStripMenuItem();
        this.TabPage4 = new System.Windows.Forms.TabPage();
        this.tbx_serial_result = new System.Windows.Forms.TextBox();
        this.btn_serial_cmd = new System.Windows.Forms.Button();
        this.tbx_serial_log = new System.Windows.Forms.TextBox();
        this.tbx_serial_rsp = new System.Windows.Forms.TextBox();
        this.tbx_serial_cmd = new System.Windows.Forms.TextBox();
        this.TP_command = new System.Windows.Forms.TabPage();
        this.tab_dataexplorer = new System.Windows.Forms.TabPage();
        this.btn_cancel = new System.Windows.Forms.Button();
        this.btn_search = new System.Windows.Forms.Button();
        this.tbx_search = new System.Windows.Forms.TextBox();
        this.btn_dir = new System.Windows.Forms.Button();
        this.label14 = new System.Windows.Forms.Label();
        this.tvw_filesystem = new System.Windows.Forms.TreeView();
        this.cms_ex_tvw = new System.Windows.Forms.ContextMenuStrip(this.components);
        this.cms_ex_fileextract = new System.Windows.Forms.ToolStripMenuItem();
        this.cms_ex_tvw_addultra = new System.Windows.Forms.ToolStripMenuItem();
        this.cms_explorer_fileremove = new System.Windows.Forms.ToolStripMenuItem();
        this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
        this.cms_ex_tvw_exclusion_ignore = new System.Windows.Forms.ToolStripMenuItem();
        this.cms_ex_tvw_exclusion_unignore = new System.Windows.Forms.ToolStripMenuItem();
        this.ximageList = new System.Windows.Forms.ImageList(this.components);
        this.nud_pdepth = new System.Windows.Forms.NumericUpDown();
        this.TabPage3 = new System.Windows.Forms.TabPage();
        this.tbx_binfile = new System.Windows.Forms.TextBox();
        this.tab_protocol = new System.Windows.Forms.TabPage();
        this.gb_tcc = new System.Windows.Forms.GroupBox();
        this.label21 = new System.Windows.Forms.Label();
        this.NumericUpDown7 = new System.Windows.Forms.NumericUpDown();
        this.label20 = new System.Windows.Forms.Label();
        this.NumericUpDown6 = new System.Windows.Forms.NumericUpDown();
        this.label19 = new System.Windows.Forms.Label();
        this.NumericUpDown5 = new System.Windows.Forms.NumericUpDown();
        this.label18 = new System.Windows.Forms.Label();
        this.NumericUpDown4 = new System.Windows.Forms.NumericUpDown();
        this.label17 = new System.Windows.Forms.Label();
        this.label16 = new System.Windows.Forms.Label();
        this.NumericUpDown1 = new System.Windows.Forms.NumericUpDown();
        this.gb_autoanswer = new System.Windows.Forms.GroupBox();
        this.cbx_noAck = new System.Windows.Forms.CheckBox();
        this.cb_autoanswer = new System.Windows.Forms.CheckBox();
        this.ckb_cache = new System.Windows.Forms.CheckBox();
        this.tbx_appsdir = new System.Windows.Forms.TextBox();
        this.btn_appsdir_browse = new System.Windows.Forms.Button();
        this.label15 = new System.Windows.Forms.Label();
        this.gb_exsettings = new System.Windows.Forms.GroupBox();
        this.CheckBox24 = new System.Windows.Forms.CheckBox();
        this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
        this.columnHeader4 = new System.Windows.Forms.ColumnHeader();
        this.columnHeader7 = new System.Windows.Forms.ColumnHeader();
        this.ToolStrip1 = new System.Windows.Forms.MenuStrip();
        this.FileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
        this.ExitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
        this.ToolsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
        this.OptionsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
        this.ToolTip1 = new System.Windows.Forms.ToolTip(this.components);
        this.StatusStrip1 = new System.Windows.Forms.StatusStrip();
        this.ToolStripStatusLabel1 = new System.Windows.Forms.ToolStripStatusLabel();
        this.TP_serial = new System.Windows.Forms.TabPage();
        this.btn_identify = new System.Windows.Forms.Button();
        this.label24 = new System.Windows.Forms.Label();
        this.cb_comports = new System.Windows.Forms.ComboBox();
        this.tms_fileexplorer = new System.Windows.Forms.ToolStripMenuItem();
        this.GroupBox5.SuspendLayout();
        this.tabControl1.SuspendLayout();
        this.TP_explorer.SuspendLayout();
        this.ContextMenuStrip2.SuspendLayout();
        this.TabPage4.SuspendLayout();
        this.TP_command.SuspendLayout();
        this.tab_dataexplorer.SuspendLayout();
        this.cms_ex_tvw.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)(this.nud_pdepth)).BeginInit();
        this.TabPage3.SuspendLayout();
        this.tab_protocol.SuspendLayout();
        this.gb_tcc.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)(this.NumericUpDown7)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this.NumericUpDown6)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this.NumericUpDown5)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this.NumericUpDown4)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this.NumericUpDown1)).BeginInit();
        this.gb_autoanswer.SuspendLayout();
        this.gb_exsettings.SuspendLayout();
        this.ToolStrip1.SuspendLayout();
        this.StatusStrip1.SuspendLayout();
        this.SuspendLayout();
        // 
        // cb_comport
        // 
        this.cb_comport.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
        this.cb_comport.FormattingEnabled = true;
        this.cb_comport.Location = new System.Drawing.Point(12, 42);
        this.cb_comport.Name = "cb_comport";
        this.cb_comport.Size = new System.Drawing.Size(86, 21);
        this.cb_comport.TabIndex = 0;
        this.cb_comport.SelectedIndexChanged += new System.EventHandler(this.cb_comport_SelectedIndexChanged);
        // 
        // btn_identifydevice
        // 
        this.btn_identifydevice.Location = new System.Drawing.Point(6, 59);
        this.btn_identifydevice.Name = "btn_identifydevice";
        this.btn_identifydevice.Size = new System.Drawing.Size(73, 30);
        this.btn_identifydevice.TabIndex = 1;
        this.btn_identifydevice.Text = "Identify";
        this.btn_identifydevice.UseVisualStyleBackColor = true;
        this.btn_identifydevice.Click += new System.EventHandler(this.btn_identifydevice_Click);
        // 
        // tbx_commandtosend
        // 
        this.tbx_commandtosend.Location = new System.Drawing.Point(6, 33);
        this.tbx_commandtosend.Name = "tbx_commandtosend";
        this.tbx_commandtosend.Size = new System.Drawing.Size(767, 20);
        this.tbx_commandtosend.TabIndex = 2;
        // 
        // rtb_responsefromdevice
        // 
        this.rtb_responsefromdevice.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
        | System.Windows.Forms.AnchorStyles.Left) 
        | System.Windows.Forms.AnchorStyles.Right)));
        this.rtb_responsefromdevice.Location = new System.Drawing.Point(3, 118);
        this.rtb_responsefromdevice.Name = "rtb_responsefromdevice";
        this.rtb_responsefromdevice.ReadOnly = true;
        this.rtb_responsefromdevice.Size = new System.Drawing.Size(854, 279);
        this.rtb_responsefromdevice.TabIndex = 5;
        this.rtb_responsefromdevice.Text = "";
        // 
        // btn_reboot
        // 
        this.btn_reboot.Enabled = false;
        this.btn_reboot.Location = new System.Drawing.Point(394, 166);
        this.btn_reboot.Name = "btn_reboot";
        this.btn_reboot.Size = new System.Drawing.Size(73, 30);
        this.btn_reboot.TabIndex = 6;
        this.btn_reboot.Text = "Reboot";
        this.btn_reboot.UseVisualStyleBackColor = true;
        this.btn_reboot.Click += new System.EventHandler(this.btn_reboot_Click);
        // 
        // cb_logcommunication
        // 
        this.cb_logcommunication.AutoSize = true;
        this.cb_logcommunication.Location = new System.Drawing.Point(6, 95);
        this.cb_logcommunication.Name = "cb_logcommunication";
        this.cb_logcommunication.Size = new System.Drawing.Size(94, 17);
        this.cb_logcommunication.TabIndex = 7;
        this.cb_logcommunication.Text = "Log commands";
        this.cb_logcommunication.UseVisualStyleBackColor = true;
        // 
        // cb_al_readfromserial
        // 
        this.cb_al_readfromserial.AutoSize = true;
        this.cb_al_readfromserial.Location = new System.Drawing.Point(113, 95);
        this.cb_al_readfromserial.Name = "cb_al_readfromserial";
        this.cb_al_readfromserial.Size = new System.Drawing.Size(112, 17);
        this.cb_al_readfromserial.TabIndex = 8;
        this.cb_al_readfromserial.Text = "Always read serial";
        this.cb_al_readfromserial.UseVisualStyleBackColor = true;
        // 
        // Label11
        // 
        this.Label11.AutoSize = true;
        this.Label11.Location = new System.Drawing.Point(6, 17);
        this.Label11.Name = "Label11";
        this.Label11.Size = new System.Drawing.Size(65, 13);
        this.Label11.TabIndex = 9;
        this.Label11.Text = "Last Command";
        // 
        // GroupBox5
        // 
        this.GroupBox5.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
        this.GroupBox5.Controls.Add(this.lbx_blackbook);
        this.GroupBox5.Location = new System.Drawing.Point(608, 27);
        this.GroupBox5.Name = "GroupBox5";
        this.GroupBox5.Size = new System.Drawing.Size(337, 129);
        this.GroupBox5.TabIndex = 10;
        this.GroupBox5.TabStop = false;
        this.GroupBox5.Text = "Black Book";
        // 
        // lbx_blackbook
        // 
        this.lbx_blackbook.BackColor = System.Drawing.SystemColors.Window;
        this.lbx_blackbook.Font = new System.Drawing.Font("Lucida Sans Unicode", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
        this.lbx_blackbook.FormattingEnabled = true;
        this.lbx_blackbook.ItemHeight = 11;
        this.lbx_blackbook.Location = new System.Drawing.Point(6, 15);
        this.lbx_blackbook.Name = "lbx_blackbook";
        this.lbx_blackbook.Size = new System.Drawing.Size(325, 103);
        this.lbx_blackbook.TabIndex = 50;
        // 
        // Label13
        // 
        this.Label13.AutoSize = true;
        this.Label13.Location = new System.Drawing.Point(12, 27);
        this.Label13.Name = "Label13";
        this.Label13.Size = new System.Drawing.Size(56, 13);
        this.Label13.TabIndex = 11;
        this.Label13.Text = "COM Port";
        this.Label13.Click += new System.EventHandler(this.Label13_Click);
        // 
        // tabControl1
        // 
        this.tabControl1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
        | System.Windows.Forms.AnchorStyles.Left) 
        | System.Windows.Forms.AnchorStyles.Right)));
        this.tabControl1.Controls.Add(this.TP_explorer);
        this.tabControl1.Controls.Add(this.TabPage4);
        this.tabControl1.Controls.Add(this.TP_command);
        this.tabControl1.Controls.Add(this.tab_dataexplorer);
        this.tabControl1.Controls.Add(this.TabPage3);
        this.tabControl1.Controls.Add(this.tab_protocol);
        this.tabControl1.Location = new System.Drawing.Point(12, 152);
        this.tabControl1.Name = "tabControl1";
        this.tabControl1.SelectedIndex = 0;
        this.tabControl1.Size = new System.Drawing.Size(933, 422);
        this.tabControl1.TabIndex = 12;
        this.tabControl1.SelectedIndexChanged += new System.EventHandler(this.tabSelectedChanged);
        // 
        // TP_explorer
        // 
        this.TP_explorer.Controls.Add(this.btn_compressall);
        this.TP_explorer.Controls.Add(this.btn_dumpall);
        this.TP_explorer.Controls.Add(this.lv_files);
        this.TP_explorer.Location = new System.Drawing.Point(4, 22);
        this.TP_explorer.Name = "TP_explorer";
        this.TP_explorer.Size = new System.Drawing.Size(925, 396);
        this.TP_explorer.TabIndex = 2;
        this.TP_explorer.Text = "File Explorer";
        this.TP_explorer.UseVisualStyleBackColor = true;
        // 
        // btn_compressall
        // 
        this.btn_compressall.Enabled = false;
        this.btn_compressall.Location = new System.Drawing.Point(156, 10);
        this.btn_compressall.Name = "btn_compressall";
        this.btn_compressall.Size = new System.Drawing.Size(147, 25);
        this.btn_compressall.TabIndex = 2;
        this.btn_compressall.Text = "Select all ULTRA Logs";
        this.btn_compressall.UseVisualStyleBackColor = true;
        this.btn_compressall.Click += new System.EventHandler(this.btn_compressall_Click);
        // 
        // btn_dumpall
        // 
        this.btn_dumpall.Enabled = false;
        this.btn_dumpall.Location = new System.Drawing.Point(3, 10);
        this.btn_dumpall.Name = "btn_dumpall";
        this.btn_dumpall.Size = new System.Drawing.Size(147, 25);
        this.btn_dumpall.TabIndex = 1;
        this.btn_dumpall.Text = "Dump all checked files";
        this.btn_dumpall.UseVisualStyleBackColor = true;
        this.btn_dumpall.Click += new System.EventHandler(this.btn_dumpall_Click);
        // 
        // lv_files
        // 
        this.lv_files.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
        | System.Windows.Forms.AnchorStyles.Left) 
        | System.Windows.Forms.AnchorStyles.Right)));
        this.lv_files.BackColor = System.Drawing.Color.LightBlue;
        this.lv_files.CheckBoxes = true;
        this.lv_files.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
        this.generic_columnheader,
        this.columnHeader1,
        this.columnHeader10,
        this.columnHeader2,
        this.columnHeader5,
        this.columnHeader6,
        this.columnHeader9,
        this.columnHeader8});
        this.lv_files.ContextMenuStrip = this.ContextMenuStrip2;
        this.lv_files.Font = new System.Drawing.Font("Lucida Sans Unicode", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
        this.lv_files.FullRowSelect = true;
        this.lv_files.Location = new System.Drawing.Point(3, 41);
        this.lv_files.Name = "lv_files";
        this.lv_files.ShowItemToolTips = true;
        this.lv_files.Size = new System.Drawing.Size(919, 352);
        this.lv_files.TabIndex = 0;
        this.lv_files.UseCompatibleStateImageBehavior = false;
        this.lv_files.View = System.Windows.Forms.View.Details;
        this.lv_files.ColumnClick += new System.Windows.Forms.ColumnClickEventHandler(this.lv_files_ColumnClick);
        this.lv_files.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.lv_files_KeyPress);
        // 
        // generic_columnheader
        // 
        this.generic_columnheader.Text = "File name";
        this.generic_columnheader.Width = 109;
        // 
        // columnHeader1
        // 
        this.columnHeader1.Text = "Content";
        this.columnHeader1.Width = 147;
        // 
        // columnHeader10
        // 
        this.columnHeader10.DisplayIndex = 3;
        this.columnHeader10.Text = "Latest Entry";
        this.columnHeader10.Width = 100;
        // 
        // columnHeader2
        // 
        this.columnHeader2.DisplayIndex = 2;
        this.columnHeader2.Text = "Type";
        this.columnHeader2.Width = 0;
        // 
        // columnHeader5
        // 
        this.columnHeader5.DisplayIndex = 6;
        this.columnHeader5.Text = "MD5";
        this.columnHeader5.Width = 150;
        // 
        // columnHeader6
        // 
        this.columnHeader6.Text = "Physical test";
        this.columnHeader6.Width = 150;
        // 
        // columnHeader9
        // 
        this.columnHeader9.DisplayIndex = 7;
        this.columnHeader9.Text = "Recordings";
        this.columnHeader9.Width = 90;
        // 
        // columnHeader8
        // 
        this.columnHeader8.DisplayIndex = 4;
        this.columnHeader8.Text = "Earliest Entry";
        this.columnHeader8.Width = 150;
        // 
        // ContextMenuStrip2
        // 
        this.ContextMenuStrip2.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
        this.cms_ex_filecontext_md5,
        this.cms_ex_filecontext_type});
        this.ContextMenuStrip2.Name = "ContextMenuStrip2";
        this.ContextMenuStrip2.Size = new System.Drawing.Size(180, 48);
        // 
        // cms_ex_filecontext_md5
        // 
        this.cms_ex_filecontext_md5.Name = "cms_ex_filecontext_md5";
        this.cms_ex_filecontext_md5.Size = new System.Drawing.Size(179, 22);
        this.cms_ex_filecontext_md5.Text = "Calculate MD5";
        this.cms_ex_filecontext_md5.Click += new System.EventHandler(this.select_items_Click);
        // 
        // cms_ex_filecontext_type
        // 
        this.cms_ex_filecontext_type.Name = "cms_ex_filecontext_type";
        this.cms_ex_filecontext_type.Size = new System.Drawing.Size(179, 22);
        this.cms_ex_filecontext_type.Text = "Try Identifying";
        this.cms_ex_filecontext_type.Click += new System.EventHandler(this.open_backupfolder_Click);
        // 
        // TabPage4
        // 
        this.TabPage4.Controls.Add(this.tbx_serial_result);
        this.TabPage4.Controls.Add(this.btn_serial_cmd);
        this.TabPage4.Controls.Add(this.tbx_serial_log);
        this.TabPage4.Controls.Add(this.tbx_serial_rsp);
        this.TabPage4.Controls.Add(this.tbx_serial_cmd);
        this.TabPage4.Controls.Add(this.btn_reboot);
        this.TabPage4.Location = new System.Drawing.Point(4, 22);
        this.TabPage4.Name = "TabPage4";
        this.TabPage4.Padding = new System.Windows.Forms.Padding(3);
        this.TabPage4.Size = new System.Drawing.Size(925, 396);
        this.TabPage4.TabIndex = 0;
        this.TabPage4.Text = "Serial Commander";
        this.TabPage4.UseVisualStyleBackColor = true;
        // 
        // tbx_serial_result
        // 
        this.tbx_serial_result.Location = new System.Drawing.Point(362, 289);
        this.tbx_serial_result.Multiline = true;
        this.tbx_serial_result.Name = "tbx_serial_result";
        this.tbx_serial_result.ReadOnly = true;
        this.tbx_serial_result.Size = new System.Drawing.Size(240, 99);
        this.tbx_serial_result.TabIndex = 11;
        // 
        // btn_serial_cmd
        // 
        this.btn_serial_cmd.Location = new System.Drawing.Point(142, 358);
        this.btn_serial_cmd.Name = "btn_serial_cmd";
        this.btn_serial_cmd.Size = new System.Drawing.Size(73, 30);
        this.btn_serial_cmd.TabIndex = 10;
        this.btn_serial_cmd.Text = "Send Command";
        this.btn_serial_cmd.UseVisualStyleBackColor = true;
        this.btn_serial_cmd.Click += new System.EventHandler(this.btn_serial_cmd_Click);
        // 
        // tbx_serial_log
        // 
        this.tbx_serial_log.Location = new System.Drawing.Point(182, 332);
        this.tbx_serial_log.Name = "tbx_serial_log";
        this.tbx_serial_log.Size = new System.Drawing.Size(47, 20);
        this.tbx_serial_log.TabIndex = 9;
        this.tbx_serial_log.Text = "10";
        // 
        // tbx_serial_rsp
        // 
        this.tbx_serial_rsp.Location = new System.Drawing.Point(129, 332);
        this.tbx_serial_rsp.Name = "tbx_serial_rsp";
        this.tbx_serial_rsp.Size = new System.Drawing.Size(47, 20);
        this.tbx_serial_rsp.TabIndex = 8;
        this.tbx_serial_rsp.Text = "1";
        // 
        // tbx_serial_cmd
        // 
        this.tbx_serial_cmd.Location = new System.Drawing.Point(33, 289);
        this.tbx_serial_cmd.Name = "tbx_serial_cmd";
        this.tbx_serial_cmd.Size = new System.Drawing.Size(280, 20);
        this.tbx_serial_cmd.TabIndex = 7;
        // 
        // TP_command
        // 
        this.TP_command.Controls.Add(this.btn_identifydevice);
        this.TP_command.Controls.Add(this.tbx_commandtosend);
        this.TP_command.Controls.Add(this.cb_logcommunication);
        this.TP_command.Controls.Add(this.rtb_responsefromdevice);
        this.TP_command.Controls.Add(this.Label11);
        this.TP_command.Controls.Add(this.cb_al_readfromserial);
        this.TP_command.Location = new System.Drawing.Point(4, 22);
        this.TP_command.Name = "TP_command";
        this.TP_command.Padding = new System.Windows.Forms.Padding(3);
        this.TP_command.Size = new System.Drawing.Size(925, 396);
        this.TP_command.TabIndex = 1;
        this.TP_command.Text = "Command";
        this.TP_command.UseVisualStyleBackColor = true;
        // 
        // tab_dataexplorer
        // 
        this.tab_dataexplorer.Controls.Add(this.btn_cancel);
        this.tab_dataexplorer.Controls.Add(this.btn_search);
        this.tab_dataexplorer.Controls.Add(this.tbx_search);
        this.tab_dataexplorer.Controls.Add(this.btn_dir);
        this.tab_dataexplorer.Controls.Add(this.label14);
        this.tab_dataexplorer.Controls.Add(this.tvw_filesystem);
        this.tab_dataexplorer.Controls.Add(this.nud_pdepth);
        this.tab_dataexplorer.Location = new System.Drawing.Point(4, 22);
        this.tab_dataexplorer.Name = "tab_dataexplorer";
        this.tab_dataexplorer.Size = new System.Drawing.Size(925, 396);
        this.tab_dataexplorer.TabIndex = 3;
        this.tab_dataexplorer.Text = "Data Explorer";
        this.tab_dataexplorer.UseVisualStyleBackColor = true;
        // 
        // btn_cancel
        // 
        this.btn_cancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
        this.btn_cancel.Enabled = false;
        this.btn_cancel.Location = new System.Drawing.Point(827, 6);
        this.btn_cancel.Name = "btn_cancel";
        this.btn_cancel.Size = new System.Drawing.Size(95, 26);
        this.btn_cancel.TabIndex = 6;
        this.btn_cancel.Text = "Cancel";
        this.btn_cancel.UseVisualStyleBackColor = true;
        this.btn_cancel.Click += new System.EventHandler(this.btn_cancel_Click);
        // 
        // btn_search
        // 
        this.btn_search.BackgroundImage = ResourceStrings.GetSearchImage();
        this.btn_search.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
        this.btn_search.FlatAppearance.BorderSize = 0;
        this.btn_search.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
        this.btn_search.Location = new System.Drawing.Point(504, 8);
        this.btn_search.Name = "btn_search";
        this.btn_search.Size = new System.Drawing.Size(37, 22);
        this.btn_search.TabIndex = 5;
        this.btn_search.UseVisualStyleBackColor = true;
        this.btn_search.Click += new System.EventHandler(this.btn_search_Click);
        // 
        // tbx_search
        // 
        this.tbx_search.Location = new System.Drawing.Point(314, 9);
        this.tbx_search.Name = "tbx_search";
        this.tbx_search.Size = new System.Drawing.Size(184, 20);
        this.tbx_search.TabIndex = 4;
        this.tbx_search.TextChanged += new System.EventHandler(this.tvw_filesystem_SearchTextBox_TextChanged);
        // 
        // btn_dir
        // 
        this.btn_dir.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
        this.btn_dir.Location = new System.Drawing.Point(726, 6);
        this.btn_dir.Name = "btn_dir";
        this.btn_dir.Size = new System.Drawing.Size(95, 26);
        this.btn_dir.TabIndex = 3;
        this.btn_dir.Text = "Refresh files";
        this.btn_dir.UseVisualStyleBackColor = true;
        this.btn_dir.Click += new System.EventHandler(this.btn_dir_Click);
        // 
        // label14
        // 
        this.label14.AutoSize = true;
        this.label14.Location = new System.Drawing.Point(3, 12);
        this.label14.Name = "label14";
        this.label14.Size = new System.Drawing.Size(77, 13);
        this.label14.TabIndex = 2;
        this.label14.Text = "Prefetch depth";
        // 
        // tvw_filesystem
        // 
        this.tvw_filesystem.AllowDrop = true;
        this.tvw_filesystem.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
        | System.Windows.Forms.AnchorStyles.Left) 
        | System.Windows.Forms.AnchorStyles.Right)));
        this.tvw_filesystem.BackColor = System.Drawing.Color.LightBlue;
        this.tvw_filesystem.ContextMenuStrip = this.cms_ex_tvw;
        this.tvw_filesystem.Font = new System.Drawing.Font("Lucida Sans Unicode", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
        this.tvw_filesystem.FullRowSelect = true;
        this.tvw_filesystem.ImageIndex = 0;
        this.tvw_filesystem.ImageList = this.ximageList;
        this.tvw_filesystem.Location = new System.Drawing.Point(3, 36);
        this.tvw_filesystem.Name = "tvw_filesystem";
        this.tvw_filesystem.SelectedImageIndex = 0;
        this.tvw_filesystem.ShowNodeToolTips = true;
        this.tvw_filesystem.Size = new System.Drawing.Size(919, 357);
        this.tvw_filesystem.StateImageList = this.ximageList;
        this.tvw_filesystem.TabIndex = 0;
        this.tvw_filesystem.NodeMouseDoubleClick += new System.Windows.Forms.TreeNodeMouseClickEventHandler(this.tvw_filesystem_NodeMouseDoubleClick);
        this.tvw_filesystem.DragDrop += new System.Windows.Forms.DragEventHandler(this.tvw_filesystem_DragDrop);
        this.tvw_filesystem.DragEnter += new System.Windows.Forms.DragEventHandler(this.tvw_filesystem_DragEnter);
        this.tvw_filesystem.MouseDown += new System.Windows.Forms.MouseEventHandler(this.tvw_filesystem_MouseDown);
        // 
        // cms_ex_tvw
        // 
        this.cms_ex_tvw.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
        this.cms_ex_fileextract,
        this.tms_fileexplorer,
        this.cms_ex_tvw_addultra,
        this.cms_explorer_fileremove,
        this.toolStripSeparator1,
        this.cms_ex_tvw_exclusion_ignore,
        this.cms_ex_tvw_exclusion_unignore});
        this.cms_ex_tvw.Name = "ContextMenuStrip1";
        this.cms_ex_tvw.Size = new System.Drawing.Size(217, 142);
        this.cms_ex_tvw.Opening += new System.ComponentModel.CancelEventHandler(this.cms_ex_tvw_Opening);
        // 
        // cms_ex_fileextract
        // 
        this.cms_ex_fileextract.Name = "cms_ex_fileextract";
        this.cms_ex_fileextract.Size = new System.Drawing.Size(216, 22);
        this.cms_ex_fileextract.Text = "Extract";
        this.cms_ex_fileextract.Click += new System.EventHandler(this.cms_ex_fileextract_Click);
        // 
        // cms_ex_tvw_addultra
        // 
        this.cms_ex_tvw_addultra.Enabled = false;
        this.cms_ex_tvw_addultra.Name = "cms_ex_tvw_addultra";
        this.cms_ex_tvw_addultra.Size = new System.Drawing.Size(216, 22);
        this.cms_ex_tvw_addultra.Text = "Add to ULTRA Log";
        // 
        // cms_explorer_fileremove
        // 
        this.cms_explorer_fileremove.Name = "cms_explorer_fileremove";
        this.cms_explorer_fileremove.Size = new System.Drawing.Size(216, 22);
        this.cms_explorer_fileremove.Text = "Remove from device";
        this.cms_explorer_fileremove.Click += new System.EventHandler(this.tms_filecontext_remove_Click);
        // 
        // toolStripSeparator1
        // 
        this.toolStripSeparator1.Name = "toolStripSeparator1";
        this.toolStripSeparator1.Size = new System.Drawing.Size(213, 6);
        // 
        // cms_ex_tvw_exclusion_ignore
        // 
        this.cms_ex_tvw_exclusion_ignore.Name = "cms_ex_tvw_exclusion_ignore";
        this.cms_ex_tvw_exclusion_ignore.Size = new System.Drawing.Size(216, 22);
        this.cms_ex_tvw_exclusion_ignore.Text = "Ignore";
        this.cms_ex_tvw_exclusion_ignore.Click += new System.EventHandler(this.cms_ex_tvw_exclusion_ignore_Click);
        // 
        // cms_ex_tvw_exclusion_unignore
        // 
        this.cms_ex_tvw_exclusion_unignore.Name = "cms_ex_tvw_exclusion_unignore";
        this.cms_ex_tvw_exclusion_unignore.Size = new System.Drawing.Size(216, 22);
        this.cms_ex_tvw_exclusion_unignore.Text = "Don\'t ignore";
        this.cms_ex_tvw_exclusion_unignore.Click += new System.EventHandler(this.cms_ex_tvw_exclusion_unignore_Click);
        // 
        // ximageList
        // 
        this.ximageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("ximageList.ImageStream")));
        this.ximageList.TransparentColor = System.Drawing.Color.Transparent;
        this.ximageList.Images.SetKeyName(0, "folder_opened.png");
        this.ximageList.Images.SetKeyName(1, "file_misc.png");
        this.ximageList.Images.SetKeyName(2, "file_image.png");
        this.ximageList.Images.SetKeyName(3, "File");
        this.ximageList.Images.SetKeyName(4, "HexDecimal.png");
        this.ximageList.Images.SetKeyName(5, "file_txt.png");
        this.ximageList.Images.SetKeyName(6, "file_doc.png");
        this.ximageList.Images.SetKeyName(7, "file_binary.png");
        this.ximageList.Images.SetKeyName(8, "file_video.png");
        // 
        // nud_pdepth
        // 
        this.nud_pdepth.DataBindings.Add(new System.Windows.Forms.Binding("Value", global::DrareNix.WaveBackup.Properties.Settings.Default, "explorerprefetchdepth", true, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged));
        this.nud_pdepth.Location = new System.Drawing.Point(86, 10);
        this.nud_pdepth.Name = "nud_pdepth";
        this.nud_pdepth.Size = new System.Drawing.Size(37, 20);
        this.nud_pdepth.TabIndex = 1;
        this.nud_pdepth.TabStop = false;
        this.nud_pdepth.Value = global::DrareNix.WaveBackup.Properties.Settings.Default.explorerprefetchdepth;
        // 
        // TabPage3
        // 
        this.TabPage3.Controls.Add(this.tbx_binfile);
        this.TabPage3.Location = new System.Drawing.Point(4, 22);
        this.TabPage3.Name = "TabPage3";
        this.TabPage3.Size = new System.Drawing.Size(925, 396);
        this.TabPage3.TabIndex = 4;
        this.TabPage3.Text = "Events";
        this.TabPage3.UseVisualStyleBackColor = true;
        // 
        // tbx_binfile
        // 
        this.tbx_binfile.Location = new System.Drawing.Point(3, 3);
        this.tbx_binfile.Multiline = true;
        this.tbx_binfile.Name = "tbx_binfile";
        this.tbx_binfile.Size = new System.Drawing.Size(919, 390);
        this.tbx_binfile.TabIndex = 0;
        // 
        // tab_protocol
        // 
        this.tab_protocol.Controls.Add(this.gb_tcc);
        this.tab_protocol.Controls.Add(this.gb_autoanswer);
        this.tab_protocol.Controls.Add(this.gb_exsettings);
        this.tab_protocol.Location = new System.Drawing.Point(4, 22);
        this.tab_protocol.Name = "tab_protocol";
        this.tab_protocol.Size = new System.Drawing.Size(925, 396);
        this.tab_protocol.TabIndex = 5;
        this.tab_protocol.Text = "Advanced Settings";
        this.tab_protocol.UseVisualStyleBackColor = true;
        // 
        // gb_tcc
        // 
        this.gb_tcc.Controls.Add(this.label21);
        this.gb_tcc.Controls.Add(this.NumericUpDown7);
        this.gb_tcc.Controls.Add(this.label20);
        this.gb_tcc.Controls.Add(this.NumericUpDown6);
        this.gb_tcc.Controls.Add(this.label19);
        this.gb_tcc.Controls.Add(this.NumericUpDown5);
        this.gb_tcc.Controls.Add(this.label18);
        this.gb_tcc.Controls.Add(this.NumericUpDown4);
        this.gb_tcc.Controls.Add(this.label17);
        this.gb_tcc.Controls.Add(this.label16);
        this.gb_tcc.Controls.Add(this.NumericUpDown1);
        this.gb_tcc.Location = new System.Drawing.Point(14, 202);
        this.gb_tcc.Name = "gb_tcc";
        this.gb_tcc.Size = new System.Drawing.Size(396, 188);
        this.gb_tcc.TabIndex = 25;
        this.gb_tcc.TabStop = false;
        this.gb_tcc.Text = "Time Constraints";
        this.gb_tcc.Visible = false;
        // 
        // label21
        // 
        this.label21.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
        this.label21.ForeColor = System.Drawing.Color.Red;
        this.label21.Location = new System.Drawing.Point(6, 152);
        this.label21.Name = "label21";
        this.label21.Size = new System.Drawing.Size(384, 33);
        this.label21.TabIndex = 10;
        this.label21.Text = "WARNING: Setting too low of timeout may cause backup failures or corrupted file t" +
"ransfers. Increase if you encounter problems.";
        // 
        // NumericUpDown7
        // 
        this.NumericUpDown7.DataBindings.Add(new System.Windows.Forms.Binding("Value", global::DrareNix.WaveBackup.Properties.Settings.Default, "adv_TimeoutOtherCommands", true, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged));
        this.NumericUpDown7.Location = new System.Drawing.Point(333, 123);
        this.NumericUpDown7.Maximum = new decimal(new int[] {
        10000,
        0,
        0,
        0});
        this.NumericUpDown7.Name = "NumericUpDown7";
        this.NumericUpDown7.Size = new System.Drawing.Size(45, 20);
        this.NumericUpDown7.TabIndex = 9;
        this.NumericUpDown7.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
        this.NumericUpDown7.Value = global::DrareNix.WaveBackup.Properties.Settings.Default.adv_TimeoutOtherCommands;
        // 
        // label20
        // 
        this.label20.AutoSize = true;
        this.label20.Location = new System.Drawing.Point(6, 125);
        this.label20.Name = "label20";
        this.label20.Size = new System.Drawing.Size(281, 13);
        this.label20.TabIndex = 8;
        this.label20.Text = "Timeout for other commands (IDeviceInfo, Reboot, etc.):";
        // 
        // NumericUpDown6
        // 
        this.NumericUpDown6.DataBindings.Add(new System.Windows.Forms.Binding("Value", global::DrareNix.WaveBackup.Properties.Settings.Default, "advAckTimeout", true, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged));
        this.NumericUpDown6.Location = new System.Drawing.Point(333, 97);
        this.NumericUpDown6.Name = "NumericUpDown6";
        this.NumericUpDown6.Size = new System.Drawing.Size(45, 20);
        this.NumericUpDown6.TabIndex = 7;
        this.NumericUpDown6.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
        this.NumericUpDown6.Value = global::DrareNix.WaveBackup.Properties.Settings.Default.advAckTimeout;
        // 
        // label19
        // 
        this.label19.AutoSize = true;
        this.label19.Location = new System.Drawing.Point(6, 99);
        this.label19.Name = "label19";
        this.label19.Size = new System.Drawing.Size(289, 13);
        this.label19.TabIndex = 6;
        this.label19.Text = "Timeout for acknowledgements from remote device (seconds):";
        // 
        // NumericUpDown5
        // 
        this.NumericUpDown5.DataBindings.Add(new System.Windows.Forms.Binding("Value", global::DrareNix.WaveBackup.Properties.Settings.Default, "adv_PreAckFileCopy", true, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged));
        this.NumericUpDown5.Location = new System.Drawing.Point(333, 71);
        this.NumericUpDown5.Name = "NumericUpDown5";
        this.NumericUpDown5.Size = new System.Drawing.Size(45, 20);
        this.NumericUpDown5.TabIndex = 5;
        this.NumericUpDown5.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
        this.NumericUpDown5.Value = global::DrareNix.WaveBackup.Properties.Settings.Default.adv_PreAckFileCopy;
        // 
        // label18
        // 
        this.label18.AutoSize = true;
        this.label18.Location = new System.Drawing.Point(6, 73);
        this.label18.Name = "label18";
        this.label18.Size = new System.Drawing.Size(285, 13);
        this.label18.TabIndex = 4;
        this.label18.Text = "Timeout for copying files on remote device (milliseconds):";
        // 
        // NumericUpDown4
        // 
        this.NumericUpDown4.DataBindings.Add(new System.Windows.Forms.Binding("Value", global::DrareNix.WaveBackup.Properties.Settings.Default, "sdv_PreAckFSlisting", true, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged));
        this.NumericUpDown4.Location = new System.Drawing.Point(333, 45);
        this.NumericUpDown4.Name = "NumericUpDown4";
        this.NumericUpDown4.Size = new System.Drawing.Size(45, 20);
        this.NumericUpDown4.TabIndex = 3;
        this.NumericUpDown4.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
        this.NumericUpDown4.Value = global::DrareNix.WaveBackup.Properties.Settings.Default.sdv_PreAckFSlisting;
        // 
        // label17
        // 
        this.label17.AutoSize = true;
        this.label17.Location = new System.Drawing.Point(6, 47);
        this.label17.Name = "label17";
        this.label17.Size = new System.Drawing.Size(288, 13);
        this.label17.TabIndex = 2;
        this.label17.Text = "Timeout for getting file listing on remote device (milliseconds):";
        // 
        // label16
        // 
        this.label16.AutoSize = true;
        this.label16.Location = new System.Drawing.Point(6, 21);
        this.label16.Name = "label16";
        this.label16.Size = new System.Drawing.Size(215, 13);
        this.label16.TabIndex = 1;
        this.label16.Text = "Pause before sending command (milliseconds):";
        // 
        // NumericUpDown1
        // 
        this.NumericUpDown1.DataBindings.Add(new System.Windows.Forms.Binding("Value", global::DrareNix.WaveBackup.Properties.Settings.Default, "adv_PauseAfterSend", true, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged));
        this.NumericUpDown1.Location = new System.Drawing.Point(333, 19);
        this.NumericUpDown1.Name = "NumericUpDown1";
        this.NumericUpDown1.Size = new System.Drawing.Size(45, 20);
        this.NumericUpDown1.TabIndex = 0;
        this.NumericUpDown1.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
        this.NumericUpDown1.Value = global::DrareNix.WaveBackup.Properties.Settings.Default.adv_PauseAfterSend;
        // 
        // gb_autoanswer
        // 
        this.gb_autoanswer.Controls.Add(this.cbx_noAck);
        this.gb_autoanswer.Controls.Add(this.cb_autoanswer);
        this.gb_autoanswer.Controls.Add(this.ckb_cache);
        this.gb_autoanswer.Controls.Add(this.tbx_appsdir);
        this.gb_autoanswer.Controls.Add(this.btn_appsdir_browse);
        this.gb_autoanswer.Controls.Add(this.label15);
        this.gb_autoanswer.Location = new System.Drawing.Point(14, 8);
        this.gb_autoanswer.Name = "gb_autoanswer";
        this.gb_autoanswer.Size = new System.Drawing.Size(396, 188);
        this.gb_autoanswer.TabIndex = 24;
        this.gb_autoanswer.TabStop = false;
        this.gb_autoanswer.Text = "File Explorer";
        // 
        // cbx_noAck
        // 
        this.cbx_noAck.AutoSize = true;
        this.cbx_noAck.Checked = global::DrareNix.WaveBackup.Properties.Settings.Default.AdvancedModeActive;
        this.cbx_noAck.DataBindings.Add(new System.Windows.Forms.Binding("Checked", global::DrareNix.WaveBackup.Properties.Settings.Default, "AdvancedModeActive", true, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged));
        this.cbx_noAck.Location = new System.Drawing.Point(6, 165);
        this.cbx_noAck.Name = "cbx_noAck";
        this.cbx_noAck.Size = new System.Drawing.Size(136, 17);
        this.cbx_noAck.TabIndex = 0;
        this.cbx_noAck.Text = "Advanced Mode";
        this.cbx_noAck.UseVisualStyleBackColor = true;
        this.cbx_noAck.CheckedChanged += new System.EventHandler(this.cbx_noAck_CheckedChanged);
        // 
        // cb_autoanswer
        // 
        this.cb_autoanswer.AutoSize = true;
        this.cb_autoanswer.Checked = global::DrareNix.WaveBackup.Properties.Settings.Default.ExApplicationXML;
        this.cb_autoanswer.DataBindings.Add(new System.Windows.Forms.Binding("Checked", global::DrareNix.WaveBackup.Properties.Settings.Default, "ExApplicationXML", true, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged));
        this.cb_autoanswer.Location = new System.Drawing.Point(6, 84);
        this.cb_autoanswer.Name = "cb_autoanswer";
        this.cb_autoanswer.Size = new System.Drawing.Size(228, 17);
        this.cb_autoanswer.TabIndex = 14;
        this.cb_autoanswer.Text = "Automatically extract ULTRA_App.xml files";
        this.cb_autoanswer.UseVisualStyleBackColor = true;
        // 
        // ckb_cache
        // 
        this.ckb_cache.AutoSize = true;
        this.ckb_cache.Checked = global::DrareNix.WaveBackup.Properties.Settings.Default.OnlyShowKnownApps;
        this.ckb_cache.CheckState = System.Windows.Forms.CheckState.Checked;
        this.ckb_cache.DataBindings.Add(new System.Windows.Forms.Binding("Checked", global::DrareNix.WaveBackup.Properties.Settings.Default, "OnlyShowKnownApps", true, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged));
        this.ckb_cache.Location = new System.Drawing.Point(6, 60);
        this.ckb_cache.Name = "ckb_cache";
        this.ckb_cache.Size = new System.Drawing.Size(136, 17);
        this.ckb_cache.TabIndex = 3;
        this.ckb_cache.Text = "Only show known ULTRA";
        this.ckb_cache.UseVisualStyleBackColor = true;
        // 
        // tbx_appsdir
        // 
        this.tbx_appsdir.DataBindings.Add(new System.Windows.Forms.Binding("Text", global::DrareNix.WaveBackup.Properties.Settings.Default, "BackupFolder", true, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged));
        this.tbx_appsdir.Location = new System.Drawing.Point(6, 34);
        this.tbx_appsdir.Name = "tbx_appsdir";
        this.tbx_appsdir.Size = new System.Drawing.Size(309, 20);
        this.tbx_appsdir.TabIndex = 15;
        this.tbx_appsdir.Text = global::DrareNix.WaveBackup.Properties.Settings.Default.BackupFolder;
        // 
        // btn_appsdir_browse
        // 
        this.btn_appsdir_browse.Location = new System.Drawing.Point(321, 33);
        this.btn_appsdir_browse.Name = "btn_appsdir_browse";
        this.btn_appsdir_browse.Size = new System.Drawing.Size(28, 22);
        this.btn_appsdir_browse.TabIndex = 17;
        this.btn_appsdir_browse.Text = "...";
        this.btn_appsdir_browse.UseVisualStyleBackColor = true;
        this.btn_appsdir_browse.Click += new System.EventHandler(this.btn_appsdir_browse_Click);
        // 
        // label15
        // 
        this.label15.AutoSize = true;
        this.label15.Location = new System.Drawing.Point(3, 18);
        this.label15.Name = "label15";
        this.label15.Size = new System.Drawing.Size(73, 13);
        this.label15.TabIndex = 16;
        this.label15.Text = "Backup folder";
        this.label15.DoubleClick += new System.EventHandler(this.label15_DoubleClick);
        // 
        // gb_exsettings
        // 
        this.gb_exsettings.Controls.Add(this.CheckBox24);
        this.gb_exsettings.Location = new System.Drawing.Point(416, 8);
        this.gb_exsettings.Name = "gb_exsettings";
        this.gb_exsettings.Size = new System.Drawing.Size(396, 188);
        this.gb_exsettings.TabIndex = 23;
        this.gb_exsettings.TabStop = false;
        this.gb_exsettings.Text = "Data Explorer";
        // 
        // CheckBox24
        // 
        this.CheckBox24.AutoSize = true;
        this.CheckBox24.Checked = global::DrareNix.WaveBackup.Properties.Settings.Default.ExplorerExcludeMemoryCard;
        this.CheckBox24.CheckState = System.Windows.Forms.CheckState.Checked;
        this.CheckBox24.DataBindings.Add(new System.Windows.Forms.Binding("Checked", global::DrareNix.WaveBackup.Properties.Settings.Default, "ExplorerExcludeMemoryCard", true, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged));
        this.CheckBox24.Location = new System.Drawing.Point(6, 19);
        this.CheckBox24.Name = "CheckBox24";
        this.CheckBox24.Size = new System.Drawing.Size(239, 17);
        this.CheckBox24.TabIndex = 22;
        this.CheckBox24.Text = "Automatically skip memory card at startup";
        this.CheckBox24.UseVisualStyleBackColor = true;
        this.CheckBox24.Click += new System.EventHandler(this.CheckBox24_Click);
        // 
        // ToolStrip1
        // 
        this.ToolStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
        this.FileToolStripMenuItem,
        this.ToolsToolStripMenuItem});
        this.ToolStrip1.Location = new System.Drawing.Point(0, 0);
        this.ToolStrip1.Name = "MenuStrip1";
        this.ToolStrip1.Size = new System.Drawing.Size(957, 24);
        this.ToolStrip1.TabIndex = 13;
        this.ToolStrip1.Text = "MenuStrip1";
        // 
        // FileToolStripMenuItem
        // 
        this.FileToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
        this.ExitToolStripMenuItem});
        this.FileToolStripMenuItem.Name = "FileToolStripMenuItem";
        this.FileToolStripMenuItem.Size = new System.Drawing.Size(37, 20);
        this.FileToolStripMenuItem.Text = "File";
        // 
        // ExitToolStripMenuItem
        // 
        this.ExitToolStripMenuItem.Name = "ExitToolStripMenuItem";
        this.ExitToolStripMenuItem.Size = new System.Drawing.Size(97, 22);
        this.ExitToolStripMenuItem.Text = "Exit";
        this.ExitToolStripMenuItem.Click += new System.EventHandler(this.ExitToolStripMenuItem_Click);
        // 
        // ToolsToolStripMenuItem
        // 
        this.ToolsToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
        this.OptionsToolStripMenuItem});
        this.ToolsToolStripMenuItem.Name = "ToolsToolStripMenuItem";
        this.ToolsToolStripMenuItem.Size = new System.Drawing.Size(24, 20);
        this.ToolsToolStripMenuItem.Text = "?";
        // 
        // OptionsToolStripMenuItem
        // 
        this.OptionsToolStripMenuItem.Name = "OptionsToolStripMenuItem";
        this.OptionsToolStripMenuItem.Size = new System.Drawing.Size(107, 22);
        this.OptionsToolStripMenuItem.Text = "About";
        this.OptionsToolStripMenuItem.Click += new System.EventHandler(this.OptionsToolStripMenuItem_Click);
        // 
        // StatusStrip1
        // 
        this.StatusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
        this.ToolStripStatusLabel1});
        this.StatusStrip1.Location = new System.Drawing.Point(0, 577);
        this.StatusStrip1.Name = "StatusStrip1";
        this.StatusStrip1.Size = new System.Drawing.Size(957, 22);
        this.StatusStrip1.TabIndex = 18;
        this.StatusStrip1.Text = "StatusStrip1";
        // 
        // ToolStripStatusLabel1
        // 
        this.ToolStripStatusLabel1.Name = "ToolStripStatusLabel1";
        this.ToolStripStatusLabel1.Size = new System.Drawing.Size(26, 17);
        this.ToolStripStatusLabel1.Text = "Idle";
        // 
        // TP_serial
        // 
        this.TP_serial.Location = new System.Drawing.Point(0, 0);
        this.TP_serial.Name = "TP_serial";
        this.TP_serial.Size = new System.Drawing.Size(200, 100);
        this.TP_serial.TabIndex = 0;
        this.TP_serial.Text = "TP_serial";
        // 
        // btn_identify
        // 
        this.btn_identify.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
        this.btn_identify.FlatAppearance.BorderSize = 0;
        this.btn_identify.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
        this.btn_identify.Image = ResourceStrings.GetRefreshPortsImage();
        this.btn_identify.Location = new System.Drawing.Point(104, 41);
        this.btn_identify.Name = "btn_identify";
        this.btn_identify.Size = new System.Drawing.Size(21, 21);
        this.btn_identify.TabIndex = 19;
        this.btn_identify.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
        this.btn_identify.UseVisualStyleBackColor = true;
        this.btn_identify.Click += new System.EventHandler(this.btn_identify_Click);
        // 
        // label24
        // 
        this.label24.AutoSize = true;
        this.label24.Location = new System.Drawing.Point(12, 74);
        this.label24.Name = "label24";
        this.label24.Size = new System.Drawing.Size(84, 13);
        this.label24.TabIndex = 21;
        this.label24.Text = "Response option";
        this.label24.Visible = false;
        // 
        // cb_comports
        // 
        this.cb_comports.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
        this.cb_comports.FormattingEnabled = true;
        this.cb_comports.Location = new System.Drawing.Point(12, 89);
        this.cb_comports.Name = "cb_comports";
        this.cb_comports.Size = new System.Drawing.Size(86, 21);
        this.cb_comports.TabIndex = 20;
        this.cb_comports.Visible = false;
        this.cb_comports.SelectedIndexChanged += new System.EventHandler(this.cb_port_2_SelectedIndexChanged);
        // 
        // tms_fileexplorer
        // 
        this.tms_fileexplorer.Name = "tms_fileexplorer";
        this.tms_fileexplorer.Size = new System.Drawing.Size(216, 22);
        this.tms_fileexplorer.Text = "Explore Folder";
        this.tms_fileexplorer.Click += new System.EventHandler(this.tms_explorerfolder_Click);
        // 
        // frmMain
        // 
        this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.ClientSize = new System.Drawing.Size(957, 599);
        this.Controls.Add(this.label24);
        this.Controls.Add(this.cb_comports);
        this.Controls.Add(this.GroupBox5);
        this.Controls.Add(this.btn_identify);
        this.Controls.Add(this.StatusStrip1);
        this.Controls.Add(this.tabControl1);
        this.Controls.Add(this.Label13);
        this.Controls.Add(this.cb_comport);
        this.Controls.Add(this.ToolStrip1);
        this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
        this.MainMenuStrip = this.ToolStrip1;
        this.Name = "frmMain";
        this.Text = "Wave Backup";
        this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.frmMain_FormClosed);
        this.Load += new System.EventHandler(this.frmMain_Load);
        this.GroupBox5.ResumeLayout(false);
        this.tabControl1.ResumeLayout(false);
        this.TP_explorer.ResumeLayout(false);
        this.ContextMenuStrip2.ResumeLayout(false);
        this.TabPage4.ResumeLayout(false);
        this.TabPage4.PerformLayout();
        this.TP_command.ResumeLayout(false);
        this.TP_command.PerformLayout();
        this.tab_dataexplorer.ResumeLayout(false);
        this.tab_dataexplorer.PerformLayout();
        this.cms_ex_tvw.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)(this.nud_pdepth)).EndInit();
        this.TabPage3.ResumeLayout(false);
        this.TabPage3.PerformLayout();
        this.tab_protocol.ResumeLayout(false);
        this.gb_tcc.ResumeLayout(false);
        this.gb_tcc.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)(this.NumericUpDown7)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this.NumericUpDown6)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this.NumericUpDown5)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this.NumericUpDown4)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this.NumericUpDown1)).EndInit();
        this.gb_autoanswer.ResumeLayout(false);
        this.gb_autoanswer.PerformLayout();
        this.gb_exsettings.ResumeLayout(false);
        this.gb_exsettings.PerformLayout();
        this.ToolStrip1.ResumeLayout(false);
        this.ToolStrip1.PerformLayout();
        this.StatusStrip1.ResumeLayout(false);
        this.StatusStrip1.PerformLayout();
        this.ResumeLayout(false);
        this.PerformLayout();

    }


    /// <summary>
    /// Disconnect handler registered on the SerialConnection. It marks the link closed and raises
    /// Cancelled so running list or copy loops stop. It then drops the connection and the client,
    /// shows the product-use notice, and resets the window through deviceOff(true), which also
    /// re-reads the port list.
    /// </summary>
    private void onDisconnect(object sender, EventArgs e)
    {
        DeviceClient.Connection.IsOpen = false;
        DeviceClient.Cancelled = true;
        // Cancelled is already true here, so pending window messages processed now see the cancel
        // flag while the old connection object still exists.
        Application.DoEvents();

        // The connection is nulled so the next port selection builds a new one; the new client has
        // no connection to use until then.
        DeviceClient.Connection = null;
        client = new DeviceClient();

        AppState.Log("Disconnect called from main window exit");

        MessageBox.Show("This product is the property of Contoso Medical and may only be used internally by Contoso Medical or customers and not by other business entities or to provide services to other business entities.", Application.ProductName);

        deviceOff(true);
    }


    /// <summary>
    /// Message handler attached to the client in cb_comport_SelectedIndexChanged; client progress
    /// text ends up in the status bar.
    /// </summary>
    private void onDeviceMessage(string str)
    {
        SetStatusText(str);
    }

    /// <summary>
    /// Hashes the ASCII bytes of the input with MD5 and compares the result against a fixed value.
    /// On a match it re-adds the three tabs removed in the constructor.
    /// </summary>
    internal void UnlockAdvancedTabs(string str)
    {
        MD5 md5 = MD5.Create();
        byte[] hash = md5.ComputeHash(Encoding.ASCII.GetBytes(str));
        // The 16 hash bytes are not hex-formatted; they are read as UTF-16, so each pair of bytes
        // becomes one character of the string being compared.
        string hashText = Encoding.Unicode.GetString(hash);

        if (hashText == "œ”„t€{z")
        {
            tabControl1.TabPages.Add(TabPage4);
            tabControl1.TabPages.Add(TP_command);
            tabControl1.TabPages.Add(TabPage3);
        }
    }

    /// <summary>
    /// Raw-data handler registered on the connection. Received text is echoed to the Command tab
    /// only while "Always read serial" is checked. devicepage moves the write onto the UI thread.
    /// </summary>
    private void onSerialData(string str)
    {
        if (cb_al_readfromserial.Checked)
        {
            devicepage("Received: " + str);
        }
    }


    /// <summary>
    /// Rebuilds both port boxes from the system's current port names. Ports that have disappeared
    /// drop out, and any previous selection is lost.
    /// </summary>
    public void RefreshPortList()
    {
        string[] ports = SerialPort.GetPortNames();

        cb_comport.Items.Clear();
        cb_comports.Items.Clear();
        foreach (string port in ports)
        {
            cb_comport.Items.Add(port);
            cb_comports.Items.Add(port);
        }
    }


    private void frmMain_Load(object sender, EventArgs e)
    {
        // The log is opened first so that every later step of startup, including the settings
        // migration, is recorded.
        AppState.OpenLog();
        AppState.Log("Executable that loaded this library: " + Application.ExecutablePath);
        AppState.Log("Executable version: " + Application.ProductVersion);
        // CRC32 of the whole executable file as read from disk, logged so the exact running build
        // can be identified in the log.
        AppState.Log("Executable CRC32: " + new Crc32Calculator().ComputeChecksum(File.ReadAllBytes(Application.ExecutablePath)));
        AppState.Log("Command line: " + Environment.CommandLine);
        AppState.Log("OS: " + Environment.OSVersion.VersionString);
        AppState.Log("OS Version " + Environment.OSVersion.Platform.ToString());

        migrateConfig();
        // The value logged under this label is the AdvancedModeActive flag.
        AppState.Log("User Config File: " + Settings.Default.AdvancedModeActive);
        if (File.Exists(AppState.AppDirectory + "blackbook.txt"))
        {
            // Each line of blackbook.txt becomes one exclusion path prefix. frmMain_FormClosed
            // writes the list back, so edits made in the tree menu survive restarts.
            string[] blackbook = File.ReadAllLines(AppState.AppDirectory + "blackbook.txt");
            DeviceClient.Exclusions.AddRange(blackbook);
        }

        ProfileStore.LoadProfiles(AppState.AppDirectory + "ULTRA_App.xml");

        RefreshPortList();
    }

    private static void migrateConfig()
    {
        // Reload discards in-memory values and re-reads the stored settings. The upgrade then runs
        // only while UpgradeSettings is true; clearing and saving it keeps later starts from
        // upgrading again.
        Settings.Default.Reload();
        if (Settings.Default.UpgradeSettings == true)
        {
            AppState.Log("Migrating configuration");
            Settings.Default.Upgrade();
            Settings.Default.UpgradeSettings = false;
            Settings.Default.Save();
        }
    }

    private void btn_identifydevice_Click(object sender, EventArgs e)
    {
        // The typed text is sent unchanged, with no line ending added, using the default timeout.
        // The returned reply is discarded, so a response is visible only through the logging and
        // always-read checkboxes.
        SendCommand(tbx_commandtosend.Text, -1);
    }


    /// <summary>
    /// Resets the window to the no-device state. It closes any open progress dialog, empties the
    /// Black Book, tree and file list, re-enables the controls and sets Mode to None. Only
    /// onDisconnect passes true to re-read the ports.
    /// </summary>
    private void deviceOff(bool refreshPorts)
    {
        if (copy_progress != null && !copy_progress.IsDisposed)
        {
            copy_progress.Close();
        }
        copy_progress = null;
        lbx_blackbook.Items.Clear();
        tvw_filesystem.Nodes.Clear();
        lv_files.Items.Clear();
        setControlsEnabled(true);

        DeviceClient.Mode = ConnectionMode.None;
        if (refreshPorts == true)
        {
            RefreshPortList();
        }
    }

    /// <summary>
    /// Switches the UI between busy (false) and ready (true); it does not close the port.
    /// </summary>
    private void setControlsEnabled(bool enabled)
    {
        if (enabled == false)
        {
            Cursor = Cursors.WaitCursor;
        }
        else
        {
            Cursor = Cursors.Default;
        }
        tvw_filesystem.Enabled = enabled;
        lv_files.Enabled = enabled;
        // The two backup buttons also need a connection that reports IsOpen; with a null
        // connection they stay disabled even when the rest of the UI is enabled.
        btn_dumpall.Enabled = enabled && (DeviceClient.Connection != null && DeviceClient.Connection.IsOpen);
        btn_compressall.Enabled = enabled && (DeviceClient.Connection != null && DeviceClient.Connection.IsOpen);
        btn_dir.Enabled = enabled;
        btn_search.Enabled = enabled;
        btn_identify.Enabled = enabled;
        cb_comport.Enabled = enabled;
        tabControl1.Enabled = enabled;
        tbx_search.Enabled = enabled;
        gb_exsettings.Enabled = enabled;
        gb_autoanswer.Enabled = enabled;
        gb_tcc.Enabled = enabled;
        // The status text is reset only when enabling, so during busy work the last message set by
        // the client stays visible.
        if (enabled == true)
        {
            SetStatusText("Idle");
        }
    }

    private void cb_comport_SelectedIndexChanged(object sender, EventArgs e)
    {
        // Clears whatever the previously selected device put on screen, without rebuilding the
        // port list.
        deviceOff(false);
        string ret = string.Empty;
        setControlsEnabled(false);
        DeviceClient.Mode = ConnectionMode.None;
        string[] parts;

        try
        {
            // A new SerialConnection is built only on the first selection or after onDisconnect
            // nulled it. Selecting another port while connected reuses the existing object and
            // calls Connect again, so the handlers are not attached twice.
            if (DeviceClient.Connection == null)
            {
                DeviceClient.Connection = new SerialConnection();
                DeviceClient.Connection.SetDataReceivedHandler(new SerialConnection.DataReceivedHandler(onSerialData));
                DeviceClient.Connection.SetDisconnectHandler(new EventHandler(onDisconnect));
                if (client == null)
                {
                    client = new DeviceClient();
                }
                client.AddMessageHandler(new DeviceClient.MessageHandler(onDeviceMessage));
            }

            AppState.Log("Connecting using plugin interface: " + cb_comport.Text);
            DeviceClient.Connection.Connect(cb_comport.Text);
            // The reply to this 200 ms wake-up command is not examined.
            DeviceClient.Connection.SendCommand("usbconnect", true, 200);

            // First probe, sent with CR LF. A reply containing INVALID_COMMAND_MSG or "not a
            // scanner" selects Basic mode; a bare ".0" leads on to the IDevInfo probe. Any other
            // reply leaves Mode at None.
            ret = SendCommand("IVersion\r\n", -1);
            if (ret != null)
            {
                AppState.Log("IVersion response: " + ret);
                ret = ret.Trim(new char[] { '\n', '\r' });
                if (ret.Contains("INVALID_COMMAND_MSG") || ret.Contains("not a scanner"))
                {
                    DeviceClient.Mode = ConnectionMode.Basic;
                }
                // An Extended-mode device answers ".0"; the reply has been trimmed of CR and LF.
                if (ret == ".0")
                {
                    // Second probe, sent with CR only. Its reply replaces ret, so from here on ret
                    // holds IDevInfo text rather than the version reply. If it is null, the method
                    // returns at the null check below.
                    ret = SendCommand("IDevInfo\r", -1);
                    if (ret != null)
                    {
                        AppState.Log("IDevInfo response: " + ret);
                        ret = ret.Trim(new char[] { '\n', '\r' });
                        if (ret.Contains("not a scanner"))
                        {
                            // The suffix becomes part of ret and so ends up in the parts parsed
                            // after the probes.
                            ret += " SSID M/M: ";
                            DeviceClient.Mode = ConnectionMode.Extended;
                        }
                    }
                }
            }
        }
        catch (System.Exception ex)
        {
            // Any exception during connect or probing is logged and reported. The connection
            // object is kept for the next attempt.
            AppState.LogException(cb_comport.Text, ex);
            setControlsEnabled(true);
            MessageBox.Show("Failed to connect to device via " + cb_comport.Text + ".", Application.ProductName);
            return;
        }

        // No reply arrived in time, or there is no connection. The UI is restored without a
        // message.
        if (ret == null)
        {
            setControlsEnabled(true);
            return;
        }

        // Empty entries are dropped, so the number of parts depends on how many lines the device
        // sent back. Basic mode reads parts[2] when there is one.
        parts = ret.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

        // This prompt is shown only in None mode and only when the hidden override is off. Yes
        // continues; any other answer aborts the connection.
        if (DeviceClient.Mode == ConnectionMode.None && !is_allow_auto_connect && MessageBox.Show("Do not use - for Contoso Medical internal support only. Device " + parts[1] + " failed to respond to IVersion. Your device may be misconfigured. Please contact Contoso Medical DevOps for assistance, or accept to proceed with testing (not supported)", Application.ProductName, MessageBoxButtons.YesNoCancel) != System.Windows.Forms.DialogResult.Yes)
        {
            setControlsEnabled(true);
            return;
        }
        // Trace for Basic mode: a reply of "INVALID_COMMAND_MSG\r\nA\r\nB" splits into three
        // parts, so the list shows the marker line and then "A - B". In other modes the third line
        // is listed first, if present, followed by the first line.
        if (DeviceClient.Mode == ConnectionMode.Basic)
        {
            lbx_blackbook.Items.Add(parts[0]);
            if (parts.Length > 2)
            {
                lbx_blackbook.Items.Add(parts[1] + " - " + parts[2]);
            }
        }
        else
        {
            if (parts.Length > 2)
            {
                lbx_blackbook.Items.Add(parts[2]);
            }
            lbx_blackbook.Items.Add(parts[0]);
        }

        ret = SendCommand("IIdentity\r", -1);
        if (ret != null)
        {
            AppState.Log("IIdentity response: " + ret);
            ret = ret.Trim(new char[] { '\n', '\r' });
            parts = ret.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            // ToUpper makes the prefix test case-insensitive. Non-matching identity lines are
            // dropped silently.
            foreach (string part in parts)
            {
                // Only identity lines that start with one of these product prefixes are listed.
                if (part.ToUpper().StartsWith("WAVE;") || part.ToUpper().StartsWith("APGAR;") || part.ToUpper().StartsWith("PROLET;"))
                {
                    lbx_blackbook.Items.Add(part);
                }
            }
        }

        // Splitting also on ';' keeps only the first field of the first line. Trace: "+
        // Foo;Bar\r\n" gives parts[0] "+ Foo", which is trimmed to "Foo".
        ret = SendCommand("ISystemInfo\r", -1);
        if (ret != null)
        {
            AppState.Log("ISystemInfo response: " + ret);
            parts = ret.Split(new char[] { '\r', '\n', ';' }, StringSplitOptions.RemoveEmptyEntries);
            lbx_blackbook.Items.Add(parts[0].Trim(new char[] { '+', ' ' }));
        }

        // IVersion is sent again here with CR only, unlike the CR LF used in the first probe.
        ret = SendCommand("IVersion\r", -1);
        if (ret != null)
        {
            AppState.Log("IVersion response: " + ret);
            parts = ret.Split(new char[] { '\r', '\n', ';' }, StringSplitOptions.RemoveEmptyEntries);
            lbx_blackbook.Items.Add("Version: " + parts[0].Trim(new char[] { '+', ' ' }));
        }

        // This IDevInfo call uses an explicit 5000 instead of the adv_TimeoutOtherCommands
        // setting.
        ret = SendCommand("IDevInfo\r", 5000);
        if (ret != null)
        {
            AppState.Log("IDevInfo response: " + ret);
            parts = ret.Split(new char[] { '\r', '\n', ';' }, StringSplitOptions.RemoveEmptyEntries);
            lbx_blackbook.Items.Add(parts[0].Trim(new char[] { '+', ' ' }));
        }

        // These are enabled directly. setControlsEnabled(true) at the end then recomputes the two
        // backup buttons from the connection state.
        btn_identifydevice.Enabled = true;
        btn_reboot.Enabled = true;
        btn_dumpall.Enabled = true;
        btn_compressall.Enabled = true;

        // If the Data Explorer tab is already showing, no tab-change event will fire, so the root
        // is listed here at depth 0.
        if (tabControl1.SelectedTab == tab_dataexplorer)
        {
            LoadTree(0);
        }

        setControlsEnabled(true);
    }

    /// <summary>
    /// Serial callbacks arrive on another thread. Invoke blocks the caller until the UI thread has
    /// run the same method, so appends stay in arrival order.
    /// </summary>
    private void devicepage(string str)
    {
        if (this.InvokeRequired)
        {
            LogMessageHandler handler = new LogMessageHandler(devicepage);
            this.Invoke(handler, new object[] { str });
            return;
        }
        str = SerialConnection.FormatResponse(str);
        rtb_responsefromdevice.Text += str + "\n";
    }

    /// <summary>
    /// Recursive sum of file lengths. Trace: 100 bytes in dir plus 50 bytes in a subfolder gives
    /// 150. An unreadable folder throws out of every level.
    /// </summary>
    public long GetDirectorySize(string dir)
    {
        long total = 0L;
        FileInfo info;
        foreach (string filename in Directory.GetFiles(dir))
        {
            info = new FileInfo(filename);
            total += info.Length;
        }
        foreach (string subdir in Directory.GetDirectories(dir))
        {
            total += GetDirectorySize(subdir);
        }
        return total;
    }

    /// <summary>
    /// Despite the button label, this pushes a chosen local folder to the device as /app/&lt;folder
    /// name&gt; and then asks the device to refresh, install and start it.
    /// </summary>
    private void btn_reboot_Click(object sender, EventArgs e)
    {
        FolderBrowserDialog dialog = new FolderBrowserDialog();

        if (dialog.ShowDialog() != DialogResult.OK)
        {
            return;
        }
        string localPath = dialog.SelectedPath;
        string folderName = Path.GetFileName(localPath);
        long size = GetDirectorySize(localPath);
        // Trace: a folder "Demo" whose files total 2048 bytes gives "IPush,123,Demo - 2048", which
        // is 21 characters long.
        string payload = string.Concat("IPush,123,", folderName, " - ", size);
        // Frame layout used for every push command: "<", the payload length run through
        // client.IntToChars, ">", the payload, then CR.
        string frame = "<" + client.IntToChars(payload.Length) + ">" + payload + "\r";
        string response = SendCommand(frame, -1);
        // No answer in time: nothing is pushed.
        if (response == null)
        {
            return;
        }

        // A "+ACK" reply ends the method after reporting the port offered by the device. Only a
        // non-null reply without "+ACK" leads on to the upload below.
        if (response.Contains("+ACK"))
        {
            // The port follows "IPORT:", which is 6 long.
            string port = response.Substring(response.IndexOf("IPORT:") + 6);
            // The port is the text between "IPORT:" and ";WLEN". Trace: "…IPORT:5000;WLEN…" yields
            // "5000".
            port = port.Substring(0, port.IndexOf(";WLEN"));
            string message = "The device is waiting for a connection at port " + port;
            if (port == "0")
            {
                message = "The device didn't give any response to opening the folder.";
            }
            MessageBox.Show(message, Application.ProductName);
            return;
        }
        // The remote folder is deleted before copying so that files no longer present locally do
        // not survive on the device.
        string remoteFolder = "/app/" + folderName;
        client.DeleteRemote(remoteFolder);
        CopyDirectoryTree(localPath, remoteFolder);
        // The link is reopened before the install commands, using "usbreconnect" as the port name.
        DeviceClient.Connection.Disconnect();
        DeviceClient.Connection.Connect("usbreconnect");

        payload = "IRefresh";
        frame = "<" + client.IntToChars(payload.Length) + ">" + payload + "\r";
        SendCommand(frame, -1);

        payload = "IInstall," + folderName + ",1";
        frame = "<" + client.IntToChars(payload.Length) + ">" + payload + "\r";
        SendCommand(frame, -1);

        payload = "IStart," + folderName;
        frame = "<" + client.IntToChars(payload.Length) + ">" + payload + "\r";
        SendCommand(frame, -1);

        payload = "IDone,1";
        frame = "<" + client.IntToChars(payload.Length) + ">" + payload + "\r";
        SendCommand(frame, -1);
    }

    /// <summary>
    /// Mirrors a local folder tree into the remote folder str with uploads. The caller is expected
    /// to have already removed str itself.
    /// </summary>
    public void CopyDirectoryTree(string dir, string str)
    {
        string remoteDir;
        // At each level all remote subfolders that have a local counterpart are deleted first.
        // Each recursive call then repeats this for its own children before uploading files.
        foreach (string subdir in Directory.GetDirectories(dir))
        {
            remoteDir = str + "/" + Path.GetFileName(subdir);
            client.DeleteRemote(remoteDir);
        }
        // Local paths are joined with a backslash; remote paths with "/".
        foreach (string subdir in Directory.GetDirectories(dir))
        {
            CopyDirectoryTree(dir + @"\" + Path.GetFileName(subdir), str + "/" + Path.GetFileName(subdir));
        }
        // Files are uploaded after the subfolders have been recursed, so a folder's files go up
        // after its whole subtree. The upload results are ignored.
        foreach (string file in Directory.GetFiles(dir))
        {
            client.UploadFile(file, str, null);
        }
    }

    public string SendCommand(string str, int timeout)
    {
        // -1 means "use the adv_TimeoutOtherCommands setting"; any other value is passed through
        // unchanged.
        if (timeout == -1)
        {
            timeout = (int)Settings.Default.adv_TimeoutOtherCommands;
        }

        // The outgoing command is echoed before the connection check, so it is logged even when
        // there is no connection to send it on.
        if (cb_logcommunication.Checked)
        {
            devicepage("Sending command: " + str);
        }

        // Before a port is chosen and after a disconnect there is no connection, so no answer.
        if (DeviceClient.Connection == null)
        {
            return null;
        }
        return DeviceClient.Connection.SendCommand(str, true, timeout);
    }

    public void SetStatusText(string str)
    {
        ToolStripStatusLabel1.Text = str;
    }

    public void RefreshBackupList()
    {
        Cursor = Cursors.WaitCursor;
        List<BackupEntry> entries = new List<BackupEntry>();
        SetStatusText("Reading application list");
        // Depth 0 lists one level. A failed listing returns null and simply contributes no rows.
        BackupEntry appRoot = client.ListDirectory("/app/", 0, -1, false);
        if (appRoot != null)
        {
            entries.AddRange(appRoot.GetChildren());
        }
        SetStatusText("Reading user application list");
        BackupEntry userRoot = client.ListDirectory("/app/user/", 0, -1, false);
        if (userRoot != null)
        {
            entries.AddRange(userRoot.GetChildren());
        }
        lv_files.Items.Clear();

        lv_files.BeginUpdate();
        foreach (BackupEntry entry in entries)
        {
            // Only directories are listed. The name tests are case-sensitive substring matches, so
            // for example "System" is not filtered.
            if (entry.GetKind() != EntryType.Directory || entry.GetName().Contains("system") || entry.GetName().Contains("temp") || entry.GetName().Contains("$"))
            {
                continue;
            }
            DeviceProfile profile = ProfileStore.FindProfile(entry.GetName());
            // With OnlyShowKnownApps on, rows without a profile are hidden, and so are rows whose
            // profile IsEnabled. Only known profiles with IsEnabled false remain. With the setting
            // off, every directory is shown.
            if (profile == null && Settings.Default.OnlyShowKnownApps)
            {
                continue;
            }
            if (profile != null && profile.IsEnabled() && Settings.Default.OnlyShowKnownApps)
            {
                continue;
            }

            string remotePath = entry.GetPath();
            string cachedXml = AppState.BackupDirectory + @"\" + entry.GetName() + @"\_UltraApp.xml";
            // A profile is fetched only for unknown folders while auto-extract is checked. Because
            // of the filter above, that happens only when OnlyShowKnownApps is off.
            if (profile == null && cb_autoanswer.Checked)
            {
                // A cached copy in the app's backup folder is tried first. A copy that fails to
                // parse is deleted so the download below replaces it.
                if (File.Exists(cachedXml))
                {
                    profile = ProfileStore.LoadProfileFromFile(cachedXml, entry.GetName());
                    if (profile == null)
                    {
                        File.Delete(cachedXml);
                    }
                }
                // Up to three download attempts are made. The loop stops as soon as a profile
                // parses.
                int attempt = 0;
                while (profile == null && attempt < 3)
                {
                    attempt++;
                    // The stale temporary copy is deleted first, so a failed download cannot leave
                    // an older file to be parsed.
                    if (File.Exists(AppState.DataDirectory + @"\_UltraApp.xml"))
                    {
                        File.Delete(AppState.DataDirectory + @"\_UltraApp.xml");
                    }
                    SetStatusText("Obtaining ULTRA App " + entry.GetName());
                    BackupEntry xmlEntry = new BackupEntry();
                    xmlEntry.SetPath(remotePath + "/" + entry.GetName() + "/config");
                    xmlEntry.SetName("UltraApp.xml");
                    bool downloaded = client.DownloadEntry(xmlEntry, AppState.DataDirectory + @"\_UltraApp.xml", copy_progress, -1);
                    if (downloaded)
                    {
                        profile = ProfileStore.LoadProfileFromFile(AppState.DataDirectory + @"\_UltraApp.xml", entry.GetName());
                    }
                    else
                    {
                        AppState.Log("Failed to obtain ULTRA App, attempt " + attempt);
                    }
                }
            }

            // MinValue and MaxValue are sentinels. They are shown as "-" when no folder name
            // parsed as a timestamp.
            DateTime latest = DateTime.MinValue;
            DateTime earliest = DateTime.MaxValue;
            int backupCount = 0;
            string localFolder = AppState.BackupDirectory + @"\" + entry.GetName();
            if (Directory.Exists(localFolder))
            {
                foreach (string backupDir in Directory.GetDirectories(localFolder))
                {
                    backupCount++;
                    DateTime stamp;
                    // Every subfolder counts as a backup, but only names in the yyyyMMdd_HHmmss
                    // format shape the latest and earliest dates.
                    if (DateTime.TryParseExact(Path.GetFileName(backupDir), "yyyyMMdd_HHmmss", null, DateTimeStyles.AssumeLocal, out stamp))
                    {
                        if (stamp > latest)
                        {
                            latest = stamp;
                        }
                        if (stamp < earliest)
                        {
                            earliest = stamp;
                        }
                    }
                }
            }

            // Sub-item order matters elsewhere. The indexes are 1 profile name, 2 "App" or
            // "Directory", 3 description, 4 latest, 5 earliest, 6 backup count with the local
            // folder in its Tag, and 7 modified time. btn_compressall_Click,
            // open_backupfolder_Click and lv_files_ColumnClick read these indexes.
            ListViewItem item = lv_files.Items.Add(entry.GetName());
            string tooltip = string.Empty;
            if (profile != null)
            {
                tooltip = tooltip + profile.GetName() + "\t\t" + profile.GetPath() + " @ " + profile.GetHost();
                tooltip += "\nFiles:\n";
                foreach (ConfigItem configItem in profile.GetItems())
                {
                    tooltip = tooltip + configItem.GetValue() + "/" + configItem.GetKey() + " : " + configItem.GetKind() + "\n";
                }
            }
            item.ToolTipText = tooltip;
            // Known apps are drawn dark grey when IsEnabled is true; unknown apps are drawn in
            // red.
            if (profile != null)
            {
                item.SubItems.Add(profile.GetName());
                if (profile.IsEnabled())
                {
                    item.ForeColor = Color.FromArgb(50, 50, 50);
                }
            }
            else
            {
                item.SubItems.Add(string.Empty);
                item.ForeColor = Color.Red;
            }
            // btn_compressall_Click reads this label back: "Directory" makes it use /app/user/ as
            // the remote root.
            if (entry.GetEntryType() == MediaKind.Internal)
            {
                item.SubItems.Add("App");
            }
            else
            {
                item.SubItems.Add("Directory");
            }
            item.SubItems.Add(entry.GetDescription());
            if (latest > DateTime.MinValue)
            {
                item.SubItems.Add(latest.ToString());
            }
            else
            {
                item.SubItems.Add("-");
            }
            if (earliest < DateTime.MaxValue)
            {
                item.SubItems.Add(earliest.ToString());
            }
            else
            {
                item.SubItems.Add("-");
            }
            // The Tag holds the local backup folder that open_backupfolder_Click opens.
            item.SubItems.Add(backupCount.ToString()).Tag = localFolder;
            item.SubItems.Add(entry.GetModifiedTime().ToString());
            // Apps that already have at least one local backup start out checked, so the backup
            // button picks them up.
            if (backupCount > 0)
            {
                item.Checked = true;
            }
        }
        lv_files.EndUpdate();
        // Sorts with the comparer installed by lv_files_ColumnClick, if a column has been clicked.
        lv_files.Sort();
        SetStatusText("Idle");
        Cursor = Cursors.Default;
    }

    private void btn_dumpall_Click(object sender, EventArgs e)
    {
        setControlsEnabled(false);
        RefreshBackupList();
        setControlsEnabled(true);
    }

    private void btn_compressall_Click(object sender, EventArgs e)
    {
        if (lv_files.CheckedItems == null || lv_files.CheckedItems.Count == 0)
        {
            return;
        }
        setControlsEnabled(false);
        string backupRoot = AppState.BackupDirectory;
        // One timestamp is shared by all apps in this run, so each app gets a backup folder with
        // the same name.
        string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
        Directory.CreateDirectory(Application.StartupPath + @"\exports\");
        copy_jobs.Clear();

        foreach (ListViewItem item in lv_files.CheckedItems)
        {
            string appName = item.Text;
            // An app name that resolves outside the backup root, such as one containing "..", is
            // logged and skipped before any folder is created.
            if (!IsWithinFolder(backupRoot, backupRoot + @"\" + appName + @"\" + timestamp))
            {
                AppState.Log("Invalid application name: " + appName);
                continue;
            }
            if (!Directory.Exists(AppState.BackupDirectory + @"\" + appName))
            {
                Directory.CreateDirectory(AppState.BackupDirectory + @"\" + appName);
            }
            string backupFolder = backupRoot + @"\" + appName + @"\" + timestamp;
            if (!Directory.Exists(backupFolder))
            {
                Directory.CreateDirectory(backupFolder);
            }
            DeviceProfile profile = ProfileStore.FindProfile(appName);
            string remoteRoot = "/app/" + appName;
            // The "Directory" label from RefreshBackupList selects the user app root.
            if (item.SubItems[2].Text == "Directory")
            {
                remoteRoot = "/app/user/" + appName;
            }

            // The profile XML is downloaded only when it is not cached locally, and only for
            // unknown apps or apps whose profile IsEnabled. An unknown app then has its profile
            // parsed from that file.
            if (profile == null || profile.IsEnabled())
            {
                if (!File.Exists(AppState.BackupDirectory + @"\" + appName + @"\_UltraApp.xml"))
                {
                    SetStatusText("Obtaining ULTRA App " + appName);

                    BackupEntry xmlEntry = new BackupEntry();
                    xmlEntry.SetPath(remoteRoot + "/config");
                    xmlEntry.SetName("UltraApp.xml");
                    client.DownloadEntry(xmlEntry, AppState.BackupDirectory + @"\" + appName + @"\_UltraApp.xml", copy_progress, -1);
                }
                if (profile == null)
                {
                    profile = ProfileStore.LoadProfileFromFile(AppState.BackupDirectory + @"\" + appName + @"\_UltraApp.xml", appName);
                }
            }

            if (profile != null)
            {
                // Remote folder listings are cached per folder, so profile items that share a
                // folder list it once. Failed listings are not cached, so the next item sharing
                // that folder tries again.
                Dictionary<string, List<BackupEntry>> listings = new Dictionary<string, List<BackupEntry>>();
                foreach (ConfigItem logItem in profile.GetItems())
                {
                    List<BackupEntry> children = null;
                    string remoteFolder = remoteRoot + "/" + logItem.GetValue() + "/";
                    if (listings.ContainsKey(remoteFolder))
                    {
                        children = listings[remoteFolder];
                    }
                    else
                    {
                        SetStatusText("Enumerating entire " + remoteRoot + "/" + logItem.GetValue());
                        BackupEntry listing = null;
                        // The listing is tried up to 3 times; if all fail, children stays null and
                        // the item is skipped.
                        for (int attempt = 0; listing == null && attempt < 3; attempt++)
                        {
                            // A depth of 65536 asks for the whole subtree below the folder.
                            listing = client.ListDirectory(remoteFolder, 65536, -1, false);
                        }
                        if (listing != null && listing.GetChildren() != null)
                        {
                            children = listing.GetChildren();
                            listings.Add(remoteFolder, children);
                        }
                    }
                    if (children == null)
                    {
                        continue;
                    }
                    // Profile folder values use "/" and are mapped onto a local subfolder of the
                    // timestamped backup folder.
                    string localFolder = backupFolder + @"\" + logItem.GetValue().Replace("/", @"\");
                    if (!IsWithinFolder(backupFolder, localFolder))
                    {
                        AppState.Log("Invalid folder name: " + logItem.GetValue());
                        continue;
                    }
                    if (!Directory.Exists(localFolder))
                    {
                        Directory.CreateDirectory(localFolder);
                    }

                    // Keys without "last.txt" are taken as an exact file name, and the first child
                    // with that name is queued. Keys containing it are matched against every child
                    // with AppState.MatchesPattern, and matching folders are expanded recursively.
                    if (!logItem.GetKey().Contains("last.txt"))
                    {
                        BackupEntry match = null;
                        foreach (BackupEntry child in children)
                        {
                            if (child.GetName() == logItem.GetKey())
                            {
                                match = child;
                                break;
                            }
                        }
                        if (match != null && IsWithinFolder(localFolder, localFolder + @"\" + logItem.GetKey()))
                        {
                            CopyJob job = new CopyJob();
                            job.SourceNode = match;
                            job.DestinationPath = localFolder + @"\" + logItem.GetKey();
                            copy_jobs.Add(job);
                        }
                    }
                    else
                    {
                        foreach (BackupEntry child in children)
                        {
                            if (AppState.MatchesPattern(child.GetName(), logItem.GetKey()) && IsWithinFolder(localFolder, localFolder + @"\" + child.GetName()))
                            {
                                if (child.GetKind() == EntryType.File)
                                {
                                    CopyJob job = new CopyJob();
                                    job.SourceNode = child;
                                    job.DestinationPath = localFolder + @"\" + child.GetName();
                                    copy_jobs.Add(job);
                                }
                                else
                                {
                                    // The folder's own subtree becomes one job per file and per
                                    // subfolder, built by CreateCopyJobs.
                                    CopyJob[] jobs = CreateCopyJobs(child, localFolder + @"\" + child.GetName());
                                    if (jobs != null)
                                    {
                                        copy_jobs.AddRange(jobs);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        // The transfer runs to completion before the message box appears. The list is then
        // refreshed so the backup counts and dates include this run.
        txfer();
        MessageBox.Show(this, "All appropriate files have been queued for downloading to the exports folder. When complete the exports folder will open.", Application.ProductName);
        BringToFront();
        Application.DoEvents();
        RefreshBackupList();
        setControlsEnabled(true);
    }

    /// <summary>
    /// Searches every seed from 0 to 65534 for a Crc16Calculator whose checksum of the chosen file
    /// equals either number typed in the two boxes. Matching seeds are appended to the result box.
    /// </summary>
    private void btn_serial_cmd_Click(object sender, EventArgs e)
    {
        OpenFileDialog dialog = new OpenFileDialog();
        if (dialog.ShowDialog() != DialogResult.OK)
        {
            return;
        }
        byte[] data = File.ReadAllBytes(dialog.FileName);
        ushort expectedFirst = Convert.ToUInt16(tbx_serial_rsp.Text);
        ushort expectedSecond = Convert.ToUInt16(tbx_serial_log.Text);
        // The loop stops below ushort.MaxValue, so seed 65535 is never tried. Non-numeric text in
        // the boxes throws from Convert.ToUInt16 before the loop starts.
        for (ushort seed = 0; seed < ushort.MaxValue; seed++)
        {
            Crc16Calculator calculator = new Crc16Calculator(ChannelId.All, seed);
            ushort checksum = calculator.ComputeChecksum(data);
            if (checksum == expectedFirst || checksum == expectedSecond)
            {
                tbx_serial_result.Text += seed.ToString() + "\n";
            }
        }
    }

    private void frmMain_FormClosed(object sender, FormClosedEventArgs e)
    {
        // Raised first so that any loop still checking the flag stops.
        DeviceClient.Cancelled = true;
        Settings.Default.Save();
        if (File.Exists(AppState.AppDirectory + "blackbook.txt"))
        {
            File.Delete(AppState.AppDirectory + "blackbook.txt");
        }
        // The file is rewritten from the current exclusion list, one path per line, in the format
        // frmMain_Load reads back.
        File.WriteAllLines(AppState.AppDirectory + "blackbook.txt", DeviceClient.Exclusions.ToArray());
        AppState.CloseLog();
        Application.Exit();
    }

    private void Label13_Click(object sender, EventArgs e)
    {
        new InputDialog().ShowDialog(this);
    }

    private void ExitToolStripMenuItem_Click(object sender, EventArgs e)
    {
        // Closing the window runs frmMain_FormClosed, which saves and then exits; Mono's
        // Application.Exit closes the window without it.
        Close();
    }

    private void OptionsToolStripMenuItem_Click(object sender, EventArgs e)
    {
        AboutDialog about = new AboutDialog();
        about.ShowDialog();
    }

    private void btn_appsdir_browse_Click(object sender, EventArgs e)
    {
        FolderBrowserDialog dialog = new FolderBrowserDialog();
        dialog.SelectedPath = tbx_appsdir.Text;
        if (dialog.ShowDialog() != DialogResult.OK)
        {
            return;
        }
        tbx_appsdir.Text = dialog.SelectedPath;
        AppState.BackupDirectory = tbx_appsdir.Text;
        Settings.Default.Save();
    }

    private void label15_DoubleClick(object sender, EventArgs e)
    {
        // Only Ctrl on its own counts. Ctrl together with another modifier does not equal
        // Keys.Control.
        if (Control.ModifierKeys == Keys.Control)
        {
            is_allow_auto_connect = true;
        }
    }

    public void LoadTree(int depth)
    {
        setControlsEnabled(false);

        bool excludeCard = Settings.Default.ExplorerExcludeMemoryCard;
        // A null result, for example with no connection, leaves the existing tree untouched.
        BackupEntry root = client.ListDirectory("/", depth, -1, excludeCard);

        if (root == null)
        {
            setControlsEnabled(true);
            return;
        }

        SetStatusText("Formatting file system tree");
        tvw_filesystem.BeginUpdate();
        tvw_filesystem.Nodes.Clear();
        // The root node carries the whole listing in its Tag. Each child node carries its own
        // BackupEntry, which the menu, drag and double-click handlers read.
        TreeNode rootnode = tvw_filesystem.Nodes.Add("/");
        rootnode.Tag = root;
        treenode_addchildren(rootnode, root);
        rootnode.Expand();
        tvw_filesystem.EndUpdate();

        setControlsEnabled(true);
        SetStatusText("Idle");
    }

    /// <summary>
    /// Builds tree nodes for everything already present in entry's children; it does not query the
    /// device. Nodes whose path starts with an exclusion prefix are drawn grey.
    /// </summary>
    private void treenode_addchildren(TreeNode node, BackupEntry entry)
    {
        if (entry == null || entry.GetChildren() == null)
        {
            return;
        }

        foreach (BackupEntry child in entry.GetChildren())
        {
            string text = child.GetName();
            // Entries tagged with a DeviceProfile show its name in brackets.
            if (child.GetTag() is DeviceProfile)
            {
                DeviceProfile profile = child.GetTag() as DeviceProfile;
                text = text + " [" + profile.GetName() + "]";
            }
            // The name is padded to 48 characters and then followed by the modified time. This
            // full text is what btn_search_Click matches against.
            text = text.PadRight(48) + "\t" + child.GetModifiedTime().ToString();

            TreeNode childNode = node.Nodes.Add(text);
            childNode.Tag = child;
            childNode.Name = child.GetName();
            string note = string.Empty;

            bool hideexclusion = false;
            // Exclusions match as path prefixes, so excluding a folder greys everything below it.
            foreach (string prefix in DeviceClient.Exclusions)
            {
                if (child.GetFullPath().StartsWith(prefix))
                {
                    hideexclusion = true;
                    break;
                }
            }

            if (hideexclusion == true)
            {
                childNode.ForeColor = Color.DarkGray;
                // The tooltip tells an exact exclusion apart from one inherited from a parent
                // prefix.
                if (DeviceClient.Exclusions.Contains(child.GetFullPath()))
                {
                    note += " - Specifically excluded from DataExplorer";
                }
                else
                {
                    note += " - Hide exclusion";
                }
            }

            childNode.ToolTipText = note;

            if (child.GetKind() == EntryType.File)
            {
                string sizeText = "\t\t" + child.GetSize().ToString() + " bytes";
                // Sizes above 2048 bytes are shown in whole kilobytes. Trace: 5000 becomes "4k
                // bytes", while 2048 stays "2048 bytes".
                if (child.GetSize() > 2048L)
                {
                    sizeText = "\t\t" + (child.GetSize() / 1024L).ToString() + "k bytes";
                }
                childNode.Text = childNode.Text + sizeText;
                childNode.ImageKey = treenode_imagekey(child.GetName());
                childNode.SelectedImageKey = childNode.ImageKey;
            }
            if (child.GetKind() == EntryType.Directory)
            {
                childNode.ImageKey = "folder_opened.png";
                childNode.SelectedImageKey = childNode.ImageKey;
                // The total size is shown only for directories listed in full.
                if (child.GetIsComplete())
                {
                    long totalSize = child.GetTotalSize();
                    string sizeText = "\t\t" + totalSize + " bytes";
                    if (totalSize > 2048L)
                    {
                        sizeText = "\t\t" + (totalSize / 1024L).ToString() + "k bytes";
                    }
                    childNode.Text = childNode.Text + sizeText;
                }
                // Recursion uses the children already fetched, so the depth shown matches the
                // depth that was listed.
                treenode_addchildren(childNode, child);
            }
        }
    }

    private string treenode_imagekey(string filename)
    {
        // Trace: "Log.TXT" gives "txt". The returned keys are names set on ximageList in
        // InitializeComponent.
        string extension = Path.GetExtension(filename).ToLower().TrimStart(new char[] { '.' });
        switch (extension)
        {
            case "txt":
            case "log":
                return "file_txt.png";
            case "jpg":
                return "file_image.png";
            default:
                return "File";
        }
    }

    private void lv_files_KeyPress(object sender, KeyPressEventArgs e)
    {
        // Character 3 is what Ctrl+C produces in KeyPress. The name of the first selected row is
        // copied.
        if (e.KeyChar == 3)
        {
            Clipboard.SetText(lv_files.SelectedItems[0].Text);
        }
    }

    private void tabSelectedChanged(object sender, EventArgs e)
    {
        if (tabControl1.SelectedTab == tab_dataexplorer)
        {
            // Entering the tab lists to the prefetch depth, with Cancel enabled while it runs.
            // Cancelled is cleared afterwards so the next operation starts clean.
            int depth = (int)nud_pdepth.Value;
            setControlsEnabled(false);
            btn_cancel.Enabled = true;
            LoadTree(depth);
            setControlsEnabled(true);
            btn_cancel.Enabled = false;
            DeviceClient.Cancelled = false;
        }
    }

    private void btn_dir_Click(object sender, EventArgs e)
    {
        btn_cancel.Enabled = true;
        setControlsEnabled(false);
        // Same as the tab load, but at full depth.
        LoadTree(65536);
        setControlsEnabled(true);
        btn_cancel.Enabled = false;
        DeviceClient.Cancelled = false;
    }

    private void tvw_filesystem_NodeMouseDoubleClick(object sender, TreeNodeMouseClickEventArgs e)
    {
        TreeNode node = e.Node;
        BackupEntry entry = node.Tag as BackupEntry;
        if (entry == null)
        {
            return;
        }
        setControlsEnabled(false);
        if (entry.GetKind() == EntryType.Directory)
        {
            // Existing children are dropped first. If the listing fails, the node is left empty.
            node.Nodes.Clear();
            DateTime start = DateTime.Now;
            // The listing is re-read from the device each time, at the prefetch depth.
            BackupEntry listing = client.ListDirectory(entry.GetPath() + "/" + entry.GetName(), (int)nud_pdepth.Value, -1, false);
            if (listing != null)
            {
                DateTime stop = DateTime.Now;
                int count = listing.CountItems();
                AppState.Log("--------------------------------");
                AppState.Log("enumerated counted: " + count);
                AppState.Log("enumerated elapsed: " + stop.Subtract(start).ToString());
                // Rate in items per second. Trace: 500 items in 2.5 s logs "200.00".
                AppState.Log("     files per sec: " + (count / stop.Subtract(start).TotalSeconds).ToString("0.00"));
            }
            tvw_filesystem.BeginUpdate();
            treenode_addchildren(node, listing);
            tvw_filesystem.EndUpdate();
            node.Expand();
            if (listing != null)
            {
                // The fresh children are stored on the entry so that later extraction of this
                // folder sees them.
                entry.SetChildren(listing.GetChildren());
            }
        }
        else
        {
            // The file is saved under its bare name in the data folder, which is checked to keep
            // the path inside that folder.
            string localFile = AppState.DataDirectory + @"\" + entry.GetName();
            if (!IsWithinFolder(AppState.DataDirectory, localFile))
            {
                AppState.Log("Invalid file name: " + entry.GetName());
                MessageBox.Show("Failed to transfer file. Please try again.", Application.ProductName);
                setControlsEnabled(true);
                SetStatusText("Idle");
                return;
            }
            if (!client.DownloadEntry(entry, localFile, copy_progress, -1))
            {
                MessageBox.Show("Failed to transfer file. Please try again.", Application.ProductName);
                setControlsEnabled(true);
                SetStatusText("Idle");
                return;
            }
            // Setting FileName to the downloaded document asks the system to open it with its
            // associated application.
            Process viewer = new Process();
            viewer.EnableRaisingEvents = true;
            viewer.StartInfo.FileName = localFile;
            viewer.Exited += onProcessExit;
            try
            {
                viewer.Start();
                file2watch_filename = localFile;
                FileInfo info = new FileInfo(file2watch_filename);
                // The write time is recorded right after launch so onProcessExit can tell whether
                // the viewer saved changes.
                file2watch_lastmodified = info.LastWriteTime;
            }
            catch (System.Exception ex)
            {
                AppState.LogException(entry.GetName(), ex);
                MessageBox.Show("Failed to start viewer. Make sure there is an application associated with this type of file", Application.ProductName);
                File.Delete(localFile);
            }
        }
        setControlsEnabled(true);
        SetStatusText("Idle");
        tvw_filesystem.Focus();
    }

    private void onProcessExit(object sender, EventArgs e)
    {
        if (File.Exists(file2watch_filename))
        {
            FileInfo info = new FileInfo(file2watch_filename);
            // A changed write time only produces a console line; nothing is sent back to the
            // device.
            if (info.LastWriteTime != file2watch_lastmodified)
            {
                Console.WriteLine("file reloaded");
            }
        }
    }

    private void tvw_filesystem_DragDrop(object sender, DragEventArgs e)
    {
        Console.WriteLine(e.Data.ToString());
    }

    private void cms_ex_fileextract_Click(object sender, EventArgs e)
    {
        TreeNode node = tvw_filesystem.SelectedNode;
        if (node == null)
        {
            return;
        }
        BackupEntry entry = node.Tag as BackupEntry;
        // Files go through a save dialog. Folders are re-listed in full and copied as a job set
        // under the chosen folder. Cancelling a dialog returns before the UI is disabled.
        if (entry.GetKind() == EntryType.File)
        {
            SaveFileDialog saveDialog = new SaveFileDialog();
            saveDialog.FileName = entry.GetName();
            if (saveDialog.ShowDialog() != DialogResult.OK)
            {
                return;
            }
            setControlsEnabled(false);
            bool transferred = client.DownloadEntry(entry, saveDialog.FileName, copy_progress, -1);
            if (!transferred)
            {
                MessageBox.Show("Failed to transfer file. Please try again.", Application.ProductName);
            }
        }
        else
        {
            FolderBrowserDialog folderDialog = new FolderBrowserDialog();
            if (folderDialog.ShowDialog() != DialogResult.OK)
            {
                return;
            }
            setControlsEnabled(false);
            // Re-lists the folder at full depth so CreateCopyJobs sees every descendant.
            bool listed = treenode_opendir(node);
            if (listed && !DeviceClient.Cancelled)
            {
                string targetFolder = folderDialog.SelectedPath + @"\" + entry.GetName();
                // Jobs are created only if the target resolves inside the chosen folder.
                CopyJob[] jobs = IsWithinFolder(folderDialog.SelectedPath, targetFolder) ? CreateCopyJobs(entry, targetFolder) : null;
                if (jobs != null)
                {
                    copy_jobs.AddRange(jobs);
                }
                if (!DeviceClient.Cancelled)
                {
                    txfer();
                }
            }
        }
        // Runs on every path after the dialogs, resetting the queue and the cancel flag for the
        // next operation.
        copy_jobs.Clear();
        DeviceClient.Cancelled = false;
        setControlsEnabled(true);
    }

    private CopyJob[] CreateCopyJobs(BackupEntry entry, string pathname)
    {
        // Returns null for a non-folder or an unlisted folder, and for a memory-card folder when
        // ExplorerExcludeMemoryCard is set. Otherwise it returns one job per descendant.
        pathname = pathname.Replace("/", @"\");
        if (entry == null || entry.GetKind() != EntryType.Directory || entry.GetChildren() == null)
        {
            return null;
        }
        // The memory-card check also applies inside recursion, so such a subtree is dropped
        // wherever it appears.
        if (Settings.Default.ExplorerExcludeMemoryCard && entry.GetEntryType() == MediaKind.External)
        {
            return null;
        }
        List<CopyJob> jobs = new List<CopyJob>();
        SetStatusText("Enumerating " + entry);

        foreach (BackupEntry child in entry.GetChildren())
        {
            if (!IsWithinFolder(pathname, pathname + @"\" + child.GetName()))
            {
                AppState.Log("Invalid file name: " + child.GetName());
                continue;
            }
            if (child.GetKind() == EntryType.File)
            {
                CopyJob fileJob = new CopyJob();
                fileJob.DestinationPath = pathname + @"\" + child.GetName();
                fileJob.SourceNode = child;
                jobs.Add(fileJob);
            }
            else
            {
                // A folder's own job is added before its contents. txfer creates the local folder
                // for it before downloading the files inside. Trace for folder A at P\A holding
                // file f and subfolder B with file g: P\A\f, P\A\B, P\A\B\g.
                CopyJob folderJob = new CopyJob();
                folderJob.DestinationPath = pathname + @"\" + child.GetName();
                folderJob.SourceNode = child;
                jobs.Add(folderJob);
                CopyJob[] subJobs = CreateCopyJobs(child, pathname + @"\" + child.GetName());
                if (subJobs != null)
                {
                    jobs.AddRange(subJobs);
                }
            }
        }
        return jobs.ToArray();
    }

    private static bool IsWithinFolder(string folder, string path)
    {
        // The trailing separator stops "C:\data" from accepting "C:\database". The folder itself
        // is rejected too, because "C:\b" does not start with "C:\b\". Trace: folder C:\b, path
        // C:\b\..\x resolves to C:\x, so the result is false.
        string root = Path.GetFullPath(folder + @"\");
        return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }

    private void cms_ex_tvw_Opening(object sender, CancelEventArgs e)
    {
        TreeNode node = tvw_filesystem.SelectedNode;
        if (node == null)
        {
            return;
        }
        BackupEntry entry = node.Tag as BackupEntry;
        // Remove is enabled only for folders the client grants Delete on.
        cms_explorer_fileremove.Enabled = entry.GetKind() == EntryType.Directory && client.CheckPermission(AccessLevel.Delete, entry, null);
        cms_ex_tvw_addultra.Visible = client.CheckPermission(AccessLevel.Admin, entry, null);
        // The upload item ("Explore Folder") is shown only for writable folders.
        tms_fileexplorer.Visible = client.CheckPermission(AccessLevel.Write, entry, null) && entry.GetKind() == EntryType.Directory;
        // An exact match decides which of Ignore and Don't ignore is visible, so the same path is
        // not normally added twice.
        bool ignored = DeviceClient.Exclusions.Contains(entry.GetFullPath());
        cms_ex_tvw_exclusion_ignore.Visible = !ignored;
        cms_ex_tvw_exclusion_unignore.Visible = ignored;
    }

    private void tvw_filesystem_MouseDown(object sender, MouseEventArgs e)
    {
        TreeViewHitTestInfo hit = tvw_filesystem.HitTest(e.Location);
        // Any button selects the node under the cursor, so the context menu acts on the
        // right-clicked node. A click on empty space clears the selection.
        tvw_filesystem.SelectedNode = hit.Node;
    }

    private bool treenode_opendir(TreeNode node)
    {
        if (node == null)
        {
            return false;
        }
        BackupEntry entry = node.Tag as BackupEntry;
        if (entry == null)
        {
            return false;
        }

        node.Nodes.Clear();
        btn_cancel.Enabled = true;
        DateTime start = DateTime.Now;
        // Full-depth listing that skips the memory card when that setting is on.
        BackupEntry listing = client.ListDirectory(entry.GetPath() + "/" + entry.GetName(), 65536, -1, Settings.Default.ExplorerExcludeMemoryCard);
        if (listing == null)
        {
            // Returns false with the node's old children already removed.
            return false;
        }
        DateTime stop = DateTime.Now;
        int count = listing.CountItems();
        AppState.Log("--------------------------------");
        AppState.Log("enumerated total: " + count);
        AppState.Log("enumerated elapsed: " + stop.Subtract(start).ToString());
        AppState.Log("     files per sec: " + (count / stop.Subtract(start).TotalSeconds).ToString("0.00"));
        btn_cancel.Enabled = false;
        tvw_filesystem.BeginUpdate();
        treenode_addchildren(node, listing);
        tvw_filesystem.EndUpdate();
        node.Expand();
        // Stored so CreateCopyJobs can walk the freshly listed tree.
        entry.SetChildren(listing.GetChildren());
        return true;
    }

    private void tms_filecontext_remove_Click(object sender, EventArgs e)
    {
        TreeNode node = tvw_filesystem.SelectedNode;
        if (node == null)
        {
            return;
        }
        setControlsEnabled(false);
        // The delete uses the selected entry's full remote path. The parent is then re-listed so
        // the tree reflects the removal.
        client.DeleteRemote((node.Tag as BackupEntry).GetFullPath());
        // For a top-level node Parent is null, and treenode_opendir returns false without changing
        // anything.
        treenode_opendir(node.Parent);
        DeviceClient.Cancelled = false;
        setControlsEnabled(true);
        SetStatusText("Idle");
    }

    private void btn_search_Click(object sender, EventArgs e)
    {
        string text = tbx_search.Text.Trim();
        if (text.Length == 0)
        {
            return;
        }
        // Case-insensitive substring search over the full node text, including the padded time and
        // size. Every match is scrolled into view and highlighted.
        TreeNode[] found = treenode_find(tvw_filesystem.Nodes, text);
        foreach (TreeNode node in found)
        {
            node.EnsureVisible();
            node.BackColor = Color.SteelBlue;
        }
    }

    private void treenode_color(TreeNodeCollection nodes)
    {
        foreach (TreeNode node in nodes)
        {
            node.BackColor = Color.LightBlue;
            treenode_color(node.Nodes);
        }
    }

    private TreeNode[] treenode_find(TreeNodeCollection nodes, string text)
    {
        List<TreeNode> found = new List<TreeNode>();
        foreach (TreeNode node in nodes)
        {
            // Every node visited is reset to the normal colour, so highlights from an earlier
            // search are cleared as the search walks the tree.
            node.BackColor = Color.LightBlue;
            if (node.Text.ToUpper().Contains(text.ToUpper()))
            {
                found.Add(node);
            }
            TreeNode[] childMatches = treenode_find(node.Nodes, text);
            found.AddRange(childMatches);
        }
        return found.ToArray();
    }

    private void tvw_filesystem_SearchTextBox_TextChanged(object sender, EventArgs e)
    {
        treenode_color(tvw_filesystem.Nodes);
    }

    private void btn_identify_Click(object sender, EventArgs e)
    {
        RefreshPortList();
    }

    private void btn_cancel_Click(object sender, EventArgs e)
    {
        // Only raises the flag. The list and transfer loops and the extract handler read it and
        // clear it when they finish.
        DeviceClient.Cancelled = true;
    }

    private void txfer()
    {
        SetStatusText("Transfering files...");
        copy_progress = new CopyProgressForm();
        // Total bytes across all jobs, including folder jobs, feed the progress dialog.
        long totalSize = 0L;
        foreach (CopyJob job in copy_jobs)
        {
            totalSize += job.SourceNode.GetSize();
        }
        copy_progress.StartOperation(copy_jobs.Count, totalSize);
        copy_progress.Show(this);
        foreach (CopyJob job in copy_jobs)
        {
            AppState.Log("Transfering " + job.SourceNode);
            if (job.SourceNode == null)
            {
                AppState.Log("This shouldn't be happening");
                continue;
            }

            bool excluded = false;
            // Any job whose remote path starts with an exclusion prefix is skipped without
            // creating anything locally.
            foreach (string prefix in DeviceClient.Exclusions)
            {
                if (job.SourceNode.GetFullPath().StartsWith(prefix))
                {
                    excluded = true;
                    break;
                }
            }
            if (excluded || DeviceClient.Exclusions.Contains(job.SourceNode.GetFullPath()))
            {
                AppState.Log("Skipping excluded file");
                continue;
            }

            if (copy_progress != null)
            {
                copy_progress.StartFile(job.SourceNode.GetFullPath(), job.SourceNode.GetSize());
            }
            bool transferred = false;
            int attempts = 0;
            // Folder jobs only create the local directory. They are counted as complete without
            // any transfer.
            if (job.SourceNode.GetKind() == EntryType.Directory)
            {
                if (!Directory.Exists(job.DestinationPath))
                {
                    Directory.CreateDirectory(job.DestinationPath);
                }
                if (copy_progress != null)
                {
                    copy_progress.CompleteFile();
                }
                continue;
            }
            // At most three attempts are made, and none once Cancelled is set. An exception counts
            // as a failed attempt.
            while (!transferred && attempts < 3 && !DeviceClient.Cancelled)
            {
                try
                {
                    // A download that reports success is accepted only if the local file length
                    // equals the remote size. Trace: remote 1000 and local 998 are retried.
                    transferred = client.DownloadEntry(job.SourceNode, job.DestinationPath, copy_progress, -1);
                }
                catch (System.Exception ex)
                {
                    AppState.LogException(job.SourceNode.GetFullPath(), ex);
                    transferred = false;
                }
                if (!transferred)
                {
                    AppState.Log("Failed to transfer file");
                    if (copy_progress != null)
                    {
                        copy_progress.ResetFileProgress();
                    }
                    attempts++;
                }
                else
                {
                    FileInfo info = new FileInfo(job.DestinationPath);
                    // A download that reports success but has the wrong size is retried.
                    if (info.Length != job.SourceNode.GetSize())
                    {
                        AppState.Log("Not the right file size");
                        transferred = false;
                        if (copy_progress != null)
                        {
                            copy_progress.ResetFileProgress();
                        }
                        attempts++;
                    }
                }
            }
            // One message box is shown per file that failed after its attempts. The loop then
            // continues with the next job.
            if (!transferred)
            {
                AppState.Log("Failed after all attempts");
                MessageBox.Show("Failed to transfer file " + job.SourceNode.GetFullPath() + ". Please try again.", Application.ProductName);
            }
            else
            {
                AppState.Log("Transfer verified to file", LogSeverity.Verbose);
            }
            if (copy_progress != null)
            {
                copy_progress.CompleteFile();
            }
            // Cancelling stops after the current job. The queue is still cleared below.
            if (DeviceClient.Cancelled)
            {
                break;
            }
        }
        SetStatusText("Idle");
        AppState.Log("close out progress");
        // Cleanup always runs, leaving an empty queue, no progress dialog and a cleared cancel
        // flag.
        copy_jobs.Clear();
        if (copy_progress != null)
        {
            copy_progress.Close();
            copy_progress.Dispose();
            copy_progress = null;
        }
        DeviceClient.Cancelled = false;
    }

    private void open_backupfolder_Click(object sender, EventArgs e)
    {
        ListViewItem item = lv_files.FocusedItem;
        if (item == null)
        {
            return;
        }
        // Sub-item 6 carries the local backup folder set by RefreshBackupList.
        string folder = item.SubItems[6].Tag as string;
        AppState.OpenFolder(folder);
    }

    private void cb_port_2_SelectedIndexChanged(object sender, EventArgs e)
    {
        // Any earlier events port is closed first, so only one is open at a time.
        if (events_comport != null)
        {
            if (events_comport.IsOpen)
            {
                events_comport.Close();
            }
            events_comport = null;
        }
        // Opened with SerialPort's default line settings; only the port name comes from the box.
        events_comport = new SerialPort(cb_comports.Text);
        events_comport.DataReceived += ResponseEvent;
        events_comport.Open();
        // WriteLine appends SerialPort.NewLine, which defaults to "\n".
        events_comport.WriteLine("IGetEvents");
    }

    /// <summary>
    /// Runs on the serial port's thread; the text box is written on the UI thread.
    /// </summary>
    private void ResponseEvent(object sender, SerialDataReceivedEventArgs e)
    {
        // Reads whatever text has arrived; a single message may be split across several events.
        string response = events_comport.ReadExisting();
        tbx_binfile.BeginInvoke(new MethodInvoker(delegate { tbx_binfile.Text += response + "\n"; }));
    }

    private void CheckBox24_Click(object sender, EventArgs e)
    {
        // The checkbox is also data-bound; this copies the value explicitly when the user clicks
        // it.
        Settings.Default.ExplorerExcludeMemoryCard = CheckBox24.Checked;
    }

    private void cbx_noAck_CheckedChanged(object sender, EventArgs e)
    {
        AppState.Log("Advanced mode changed: " + cbx_noAck.Checked);
        // The Time Constraints group is visible only while Advanced Mode is checked.
        gb_tcc.Visible = cbx_noAck.Checked;
    }

    private void lv_files_ColumnClick(object sender, ColumnClickEventArgs e)
    {
        // The comparer is created on the first header click and kept for later sorts, including
        // lv_files.Sort in RefreshBackupList.
        if (lv_files.ListViewItemSorter == null)
        {
            lv_files.ListViewItemSorter = new ListItemComparer();
        }
        ListItemComparer sorter = lv_files.ListViewItemSorter as ListItemComparer;
        // Column 6 (backup count) sorts as a number. Columns 4, 5 and 7 (latest, earliest,
        // modified) sort as dates, and the rest as text. Any exception from sorting is swallowed,
        // leaving the current order.
        try
        {
            sorter.sort_column(e.Column);
            sorter.sort_numeric(false);
            sorter.sort_date(false);
            if (e.Column == 6)
            {
                sorter.sort_numeric(true);
            }
            if (e.Column == 7 || e.Column == 5 || e.Column == 4)
            {
                sorter.sort_date(true);
            }
            lv_files.Sort();
        }
        catch
        {
        }
    }

    private void tvw_filesystem_DragEnter(object sender, DragEventArgs e)
    {
        if (tvw_filesystem.Nodes.Count == 0)
        {
            return;
        }
        // The drop target is the selected node. A file retargets to its parent folder, which is
        // then selected and expanded.
        TreeNode nodetarget = tvw_filesystem.SelectedNode;
        if (nodetarget == null)
        {
            return;
        }
        BackupEntry target = nodetarget.Tag as BackupEntry;
        if (target == null)
        {
            return;
        }
        if (target.GetKind() == EntryType.File)
        {
            nodetarget = nodetarget.Parent;
            if (nodetarget == null)
            {
                return;
            }
            target = nodetarget.Tag as BackupEntry;
        }
        if (target == null)
        {
            return;
        }
        if (nodetarget != null)
        {
            tvw_filesystem.SelectedNode = nodetarget;
            nodetarget.Expand();
            nodetarget.EnsureVisible();
        }
        // Copy is offered only when the client grants Write on the target folder.
        if (client.CheckPermission(AccessLevel.Write, target, null))
        {
            e.Effect = DragDropEffects.Copy;
            return;
        }
        e.Effect = DragDropEffects.None;
    }

    private void cms_ex_tvw_exclusion_ignore_Click(object sender, EventArgs e)
    {
        TreeNode nodetarget = tvw_filesystem.SelectedNode;
        if (nodetarget == null)
        {
            return;
        }
        BackupEntry entry = nodetarget.Tag as BackupEntry;
        if (entry == null)
        {
            return;
        }
        // The full path becomes a prefix for tree greying and transfer skipping. It takes effect
        // on the next tree redraw or transfer and is saved on close.
        DeviceClient.Exclusions.Add(entry.GetFullPath());
        AppState.Log(entry.GetFullPath() + " added to exclusion list");
    }

    private void cms_ex_tvw_exclusion_unignore_Click(object sender, EventArgs e)
    {
        TreeNode nodetarget = tvw_filesystem.SelectedNode;
        if (nodetarget == null)
        {
            return;
        }
        BackupEntry entry = nodetarget.Tag as BackupEntry;
        if (entry == null)
        {
            return;
        }
        // Removes one exact entry. A parent prefix that still covers this path keeps it excluded.
        DeviceClient.Exclusions.Remove(entry.GetFullPath());
        AppState.Log(entry.GetFullPath() + " removed from exclusion list");
    }

    private void select_items_Click(object sender, EventArgs e)
    {
        // Unchecks every row, checks only the focused row, then runs the normal backup for that
        // single app.
        foreach (ListViewItem item in lv_files.CheckedItems)
        {
            item.Checked = false;
        }
        lv_files.FocusedItem.Checked = true;
        btn_compressall_Click(sender, e);
    }

    private void tms_explorerfolder_Click(object sender, EventArgs e)
    {
        OpenFileDialog dialog = new OpenFileDialog();
        dialog.Multiselect = true;
        if (dialog.ShowDialog() != DialogResult.OK)
        {
            return;
        }
        TreeNode targetNode = tvw_filesystem.SelectedNode;
        if (targetNode == null)
        {
            return;
        }
        BackupEntry targetFolder = targetNode.Tag as BackupEntry;
        if (targetFolder == null)
        {
            return;
        }
        // Queues one upload job per chosen file into the selected folder. The dialog is shown
        // before the target node is checked.
        foreach (string localFile in dialog.FileNames)
        {
            CopyJob job = new CopyJob();
            BackupEntry upload = new BackupEntry();
            // The synthetic entry's name is the full local path, its path is the remote target
            // folder, and its size is taken from the local file.
            upload.SetName(localFile);
            upload.SetPath(targetFolder.GetFullPath());
            FileInfo info = new FileInfo(localFile);
            upload.SetSize(info.Length);
            upload.SetKind(EntryType.File);
            job.SourceNode = upload;
            // For uploads DestinationPath holds the local source file, the reverse of its meaning
            // in download jobs.
            job.DestinationPath = localFile;
            copy_jobs.Add(job);
        }
        setControlsEnabled(false);
        // Runs synchronously; the message box appears only after all uploads have finished.
        txfer_upload();
        MessageBox.Show(this, "Upload process running in background. Upon compeletion there will be a notification.", Application.ProductName);
        BringToFront();
        Application.DoEvents();
        setControlsEnabled(true);
    }

    private void txfer_upload()
    {
        SetStatusText("Uploading files...");
        copy_progress = new CopyProgressForm();
        long totalSize = 0L;
        // Totals the local file sizes recorded when the jobs were queued.
        foreach (CopyJob job in copy_jobs)
        {
            totalSize += job.SourceNode.GetSize();
        }
        copy_progress.StartOperation(copy_jobs.Count, totalSize);
        copy_progress.Show(this);
        foreach (CopyJob job in copy_jobs)
        {
            AppState.Log("Transfering " + job.DestinationPath);
            if (job.SourceNode == null)
            {
                AppState.Log("This shouldn't be happening");
                continue;
            }
            if (copy_progress != null)
            {
                copy_progress.StartFile(job.SourceNode.GetFullPath(), job.SourceNode.GetSize());
            }
            bool transferred = false;
            int attempts = 0;
            // Same retry rules as txfer. Exclusions are not consulted for uploads.
            while (!transferred && attempts < 3 && !DeviceClient.Cancelled)
            {
                try
                {
                    // Uploads the local file into the remote folder stored as the entry's path.
                    transferred = client.UploadFile(job.DestinationPath, job.SourceNode.GetPath(), copy_progress);
                }
                catch (System.Exception ex)
                {
                    AppState.LogException(job.SourceNode.GetFullPath(), ex);
                    transferred = false;
                }
                if (!transferred)
                {
                    AppState.Log("Failed to upload file");
                    if (copy_progress != null)
                    {
                        copy_progress.ResetFileProgress();
                    }
                    attempts++;
                }
                else
                {
                    FileInfo info = new FileInfo(job.DestinationPath);
                    // The expected size was read from the same local file when it was queued, so
                    // this catches the file changing size before upload.
                    if (info.Length != job.SourceNode.GetSize())
                    {
                        AppState.Log("Not the right file size");
                        transferred = false;
                        if (copy_progress != null)
                        {
                            copy_progress.ResetFileProgress();
                        }
                        attempts++;
                    }
                }
            }
            if (!transferred)
            {
                AppState.Log("Upload failed after all attempts");
                MessageBox.Show("Failed to transfer file " + job.SourceNode.GetFullPath() + ". Please try uploading again.", Application.ProductName);
            }
            else
            {
                AppState.Log("Upload verified", LogSeverity.Verbose);
            }
            if (copy_progress != null)
            {
                copy_progress.CompleteFile();
            }
            if (DeviceClient.Cancelled)
            {
                break;
            }
        }
        SetStatusText("Idle");
        AppState.Log("close out progress");
        copy_jobs.Clear();
        if (copy_progress != null)
        {
            copy_progress.Close();
            copy_progress.Dispose();
            copy_progress = null;
        }
        DeviceClient.Cancelled = false;
    }

    /// <summary>
    /// One unit of transfer work shared by the download and upload paths.
    /// </summary>
    private sealed class CopyJob
    {
        /// <summary>
        /// Remote entry to download, or the synthetic entry describing an upload.
        /// </summary>
        public BackupEntry SourceNode;
        /// <summary>
        /// Local target for downloads; local source file for uploads.
        /// </summary>
        public string DestinationPath;
    }

    /// <summary>
    /// Signature used by devicepage to re-invoke itself on the UI thread.
    /// </summary>
    public delegate void LogMessageHandler(string text);
}
