// The host's part and no more: opens a project folder, loads the plugin into it, and runs a menu
// entry, a journey or a paste, as elravo:draft would (see README.md).
using System;
using System.IO;
using System.Linq;
using Elravo.Api;
using Elravo.Api.Data;

namespace Elravo.VoiceOverHelper.Example
{
    /// <summary>
    /// Main saves project.json after Run returns, whatever code Run gives, so work done before a
    /// caught entry failure is still written; an exception escaping Run skips the save.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] aArgs)
        {
            if (aArgs.Length == 0)
            {
                Console.WriteLine("usage: <projectFolder> [<caption> | journey <id> | paste <targetId> <id>... [--cut]]");
                return 2;
            }

            var session = new ApiSession(aArgs[0]);
            var result = Run(session, LoadPlugin(session), aArgs);
            session.Save();
            return result;
        }

        public static Plugin LoadPlugin(ApiSession aSession)
        {
            // TrimEnd followed by one separator leaves exactly one trailing separator: "C:\app\"
            // and "C:\app" both become "C:\app\", so file names can be appended directly.
            var plugin = new Plugin()
            {
                Session = aSession,
                // the plugin and its files are deployed beside this program
                Manifest = new PluginManifest() { ManifestPath = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar }
            };
            plugin.ProjectLoaded();
            return plugin;
        }

        // aArgs as Main's: the project folder first
        public static int Run(ApiSession aSession, Plugin aPlugin, string[] aArgs)
        {
            if (aArgs.Length == 1)
            {
                Console.WriteLine(aPlugin.DisplayName);
                foreach (var entry in aPlugin.GetMenuEntries(null))
                {
                    Console.WriteLine("  " + Caption(entry.CaptionLid) + (entry.Enabled ? "" : " (disabled)"));
                }
            }
            else if (aArgs[1] == "journey")
            {
                // Only direct children of type JourneyPoint are hit, each with recording false;
                // other children are skipped.
                foreach (var point in aSession.GetObjectById(ParseId(aArgs[2])).GetChildren().Where(aObject => aObject.ObjectType == ObjectType.JourneyPoint))
                {
                    Console.WriteLine("Journey point 0x" + point.Id.ToString("X"));
                    aPlugin.JourneyPointHit(point, false);
                }
            }
            else if (aArgs[1] == "paste")
            {
                var target = aSession.GetObjectById(ParseId(aArgs[2]));
                // --cut may stand anywhere after the target: "paste 0x10 5 --cut 6" sets cut and,
                // once --cut is filtered out, pastes ids 5 and 6 under 0x10.
                var cut = aArgs.Contains("--cut");
                var objects = aArgs.Skip(3).Where(aArg => aArg != "--cut").Select(aArg => aSession.GetObjectById(ParseId(aArg))).ToList();
                var pasted = aSession.PasteObjects(target, objects, cut);
                Console.WriteLine((cut ? "Moved " : "Pasted ") + string.Join(", ", pasted.Select(aObject => "0x" + aObject.Id.ToString("X"))));
                aPlugin.ObjectsPastedEx(target, pasted, cut);
            }
            else
            {
                // Any other argument is a caption, matched against the last CaptionLid segment of
                // each entry; FirstOrDefault takes the first match, so of two entries with the
                // same caption only the first can run.
                var entry = aPlugin.GetMenuEntries(null).FirstOrDefault(aEntry => Caption(aEntry.CaptionLid) == aArgs[1]);
                if (entry == null)
                {
                    Console.WriteLine("No menu entry \"" + aArgs[1] + "\"");
                    return 2;
                }
                if (!entry.Enabled)
                {
                    Console.WriteLine("\"" + aArgs[1] + "\" is disabled");
                    return 0;
                }
                try
                {
                    // Execute receives its own descriptor and a null selection.
                    entry.Execute(entry, null);
                }
                catch (Exception e)
                {
                    // e.g. the Configuration window: WPF does not run here
                    Console.WriteLine("\"" + aArgs[1] + "\" failed: " + e.Message);
                    return 1;
                }
            }
            return 0;
        }

        private static string Caption(string aCaptionLid)
        {
            // With no backslash, LastIndexOf gives -1 and the whole string is kept: "A\B\Export"
            // gives "Export", and "Export" stays "Export".
            return aCaptionLid.Substring(aCaptionLid.LastIndexOf('\\') + 1);
        }

        // decimal, or hex with 0x
        private static ulong ParseId(string aId)
        {
            // The prefix test is case-sensitive: "0x1F" is read as hex 31, while "0X1F" goes to
            // ulong.Parse and throws FormatException.
            return aId.StartsWith("0x") ? Convert.ToUInt64(aId.Substring(2), 16) : ulong.Parse(aId);
        }
    }
}
