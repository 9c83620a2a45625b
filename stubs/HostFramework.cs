// Stand-in for the host framework, which can't be had here: only the types and members that
// the plug-in in src/ uses, so that it builds and a host (example/, tests/) can load it.
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using torneTec.EIF.Messages.Definitions;

namespace torneTec.EIF.Location
{
    /// <summary>a configuration location: a file path</summary>
    public class Location
    {
        string path;

        public Location(string path)
        {
            this.path = path;
        }

        public string GetLocation()
        {
            return path;
        }

        public StreamReader OpenStream(FileMode mode)
        {
            return new StreamReader(new FileStream(path, mode, FileAccess.Read));
        }
    }
}

namespace torneTec.EIF.Definitions
{
    public interface IFConfigurationImporter
    {
        void ImportConfig(List<Location.Location> locations);
    }
}

namespace torneTec.EIF.GUI.Definitions.Interfaces
{
    public interface IFGUILibraryLoadControl
    {
        Control Load(Control parent, out string viewName);
        string GetPosition();
    }
}

namespace torneTec.EIF.Messages.Definitions
{
    public enum MessageType { Information, Warning, Error }
}

namespace torneTec.EIF.Messages.Definitions.Interfaces
{
    public interface IFMessages
    {
        void AddMessage(MessageType type, string sender, string textId, string text, params object[] args);
        void AddDebugMessage(string[] flags, MessageType type, string sender, string textId, string text, params object[] args);
        void SetDebugFlags(List<string> flags);
        List<string> GetDebugFlags();
        bool HasDebugFlag(string flag);
    }
}

