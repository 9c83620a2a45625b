// Does the host framework's part: loads the plug-in, hands it its configuration, shows its
// view and posts modules' messages to it, read from standard input one a line:
//   Severity;Module;Text            or            Severity;Module;Text;FLAG1,FLAG2
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using torneTec.EIF.GUI.MessagesListControl;
using torneTec.EIF.Location;
using torneTec.EIF.Messages.Definitions;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        MessagesListControl control = new MessagesListControl(null);
        control.ImportConfig(new List<Location> { new Location(args[0]) });
        control.SetDebugFlags(args.Skip(1).ToList());

        Form form = new Form();
        string viewName;
        Control view = control.Load(form, out viewName);
        view.Dock = DockStyle.Fill;
        form.Controls.Add(view);
        form.Text = viewName + " (" + control.GetPosition() + ")";
        form.Size = new System.Drawing.Size(900, 300);
        form.FormClosed += delegate { control.SaveLogMessages(); };

        Thread reader = new Thread(delegate ()
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] fields = line.Split(';');
                if (fields.Length < 3)
                {
                    continue;
                }
                MessageType type = (MessageType)Enum.Parse(typeof(MessageType), fields[0], true);
                if (fields.Length > 3)
                {
                    control.AddDebugMessage(fields[3].Split(','), type, fields[1], null, fields[2]);
                }
                else
                {
                    control.AddMessage(type, fields[1], null, fields[2]);
                }
            }
        });
        reader.IsBackground = true;
        // Modules post once the view is shown and its handle can take their messages.
        form.Shown += delegate { reader.Start(); };

        Application.Run(form);
    }
}
