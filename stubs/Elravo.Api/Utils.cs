// Stand-in of the host SDK's utilities (elravo:draft is not to be had here): small, real
// implementations of what the plugin calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Elravo.Utils.Data;

namespace Elravo.Utils
{
    public enum LogEntryType
    {
        Message,
        Failed
    }
}

namespace Elravo.Utils.Data
{
    public class ChunkedMemoryStream : MemoryStream
    {
        public ChunkedMemoryStream(byte[] aBuffer) : base(aBuffer)
        {
        }
    }
}

namespace Elravo.Utils.StaticUtils
{
    public static class StringUtils
    {
        public static bool IsNullOrEmpty(string aText)
        {
            return string.IsNullOrEmpty(aText);
        }

        // "\r\n" and "\r" become "\n", or "\r\n" with aToLineFeed false
        public static string NormalizeNewLines(string aText, bool aToLineFeed)
        {
            return aText?.Replace("\r\n", "\n").Replace('\r', '\n').Replace("\n", aToLineFeed ? "\n" : "\r\n");
        }

        public static string LimitString(string aText, int aMaxLength)
        {
            return (aText == null || aText.Length <= aMaxLength) ? aText : aText.Substring(0, aMaxLength);
        }

        // the first letter of each word upper case, the others as they are
        public static string ToTitleCase(string aText)
        {
            var chars = aText.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                if (i == 0 || !char.IsLetterOrDigit(chars[i - 1]))
                {
                    chars[i] = char.ToUpperInvariant(chars[i]);
                }
            }
            return new string(chars);
        }

        // aCompatibility also folds compatibility forms (e.g. ligatures); aReplacements maps
        // characters that have no decomposition (e.g. 'ß') first
        public static string RemoveDiacritics(string aText, bool aCompatibility, IDictionary<char, string> aReplacements)
        {
            var builder = new StringBuilder();
            foreach (var c in aText.Normalize(aCompatibility ? NormalizationForm.FormKD : NormalizationForm.FormD))
            {
                if (aReplacements != null && aReplacements.ContainsKey(c))
                {
                    builder.Append(aReplacements[c]);
                }
                else if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                {
                    builder.Append(c);
                }
            }
            return builder.ToString().Normalize(NormalizationForm.FormC);
        }

        public static int CountSubstrings(this string aText, string aPattern)
        {
            int count = 0;
            for (int i = (aText ?? string.Empty).IndexOf(aPattern); i >= 0; i = aText.IndexOf(aPattern, i + aPattern.Length))
            {
                count++;
            }
            return count;
        }
    }

    public static class FileUtils
    {
        public static string ToFilename(string aName)
        {
            return new string(aName.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
        }

        public static ChunkedMemoryStream ReadFileIntoMemoryStream(string aFile)
        {
            return new ChunkedMemoryStream(File.ReadAllBytes(aFile));
        }
    }

    public static class CollectionUtils
    {
        public static void AddRange<T>(this HashSet<T> aSet, IEnumerable<T> aItems)
        {
            aSet.UnionWith(aItems);
        }
    }
}

namespace Elravo.Utils.Manifests
{
    // Mono's WindowsBase lacks Dispatcher.Invoke(Action); there is no UI thread here anyway, so
    // ApplicationManifest.UiDispatcher stays null.
    public class UiDispatcher
    {
        private readonly System.Threading.Thread mThread = System.Threading.Thread.CurrentThread;

        public bool CheckAccess()
        {
            return System.Threading.Thread.CurrentThread == mThread;
        }

        public void Invoke(Action aAction)
        {
            lock (this)
            {
                aAction();
            }
        }
    }

    public class Logger
    {
        public void DumpException(Exception aException, string aText)
        {
            Console.WriteLine("[Log] " + aText + ": " + aException);
        }
    }

    public class ApplicationManifest
    {
        private static readonly Logger sLogger = new Logger();

        public static ApplicationManifest Instance { get; } = new ApplicationManifest();

        public UiDispatcher UiDispatcher { get; set; }

        public static Logger GetLogger()
        {
            return sLogger;
        }
    }
}

namespace elravo.Models.Assets.Manager
{
    public static class AssetManager
    {
        public static List<Guid> GetAssetPartitions()
        {
            return new List<Guid>();
        }

        // imports finish before ImportAsset/ChangeAsset return, so the partitions are always clean
        public static bool IsClean(List<Guid> aPartitions, bool aIncludeRunning)
        {
            return true;
        }
    }
}
