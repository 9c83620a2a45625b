/*
 * Drives the control through its host calls and reads back what a user would see. xUnit builds a
 * new instance for each test, so each test has its own temp directory, form and control. Import
 * writes a config that names a log file in that directory, loads the view into the shown form and
 * finds the ListView by name. Messages show up later, on the UI thread, so tests pump with WaitFor
 * before they read anything. Row, Summary and LoggedTexts then read the cells, the summary text
 * box and the message lines of the log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using torneTec.EIF.GUI.MessagesListControl;
using torneTec.EIF.Location;
using torneTec.EIF.Messages.Definitions;
using Xunit;

// Drives the control as the host does: ImportConfig from a config file, Load into a shown form,
// then posts; reads the rows, the summary line and the log file.
public class MessagesListControlTests : IDisposable
{
    /// <summary>
    /// A new Guid for each instance keeps the configs and log files of different tests apart.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), "mlc-" + Guid.NewGuid().ToString("N"));
    readonly string logFile;
    readonly Form form = new Form();
    readonly MessagesListControl control = new MessagesListControl(null);
    Control view;
    ListView listView;

    public MessagesListControlTests()
    {
        Directory.CreateDirectory(dir);
        // Every config that Config builds points at this file, and LoggedTexts reads it back.
        logFile = dir + "\\messages.log";
    }

    public void Dispose()
    {
        // A 1 ms timer can raise Elapsed once more after its Stop. Its refresh is let in here, or
        // it would take the next test's messages from the queue that all views share.
        Thread.Sleep(200);
        Application.DoEvents();
        form.Dispose();
    }

    /// <summary>
    /// The body is wrapped in the torneTec and EIF root elements that ImportConfig reads through.
    /// </summary>
    string WriteConfig(string name, string body)
    {
        string path = Path.Combine(dir, name);
        File.WriteAllText(path, "<torneTec><EIF>" + body + "</EIF></torneTec>");
        return path;
    }

    /// <summary>
    /// bufferSize is a raw XML fragment. An empty string leaves out the BufferSize element, which
    /// LoadWithoutBufferSizeThrows relies on.
    /// </summary>
    string Config(string viewName, string bufferSize)
    {
        return "<ControlConfiguration><ViewName>" + viewName + "</ViewName><Position>Bottom</Position>"
            + bufferSize + "<LogFilePath>" + logFile + "</LogFilePath></ControlConfiguration>";
    }

    /// <summary>
    /// The order matters: the config is imported before Load, and the form is shown before the list
    /// is looked up, so the view has a handle when messages arrive.
    /// </summary>
    void Import(int bufferSize)
    {
        control.ImportConfig(new List<Location> { new Location(WriteConfig("config.xml", Config("Messages", "<BufferSize>" + bufferSize + "</BufferSize>"))) });
        string viewName;
        view = control.Load(form, out viewName);
        form.Controls.Add(view);
        form.Show();
        // Find searches nested controls. Indexing [0] throws if no control has that name.
        listView = (ListView)view.Controls.Find("listView", true)[0];
    }

    string Summary
    {
        get { return view.Controls.Find("textBoxMessages", true)[0].Text; }
    }

    /// <summary>
    /// The cells are read by column: 0 is the severity, 1 the running number or "...", 2 the
    /// sender, 4 the text and 5 the debug flags.
    /// </summary>
    string[] Row(int index)
    {
        return listView.Items[index].SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text).ToArray();
    }

    /// <summary>
    /// Polls for up to 5000 ms, pumping the message loop every 5 ms so queued refreshes can run.
    /// The last Assert makes a timeout fail the test instead of hanging it.
    /// </summary>
    void WaitFor(Func<bool> done)
    {
        Stopwatch watch = Stopwatch.StartNew();
        while (!done() && watch.ElapsedMilliseconds < 5000)
        {
            Application.DoEvents();
            Thread.Sleep(5);
        }
        Application.DoEvents();
        Assert.True(done());
    }

    void WaitForRows(int count)
    {
        // The list is virtual, so its row count is VirtualListSize and not a count of stored
        // items.
        WaitFor(() => listView.VirtualListSize == count);
    }

    void Post(params string[] texts)
    {
        foreach (string text in texts)
        {
            control.AddMessage(MessageType.Information, "Core", null, text);
        }
    }

    ToolStripItem MenuItem(string text)
    {
        // First throws if no context menu item has exactly that text.
        return listView.ContextMenuStrip.Items.Cast<ToolStripItem>().First(i => i.Text == text);
    }

    [Fact]
    public void ImportConfigReadsTheFirstControlConfigurationOfTheFirstXmlLocation()
    {
        // Only the middle location counts. other.txt is skipped because it is not XML, first.XML
        // matches despite the capital extension, and its first ControlConfiguration wins over
        // "Second".
        control.ImportConfig(new List<Location>
        {
            new Location(WriteConfig("other.txt", Config("FromTxt", ""))),
            new Location(WriteConfig("first.XML", Config("Messages", "<BufferSize>5</BufferSize>") + Config("Second", ""))),
            new Location(WriteConfig("later.xml", Config("Later", ""))),
        });
        string viewName;
        control.Load(form, out viewName);

        Assert.Equal("Messages", viewName);
        // The config says "Bottom", and GetPosition gives it back in lower case.
        Assert.Equal("bottom", control.GetPosition());
        // The log file's directory exists after Load.
        Assert.True(Directory.Exists(dir + "\\"));
    }

    // Debug flags are set while no view is shown: under Mono, a shown virtual ListView throws
    // when ShowSubTypeColumn's refill sizes the message column (Width = -1).
    [Fact]
    public void LoadBuildsAnEmptyListWhoseSubtypeColumnFollowsTheDebugFlags()
    {
        control.SetDebugFlags(new List<string> { "A" });
        Import(5);
        Assert.IsType<MessagesList>(view);
        Assert.Equal(new[] { "Critical.bmp", "Information.bmp", "warning.bmp" }, listView.SmallImageList.Images.Keys.Cast<string>());
        Assert.Contains(listView.Columns.Cast<ColumnHeader>(), c => c.Text == "Subtype");
        Post("from the first list");
        WaitForRows(1);

        string viewName;
        // A second Load returns a new list with no rows, although the first list held one message.
        listView = (ListView)control.Load(form, out viewName).Controls.Find("listView", true)[0];
        Assert.Equal(0, listView.VirtualListSize);
        // Emptying the flags takes the Subtype column off that newest list.
        control.SetDebugFlags(new List<string>());
        Assert.DoesNotContain(listView.Columns.Cast<ColumnHeader>(), c => c.Text == "Subtype");
    }

    [Fact]
    public void MessagesFromAnyThreadShowFormattedInRowsAndSummary()
    {
        // This is posted before any view exists. The rows below start with Net numbered 1, so it
        // is not among them.
        control.AddMessage(MessageType.Error, "Early", null, "before Load");
        Import(5);

        // Posting from a thread other than the UI thread still ends in rows, in posting order.
        Thread module = new Thread(() =>
        {
            control.AddMessage(MessageType.Error, "Net", null, "Host {0} not reachable", "db1");
            control.AddMessage(MessageType.Warning, "Db", null, "literal {braces}");
        });
        module.Start();
        module.Join();
        WaitForRows(2);

        string[] error = Row(0);
        Assert.Equal(new[] { "Error", "1", "Net" }, error.Take(3));
        // The argument "db1" is put into the {0} placeholder.
        Assert.Equal("Host db1 not reachable", error[4]);
        Assert.Equal(System.Drawing.Color.Red, listView.Items[0].ForeColor);
        // With no arguments, the braces in the text come out unchanged.
        Assert.Equal("literal {braces}", Row(1)[4]);
        // The counts are separated by four spaces each.
        Assert.Equal("Errors: 1    Warnings: 1    Information: 0", Summary);
    }

    [Fact]
    public void DebugMessagesShowOnlyForASetFlag()
    {
        control.SetDebugFlags(new List<string> { "A", "B" });
        Import(5);
        Assert.True(control.HasDebugFlag("B"));
        Assert.False(control.HasDebugFlag("C"));
        Assert.Equal(new[] { "A", "B" }, control.GetDebugFlags());

        // C is not among the set flags, so this message never gets a row. The other one matches
        // and shows its flags joined with ", ".
        control.AddDebugMessage(new[] { "C" }, MessageType.Information, "Core", null, "dropped");
        control.AddDebugMessage(new[] { "A", "B" }, MessageType.Information, "Core", null, "shown");
        WaitForRows(1);
        Assert.Equal("shown", Row(0)[4]);
        Assert.Equal("A, B", Row(0)[5]);
    }

    [Fact]
    public void FilterButtonsRebuildTheRowsAndTheSummary()
    {
        Import(5);
        control.AddMessage(MessageType.Error, "Core", null, "failed");
        control.AddMessage(MessageType.Information, "Core", null, "fine");
        WaitForRows(2);

        ToolStripButton errors = (ToolStripButton)((ToolStrip)view.Controls.Find("toolStrip", true)[0]).Items["toolStripButtonError"];
        // The first click hides errors. The list is rebuilt to the one Information row, and the
        // summary counts only what is shown. A second click brings both rows back.
        errors.PerformClick();
        Assert.Equal(1, listView.VirtualListSize);
        Assert.Equal("fine", Row(0)[4]);
        Assert.StartsWith("Errors: 0 ", Summary);

        errors.PerformClick();
        Assert.Equal(2, listView.VirtualListSize);
        Assert.StartsWith("Errors: 1 ", Summary);
    }

    [Fact]
    public void AWrapLogsTheBufferAndNumberingGoesOnAfterADotsRow()
    {
        // Trace with a buffer of 3: after message 6 the rows are rebuilt to "..." plus 4, 5 and 6,
        // all six are written to the log, and then 7 is appended. That gives 5 rows, of which the
        // summary counts 4.
        Import(3);
        Post("1", "2", "3", "4", "5", "6", "7");
        WaitFor(() => listView.VirtualListSize == 5 && Row(4)[4] == "7");

        // Rebuilt at the wrap after 6 to the 3 messages held, then 7 is appended.
        Assert.Equal("...", Row(0)[1]);
        Assert.Equal(new[] { "4", "5", "6", "7" }, new[] { Row(1)[1], Row(2)[1], Row(3)[1], Row(4)[1] });
        Assert.Equal("Errors: 0    Warnings: 0    Information: 4", Summary);
        Assert.Equal(new[] { "1", "2", "3", "4", "5", "6" }, LoggedTexts());
    }

    string[] LoggedTexts()
    {
        // Message lines begin with a digit and end with the text after the last tab. Header lines,
        // which start with "Time", are skipped.
        return File.ReadAllLines(logFile).Where(l => char.IsDigit(l[0])).Select(l => l.Split('\t').Last()).ToArray();
    }

    [Fact]
    public void ClearAllAndSaveLogMessagesWriteOnlyWhatIsUnsavedAndEmptyTheList()
    {
        Import(3);
        Post("1", "2", "3", "4");
        WaitForRows(4);
        // Clear All writes the four unsaved messages to the log and empties the list.
        MenuItem("Clear All").PerformClick();
        Assert.Equal(0, listView.VirtualListSize);
        Assert.Equal(new[] { "1", "2", "3", "4" }, LoggedTexts());

        // Numbers start again after the clear; the wrap after 6 has saved all, so nothing is left.
        Post("5", "6", "7", "8", "9", "10");
        WaitFor(() => listView.VirtualListSize == 4 && Row(3)[4] == "10");
        // The wrap has already written 5 to 10, so this save adds no message. It still empties the
        // list and zeroes the summary.
        control.SaveLogMessages();
        Assert.Equal(0, listView.VirtualListSize);
        Assert.Equal("Errors: 0    Warnings: 0    Information: 0", Summary);
        // No message is written twice, even though the wrap and the save both ran.
        Assert.Equal(new[] { "1", "2", "3", "4", "5", "6", "7", "8", "9", "10" }, LoggedTexts());
        // Header lines start with "Time", so their count pins down how many writes have added one.
        Assert.Equal(4, File.ReadAllLines(logFile).Count(l => l.StartsWith("Time")));

        // What a filter hides is saved too: after a wrap, the newest message, then every one.
        ToolStrip toolStrip = (ToolStrip)view.Controls.Find("toolStrip", true)[0];
        Post("11", "12", "13", "14");
        control.AddMessage(MessageType.Error, "Core", null, "15");
        WaitForRows(5);
        toolStrip.Items["toolStripButtonError"].PerformClick();
        MenuItem("Clear All").PerformClick();
        Post("16", "17", "18", "19");
        WaitForRows(4);
        toolStrip.Items["toolStripButtonInformation"].PerformClick();
        MenuItem("Clear All").PerformClick();
        // The 19 texts appear once each and in order, hidden ones included.
        Assert.Equal(Enumerable.Range(1, 19).Select(i => i.ToString()), LoggedTexts());
    }

    [Fact]
    public void ALogPastTwoMegabytesIsMovedToACopyFirst()
    {
        // One character more than two million, each 'x' one byte in the UTF-8 that WriteAllText
        // uses.
        File.WriteAllText(logFile, new string('x', 2000001));
        Import(5);
        Post("new");
        WaitForRows(1);
        control.SaveLogMessages();

        // The old file is moved whole to "Copy of messages.log", and the new log holds only the
        // new message.
        Assert.Equal(2000001, new FileInfo(dir + "\\Copy of messages.log").Length);
        Assert.Equal(new[] { "new" }, LoggedTexts());
    }

    [Fact]
    public void DetailsShowTheWholeTextButNotForTheDotsRowAndThereIsNoMenuOnAnEmptyList()
    {
        // With a buffer of 1, the second message wraps the list, so row 0 is "..." and row 1 is
        // the newest message.
        Import(1);
        control.AddMessage(MessageType.Warning, "Core", null, "old");
        control.AddMessage(MessageType.Warning, "Core", null, "first line\r\nsecond line");
        WaitForRows(2);
        // The row joins the lines of the text. The details dialog keeps the CR LF, as the check
        // below shows.
        Assert.Equal("first linesecond line", Row(1)[4]);

        string shown = null;
        // A Forms timer ticks on the UI thread's message loop. If the click waits in a dialog, the
        // tick can read that dialog's text and close it.
        System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += delegate
        {
            Form box = Application.OpenForms.OfType<MyMessageBox>().FirstOrDefault();
            if (box != null)
            {
                shown = box.Controls.Find("textBoxMessage", true)[0].Text;
                box.Close();
            }
        };
        timer.Start();
        listView.SelectedIndices.Add(0);
        MenuItem("Show Message Details ...").PerformClick();
        // No MyMessageBox was found for the "..." row.
        Assert.Null(shown);

        listView.SelectedIndices.Clear();
        listView.SelectedIndices.Add(1);
        MenuItem("Show Message Details ...").PerformClick();
        timer.Stop();
        Assert.Equal("first line\r\nsecond line", shown);

        MenuItem("Clear All").PerformClick();
        listView.ContextMenuStrip.Show(listView, 0, 0);
        // With an empty list, the context menu does not open.
        Assert.False(listView.ContextMenuStrip.Visible);
    }

    [Fact]
    public void LoadWithoutBufferSizeThrows()
    {
        control.ImportConfig(new List<Location> { new Location(WriteConfig("config.xml", Config("Messages", ""))) });
        string viewName;
        // A config without BufferSize makes Load throw an ArgumentException.
        Assert.Throws<ArgumentException>(() => control.Load(form, out viewName));
    }
}
