/*
 * Reads and writes a source file's whole text, through its editor buffer when Visual Studio has
 * the file open and through the file on disk otherwise. Whether it is open is asked again on every
 * get and set via the shell's IsDocumentOpen, and the window frame's document data is used only
 * when it is an IVsTextLines buffer.
 */
namespace BranoMex.Oxygene.VisualStudio.Utilities
{
    using System;
    using System.IO;
    using System.Runtime.InteropServices;
    using Microsoft.VisualStudio;
    using Microsoft.VisualStudio.Shell;
    using Microsoft.VisualStudio.Shell.Interop;
    using Microsoft.VisualStudio.TextManager.Interop;
    using BranoMex.Oxygene.Editor.Hosting;

    public class TextBufferProvider : IDocumentHost
    {
        readonly string fFileName;

        public TextBufferProvider(string aFileName, IVsHierarchy aHierarchy)
        {
            fFileName = aFileName;
        }

        // An open document is read and written in its editor buffer, which may hold unsaved edits.
        public string Text
        {
            get
            {
                IVsTextLines lLines = GetOpenTextLines();
                if (lLines == null)
                    return File.ReadAllText(fFileName);
                int lLine, lIndex;
                string lText;
                lLines.GetLastLineIndex(out lLine, out lIndex);
                ErrorHandler.ThrowOnFailure(lLines.GetLineText(0, 0, lLine, lIndex, out lText));
                return lText;
            }
            set
            {
                IVsTextLines lLines = GetOpenTextLines();
                if (lLines == null)
                {
                    // A closed file has its whole content replaced on disk.
                    File.WriteAllText(fFileName, value);
                    return;
                }
                int lLine, lIndex;
                lLines.GetLastLineIndex(out lLine, out lIndex);
                // ReplaceLines takes an unmanaged UTF-16 string and its character count; the
                // memory is freed in finally even when ThrowOnFailure turns a failed replace into
                // an exception.
                IntPtr lText = Marshal.StringToCoTaskMemUni(value);
                try
                {
                    // The whole range from the start to the last index is replaced in one edit.
                    ErrorHandler.ThrowOnFailure(lLines.ReplaceLines(0, 0, lLine, lIndex, lText, value.Length, null));
                }
                finally
                {
                    Marshal.FreeCoTaskMem(lText);
                }
            }
        }

        IVsTextLines GetOpenTextLines()
        {
            Guid lView = Guid.Empty;
            IVsUIHierarchy lHierarchy;
            IVsWindowFrame lFrame;
            int lOpen;
            object lDocData = null;
            ((IVsUIShellOpenDocument)Package.GetGlobalService(typeof(SVsUIShellOpenDocument))).IsDocumentOpen(null, 0, fFileName, ref lView,
                (uint)__VSIDOFLAGS.IDO_IgnoreLogicalView, out lHierarchy, new uint[1], out lFrame, out lOpen);
            if (lOpen != 0)
                lFrame.GetProperty((int)__VSFPROPID.VSFPROPID_DocData, out lDocData);
            // Null when the file is not open or its document data is not a text buffer, which
            // sends Text to the file.
            return lDocData as IVsTextLines;
        }

        public void Reload()
        {
            ((IVsFileChangeEx)Package.GetGlobalService(typeof(SVsFileChangeEx))).SyncFile(fFileName);
        }

        public static IVsTextLines GetTextLines(string aFileName)
        {
            object lDocData;
            // Unlike Text, this uses the frame that FileUtils.OpenDocument returns; null when its
            // document data is not a text buffer.
            FileUtils.OpenDocument(aFileName).GetProperty((int)__VSFPROPID.VSFPROPID_DocData, out lDocData);
            return lDocData as IVsTextLines;
        }
    }
}
