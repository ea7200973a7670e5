using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Elravo.Api;
using Elravo.Api.Plugins;
using Elravo.Utils.StaticUtils;
using Elravo.VoiceOverHelper;
using Elravo.VoiceOverHelper.Shared;

namespace Elravo.VoiceOverHelper.PluginSteps
{
    /// <summary>
    /// For each dialog fragment:
    /// If no soundfile yet, create empty one with correct naming.
    /// Due to app limitations we can't add them to the project one by one in code, they have to previously added to the project by elravo.Studio itself.
    /// So we create an empty folder with all files and run the excel-link generation in a second step.
    /// </summary>
    public class GenerateVoiceOverSoundFilesStep
        : BasePluginStep
    {
        private const int cCollectionProgressValue = 5;

        public GenerateVoiceOverSoundFilesStep(EnrichedAsyncTask aTask)
            : base(aTask)
        {
            SourceMap = new Dictionary<string, ObjectProxy>();
        }

        /// <summary>
        /// the collection of source objects that will be documented
        /// </summary>
        public Dictionary<string, ObjectProxy> SourceMap { get; set; }

        /// <summary>
        /// Quiet counterpart of CollectObjects: same query and naming, but empty or digit-leading
        /// names are dropped without a message. A duplicate name still throws out of Add, since
        /// nothing catches it here.
        /// </summary>
        public static Dictionary<string, ObjectProxy> RebuildObjectSourceMap(ApiSession aSession, AsyncTask aTask, VoiceOverSettings aSettings)
        {
            Dictionary<string, ObjectProxy> rSourceMap = new Dictionary<string, ObjectProxy>();
            var startObject = aSettings.StartObjectForGenerator ?? aSession.GetSystemFolder(SystemFolderNames.AllFlowFragments);

            //select everything in case the user switches settings for either DialogueFragments or EverythingElse
            string queryText = "SELECT * FROM SELF WHERE " + Plugin.QueryTypeString();
            var resultSet = aSession.RunQuery(queryText, startObject);
            for (int i = 0; i < resultSet.Rows.Count; i++)
            {
                var dlgObj = resultSet.Rows[i];

                if (StringUtils.IsNullOrEmpty(dlgObj.GetTemplateTechnicalName()) ||
                    !dlgObj.HasProperty(aSettings.AssetReferencePropertyName))
                    continue;

                //build naming templates
                string saveNameTemplate = (dlgObj.ObjectType == ObjectType.DialogueFragment)
                    ? aSettings.VoiceOverFileNameFormatDialogueFragment : aSettings.VoiceOverFileNameFormatDefault;

                // An empty format setting falls back to "%TechnicalName%", so every object still
                // gets a name.
                string resultName = NameFromObjectBuilder.GenerateName(StringUtils.IsNullOrEmpty(saveNameTemplate) ? "%TechnicalName%" : saveNameTemplate, dlgObj);
                if (!string.IsNullOrEmpty(resultName) && !char.IsDigit(resultName, 0))
                {
                    rSourceMap.Add(resultName, dlgObj);
                }
            }
            return rSourceMap;
        }

        /// <summary>
        /// Collect DialogueFragments and HubNodes from the Db
        /// </summary>
        public bool CollectObjects()
        {
            // Reset so a second run does not add names onto the previous run's map and fail as
            // duplicates.
            SourceMap = new Dictionary<string, ObjectProxy>();
            var startObject = Settings.StartObjectForGenerator ?? Session.GetSystemFolder(SystemFolderNames.AllFlowFragments);

            //select everything in case the user switches settings for either DialogueFragments or EverythingElse
            string queryText = "SELECT * FROM SELF WHERE " + Plugin.QueryTypeString();
            var resultSet = Session.RunQuery(queryText, startObject);

            // Progress runs 0..Rows+5. Collection jumps straight to 5, then CreateVoiceOvers adds
            // one step per SourceMap entry, e.g. 40 rows with 30 kept ends at 35 of 45.
            Task.SetMaxProgress(resultSet.Rows.Count + cCollectionProgressValue);
            Task.SetProgress(0);

            // Objects without a template, or without the configured asset reference property, are
            // skipped silently rather than reported, so they never reach SourceMap and get no
            // file.
            foreach (var dlgObj in resultSet.Rows)
            {
                if (StringUtils.IsNullOrEmpty(dlgObj.GetTemplateTechnicalName()) ||
                    !dlgObj.HasProperty(Settings.AssetReferencePropertyName))
                    continue;

                //build naming templates
                string saveNameTemplate = (dlgObj.ObjectType == ObjectType.DialogueFragment)
                    ? Settings.VoiceOverFileNameFormatDialogueFragment : Settings.VoiceOverFileNameFormatDefault;

                string resultName = NameFromObjectBuilder.GenerateName(StringUtils.IsNullOrEmpty(saveNameTemplate) ? "%TechnicalName%" : saveNameTemplate, dlgObj);
                {
                    string propName = (dlgObj.ObjectType == ObjectType.DialogueFragment) ? "Destination Filename (DialogueFragment)" : "Destination Filename (All)";
                    if (string.IsNullOrEmpty(resultName))
                    {
                        Task.AddMessage(string.Format("{0} is producing an empty name", propName), EntryType.Error);
                        return false;
                    }
                    // A name starting with a digit fails the whole collection instead of skipping
                    // the object, unlike RebuildObjectSourceMap, which silently drops it.
                    if (char.IsDigit(resultName, 0))
                    {
                        Task.AddMessage(string.Format("{0} is not producing a valid name, make sure it doesn't start with a number. \"{1}\"", propName, resultName), EntryType.Error);
                        return false;
                    }

                    try
                    {
                        // Dictionary.Add throws ArgumentException on a duplicate key; catching it
                        // here turns a naming collision into an error naming both objects, and
                        // collection stops on the first clash.
                        SourceMap.Add(resultName, dlgObj);
                    }
                    catch (ArgumentException)
                    {
                        // SourceMap[resultName] is the object that claimed the name first; dlgObj
                        // is the one that collided with it.
                        string errorMsg = string.Format("Your current naming schema for \"{0}\" did not produce unique names. Object \"0x{1}({2})\" and \"0x{3}({4})\" produced the same names: \"{5}\".", dlgObj.ObjectType == ObjectType.DialogueFragment ? "DialogueFragments" : "All", SourceMap[resultName].Id.ToString("X"), SourceMap[resultName].GetTechnicalName(), dlgObj.Id.ToString("X"), dlgObj.GetTechnicalName(), resultName);
                        Task.AddMessage(errorMsg, EntryType.Error);
                        return false;
                    }
                }
            }
            Task.SetProgress(cCollectionProgressValue);
            return true;
        }

        /// <summary>
        /// Writes a wav into aTemporaryPath for each object whose asset is missing, or is a generated
        /// dummy with stale text. Objects whose imprint matches, and other assets, are only renamed
        /// or reported; assets whose imprint cannot be read are left alone.
        /// </summary>
        public bool CreateVoiceOvers(string aTemporaryPath)
        {
            int changeCount = 0;
            int unchangedCount = 0;
            int renameCount = 0;

            int progress = cCollectionProgressValue;

            foreach (var dlgKVP in SourceMap)
            {
                Task.SetProgress(progress++);
                var dlgObj = dlgKVP.Value;
                //use the names we created above as file names
                var fileName = dlgKVP.Key;
                var speakerObj = dlgObj["Speaker"] as ObjectProxy;
                var origText = dlgObj.GetText();
                var speakerName = speakerObj != null ? speakerObj.GetDisplayName() : "None";


                try
                {
                    var assetObj = dlgObj[Settings.AssetReferencePropertyName] as ObjectProxy;
                    // ObjectType.Invalid marks a reference slot with nothing behind it; that case
                    // falls through and gets a new file.
                    if (assetObj != null && assetObj.ObjectType != ObjectType.Invalid)
                    {
                        //voiceover file already exist, check the dup
                        var audioFilePath = assetObj["AbsoluteFilePath"] as string;
                        if (!string.IsNullOrEmpty(audioFilePath))
                        {
                            //validate some stuff first, prepare rename

                            string metaText;
                            bool isDummyFile;
                            // When the metadata cannot be read, the object is skipped entirely,
                            // with no new file and no count, so an unreadable existing asset is
                            // never overwritten.
                            if (WaveFileHelper.ReadElravoMetadata(audioFilePath, out metaText, out isDummyFile))
                            {
                                //check if we have the right imprint
                                if (metaText != null)
                                {
                                    bool needsRename = false;
                                    // The display and technical names are kept equal to the
                                    // generated file name; this rename happens before any skip, so
                                    // it is applied even when no file is written.
                                    if (assetObj.GetDisplayName() != fileName)
                                    {
                                        assetObj.SetDisplayName(fileName);
                                        assetObj.SetTechnicalName(fileName);
                                        needsRename = true;
                                    }

                                    // For generated dummies a text mismatch falls out of this
                                    // block and gets regenerated. For other assets a mismatch is
                                    // only warned about, since that audio is not one of these
                                    // generated dummies.
                                    if (isDummyFile)
                                    {
                                        if (origText != metaText)
                                        {
                                            Task.AddMessage(string.Format("The existing object {0} has a different voiced text than the existing attached dummy wav file. Overwritting with new dummy file", dlgObj.GetTechnicalName()), EntryType.Info);
                                        }
                                        else
                                        {
                                            if (needsRename)
                                            {
                                                Task.AddMessage(string.Format("Skipping {0}, but changing objects asset name as it does not match current naming scheme. Changed to \"{1}\".", dlgObj.GetTechnicalName(), fileName), EntryType.Info);
                                                changeCount++;
                                                renameCount++;
                                            }
                                            else
                                            {
                                                Task.AddMessage(string.Format("Skipping {0}. Sound file is up to date.", dlgObj.GetTechnicalName()), EntryType.Info);
                                                unchangedCount++;
                                            }
                                            // Matching text means the current file stays as it is.
                                            continue;
                                        }
                                    }
                                    else
                                    {
                                        if (origText != metaText)
                                        {
                                            string skipMsg = string.Format("Out-of-sync voice-over asset. Imprinted text does not match the objects(\"{0}\") text.  ", dlgObj.GetTechnicalName());
                                            if (needsRename)
                                            {
                                                skipMsg += string.Format(" Also changing objects asset name as it does not match current naming scheme. Changed to \"{0}\".", fileName);
                                                changeCount++;
                                                renameCount++;
                                            }
                                            Task.AddMessage(skipMsg, EntryType.Warning);
                                        }
                                        else
                                        {
                                            if (needsRename)
                                            {
                                                Task.AddMessage(string.Format("Skipping {0}, but changing objects asset name as it does not match current naming scheme. Changed to \"{1}\".", dlgObj.GetTechnicalName(), fileName), EntryType.Info);
                                                changeCount++;
                                                renameCount++;
                                            }
                                            else
                                            {
                                                Task.AddMessage(string.Format("Skipping {0}. Sound file is up to date.", dlgObj.GetTechnicalName()), EntryType.Info);
                                                unchangedCount++;
                                            }
                                        }
                                        continue;
                                    }
                                }
                            }
                            else
                            {
                                continue;
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // if we end up here its most likely because there does not exist a property for an "audio asset". We will allow the same reference property name on any object type.
                }

                // Counts every file written below; renames counted above are also in changeCount,
                // so changeCount can exceed the files written.
                changeCount++;

                // The file name is the SourceMap key, so uniqueness from CollectObjects keeps
                // files from overwriting each other in the temporary folder.
                var saveFilePath = string.Format(@"{0}\{1}.wav", aTemporaryPath, fileName);

                if (Settings.SelectedOutputFormat == VoiceOverSettings.OutputFormat.TextToSpeech)
                {
                    WaveFileHelper.CreateTextToSpeechFile(saveFilePath, origText, Task);
                    Task.AddMessage(string.Format("Writing TextToSpeech sample for DialogueFragment {0} {1}: \"{2}\"", dlgObj.GetTechnicalName(), speakerName, StringUtils.LimitString(origText, 64)), EntryType.Info);
                }
                else
                {
                    WaveFileHelper.CreateEmptyDummyFile(saveFilePath);
                    Task.AddMessage(string.Format("Writing empty sample for DialogueFragment {0} {1}: \"{2}\"", dlgObj.GetTechnicalName(), speakerName, StringUtils.LimitString(origText, 64)), EntryType.Info);
                }

                // The spoken text is imprinted after the audio is written, so a later run can
                // compare it with the object's text through ReadElravoMetadata.
                WaveFileHelper.WriteImprintedSpokenText(saveFilePath, origText, true);
            }
            Task.AddMessage(string.Format("Voice-over files finished. Found {0} objects; Created/updated {1} files; Updated object names {2}; unchanged {3} ", SourceMap.Count, changeCount, renameCount, unchangedCount), EntryType.Info);

            return true;
        }
    }
}
