/*
 * Checks three sets of rules in isolation: how file names are built from format tags on project
 * objects, that imprinted text survives writing to and reading from a WAV file, and how each
 * setting reports a validation error through the settings indexer. Naming and settings run on the
 * sample project; the imprint test uses a temporary file that it deletes itself.
 */
using System;
using System.IO;
using System.Linq;
using Elravo.Api;
using Elravo.VoiceOverHelper.Example;
using Elravo.VoiceOverHelper.Shared;
using Xunit;

namespace Elravo.VoiceOverHelper.Tests
{
    public class RulesTests
    {
        /// <summary>
        /// Tags match regardless of case, and a dotted tag such as %Speaker.DisplayName% reaches
        /// into the referenced speaker. Spaces become underscores, accents are dropped and words
        /// are capitalized, so "Café … ünd" gives "Cafe_…_Und". A tag with no value, like %Nope% or
        /// %Text% here, leaves its name plus an underscore. A line without a speaker gives
        /// "NoSpeaker", and %Id% gives "_0x20".
        /// </summary>
        [Theory]
        [InlineData(0x31UL, "%SpeakerDisplayName%_%ParentIndex%", "Anna_0000")]
        [InlineData(0x33UL, "%speakertechnicalname%-%SpeakerId%-%ParentId%-%ParentTechnicalName%", "Chr_Anna_10_30_Dlg_Meeting")]
        [InlineData(0x20UL, "%SpeakerDisplayName%_%DisplayName%_%TemplateName%", "NoSpeaker_Harbour_VoiceOverFragment")]
        [InlineData(0x20UL, "%Id%", "_0x20")]
        [InlineData(0x31UL, "%Speaker.DisplayName%_%Nope%", "Anna_Nope_")]
        [InlineData(0x30UL, "Café %ParentDisplayName% ünd 3 %Text%", "Cafe_Harbour_Und_3_Text_")]
        public void NamesAreBuiltFromTheFormatVariables(ulong aId, string aFormat, string aName)
        {
            using (var project = new TestProject())
            {
                // Each name is generated from a fresh session's copy of the object.
                Assert.Equal(aName, NameFromObjectBuilder.GenerateName(aFormat, new ApiSession(project.Folder).GetObjectById(aId)));
            }
        }

        [Fact]
        public void TheImprintedTextIsReadBackAsWritten()
        {
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".wav");
            try
            {
                WaveFileHelper.CreateEmptyDummyFile(file);
                // A fresh placeholder has no imprint, so the read returns false and null text.
                Assert.False(WaveFileHelper.ReadElravoMetadata(file, out var none, out _));
                Assert.Null(none);

                // Line breaks, quotes and a non-ASCII letter check that the text is stored
                // unchanged. false marks the file as a real recording, not a dummy.
                WaveFileHelper.WriteImprintedSpokenText(file, "Zoë said:\r\n\"Hi!\"", false);
                Assert.True(WaveFileHelper.ReadElravoMetadata(file, out var text, out var isDummy));
                Assert.Equal("Zoë said:\r\n\"Hi!\"", text);
                Assert.False(isDummy);
            }
            finally
            {
                // The file is deleted even when an assertion fails.
                File.Delete(file);
            }
        }

        /// <summary>
        /// Each case gives a settings property, a bad value and the message the indexer returns for
        /// that property.
        /// </summary>
        [Theory]
        [InlineData("VoiceOverFileNameFormatDefault", "", "Invalid format. Cannot be empty.")]
        [InlineData("VoiceOverFileNameFormatDefault", "Name", "Invalid format. Name without format tag will be the same over all generated files.")]
        [InlineData("VoiceOverFileNameFormatDialogueFragment", "%Name", "Invalid format. Missing %.")]
        [InlineData("VoiceOverFileNameFormatDialogueFragment", "%Id%_%Nope%", "Invalid format. Format tag \"%nope%\" is unknown.")]
        [InlineData("VoiceOverFileNameFormatDialogueFragment", "%Speaker.%", "Invalid format. Format tag \"%speaker.%\" is unknown.")]
        [InlineData("AssetReferencePropertyName", "", "Invalid property name. Cannot be empty.")]
        [InlineData("AssetReferencePropertyName", "Voice Over.Asset", "Invalid property name. Cannot contain spaces")]
        [InlineData("AssetReferencePropertyName", "VoiceOverAsset", "Invalid property name. Must be in the form of <FeatureName>.<PropertyName>.")]
        [InlineData("AssetReferencePropertyName", "1VoiceOver.Asset", "Invalid property name. Cannot start with a number.")]
        [InlineData("AssetReferencePropertyName", "Voice.Asset", "Feature \"Voice\" was not found. Names are case-sensitive.")]
        [InlineData("AssetReferencePropertyName", "VoiceOver.File", "Property \"File\" was not found in feature \"VoiceOver\".")]
        [InlineData("VoiceOverSheetOutputPath", "script.xls", "Invalid file name. Wrong extension")]
        public void AnInvalidSettingIsShownUntilItIsMended(string aColumn, string aValue, string aError)
        {
            using (var project = new TestProject())
            {
                var settings = Program.LoadPlugin(new ApiSession(project.Folder)).Settings;
                // The column name doubles as the property name, which is read and set by
                // reflection.
                var property = typeof(VoiceOverSettings).GetProperty(aColumn);
                var valid = property.GetValue(settings);
                // An empty string from the indexer means the value is valid.
                Assert.Equal(string.Empty, settings[aColumn]);
                Assert.True(settings.HasNoErrors);

                property.SetValue(settings, aValue);
                Assert.Equal(aError, settings[aColumn]);
                // An error stays on its own property; other properties still read empty.
                Assert.Equal(string.Empty, settings["SelectedOutputFormat"]);
                Assert.False(settings.HasNoErrors);

                // Putting the original value back clears both the message and HasNoErrors.
                property.SetValue(settings, valid);
                Assert.Equal(string.Empty, settings[aColumn]);
                Assert.True(settings.HasNoErrors);
            }
        }
    }
}
