// Stand-in of the host SDK (elravo:draft is not to be had here): a session on one project folder,
// whose project.json is loaded on open and written back by Save. The progress dialog is the
// console; there is no renderer, object picker or UI thread.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Elravo.Api.Data;
using Elravo.Api.Plugins;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Elravo.Api
{
    public enum SystemFolderNames
    {
        Flow,
        AllFlowFragments,
        Assets,
        VoiceoverAssetsFolder
    }

    public enum FlowToListTraversalType
    {
        Hierarchy
    }

    public class ResultSet
    {
        public List<ObjectProxy> Rows { get; } = new List<ObjectProxy>();
    }

    public class FlowListNode
    {
        public ObjectProxy Node { get; set; }
    }

    public class ApiSession
    {
        public const string ProjectFilename = "project.json";

        private const string cQueryPrefix = "SELECT * FROM SELF WHERE ";

        private static readonly JsonSerializerSettings sJsonSettings = new JsonSerializerSettings()
        {
            Formatting = Formatting.Indented,
            DefaultValueHandling = DefaultValueHandling.Ignore,
            Converters = { new StringEnumConverter() }
        };

        private readonly string mFolder;
        private readonly ProjectData mProject;

        public ApiSession(string aProjectFolder)
        {
            mFolder = Path.GetFullPath(aProjectFolder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            mProject = JsonConvert.DeserializeObject<ProjectData>(File.ReadAllText(mFolder + ProjectFilename), sJsonSettings);
            // the host keeps its per-user session files there
            Directory.CreateDirectory(mFolder + "Sessions");
        }

        public void Save()
        {
            File.WriteAllText(mFolder + ProjectFilename, JsonConvert.SerializeObject(mProject, sJsonSettings));
        }

        public string GetProjectFolderPath()
        {
            return mFolder;
        }

        public ObjectProxy GetProjectRoot()
        {
            return new ObjectProxy(this, mProject.Objects.First(aObject => aObject.Parent == 0));
        }

        public ObjectProxy GetSystemFolder(SystemFolderNames aName)
        {
            ulong id;
            return mProject.SystemFolders.TryGetValue(aName, out id) ? GetObjectById(id) : null;
        }

        public ObjectProxy GetObjectById(ulong aId)
        {
            var data = mProject.Objects.FirstOrDefault(aObject => aObject.Id == aId);
            return (aId == 0 || data == null) ? null : new ObjectProxy(this, data);
        }

        private ulong NextId()
        {
            return mProject.Objects.Max(aObject => aObject.Id) + 1;
        }

        private PartitionData FindPartition(Guid aId)
        {
            return mProject.Partitions.First(aPartition => aPartition.Id == aId);
        }

        internal List<ObjectProxy> GetChildren(ObjectProxy aParent)
        {
            return mProject.Objects.Where(aObject => aObject.Parent == aParent.Id).Select(aObject => new ObjectProxy(this, aObject)).ToList();
        }

        // all objects below aStart, depth first, children in their order
        private IEnumerable<ObjectProxy> GetDescendants(ObjectProxy aStart)
        {
            foreach (var child in GetChildren(aStart))
            {
                yield return child;
                foreach (var descendant in GetDescendants(child))
                {
                    yield return descendant;
                }
            }
        }

        // "SELECT * FROM SELF WHERE a == b || c == d AND e == f" over the objects below aStart;
        // "Self" is aStart, a hex value an object id.
        public ResultSet RunQuery(string aQuery, ObjectProxy aStart)
        {
            if (!aQuery.StartsWith(cQueryPrefix))
            {
                throw new NotSupportedException("Unsupported query: " + aQuery);
            }

            var conditions = aQuery.Substring(cQueryPrefix.Length).Split(new[] { " AND " }, StringSplitOptions.None)
                .Select(aAnd => aAnd.Split(new[] { " || " }, StringSplitOptions.None)
                    .Select(aOr => aOr.Split(new[] { " == " }, StringSplitOptions.None)).ToList()).ToList();

            var result = new ResultSet();
            result.Rows.AddRange(GetDescendants(aStart).Where(aObject => conditions.All(aAny => aAny.Any(aTest => Matches(aObject, aTest, aStart)))));
            return result;
        }

        private static bool Matches(ObjectProxy aObject, string[] aTest, ObjectProxy aSelf)
        {
            if (aTest.Length != 2)
            {
                throw new NotSupportedException("Unsupported condition: " + string.Join(" == ", aTest));
            }

            var name = aTest[0].Trim();
            var expected = aTest[1].Trim();
            if (name == "ObjectType")
            {
                return aObject.ObjectType.ToString() == expected;
            }

            var value = name == "Parent" ? aObject.GetParent() : aObject[name];
            if (expected == "Self")
            {
                return aSelf.Equals(value);
            }
            if (expected.StartsWith("0x"))
            {
                var reference = value as ObjectProxy;
                return reference != null && reference.Id == Convert.ToUInt64(expected.Substring(2), 16);
            }
            return Convert.ToString(value) == expected;
        }

        public List<FlowListNode> LinearizeFlowSegment(ObjectProxy aStart, FlowToListTraversalType aTraversal, int aMaxDepth, bool aIncludeStart)
        {
            var nodes = GetDescendants(aStart).Where(aObject => aObject.ObjectType != ObjectType.Connection);
            if (aIncludeStart)
            {
                nodes = new[] { aStart }.Concat(nodes);
            }
            return nodes.Select(aObject => new FlowListNode { Node = aObject }).ToList();
        }

        public ObjectProxy ImportAsset(ObjectProxy aFolder, string aName, string aFile)
        {
            aFolder.CheckWritable();

            var targetFolder = mFolder + "Assets" + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(targetFolder);
            var target = targetFolder + Path.GetFileName(aFile);
            for (int i = 1; File.Exists(target); i++)
            {
                target = targetFolder + Path.GetFileNameWithoutExtension(aFile) + "_" + i + Path.GetExtension(aFile);
            }
            File.Copy(aFile, target);

            var isAudio = new[] { ".wav", ".mp3", ".ogg" }.Contains(Path.GetExtension(aFile).ToLowerInvariant());
            var data = new ObjectData()
            {
                Id = NextId(),
                Type = ObjectType.Asset,
                Parent = aFolder.Id
            };
            data.Properties["DisplayName"] = aName;
            data.Properties["TechnicalName"] = aName;
            data.Properties["AbsoluteFilePath"] = target;
            data.Properties["AssetCategory"] = (isAudio ? AssetCategory.Audio : AssetCategory.Unknown).ToString();
            mProject.Objects.Add(data);
            return new ObjectProxy(this, data);
        }

        public void ChangeAsset(ObjectProxy aAsset, string aFile)
        {
            aAsset.CheckWritable();
            File.Copy(aFile, (string)aAsset["AbsoluteFilePath"], true);
        }

        // The host's paste: copies (or with aCut moves) the objects under aTarget and returns the
        // pasted objects.
        public List<ObjectProxy> PasteObjects(ObjectProxy aTarget, List<ObjectProxy> aObjects, bool aCut)
        {
            aTarget.CheckWritable();
            var pasted = new List<ObjectProxy>();
            foreach (var source in aObjects)
            {
                var data = source.Data;
                if (aCut)
                {
                    source.CheckWritable();
                    mProject.Objects.Remove(data);
                }
                else
                {
                    data = JsonConvert.DeserializeObject<ObjectData>(JsonConvert.SerializeObject(data, sJsonSettings), sJsonSettings);
                    data.Id = NextId();
                }
                data.Parent = aTarget.Id;
                data.Partition = Guid.Empty;
                mProject.Objects.Add(data);
                pasted.Add(new ObjectProxy(this, data));
            }
            return pasted;
        }

        public PartitionInfo GetPartitionInfo(Guid aId)
        {
            var partition = FindPartition(aId);
            return new PartitionInfo()
            {
                DisplayName = partition.DisplayName,
                ClaimerName = partition.ClaimedBy,
                IsClaimedByMe = partition.ClaimedBy == mProject.User
            };
        }

        public void ClaimPartitions(IEnumerable<ObjectProxy> aObjects, string aComment, out List<Guid> aClaimed, out Dictionary<Guid, Exception> aFailed)
        {
            aClaimed = new List<Guid>();
            aFailed = new Dictionary<Guid, Exception>();
            foreach (var id in aObjects.Select(aObject => aObject.GetPartitionId()).Distinct())
            {
                var partition = FindPartition(id);
                if (!string.IsNullOrEmpty(partition.ClaimedBy) && partition.ClaimedBy != mProject.User)
                {
                    aFailed[id] = new InvalidOperationException("Partition \"" + partition.DisplayName + "\" is claimed by " + partition.ClaimedBy);
                }
                else
                {
                    partition.ClaimedBy = mProject.User;
                    aClaimed.Add(id);
                }
            }
        }

        public bool FeaturePresent(string aFeature)
        {
            return mProject.Features.ContainsKey(aFeature);
        }

        public List<string> GetFeaturePropertyNames(string aFeature, bool aIncludeInherited)
        {
            return mProject.Features[aFeature];
        }

        public void ExecuteTaskWithProgressDialog(AsyncTask aTask)
        {
            Console.WriteLine("== " + aTask.TitleLid);
            try
            {
                foreach (var action in new[] { aTask.BeforeAsyncAction, aTask.AsyncAction, aTask.AfterAsyncAction })
                {
                    if (action != null && !action(aTask))
                    {
                        Console.WriteLine("== " + aTask.TitleLid + ": the task returned false");
                        return;
                    }
                }
                Console.WriteLine("== " + aTask.TitleLid + ": completed");
            }
            catch (Exception e)
            {
                Console.WriteLine("== " + aTask.TitleLid + " failed: " + FormatException(e));
            }
        }

        public string FormatException(Exception aException)
        {
            return aException.ToString();
        }

        public bool? ShowDialog(Window aWindow)
        {
            return aWindow.ShowDialog();
        }

        // The host's object picker; there is none here, so nothing is ever picked.
        public bool SelectObject(out ObjectProxy aSelection, Func<ObjectProxy, bool> aFilter, bool aMultiSelect, ObjectProxy aStart, bool aShowAssets)
        {
            aSelection = null;
            return false;
        }

        // No renderer here: only checks that the file is there.
        public Brush CreateBrushFromFile(string aPath)
        {
            if (!File.Exists(aPath))
            {
                throw new FileNotFoundException("Icon not found", aPath);
            }
            return null;
        }
    }
}
