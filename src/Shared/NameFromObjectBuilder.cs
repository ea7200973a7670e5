/*
 * Turns a name template such as "%SpeakerDisplayName%_%ShortId%" into an identifier-style name by
 * splitting the template on '%' and expanding each enclosed variable from an ObjectProxy.
 * GenerateName walks the split pieces and sends each closed variable to one of three places: the
 * speaker/parent handler, a direct property read, or a dotted-path read. It then passes the joined
 * text through ToTechnicalNameEx, which leaves only ASCII letters, digits and single underscores.
 * FirstInvalidKeyword and ExtractKeywords use the same '%' pairing to check a template without
 * needing an object. Both variable sets hold lowercase names, so every lookup against a lowered
 * keyword ignores case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Elravo.Utils.StaticUtils;
using System.Text.RegularExpressions;
using Elravo.Api;
using Elravo.Api.Plugins;
using System.IO;

namespace Elravo.VoiceOverHelper.Shared
{
    public static class NameFromObjectBuilder
    {
        /// <summary>
        /// Character used to mark a template variable inside the name format string
        /// </summary>
        public const string SeparatorToken = "%";

        /// <summary>
        /// Written in place of a speaker variable when the object's "Speaker" property is not an
        /// ObjectProxy, including when it is null.
        /// </summary>
        public const string NoSpeakerValue = "NoSpeaker";

        /// <summary>
        /// Length passed to StringUtils.LimitString for the speaker and parent names expanded by
        /// HandleSpecialFormatVars; the hex ids and the parent index are not limited.
        /// </summary>
        public const int MaxVarResultLength = 32;

        /// <summary>
        /// Creates a readable object name from an object's properties. 
        /// </summary>
        /// <param name="aNameFormat">
        /// The name format describes the result by containing variables marked with a '%' character before and after. 
        /// Examples of valid variables: %ShortId%, %DisplayName%, %SpeakerDisplayName%, %Speaker.DisplayName%
        /// </param>
        public static string GenerateName(string aNameFormat, ObjectProxy aSourceObject, AsyncTask aTask = null)
        {
            // The capturing group keeps each '%' as its own element, so "A%ShortId%" splits to
            // "A", "%", "ShortId", "%", "". The empty pieces that appear around adjacent or edge
            // separators are skipped below.
            string[] split = Regex.Split(aNameFormat, "(" + SeparatorToken + ")");

            var genBuilder = new StringBuilder();

            // Collects the text between an opening and a closing '%'. If the template ends while
            // still inside a variable, as in "Line_%Short", the collected text is never appended
            // and contributes nothing.
            string varBuilder = string.Empty;

            string last = string.Empty;

            // Flipped by each '%', so separators pair up strictly in order: the first opens a
            // variable and the next closes it.
            bool insideVariable = false;

            foreach (string cur in split)
            {
                if (cur == "")
                {   //string is empty > continue!
                    continue;
                }

                if (cur == SeparatorToken)
                {   //current string is the separator token

                    if (insideVariable)
                    {   //already searching inside a var? 

                        if (last == SeparatorToken)
                        {
                            genBuilder.Append(cur);
                        }

                        // attempt to expand var in var builder
                        string lowerVarName = varBuilder.ToLowerInvariant();

                        // Speaker and parent variables need related objects rather than a property
                        // of the source, so they go to HandleSpecialFormatVars.
                        if (BuiltInSpecializedFormatVars.Contains(lowerVarName))
                        {
                            HandleSpecialFormatVars(lowerVarName, genBuilder, aSourceObject);
                        }
                        else if (BuiltInFormatVars.Contains(lowerVarName))
                        {
                            // "Id" is read with the original casing of varBuilder and written in
                            // hex, e.g. 255 becomes "0xFF".
                            if (lowerVarName == "id")
                                genBuilder.Append(string.Format("0x{0:X}", aSourceObject[varBuilder]));
                            else
                                genBuilder.Append(aSourceObject[lowerVarName]);
                        }
                        else if (varBuilder.Contains("."))
                        {
                            // A dotted name is passed to the indexer with its original casing. If
                            // that lookup throws, the variable expands to nothing and no warning
                            // is added.
                            try
                            {
                                genBuilder.Append(aSourceObject[varBuilder]);
                            }
                            catch (Exception)
                            {
                                //do nothing...
                            }
                        }
                        else
                        {
                            if (null != aTask)
                                aTask.AddMessage("Format string contained unknown var \"" + varBuilder + "\". Remember: Template properties are case-sensitive! ", EntryType.Warning);

                            // The unknown name is kept in quotes; the final ToTechnicalNameEx
                            // turns each quote into an underscore unless an underscore already
                            // precedes it.
                            genBuilder.Append("\"" + varBuilder + "\"");
                        }
                        varBuilder = string.Empty;

                        insideVariable = false;
                    }
                    else
                    {   //not yet searching inside a var? let's start!

                        insideVariable = true;
                    }

                    continue;
                }
                
                if (insideVariable)
                {   //not the token, but inside var? -> fill in the value

                    varBuilder += cur;
                }
                else
                {   //neither inside var or the token? -> just direct append to final 

                    genBuilder.Append(cur);
                }

                last = cur;
            }

            // Every expanded value, including hex ids and length-limited names, goes through the
            // same conversion, so the result holds only ASCII letters, digits and underscores.
            return ToTechnicalNameEx(genBuilder.ToString());
        }

        /// <summary>
        /// Returns '\0' for a null or empty builder, so ToTechnicalName's check for a preceding
        /// underscore is false at the start of the text.
        /// </summary>
        public static char LastChar(this StringBuilder aSb)
        {
            if (aSb == null || aSb.Length == 0)
                return '\0';
            return aSb[aSb.Length-1];
        }

        /// <summary>
        /// Keeps ASCII letters and digits and turns every other character into '_'. With
        /// aReduceUnderScore set, no '_' is added directly after another, and spaces are dropped
        /// entirely unless aRemoveSpace is set. With both flags true, "Hello, World!" becomes
        /// "Hello", then ',' gives '_', the space is skipped because '_' precedes it, then "World",
        /// and '!' gives '_', for "Hello_World_".
        /// </summary>
        private static string ToTechnicalName(this string aString, bool aRemoveSpace = false, bool aReduceUnderScore = true)
        {
            if (String.IsNullOrEmpty(aString))
                return aString;

            var builder = new StringBuilder(aString.Length);
            foreach (var c in aString)
            {
                if (c == ' ')
                {
                    if(aRemoveSpace && (!aReduceUnderScore || LastChar(builder) != '_'))
                        builder.Append('_');
                    continue;
                }

                // Accented and other non-ASCII letters fail this range test and become '_'.
                if (c >= '0' && c <= '9' || c >= 'A' && c <= 'Z' || c >= 'a' && c <= 'z')
                {
                    builder.Append(c);
                    continue;
                }

                if(aReduceUnderScore && LastChar(builder) == '_')
                    continue;

                builder.Append('_');
                
            }

            var result = builder.ToString();
            // A leading digit is prefixed with "_", so "3Men" becomes "_3Men".
            if (result.Length > 0 && Char.IsDigit(result[0]))
                return "_" + result;
            return result;
        }

        /// <summary>
        /// Title-cases the text and removes diacritics through StringUtils, then runs the
        /// technical-name pass with spaces collapsed into single underscores. Null or empty input
        /// is returned unchanged.
        /// </summary>
        public static string ToTechnicalNameEx(string aString)
        {
            if (!String.IsNullOrEmpty(aString))
                return StringUtils.RemoveDiacritics(StringUtils.ToTitleCase(aString), false, null).ToTechnicalName(true, true);
            return aString;
        }

        /// <summary>
        /// Returns the first keyword, lowercased, that is neither a built-in name nor a well-formed
        /// dotted name, or null when every keyword passes. A dotted name is rejected when it starts
        /// or ends with '.' or when StringUtils.CountSubstrings reports more than one dot.
        /// </summary>
        public static string FirstInvalidKeyword(string aNameFormat)
        {
            var keywords = ExtractKeywords(aNameFormat);

            foreach (var keyword in keywords)
            {
                var lower = keyword.ToLowerInvariant();
                // Dotted keywords skip the built-in check and pass on their shape alone; whether
                // the path exists only shows up when GenerateName reads it.
                if (!lower.Contains("."))
                {
                    if (BuiltInSpecializedFormatVars.Contains(lower)
                        || BuiltInFormatVars.Contains(lower))
                        continue;
                    return lower;
                }

                if (lower.StartsWith(".") || lower.EndsWith(".") || StringUtils.CountSubstrings(lower, ".") > 1)
                {
                    return lower;
                }
            }

            return null;
        }

        /// <summary>
        /// Extracts the keywords used in "aNameFormat".
        /// </summary>
        public static List<string> ExtractKeywords(string aNameFormat)
        {
            // Uses the same pairing as GenerateName: text outside '%' pairs is ignored and an
            // unclosed trailing variable is not returned, so "%A%x%B" yields only "A". Keywords
            // keep their casing, and duplicates are kept.
            string[] split = Regex.Split(aNameFormat, "(" + SeparatorToken + ")");

            var foundKeywords = new List<string>();

            string varBuilder = string.Empty;

            bool parsingFormat = false;

            foreach (string curToken in split)
            {
                if (curToken == "")
                {   
                    // string is empty > continue!
                    continue;
                }

                if (curToken == SeparatorToken)
                {   
                    // current string is the separator token

                    if (parsingFormat)
                    {   
                        // End of keyword
                        foundKeywords.Add(varBuilder);

                        varBuilder = string.Empty;

                        parsingFormat = false;
                    }
                    else
                    {   //start parsing next keyword
                        parsingFormat = true;
                    }
                }
                else if (parsingFormat)
                {   
                    //Not a separator token, but parsing a keyword. -> fill in the value
                    varBuilder += curToken;
                }
            }

            return foundKeywords;
        }

        /// <summary>
        /// Names handled by HandleSpecialFormatVars, stored lowercased so the Contains checks in
        /// GenerateName and FirstInvalidKeyword match any casing in the template.
        /// </summary>
        public static HashSet<string> BuiltInSpecializedFormatVars = new HashSet<string>()
            {
                "SpeakerTechnicalName".ToLowerInvariant(),
                "SpeakerId".ToLowerInvariant(),
                "SpeakerDisplayName".ToLowerInvariant(),

                "ParentTechnicalName".ToLowerInvariant(),
                "ParentId".ToLowerInvariant(),
                "ParentDisplayName".ToLowerInvariant(),
            
                "ParentIndex".ToLowerInvariant(),
            };

        /// <summary>
        /// Names read straight from the source object's indexer in lowercase. The exception is
        /// "id", which GenerateName reads with the template's casing and formats as "0x"-prefixed
        /// hex.
        /// </summary>
        public static HashSet<string> BuiltInFormatVars = new HashSet<string>()
            {
                "DisplayName".ToLowerInvariant(),
                "TechnicalName".ToLowerInvariant(),
                "TemplateName".ToLowerInvariant(),
                "ShortId".ToLowerInvariant(),
                "Id".ToLowerInvariant(),
            };

        /// <summary>
        /// Compares the already lowercased aKeyword with each specialized name and appends the
        /// expansion to aFinalName. Any exception from the lookups is swallowed, and because each
        /// branch appends only as its last step, nothing is appended for that variable.
        /// </summary>
        private static void HandleSpecialFormatVars(string aKeyword, StringBuilder aFinalName, ObjectProxy aSourceObject)
        {
            try
            {
                char[] invalidChars = Path.GetInvalidFileNameChars();
                if (aKeyword == "SpeakerTechnicalName".ToLowerInvariant())
                {
                    // speakerTechnicalName
                    var speaker = aSourceObject["Speaker"] as ObjectProxy;
                    aFinalName.Append(speaker != null ? StringUtils.LimitString(speaker.GetTechnicalName(), MaxVarResultLength) : NoSpeakerValue);
                }
                else if (aKeyword == "SpeakerId".ToLowerInvariant())
                {
                    // speakerId
                    var speaker = aSourceObject["Speaker"] as ObjectProxy;
                    // Speaker and parent ids are plain hex without the "0x" prefix used for %Id%,
                    // so 255 becomes "FF".
                    aFinalName.Append(speaker != null ? speaker.Id.ToString("X") : NoSpeakerValue);
                }
                else if (aKeyword == "SpeakerDisplayName".ToLowerInvariant())
                {
                    // speakerDisplayName
                    var speaker = aSourceObject["Speaker"] as ObjectProxy;
                    if (speaker != null)
                    {
                        // Characters listed by Path.GetInvalidFileNameChars are removed before the
                        // length limit is applied.
                        var formattedDisplayName = new string(speaker.GetDisplayName().Where(a => !invalidChars.Contains(a)).ToArray());
                        aFinalName.Append(StringUtils.LimitString(formattedDisplayName, MaxVarResultLength));
                    }
                    else
                        aFinalName.Append(NoSpeakerValue);
                }
                else if (aKeyword == "ParentTechnicalName".ToLowerInvariant())
                {  // parentTechnicalName
                   var parent = aSourceObject.GetParent();
                    aFinalName.Append(StringUtils.LimitString(parent.GetTechnicalName(), MaxVarResultLength));
                }
                else if (aKeyword == "ParentId".ToLowerInvariant())
                {  // parentId
                   var parent = aSourceObject.GetParent();
                    aFinalName.Append(parent.Id.ToString("X"));
                }
                else if (aKeyword == "ParentDisplayName".ToLowerInvariant())
                {  //parentDisplayName
                   var parent = aSourceObject.GetParent();
                    var displayName = parent.GetDisplayName();
                    var formattedDisplayName = new string(displayName.Where(a => !invalidChars.Contains(a)).ToArray());
                    aFinalName.Append(StringUtils.LimitString(formattedDisplayName, MaxVarResultLength));
                }
                else if (aKeyword == "ParentIndex".ToLowerInvariant())
                {  //parentIndex
                   var parent = aSourceObject.GetParent();
                    var index = parent.GetChildren().IndexOf(aSourceObject);
                    // The source object's position among its parent's children, zero-padded to
                    // four digits, so index 7 becomes "0007".
                    aFinalName.Append(index.ToString("D4"));
                }
            }
            catch (Exception)
            { }
        }
    }
}
