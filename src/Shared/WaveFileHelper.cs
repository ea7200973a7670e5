using System.IO;
using Elravo.Api;
using System;
using System.Linq;
using TagLib;
using System.Speech.Synthesis;
using System.Globalization;
using System.Speech.AudioFormat;

namespace Elravo.VoiceOverHelper.Shared
{
    public static class WaveFileHelper
    {
        /// <summary>
        /// Returns false, with null text and false for the dummy flag, when the file cannot be read
        /// or either private frame is missing; every such exception is swallowed.
        /// </summary>
        public static bool ReadElravoMetadata(string aFile, out string aSpokenText, out bool aIsDummyFile)
        {
            try
            {
                using (TagLib.File f = TagLib.File.Create(aFile))
                {
                    TagLib.Id3v2.Tag tag = (TagLib.Id3v2.Tag)f.GetTag(TagTypes.Id3v2, false);

                    TagLib.Id3v2.PrivateFrame txtFrame = TagLib.Id3v2.PrivateFrame.Get(tag, "Elravo_SpokenText", false);
                    // Must decode with the same UTF-16 encoding that WriteImprintedSpokenText
                    // uses.
                    aSpokenText = System.Text.Encoding.Unicode.GetString(txtFrame.PrivateData.Data);

                    TagLib.Id3v2.PrivateFrame dummyFrame = TagLib.Id3v2.PrivateFrame.Get(tag, "Elravo_DummyFile", false);
                    // Reads the first byte written by BitConverter.GetBytes(bool).
                    aIsDummyFile = BitConverter.ToBoolean(dummyFrame.PrivateData.Data, 0);

                    return true;
                }
            }
            catch (Exception)
            {
            }

            aSpokenText = null;
            aIsDummyFile = false;
            return false;
        }

        public static void WriteImprintedSpokenText(string aFile, string aSpokenText, bool aIsDummy)
        {
            using (TagLib.File f = TagLib.File.Create(aFile))
            {
                // Passing true creates the ID3v2 tag if the file has none.
                TagLib.Id3v2.Tag tag = (TagLib.Id3v2.Tag) f.GetTag(TagTypes.Id3v2, true);

                // Write the text as bytes into a private frame
                TagLib.Id3v2.PrivateFrame txtFrame = TagLib.Id3v2.PrivateFrame.Get(tag, "Elravo_SpokenText", true);
                txtFrame.PrivateData = System.Text.Encoding.Unicode.GetBytes(aSpokenText); // Unicode means UTF16 encoding

                // but also wirte it into a tag property
                tag.Lyrics = aSpokenText;

                // Write an a boolean what kind of file this is (dummy/real)
                TagLib.Id3v2.PrivateFrame dummyFrame = TagLib.Id3v2.PrivateFrame.Get(tag, "Elravo_DummyFile", true);
                dummyFrame.PrivateData = BitConverter.GetBytes(aIsDummy);

                f.Save();
            }
        }

        public static void CreateEmptyDummyFile(string aFile)
        {
            using (BinaryWriter file = new BinaryWriter(new FileStream(aFile, FileMode.Create)))
            {
                file.Write(new char[] { 'R', 'I', 'F', 'F' });
                // The RIFF size placeholder is patched once everything has been written.
                file.Write(0); // We will amend this value later.
                file.Write(new char[] { 'W', 'A', 'V', 'E' });
                file.Write(new char[] { 'f', 'm', 't', ' ' });
                file.Write(0x10); // Size of the WAVE format chunk.
                file.Write((UInt16)1); // Format Type = PCM
                file.Write((UInt16)1); // Channels
                file.Write(8000); // Sample Rate
                // At 8000 Hz, mono, 8 bits per sample, this is 8000 × 1 × 1 = 8000 bytes per
                // second.
                file.Write(8000); // Byte Rate
                file.Write((UInt16)1); // Block Align
                file.Write((UInt16)8); // Bits Per Sample
                file.Write(new char[] { 'd', 'a', 't', 'a' });

                // Five seconds at one byte per sample gives 40000 bytes.
                const int numSamples = 5 * 8000;
                file.Write(numSamples); // Data size
                // 8-bit PCM is unsigned, so silence is the midpoint 128, not zero.
                byte[] silenceBuffer = Enumerable.Repeat((byte)128, numSamples).ToArray(); // 5s of silence
                file.Write(silenceBuffer); // Just write silence.

                // Everything was written out to the file, let's store the file-size at the correct position.
                long fileLength = file.BaseStream.Position;
                file.Seek(4, SeekOrigin.Begin);
                // RIFF size is the file length less 8 bytes for the "RIFF" and size fields: 44 +
                // 40000 − 8 = 40036.
                file.Write((int)(fileLength - 8));
            }
        }

        public static void CreateTextToSpeechFile(string aFilePath, string aSpokenText, EnrichedAsyncTask aTask )
        {
            using (SpeechSynthesizer synth = new SpeechSynthesizer())
            {
                try
                {
                    // Failures, for example when no voice matches, are logged only as Info, so the
                    // file may be left missing or incomplete.
                    synth.SelectVoiceByHints(VoiceGender.Neutral, VoiceAge.Adult, 25, new CultureInfo("en"));
                    SpeechAudioFormatInfo info = new SpeechAudioFormatInfo(22050, AudioBitsPerSample.Sixteen, AudioChannel.Mono);
                    synth.SetOutputToWaveFile(aFilePath, info);
                    synth.Speak(aSpokenText);
                }
                catch (Exception e)
                {
                    aTask.AddMessage( e.ToString(), EntryType.Info );
                }
            }
        }
    }
}
