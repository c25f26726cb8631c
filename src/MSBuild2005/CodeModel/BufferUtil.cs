/*
 * Inserts generated text into source text whose classes close with an "end;" line and whose unit
 * closes with an "end." line, and writes the result back to its host. CodeDocument holds a copy of
 * the host's text taken when BufferUtil is built; FindClass finds a class header by name and the
 * first "end;" line after it. BufferUtil needs BeginUpdate with that class info, then UpdateCode,
 * which inserts either inside the class or before the unit's final "end.", then EndUpdate, which
 * hands the edited text to the host only if something was inserted and the update was not
 * cancelled.
 */
namespace BranoMex.Oxygene.Editor.Hosting
{
    public interface IDocumentHost
    {
        string Text { get; set; }
        void Reload();
    }
}

namespace BranoMex.Oxygene.Editor
{
    using System;
    using System.Text.RegularExpressions;
    using BranoMex.Oxygene.VisualStudio.Utilities;
    using BranoMex.Oxygene.Editor.Hosting;

    public enum HandlerInsertMode { Append }

    public class EventMethodInfo
    {
        public int fClassEnd;
    }

    public class HandlerSignature : EventMethodInfo
    {
    }

    public class CodeDocument
    {
        /// <summary>
        /// Matches a line of optional blanks or tabs followed by "end" and a semicolon, in any
        /// case; the first such line after a class header is taken as where that class ends.
        /// </summary>
        static readonly Regex fEnd = new Regex(@"^[ \t]*end[ \t]*;", RegexOptions.Multiline | RegexOptions.IgnoreCase);

        public CodeDocument(string aText)
        {
            Text = aText;
        }

        public string Text { get; set; }

        public EventMethodInfo FindClass(string aName)
        {
            // The name is escaped, so dots in it match only dots, and it must be the first word on
            // its line, as "TWebForm1" in "  TWebForm1 = public partial class(Page)".
            Match lClass = new Regex(@"^[ \t]*" + Regex.Escape(aName) + @"[ \t]*=.*\bclass\b", RegexOptions.Multiline | RegexOptions.IgnoreCase).Match(Text);
            Match lEnd = lClass.Success ? fEnd.Match(Text, lClass.Index + lClass.Length) : Match.Empty;
            // Null when no header or no "end;" after it is found; fClassEnd is where the "end;"
            // line starts, its leading blanks included.
            return lEnd.Success ? new HandlerSignature { fClassEnd = lEnd.Index } : null;
        }
    }

    public class BufferUtil
    {
        /// <summary>
        /// RightToLeft makes Match return the last "end." line of the text.
        /// </summary>
        static readonly Regex fImplementationEnd = new Regex(@"^[ \t]*end\.", RegexOptions.Multiline | RegexOptions.IgnoreCase | RegexOptions.RightToLeft);
        readonly IDocumentHost fDocumentHost;
        readonly CodeDocument fDocument;
        EventMethodInfo fClass;
        bool fModified;

        public BufferUtil(IDocumentHost aDocumentHost)
        {
            fDocumentHost = aDocumentHost;
            fDocument = new CodeDocument(aDocumentHost.Text);
        }

        public IDocumentHost DocumentHost { get { return fDocumentHost; } }

        public CodeDocument Document { get { return fDocument; } }

        public void BeginUpdate(EventMethodInfo aClass)
        {
            fClass = aClass;
        }

        public void UpdateCode(string aMember, bool aMemberInClass, string aCode, bool aCodeInClass, HandlerInsertMode aMode, bool aSelect)
        {
            // Both inserts use the offset read before either, so with both in class the code goes
            // in first and the member then lands in front of it.
            int lClassEnd = fClass.fClassEnd;
            Insert(aCode, aCodeInClass, lClassEnd);
            Insert(aMember, aMemberInClass, lClassEnd);
            fModified = true;
        }

        void Insert(string aText, bool aInClass, int aClassEnd)
        {
            string lText = fDocument.Text;
            if (aInClass)
            {
                // The indent is the leading blanks of the text at aClassEnd plus IndentSize
                // spaces; "  end;" with an IndentSize of 2 gives four spaces.
                string lIndent = Regex.Match(lText.Substring(aClassEnd), @"^[ \t]*").Value + new string(' ', EditorOptions.IndentSize);
                fDocument.Text = lText.Insert(aClassEnd, lIndent + aText + "\r\n");
            }
            else
            {
                Match lEnd = fImplementationEnd.Match(lText);
                if (!lEnd.Success)
                    throw new InvalidOperationException("The unit has no closing 'end.'");
                // The text is inserted with a line break on each side, just ahead of the final
                // "end.".
                fDocument.Text = lText.Insert(lEnd.Index, "\r\n" + aText + "\r\n");
            }
        }

        public void EndUpdate(bool aCancel)
        {
            // A cancelled update leaves the host as it was, though the in-memory document keeps
            // the inserted text.
            if (fModified && !aCancel)
                fDocumentHost.Text = fDocument.Text;
        }
    }
}
