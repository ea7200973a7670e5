// Stand-in of the host SDK (elravo:draft is not to be had here): plugin manifest and partition info.
namespace Elravo.Api.Data
{
    public class PluginManifest
    {
        // the plugin's folder, ending with a separator
        public string ManifestPath { get; set; }
    }

    public class PartitionInfo
    {
        public string DisplayName { get; set; }
        public bool IsClaimedByMe { get; set; }
        public string ClaimerName { get; set; }
    }
}
