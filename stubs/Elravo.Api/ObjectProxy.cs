// Stand-in of the host SDK (elravo:draft is not to be had here): a handle on one object of the
// project file. Built-in property names are case-insensitive, template properties
// ("Feature.Property") are not.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Elravo.Api
{
    public enum ObjectType
    {
        Undefined,
        Invalid,
        Project,
        Folder,
        FlowFragment,
        Dialogue,
        DialogueFragment,
        Connection,
        Entity,
        Asset,
        AssetFolder,
        AssetPackage,
        Journey,
        JourneyPoint
    }

    public enum AssetCategory
    {
        Unknown,
        Audio
    }

    public class ObjectProxy
    {
        private readonly ApiSession mSession;

        internal ObjectProxy(ApiSession aSession, ObjectData aData)
        {
            mSession = aSession;
            Data = aData;
        }

        internal ObjectData Data { get; private set; }

        public ulong Id
        {
            get { return Data.Id; }
        }

        public ObjectType ObjectType
        {
            get { return Data.Type; }
        }

        public bool IsReadOnly
        {
            get { return !mSession.GetPartitionInfo(GetPartitionId()).IsClaimedByMe; }
        }

        public object this[string aName]
        {
            get
            {
                switch (aName.ToLowerInvariant())
                {
                    case "id":
                        return Id;
                    case "shortid":
                        return (uint)Id;
                    case "templatename":
                        return Data.Template;
                }

                var key = FindKey(aName);
                if (key == null)
                {
                    // "Speaker.DisplayName": a property of the referenced object
                    var dot = aName.IndexOf('.');
                    var reference = dot > 0 ? this[aName.Substring(0, dot)] as ObjectProxy : null;
                    return reference == null ? null : reference[aName.Substring(dot + 1)];
                }

                var value = Data.Properties[key];
                if (value is JObject)
                {
                    return mSession.GetObjectById((ulong)value["Ref"]);
                }
                if (key == "AssetCategory")
                {
                    return Enum.Parse(typeof(AssetCategory), (string)value);
                }
                return ((JValue)value).Value;
            }
            set
            {
                var key = FindKey(aName);
                if (key == null)
                {
                    throw new ArgumentException(string.Format("Object 0x{0:X} has no property \"{1}\"", Id, aName));
                }
                CheckWritable();

                var reference = value as ObjectProxy;
                if (reference != null || (value == null && Data.Properties[key] is JObject))
                {
                    Data.Properties[key] = new JObject { ["Ref"] = reference == null ? 0 : reference.Id };
                }
                else
                {
                    Data.Properties[key] = new JValue(value);
                }
            }
        }

        public bool HasProperty(string aName)
        {
            return FindKey(aName) != null;
        }

        public ObjectProxy GetParent()
        {
            return mSession.GetObjectById(Data.Parent);
        }

        public List<ObjectProxy> GetChildren()
        {
            return mSession.GetChildren(this);
        }

        public string GetDisplayName()
        {
            return (this["DisplayName"] as string) ?? string.Empty;
        }

        public void SetDisplayName(string aName)
        {
            this["DisplayName"] = aName;
        }

        public string GetTechnicalName()
        {
            return (this["TechnicalName"] as string) ?? string.Empty;
        }

        public void SetTechnicalName(string aName)
        {
            this["TechnicalName"] = aName;
        }

        public string GetText()
        {
            return (this["Text"] as string) ?? string.Empty;
        }

        public string GetTemplateTechnicalName()
        {
            return Data.Template;
        }

        public Guid GetPartitionId()
        {
            return Data.Partition != Guid.Empty ? Data.Partition : GetParent().GetPartitionId();
        }

        public override bool Equals(object aOther)
        {
            var other = aOther as ObjectProxy;
            return other != null && other.Id == Id;
        }

        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }

        internal void CheckWritable()
        {
            if (IsReadOnly)
            {
                throw new InvalidOperationException(string.Format("Object 0x{0:X} is read-only: its partition is not claimed by you", Id));
            }
        }

        private string FindKey(string aName)
        {
            if (Data.Properties.ContainsKey(aName))
            {
                return aName;
            }
            if (aName.Contains("."))
            {
                return null;
            }
            return Data.Properties.Keys.FirstOrDefault(aKey => string.Equals(aKey, aName, StringComparison.OrdinalIgnoreCase));
        }
    }
}
