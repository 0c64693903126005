// Stand-in for the CAD host's .NET API (the Autodesk.AutoCAD.* namespaces), which no registry
// serves and whose host cannot run here. It holds only the members that the plug-in, the example
// start and the tests call: a drawing's summary information kept in memory, and an editor that
// reads and writes the text streams handed to it.
using System;
using System.Collections;
using System.Collections.Specialized;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.Runtime
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName)
        {
            GlobalName = globalName;
        }

        public string GlobalName { get; }
    }

    public sealed class Exception : System.Exception
    {
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    public sealed class DocumentCollection
    {
        public Document MdiActiveDocument { get; set; }
    }

    public sealed class Document
    {
        public Document(Database database, Editor editor)
        {
            Database = database;
            Editor = editor;
        }

        public Database Database { get; }

        public Editor Editor { get; }
    }
}

namespace Autodesk.AutoCAD.DatabaseServices
{
    public sealed class Database
    {
        public Database(string filename)
        {
            Filename = filename;
        }

        public string Filename { get; }

        // A new drawing starts with empty fields and no custom properties.
        public DatabaseSummaryInfo SummaryInfo { get; set; } = new DatabaseSummaryInfo(null);
    }

    /// <summary>
    /// A snapshot: it keeps its own copy of a builder's values, so later changes to that builder
    /// do not reach it.
    /// </summary>
    public sealed class DatabaseSummaryInfo
    {
        internal DatabaseSummaryInfo(DatabaseSummaryInfoBuilder source)
        {
            Values = new DatabaseSummaryInfoBuilder(source);
        }

        internal DatabaseSummaryInfoBuilder Values { get; }
    }

    public sealed class DatabaseSummaryInfoBuilder
    {
        public DatabaseSummaryInfoBuilder(DatabaseSummaryInfo info)
            : this(info.Values)
        {
        }

        internal DatabaseSummaryInfoBuilder(DatabaseSummaryInfoBuilder source)
        {
            if (source == null)
                return;

            Title = source.Title;
            Subject = source.Subject;
            Author = source.Author;
            Keywords = source.Keywords;
            HyperlinkBase = source.HyperlinkBase;
            Comments = source.Comments;
            LastSavedBy = source.LastSavedBy;
            RevisionNumber = source.RevisionNumber;
            foreach (DictionaryEntry entry in source.CustomPropertyTable)
            {
                CustomPropertyTable.Add(entry.Key, entry.Value);
            }
        }

        public string Title { get; set; } = string.Empty;

        public string Subject { get; set; } = string.Empty;

        public string Author { get; set; } = string.Empty;

        public string Keywords { get; set; } = string.Empty;

        public string HyperlinkBase { get; set; } = string.Empty;

        public string Comments { get; set; } = string.Empty;

        public string LastSavedBy { get; set; } = string.Empty;

        public string RevisionNumber { get; set; } = string.Empty;

        // Keys are compared exactly, so names that differ only in case are separate entries.
        public IDictionary CustomPropertyTable { get; } = new OrderedDictionary();

        public DatabaseSummaryInfo ToDatabaseSummaryInfo()
        {
            return new DatabaseSummaryInfo(this);
        }
    }
}

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus
    {
        OK,
        Cancel
    }

    public sealed class PromptStringOptions
    {
        public PromptStringOptions(string message)
        {
            Message = message;
        }

        public string Message { get; }

        public bool AllowSpaces { get; set; }

        public bool UseDefaultValue { get; set; }
    }

    public sealed class PromptResult
    {
        internal PromptResult(PromptStatus status, string stringResult)
        {
            Status = status;
            StringResult = stringResult;
        }

        public PromptStatus Status { get; }

        public string StringResult { get; }
    }

    /// <summary>
    /// The host's command line: prompts and messages go to the output, answers come from the
    /// input, one line each.
    /// </summary>
    public sealed class Editor
    {
        private readonly TextReader input;
        private readonly TextWriter output;

        public Editor(TextReader input, TextWriter output)
        {
            this.input = input;
            this.output = output;
        }

        public void WriteMessage(string format, params object[] args)
        {
            output.Write(format, args);
        }

        public PromptResult GetString(PromptStringOptions options)
        {
            output.Write(options.Message);
            string line = input.ReadLine();
            if (line == null)
                return new PromptResult(PromptStatus.Cancel, string.Empty);

            // Without AllowSpaces a space ends the answer, as it does on the host's command line.
            int space = line.IndexOf(' ');
            if (!options.AllowSpaces && space >= 0)
                line = line.Substring(0, space);

            return new PromptResult(PromptStatus.OK, line);
        }
    }
}
