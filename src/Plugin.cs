/*
 * Adds voice-over tooling to the host as a macro plugin: it generates audio assets for
 * dialogue-related objects, replaces them from external files, copies them out to a folder, and
 * plays them during journeys. Settings are read from a JSON file in the project's Sessions folder
 * when a project loads, edited in place by the configuration window, and then either saved or
 * reloaded from disk. Each menu command shows its dialog on the calling thread and then hands a
 * worker method to an EnrichedAsyncTask run behind a progress dialog. The workers and the event
 * overrides all read the shared Settings object, so LoadSettings has to have run first.
 */
using Elravo.Api;
using Elravo.Api.Plugins;
using Elravo.Utils.Manifests;
using Elravo.Utils.StaticUtils;
using Elravo.VoiceOverHelper.PluginSteps;
using Elravo.VoiceOverHelper.Shared;
using Microsoft.WindowsAPICodePack.Dialogs;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Media;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Media;

namespace Elravo.VoiceOverHelper
{
    /// <summary>
    /// The host calls the overridden members below for menus, icons, project loading, pasting and
    /// journey playback; the private command handlers are reached only through the descriptors
    /// built in GetMenuEntries.
    /// </summary>
    public class Plugin : MacroPlugin
    {
        #region Definitions

        // all relevant types for VO-files
        private static readonly HashSet<ObjectType> sSupportedTypes = new HashSet<ObjectType>()
        {
            ObjectType.FlowFragment,
            ObjectType.Dialogue,
            ObjectType.DialogueFragment,
            ObjectType.JourneyPoint
        };

        // submenu name for all commands
        private const string cSubmenuName = "{p:$self}Voice-over Helper\\";

        // filename of the project setting file
        private const string cSettingsFilename = "Sessions\\voiceover_settings.json";

        #endregion

        #region Plugin info

        /// <summary>
        /// Both display names come from localized resources, passed through LocalizeStringNoFormat.
        /// </summary>
        public override string DisplayName
        {
            get { return LocalizeStringNoFormat(MelmeLix.Elravo.VoiceOverHelper.Plugin.DisplayName); }
        }

        public override string ContextName
        {
            get { return LocalizeStringNoFormat(MelmeLix.Elravo.VoiceOverHelper.Plugin.ContextName); }
        }

        #endregion

        #region Project settings

        // settings
        public VoiceOverSettings Settings { get; set; }

        // settings I/O
        private string GetSettingsFullFilename()
        {
            // The relative settings name is joined to the project folder path by plain string
            // concatenation, with no separator added between them.
            return (this.Session.GetProjectFolderPath() + cSettingsFilename);
        }

        /// <summary>
        /// This checks only that the file exists, not that it parses. It is evaluated each time the
        /// menu is built to enable three of the four commands.
        /// </summary>
        private bool HasSettings()
        {
            return File.Exists(GetSettingsFullFilename());
        }

        /// <summary>
        /// Any failure ends up in the catch and replaces Settings with defaults: a missing file,
        /// unreadable JSON, or a file holding just "null" (which deserializes to null so the
        /// Session assignment throws).
        /// </summary>
        private void LoadSettings()
        {
            var settingsFilename = GetSettingsFullFilename();
            try
            {
                Settings = JsonConvert.DeserializeObject<VoiceOverSettings>(File.ReadAllText(settingsFilename));
                // Session is set after deserializing so that the loaded object can reach the host
                // session just like the default one does.
                Settings.Session = this.Session;
            }
            catch (Exception)
            {
                // These defaults are kept in memory only and never written here, so HasSettings
                // stays false and the three dependent commands stay disabled until the
                // configuration dialog is confirmed and SaveSettings runs. The sheet path goes
                // into the user's personal folder and is named after the project root's
                // DisplayName, with ".xlsx" appended.
                Settings = new VoiceOverSettings()
                {
                    Session = this.Session,
                    TargetAssetFolder = this.Session.GetSystemFolder(SystemFolderNames.Assets), 
                    SelectedOutputFormat = 0,
                    VoiceOverSheetOutputPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\" + FileUtils.ToFilename((string)this.Session.GetProjectRoot()["DisplayName"]) + ".xlsx",
                    VoiceOverFileNameFormatDefault = "%ParentDisplayName%_%DisplayName%",
                    VoiceOverFileNameFormatDialogueFragment = "%ParentDisplayName%_%SpeakerDisplayName%_%ParentIndex%"
                };
            }
        }

        /// <summary>
        /// Writes the whole settings object as indented JSON and overwrites any existing file.
        /// </summary>
        public void SaveSettings()
        {
            var settingsFilename = GetSettingsFullFilename();

            try
            {
                File.WriteAllText(settingsFilename, JsonConvert.SerializeObject(Settings, Formatting.Indented));
            }
            catch (Exception e)
            {
                // Write failures, including a missing Sessions folder, are only logged. The caller
                // is not told that the save failed.
                DumpException(e, "The settings could not be saved to \"{0}\"", settingsFilename);
            }
        }

        #endregion

        #region Threading

        // helper to execute code in UI thread
        public void ExecuteInMainThread(Action aAction)
        {
            // thread safe call for UI
            var manifest = ApplicationManifest.Instance;

            // Dispatcher.Invoke blocks until the action has run on the UI thread. When there is no
            // dispatcher, or the caller already owns it, the action simply runs inline.
            if ((manifest.UiDispatcher != null) &&
                (!manifest.UiDispatcher.CheckAccess()))
            {
                // execute synchronously within dispatcher queue (replacement for a lock)
                manifest.UiDispatcher.Invoke(aAction);
            }
            else
            {
                // callback in same thread (if we are already the UI thread, or no dispatcher used)
                aAction();
            }
        }

        /// <summary>
        /// Polls the asset manager about once per second until it reports the partitions clean
        /// (true) or the counter runs out (false). The budget is half the changed-asset count, at
        /// least 5 and at most 600. For example, 30 assets gives 15 polls and 2000 assets gives 600
        /// polls, about ten minutes.
        /// </summary>
        public bool WaitForAssets(int aChangedAssetCount, EnrichedAsyncTask aTask)
        {
            // based roughly on number of changed assets, but hard cap of 600 iterations
            int timeOut = Math.Min(Math.Max(5, aChangedAssetCount / 2), 600);

            // The partitions are fetched once, before the loop, and every later IsClean check
            // tests that same set.
            var partitions = elravo.Models.Assets.Manager.AssetManager.GetAssetPartitions();

            while (timeOut > 0)
            {
                // With a 600 budget a message appears at 600, 540, … 60, so ten messages counting
                // down from 10 to 1. A budget below 60, such as 15, never produces a message.
                if (timeOut % 60 == 0)
                {
                    // Whole minutes left, e.g. timeOut 120 shows 2.
                    aTask.AddMessage(string.Format("Waiting for asset import to complete... Timeout in {0} minutes", timeOut / 60), EntryType.Message);
                }

                if (elravo.Models.Assets.Manager.AssetManager.IsClean(partitions, false))
                {
                    return true;
                }

                try
                {
                    Thread.Sleep(1000);
                }
                catch (ThreadInterruptedException)
                {
                    // thread may be "interrupted", so ignore this sleep wakeup by exception
                }

                // An interrupted sleep still uses up one iteration, so the budget can run out
                // sooner than the counted seconds.
                timeOut--;
            }

            return false;
        }

        #endregion

        #region Static helper

        public static bool IsSupportedType(ObjectType aType)
        {
            return (sSupportedTypes.Contains(aType));
        }

        /// <summary>
        /// Produces one "ObjectType == X" term per supported type, joined by " || " in the set's
        /// enumeration order. The four types give four terms and three separators.
        /// </summary>
        public static string QueryTypeString()
        {
            var queryString = new StringBuilder();
            foreach (var supportedType in sSupportedTypes)
            {
                // The separator is added only once the builder already holds text, which keeps a
                // leading " || " off the first term.
                if (queryString.ToString() != "")
                {
                    queryString.Append(" || ");
                }
                queryString.Append("ObjectType == ");
                queryString.Append(supportedType.ToString());
            }

            return queryString.ToString();
        }

        /// <summary>
        /// Builds a single log entry from a fixed heading, the optional formatted text and the
        /// session's formatted exception, then passes it to AddGlobalLogEntry.
        /// </summary>
        public void DumpException(Exception aException, string aText = null, params object[] aParams)
        {
            var stackTrace = Session.FormatException(aException);

            var wholeMessage = "VoiceOverHelper encountered an unexpected exception:\r\n";
            try
            {
                if (aText != null)
                {
                    // If the format string and its arguments do not match, string.Format throws
                    // before anything is appended. The catch below then drops both the text and
                    // its line break, and the stack trace is still logged.
                    wholeMessage += string.Format(aText, aParams);
                    wholeMessage += "\r\n";
                }
            }
            catch
            {

            }

            wholeMessage += stackTrace;

            AddGlobalLogEntry(wholeMessage);
        }

        #endregion

        #region Get menu items

        // retrieve menu entries for custom commands
        public override List<MacroCommandDescriptor> GetMenuEntries(List<ObjectProxy> aSelectedObjects)
        {
            List<MacroCommandDescriptor> ret = new List<MacroCommandDescriptor>();

            // Entries are offered only when the host asks with a null selection. Any non-null
            // list, even an empty one, returns no entries.
            if (aSelectedObjects != null)
            {
                // don't manipulate
                return ret;
            }

            // The Enabled flags are fixed when the menu is built from HasSettings, so a settings
            // file created later takes effect only on the next menu request.
            var createCommand = new MacroCommandDescriptor()
            {
                RecordUndoRedo = false,
                ModifiesData = true,
                CaptionLid = cSubmenuName + "Create/Update VO-files",

                // provide method name for 0 selected item
                Execute = CreateVoiceSamplesCommand,
                Enabled = HasSettings()
            };

            var updateFilesCommand = new MacroCommandDescriptor()
            {
                RecordUndoRedo = false,
                ModifiesData = true,
                CaptionLid = cSubmenuName + "Update VO -files from external folder",
                Execute = UpdateFilesFromFolderCommand,
                Enabled = HasSettings()
            };

            // Unlike the other three, this entry sets no Enabled condition tied to HasSettings. It
            // also has ModifiesData false.
            var settingsCommand = new MacroCommandDescriptor()
            {
                RecordUndoRedo = false,
                ModifiesData = false,
                CaptionLid = cSubmenuName + "Configuration",
                Execute = OpenSettingsWindow,
            };

            var exportCommand = new MacroCommandDescriptor()
            {
                RecordUndoRedo = false,
                ModifiesData = false,
                CaptionLid = cSubmenuName + "Copy all VO-files to external folder",
                Execute = ExportVoiceOverAssets,
                Enabled = HasSettings()
            };

            // The entries are returned in this order, which differs from the order in which they
            // are declared above.
            ret.Add(createCommand);
            ret.Add(settingsCommand);
            ret.Add(updateFilesCommand);
            ret.Add(exportCommand);

            return ret;
        }

        #endregion

        #region Event handling

        // project first loading event handling
        public override bool ProjectLoaded()
        {
            // Settings are read, or replaced by defaults, before the base class handles the load,
            // so the other handlers find Settings populated.
            LoadSettings();

            return base.ProjectLoaded();
        }

        // clean copy/paste of Assets
        public override bool ObjectsPastedEx(ObjectProxy aTarget, List<ObjectProxy> aObjects, bool aFromCut)
        {
            // Only a copy clears the asset reference, so the pasted duplicate does not point at
            // the original's audio asset. A cut keeps the references because the objects
            // themselves are moved.
            if (!aFromCut) // not on move, only copy
            {
                foreach (var o in aObjects)
                {
                    if (IsSupportedType(o.ObjectType))
                    {
                        // Failures are caught per object, so one object that cannot be changed
                        // does not stop the others from being cleared.
                        try
                        {
                            if (o.HasProperty(Settings.AssetReferencePropertyName))
                            {
                                o[Settings.AssetReferencePropertyName] = null;
                            }
                        }
                        catch (Exception)
                        {
                            // ignore, since it's optional
                        }
                    }
                }
            }

            return base.ObjectsPastedEx(aTarget, aObjects, aFromCut);
        }

        // play audio when Journey passes VO line
        private SoundPlayer mJourneySoundPlayer = null;

        /// <summary>
        /// When autoplay is on, a hit on a journey point that references an object with an audio
        /// asset plays that asset's file. Every failure along the way is swallowed, and the base
        /// handler is always called.
        /// </summary>
        public override bool JourneyPointHit(ObjectProxy aObject, bool aRecording)
        {
            if (Settings.AutoplayReferencedAssetsInJourneys)
            {
                try
                {
                    // get actual dialogue fragment
                    var dialogueFragment = aObject["ObjectReference"] as ObjectProxy;
                    if (dialogueFragment != null)
                    {
                        var asset = dialogueFragment[Settings.AssetReferencePropertyName] as ObjectProxy;
                        // The asset must be non-null, defined, and in the Audio category. Any
                        // other asset type is silently ignored.
                        if ((asset != null) &&
                            (asset.ObjectType != ObjectType.Undefined) &&
                            ((AssetCategory)asset["AssetCategory"] == AssetCategory.Audio))
                        {
                            // One SoundPlayer is created lazily and kept for the plugin's
                            // lifetime. Each hit only changes its SoundLocation before calling
                            // Play, which plays asynchronously.
                            if (mJourneySoundPlayer == null)
                            {
                                mJourneySoundPlayer = new SoundPlayer();
                            }
                            mJourneySoundPlayer.SoundLocation = asset["AbsoluteFilePath"] as string;
                            mJourneySoundPlayer.Play();
                        }
                    }
                }
                catch (Exception)
                {
                    // ignore JourneyPoints without "ObjectReference"
                }
            }
            
            return base.JourneyPointHit(aObject, aRecording);
        }

        /// <summary>
        /// The only name answered is "$self", the same name embedded in cSubmenuName, and it
        /// returns the plugin's 16-pixel icon. Every other name gets null.
        /// </summary>
        public override Brush GetIcon(string aIconName)
        {
            switch (aIconName)
            {
                case "$self":
                    // load icon file locally
                    return Session.CreateBrushFromFile(((Elravo.Api.Data.PluginManifest)Manifest).ManifestPath + @"Resources\VoiceOverPlugin_16.png");
            }

            return null;
        }

        #endregion

        #region Commands

        // show settings dialog command
        private void OpenSettingsWindow(MacroCommandDescriptor aDescriptor, List<ObjectProxy> aSelectedObjects)
        {
            // The window receives the live Settings instance rather than a copy, so whatever it
            // edits applies at once.
            var settingsWindow = new VoiceOverSettingsWindow() { Session = this.Session, Settings = this.Settings };

            var dialogResult = Session.ShowDialog(settingsWindow);
            // A null or false dialog result counts as cancel. Reloading from disk then discards
            // the in-place edits, and if no file exists yet this yields fresh defaults.
            if (dialogResult.HasValue && dialogResult.Value)
            {
                this.SaveSettings();
            }
            else
            {
                // undo changes
                this.LoadSettings();
            }
        }

        // create voice-over for all selected DialogueFragment, Dialogue or Asset objects
        private void CreateVoiceSamplesCommand(MacroCommandDescriptor aDescriptor, List<ObjectProxy> aSelectedObjects)
        {
            // The worker runs through the host's progress dialog, with no before or after hooks,
            // and messages shown.
            var createTask = new EnrichedAsyncTask(this, aDescriptor, aSelectedObjects)
            {
                TitleLid = "Create VO-files",
                InfoLid = "Create VO-files",

                BeforeAsyncAction = null,
                AsyncAction = CreateVoiceSamplesWorker,
                AfterAsyncAction = null,

                ShowProgressBar = true,
                ShowMessages = true,
                CloseProgressMode = CloseProgressMode.CloseValid
            };

            Session.ExecuteTaskWithProgressDialog(createTask);
        }

        #endregion

        #region Commands (Task bodies)

        // Process selection and create asset Task
        private bool CreateVoiceSamplesWorker(AsyncTask aTask)
        {
            // A task that is not an EnrichedAsyncTask fails immediately, because the steps below
            // need its extra members.
            var task = aTask as EnrichedAsyncTask;

            if (task == null)
            {
                return false;
            }

            try
            {
                // The steps run strictly in order: collect, claim, synthesize, import, then
                // optionally write the sheet. Any step that reports false ends the worker with
                // false, and the later steps are skipped.
                var voCreator = new GenerateVoiceOverSoundFilesStep(task);

                // flat-list all voice-overable elements.
                if (!voCreator.CollectObjects())
                {
                    return false;
                }

                // claim all structure objects of all original element parents and the ones we'll create here.
                // this is done to avoid user interaction near the change calls (Assets)
                var objectsToClaim = new HashSet<ObjectProxy>(voCreator.SourceMap.Values);
                // The HashSet merges duplicate entries in SourceMap's values, and the asset target
                // folder is added so it is claimed along with them.
                objectsToClaim.Add(task.GetAssetTargetFolder());

                if (!task.TryToClaimObjects(objectsToClaim))
                {
                    return false;
                }

                // create content files (speech synthesization) w/ temporary folder
                using (var fileCreationFolder = new TemporaryFolderHandle())
                {
                    // create voice-overs from errything
                    if (!voCreator.CreateVoiceOvers(fileCreationFolder.Folder))
                    {
                        return false;
                    }

                    // update assets for all of them in the project folder.
                    var folderImportStep = new ImportGeneratedAssetStep(task);
                    if (!folderImportStep.ImportAssets(fileCreationFolder.Folder, voCreator.SourceMap))
                    {
                        return false;
                    }
                }

                // The sheet is written after the temporary folder is gone, using only SourceMap.
                // Null is passed as the second argument, where the update worker passes its set of
                // updated assets.
                if (Settings.ExportVoiceOverExcelSheet)
                {
                    // create output & generate script
                    var generateScriptStep = new GenerateVoiceOverSheetStep(task);
                    generateScriptStep.GenerateExcelSheet(voCreator.SourceMap, null);
                }
            }
            catch (Exception e)
            {
                aTask.AddMessage(e.Message, EntryType.Error);
                // rethrow via task for debug purposes
                throw;
            }

            return true;
        }

        /// <summary>
        /// Asks for a destination folder, stores it as LastUsedExportPath, and starts the copy
        /// worker. The path lives only in the in-memory settings until something later calls
        /// SaveSettings.
        /// </summary>
        private void ExportVoiceOverAssets(MacroCommandDescriptor aDescriptor, List<ObjectProxy> aSelectedObjects)
        {
            var dialog = new CommonOpenFileDialog()
            {
                Title = "Choose folder for copied VO-files",
                IsFolderPicker = true,
                AddToMostRecentlyUsedList = true,
                AllowNonFileSystemItems = false,
                EnsureFileExists = true,
                EnsurePathExists = true,
                EnsureReadOnly = false,
                EnsureValidNames = true,
                Multiselect = true,
                ShowPlacesList = true
            };

            // select last export folder
            if (!string.IsNullOrEmpty(this.Settings.LastUsedExportPath))
            {
                dialog.InitialDirectory = this.Settings.LastUsedExportPath;
            }

            var result = dialog.ShowDialog();
            // Cancelling the dialog returns before any task is created, and the previous export
            // path is left unchanged.
            if (result != CommonFileDialogResult.Ok)
            {
                return;
            }

            // Only FileName is read, even though the picker allows multiple selection.
            Settings.LastUsedExportPath = dialog.FileName;

            var exportVOTask = new EnrichedAsyncTask(this, aDescriptor, aSelectedObjects)
            {
                TitleLid = "Copy VO-files",
                InfoLid = "Copy VO-files",

                BeforeAsyncAction = null,
                AsyncAction = ExportVOAssetsWorker,
                AfterAsyncAction = null,

                ShowProgressBar = true,
                ShowMessages = true,
                CloseProgressMode = CloseProgressMode.CloseValid
            };

            Session.ExecuteTaskWithProgressDialog(exportVOTask);
        }

        // Copy all Assets of the target folder Task
        private bool ExportVOAssetsWorker(AsyncTask aTask)
        {
            // The configured target folder is used first, then the project's system Assets folder.
            // If neither exists, the worker ends with success and copies nothing.
            var folder = this.Settings.TargetAssetFolder ?? Session.GetSystemFolder(SystemFolderNames.Assets);

            if (folder == null)
            {
                // no need to process an empty directory
                return true;
            }

            // flat-list all existing voice-over Assets in folder
            int assetCount = 0;
            int failCount = 0;

            var children = folder.GetChildren();
            foreach (var child in children)
            {
                // Only children whose type is Asset are copied. Each one is counted before the
                // copy is attempted, so failures stay included in the total.
                if (child.ObjectType == ObjectType.Asset)
                {
                    try
                    {
                        assetCount++;

                        var sourceFilename = (string)child["AbsoluteFilePath"];
                        // The copy keeps the source file's extension. Same-named assets overwrite
                        // each other in the target, since File.Copy is called with overwrite true.
                        var targetFilename = Settings.LastUsedExportPath + "\\" + child.GetTechnicalName() + Path.GetExtension(sourceFilename);

                        // Each target name is built from the asset's technical name, which makes
                        // the copy's name independent of the source file's name.
                        aTask.AddMessage($"Copy VO-file from \"{sourceFilename}\" to \"{targetFilename}\"", EntryType.Message);
                        File.Copy(sourceFilename, targetFilename, true);
                    }
                    catch (Exception e)
                    {
                        // A failed copy is logged twice, in the task messages and in the global
                        // log with the formatted exception, and then the loop moves on to the next
                        // asset.
                        failCount++;

                        var fail = $"Failed to export \"{child.GetTechnicalName()}\", skipped.";
                        aTask.AddMessage(fail, EntryType.Failed);
                        AddGlobalLogEntry(fail, Elravo.Utils.LogEntryType.Failed);
                        AddGlobalLogEntry(Session.FormatException(e));
                    }
                }
            }

            // For example, 10 assets with 2 failures reports "8 of 10". The worker returns true
            // even when every copy failed.
            aTask.AddMessage($"Finished export. {assetCount - failCount} of {assetCount} files were exported", EntryType.Message);

            return true;
        }

        /// <summary>
        /// Lets the user pick replacement files, remembers the directory of the first file, and
        /// passes the list to the worker through the task's UserData.
        /// </summary>
        private void UpdateFilesFromFolderCommand(MacroCommandDescriptor aDescriptor, List<ObjectProxy> aSelectedObjects)
        {
            var dialog = new CommonOpenFileDialog()
            {
                Title = "Choose files for updating existing VO-files",
                IsFolderPicker = false,
                DefaultExtension = "wav",
                AddToMostRecentlyUsedList = true,
                AllowNonFileSystemItems = false,
                EnsureFileExists = true,
                EnsurePathExists = true,
                EnsureReadOnly = false,
                EnsureValidNames = true,
                Multiselect = true,
                ShowPlacesList = true
            };

            // select last import folder
            if (!string.IsNullOrEmpty(this.Settings.LastUsedReimportPath))
            {
                dialog.InitialDirectory = this.Settings.LastUsedReimportPath;
            }

            var result = dialog.ShowDialog();
            if (result != CommonFileDialogResult.Ok)
            {
                return;
            }

            var importFiles = new List<string>(dialog.FileNames);

            if (importFiles.Count == 0)
            {
                return;
            }

            // The reimport directory is taken from the first selected file only.
            this.Settings.LastUsedReimportPath = Path.GetDirectoryName(importFiles[0]);

            var updateTask = new EnrichedAsyncTask(this, aDescriptor, aSelectedObjects)
            {
                TitleLid = "Update voice-over assets from folder",
                InfoLid = "Update voice-over assets from folder",

                BeforeAsyncAction = null,
                AsyncAction = UpdateFilesFromFolderWorker,
                AfterAsyncAction = null,

                ShowProgressBar = true,
                ShowMessages = true,
                CloseProgressMode = CloseProgressMode.CloseValid,

                UserData = importFiles
            };

            Session.ExecuteTaskWithProgressDialog(updateTask);
        }


        // Update existing Assets from selected files Task
        private bool UpdateFilesFromFolderWorker(AsyncTask aTask)
        {
            // This worker does not check the cast result. A task that is not an EnrichedAsyncTask
            // throws in the claim call, and the catch below turns that into false.
            var task = aTask as EnrichedAsyncTask;

            try
            {
                // check if the folder is managed by us. if not, ask for refactoring
                if (!task.TryToClaimObject(task.GetAssetTargetFolder()))
                {
                    return false;
                }

                // flat-list all existing voice-over Assets in folder
                var assets = Tools.GetVoiceOverAssetsInProject(task);

                // UserData is expected to hold the List<string> set by
                // UpdateFilesFromFolderCommand. Anything else ends the worker with false, after
                // the folder has already been claimed.
                var importFiles = aTask.UserData as List<string>;
                if (importFiles == null)
                {
                    return false;
                }

                var updatedAssets = new HashSet<ObjectProxy>();
                int updatedAssetsCount = 0;
                foreach (var importFile in importFiles)
                {
                    var importFileInfo = new FileInfo(importFile);
                    // Files are matched to assets by file name without extension. For example,
                    // "Intro_3.wav" looks up the key "Intro_3", and a name that is empty after
                    // stripping is skipped without a message.
                    var fileName = Path.GetFileNameWithoutExtension(importFileInfo.Name);

                    if (!string.IsNullOrEmpty(fileName))
                    {
                        if (assets.TryGetValue(fileName, out ObjectProxy asset))
                        {
                            aTask.AddMessage(string.Format("Updating \"{0}\"", fileName), EntryType.Message);
                            Session.ChangeAsset(asset, importFileInfo.FullName);
                            // The set removes duplicates but the counter does not. "A.wav" and
                            // "A.ogg" both matching asset A give a count of 2 and a set of 1, so
                            // the summary can report more updates than there are assets.
                            updatedAssets.Add(asset);
                            updatedAssetsCount++;
                        }
                        else
                        {
                            aTask.AddMessage("Found new file \"" + fileName +
                                "\" but no matching elravo:draft asset in the project. Skipped", EntryType.Failed);
                        }
                    }
                }

                aTask.AddMessage("Finished processing new files: Used " + importFiles.Count +
                    " files, Updated " + updatedAssetsCount + "/" + assets.Count + " assets",
                    EntryType.Message);

                if (Settings.ExportVoiceOverExcelSheet)
                {
                    var generateScriptStep = new GenerateVoiceOverSheetStep(task);
                    // No creation step ran here, so the object-to-asset map is rebuilt from the
                    // project. The updated set is passed along with it.
                    var assetMap = GenerateVoiceOverSoundFilesStep.RebuildObjectSourceMap(Session, aTask, Settings);
                    generateScriptStep.GenerateExcelSheet(assetMap, updatedAssets);
                }

                // wait for asset generation
                aTask.AddMessage($"Waiting for the updated Voice-Over files to be fully imported into the project folder.", EntryType.Message);
                // The wait is scaled to the number of updates counted above. Its result is not
                // checked, so "Plugin finished!" is added either way.
                WaitForAssets(updatedAssetsCount, task);

                aTask.AddMessage("Plugin finished!", EntryType.Message);
                return true;
            }
            catch (Exception e)
            {
                aTask.AddMessage(e.Message, EntryType.Error);
                // The exception message goes to the task, and the full exception goes to the
                // application logger.
                ApplicationManifest.GetLogger().DumpException(e, "Processing failed");
            }

            // Exceptions are logged here instead of being rethrown.
            return false;
        }

        #endregion
    }
}
