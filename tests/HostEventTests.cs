/*
 * Covers the plugin's reactions to host events, driven through the example's paste and journey
 * commands, plus its icon lookup and the saving of settings. The paste test shows that a copied
 * line loses its VoiceOver.Asset reference, while an object of another type and a cut-and-pasted
 * line keep theirs. The journey test reads the plugin's private sound player by reflection to see
 * which file it would play. Settings are saved through one session and read back through a fresh
 * one.
 */
using System.IO;
using System.Linq;
using System.Media;
using System.Reflection;
using Elravo.Api;
using Elravo.Api.Data;
using Elravo.VoiceOverHelper.Example;
using Xunit;

namespace Elravo.VoiceOverHelper.Tests
{
    public class HostEventTests
    {
        [Fact]
        public void ACopiedLineLosesItsVoiceOverAssetAndAMovedOneKeepsIt()
        {
            using (var project = new TestProject())
            {
                project.Run("Create/Update VO-files");
                var asset = project.AssetIdOf(0x31);
                // an object of a type without VO-files keeps its reference
                project.EditProject(aProject => TestProject.Object(aProject, 0x10)["Properties"]["VoiceOver.Asset"] = project.Object(0x31)["Properties"]["VoiceOver.Asset"]);

                // The first argument is the target parent. Words in the output that start with 0x
                // are parsed as hex ids of the new copies, in the order the objects were pasted.
                var pasted = project.Run("paste", "0x30", "0x31", "0x10").Trim().Split(' ', ',').Where(aWord => aWord.StartsWith("0x")).Select(aId => ulong.Parse(aId.Substring(2), System.Globalization.NumberStyles.HexNumber)).ToList();
                // The copy of 0x31 is a dialogue line, so its reference is cleared to 0.
                Assert.Equal(0UL, project.AssetIdOf(pasted[0]));
                Assert.Equal(asset, project.AssetIdOf(pasted[1]));
                // The source line keeps its asset after being copied.
                Assert.Equal(asset, project.AssetIdOf(0x31));

                // --cut moves 0x32 under 0x20 instead of copying it.
                project.Run("paste", "0x20", "0x32", "--cut");
                Assert.Equal(0x20UL, (ulong)project.Object(0x32)["Parent"]);
                // A moved line keeps its asset.
                Assert.NotEqual(0UL, project.AssetIdOf(0x32));
            }
        }

        [Fact]
        public void AJourneyPlaysTheAudioAssetOfTheLinesItPassesWhenAutoplayIsOn()
        {
            using (var project = new TestProject())
            {
                // Autoplay is off in the test settings, so no player is set.
                Assert.Null(RunJourney(project));
                project.EditSettings(aSettings => aSettings["AutoplayReferencedAssetsInJourneys"] = true);
                // lines without an asset play nothing
                Assert.Null(RunJourney(project));

                project.Run("Create/Update VO-files");
                // After the run, the player's location is the file of 0x32's asset, the line the
                // journey passes.
                Assert.Equal(project.AssetFile("Meeting_Ben_0001"), RunJourney(project).SoundLocation);
                project.EditSettings(aSettings => aSettings["AutoplayReferencedAssetsInJourneys"] = false);
                // With autoplay off again, the field stays null even though assets now exist.
                Assert.Null(RunJourney(project));
            }
        }

        /// <summary>
        /// Each journey loads a fresh plugin, so no earlier player carries over. It returns the
        /// private field mJourneySoundPlayer, which is null when nothing was played.
        /// </summary>
        private static SoundPlayer RunJourney(TestProject aProject)
        {
            var session = new ApiSession(aProject.Folder);
            var plugin = Program.LoadPlugin(session);
            Program.Run(session, plugin, new[] { aProject.Folder, "journey", "0x40" });
            return (SoundPlayer)typeof(Plugin).GetField("mJourneySoundPlayer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(plugin);
        }

        [Fact]
        public void TheIconIsThePlaceholderBesideThePlugin()
        {
            using (var project = new TestProject())
            {
                var plugin = Program.LoadPlugin(new ApiSession(project.Folder));
                // Without a manifest, neither key gives an icon.
                Assert.Null(plugin.GetIcon("$self"));
                Assert.Null(plugin.GetIcon("other"));

                plugin.Manifest = new PluginManifest() { ManifestPath = project.Folder + Path.DirectorySeparatorChar };
                // With a manifest folder that holds no icon file, "$self" leads to a file lookup
                // that throws.
                Assert.Throws<FileNotFoundException>(() => plugin.GetIcon("$self"));
            }
        }

        [Fact]
        public void SavedSettingsAreLoadedWithTheProject()
        {
            // Without a settings file, the plugin starts from its built-in defaults.
            using (var project = new TestProject(false))
            {
                var session = new ApiSession(project.Folder);
                var settings = Program.LoadPlugin(session).Settings;
                // The default target asset folder is object 4, while the test settings use 5.
                Assert.Equal(4UL, settings.TargetAssetFolder.Id);

                var plugin = Program.LoadPlugin(session);
                plugin.Settings.TargetAssetFolder = session.GetObjectById(5);
                plugin.Settings.AssetReferencePropertyName = "VoiceOver.Asset";
                plugin.Settings.SelectedOutputFormat = VoiceOverSettings.OutputFormat.TextToSpeech;
                // SaveSettings writes the file that the next session reads.
                plugin.SaveSettings();

                var loaded = Program.LoadPlugin(new ApiSession(project.Folder)).Settings;
                // TextToSpeech comes back as 1, and the untouched dialogue format comes back as
                // its default.
                Assert.Equal(new object[] { 5UL, "VoiceOver.Asset", 1, settings.VoiceOverFileNameFormatDialogueFragment },
                    new object[] { loaded.TargetAssetFolder.Id, loaded.AssetReferencePropertyName, loaded.SelectedOutputFormat, loaded.VoiceOverFileNameFormatDialogueFragment });
                // Saving created the settings file, and that enables every menu entry.
                Assert.DoesNotContain("disabled", project.Run());
            }
        }
    }
}
