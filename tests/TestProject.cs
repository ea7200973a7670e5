/*
 * Gives each test a project of its own: a copy of the sample project file in a new temporary
 * folder, optionally with a settings file, removed again on Dispose. Tests change the project and
 * the settings by rewriting their JSON between runs. Each run starts the example through
 * Program.Main with the console redirected, so it reads the files afresh and returns everything it
 * printed. Object lookups also parse the project file on each call, so they see the latest run's
 * changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Elravo.Api;
using Elravo.VoiceOverHelper.Example;
using Elravo.VoiceOverHelper.Shared;
using Newtonsoft.Json.Linq;
using Xunit;

// Console and the project folder are shared by the example's runs
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Elravo.VoiceOverHelper.Tests
{
    /// <summary>
    /// A copy of stubs/SampleProject in a temporary folder, driven through the example as a user would.
    /// </summary>
    public sealed class TestProject : IDisposable
    {
        /// <summary>
        /// By default the test settings are written at once; passing false starts with no settings
        /// file.
        /// </summary>
        public TestProject(bool aWithSettings = true)
        {
            // A GUID makes the folder unique to each test.
            Folder = Path.Combine(Path.GetTempPath(), "vo-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            // The sample project must sit in a SampleProject folder beside the test binaries.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SampleProject", ApiSession.ProjectFilename), ProjectFile);
            if (aWithSettings)
            {
                EditSettings(aSettings => { });
            }
        }

        public string Folder { get; private set; }
        public string ProjectFile { get { return Path.Combine(Folder, ApiSession.ProjectFilename); } }
        public string SettingsFile { get { return Path.Combine(Folder, "Sessions", "voiceover_settings.json"); } }
        public string SheetFile { get { return Path.Combine(Folder, "script.xlsx"); } }
        public string AssetFile(string aName) { return Path.Combine(Folder, "Assets", aName + ".wav"); }

        // the settings a user would save in the Configuration window, changed by aEdit
        public void EditSettings(Action<JObject> aEdit)
        {
            // An existing file is edited in place, so successive edits add up. Otherwise these
            // defaults are used, with output format 0 giving placeholders and 5 as the target
            // folder id.
            var settings = File.Exists(SettingsFile) ? JObject.Parse(File.ReadAllText(SettingsFile)) : new JObject
            {
                ["SelectedOutputFormat"] = 0,
                ["AssetReferencePropertyName"] = "VoiceOver.Asset",
                ["VoiceOverFileNameFormatDefault"] = "%ParentDisplayName%_%DisplayName%",
                ["VoiceOverFileNameFormatDialogueFragment"] = "%ParentDisplayName%_%SpeakerDisplayName%_%ParentIndex%",
                ["TargetAssetFolderId"] = 5,
                ["ExportVoiceOverExcelSheet"] = true,
                ["VoiceOverSheetOutputPath"] = SheetFile
            };
            aEdit(settings);
            // Creates the Sessions folder on the first write.
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile));
            File.WriteAllText(SettingsFile, settings.ToString());
        }

        public JObject Object(ulong aId)
        {
            return Object(JObject.Parse(File.ReadAllText(ProjectFile)), aId);
        }

        public static JObject Object(JObject aProject, ulong aId)
        {
            // First throws when no object has the id.
            return (JObject)aProject["Objects"].First(aObject => (ulong)aObject["Id"] == aId);
        }

        public ulong AssetIdOf(ulong aId)
        {
            // Follows the Ref of the VoiceOver.Asset property; 0 means no asset.
            return (ulong)Object(aId)["Properties"]["VoiceOver.Asset"]["Ref"];
        }

        // edits the project file as the host's user would between two runs
        public void EditProject(Action<JObject> aEdit)
        {
            var project = JObject.Parse(File.ReadAllText(ProjectFile));
            aEdit(project);
            // The whole file is rewritten, so the next run loads the edit.
            File.WriteAllText(ProjectFile, project.ToString());
        }

        // placeholder files standing for recordings, in the project folder
        public List<string> WriteRecordings(params string[] aNames)
        {
            // The recordings are dummy WAVs beside the project, named like the assets they are
            // meant to replace.
            var recordings = aNames.Select(aName => Path.Combine(Folder, aName + ".wav")).ToList();
            recordings.ForEach(WaveFileHelper.CreateEmptyDummyFile);
            return recordings;
        }

        // runs the example with these arguments after the project folder; aInput is typed into dialogs
        public string RunTyping(string aInput, params string[] aArgs)
        {
            var output = new StringWriter();
            // The console is swapped for the run and restored in finally even if Main throws, so
            // later output goes back to the real console.
            var (oldOut, oldIn) = (Console.Out, Console.In);
            Console.SetOut(output);
            // Each line of aInput answers one prompt; an empty string supplies no answers.
            Console.SetIn(new StringReader(aInput));
            try
            {
                // The project folder is always passed as the first argument.
                Program.Main(new[] { Folder }.Concat(aArgs).ToArray());
            }
            finally
            {
                Console.SetOut(oldOut);
                Console.SetIn(oldIn);
            }
            return output.ToString();
        }

        public string Run(params string[] aArgs)
        {
            return RunTyping(string.Empty, aArgs);
        }

        public void Dispose()
        {
            // Deletes the folder together with everything the runs wrote into it.
            Directory.Delete(Folder, true);
        }
    }
}
