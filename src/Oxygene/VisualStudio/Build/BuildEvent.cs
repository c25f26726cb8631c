/*
 * Represents a compiler diagnostic as an immutable record of its error code, file, start and end
 * position, and message. The base constructor stores these values, and the error and warning
 * subclasses add nothing but their type. Code that receives a BuildEvent therefore tells errors
 * from warnings by the runtime type alone.
 */
namespace BranoMex.Oxygene.VisualStudio.Build
{
    using System;

    /// <summary>
    /// Empty abstract root shared by both concrete event kinds, so they can be handled under one
    /// type.
    /// </summary>
    public abstract class BuildEvent
    {
    }

    public abstract class BuildEventBase : BuildEvent
    {
        /// <summary>
        /// All properties have private setters and are assigned only here, so an event never
        /// changes after construction. aCode becomes ErrorNumber, and aColumn and aEndColumn become
        /// CharPosition and CharPositionEnd.
        /// </summary>
        protected BuildEventBase(string aSubcategory, string aCode, string aFile, int aLine, int aColumn, int aEndLine, int aEndColumn,
            string aMessage, string aHelpKeyword, string aSenderName, DateTime aTimestamp, int aThreadId)
        {
            ErrorNumber = aCode;
            FileName = aFile;
            LineNumber = aLine;
            CharPosition = aColumn;
            LineNumberEnd = aEndLine;
            CharPositionEnd = aEndColumn;
            Message = aMessage;
        }

        public string ErrorNumber { get; private set; }
        public string FileName { get; private set; }
        public int LineNumber { get; private set; }
        public int CharPosition { get; private set; }
        public int LineNumberEnd { get; private set; }
        public int CharPositionEnd { get; private set; }
        public string Message { get; private set; }
    }

    /// <summary>
    /// Differs from BuildWarningEvent only by type; it passes every argument straight to the base
    /// constructor.
    /// </summary>
    public class BuildErrorEvent : BuildEventBase
    {
        public BuildErrorEvent(string aSubcategory, string aCode, string aFile, int aLine, int aColumn, int aEndLine, int aEndColumn,
            string aMessage, string aHelpKeyword, string aSenderName, DateTime aTimestamp, int aThreadId)
            : base(aSubcategory, aCode, aFile, aLine, aColumn, aEndLine, aEndColumn, aMessage, aHelpKeyword, aSenderName, aTimestamp, aThreadId)
        {
        }
    }

    /// <summary>
    /// Same shape as BuildErrorEvent; only the class identity marks it as a warning.
    /// </summary>
    public class BuildWarningEvent : BuildEventBase
    {
        public BuildWarningEvent(string aSubcategory, string aCode, string aFile, int aLine, int aColumn, int aEndLine, int aEndColumn,
            string aMessage, string aHelpKeyword, string aSenderName, DateTime aTimestamp, int aThreadId)
            : base(aSubcategory, aCode, aFile, aLine, aColumn, aEndLine, aEndColumn, aMessage, aHelpKeyword, aSenderName, aTimestamp, aThreadId)
        {
        }
    }
}
