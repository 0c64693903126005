/*
 * Exercises the drawing-properties command end to end through the host API: each test builds a
 * drawing in memory, runs a command through Run with scripted editor input, and then checks the
 * drawing's summary information or the printed output. Run swaps in a fresh active document and
 * sets EVLEDOR_PRP for one call, and restores both afterwards. Each instance gets its own
 * temporary folder, which is created in the constructor and deleted with everything in it by
 * Dispose.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Xunit;

namespace EvleDor.DrawingProperties.Tests
{
    // The active document, EVLEDOR_PRP and the file beside the DLL belong to the whole process;
    // keeping every test in this one class keeps xunit from running them in parallel.
    public sealed class DrawingPropertiesCommandTests : IDisposable
    {
        /// <summary>
        /// The folder name contains a space. The editor cuts an answer at the first space unless
        /// the prompt allows spaces, so unquoted paths arriving whole also shows that the PRP
        /// prompt accepts spaces.
        /// </summary>
        private readonly string directory = Path.Combine(Path.GetTempPath(), "dp tests " + Guid.NewGuid().ToString("N"));

        public DrawingPropertiesCommandTests()
        {
            Directory.CreateDirectory(directory);
        }

        public void Dispose()
        {
            Directory.Delete(directory, true);
        }

        [Fact]
        public void SummaryInfoWritesPromptedPrpIntoDrawing()
        {
            string path = WritePrp("job.prp",
                "[Summary]\nTITLE=Plan\nSUBJECT=Site\nAUTHOR=Ann\nKEYWORDS=k1\nHYPERLINK=http://h\nCOMMENTS=c\n" +
                "[Statistics]\nLASTSAVEDBY=Bob\nREVISIONNUM=3\n[Custom]\nCUSTOM1a=Client\nCUSTOM1b=Acme\n");
            Database database = new Database("Plan.dwg");

            // The prompt answer is wrapped in double quotes, and the test expects them to be
            // stripped before the file is opened.
            string output = Run(command => command.ApplySummaryInfo(), database, "\"" + path + "\"\n");

            // Summary info is a snapshot, so the test copies it into a builder to read the written
            // values.
            DatabaseSummaryInfoBuilder written = new DatabaseSummaryInfoBuilder(database.SummaryInfo);
            Assert.Equal(
                "Plan|Site|Ann|k1|http://h|c|Bob|3",
                string.Join("|", written.Title, written.Subject, written.Author, written.Keywords,
                    written.HyperlinkBase, written.Comments, written.LastSavedBy, written.RevisionNumber));
            Assert.Equal("Acme", written.CustomPropertyTable["Client"]);
            // The expected counts are the eight standard fields in the file and one custom pair,
            // CUSTOM1a/CUSTOM1b, which the drawing holds as Client=Acme.
            Assert.Contains("written for Plan.dwg. Standard=8, Custom=1.", output);
        }

        [Fact]
        public void SummaryInfoReadPrintsFileNameFieldsAndCustomProperties()
        {
            Database database = new Database(Path.Combine(directory, "Site.dwg"));
            DatabaseSummaryInfoBuilder builder = new DatabaseSummaryInfoBuilder(database.SummaryInfo)
            {
                Title = "T", Subject = "S", Author = "A", Keywords = "K",
                HyperlinkBase = "H", Comments = "C", LastSavedBy = "L", RevisionNumber = "R"
            };
            builder.CustomPropertyTable["Client"] = "Acme";
            database.SummaryInfo = builder.ToDatabaseSummaryInfo();

            string output = Run(command => command.ReadSummaryInfo(), database, string.Empty);

            // The file is shown by name only, without the temp folder. Each line begins with a
            // newline, and nothing follows the last custom entry.
            Assert.Equal(
                "\n[DPCSUMMARYINFOREAD] File=Site.dwg\nTitle=T\nSubject=S\nAuthor=A\nKeywords=K\nHyperlinkBase=H" +
                "\nComments=C\nLastSavedBy=L\nRevisionNumber=R\nCustom[Client]=Acme",
                output);
        }

        [Fact]
        public void PrpPathComesFromVariableThenFileBesideDllThenPrompt()
        {
            string fromVariable = WritePrp("variable.prp", "[Summary]\nTITLE=Variable\n");
            string fromPrompt = WritePrp("prompt.prp", "[Summary]\nTITLE=Prompt\n");
            // This file sits beside the plug-in DLL and is shared by the whole process, so any
            // existing copy is saved and restored in the finally block.
            string beside = Path.Combine(Path.GetDirectoryName(typeof(DrawingPropertiesCommand).Assembly.Location)!, "DRAWING-PROPERTIES.prp");
            byte[]? besideBefore = File.Exists(beside) ? File.ReadAllBytes(beside) : null;
            try
            {
                File.WriteAllText(beside, "[Summary]\nTITLE=Beside\n");
                Database database = new Database("Plan.dwg");

                // With the variable set, its quoted path wins over both the file beside the DLL
                // and the prompt, and no prompt is printed.
                string output = Run(command => command.ApplySummaryInfo(), database, fromPrompt + "\n", "\"" + fromVariable + "\"");
                Assert.Equal("Variable", new DatabaseSummaryInfoBuilder(database.SummaryInfo).Title);
                Assert.DoesNotContain("PRP file path", output);

                // Run resets the variable to null, which removes it, so the file beside the DLL is
                // used and the prompt answer is never read.
                Run(command => command.ApplySummaryInfo(), database, fromPrompt + "\n");
                Assert.Equal("Beside", new DatabaseSummaryInfoBuilder(database.SummaryInfo).Title);

                File.Delete(beside);
                // With neither the variable nor the file beside the DLL present, the path comes
                // from the prompt.
                Run(command => command.ApplySummaryInfo(), database, fromPrompt + "\n");
                Assert.Equal("Prompt", new DatabaseSummaryInfoBuilder(database.SummaryInfo).Title);
            }
            finally
            {
                if (besideBefore == null)
                    File.Delete(beside);
                else
                    File.WriteAllBytes(beside, besideBefore);
            }
        }

        [Fact]
        public void EmptyAnswerCancelsAndMissingFileThrows()
        {
            Database database = new Database("Plan.dwg");
            DatabaseSummaryInfo before = database.SummaryInfo;

            // A blank answer cancels the command.
            string output = Run(command => command.ApplySummaryInfo(), database, "\n");

            Assert.Contains("Cancelled: no PRP path was supplied.", output);
            // Same-reference check: a cancelled run must not replace the drawing's summary info,
            // not even with equal values.
            Assert.Same(before, database.SummaryInfo);
            string missing = Path.Combine(directory, "missing.prp");
            // A missing file surfaces as an exception thrown out of Run, not as a printed message,
            // and Run's finally block still restores the shared state.
            FileNotFoundException exception = Assert.Throws<FileNotFoundException>(
                () => Run(command => command.ApplySummaryInfo(), database, missing + "\n"));
            Assert.Equal(missing, exception.FileName);
        }

        [Fact]
        public void PrpRulesDecideWhatReachesTheDrawing()
        {
            // Only [Summary] keys and complete CUSTOMna/CUSTOMnb pairs inside [Custom] count.
            // Lines before any section, comment lines starting with ';', other sections, pairs
            // missing a name or value, blank names or values, and indexes 0 and 11 are all
            // dropped.
            string path = WritePrp("rules.prp",
                "TITLE=before any section\n[Summary]\n; TITLE=comment\nSUBJECT=a=b\nAUTHOR=@[field]\n" +
                "[Other]\nKEYWORDS=other\nCUSTOM5a=Other\nCUSTOM5b=o\n[Custom]\n" +
                "CUSTOM1a=Client\nCUSTOM1b=Acme\nCUSTOM2a=NoValue\nCUSTOM3b=NoName\nCUSTOM4a=Blank\nCUSTOM4b=\nCUSTOM6a=\nCUSTOM6b=v\n" +
                "CUSTOM0a=Zero\nCUSTOM0b=z\nCUSTOM11a=Eleven\nCUSTOM11b=e\nCUSTOM10a=Ten\nCUSTOM10b=t\n");
            Database database = new Database("Plan.dwg");
            DatabaseSummaryInfoBuilder existing = new DatabaseSummaryInfoBuilder(database.SummaryInfo) { Author = "Old" };
            existing.CustomPropertyTable["CLIENT"] = "Old";
            database.SummaryInfo = existing.ToDatabaseSummaryInfo();

            // The answer is unquoted, so the path is taken as typed, space included.
            string output = Run(command => command.ApplySummaryInfo(), database, path + "\n");

            // Subject and Author are the two standard fields counted. Author ends empty and
            // replaces "Old", so a value starting with @[ is written as blank rather than skipped.
            Assert.Contains("Standard=2, Custom=2.", output);
            DatabaseSummaryInfoBuilder written = new DatabaseSummaryInfoBuilder(database.SummaryInfo);
            Assert.Equal(string.Empty, written.Title);
            Assert.Equal("a=b", written.Subject);
            Assert.Equal(string.Empty, written.Author);
            Assert.Equal(string.Empty, written.Keywords);
            StringBuilder custom = new StringBuilder();
            foreach (DictionaryEntry entry in written.CustomPropertyTable)
            {
                custom.Append(entry.Key).Append('=').Append(entry.Value).Append(';');
            }

            // The old CLIENT entry is gone, so the custom table is replaced, not merged. Ten
            // follows Client in file order even though index 11 appears before it in the file.
            Assert.Equal("Client=Acme;Ten=t;", custom.ToString());
        }

        [Fact]
        public void PrpThatIsNotUtf8IsReadWithDefaultEncoding()
        {
            // Written as Latin-1, é is the single byte E9, which is not valid UTF-8 on its own.
            byte[] bytes = Encoding.Latin1.GetBytes("[Summary]\nTITLE=Caf\u00e9\n");
            string path = Path.Combine(directory, "latin1.prp");
            File.WriteAllBytes(path, bytes);
            Database database = new Database("Plan.dwg");

            Run(command => command.ApplySummaryInfo(), database, path + "\n");

            // "[Summary]\nTITLE=" takes 9+1+6 = 16 bytes, so bytes 16 to 19 are "Caf" plus the é
            // byte, decoded the way the command is expected to fall back.
            Assert.Equal(Encoding.Default.GetString(bytes, 16, 4), new DatabaseSummaryInfoBuilder(database.SummaryInfo).Title);
        }

        private string WritePrp(string name, string content)
        {
            string path = Path.Combine(directory, name);
            File.WriteAllText(path, content);
            return path;
        }

        /// <summary>
        /// Runs a command as the host would, on a document over the given drawing whose editor
        /// reads the given input, and puts the active document and EVLEDOR_PRP back afterwards.
        /// </summary>
        private static string Run(Action<DrawingPropertiesCommand> command, Database database, string input, string? prpVariable = null)
        {
            // Both the active document and the environment variable are process-wide, so they are
            // captured here and put back whether or not the command throws.
            Document before = Application.DocumentManager.MdiActiveDocument;
            string? variableBefore = Environment.GetEnvironmentVariable("EVLEDOR_PRP");
            StringWriter output = new StringWriter();
            Application.DocumentManager.MdiActiveDocument = new Document(database, new Editor(new StringReader(input), output));
            // A null value removes the variable, so tests that pass no path run without one.
            Environment.SetEnvironmentVariable("EVLEDOR_PRP", prpVariable);
            try
            {
                command(new DrawingPropertiesCommand());
            }
            finally
            {
                Application.DocumentManager.MdiActiveDocument = before;
                Environment.SetEnvironmentVariable("EVLEDOR_PRP", variableBefore);
            }

            return output.ToString();
        }
    }
}
