// Stand-in of Windows speech (not to be had here; the NuGet System.Speech works on Windows only):
// speaks through Debian's espeak-ng into a WAV file. espeak-ng writes 22050 Hz, 16-bit, mono.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Speech.AudioFormat;

namespace System.Speech.AudioFormat
{
    public enum AudioBitsPerSample
    {
        Sixteen = 16
    }

    public enum AudioChannel
    {
        Mono = 1
    }

    public class SpeechAudioFormatInfo
    {
        public SpeechAudioFormatInfo(int aSamplesPerSecond, AudioBitsPerSample aBitsPerSample, AudioChannel aChannel)
        {
            SamplesPerSecond = aSamplesPerSecond;
            BitsPerSample = (int)aBitsPerSample;
            ChannelCount = (int)aChannel;
        }

        public int SamplesPerSecond { get; private set; }
        public int BitsPerSample { get; private set; }
        public int ChannelCount { get; private set; }
    }
}

namespace System.Speech.Synthesis
{
    public enum VoiceGender
    {
        Neutral
    }

    public enum VoiceAge
    {
        Adult
    }

    public class SpeechSynthesizer : IDisposable
    {
        private const int cEspeakSampleRate = 22050;

        private string mVoice = "en";
        private string mOutputFile;

        // espeak-ng has one voice a language; gender and age are not chosen
        public void SelectVoiceByHints(VoiceGender aGender, VoiceAge aAge, int aAlternate, CultureInfo aCulture)
        {
            // The voice is the culture name lowercased, so en-US gives en-us; aAlternate is
            // ignored too, while System.Speech picks among installed voices by every hint.
            mVoice = aCulture.Name.ToLowerInvariant();
        }

        public void SetOutputToWaveFile(string aPath, SpeechAudioFormatInfo aFormat)
        {
            // Any other format throws here, while System.Speech writes the WAV in the format asked
            // for.
            if (aFormat.SamplesPerSecond != cEspeakSampleRate || aFormat.BitsPerSample != 16 || aFormat.ChannelCount != 1)
            {
                throw new NotSupportedException("espeak-ng writes 22050 Hz, 16-bit, mono only");
            }
            mOutputFile = aPath.Replace('\\', Path.DirectorySeparatorChar);
        }

        public void Speak(string aText)
        {
            if (mOutputFile == null)
            {
                throw new InvalidOperationException("No output set: call SetOutputToWaveFile first");
            }

            var startInfo = new ProcessStartInfo("espeak-ng", "-v " + mVoice + " -w \"" + mOutputFile + "\" --stdin")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardError = true
            };
            using (var process = Process.Start(startInfo))
            {
                // the text goes through standard input, so no character of it is read as an option
                var text = Encoding.UTF8.GetBytes(aText);
                process.StandardInput.BaseStream.Write(text, 0, text.Length);
                process.StandardInput.Close();
                var errors = process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException("espeak-ng failed: " + errors);
                }
            }
        }

        public void Dispose()
        {
        }
    }
}
