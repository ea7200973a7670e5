/*
 * Builds a voice-over workbook. The flow from a start object is linearized, and each node with an
 * asset reference becomes a row with file name, speaker, text, a dropdown status, its hex id and
 * links to the nodes leading into it. Before the output file is overwritten, earlier rows that
 * carry a status are read back by id. A line kept from before keeps its file name and speaker, but
 * its status is checked again against the text imprinted in its wave file. Status counts gathered
 * per speaker name while rows are written feed the report sheet built from aSourceMap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Elravo.Api;
using System.IO;
using Elravo.Utils.StaticUtils;   
using ClosedXML.Excel;
using Elravo.Utils.Data;
using Elravo.VoiceOverHelper.Shared;
using System.Globalization;

namespace Elravo.VoiceOverHelper.PluginSteps
{
    /// <summary>
    /// Apart from the constructor, only GenerateExcelSheet is public; every other member is a
    /// helper reached from it.
    /// </summary>
    public class GenerateVoiceOverSheetStep
        : BasePluginStep
    {
        /// <summary>
        /// The three labels are written into the Status column, the dropdown source sheet, the
        /// conditional formats and the report headers. An earlier sheet's Status cell is also
        /// compared against NeedsRecordingLabel, so renaming a label changes how existing sheets
        /// are read back.
        /// </summary>
        private const string NeedsRecordingLabel = "Needs recording";
        private const string OutOfSyncLabel = "Out-of-sync";
        private const string FinalLabel = "Final";

        public GenerateVoiceOverSheetStep(EnrichedAsyncTask aTask)
            : base(aTask)
        {
        }

        #region Recursive HashSet/List
        /// <summary>
        /// Collects into aCurrentList the supported-type nodes that lead into aObject through
        /// connections, walking back through nodes of other types until supported ones are found.
        /// aTouched is shared across the recursion, so each source is looked at once even in a
        /// cyclic graph, and a node reached by two paths is listed once.
        /// </summary>
        private void GetResolvedParents(ObjectProxy aObject, List<ObjectProxy> aCurrentList, HashSet<ObjectProxy> aTouched)
        {
            // Selects connections that end at aObject; the id is written in hex, e.g. id 4096
            // gives Target == 0x1000.
            string query = string.Format("SELECT * FROM SELF WHERE ObjectType == Connection AND Target == 0x{0:X} AND Parent == Self", aObject.Id);

            // The query is run against aObject's parent, and Parent == Self limits it to
            // connections held directly under that object.
            ResultSet qr = Session.RunQuery(query, aObject.GetParent());
            HashSet<ObjectProxy> candidateSet = new HashSet<ObjectProxy>();

            foreach (var connection in qr.Rows)
            {
                var source = connection["Source"] as ObjectProxy;
                // A source already in aTouched was handled by this or an earlier call, so skipping
                // it is what stops the recursion from looping.
                if (source != null && !candidateSet.Contains(source) && !aTouched.Contains(source))
                {
                    aTouched.Add(source); //no need to check again is ist was already tested. thats the problem we are fixing BUT we can't stop there
                    // A supported source ends the walk on this path; a source of any other type is
                    // passed through, and its own incoming connections are searched instead.
                    if (Plugin.IsSupportedType(source.ObjectType))
                    {
                        candidateSet.Add(source);
                    }
                    else
                    //we need to evaluate it. Danger of reinfinite loop => we use the aTouched list.
                    {
                        GetResolvedParents(source, aCurrentList, aTouched);
                    }
                }
            }

            // This runs after the recursive calls have inserted their finds, so inserting at index
            // 0 puts this level's direct predecessors ahead of those found further back; order
            // within one level follows the HashSet.
            aCurrentList.InsertRange(0, candidateSet);
        }
        #endregion
        /// <summary>
        /// One data row of the earlier workbook, columns A to E: file name, speaker or display
        /// name, text, status and hex id.
        /// </summary>
        private class LocalizationRowEntry
        {
            public string SampleFile { get; set; }
            public string Header { get; set; }
            public string Text { get; set; }
            public string Final { get; set; }
            public string Id { get; set; }

            /// <summary>
            /// Expects the form the sheet writes, "0x" plus hex, so "0xFF" becomes 255; a shorter
            /// or non-hex id throws here, inside the caller's try.
            /// </summary>
            public ulong ObjectId {  get { return ulong.Parse(Id.Substring(2), NumberStyles.HexNumber); } } // Remove 0x, parse from hex
        }
        /// <summary>
        /// Reads the workbook at the output path, if one exists, into aLockState keyed by object
        /// id, taking only rows whose Status cell in column D is filled. It must run before the new
        /// workbook is saved over the same path. Rows read before a failure stay in the dictionary.
        /// </summary>
        private void ExtractFinalColumnFromExisting(Dictionary<ulong, LocalizationRowEntry> aLockState)
        {
            FileInfo fi = new FileInfo(Settings.VoiceOverSheetOutputPath);
            if (fi.Exists)
            {
                try
                {
                    ChunkedMemoryStream stream = FileUtils.ReadFileIntoMemoryStream(Settings.VoiceOverSheetOutputPath);
                    using (var wb = new XLWorkbook(stream))
                    {
                        IXLWorksheet dataWorksheet = wb.Worksheet(1);
                        // Row 1 holds the headers; data is read from row 2 up to, but not
                        // including, RowCount().
                        for (int row = 2; row < dataWorksheet.RowCount(); row++)
                        {
                            // A row without a status is not carried over, so its node later gets a
                            // freshly built row as if it were new.
                            if (!dataWorksheet.Cell(row, 4).IsEmpty())
                            {
                                string sampleFile = dataWorksheet.Cell(row, 1).GetString();
                                string header = dataWorksheet.Cell(row, 2).GetString();
                                string text = dataWorksheet.Cell(row, 3).GetString();
                                // Column E holds the id that ObjectId parses; the column order
                                // matches the header row written in GenerateExcelSheet.
                                string id = dataWorksheet.Cell(row, 5).GetString();
                                string final = dataWorksheet.Cell(row, 4).GetString();
                                LocalizationRowEntry entry = new LocalizationRowEntry { Final = final, Header = header, Id = id, SampleFile = sampleFile, Text = text };
                                try
                                {
                                    // Of several rows with the same id, the first one read is the
                                    // one kept.
                                    aLockState.Add(entry.ObjectId, entry);
                                }
                                catch (Exception)
                                {
                                    // a repeated or malformed id skips only this row
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    //file damaged, noting to do, we are treating it as an old file anyway
                }
            }
        }

        /// <summary>
        /// Per-speaker counters keyed by the three labels. Seeding them at zero lets callers
        /// increment with map[label] + 1 and lets the report read all three without a missing key.
        /// </summary>
        private class SampleStatus : Dictionary<string, int>
        {
            public SampleStatus()
            {
                this[NeedsRecordingLabel] = 0;
                this[OutOfSyncLabel] = 0;
                this[FinalLabel] = 0;
            }
        }

        /// <summary>
        /// One report row per speaker, summed over aSourceMap: word count, audio length in
        /// milliseconds and number of objects.
        /// </summary>
        private class ReportData
        {
            public string Speaker { get; set; }
            public int WordCount { get; set; }
            public double Duration { get; set; }
            public int ObjectCount { get; set; }
        }

        /// <summary>
        /// Groups aSourceMap by speaker object id and returns the rows sorted by speaker name. Two
        /// speakers sharing a display name stay separate rows here, while the status map in
        /// GenerateExcelSheet is keyed by name.
        /// </summary>
        private List<ReportData> GenerateReport(Dictionary<string, ObjectProxy> aSourceMap)
        {
            Dictionary<ulong, ReportData> report = new Dictionary<ulong, ReportData>();
            foreach (var source in aSourceMap)
            {
                // Id 0 with the name "Unknown" is the bucket for sources with no Speaker property,
                // or whose Speaker value holds no object.
                ulong speakerId = 0;
                string speaker = "Unknown";
                if (source.Value.HasProperty("Speaker"))
                {
                    var speakerRef = source.Value["Speaker"] as ObjectProxy;
                    if (speakerRef != null)
                    {
                        speakerId = speakerRef.Id;
                        speaker = speakerRef.GetDisplayName();
                    }
                }

                ReportData currentRow;
                if (!report.TryGetValue(speakerId, out currentRow))
                {
                    currentRow = new ReportData { Speaker = speaker };
                    report[speakerId] = currentRow;
                }

                // Audio length is only added when the reference holds an object of a defined type.
                var audioRef = source.Value[Settings.AssetReferencePropertyName] as ObjectProxy;
                if (audioRef != null && audioRef.ObjectType != ObjectType.Undefined)
                {
                    var file = audioRef["AbsoluteFilePath"] as string;
                    try
                    {
                        // The whole file is read for two header fields: bytes 28-31 of a standard
                        // WAV header hold the byte rate, and times 8 that gives bits per second. A
                        // missing file, short buffer or zero rate lands in the catch, which logs
                        // an error and adds no duration.
                        byte[] buffer = File.ReadAllBytes(file);
                        int bitrate = BitConverter.ToInt32(buffer, 28) * 8;
                        if (bitrate == 0)
                            throw new Exception("bitrate 0");
                        // Length in milliseconds is the bit count of the data chunk (its size is in
                        // bytes 40-43) divided by the bit rate, e.g. 1,411,200 bytes at 1,411,200
                        // bit/s gives 8000 ms. The imprint tag follows the data and is not counted.
                        currentRow.Duration += ((double)BitConverter.ToInt32(buffer, 40) * 8) / (bitrate) * 1000.0;
                    }
                    catch (Exception)
                    {
                        Task.AddMessage($"Could not read audio file length for \"{source.Value.GetTechnicalName()}\" Asset: \"{audioRef.GetTechnicalName()}\"", EntryType.Error);
                    }

                }

                var text = source.Value.GetText();
                // Words are runs between spaces, CR and LF with empty entries dropped, so "Hello
                // world\r\n" counts 2; tabs do not split words.
                currentRow.WordCount += text.Split(new char[] { ' ', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Length;
                // The object is counted whether or not its audio length could be read.
                currentRow.ObjectCount += 1;
            }

            return report.Values.OrderBy(a => a.Speaker).ToList();
        }

        /// <summary>
        /// Writes the whole workbook and saves it over Settings.VoiceOverSheetOutputPath.
        /// aFinalAssets marks the assets counted as Final for rows that are new or were "Needs
        /// recording" before, and their wave files get the node's text imprinted. Rows are written
        /// in flow order, incoming-node links are filled once all rows exist, and the report comes
        /// last so it can read the status counts collected along the way.
        /// </summary>
        public void GenerateExcelSheet(Dictionary<string, ObjectProxy> aSourceMap, HashSet<ObjectProxy> aFinalAssets = null)
        {
            // Without a configured start object, the whole Flow system folder is linearized.
            ObjectProxy startObject = Settings.StartObjectForGenerator ?? 
                Session.GetSystemFolder(SystemFolderNames.Flow);
            List<FlowListNode> flowNodes = Session.LinearizeFlowSegment(startObject, (FlowToListTraversalType)Settings.VoiceOverSheetTraversal, 0, true);

            Task.AddMessage("Creating voice over summary sheet.", EntryType.Jump);
            // Maps each node that got a row to its row number, so the previous-line columns can
            // link to it.
            Dictionary<ObjectProxy, int> resultTable = new Dictionary<ObjectProxy, int>();


            // Earlier rows that carry a status, keyed by object id; looked up per node to decide
            // whether its row is carried over.
            Dictionary<ulong, LocalizationRowEntry> localizationLockState = new Dictionary<ulong, LocalizationRowEntry>();
            //need to export that before overwriting the file.
            ExtractFinalColumnFromExisting(localizationLockState);

            using (var wb = new XLWorkbook())
            {
                IXLRange statusValidationRange;
                // Holds the three labels in A1:A3, which serve as the list source for the Status
                // dropdown on the text sheet.
                var sheet3 = wb.Worksheets.Add("Data Final Column", 3);
                {

                    sheet3.Cell(1, 1).Value = NeedsRecordingLabel;
                    sheet3.Cell(2, 1).Value = OutOfSyncLabel;
                    sheet3.Cell(3, 1).Value = FinalLabel;
                    statusValidationRange = wb.Worksheet(3).Range(wb.Worksheet(3).Cell(1, 1).Address, wb.Worksheet(3).Cell(3, 1).Address);
                }

                // Progress first counts only flow nodes; the maximum is raised once the report
                // size is known.
                int MaxCount = flowNodes.Count();
                Task.SetMaxProgress(MaxCount);
                int n = 0;
                //enumerating all speaker sampleStatus to create the report later on
                Dictionary<string, SampleStatus> speakerSampleStatusMap = new Dictionary<string, SampleStatus>();
                // Seeded so the report always finds the "Unknown" bucket, which collects nodes
                // with no Speaker property or no speaker object.
                speakerSampleStatusMap["Unknown"] = new SampleStatus();

                // Columns A to F hold file name, speaker, text, status, id and the first
                // previous-line column; previous-line columns further right copy column F's width.
                var sheet1 = wb.Worksheets.Add("VO-Texts", 1);
                {
                    sheet1.Column(1).Width = 40;
                    sheet1.Column(2).Width = 20;
                    sheet1.Column(3).Width = 80;
                    sheet1.Column(4).Width = 12;
                    sheet1.Column(5).Width = 17;
                    sheet1.Column(6).Width = 12;
                    sheet1.Cell("A1").Value = "File Name";
                    sheet1.Cell("A1").Style.Border.BottomBorder = XLBorderStyleValues.Thin;
                    sheet1.Cell("A1").Style.Font.Bold = true;
                    sheet1.Cell("B1").Value = "Speaker/DisplayName";
                    sheet1.Cell("B1").Style.Border.BottomBorder = XLBorderStyleValues.Thin;
                    sheet1.Cell("B1").Style.Font.Bold = true;
                    sheet1.Cell("C1").Value = "Text";
                    sheet1.Cell("C1").Style.Border.BottomBorder = XLBorderStyleValues.Thin;
                    sheet1.Cell("C1").Style.Font.Bold = true;
                    sheet1.Cell("D1").Value = "Status";
                    sheet1.Cell("D1").Style.Border.BottomBorder = XLBorderStyleValues.Thin;
                    sheet1.Cell("D1").Style.Font.Bold = true;
                    sheet1.Cell("E1").Value = "ID";
                    sheet1.Cell("E1").Style.Border.BottomBorder = XLBorderStyleValues.Thin;
                    sheet1.Cell("E1").Style.Font.Bold = true;
                    sheet1.Cell("F1").Value = "Previous line(s)";
                    sheet1.Cell("F1").Style.Border.BottomBorder = XLBorderStyleValues.Thin;
                    sheet1.Cell("F1").Style.Font.Bold = true;
                    
                    Task.SetProgress(0);
                    // currentRow only advances when a row is written, so skipped nodes leave no
                    // gaps.
                    int currentRow = 2;
                    ObjectProxy previousObject = null;
                    // Row number mapped to that row's incoming nodes; written out after the loop,
                    // once resultTable knows every row.
                    Dictionary<int, List<ObjectProxy>> resolvedList = new Dictionary<int, List<ObjectProxy>>();
                    foreach (var entry in flowNodes)
                    {
                        // n counts every flow node, skipped ones included, and keeps counting
                        // through the report loop.
                        Task.SetProgress(n++);
                        try
                        {
                            // A node without the asset property, or whose value holds no object,
                            // gets no row.
                            if (!entry.Node.HasProperty(Settings.AssetReferencePropertyName))
                                continue;
                            var asset = entry.Node[Settings.AssetReferencePropertyName] as ObjectProxy;
                            if (asset != null)
                            {
                                var assetName = asset.GetDisplayName();
                                // An earlier row for this node is carried over unless its status
                                // was "Needs recording"; such rows and new nodes take the else
                                // branch and are built afresh.
                                var preImportedSampleStatus = localizationLockState.TryGetValue(entry.Node.Id, out var localizedSampleData);
                                if (preImportedSampleStatus && localizedSampleData.Final != NeedsRecordingLabel)
                                {
                                    sheet1.Cell(currentRow, 1).Value = localizedSampleData.SampleFile;
                                    sheet1.Cell(currentRow, 2).Value = localizedSampleData.Header;
                                    // Only the text is taken from the current node; file name,
                                    // speaker and id keep what the earlier sheet held.
                                    sheet1.Cell(currentRow, 3).Value = (string)entry.Node["Text"];
                                    sheet1.Cell(currentRow, 5).Value = localizedSampleData.Id;

                                    sheet1.Cell(currentRow, 4).SetDataValidation().List(statusValidationRange);
                                    sheet1.Cell(currentRow, 4).SetDataValidation().IgnoreBlanks = true;
                                    sheet1.Cell(currentRow, 4).SetDataValidation().InCellDropdown = true;

                                    var normalizedReferenceText = StringUtils.NormalizeNewLines((string)entry.Node["Text"], true);
                                    var assetFilePath = asset["AbsoluteFilePath"] as string;
                                    bool isDummyFile;
                                    string assetReferenceText;
                                    string sampleStatus;
                                    // The status read from the earlier sheet is not reused here.
                                    // It is recomputed by comparing the text stored in the wave
                                    // file with the node's text, both with newlines normalized.
                                    if (WaveFileHelper.ReadElravoMetadata(assetFilePath, out assetReferenceText, out isDummyFile))
                                    {
                                        // E.g. a line edited since it was recorded no longer
                                        // matches the imprinted text and shows Out-of-sync.
                                        sampleStatus = (StringUtils.NormalizeNewLines(assetReferenceText, true) != normalizedReferenceText) ? OutOfSyncLabel : FinalLabel;
                                    }
                                    else
                                    {
                                        // existing wave file, that is unknown to us. We assume it to be good. (the user may start the 'imprint' plugin step to store the current lines) 
                                        WaveFileHelper.WriteImprintedSpokenText(assetFilePath, entry.Node["Text"] as string, false);
                                        sampleStatus = FinalLabel;
                                    }
                                    sheet1.Cell(currentRow, 4).Value = sampleStatus;

                                    // Each status cell gets one fill per label, so a value changed
                                    // through the dropdown recolours itself.
                                    sheet1.Cell(currentRow, 4).AddConditionalFormat().WhenEquals(FinalLabel).Fill.SetBackgroundColor(XLColor.LightGreen);
                                    sheet1.Cell(currentRow, 4).AddConditionalFormat().WhenEquals(NeedsRecordingLabel).Fill.SetBackgroundColor(XLColor.Rose);
                                    sheet1.Cell(currentRow, 4).AddConditionalFormat().WhenEquals(OutOfSyncLabel).Fill.SetBackgroundColor(XLColor.Orange);

                                    // The status is counted under the speaker name from the
                                    // previous sheet, which must match the report's display name
                                    // for the count to appear; a node without a Speaker property
                                    // counts under "Unknown" as in the report.
                                    var currentSampleStatusMap = CurrentSpeakerSampleStatus(string.IsNullOrEmpty(localizedSampleData.Header) || !entry.Node.HasProperty("Speaker") ? "Unknown" : localizedSampleData.Header, speakerSampleStatusMap);
                                    currentSampleStatusMap[sampleStatus] = currentSampleStatusMap[sampleStatus] + 1;
                                }
                                else
                                {
                                    // A freshly built row takes the asset's display name as its
                                    // file name.
                                    sheet1.Cell(currentRow, 1).Value = assetName;
                                    string name;
                                    string speakerKeyName;
                                    if (entry.Node.HasProperty("Speaker"))
                                    {
                                        var speaker = entry.Node["Speaker"] as ObjectProxy;
                                        // A Speaker property that holds no object leaves column B
                                        // empty and counts the status under "Unknown".
                                        if (speaker != null)
                                        {
                                            name = (string)speaker["DisplayName"]; //we leave this plain for the index column
                                            speakerKeyName = name;
                                        }
                                        else
                                        {
                                            name = "";
                                            speakerKeyName = "Unknown";
                                        }
                                    }
                                    else
                                    {
                                        // Without a Speaker property the node's own display name
                                        // is shown, and the status is counted under "Unknown" as in
                                        // the report.
                                        name = (string)entry.Node["DisplayName"];
                                        speakerKeyName = "Unknown";
                                    }
                                    sheet1.Cell(currentRow, 2).Value = name;
                                    sheet1.Cell(currentRow, 3).Value = entry.Node["Text"];
                                    sheet1.Cell(currentRow, 3).Style.Alignment.WrapText = true;

                                    //Add data validation from a range in the same workbook

                                    sheet1.Cell(currentRow, 4).SetDataValidation().List(statusValidationRange);
                                    sheet1.Cell(currentRow, 4).SetDataValidation().IgnoreBlanks = true;
                                    sheet1.Cell(currentRow, 4).SetDataValidation().InCellDropdown = true;


                                    string status = string.Empty;
                                    // userimported file will not have the required metadata, we need to write it out now. 'updateExisting' being false, to not mess with perceived artist imports
                                    if (aFinalAssets != null && aFinalAssets.Contains(asset))
                                    {
                                        // Only assets listed in aFinalAssets get the node's text
                                        // imprinted into their wave file and start as Final; every
                                        // other fresh row starts as Needs recording.
                                        WaveFileHelper.WriteImprintedSpokenText(asset["AbsoluteFilePath"] as string, entry.Node["Text"] as string, false);
                                        status = FinalLabel;
                                    }
                                    else
                                    {
                                        status = NeedsRecordingLabel;
                                    }
                                    sheet1.Cell(currentRow, 4).SetValue(status);
                                    sheet1.Cell(currentRow, 4).AddConditionalFormat().WhenEquals(FinalLabel).Fill.SetBackgroundColor(XLColor.LightGreen);
                                    sheet1.Cell(currentRow, 4).AddConditionalFormat().WhenEquals(NeedsRecordingLabel).Fill.SetBackgroundColor(XLColor.Red);
                                    sheet1.Cell(currentRow, 4).AddConditionalFormat().WhenEquals(OutOfSyncLabel).Fill.SetBackgroundColor(XLColor.Orange);
                                    // Written as "0x" plus uppercase hex, e.g. 255 as "0xFF", the
                                    // form ObjectId parses back on the next run.
                                    sheet1.Cell(currentRow, 5).Value = "0x" + entry.Node.Id.ToString("X");

                                    var currentSampleStatusMap = CurrentSpeakerSampleStatus(speakerKeyName, speakerSampleStatusMap);
                                    currentSampleStatusMap[status] = currentSampleStatusMap[status] + 1;
                                }

                                // A node that appears twice in flowNodes ends up pointing to its
                                // last row.
                                resultTable[entry.Node] = currentRow;
                                // Prerequisite: the flow is flattened conserving the entry point of the dialogue (excel sheet would get overloaded otherwise) => we need to print out all the parent        
                                var currentResolvedObjects = new List<ObjectProxy>();
                                HashSet<ObjectProxy> touched = new HashSet<ObjectProxy>();
                                // A fresh touched set per node means the walk back starts over for
                                // every row.
                                GetResolvedParents(entry.Node, currentResolvedObjects, touched);
                                resolvedList[currentRow] = currentResolvedObjects;

                                // draw a border to signal a new dialog(only relevant for 'flow' sheets as the previous dialogue is separated by a connection)
                                if (previousObject != null && !currentResolvedObjects.Contains(previousObject))
                                {
                                    // The first written row never gets this border, since
                                    // previousObject is still null for it.
                                    sheet1.Cell(currentRow, 1).Style.Border.TopBorder = XLBorderStyleValues.Medium;
                                    sheet1.Cell(currentRow, 2).Style.Border.TopBorder = XLBorderStyleValues.Medium;
                                    sheet1.Cell(currentRow, 3).Style.Border.TopBorder = XLBorderStyleValues.Medium;
                                    sheet1.Cell(currentRow, 4).Style.Border.TopBorder = XLBorderStyleValues.Medium;
                                    sheet1.Cell(currentRow, 5).Style.Border.TopBorder = XLBorderStyleValues.Medium;
                                    sheet1.Cell(currentRow, 6).Style.Border.TopBorder = XLBorderStyleValues.Medium;
                                }
                                currentRow++;
                                // previousObject is only updated for written rows, so a skipped
                                // node does not start a new block.
                                previousObject = entry.Node;
                            }
                        }
                        catch (Exception)
                        {
                            // A failure on one node is logged, and the loop goes on with the next
                            // node.
                            Task.AddMessage($"Could not write entry for \"{entry.Node.GetTechnicalName()}\"", EntryType.Error);
                        }
                    }

                    // Runs after every row exists, so a link can target a node whose row comes
                    // later in the flow.
                    foreach (var currentResolved in resolvedList)
                    {
                        // Incoming nodes fill columns F, G, H and onward, in the order
                        // GetResolvedParents returned them.
                        int currentColumn = 6;
                        foreach (var resolved in currentResolved.Value)
                        {
                            sheet1.Column(currentColumn).Width = sheet1.Column(6).Width; // copy width argh
                            var cell = sheet1.Cell(currentResolved.Key, currentColumn++);
                            // PreviousColumnMode 0 shows the incoming node's Text; any other value
                            // shows its TechnicalName.
                            cell.Value = resolved[Settings.PreviousColumnMode == 0 ? "Text" : "TechnicalName"];
                            int targetRow;
                            if(resultTable.TryGetValue(resolved, out targetRow))//only create a link for already enumerated entries (if the user only traversed part of his flow)
                                cell.Hyperlink = new XLHyperlink(sheet1.Cell(targetRow, 1));
                        }

                    }
                }

                // Write the report
                var report = GenerateReport(aSourceMap);
                // The maximum grows to cover the report rows, and n carries on from the flow loop.
                MaxCount = flowNodes.Count + report.Count();
                Task.SetMaxProgress(MaxCount);
                var sheet2 = wb.Worksheets.Add("Report", 2);
                {
                    CreateSheetHeader(sheet2);
                    var currentRow = 2;
                    foreach (var entry in report)
                    {
                        // A speaker's status counts are looked up by the report's speaker name.
                        WriteRow(sheet2, currentRow, entry, speakerSampleStatusMap);
                        ++currentRow;
                        Task.SetProgress(n++);
                    }
                }

                // Progress is set to full before the save overwrites the earlier file read at the
                // start.
                Task.SetProgress(MaxCount);
                wb.SaveAs(Settings.VoiceOverSheetOutputPath);
            }
        }

        /// <summary>
        /// Columns A to G. The status headers use the label constants in the order Final,
        /// Out-of-sync, Needs recording, which WriteRow fills in the same order.
        /// </summary>
        private static void CreateSheetHeader(IXLWorksheet aSheet)
        {
            aSheet.Column(1).Width = 25;
            aSheet.Column(2).Width = 12;
            aSheet.Column(3).Width = 12;
            aSheet.Column(4).Width = 12;
            aSheet.Column(5).Width = 12;
            aSheet.Column(6).Width = 12;
            aSheet.Column(7).Width = 12;
            aSheet.Cell("A1").Value = "Speaker";
            aSheet.Cell("A1").Style.Border.BottomBorder = XLBorderStyleValues.Thin;
            aSheet.Cell("A1").Style.Font.Bold = true;

            aSheet.Cell("B1").Value = "Word count";
            aSheet.Cell("B1").Style.Border.BottomBorder = XLBorderStyleValues.Thin;
            aSheet.Cell("B1").Style.Font.Bold = true;

            aSheet.Cell("C1").Value = "Total Length";
            aSheet.Cell("C1").Style.Border.BottomBorder = XLBorderStyleValues.Thin;
            aSheet.Cell("C1").Style.Font.Bold = true;

            aSheet.Cell("D1").Value = "Object Count";
            aSheet.Cell("D1").Style.Border.BottomBorder = XLBorderStyleValues.Thin;
            aSheet.Cell("D1").Style.Font.Bold = true;

            aSheet.Cell("E1").Value = FinalLabel;
            aSheet.Cell("E1").Style.Border.BottomBorder = XLBorderStyleValues.Thin;
            aSheet.Cell("E1").Style.Font.Bold = true;

            aSheet.Cell("F1").Value = OutOfSyncLabel;
            aSheet.Cell("F1").Style.Border.BottomBorder = XLBorderStyleValues.Thin;
            aSheet.Cell("F1").Style.Font.Bold = true;
            
            aSheet.Cell("G1").Value = NeedsRecordingLabel;
            aSheet.Cell("G1").Style.Border.BottomBorder = XLBorderStyleValues.Thin;
            aSheet.Cell("G1").Style.Font.Bold = true;
        }

        private static void WriteRow(IXLWorksheet aSheet, int aCurrentRow, ReportData aRowData, Dictionary<string, SampleStatus> aSpeakerSampleStatusMap)
        {
            aSheet.Cell(aCurrentRow, 1).Value = aRowData.Speaker;
            aSheet.Cell(aCurrentRow, 2).Value = aRowData.WordCount;
            // Milliseconds become hh:mm:ss.fff, e.g. 8000 gives 00:00:08.000; hh is only the hours
            // part of the TimeSpan, so whole days are not shown.
            aSheet.Cell(aCurrentRow, 3).Value = (TimeSpan.FromMilliseconds(aRowData.Duration)).ToString(@"hh\:mm\:ss\.fff");
            aSheet.Cell(aCurrentRow, 4).Value = aRowData.ObjectCount;
            // A report speaker never counted on the line sheet, for example a name that only
            // appears in aSourceMap, gets zeroed counters.
            var sampleStatus = CurrentSpeakerSampleStatus(aRowData.Speaker, aSpeakerSampleStatusMap);
            aSheet.Cell(aCurrentRow, 5).Value = sampleStatus[FinalLabel];
            aSheet.Cell(aCurrentRow, 6).Value = sampleStatus[OutOfSyncLabel];
            aSheet.Cell(aCurrentRow, 7).Value = sampleStatus[NeedsRecordingLabel];
        }

        /// <summary>
        /// Get-or-add: a speaker not yet in the map gets zeroed counters, stored so that later
        /// increments reach the same object.
        /// </summary>
        private static SampleStatus CurrentSpeakerSampleStatus(string aSpeaker, Dictionary<string, SampleStatus> aSpeakerSampleStatusMap)
        {
            SampleStatus entry;
            if (!aSpeakerSampleStatusMap.TryGetValue(aSpeaker, out entry))
            {
                entry = new SampleStatus();
                aSpeakerSampleStatusMap.Add(aSpeaker, entry);
            }

            return entry;
        }
    }
}
