/*
 * Builds a name-keyed lookup of the assets in the asset target folder, so files can be matched to
 * existing assets by display name.
 */
using System.Collections.Generic;
using Elravo.Api;

namespace Elravo.VoiceOverHelper.Shared
{
    public static class Tools
    {
        public static Dictionary<string,ObjectProxy> GetVoiceOverAssetsInProject(EnrichedAsyncTask aTask)
        {
            var dict = new Dictionary<string, ObjectProxy>();
            // A null task yields an empty map.
            if (aTask == null)
                return dict;

           ResultSet assetSet = aTask.Session.RunQuery("SELECT * FROM SELF WHERE ObjectType == Asset", aTask.GetAssetTargetFolder());
            foreach (ObjectProxy assetItem in assetSet.Rows)
            {
                var id = (string)assetItem["DisplayName"];
                // On a duplicate display name only the first asset is kept and a warning is
                // logged, so later ones are never matched.
                if (dict.ContainsKey(id))
                    aTask.AddMessage("Duplicated name found for asset, this will make matching sound files difficult. " + id, EntryType.Warning);
                else
                    dict.Add(id, assetItem);
            }

            return dict;
        }
    }
}
