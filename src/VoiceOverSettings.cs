/*
 * Holds the voice-over helper's settings for a WPF view: every setter raises PropertyChanged, and
 * validation runs through IDataErrorInfo. The asset folder is stored as an id, while the folder
 * proxy and its display name are excluded from JSON. Assigning Session looks up the proxy from
 * that id, so the id must already be set when Session is assigned. The string indexer checks one
 * property per call and records or clears that property's message in an error map. Error joins the
 * recorded messages, and HasNoErrors reads Error.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Elravo.Api;
using Elravo.Utils.StaticUtils;
using Elravo.VoiceOverHelper.Shared;
using Newtonsoft.Json;

namespace Elravo.VoiceOverHelper
{
    public class VoiceOverSettings : INotifyPropertyChanged, IDataErrorInfo
    {
        // values of SelectedOutputFormat; 0 is the silent placeholder file
        public static class OutputFormat
        {
            public const int TextToSpeech = 1;
        }

        private int mSelectedOutputFormat;
        private string mVoiceOverFileNameFormatDefault;
        private string mAssetReferencePropertyName;
        private string mVoiceOverFileNameFormatDialogueFragment;
        private bool mAutoplayReferencedAssetsInJourneys;

        private ApiSession mSession;

        private int mPreviousColumnMode;

        // this should not be serialized
        private ObjectProxy mTargetAssetFolder;
        /// <summary>
        /// The folder's persisted id; 0 stands for no folder chosen.
        /// </summary>
        private ulong mTargetAssetFolderId;
        private string mVoiceOverSheetOutputPath;
        private string mLastError;
        private int mVoiceOverSheetTraversal;
        private bool mExportVoiceOverExcelSheet = true;


        /// <summary>
        /// Keyed by property name, this holds only properties whose last indexer check failed, so a
        /// message stays until that same property is checked again.
        /// </summary>
        private readonly Dictionary<string, string> mErrors = new Dictionary<string, string>();


        /// <summary>
        /// Replaces the folder proxy with the object that Session returns for the current id;
        /// mSession must be non-null here because it is dereferenced.
        /// </summary>
        private void Setup()
        {
            mTargetAssetFolder = Session.GetObjectById(TargetAssetFolderId);
        }

        [JsonIgnore]
        public ApiSession Session
        {
            get { return mSession; }
            // Each assignment runs Setup again, so the folder proxy is always rebuilt from the
            // current id.
            set
            {
                mSession = value;
                Setup();
            }
        }

        public int SelectedOutputFormat
        {
            get { return mSelectedOutputFormat; }
            set { mSelectedOutputFormat = value; RaisePropertyChanged("SelectedOutputFormat"); }
        }

        public string AssetReferencePropertyName
        {
            get { return mAssetReferencePropertyName; }
            set { mAssetReferencePropertyName = value; RaisePropertyChanged("AssetReferencePropertyName"); }
        }

        public string VoiceOverFileNameFormatDefault
        {
            get { return mVoiceOverFileNameFormatDefault; }
            set { mVoiceOverFileNameFormatDefault = value; RaisePropertyChanged("VoiceOverFileNameFormatDefault"); }
        }

        public string VoiceOverFileNameFormatDialogueFragment
        {
            get { return mVoiceOverFileNameFormatDialogueFragment; }
            set { mVoiceOverFileNameFormatDialogueFragment = value; RaisePropertyChanged("VoiceOverFileNameFormatDialogueFragment"); }
        }

        public bool AutoplayReferencedAssetsInJourneys
        {
            get { return mAutoplayReferencedAssetsInJourneys; }
            set { mAutoplayReferencedAssetsInJourneys = value; RaisePropertyChanged("AutoplayReferencedAssetsInJourneys"); }
        }

        public bool ExportVoiceOverExcelSheet
        {
            get { return mExportVoiceOverExcelSheet; }
            set { mExportVoiceOverExcelSheet = value; RaisePropertyChanged("ExportVoiceOverExcelSheet"); }
        }

        public int PreviousColumnMode
        {
            get { return mPreviousColumnMode; }
            set { mPreviousColumnMode = value; RaisePropertyChanged("PreviousColumnMode");}
        }

        [JsonIgnore]
        public ObjectProxy TargetAssetFolder
        {
            get { return mTargetAssetFolder; }
            set
            {
                mTargetAssetFolder = value;
                // Keeps the persisted id in step with the proxy, and a null folder resets the id
                // to 0; setting TargetAssetFolderId directly does not change the proxy until
                // Session is assigned again.
                TargetAssetFolderId = mTargetAssetFolder == null ? 0 : value.Id;
                RaisePropertyChanged("TargetAssetFolder");
                // The name is derived from the folder, so bound views are told to refresh it too.
                RaisePropertyChanged("TargetAssetFolderName");
            }
        }

        public ulong TargetAssetFolderId
        {
            get { return mTargetAssetFolderId; }
            set
            {
                mTargetAssetFolderId = value;
                RaisePropertyChanged("TargetAssetFolderId");
            }
        }

        [JsonIgnore]
        public string TargetAssetFolderName
        {
            // Builds the label from the folder's display name, adding the technical name in
            // parentheses after two spaces when there is one, e.g. "Intro" and "VO_Intro" give
            // "Intro  (VO_Intro)"; with no folder it returns an empty string.
            get
            {
                if (TargetAssetFolder != null)
                {
                    string nameText = TargetAssetFolder.GetDisplayName();
                    string technicalNameText = TargetAssetFolder.GetTechnicalName();
                    if (!string.IsNullOrEmpty(technicalNameText))
                        nameText += "  (" + technicalNameText + ")";

                    return nameText;
                }
                return string.Empty;
            }
        }

        public string VoiceOverSheetOutputPath
        {
            get { return mVoiceOverSheetOutputPath; }
            set { mVoiceOverSheetOutputPath = value; RaisePropertyChanged("VoiceOverSheetOutputPath"); }
        }

        public int VoiceOverSheetTraversal
        {
            get { return mVoiceOverSheetTraversal; }
            set { mVoiceOverSheetTraversal = value; RaisePropertyChanged("VoiceOverSheetTraversal"); }
        }
        
        [JsonIgnore]
        public ObjectProxy StartObjectForGenerator { get; set; }

        /// <summary>
        /// Reflects only properties that have been checked through the indexer, because unchecked
        /// properties never enter the error map.
        /// </summary>
        public bool HasNoErrors
        {
            get { return string.IsNullOrEmpty(Error); }
        }

        public string LastUsedReimportPath { get; set; }

        public string LastUsedExportPath { get; set; }



        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Called by every public setter; when no handler is attached, nothing happens.
        /// </summary>
        protected void RaisePropertyChanged(string aName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(aName));
        }

        public string this[string aColumnName]
        {
            get
            {
                // Reset on every call, so a column name with no rule below returns empty and has
                // any stale entry removed from the error map.
                mLastError = string.Empty;
                

                // Checking the voice over patterns
                if (aColumnName == "VoiceOverFileNameFormatDefault" || aColumnName == "VoiceOverFileNameFormatDialogueFragment")
                {
                    string nameToCheck = aColumnName == "VoiceOverFileNameFormatDefault" ? VoiceOverFileNameFormatDefault : VoiceOverFileNameFormatDialogueFragment;

                    // Format tags are written between a pair of %, so a valid pattern has a
                    // nonzero, even count; e.g. a pattern with four % holds two tags and passes on
                    // to the keyword check.
                    int percentCount = nameToCheck.CountSubstrings("%");
                    if (string.IsNullOrEmpty(nameToCheck))
                    {
                        mLastError = "Invalid format. Cannot be empty.";
                    } else if (percentCount == 0)
                    {
                        mLastError = "Invalid format. Name without format tag will be the same over all generated files.";
                    }else if(percentCount%2 != 0)
                    {
                        mLastError = "Invalid format. Missing %.";
                    }else
                    {
                        // Returns the first tag name the builder does not recognise, or an empty
                        // value when every tag is known.
                        string firstWrongParameter = NameFromObjectBuilder.FirstInvalidKeyword(nameToCheck);
                        if (!string.IsNullOrEmpty(firstWrongParameter))
                            mLastError = String.Format("Invalid format. Format tag \"%{0}%\" is unknown.", firstWrongParameter);
                    }
                }

                // The rules run in order: not empty, no spaces, a dot that is neither first nor
                // last, no leading digit, and only then a lookup against the live Session; the
                // first failing rule sets the message.
                if(aColumnName == "AssetReferencePropertyName")
                {
                    if (string.IsNullOrEmpty(AssetReferencePropertyName))
                    {
                        mLastError = "Invalid property name. Cannot be empty.";
                    }
                    else if (AssetReferencePropertyName.Contains(" "))
                    {
                        mLastError = "Invalid property name. Cannot contain spaces";
                    }
                    else if(!AssetReferencePropertyName.Contains(".") ||AssetReferencePropertyName.StartsWith(".") || AssetReferencePropertyName.EndsWith("."))
                    {
                        mLastError = "Invalid property name. Must be in the form of <FeatureName>.<PropertyName>.";
                    }
                    else if(Char.IsDigit(AssetReferencePropertyName,0))
                    {
                        mLastError = "Invalid property name. Cannot start with a number.";
                    }
                    else
                    {
                        // E.g. "Voice.Asset" splits into feature "Voice" and property "Asset"; the
                        // Session lookups run only when the split gives exactly two parts.
                        string[] check = AssetReferencePropertyName.Split('.');
                        if(check.Length == 2)
                        {
                            if(!Session.FeaturePresent(check[0]))
                            {
                                mLastError = string.Format("Feature \"{0}\" was not found. Names are case-sensitive.", check[0]);
                            }
                            else if(!Session.GetFeaturePropertyNames(check[0],false).Contains(check[1]))
                            {
                                mLastError = string.Format("Property \"{0}\" was not found in feature \"{1}\".", check[1], check[0]);
                            }
                        }
                    }
                }

                // The FileInfo constructor throws for a null, empty or malformed path, which is
                // reported as an invalid name; the extension test ignores case, so "vo.XLSX"
                // passes.
                if(aColumnName == "VoiceOverSheetOutputPath")
                {
                    try
                    {
                        FileInfo fileInfo = new FileInfo(VoiceOverSheetOutputPath);
                        if(!string.Equals(fileInfo.Extension, ".xlsx", StringComparison.OrdinalIgnoreCase))
                        {
                            mLastError = "Invalid file name. Wrong extension";
                        }

                    }
                    catch (Exception)
                    {
                        mLastError = "Invalid file name.";
                    }
                }


                
                // Applies this call's result to the shared map: a pass clears the property's entry
                // and a failure overwrites it.
                if (string.IsNullOrEmpty(mLastError))
                {
                    mErrors.Remove(aColumnName);
                }
                else
                {
                    mErrors[aColumnName] = mLastError;
                }

                // The map may have changed, so bindings to HasNoErrors are told to re-read it.
                RaisePropertyChanged("HasNoErrors");
                 
                return mLastError;
            }
        }

        public string Error
        {
            // Messages are joined with ", "; with no failed properties this is empty, which makes
            // HasNoErrors true.
            get { return String.Join(", ", mErrors.Values.ToArray()); }
        }
    }
}
