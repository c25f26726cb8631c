namespace BranoMex.Oxygene.VisualStudio.Utilities
{
    using System.IO;
    using Microsoft.VisualStudio.Shell;
    using Microsoft.VisualStudio.Shell.Interop;
    using Microsoft.VisualStudio.TextManager.Interop;
    using __n73de38c32621617561f6f8ad;

    public class TextBufferProvider : IDocumentHost
    {
        readonly string fFileName;

        public TextBufferProvider(string aFileName, IVsHierarchy aHierarchy)
        {
            fFileName = aFileName;
        }

        public string Text
        {
            get { return File.ReadAllText(fFileName); }
            set { File.WriteAllText(fFileName, value); }
        }

        public void Reload()
        {
            ((IVsFileChangeEx)Package.GetGlobalService(typeof(SVsFileChangeEx))).SyncFile(fFileName);
        }

        public static IVsTextLines GetTextLines(string aFileName)
        {
            object lDocData;
            FileUtils.OpenDocument(aFileName).GetProperty((int)__VSFPROPID.VSFPROPID_DocData, out lDocData);
            return lDocData as IVsTextLines;
        }
    }
}
