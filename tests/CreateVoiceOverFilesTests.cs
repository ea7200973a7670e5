/*
 * Drives the example's "Create/Update VO-files" command against a fresh copy of the sample project
 * and checks what it leaves behind: placeholder or text-to-speech WAV files in the Assets folder,
 * asset objects linked back to each line, and the VO-Texts, Report and Data Final Column sheets of
 * the workbook. Within one TestProject each run sees the files, sheet edits and project edits left
 * by the runs before it. WAV header fields are read at the canonical offsets: channels at 22,
 * sample rate at 24, bits per sample at 34 and data size at 40.
 */
using System;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using Elravo.VoiceOverHelper.Shared;
using Xunit;

namespace Elravo.VoiceOverHelper.Tests
{
    public class CreateVoiceOverFilesTests
    {
        /// <summary>
        /// These are the five asset names one run creates with the test settings. Flow_Harbour and
        /// Harbour_Meeting come from the default format. The three Meeting_ names come from the
        /// dialogue-fragment format, whose parent index runs 0000, 0001, 0002.
        /// </summary>
        private static readonly string[] sNames = { "Flow_Harbour", "Harbour_Meeting", "Meeting_Anna_0000", "Meeting_Ben_0001", "Meeting_Anna_0002" };

        [Fact]
        public void PlaceholdersAreWrittenImportedLinkedAndListedInTheSheet()
        {
            using (var project = new TestProject())
            {
                var output = project.Run("Create/Update VO-files");

                // Both partitions must be claimed before anything is written. Only the presence of
                // each message is checked, not their order.
                Assert.Contains("Successfully claimed partition \"Flow\"", output);
                Assert.Contains("Successfully claimed partition \"Assets\"", output);
                // Both sides are sorted, so the result doesn't depend on the order
                // Directory.GetFiles returns. Extensions are dropped, so only the names are
                // compared.
                Assert.Equal(sNames.OrderBy(aName => aName), Directory.GetFiles(Path.Combine(project.Folder, "Assets")).Select(Path.GetFileNameWithoutExtension).OrderBy(aName => aName));

                // the line 0x31 is linked to its asset in the target folder, whose file is the 5 s 8 kHz placeholder with its text
                var asset = project.Object(project.AssetIdOf(0x31));
                // Parent 5 is the TargetAssetFolderId that the test settings write.
                Assert.Equal(5UL, (ulong)asset["Parent"]);
                Assert.Equal("Meeting_Anna_0000", (string)asset["Properties"]["DisplayName"]);
                var file = (string)asset["Properties"]["AbsoluteFilePath"];
                var bytes = File.ReadAllBytes(file);
                // Offset 24 holds the sample rate and offset 40 the data size. 40000 data bytes at
                // 8000 samples per second make the 5 s only with one byte per sample frame.
                Assert.Equal(8000, BitConverter.ToInt32(bytes, 24));
                Assert.Equal(40000, BitConverter.ToInt32(bytes, 40));
                Assert.True(WaveFileHelper.ReadElravoMetadata(file, out var text, out var isDummy));
                Assert.Equal("Good morning, Ben! The boats are back early today.", text);
                // isDummy true marks the imprint as that of a placeholder, not of a recording.
                Assert.True(isDummy);
                // The other four lines that get VO-files must also carry an asset reference, since
                // 0 means none.
                Assert.All(new ulong[] { 0x20, 0x30, 0x32, 0x33 }, aId => Assert.NotEqual(0UL, project.AssetIdOf(aId)));

                using (var sheet = new XLWorkbook(project.SheetFile))
                {
                    var lines = sheet.Worksheet("VO-Texts");
                    // Row 5 holds 0x32: name, speaker, text, status and id. Column 6 holds the
                    // text of the line before it, 0x31.
                    Assert.Equal(new[] { "Meeting_Ben_0001", "Ben", "Morning, Anna. The sea was calm, so we were done before sunrise.", "Needs recording", "0x32", "Good morning, Ben! The boats are back early today." },
                        Enumerable.Range(1, 6).Select(aColumn => lines.Cell(5, aColumn).GetString()));
                    // Column 6 is a hyperlink into A4, the row that holds 0x31.
                    Assert.EndsWith("!A4", lines.Cell(5, 6).Hyperlink.InternalAddress);

                    var report = sheet.Worksheet("Report");
                    // Anna's report row shows 10 s in column 3, her two 5 s placeholders
                    // Meeting_Anna_0000 and Meeting_Anna_0002 added together.
                    Assert.Equal("Anna", report.Cell(2, 1).GetString());
                    Assert.Equal(22, report.Cell(2, 2).GetValue<int>());
                    Assert.Equal(TimeSpan.FromSeconds(10), report.Cell(2, 3).GetValue<TimeSpan>());
                    Assert.Equal(new[] { 2, 0, 0, 2 }, new[] { 4, 5, 6, 7 }.Select(aColumn => report.Cell(2, aColumn).GetValue<int>()));
                    // This helper sheet lists the status values the VO-Texts sheet uses, in this
                    // order.
                    Assert.Equal(new[] { "Needs recording", "Out-of-sync", "Final" }, Enumerable.Range(1, 3).Select(aRow => sheet.Worksheet("Data Final Column").Cell(aRow, 1).GetString()));
                }
            }
        }

        [Fact]
        public void ARunAgainWritesOnlyTheLinesWhoseTextChanged()
        {
            using (var project = new TestProject())
            {
                project.Run("Create/Update VO-files");
                // A second run right after the first finds every imprint matching its object's
                // text and writes nothing.
                Assert.Contains("Created/updated 0 files; Updated object names 0; unchanged 5", project.Run("Create/Update VO-files"));

                // Only 0x32's text changes, so its file alone is out of date and the other four
                // stay unchanged.
                project.EditProject(aProject => TestProject.Object(aProject, 0x32)["Properties"]["Text"] = "Morning, Anna.");
                var output = project.Run("Create/Update VO-files");

                // The asset keeps its name, so the object-name count stays 0.
                Assert.Contains("Created/updated 1 files; Updated object names 0; unchanged 4", output);
                Assert.Contains("Updating existing asset \"Meeting_Ben_0001\"", output);
                // The rewritten placeholder carries the new text in its imprint.
                Assert.True(WaveFileHelper.ReadElravoMetadata(project.AssetFile("Meeting_Ben_0001"), out var text, out _));
                Assert.Equal("Morning, Anna.", text);
            }
        }

        [Theory]
        [InlineData("%SpeakerDisplayName%", "Your current naming schema for \"DialogueFragments\" did not produce unique names. Object \"0x31(DFr_Meeting_1)\" and \"0x33(DFr_Meeting_3)\" produced the same names: \"Anna\"")]
        [InlineData("%Speaker.Missing%", "Destination Filename (DialogueFragment) is producing an empty name")]
        public void ANameFormatWithoutUniqueNamesStopsBeforeAnyFileIsWritten(string aFormat, string aError)
        {
            using (var project = new TestProject())
            {
                // Both formats apply to dialogue fragments only. The first gives 0x31 and 0x33 the
                // same name; the second resolves to an empty name.
                project.EditSettings(aSettings => aSettings["VoiceOverFileNameFormatDialogueFragment"] = aFormat);

                // The naming check fails before any write, so the Assets folder is never created.
                Assert.Contains("[Error] " + aError, project.Run("Create/Update VO-files"));
                Assert.False(Directory.Exists(Path.Combine(project.Folder, "Assets")));
            }
        }

        [Fact]
        public void APartitionClaimedByAnotherUserStopsBeforeAnyFileIsWritten()
        {
            using (var project = new TestProject())
            {
                // Partition index 1 is the one the error calls "Flow"; a claim by another user
                // blocks the run.
                project.EditProject(aProject => aProject["Partitions"][1]["ClaimedBy"] = "Someone");

                Assert.Contains("[Error] Failed to claimed partition \"Flow\". User \"Someone\" has currently claimed it", project.Run("Create/Update VO-files"));
                // Stopping at the failed claim means no file was written and the Assets folder
                // doesn't exist.
                Assert.False(Directory.Exists(Path.Combine(project.Folder, "Assets")));
            }
        }

        [Fact]
        public void TheSheetKeepsARecordedStatusFlagsAChangedTextAndRebuildsTheLinesStillToRecord()
        {
            using (var project = new TestProject())
            {
                project.Run("Create/Update VO-files");
                // The two recordings replace Meeting_Anna_0000 and Meeting_Ben_0001, which makes
                // rows 4 and 5 Final.
                var recordings = project.WriteRecordings("Meeting_Anna_0000", "Meeting_Ben_0001");
                project.RunTyping(string.Join("\n", recordings) + "\n", "Update VO -files from external folder");
                using (var sheet = new XLWorkbook(project.SheetFile))
                {
                    // Row 4, already recorded, and row 6, still to record, both get edited speaker
                    // cells; the next run shows which edit survives.
                    sheet.Worksheet(1).Cell(4, 2).Value = "Anna (recorded)";
                    sheet.Worksheet(1).Cell(6, 2).Value = "Someone";
                    sheet.Save();
                }
                // The text changes after 0x32 was recorded, so its imprint no longer matches.
                project.EditProject(aProject => TestProject.Object(aProject, 0x32)["Properties"]["Text"] = "Morning, Anna.");

                // The mismatch comes out as a warning rather than a rewrite of the recording.
                Assert.Contains("[Warning] Out-of-sync voice-over asset. Imprinted text does not match the objects(\"DFr_Meeting_2\") text.", project.Run("Create/Update VO-files"));

                using (var sheet = new XLWorkbook(project.SheetFile))
                {
                    var lines = sheet.Worksheet(1);
                    // A Final row keeps the user's speaker edit.
                    Assert.Equal(new[] { "Anna (recorded)", "Final" }, new[] { lines.Cell(4, 2).GetString(), lines.Cell(4, 4).GetString() });
                    // The recorded 0x32 row takes the new text and is marked Out-of-sync instead
                    // of Final.
                    Assert.Equal(new[] { "Morning, Anna.", "Out-of-sync" }, new[] { lines.Cell(5, 3).GetString(), lines.Cell(5, 4).GetString() });
                    // A row still to record is rebuilt from the project, so the "Someone" edit is
                    // lost.
                    Assert.Equal(new[] { "Anna", "Needs recording" }, new[] { lines.Cell(6, 2).GetString(), lines.Cell(6, 4).GetString() });
                }
            }
        }

        [Fact]
        public void TextToSpeechSpeaksEachLineIntoItsFile()
        {
            using (var project = new TestProject())
            {
                // Output format 1 is TextToSpeech, as the saved-settings test in HostEventTests
                // shows.
                project.EditSettings(aSettings => aSettings["SelectedOutputFormat"] = 1);

                // Each fragment is spoken together with its speaker; this message is the one for
                // 0x32.
                Assert.Contains("Writing TextToSpeech sample for DialogueFragment DFr_Meeting_2 Ben", project.Run("Create/Update VO-files"));

                var longLine = File.ReadAllBytes(project.AssetFile("Meeting_Ben_0001"));
                // The spoken file is mono 16-bit at 22050 Hz, unlike the 8 kHz placeholder.
                Assert.Equal(new[] { 1, 22050, 16 }, new[] { BitConverter.ToInt16(longLine, 22), BitConverter.ToInt32(longLine, 24), BitConverter.ToInt16(longLine, 34) });
                Assert.True(WaveFileHelper.ReadElravoMetadata(project.AssetFile("Meeting_Ben_0001"), out var text, out _));
                Assert.Equal("Morning, Anna. The sea was calm, so we were done before sunrise.", text);
                var shortLine = File.ReadAllBytes(project.AssetFile("Harbour_Meeting"));
                // Harbour_Meeting's line yields less than half the data bytes of 0x32's longer
                // text.
                Assert.True(BitConverter.ToInt32(shortLine, 40) * 2 < BitConverter.ToInt32(longLine, 40));
                // The text-to-speech asset is named from the format and linked exactly as a
                // placeholder would be.
                Assert.Equal("Meeting_Ben_0001", (string)project.Object(project.AssetIdOf(0x32))["Properties"]["DisplayName"]);

                using (var sheet = new XLWorkbook(project.SheetFile))
                {
                    Assert.Equal("Ben", sheet.Worksheet("Report").Cell(3, 1).GetString());
                    // Mono 16-bit at 22050 Hz is 44100 bytes per second, or 44.1 per millisecond.
                    // So 88200 data bytes would show as 2000 ms, rounded to whole milliseconds.
                    Assert.Equal(TimeSpan.FromMilliseconds(Math.Round(BitConverter.ToInt32(longLine, 40) / 44.1)), sheet.Worksheet("Report").Cell(3, 3).GetValue<TimeSpan>());
                }
            }
        }
    }
}
