/*
 * Checks the two commands that move VO-files in and out of the project. One copies every asset
 * into a folder the user types in; the other reads recordings from typed file paths and lays them
 * over the assets whose names they share. Input goes through RunTyping with one path per line, and
 * an empty answer copies or updates nothing. The update test first adds a speaker with a line that
 * has no VO-file, so the report must also cover lines without an asset.
 */
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using Elravo.VoiceOverHelper.Shared;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Elravo.VoiceOverHelper.Tests
{
    public class ExternalFolderTests
    {
        [Fact]
        public void CopyAllCopiesEveryAssetIntoAnExistingFolderOnly()
        {
            using (var project = new TestProject())
            {
                project.Run("Create/Update VO-files");
                // The export folder is created beforehand, because the command refuses folders
                // that don't exist.
                var target = Directory.CreateDirectory(Path.Combine(project.Folder, "export")).FullName;

                Assert.Contains("Finished export. 5 of 5 files were exported", project.RunTyping(target + "\n", "Copy all VO-files to external folder"));
                // Files are copied byte for byte under their asset names.
                Assert.Equal(File.ReadAllBytes(project.AssetFile("Meeting_Ben_0001")), File.ReadAllBytes(Path.Combine(target, "Meeting_Ben_0001.wav")));
                Assert.Equal(5, Directory.GetFiles(target).Length);

                var output = project.RunTyping(Path.Combine(project.Folder, "missing") + "\n", "Copy all VO-files to external folder");
                // A missing folder is rejected before any copy starts.
                Assert.Contains("missing\" does not exist, refused", output);
                Assert.DoesNotContain("Copy VO-file", output);
                // An empty answer copies nothing either.
                Assert.DoesNotContain("Copy VO-file", project.RunTyping("\n", "Copy all VO-files to external folder"));
            }
        }

        [Fact]
        public void UpdateReplacesTheAssetsNamedLikeTheRecordingsAndMarksThemFinal()
        {
            using (var project = new TestProject())
            {
                project.Run("Create/Update VO-files");
                // "Stranger" matches no asset, so it drives the skip path.
                var recordings = project.WriteRecordings("Meeting_Anna_0000", "Meeting_Ben_0001", "Stranger");
                // a new speaker's line that has no VO-file yet still gets its report row
                project.EditProject(aProject =>
                {
                    // The speaker and the line are cloned from existing objects and given fresh
                    // ids 0x50 and 0x51. The new line points to the new speaker and has asset
                    // reference 0.
                    var speaker = TestProject.Object(aProject, 0x11).DeepClone();
                    speaker["Id"] = 0x50;
                    speaker["Properties"]["DisplayName"] = "Cleo";
                    var line = TestProject.Object(aProject, 0x32).DeepClone();
                    line["Id"] = 0x51;
                    line["Properties"]["Speaker"]["Ref"] = 0x50;
                    line["Properties"]["VoiceOver.Asset"]["Ref"] = 0;
                    ((JArray)aProject["Objects"]).Add(new[] { speaker, line });
                });

                // An empty answer replaces no asset.
                Assert.DoesNotContain("Updating", project.RunTyping("\n", "Update VO -files from external folder"));
                var output = project.RunTyping(string.Join("\n", recordings) + "\n", "Update VO -files from external folder");

                // A file whose name matches no draft asset is reported and skipped.
                Assert.Contains("[Failed] Found new file \"Stranger\" but no matching elravo:draft asset in the project. Skipped", output);
                // All three typed files count as used, while only two of the five assets were
                // replaced.
                Assert.Contains("Used 3 files, Updated 2/5 assets", output);
                // the recording replaced the placeholder, and the sheet step imprinted it as a real file
                Assert.True(WaveFileHelper.ReadElravoMetadata(project.AssetFile("Meeting_Ben_0001"), out var text, out var isDummy));
                Assert.Equal("Morning, Anna. The sea was calm, so we were done before sunrise.", text);
                Assert.False(isDummy);
                using (var sheet = new XLWorkbook(project.SheetFile))
                {
                    // Rows 4 and 5 are the two recorded lines; rows 2, 3 and 6 still need
                    // recording.
                    Assert.Equal(new[] { "Needs recording", "Needs recording", "Final", "Final", "Needs recording" }, Enumerable.Range(2, 5).Select(aRow => sheet.Worksheet(1).Cell(aRow, 4).GetString()));
                    // In Cleo's row, 12 matches the twelve words of the copied 0x32 text. Her
                    // single line without a file shows 1 in column 4 and 0 in the other three
                    // counts.
                    Assert.Equal(new[] { "Cleo", "12", "1", "0", "0", "0" }, new[] { 1, 2, 4, 5, 6, 7 }.Select(aColumn => sheet.Worksheet("Report").Cell(4, aColumn).GetString()));
                }
            }
        }
    }
}
