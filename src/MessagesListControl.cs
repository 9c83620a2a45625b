/******************************************************************************/
/* MessagesListControl - Implements control used to display messages */
/******************************************************************************/

using System;
using System.Xml;
using System.Windows.Forms;
using System.Collections.Generic;
using System.IO;

using torneTec.EIF.GUI.Definitions.Interfaces;
using torneTec.EIF.Object;
using torneTec.EIF.Messages.Definitions;
using torneTec.EIF.Messages.Definitions.Interfaces;
using torneTec.EIF.Document;
using torneTec.EIF.Documents.ControlConfiguration;
using torneTec.EIF.Definitions;
using torneTec.EIF.Location;

using System.Reflection;

namespace torneTec.EIF.GUI.MessagesListControl
{
    /// <summary>
    /// a control for the messages output
    /// </summary>
    public class MessagesListControl : IFConfigurationImporter, IFGUILibraryLoadControl, IFMessages
    {
        object baseObject;
        string viewName;
        string position;
        string logFile;
        int bufferSize;
        List<string> debugFlags = new List<string>();

        // no parameter specified in ecf
        string defaultLogPath = "";

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="baseObject">the parent object</param>
        public MessagesListControl(object baseObject)
        {
            this.baseObject = baseObject;
        }

        /// <summary>
        /// the import implementation
        /// </summary>
        /// <param name="locations">the locations</param>
        /// <exception cref="IFConfigurationControlException">is thrown if an error occured</exception>
        public void ImportConfig(List<Location.Location> locations)
        {
            // These two are reset on every import, but bufferSize and logFile keep any values from
            // an earlier import.
            viewName = null;
            position = null;

            /// Default path of the MessagesControl
            Assembly executable = Assembly.GetEntryAssembly();
            // GetEntryAssembly returns null when no managed entry assembly exists, so this line
            // depends on a managed host process.
            string versionNumber = executable.GetName().Version.ToString();
            string torneTecApp_Name = executable.GetName().Name + "\\" + versionNumber.Substring(0, versionNumber.LastIndexOf(".")) + "\\";
            defaultLogPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\torneTec\\" + torneTecApp_Name;

            foreach (Location.Location location in locations)
            {
                // Only locations whose path contains ".xml" in any letter case are read; the
                // others are skipped.
                if (location.GetLocation().ToLower().Contains(".xml"))
                {
                    using (StreamReader input = location.OpenStream(FileMode.Open))
                    {
                        XmlDocument document = new XmlDocument();
                        // External entities and DTD references are not resolved while loading the
                        // configuration.
                        document.XmlResolver = null;
                        document.Load(input);

                        foreach (XmlNode nodeElement in document.SelectNodes("//torneTec/EIF/ControlConfiguration"))
                        {
                            foreach (XmlNode child in nodeElement.ChildNodes)
                            {
                                switch (child.Name)
                                {
                                    case "ViewName":
                                        {
                                            viewName = child.InnerText;
                                            break;
                                        }
                                    case "Position":
                                        {
                                            // Lowercased so callers of GetPosition compare against
                                            // lowercase values.
                                            position = child.InnerText.ToLower();
                                            break;
                                        }

                                    case "BufferSize":
                                        {
                                            // Throws a FormatException or OverflowException when
                                            // the text is not a 32-bit integer. When the tag is
                                            // absent, bufferSize stays 0.
                                            bufferSize = Convert.ToInt32(child.InnerText);                                           
                                            break;
                                        }

                                    case "LogFilePath":
                                        {
                                            string fileTest = child.InnerText;
                                            // With "D:\logs\app.log" the index is 8, giving path
                                            // "D:\logs\" and fileName "app.log". Without any
                                            // backslash the index is 0, the path is empty and the
                                            // whole text is the file name.
                                            int index = fileTest.LastIndexOf("\\") + 1;
                                            string path = fileTest.Substring(0, index);  // path to the log file
                                            string fileName = fileTest.Substring(index); // file name & extension

                                            // default path for logFile 
                                            logFile = defaultLogPath + fileName;

                                            // check if log file parameter specified in .Ecf
                                            if (fileTest.LastIndexOf("\\") != -1)      // parameter exist
                                            {
                                                if (!Directory.Exists(path))
                                                {
                                                    try
                                                    {
                                                        Directory.CreateDirectory(path);
                                                        logFile = fileTest; // overwrite default -> parameter exist & path is valide                                                     
                                                    }
                                                    catch (Exception e)     // user typo or no access directory
                                                    {
                                                        defaultLogPath = "C:\\";                // if an error occured use the C:
                                                        logFile = defaultLogPath + fileName;
                                                    }
                                                }
                                                else
                                                {
                                                    // create test file to test user rights  
                                                    if (!File.Exists(fileTest)) // check if file not yet exist
                                                    {
                                                        try
                                                        {
                                                             // Creates and removes a throwaway file to show that
                                                             // the directory accepts writes. A file that already
                                                             // exists is taken as it is.
                                                             var testFile = File.Create(fileTest);
                                                             testFile.Close();
                                                             File.Delete(fileTest);// remove file
                                                             logFile = fileTest;   // overwrite default -> parameter exist & access to this path OK 
                                                        }
                                                        catch (Exception e)
                                                        {
                                                        }
                                                    }
                                                    else
                                                    {
                                                        logFile = fileTest;   // overwrite default -> parameter exist & file alrealy exist  
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // With a bare file name the log goes into the
                                                // default folder, so that folder is created here if
                                                // it is missing.
                                                if (!Directory.Exists(defaultLogPath))
                                                {
                                                    try
                                                    {
                                                        Directory.CreateDirectory(defaultLogPath);
                                                    }
                                                    catch (Exception e)     // user typo or no access directory
                                                    {
                                                        defaultLogPath = "C:\\";                // if an error occured use the C:
                                                        logFile = defaultLogPath + fileName;
                                                    }
                                                }                                          
                                            }
                                            break;
                                        }

                                }
                            }

                            // Stops after the first ControlConfiguration node of the first XML
                            // location that has one. Later nodes and locations are ignored.
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// returns the visibility position of the tabs
        /// </summary>
        /// <returns>the visibility position</returns>
        public string GetPosition()
        {
            return position;
        }

        /// <summary>
        /// method to load the ui control
        /// </summary>
        /// <param name="parent">the parent control</param>
        /// <param name="viewName">the name of the control</param>
        /// <returns>thecontrol</returns>
        public Control Load(Control parent, out string viewName)
        {
            // Uses whatever ImportConfig left in bufferSize and logFile, so ImportConfig is
            // expected to run first.
            mesgList = new MessagesList(bufferSize, logFile);
            viewName = this.viewName;
            // The subtype column is shown only while at least one debug flag is set, and
            // SetDebugFlags keeps it in step later.
            if (debugFlags.Count != 0)
            {
                /// Debug flags set, activate subtype column
                mesgList.ShowSubTypeColumn(true);
            }
            else
            {
                mesgList.ShowSubTypeColumn(false);
            }

            return mesgList;
        }

        #region "IFMessages Implementation"
        MessagesList mesgList;

        /// <summary>
        /// adds a new message
        /// </summary>
        /// <param name="type">type of the message</param>
        /// <param name="sender">the sender of the message</param>
        /// <param name="textId">name of the text resource entry to load specified message, if message is loaded from resource</param>
        /// <param name="text">the message to be logged</param>
        /// <param name="args">the args to format the message</param>
        public void AddMessage(MessageType type, string sender, string textId, string text, params object[] args)
        {
            // Normal messages carry an empty subtype.
            Add(type, "", sender, textId, text, args);
        }

        /// <summary>
        /// adds a new debug message
        /// </summary>
        /// <param name="flags">debugflags used for this messages</param>
        /// <param name="type">type of the message</param>
        /// <param name="sender">the sender of the message</param>
        /// <param name="textId">name of the text resource entry to load specified message, if message is loaded from resource</param>
        /// <param name="text">the message to be logged</param>
        /// <param name="args">the args to format the message</param>
        public void AddDebugMessage(string[] flags, MessageType type, string sender, string textId, string text, params object[] args)
        {
            // Shown when any one of the given flags is enabled.
            if (ShowDebugMessage(flags))
            {
                string subType = "";
                foreach (string flag in flags)
                {
                    subType = subType + flag + ", ";
                }

                // Removes the trailing ", ", so { "A", "B" } becomes "A, B". ShowDebugMessage
                // returns true only for a non-empty array, so at least one flag was appended.
                subType = subType.Substring(0, subType.Length - 2);
                Add(type, subType, sender, textId, text, args);
            }
        }

        /// <summary>
        /// sets flags to enable/disable debug messages
        /// </summary>
        /// <param name="flags">the flags to enable/disable debug messages</param>
        public void SetDebugFlags(List<string> flags)
        {
            // Stores the caller's list itself, so later changes to that list affect filtering but
            // not the column visibility.
            debugFlags = flags;
            if (mesgList != null)
            {
                if (debugFlags.Count != 0)
                {
                    /// Debug flags set, activate subtype column
                    mesgList.ShowSubTypeColumn(true);
                }
                else
                {
                    mesgList.ShowSubTypeColumn(false);
                }
            }
        }

        /// <summary>
        /// gets the debug flags
        /// </summary>
        /// <returns>the debug flags</returns>
        public List<string> GetDebugFlags()
        {
            return debugFlags;
        }

        /// <summary>
        /// checks if the flag is member of the debug flags
        /// </summary>
        /// <param name="flag">the flag</param>
        /// <returns>bool value if the flag is member of the flags</returns>
        public bool HasDebugFlag(string flag)
        {
            return debugFlags.Contains(flag);
        }

        #endregion

        /// <summary>
        /// save all entries
        /// </summary>
        public void SaveLogMessages()
        {
            // Calls the list's clear-all menu handler directly with null sender and event args.
            mesgList.clearAllToolStripMenuItem_Click(null, null);
        }

        #region "private"

        private bool ShowDebugMessage(string[] flags)
        {
            foreach (string flag in flags)
            {
                if (debugFlags.Contains(flag))
                {
                    return true;
                }
            }

            return false;
        }

        private void Add(MessageType type, string subtype, string sender, string textId, string text, params object[] args)
        {
            // Messages that arrive before Load has created the list are dropped.
            if (mesgList == null)
            {
                return;
            }

            string message = text;
            string textIdRes;
            // GetTextFromResource always returns false here, so the else branch formats the text.
            if (GetTextFromResource(textId, out textIdRes))
            {
                message = string.Format(textIdRes, args);
            }
            else
            {
                // Text is passed through unformatted when there are no args, so literal braces in
                // it cause no FormatException.
                if (args != null && args.Length > 0)
                {
                    message = string.Format(text, args);
                }
            }

            mesgList.AddMessage(type, subtype, sender, message);
        }

        /// <summary>
        /// Always yields an empty string and false.
        /// </summary>
        private bool GetTextFromResource(string textId, out string textIdRes)
        {
            textIdRes = "";

            return false;
        }
        #endregion "private"
    }
}
