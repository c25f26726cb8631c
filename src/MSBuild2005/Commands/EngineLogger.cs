/*
 * Forwards MSBuild engine events to a Visual Studio output pane as text, and records each error
 * and warning as a BuildEvent for later retrieval. Initialize subscribes the handlers to the event
 * source. Errors and warnings are both recorded and written, while the other handlers only write
 * when the logger's verbosity is high enough. All text passes through WriteLine to WriteOutput,
 * the one place the pane is touched. The events list fills up during the build and is copied out
 * on each read of BuildEvents.
 */
namespace BranoMex.Oxygene.MSBuild
{
    using System;
    using System.Collections;
    using System.Globalization;
    using System.Text;
    using Microsoft.Build.Framework;
    using Microsoft.Build.Utilities;
    using Microsoft.VisualStudio.Shell.Interop;
    using BranoMex.Oxygene.VisualStudio.Build;
    using BranoMex.Oxygene.MSBuild.Properties;

    /// <summary>
    /// Represents a logger that capture build events into an OutputWindowPane
    /// </summary>
    public class EngineLogger : Logger
    {
        /// <summary>
        /// The pane is used without a null check, so every write depends on it being set by the
        /// constructor.
        /// </summary>
        private IVsOutputWindowPane pane;

        /// <summary>
        /// Holds BuildErrorEvent and BuildWarningEvent objects in arrival order; nothing here
        /// removes them, so they pile up for as long as the logger stays registered.
        /// </summary>
        private ArrayList events = new ArrayList();

        /// <summary>
        /// Creates an instance of the <see cref="EngineLogger"/> class
        /// which writes messages to <paramref name="pane"/>.
        /// </summary>
        public EngineLogger(IVsOutputWindowPane pane)
        {
            this.pane = pane;
        }

        private string FormatPrefix(string level, string file, int column, int line, string code, string text) {
            StringBuilder result = new StringBuilder();
            
            if (!String.IsNullOrEmpty(file)) {
                result.Append(file);
                if (column > 0 || line > 0) {
                    result.Append("(");
                    if (line > 0) {
                        result.Append(line);
                    }
                    if (column > 0) {
                        result.AppendFormat(",{0}", column);
                    }
                    result.Append(")");
                }
            }
            result.AppendFormat(" : {0} : ", level);
            if (code != null && code != "")
                result.AppendFormat("({0}) ", code);
            result.Append(text);

            return result.ToString();
        }

        /// <summary>
        /// Copies into a fresh array, so a caller's result does not change when later events
        /// arrive.
        /// </summary>
        private BuildEvent[] GatherBuildData() {
            var result = new BuildEvent[this.events.Count];
            this.events.CopyTo(result);
            return result;
        }

        protected void OnErrorRaised(object sender, BuildErrorEventArgs args)
        {
            this.events.Add(
                new BuildErrorEvent(args.Subcategory, args.Code, args.File, args.LineNumber - 1,
                    args.ColumnNumber - 1, args.EndLineNumber <= 0 ? args.LineNumber - 1 : args.EndLineNumber - 1, args.EndColumnNumber - 1, args.Message, args.HelpKeyword, args.SenderName,
                    args.Timestamp, args.ThreadId));
            WriteLine(FormatPrefix(Strings.strError, args.File, args.ColumnNumber, args.LineNumber, args.Code, args.Message));
        }

        /// <summary>
        /// Same conversion and recording as for errors; only the event type and the level text
        /// differ.
        /// </summary>
        protected void OnWarningRaised(object sender, BuildWarningEventArgs args)
        {
            this.events.Add(
                new BuildWarningEvent(args.Subcategory, args.Code, args.File, args.LineNumber - 1,
                    args.ColumnNumber -1, args.EndLineNumber <= 0 ? args.LineNumber - 1 : args.EndLineNumber  - 1, args.EndColumnNumber - 1, args.Message, args.HelpKeyword, args.SenderName,
                    args.Timestamp, args.ThreadId));
            WriteLine(FormatPrefix(Strings.strWarning, args.File, args.ColumnNumber, args.LineNumber, args.Code, args.Message));
        }

        /// <summary>
        /// Higher importance shows at lower verbosity: High from Minimal, Normal from Normal, Low
        /// from Detailed, and Diagnostic shows every message.
        /// </summary>
        protected void OnMessageRaised(object sender, BuildMessageEventArgs args)
        {
            if (this.IsVerbosityAtLeast(LoggerVerbosity.Diagnostic) ||
                (args.Importance == MessageImportance.High && this.IsVerbosityAtLeast(LoggerVerbosity.Minimal)) ||
                (args.Importance == MessageImportance.Normal && this.IsVerbosityAtLeast(LoggerVerbosity.Normal)) ||
                (args.Importance == MessageImportance.Low && this.IsVerbosityAtLeast(LoggerVerbosity.Detailed))) {
                
                this.WriteLine(args.Message);
            }
        }

        /// <summary>
        /// Task and target start and finish lines appear only at Diagnostic verbosity.
        /// </summary>
        protected void OnTaskStarted(object sender, TaskStartedEventArgs args)
        {
            if (IsVerbosityAtLeast(LoggerVerbosity.Diagnostic))
            {
                this.WriteLine(Strings.strTask2,
                    args.TaskName, args.Message
                    );
            }
        }

        protected void OnTaskFinished(object sender, TaskFinishedEventArgs args)
        {
            if (IsVerbosityAtLeast(LoggerVerbosity.Diagnostic))
            {
                this.WriteLine(Strings.strDoneTask2,
                    args.TaskName, args.Message
                    );
            }
        }

        protected void OnTargetStarted(object sender, TargetStartedEventArgs args)
        {
            if (IsVerbosityAtLeast(LoggerVerbosity.Diagnostic))
            {
                this.WriteLine(Strings.strTarget2,
                    args.TargetName, args.TargetFile
                    );
            }
        }

        protected void OnTargetFinished(object sender, TargetFinishedEventArgs args)
        {
            if (IsVerbosityAtLeast(LoggerVerbosity.Diagnostic))
            {
                this.WriteLine(Strings.strDoneTarget2,
                    args.TargetName, args.ProjectFile
                    );
            }
        }

        /// <summary>
        /// At Detailed verbosity or higher, dumps the project's initial properties and items when
        /// the project starts.
        /// </summary>
        protected void OnProjectStarted(object sender, ProjectStartedEventArgs args)
        {
            if (IsVerbosityAtLeast(LoggerVerbosity.Detailed))
            {
                WriteProperties(args.Properties);
                WriteItems(args.Items);
            }
        }

        protected void OnProjectFinished(object sender, ProjectFinishedEventArgs args)
        {
        }

        /// <summary>
        /// Entries are copied to a list and sorted by key, ignoring case under the current culture;
        /// a null collection still prints the heading. Each key is left-aligned and padded to 30
        /// characters before " = value".
        /// </summary>
        protected void WriteProperties(IEnumerable properties)
        {
            this.WriteLine(Strings.strInitial_properties);

            ArrayList sortedProperties = new ArrayList();

            if (properties != null)
            {
                foreach (DictionaryEntry entry in properties)
                {
                    sortedProperties.Add(entry);
                }
            }

            sortedProperties.Sort(new DictionaryEntryKeyComparer());
            foreach (DictionaryEntry entry in sortedProperties)
            {
                this.WriteLine(
                    "  {0,-30} = {1}", entry.Key, entry.Value
                    );
            }
        }

        /// <summary>
        /// Prints each item type name, then its item specs indented by two spaces. An ArrayList
        /// value is sorted in place by ItemSpec ignoring case, so the list passed in is reordered;
        /// a single ITaskItem prints as is, and any other value prints only the name.
        /// </summary>
        protected void WriteItems(IEnumerable items)
        {
            this.WriteLine(Strings.strInitial_items);

            if (items != null)
            {
                foreach (DictionaryEntry entry in items)
                {
                    this.WriteLine((string)entry.Key);

                    if (entry.Value is ArrayList)
                    {
                        ArrayList itemArray = (ArrayList)entry.Value;

                        if (itemArray.Count > 0)
                        {
                            itemArray.Sort(new TaskItemSpecComparer());
                            foreach (ITaskItem taskItem in itemArray)
                            {
                                this.WriteLine("  " + taskItem.ItemSpec);
                            }
                        }
                    }
                    else if (entry.Value is ITaskItem)
                    {
                        // We found single item instead of an ArrayList
                        this.WriteLine("  {0}", ((ITaskItem)entry.Value).ItemSpec);
                    }
                }
            }
        }

        protected void WriteOutput(string line)
        {
            this.pane.OutputString(line);
        }

        protected void WriteOutput(string format, params object[] args)
        {
            this.WriteOutput(string.Format(format, args));
        }

        /// <summary>
        /// The line break is written as a separate call after the text.
        /// </summary>
        protected void WriteLine(string line) {
            this.WriteOutput(line);
            this.WriteOutput("\r\n");
        }

        protected void WriteLine(string format, params object[] args) {
            this.WriteOutput(format, args);
            this.WriteOutput("\r\n");
        }

        /// <summary>
        /// Without this call nothing is logged or recorded, since the handlers are attached only
        /// here.
        /// </summary>
        public override void Initialize(IEventSource eventSource)
        {
            eventSource.ProjectStarted += new ProjectStartedEventHandler(this.OnProjectStarted);
            eventSource.TaskStarted += new TaskStartedEventHandler(this.OnTaskStarted);
            eventSource.TaskFinished += new TaskFinishedEventHandler(this.OnTaskFinished);
            eventSource.MessageRaised += new BuildMessageEventHandler(this.OnMessageRaised);
            eventSource.WarningRaised += new BuildWarningEventHandler(this.OnWarningRaised);
            eventSource.ErrorRaised += new BuildErrorEventHandler(OnErrorRaised);
            eventSource.ProjectFinished += new ProjectFinishedEventHandler(OnProjectFinished);
            eventSource.TargetStarted += new TargetStartedEventHandler(OnTargetStarted);
            eventSource.TargetFinished += new TargetFinishedEventHandler(OnTargetFinished);
        }

        public override void Shutdown()
        {
        }

        /// <summary>
        /// Each read returns a new copy of the errors and warnings recorded so far.
        /// </summary>
        public BuildEvent[] BuildEvents { get { return GatherBuildData(); } }
    }

    /// <summary>
    /// Orders DictionaryEntry objects by their keys cast to string, case-insensitively under the
    /// current culture.
    /// </summary>
    internal class DictionaryEntryKeyComparer : IComparer
    {
        public int Compare(object x, object y)
        {
            return string.Compare((string)((DictionaryEntry)x).Key, (string)((DictionaryEntry)y).Key, true, CultureInfo.CurrentCulture);
        }
    }

    /// <summary>
    /// Orders ITaskItem objects by ItemSpec, case-insensitively under the current culture.
    /// </summary>
    internal class TaskItemSpecComparer : IComparer
    {
        public int Compare(object x, object y)
        {
            return string.Compare(((ITaskItem)x).ItemSpec, ((ITaskItem)y).ItemSpec, true, CultureInfo.CurrentCulture);
        }
    }
}
