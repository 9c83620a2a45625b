/*
 * Shows application messages in a virtual list view with severity filter buttons, a summary line
 * and a details dialog, and appends them to a log file. AddMessage only puts a MyMessage in a
 * shared queue and starts a 1 ms timer. The timer handler calls RefreshList, which moves to the UI
 * thread, drains the queue into a ring buffer and formats each visible message into a per-instance
 * row cache that the list reads through RetrieveVirtualItem. Whenever the buffer's write position
 * is back at 0 after an add, the buffer is appended to the log, and clearing saves the remaining
 * messages first. The queue and buffer are static, so all instances share them, while the cache,
 * filter buttons and log path belong to each control.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;
using System.Timers;

using torneTec.EIF.Location;
using torneTec.EIF.Messages;
using torneTec.EIF.Messages.Definitions;

namespace torneTec.EIF.GUI.MessagesListControl
{
    public class MessagesList : System.Windows.Forms.UserControl
    {
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.SplitContainer splitContainer;
        private System.Windows.Forms.ToolStrip toolStrip;
        private System.Windows.Forms.ToolStripButton toolStripButtonError;
        private System.Windows.Forms.ToolStripButton toolStripButtonWarnings;
        private System.Windows.Forms.ToolStripButton toolStripButtonInformation;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator2;
        private System.Windows.Forms.ColumnHeader columnTime;
        private System.Windows.Forms.SplitContainer splitContainerListView;
        private System.Windows.Forms.TextBox textBoxMessages;
        private ContextMenuStrip contextMenuStrip;
        private ToolStripMenuItem clearAllToolStripMenuItem;
        private ToolStripMenuItem detailsToolStripMenuItem;
        private ToolStripSeparator toolStripSeparator3;

        /// <summary>
        /// Shared by every instance; each use of the capacity constructor replaces it with a new,
        /// empty buffer, while every instance writes it to its own log path.
        /// </summary>
        private static RingBuffer<MyMessage> messagesBuffer;

        /// <summary>
        /// The same header as columnSubtype, kept in this field while it is removed from the list
        /// so it can be added back later.
        /// </summary>
        private ColumnHeader colSubtype;
        /// <summary>
        /// Display position of the subtype column, captured before it is first hidden and restored
        /// whenever it is shown again.
        /// </summary>
        private int indexSubType = 0;

        /// <summary>
        /// Set only by the capacity constructor, after AdditionalInit has run.
        /// </summary>
        private string logFile;

        /// <summary>
        /// Construtor
        /// </summary>
        public MessagesList()
        {
            // This call is required by the Windows.Forms Designer.
            InitializeComponent();

            AdditionalInit();
        }

        /// <summary>
        /// Construtor
        /// Set ammount of messages that will be stored in memory
        /// </summary>
        /// <param name="capacity">number of stored messages</param>
        /// <param name="logFile">path to the log file where messages will be logged</param>
        public MessagesList(int capacity, string logFile)
        {
            // The parameterless constructor never creates the buffer, so the list only works once
            // this constructor has been used at least once. It is created first, so that the
            // refill in AdditionalInit starts this list empty.
            messagesBuffer = new RingBuffer<MyMessage>(capacity);

            // This call is required by the Windows.Forms Designer.
            InitializeComponent();

            AdditionalInit();

            this.logFile = logFile;
        }

        /// <summary>
        /// Formatted rows for the messages that pass the filter, in display order and possibly led
        /// by a "..." row; the list's VirtualListSize must always equal its count.
        /// </summary>
        private List<ListViewItem> cacheItems = new List<ListViewItem>();
        /// <summary>
        /// Messages waiting to be moved into the buffer, shared by all instances; it is also the
        /// lock that serialises AddMessage and RefreshList.
        /// </summary>
        private static List<MyMessage> myCurrentMesgs = new List<MyMessage>();
        /// <summary>
        /// Its Elapsed handler drains the queue; it runs on a thread-pool thread because no
        /// synchronizing object is set.
        /// </summary>
        private System.Timers.Timer timerListViewUpdate;

        /// <summary>
        /// Clean up any properties being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// This method is required for Windows.Forms Designer support.
        /// Do not change the method contents inside the source code editor. The Forms designer might
        /// not be able to load this method if it was changed manually.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MessagesList));
            this.splitContainer = new System.Windows.Forms.SplitContainer();
            this.toolStrip = new System.Windows.Forms.ToolStrip();
            this.toolStripButtonError = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripButtonWarnings = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripButtonInformation = new System.Windows.Forms.ToolStripButton();
            this.splitContainerListView = new System.Windows.Forms.SplitContainer();
            this.contextMenuStrip = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.detailsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator3 = new System.Windows.Forms.ToolStripSeparator();
            this.clearAllToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.imageListMessgType = new System.Windows.Forms.ImageList(this.components);
            this.textBoxMessages = new System.Windows.Forms.TextBox();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer)).BeginInit();
            this.splitContainer.Panel1.SuspendLayout();
            this.splitContainer.Panel2.SuspendLayout();
            this.splitContainer.SuspendLayout();
            this.toolStrip.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainerListView)).BeginInit();
            this.splitContainerListView.Panel1.SuspendLayout();
            this.splitContainerListView.Panel2.SuspendLayout();
            this.splitContainerListView.SuspendLayout();
            this.contextMenuStrip.SuspendLayout();
            this.SuspendLayout();
            // 
            // splitContainer
            // 
            this.splitContainer.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer.IsSplitterFixed = true;
            this.splitContainer.Location = new System.Drawing.Point(0, 0);
            this.splitContainer.Margin = new System.Windows.Forms.Padding(0);
            this.splitContainer.Name = "splitContainer";
            this.splitContainer.Orientation = System.Windows.Forms.Orientation.Horizontal;
            // 
            // splitContainer.Panel1
            // 
            this.splitContainer.Panel1.Controls.Add(this.toolStrip);
            this.splitContainer.Panel1Collapsed = true;
            // 
            // splitContainer.Panel2
            // 
            this.splitContainer.Panel2.Controls.Add(this.splitContainerListView);
            this.splitContainer.Size = new System.Drawing.Size(880, 171);
            this.splitContainer.SplitterDistance = 25;
            this.splitContainer.SplitterWidth = 1;
            this.splitContainer.TabIndex = 0;
            // 
            // toolStrip
            // 
            this.toolStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripButtonError,
            this.toolStripSeparator1,
            this.toolStripButtonWarnings,
            this.toolStripSeparator2,
            this.toolStripButtonInformation});
            this.toolStrip.Location = new System.Drawing.Point(0, 0);
            this.toolStrip.Name = "toolStrip";
            this.toolStrip.Size = new System.Drawing.Size(150, 25);
            this.toolStrip.TabIndex = 0;
            this.toolStrip.Text = "toolStrip";
            // 
            // toolStripButtonError
            // 
            this.toolStripButtonError.Checked = true;
            this.toolStripButtonError.CheckOnClick = true;
            this.toolStripButtonError.CheckState = System.Windows.Forms.CheckState.Checked;
            this.toolStripButtonError.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButtonError.Image")));
            this.toolStripButtonError.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.toolStripButtonError.Name = "toolStripButtonError";
            this.toolStripButtonError.Size = new System.Drawing.Size(57, 22);
            this.toolStripButtonError.Text = "Errors";
            this.toolStripButtonError.Click += new System.EventHandler(this.toolStripButton_Click);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(6, 25);
            // 
            // toolStripButtonWarnings
            // 
            this.toolStripButtonWarnings.Checked = true;
            this.toolStripButtonWarnings.CheckOnClick = true;
            this.toolStripButtonWarnings.CheckState = System.Windows.Forms.CheckState.Checked;
            this.toolStripButtonWarnings.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButtonWarnings.Image")));
            this.toolStripButtonWarnings.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.toolStripButtonWarnings.Name = "toolStripButtonWarnings";
            this.toolStripButtonWarnings.Size = new System.Drawing.Size(80, 20);
            this.toolStripButtonWarnings.Text = "Warninigs";
            this.toolStripButtonWarnings.Click += new System.EventHandler(this.toolStripButton_Click);
            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            this.toolStripSeparator2.Size = new System.Drawing.Size(6, 25);
            // 
            // toolStripButtonInformation
            // 
            this.toolStripButtonInformation.Checked = true;
            this.toolStripButtonInformation.CheckOnClick = true;
            this.toolStripButtonInformation.CheckState = System.Windows.Forms.CheckState.Checked;
            this.toolStripButtonInformation.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButtonInformation.Image")));
            this.toolStripButtonInformation.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.toolStripButtonInformation.Name = "toolStripButtonInformation";
            this.toolStripButtonInformation.Size = new System.Drawing.Size(90, 20);
            this.toolStripButtonInformation.Text = "Information";
            this.toolStripButtonInformation.Click += new System.EventHandler(this.toolStripButton_Click);
            // 
            // splitContainerListView
            // 
            this.splitContainerListView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainerListView.FixedPanel = System.Windows.Forms.FixedPanel.Panel2;
            this.splitContainerListView.IsSplitterFixed = true;
            this.splitContainerListView.Location = new System.Drawing.Point(0, 0);
            this.splitContainerListView.Margin = new System.Windows.Forms.Padding(0);
            this.splitContainerListView.Name = "splitContainerListView";
            this.splitContainerListView.Orientation = System.Windows.Forms.Orientation.Horizontal;
            this.splitContainerListView.Panel1MinSize = 30;
            // 
            // splitContainerListView.Panel2
            // 
            this.splitContainerListView.Panel2.Controls.Add(this.textBoxMessages);
            this.splitContainerListView.Panel2MinSize = 13;
            this.splitContainerListView.Size = new System.Drawing.Size(880, 171);
            this.splitContainerListView.SplitterDistance = 145;
            this.splitContainerListView.SplitterWidth = 1;
            this.splitContainerListView.TabIndex = 1;
            // 
            // contextMenuStrip
            // 
            this.contextMenuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.detailsToolStripMenuItem,
            this.toolStripSeparator3,
            this.clearAllToolStripMenuItem});
            this.contextMenuStrip.Name = "contextMenuStrip";
            this.contextMenuStrip.Size = new System.Drawing.Size(203, 54);
            this.contextMenuStrip.Opening += new System.ComponentModel.CancelEventHandler(this.contextMenuStrip_Opening);
            // 
            // detailsToolStripMenuItem
            // 
            this.detailsToolStripMenuItem.Name = "detailsToolStripMenuItem";
            this.detailsToolStripMenuItem.Size = new System.Drawing.Size(202, 22);
            this.detailsToolStripMenuItem.Text = "Show Message Details ...";
            this.detailsToolStripMenuItem.Click += new System.EventHandler(this.detailsToolStripMenuItem_Click);
            // 
            // toolStripSeparator3
            // 
            this.toolStripSeparator3.Name = "toolStripSeparator3";
            this.toolStripSeparator3.Size = new System.Drawing.Size(199, 6);
            // 
            // clearAllToolStripMenuItem
            // 
            this.clearAllToolStripMenuItem.Name = "clearAllToolStripMenuItem";
            this.clearAllToolStripMenuItem.Size = new System.Drawing.Size(202, 22);
            this.clearAllToolStripMenuItem.Text = "Clear All";
            this.clearAllToolStripMenuItem.Click += new System.EventHandler(this.clearAllToolStripMenuItem_Click);
            // 
            // imageListMessgType
            // 
            this.imageListMessgType.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageListMessgType.ImageStream")));
            this.imageListMessgType.TransparentColor = System.Drawing.Color.Magenta;
            this.imageListMessgType.Images.SetKeyName(0, "Critical.bmp");
            this.imageListMessgType.Images.SetKeyName(1, "Information.bmp");
            this.imageListMessgType.Images.SetKeyName(2, "warning.bmp");
            // 
            // textBoxMessages
            // 
            this.textBoxMessages.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.textBoxMessages.Cursor = System.Windows.Forms.Cursors.Arrow;
            this.textBoxMessages.Dock = System.Windows.Forms.DockStyle.Fill;
            this.textBoxMessages.Location = new System.Drawing.Point(0, 0);
            this.textBoxMessages.Margin = new System.Windows.Forms.Padding(0);
            this.textBoxMessages.Multiline = true;
            this.textBoxMessages.Name = "textBoxMessages";
            this.textBoxMessages.ReadOnly = true;
            this.textBoxMessages.Size = new System.Drawing.Size(880, 25);
            this.textBoxMessages.TabIndex = 1;
            // 
            // MessagesList
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.ButtonHighlight;
            this.Controls.Add(this.splitContainer);
            this.Margin = new System.Windows.Forms.Padding(0);
            this.Name = "MessagesList";
            this.Size = new System.Drawing.Size(880, 171);
            this.Load += new System.EventHandler(this.MessagesList_Load);
            this.splitContainer.Panel1.ResumeLayout(false);
            this.splitContainer.Panel1.PerformLayout();
            this.splitContainer.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer)).EndInit();
            this.splitContainer.ResumeLayout(false);
            this.toolStrip.ResumeLayout(false);
            this.toolStrip.PerformLayout();
            this.splitContainerListView.Panel1.ResumeLayout(false);
            this.splitContainerListView.Panel2.ResumeLayout(false);
            this.splitContainerListView.Panel2.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainerListView)).EndInit();
            this.splitContainerListView.ResumeLayout(false);
            this.contextMenuStrip.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        private MyListView listView;
        private System.Windows.Forms.ColumnHeader columnType;
        private System.Windows.Forms.ColumnHeader columnSender;
        private System.Windows.Forms.ColumnHeader columnText;
        private System.Windows.Forms.ColumnHeader columnNo;
        private System.Windows.Forms.ColumnHeader columnSubtype;
        private System.Windows.Forms.ImageList imageListMessgType;

        /// <summary>
        /// Addition initialization for the messages list
        /// </summary>
        private void AdditionalInit()
        {
            this.listView = new torneTec.EIF.GUI.MessagesListControl.MyListView();
            this.columnType = new System.Windows.Forms.ColumnHeader();
            this.columnNo = new System.Windows.Forms.ColumnHeader();
            this.columnSender = new System.Windows.Forms.ColumnHeader();
            this.columnTime = new System.Windows.Forms.ColumnHeader();
            this.columnText = new System.Windows.Forms.ColumnHeader();
            this.columnSubtype = new System.Windows.Forms.ColumnHeader();
            this.listView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnType,
            this.columnNo,
            this.columnSender,
            this.columnTime,
            this.columnText,
            this.columnSubtype});

            // The context menu belongs to the list rows, so it opens only over the list, not over
            // the summary box.
            this.listView.ContextMenuStrip = contextMenuStrip;
            this.listView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.listView.FullRowSelect = true;
            this.listView.GridLines = true;
            // Headers cannot be clicked, because row order comes from the cache and not from
            // sorting.
            this.listView.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this.listView.Location = new System.Drawing.Point(0, 0);
            this.listView.Margin = new System.Windows.Forms.Padding(0);
            this.listView.Name = "listView";
            this.listView.Size = new System.Drawing.Size(880, 145);
            this.listView.SmallImageList = this.imageListMessgType;
            this.listView.TabIndex = 0;
            this.listView.UseCompatibleStateImageBehavior = false;
            this.listView.View = System.Windows.Forms.View.Details;

            // In virtual mode the list holds no items of its own; it asks
            // listView_RetrieveVirtualItem for each row it draws, by position in cacheItems.
            this.listView.VirtualMode = true;
            this.listView.VirtualListSize = 0;
            this.listView.RetrieveVirtualItem += new System.Windows.Forms.RetrieveVirtualItemEventHandler(this.listView_RetrieveVirtualItem);

            this.listView.MouseDoubleClick += new MouseEventHandler(this.listView_MouseDoubleClick);

            // Index order (Severity, No., Module, Time, Message, Subtype) fixes the sub-item
            // positions FormatMessage fills, while display order shows No., Severity, Subtype,
            // Module, Time, Message.
            this.columnType.DisplayIndex = 1;
            this.columnType.Text = "Severity";
            this.columnType.Width = 90;

            this.columnNo.DisplayIndex = 0;
            this.columnNo.Text = "No.";
            this.columnNo.Width = 50;

            this.columnSender.DisplayIndex = 3;
            this.columnSender.Text = "Module";
            this.columnSender.Width = 80;

            this.columnTime.DisplayIndex = 4;
            this.columnTime.Text = "Time";
            this.columnTime.Width = 80;

            this.columnText.DisplayIndex = 5;
            this.columnText.Text = "Message";
            this.columnText.Width = 494;

            this.columnSubtype.DisplayIndex = 2;
            this.columnSubtype.Text = "Subtype";
            this.columnSubtype.Width = 80;

            this.splitContainerListView.BackColor = this.textBoxMessages.BackColor;
            this.splitContainerListView.Panel1.Controls.Add(this.listView);
            this.splitContainerListView.SplitterDistance = 152;

            // Elapsed is raised off the UI thread, which is why RefreshList marshals itself with
            // Invoke.
            timerListViewUpdate = new System.Timers.Timer();
            // One millisecond, so the queue is drained almost as soon as the first message of a
            // burst arrives.
            timerListViewUpdate.Interval = 1;
            timerListViewUpdate.Elapsed += new ElapsedEventHandler(timerListViewUpdate_Elapsed);

            // Captures the header and its display position (2) before hiding it, so
            // ShowSubTypeColumn can put it back in the same place.
            colSubtype = GetColumn(columnSubtype.Index, out indexSubType);
            ShowSubTypeColumn(false);
        }

        void timerListViewUpdate_Elapsed(object sender, EventArgs e)
        {
            // The timer repeats by default, so it is stopped first; each Start then gives one
            // refresh, and later AddMessage calls start it again.
            timerListViewUpdate.Stop();
            RefreshList(false);
        }

        /// <summary>
        /// Adds new massage to the list of messages
        /// </summary>
        /// <param name="type">Message type (e.g. Information, Error, Warning)</param>
        /// <param name="subtype">Message Subtype</param>
        /// <param name="sender">Module of the application sender</param>
        /// <param name="text">Message text</param>
        public void AddMessage(MessageType type, string subtype, string sender, string text)
        {
           // Holding the lock keeps a refresh from clearing the queue between the add and the
           // timer start.
           lock(myCurrentMesgs)
            {
                myCurrentMesgs.Add(new MyMessage(type, subtype, sender, text));
                timerListViewUpdate.Start();
                // The sleep happens inside the lock, so each call takes at least about 5 ms and
                // keeps RefreshList from draining the queue during that time.
                Thread.Sleep(5);
            }
        }

        /// <summary>
        /// Writes the list of messages to the log file
        /// </summary>
        /// <param name="untilNo">number of the newest message, or 0</param>
        private void SaveToFile(int untilNo)
        {
            try
            {
                // Opening a writer in append mode creates an empty file, so the FileInfo length
                // check below does not fail on a missing file.
                if (!File.Exists(logFile))
                {
                    using (StreamWriter sw = new StreamWriter(logFile, true))
                    {
                    }
                }

                FileInfo logFileInfo = new FileInfo(logFile);
                // Above 2,000,000 bytes the log is rotated: it is copied to one backup, replacing
                // any earlier backup, and deleted, so the writer below starts a fresh file.
                if (logFileInfo.Length > 2000000)
                {
                    // For "C:\logs\app.log" the cut is after the last backslash, which gives
                    // "C:\logs\Copy of app.log"; a path with no backslash gives 0, so the backup
                    // is "Copy of " plus the whole path.
                    int dirIndex = logFile.LastIndexOf(@"\") + 1;
                    string newDir = logFile.Substring(0, dirIndex);
                    string newFile = "Copy of " + logFile.Substring(dirIndex);
                    string copyPath = newDir + newFile;
                    File.Copy(logFile, copyPath, true);
                    File.Delete(logFile);
                }
                using (StreamWriter sw = new StreamWriter(logFile, true))
                {
                    String tabs = "\t\t\t\t\t";
                    string line = "====================================================================================================================================";
                    // Without untilNo the whole buffer is written: with capacity 100 and 250
                    // messages in total, i runs from 150 to 249, written as numbers 151 to 250.
                    int startIndex = (messagesBuffer.TotalCount > messagesBuffer.Capacity) ? (messagesBuffer.TotalCount - messagesBuffer.Capacity) : 0;
                    int endIndex = messagesBuffer.TotalCount;
                    bool redundant = false;
                    if (untilNo > 0)
                    {
                        // untilNo is the number of the newest message. Its remainder against the
                        // capacity is how many messages arrived after the last wrap, and only
                        // those are written because the earlier ones were saved when the buffer
                        // wrapped. With capacity 100 and untilNo 250, the remainder is 50, so the
                        // last 50 are written. A remainder of 0 means everything was already saved
                        // during the wrap, so nothing is written at all.
                        int remainder = untilNo % messagesBuffer.Capacity;
                        startIndex = (messagesBuffer.TotalCount > messagesBuffer.Capacity) ? (messagesBuffer.TotalCount - remainder) : 0;
                        if (remainder == 0)
                        {
                            redundant = true;
                        }
                    }

                    if (!redundant)
                    {
                        // Each write starts with its own ruled header block, so a log holds one
                        // block per wrap or clear.
                        sw.WriteLine(line);
                        string header = "Time\t\t\tNo.\t\t\tSeverity" + tabs + "Subtype" + tabs + "Module\t" + tabs + "Message";
                        sw.WriteLine(header);
                        sw.WriteLine(line);

                        for (int i = startIndex; i < endIndex; i++)
                        {
                            // Fields are separated by runs of tabs; the number is i + 1, the same
                            // one-based number the list shows.
                            string fline = messagesBuffer[i].Time + "\t";

                            fline += (i + 1).ToString() + "\t\t\t";
                            switch (messagesBuffer[i].MesgType)
                            {
                                // "Information" gets no trailing tabs, unlike the shorter severity
                                // words, so the following columns stay roughly aligned.
                                case MessageType.Information: fline += "Information"; break;
                                case MessageType.Warning: fline += "Warning\t\t\t"; break;
                                case MessageType.Error: fline += "Error\t\t\t"; break;
                            }

                            fline += tabs;
                            // An empty or null subtype is written as an extra tab so the module
                            // and message stay in their columns.
                            fline += ((string.IsNullOrEmpty(messagesBuffer[i].Subtype)) ? "\t" : messagesBuffer[i].Subtype) + tabs;
                            fline += messagesBuffer[i].SenderModule + tabs;
                            // CRLF pairs are removed so that each message takes one line in the
                            // log.
                            fline += messagesBuffer[i].MesgText.Replace("\r\n", "");
                            sw.WriteLine(fline);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Any failure is reported as an Error message in the buffer itself, naming the log
                // path, and nothing is thrown to the caller.
                messagesBuffer.Add(new MyMessage(MessageType.Error, "", "GUI.MessagesManager", "Could not open the log-file: " + logFile + ". Messages will not be saved!"));
            }
        }

        /// <summary>
        /// Shows subtypes of the messages
        /// </summary>
        /// <param name="show">show subtype (true)/ hide subtype (false)</param>
        public void ShowSubTypeColumn(bool show)
        {
            if (show)
            {
                // The contains checks make repeated calls with the same value do nothing.
                if (!listView.Columns.Contains(colSubtype))
                {
                    listView.Columns.Add(colSubtype);
                    // Add puts the column last in display order, so its saved display position is
                    // set again afterwards.
                    colSubtype.DisplayIndex = indexSubType;

                    // The cache is rebuilt because FormatMessage adds a subtype sub-item only
                    // while the column is in the list, and every row must match the current
                    // columns; subtype is the last column by index, so the other positions do not
                    // change.
                    RefreshList(true);
                }
            }
            else
            {
                if (listView.Columns.Contains(colSubtype))
                {
                    listView.Columns.Remove(colSubtype);

                    RefreshList(true);
                }
            }
        }

        delegate void RefreshListCallback(bool refill);
        /// <summary>
        /// Refreshes the list of messages
        /// </summary>
        public void RefreshList(bool refill)
        {
            if (listView.InvokeRequired)
            {
                RefreshListCallback delegFunc = new RefreshListCallback(RefreshList);
                try
                {
                    // Invoke waits for the UI thread; any exception is swallowed, and the queue is
                    // then left as it was for the next refresh.
                    listView.Invoke(delegFunc, new object[] { refill });
                }
                catch (Exception) { }
                return;
            }

            lock (myCurrentMesgs)
            {
                foreach (MyMessage mesg in myCurrentMesgs)
                {
                    messagesBuffer.Add(mesg);

                    // A write position of 0 right after an add is taken as the buffer having just
                    // filled, so it is appended to the log before older slots are overwritten.
                    if (messagesBuffer.CurrentPosition == 0)
                    {
                        SaveToFile(0);
                    }

                    // After a wrap the whole cache is rebuilt, because the oldest rows drop out
                    // and a "..." row is added; otherwise only the newest message is appended.
                    if (messagesBuffer.CurrentPosition == 0 || refill)
                    {
                        RefillCache();
                    }
                    else
                    {
                        // The newest message sits in the slot before the write position; its
                        // zero-based number is TotalCount - 1, so with 250 messages the row shows
                        // 250.
                        ListViewItem lvi = FormatMessage(messagesBuffer[messagesBuffer.CurrentPosition - 1], messagesBuffer.TotalCount - 1);
                        if (lvi != null)
                        {
                            cacheItems.Add(lvi);
                        }
                    }

                    // Kept equal to the cache count after every message so the list never asks for
                    // a row that does not exist.
                    listView.VirtualListSize = cacheItems.Count;
                }

                // A refill with nothing queued, after a filter click or a column change, rebuilds
                // the rows from the buffer too. There is no buffer yet while the first list is
                // being built, or ever with only the parameterless constructor.
                if (refill && myCurrentMesgs.Count == 0 && messagesBuffer != null)
                {
                    RefillCache();
                    listView.VirtualListSize = cacheItems.Count;
                }
                // The queue is cleared only after every message has reached the buffer, still
                // under the lock.
                myCurrentMesgs.Clear();
                RefreshSummary();
                listView.Invalidate();
                if (cacheItems.Count > 0)
                {
                    // Scrolls to the newest row after each refresh.
                    listView.EnsureVisible(cacheItems.Count - 1);
                }

                // A width of -1 sizes the Message column to its longest text;
                // ResizeDescriptionColumn then widens it further if the list has spare width.
                columnText.Width = -1;
                ResizeDescriptionColumn();
            }
        }

        /// <summary>
        /// Rebuilds the cached rows from the whole buffer, oldest first
        /// </summary>
        private void RefillCache()
        {
            cacheItems.Clear();
            // Only a full buffer can have older slots after the write position; with capacity 100,
            // 250 messages in total and position 50, slots 50 to 99 become numbers 151 to 200 and
            // slots 0 to 49 become 201 to 250.
            if (messagesBuffer.Count == messagesBuffer.Capacity)
            {
                // Some messages have been dropped, so a placeholder row with "..." in the No.
                // column leads the list; the menu and double-click handlers check for it and
                // ignore it.
                if (messagesBuffer.TotalCount != messagesBuffer.Count)
                {
                    ListViewItem lviDots = new ListViewItem("");
                    lviDots.SubItems.Add("...");
                    lviDots.SubItems.Add("");
                    lviDots.SubItems.Add("");
                    lviDots.SubItems.Add("");
                    if(listView.Columns.Contains(colSubtype))
                    {
                        lviDots.SubItems.Add("");
                    }
                    cacheItems.Add(lviDots);
                }
                for (int i = messagesBuffer.CurrentPosition; i < messagesBuffer.Capacity; i++)
                {
                    ListViewItem lvi = FormatMessage(messagesBuffer[i], messagesBuffer.TotalCount - messagesBuffer.Capacity - messagesBuffer.CurrentPosition + i);
                    if (lvi != null)
                    {
                        cacheItems.Add(lvi);
                    }
                }
            }
            for (int i = 0; i < messagesBuffer.CurrentPosition; i++)
            {
                ListViewItem lvi = FormatMessage(messagesBuffer[i], messagesBuffer.TotalCount - messagesBuffer.CurrentPosition + i);
                if (lvi != null)
                {
                    cacheItems.Add(lvi);
                }
            }
        }

        /// <summary>
        /// Counts only the cached rows, so a type hidden by its filter button is shown as 0; the
        /// severity is read back from the colours FormatMessage sets.
        /// </summary>
        private void RefreshSummary()
        {
            int errors = 0;
            int warnings = 0;
            int info = 0;
            foreach (ListViewItem lvi in cacheItems)
            {
                if (lvi.ForeColor == Color.Red) errors++;
                if (lvi.ForeColor == Color.Blue) warnings++;
                if (lvi.ForeColor == Color.Black) info++;
            }
            textBoxMessages.Text = "Errors: " + errors + "    Warnings: " + warnings + "    Information: " + info;
        }

        /// <summary>
        /// Format the output part for a message object 
        /// </summary>
        /// <param name="mesg">The current message item</param>
        /// <param name="index">Position at the list</param>
        /// <returns></returns>
        public ListViewItem FormatMessage(MyMessage mesg, int index)
        {
            // Returns null for messages hidden by the filter buttons; every caller skips null, so
            // hidden messages never get a row.
            if (CheckFilter(mesg.MesgType))
            {
                // add image for state icon
                string strText = "";
                ListViewItem lvi = new ListViewItem();

                Color colForeground;


                switch (mesg.MesgType)
                {
                    case MessageType.Information:
                        {
                            strText = "Info";

                            colForeground = Color.Black;

                            // set image (Information)
                            lvi.ImageIndex = imageListMessgType.Images.IndexOfKey("Information.bmp");

                            break;
                        }
                    case MessageType.Warning:
                        {
                            strText = "Warning";

                            colForeground = Color.Blue;

                            // set image (Warning)
                            lvi.ImageIndex = imageListMessgType.Images.IndexOfKey("warning.bmp");
                            break;
                        }
                    case MessageType.Error:
                        {
                            strText = "Error";

                            colForeground = Color.Red;

                            // set image (Critical)
                            lvi.ImageIndex = imageListMessgType.Images.IndexOfKey("Critical.bmp");
                            break;
                        }
                    default:
                        {
                            strText = "Info";

                            colForeground = Color.Black;

                            // set image (Information)
                            lvi.ImageIndex = imageListMessgType.Images.IndexOfKey("Information.bmp");
                            break;
                        }
                }

                lvi.ForeColor = colForeground;

                lvi.Text = strText;
                // The number is shown one-based, and the sub-item order must match the column
                // indices set in AdditionalInit.
                lvi.SubItems.Add((index + 1).ToString());
                lvi.SubItems.Add(mesg.SenderModule);
                lvi.SubItems.Add(mesg.Time);
                lvi.SubItems.Add(mesg.MesgText);
                if (listView.Columns.Contains(colSubtype))
                {
                    lvi.SubItems.Add(mesg.Subtype);
                }
                return lvi;
            }
            return null;
        }

        /// <summary>
        /// Resize a colum to fit the whole client area width
        /// </summary>
        private void ResizeDescriptionColumn()
        {
            // Only widens: if the columns together are already at least the client width, nothing
            // changes.
            int width = listView.ClientSize.Width;
            int colWidth = 0;
            ColumnHeader descriptionColumn = null;
            foreach (ColumnHeader ch in listView.Columns)
            {
                if (ch.Index == columnText.Index)
                {
                    descriptionColumn = ch;
                }
                colWidth += ch.Width;
            }

            if (colWidth < width)
            {
                // With a client width of 880 and columns summing to 700, the Message column grows
                // by 180.
                descriptionColumn.Width += width - colWidth;
            }
        }

        /// <summary>
        /// Checks wheter a message apply to the actual filter setting
        /// </summary>
        /// <param name="mesgType">The type of the message</param>
        /// <returns></returns>
        private bool CheckFilter(MessageType mesgType)
        {
            // Any type other than the three checked ones always fails the filter.
            switch (mesgType)
            {
                case MessageType.Information: if (toolStripButtonInformation.Checked) return true; break;
                case MessageType.Warning: if (toolStripButtonWarnings.Checked) return true; break;
                case MessageType.Error: if (toolStripButtonError.Checked) return true; break;
            }
            return false;
        }

        /// <summary>
        /// Gets the column header instance that is associated with a specific
        /// index
        /// </summary>
        /// <param name="colIndex">The index that is associated with the columns</param>
        /// <param name="dispIndex">The display index of the column</param>
        /// <returns>The column header instance that is associated with a specific
        /// index</returns>
        /// Note: If no Column header was found with the specified index <code>null</code>
        /// will be returned.
        private ColumnHeader GetColumn(int colIndex, out int dispIndex)
        {
            // Searches by column index, not display index; if nothing matches it returns null and
            // sets the display position to 0.
            foreach (ColumnHeader col in listView.Columns)
            {
                if (col.Index == colIndex)
                {
                    dispIndex = col.DisplayIndex;
                    return col;
                }
            }
            dispIndex = 0;
            return null;
        }

        /// <summary>
        /// Eventhandler when the messages filter buttons clicked
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void toolStripButton_Click(object sender, EventArgs e)
        {
            // CheckOnClick has already toggled the button, so the rebuild uses the new filter
            // state.
            RefreshList(true);
        }

        /// <summary>
        /// Event handler when the control is loaded, to resize the message column
        /// to the client area.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MessagesList_Load(object sender, EventArgs e)
        {
            // Fills the client width once the control has its real size.
            ResizeDescriptionColumn();
        }

        /// <summary>
        /// Event handler for the context menu item in message box
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void clearAllToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (messagesBuffer.Count > 0)
            {
                // The newest message carries the highest one-based number, also when a filter
                // hides it or every row.
                SaveToFile(messagesBuffer.TotalCount);
            }
            // Every instance shares the buffer, so this clears the messages behind all of them,
            // while only this instance's rows are emptied.
            messagesBuffer.Clear();
            cacheItems.Clear();
            // Set to 0 together with the cache, so the list stops asking for rows that no longer
            // exist.
            listView.VirtualListSize = 0;
            RefreshSummary();
        }

        private void contextMenuStrip_Opening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (cacheItems.Count == 0)
            {
                // With no rows there is nothing to show or clear, so the menu does not open at
                // all.
                e.Cancel = true;
                return;
            }

            clearAllToolStripMenuItem.Enabled = true;
            if (listView.SelectedIndices.Count == 1)
            {
                ListViewItem lvi = cacheItems[listView.SelectedIndices[0]];
                // Details are offered only for a single real message, not for the "..."
                // placeholder.
                if (lvi.SubItems[columnNo.Index].Text.Contains("..."))
                {
                    detailsToolStripMenuItem.Enabled = false;
                }
                else
                {
                    detailsToolStripMenuItem.Enabled = true;
                }
            }
            else
            {
                detailsToolStripMenuItem.Enabled = false;
            }
        }

        private void listView_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            if (listView.SelectedIndices.Count == 1)
            {
                ListViewItem lvi = cacheItems[listView.SelectedIndices[0]];
                if (lvi.SubItems[columnNo.Index].Text.Contains("..."))
                {
                    return;
                }
                // The row's icon is mapped back to a dialog icon: Critical gives Hand, warning
                // gives Exclamation, and anything else gives Asterisk.
                int lastItemType = lvi.ImageIndex;
                MessageBoxIcon msgBoxIcon = MessageBoxIcon.Asterisk;
                if (lastItemType == imageListMessgType.Images.IndexOfKey("Critical.bmp"))
                {
                    msgBoxIcon = MessageBoxIcon.Hand;
                }
                else if (lastItemType == imageListMessgType.Images.IndexOfKey("warning.bmp"))
                {
                    msgBoxIcon = MessageBoxIcon.Exclamation;
                }
                // Uses the cached text, which keeps the line breaks that the displayed row leaves
                // out.
                MyMessageBox msgBox = new MyMessageBox(msgBoxIcon, lvi.SubItems[columnText.Index].Text);
                msgBox.ShowDialog(this);
            }
        }

        private void detailsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // The handler uses neither of its arguments, so the menu item can call it with nulls.
            listView_MouseDoubleClick(null, null);
        }

        private void listView_RetrieveVirtualItem(object sender, RetrieveVirtualItemEventArgs e)
        {
            // For an index outside the cache e.Item is left unset.
            if (e.ItemIndex >= 0 && e.ItemIndex < cacheItems.Count)
            {
                // A clone is handed out so that removing line breaks for display does not change
                // the cached text, which the details dialog still shows in full. Mono leaves the
                // clone's sub-items owned by the cached item and then draws none of them, so the
                // row is an item built from the clone's sub-items.
                ListViewItem clone = (ListViewItem)cacheItems[e.ItemIndex].Clone();
                clone.SubItems[columnText.Index].Text = clone.SubItems[columnText.Index].Text.Replace("\r\n", "");
                ListViewItem.ListViewSubItem[] subItems = new ListViewItem.ListViewSubItem[clone.SubItems.Count];
                ((System.Collections.ICollection)clone.SubItems).CopyTo(subItems, 0);
                // The image index is passed on so the row keeps its severity icon.
                e.Item = new ListViewItem(subItems, clone.ImageIndex);
            }
        }
    }

    class MyListView : ListView
    {
        public MyListView() : base() 
        {
            // DoubleBuffered is protected on Control, so this subclass exists to switch it on and
            // reduce flicker during frequent redraws.
            this.DoubleBuffered = true;
        }
    }

    /// <summary>
    /// Represents the content of a message
    /// </summary>
    public class MyMessage
    {
        MessageType mesgType;
        string subtype;
        string senderModule;
        string mesgText;
        string time;

        /// <summary>
        /// Each value is set only here and read through properties alone.
        /// </summary>
        public MyMessage(MessageType type, string subtype, string sender, string text)
        {
            this.mesgType = type;
            this.subtype = subtype;
            this.senderModule = sender;
            this.mesgText = text;
    		DateTime now = DateTime.Now;
            // Stamped when the message is created, before it is queued; 7 milliseconds is written
            // as ".007", after the culture's long time format.
            this.time = now.ToLongTimeString() + "." + now.Millisecond.ToString("D3");
        }

        public MessageType MesgType
        {
            get { return mesgType; }
        }

        public string SenderModule
        {
            get { return senderModule; }
        }

        public string MesgText
        {
            get { return mesgText; }
        }

        public string Subtype
        {
            get { return subtype; }
        }

        public string Time
        {
            get { return time; }
        }
    }
}
