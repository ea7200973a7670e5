using Elravo.Api;
using Elravo.VoiceOverHelper.Shared;
using System;
using System.Collections.Generic;
using System.IO;

namespace Elravo.VoiceOverHelper.PluginSteps
{
    public class ImportGeneratedAssetStep : BasePluginStep
    {
        public ImportGeneratedAssetStep(EnrichedAsyncTask aTask) : base(aTask) {}

        /// <summary>
        /// Imports every .wav directly in aFolder, not subfolders. A file whose name matches an
        /// existing asset's display name replaces that asset's content; any other becomes a new
        /// asset in the target folder. Returns whatever WaitForAssets reports.
        /// </summary>
        public bool ImportAssets(string aFolder, Dictionary<string, ObjectProxy> aSourceMap)
        {
            string[] files = Directory.GetFiles(aFolder, "*.wav");

            Dictionary<string, ObjectProxy> existingAssets = Tools.GetVoiceOverAssetsInProject(Task);

            ObjectProxy targetFolder = Task.GetAssetTargetFolder();
            int assetsUpdated = 0;
            int assetsImported = 0;

            foreach (string file in files)
            {
                FileInfo fileInfo = new FileInfo(file);

                string fileName = Path.GetFileNameWithoutExtension(fileInfo.Name);
                if (string.IsNullOrEmpty(fileName))
                    continue;

                ObjectProxy existingAsset;
                // Matching goes by display name as collected by GetVoiceOverAssetsInProject; an
                // asset with a duplicated name is matched only through the first one found.
                if (existingAssets.TryGetValue(fileName, out existingAsset))
                {
                    // There is already a sound with that name, update it
                    Plugin.ExecuteInMainThread( () => {
                        Session.ChangeAsset(existingAsset, file);

                        existingAsset.SetTechnicalName(fileName);
                        existingAsset.SetDisplayName(fileName);
                    });
                    Task.AddMessage("Updating existing asset \"" + fileName + "\"");
                    ++assetsUpdated;
                }
                else
                {
                    // This is a new file, import it as asset in the asset target folder
                    Plugin.ExecuteInMainThread(() => {
                        ObjectProxy newAsset = Session.ImportAsset(targetFolder, fileName, file);
                        newAsset.SetTechnicalName(fileName);
                        newAsset.SetDisplayName(fileName);
                    });
                    Task.AddMessage("Importing new asset \"" + fileName + "\"");
                    ++assetsImported;
                }
            }

            // Re-generate the list of assets that exist in the project - this doesn't include the one(s) that were imported before
            // (this is because the import happens in the background, so it is possible that at this point the new assets haven't yet
            // made it into the project)
            existingAssets = Tools.GetVoiceOverAssetsInProject(Task);

            Task.AddMessage("Linking Voice-Over file assets to the dialogue fragments.");

            // iterate the source map and update the asset references
            if (aSourceMap != null)
            {
                // Each key is an asset name and each value the object whose asset reference is set
                // to that asset.
                foreach (var pair in aSourceMap)
                {
                    ObjectProxy objWithVoRef = pair.Value;
                    string assetName = pair.Key;
                    string objTechnicalName = objWithVoRef.GetTechnicalName();

                    // Objects without a template are skipped with a warning instead of being
                    // written to.
                    if (String.IsNullOrEmpty(objWithVoRef.GetTemplateTechnicalName()))
                    {
                        Task.AddMessage("No template found on \"" + objTechnicalName + "\"", EntryType.Warning);
                        continue;
                    }

                    try
                    {
                        if (objWithVoRef.IsReadOnly)
                        {
                            Task.AddMessage("Expected the object \"" + objTechnicalName + "\" to be writable, skipped", EntryType.Warning);
                            continue;
                        }
                        // The indexer throws when assetName is not in the refreshed list, for
                        // instance when its import has not landed yet; the catch turns that into a
                        // warning for this object only.
                        objWithVoRef[Settings.AssetReferencePropertyName] = existingAssets[assetName];
                    }
                    catch (Exception e)
                    {
                        string innerMsg = "Failed to link voice-over \"" + objTechnicalName + "\" asset to \"" + assetName + "\"";
                        Task.AddMessage(innerMsg, EntryType.Warning);

                        // also dump this in the console, we might be aborting the task anyways if claiming fails
                        Plugin.DumpException(e, innerMsg);
                    }
                }
            }

            // and finally: that's it
            Task.AddMessage("Import voice-over assets finished. Updated " + assetsUpdated + " existing assets; Imported " + assetsImported + " new assets.");

            // wait until all the assets that we just altered are also visible in the project,
            // if we don't wait, the task will mark all changed objects as dirty
            Task.AddMessage("Waiting for the file import to finish in the background");

            // Waits for as many assets as were updated plus imported here; a file that was skipped
            // adds nothing to this count.
            return Plugin.WaitForAssets(assetsImported + assetsUpdated, Task);
        }
    }
}
