// Stand-in of the host (elravo:draft is not to be had here): the project file that ApiSession
// loads and writes back, project.json in the project folder. Its format is in README.md.
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Elravo.Api
{
    internal class ProjectData
    {
        public string User { get; set; }
        public Dictionary<SystemFolderNames, ulong> SystemFolders { get; set; }
        public Dictionary<string, List<string>> Features { get; set; }
        public List<PartitionData> Partitions { get; set; }
        public List<ObjectData> Objects { get; set; }
    }

    internal class PartitionData
    {
        public Guid Id { get; set; }
        public string DisplayName { get; set; }
        public string ClaimedBy { get; set; }
    }

    internal class ObjectData
    {
        public ulong Id { get; set; }
        public ObjectType Type { get; set; }
        public ulong Parent { get; set; }
        // Guid.Empty: the object lies in its parent's partition
        public Guid Partition { get; set; }
        public string Template { get; set; }
        // an object reference is written as { "Ref": id }, an empty one as { "Ref": 0 }
        public Dictionary<string, JToken> Properties { get; set; } = new Dictionary<string, JToken>();
    }
}
