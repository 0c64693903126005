/*
 * Two AutoCAD commands write and read the active drawing's summary information. DPCSUMMARYINFO
 * looks for a PRP file path in three places in turn: an environment variable, a file beside the
 * plugin assembly, and finally a command-line prompt. It parses that file with the nested template
 * reader, copies the standard fields and custom name/value pairs into a builder seeded from the
 * database's current SummaryInfo, and assigns the rebuilt info back. DPCSUMMARYINFOREAD prints the
 * same standard fields and every custom table entry to the command line. Neither command keeps
 * state between calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace EvleDor.DrawingProperties
{
    public sealed class DrawingPropertiesCommand
    {
        /// <summary>
        /// When this variable holds a non-blank value, it wins over both the file beside the DLL
        /// and the prompt.
        /// </summary>
        private const string PrpEnvironmentVariable = "EVLEDOR_PRP";

        [CommandMethod("DPCSUMMARYINFO")]
        public void ApplySummaryInfo()
        {
            Document document = Application.DocumentManager.MdiActiveDocument;
            if (document == null)
                throw new InvalidOperationException("No active drawing document is available.");

            Editor editor = document.Editor;
            // Null means neither scripted source applied, so only then is the user prompted.
            string prpPath = ResolveScriptedPrpPath(editor);
            if (string.IsNullOrWhiteSpace(prpPath))
            {
                // AllowSpaces lets a path containing spaces be typed without ending the input
                // early.
                PromptStringOptions promptOptions = new PromptStringOptions("\nPRP file path: ")
                {
                    AllowSpaces = true,
                    UseDefaultValue = false
                };

                PromptResult result = editor.GetString(promptOptions);
                if (result.Status != PromptStatus.OK || string.IsNullOrWhiteSpace(result.StringResult))
                {
                    editor.WriteMessage("\n[DPCSUMMARYINFO] Cancelled: no PRP path was supplied.");
                    return;
                }

                // Surrounding quotes are stripped, so input such as "my file.prp" with its quotes
                // becomes my file.prp.
                prpPath = result.StringResult.Trim().Trim('"');
            }

            // A missing file throws FileNotFoundException from ApplyPrp, which is not caught here
            // and ends the command.
            ApplyPrp(document.Database, prpPath, editor);
        }

        [CommandMethod("DPCSUMMARYINFOREAD")]
        public void ReadSummaryInfo()
        {
            Document document = Application.DocumentManager.MdiActiveDocument;
            if (document == null)
                throw new InvalidOperationException("No active drawing document is available.");

            // The builder is seeded from the stored SummaryInfo, so the values printed are those
            // currently in the database.
            DatabaseSummaryInfoBuilder builder = new DatabaseSummaryInfoBuilder(document.Database.SummaryInfo);
            Editor editor = document.Editor;

            editor.WriteMessage("\n[DPCSUMMARYINFOREAD] File={0}", Path.GetFileName(document.Database.Filename));
            editor.WriteMessage("\nTitle={0}", builder.Title);
            editor.WriteMessage("\nSubject={0}", builder.Subject);
            editor.WriteMessage("\nAuthor={0}", builder.Author);
            editor.WriteMessage("\nKeywords={0}", builder.Keywords);
            editor.WriteMessage("\nHyperlinkBase={0}", builder.HyperlinkBase);
            editor.WriteMessage("\nComments={0}", builder.Comments);
            editor.WriteMessage("\nLastSavedBy={0}", builder.LastSavedBy);
            editor.WriteMessage("\nRevisionNumber={0}", builder.RevisionNumber);

            // Custom entries are printed in whatever order the table enumerates them.
            foreach (DictionaryEntry entry in builder.CustomPropertyTable)
            {
                editor.WriteMessage("\nCustom[{0}]={1}", entry.Key, entry.Value);
            }
        }

        /// <summary>
        /// Loads the template, overlays its values on a builder holding the existing summary, and
        /// writes the result back. Fields that the template does not mention keep their current
        /// values.
        /// </summary>
        private static void ApplyPrp(Database database, string prpPath, Editor editor)
        {
            if (!File.Exists(prpPath))
                throw new FileNotFoundException("PRP file not found.", prpPath);

            PrpTemplate template = PrpTemplate.Read(prpPath);
            DatabaseSummaryInfoBuilder builder = new DatabaseSummaryInfoBuilder(database.SummaryInfo);

            // Read upper-cases every key, so these uppercase labels match regardless of how the
            // file spells them. Unrecognised keys are skipped silently but still counted in the
            // final message.
            foreach (KeyValuePair<string, string> entry in template.StandardUpdates)
            {
                switch (entry.Key)
                {
                    case "TITLE":
                        builder.Title = entry.Value;
                        break;
                    case "SUBJECT":
                        builder.Subject = entry.Value;
                        break;
                    case "AUTHOR":
                        builder.Author = entry.Value;
                        break;
                    case "KEYWORDS":
                        builder.Keywords = entry.Value;
                        break;
                    case "HYPERLINK":
                        builder.HyperlinkBase = entry.Value;
                        break;
                    case "COMMENTS":
                        builder.Comments = entry.Value;
                        break;
                    case "LASTSAVEDBY":
                        builder.LastSavedBy = entry.Value;
                        break;
                    case "REVISIONNUM":
                        builder.RevisionNumber = entry.Value;
                        break;
                }
            }

            IDictionary properties = builder.CustomPropertyTable;
            foreach (KeyValuePair<string, string> entry in template.CustomProperties)
            {
                // Any existing key differing only in case is removed first, so a template name
                // "Project" replaces a stored "PROJECT" instead of sitting beside it.
                RemoveCaseInsensitive(properties, entry.Key);
                properties[entry.Key] = entry.Value;
            }

            // Changes made on the builder have no effect on the drawing until this assignment.
            database.SummaryInfo = builder.ToDatabaseSummaryInfo();
            editor.WriteMessage(
                "\n[DPCSUMMARYINFO] SummaryInfo API update written for {0}. Standard={1}, Custom={2}.",
                Path.GetFileName(database.Filename),
                template.StandardUpdates.Count,
                template.CustomProperties.Count);
        }

        private static string? ResolveScriptedPrpPath(Editor editor)
        {
            string? fromEnvironment = Environment.GetEnvironmentVariable(PrpEnvironmentVariable);
            if (!string.IsNullOrWhiteSpace(fromEnvironment))
                return fromEnvironment.Trim().Trim('"');

            // When no directory can be derived from the assembly location, there is no place to
            // look for a beside-the-DLL file.
            string? dllDirectory = Path.GetDirectoryName(typeof(DrawingPropertiesCommand).Assembly.Location);
            if (string.IsNullOrWhiteSpace(dllDirectory))
                return null;

            string beside = Path.Combine(dllDirectory, "DRAWING-PROPERTIES.prp");
            if (File.Exists(beside))
            {
                editor.WriteMessage("\n[DPCSUMMARYINFO] Using PRP file beside plugin DLL: {0}", beside);
                return beside;
            }

            return null;
        }

        /// <summary>
        /// Keys are collected before any removal because changing an IDictionary while enumerating
        /// it invalidates the enumerator. Non-string keys are never matched.
        /// </summary>
        private static void RemoveCaseInsensitive(IDictionary properties, string key)
        {
            List<object> keysToRemove = new List<object>();
            foreach (DictionaryEntry entry in properties)
            {
                string? existingKey = entry.Key as string;
                if (existingKey != null && string.Equals(existingKey, key, StringComparison.OrdinalIgnoreCase))
                    keysToRemove.Add(entry.Key);
            }

            foreach (object keyToRemove in keysToRemove)
            {
                properties.Remove(keyToRemove);
            }
        }

        /// <summary>
        /// Parses an INI-style PRP file into standard field updates and up to ten custom property
        /// pairs. Both dictionaries ignore case, so a later duplicate key overwrites an earlier
        /// one.
        /// </summary>
        private sealed class PrpTemplate
        {
            public Dictionary<string, string> StandardUpdates { get; } =
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            public Dictionary<string, string> CustomProperties { get; } =
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            public static PrpTemplate Read(string path)
            {
                string[] lines = ReadLines(path);
                PrpTemplate template = new PrpTemplate();

                // Until the first header appears the section is empty, so any key lines before it
                // are ignored.
                string section = string.Empty;
                // Custom names (suffix a) and custom values (suffix b) are held by index until
                // every line has been read, because a pair's two halves may appear in either
                // order.
                Dictionary<int, string> customA = new Dictionary<int, string>();
                Dictionary<int, string> customB = new Dictionary<int, string>();

                foreach (string rawLine in lines)
                {
                    string line = rawLine.Trim();
                    if (line.Length == 0 || line.StartsWith(";", StringComparison.Ordinal))
                        continue;

                    if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                    {
                        // A header such as "[ summary ]" becomes "SUMMARY".
                        section = line.Substring(1, line.Length - 2).Trim().ToUpperInvariant();
                        continue;
                    }

                    // Only the first '=' splits the line, so "Title=a=b" gives key Title and value
                    // "a=b".
                    int equalsIndex = line.IndexOf('=');
                    if (equalsIndex < 0)
                        continue;

                    string key = line.Substring(0, equalsIndex).Trim();
                    string value = line.Substring(equalsIndex + 1).Trim();
                    // A value beginning with "@[" is replaced by an empty string, so that field is
                    // written blank.
                    if (value.StartsWith("@[", StringComparison.Ordinal))
                        value = string.Empty;

                    // SUMMARY and STATISTICS both feed the standard updates. If a key repeats, the
                    // last occurrence wins.
                    if (section == "SUMMARY" || section == "STATISTICS")
                    {
                        template.StandardUpdates[key.ToUpperInvariant()] = value;
                        continue;
                    }

                    if (section != "CUSTOM")
                        continue;

                    int index;
                    if (TryGetCustomIndex(key, 'a', out index))
                    {
                        customA[index] = value;
                    }
                    else if (TryGetCustomIndex(key, 'b', out index))
                    {
                        customB[index] = value;
                    }
                }

                // A pair is kept only when both halves exist and are non-empty. For example,
                // CUSTOM3a=Project with CUSTOM3b=Alpha gives Project=Alpha, while a CUSTOM4a
                // without a CUSTOM4b is dropped. When two indices share a name, the higher index
                // wins.
                for (int i = 1; i <= 10; i++)
                {
                    string customName;
                    string customValue;
                    if (customA.TryGetValue(i, out customName) &&
                        customB.TryGetValue(i, out customValue) &&
                        customName.Length > 0 &&
                        customValue.Length > 0)
                    {
                        template.CustomProperties[customName] = customValue;
                    }
                }

                return template;
            }

            private static string[] ReadLines(string path)
            {
                try
                {
                    // The decoder is set to throw on invalid bytes, so a file that is not valid
                    // UTF-8 raises DecoderFallbackException and is read again with
                    // Encoding.Default.
                    return File.ReadAllLines(path, new UTF8Encoding(false, true));
                }
                catch (DecoderFallbackException)
                {
                    return File.ReadAllLines(path, Encoding.Default);
                }
            }

            private static bool TryGetCustomIndex(string key, char suffix, out int index)
            {
                index = 0;
                // Eight characters is the shortest usable key: the six-letter prefix, one digit
                // and the suffix. The prefix is matched ignoring case.
                if (key.Length < 8 || !key.StartsWith("CUSTOM", StringComparison.OrdinalIgnoreCase))
                    return false;

                // The suffix check is case-sensitive, so "CUSTOM1A" is not treated as a name key.
                if (key[key.Length - 1] != suffix)
                    return false;

                // The digits between the prefix and the suffix are parsed and must fall between 1
                // and 10. For example, "CUSTOM10b" yields "10", which gives index 10.
                return int.TryParse(key.Substring(6, key.Length - 7), out index) && index >= 1 && index <= 10;
            }
        }
    }
}
