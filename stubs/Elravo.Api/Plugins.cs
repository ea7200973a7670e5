// Stand-in of the host SDK (elravo:draft is not to be had here): the plugin base class, its menu
// entries and its tasks. Task messages go to the console, which is the progress dialog here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Media;
using Elravo.Utils;
using Newtonsoft.Json;

namespace Elravo.Api
{
    public enum EntryType
    {
        Message,
        Info,
        Jump,
        Warning,
        Error,
        Failed
    }
}

namespace Elravo.Api.Plugins
{
    public enum CloseProgressMode
    {
        CloseValid
    }

    public class MacroCommandDescriptor
    {
        public string CaptionLid { get; set; }
        public bool RecordUndoRedo { get; set; }
        public bool ModifiesData { get; set; }
        public bool Enabled { get; set; } = true;
        public Action<MacroCommandDescriptor, List<ObjectProxy>> Execute { get; set; }
    }

    public class AsyncTask
    {
        public AsyncTask(MacroCommandDescriptor aDescriptor, List<ObjectProxy> aSelection)
        {
        }

        public string TitleLid { get; set; }
        public string InfoLid { get; set; }
        public Func<AsyncTask, bool> BeforeAsyncAction { get; set; }
        public Func<AsyncTask, bool> AsyncAction { get; set; }
        public Func<AsyncTask, bool> AfterAsyncAction { get; set; }
        public bool ShowProgressBar { get; set; }
        public bool ShowMessages { get; set; }
        public CloseProgressMode CloseProgressMode { get; set; }
        public object UserData { get; set; }

        public void AddMessage(string aText, EntryType aType = EntryType.Message)
        {
            Console.WriteLine("[" + aType + "] " + aText);
        }

        // the console shows no progress bar
        public void SetMaxProgress(int aMax)
        {
        }

        public void SetProgress(int aProgress)
        {
        }
    }

    public abstract class MacroPlugin
    {
        private Dictionary<string, string> mStrings;

        public ApiSession Session { get; set; }

        // a Data.PluginManifest
        public object Manifest { get; set; }

        public abstract string DisplayName { get; }

        public abstract string ContextName { get; }

        // looks the key up in Localization.json beside the plugin; an unknown key stays as it is
        public string LocalizeStringNoFormat(string aKey)
        {
            if (mStrings == null)
            {
                var file = ((Data.PluginManifest)Manifest).ManifestPath + "Localization.json";
                mStrings = File.Exists(file) ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(file)) : new Dictionary<string, string>();
            }
            string text;
            return mStrings.TryGetValue(aKey, out text) ? text : aKey;
        }

        public void AddGlobalLogEntry(string aText, LogEntryType aType = LogEntryType.Message)
        {
            Console.WriteLine("[Log " + aType + "] " + aText);
        }

        public virtual List<MacroCommandDescriptor> GetMenuEntries(List<ObjectProxy> aSelectedObjects)
        {
            return new List<MacroCommandDescriptor>();
        }

        public virtual bool ProjectLoaded()
        {
            return true;
        }

        public virtual bool ObjectsPastedEx(ObjectProxy aTarget, List<ObjectProxy> aObjects, bool aFromCut)
        {
            return true;
        }

        public virtual bool JourneyPointHit(ObjectProxy aObject, bool aRecording)
        {
            return true;
        }

        public virtual Brush GetIcon(string aIconName)
        {
            return null;
        }
    }
}
