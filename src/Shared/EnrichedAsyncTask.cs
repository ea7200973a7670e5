using System.Collections.Generic;
using Elravo.Api;
using Elravo.Api.Data;
using Elravo.Api.Plugins;
using Elravo.Utils.StaticUtils;
using System;

namespace Elravo.VoiceOverHelper.Shared
{
    /// <summary>
    /// Async task that carries the plugin, its session and settings, and remembers every partition
    /// it has claimed.
    /// </summary>
    public class EnrichedAsyncTask : AsyncTask
    {
        public Plugin Plugin { get; private set; }
        public ApiSession Session { get { return Plugin.Session; } }
        public VoiceOverSettings Settings { get { return Plugin.Settings; } }

        HashSet<Guid> mClaimedPartitions;

        public EnrichedAsyncTask(Plugin aPlugin, MacroCommandDescriptor aDescriptor, List<ObjectProxy> aSelection) : base(aDescriptor, aSelection)
        {
            Plugin = aPlugin;
            mClaimedPartitions = new HashSet<Guid>();
        }

        /// <summary>
        /// Automatically claims the all partitions of passed objects
        /// This is usually necessary in write-enabling scenarios
        /// A note about whether it succeeded will be added to the task's message log
        /// individually per partition.
        /// </summary>
        /// <returns>false if any partition failed to claim</returns>
        public bool TryToClaimObjects(IEnumerable<ObjectProxy> aObjects)
        {
            List<Guid> claimedPartitions;
            Dictionary<Guid, Exception> claimFailedPartitions;

            // Keeps one object per partition, and only for partitions this user does not already
            // hold, so each partition is claimed at most once. With three objects in partition A,
            // which is unclaimed, and one in partition B, which is already held, the claim covers
            // only one object from A.
            Dictionary<Guid, ObjectProxy> onePerPartition = new Dictionary<Guid, ObjectProxy>();
            foreach (ObjectProxy obj in aObjects)
            {
                Guid partitionId = obj.GetPartitionId();
                if (onePerPartition.ContainsKey(partitionId))
                    continue;

                PartitionInfo info = Session.GetPartitionInfo(partitionId);
                if (info.IsClaimedByMe == false)
                    onePerPartition[partitionId] = obj;
            }

            Session.ClaimPartitions(onePerPartition.Values, string.Empty, out claimedPartitions, out claimFailedPartitions);
            // Claims accumulate across calls for the whole lifetime of the task.
            mClaimedPartitions.AddRange(claimedPartitions);

            foreach (Guid claimed in claimedPartitions)
            {
                PartitionInfo info = Session.GetPartitionInfo(claimed);
                AddMessage( "Successfully claimed partition \"" + info.DisplayName + "\"" );
            }

            foreach (KeyValuePair<Guid, Exception> failed in claimFailedPartitions)
            {
                PartitionInfo info = Session.GetPartitionInfo(failed.Key);
                AddMessage("Failed to claimed partition \"" + info.DisplayName + "\". User \"" + info.ClaimerName + "\" has currently claimed it", EntryType.Error);
            }

            // Partitions already held count as success; an empty input returns true.
            return claimFailedPartitions.Count == 0;
        }

        /// <summary>
        /// Automatically claims the partition of an object
        /// This is usually necessary in write-enabling scenarios
        /// A note about whether it succeeded will be added to the task's message log
        /// individually per partition.
        /// </summary>
        /// <returns>false if any partition failed to claim</returns>
        public bool TryToClaimObject(ObjectProxy aObject)
        {
            return TryToClaimObjects(new ObjectProxy[] { aObject });
        }

        public ObjectProxy GetAssetTargetFolder()
        {
            // A configured target folder takes precedence over the system voice-over folder.
            return Settings.TargetAssetFolder != null ? Settings.TargetAssetFolder : Session.GetSystemFolder(SystemFolderNames.VoiceoverAssetsFolder);
        }
    }
}
