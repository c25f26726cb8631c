/*
 * Feeds items into the IDE task list. A subclass starts a batch with DeferRefreshProviderTasks,
 * adds items with AddProviderTask, and publishes them with DoRefreshProviderTasks. That last call
 * registers with the task list service on first use and asks it to refresh, after which the
 * service pulls items through EnumTaskItems. DisposeTaskProvider unregisters, and a later refresh
 * registers again. NotificationTaskItem is a fixed-value item whose setters and navigation calls
 * report E_NOTIMPL.
 */
namespace BranoMex.Oxygene.VisualStudio.Utilities
{
    using System;
    using System.Collections.Generic;
    using Microsoft.VisualStudio;
    using Microsoft.VisualStudio.Shell;
    using Microsoft.VisualStudio.Shell.Interop;
    using Microsoft.VisualStudio.TextManager.Interop;

    public abstract class TaskProviderBase : IVsTaskProvider, IVsTaskProvider3
    {
        /// <summary>
        /// The current batch, which is replaced rather than cleared when a new batch begins.
        /// </summary>
        List<IVsTaskItem> fTasks = new List<IVsTaskItem>();
        /// <summary>
        /// Null means not registered. It is set on the first refresh and reset by
        /// DisposeTaskProvider or OnTaskListFinalRelease.
        /// </summary>
        IVsTaskList fTaskList;
        /// <summary>
        /// Identifies this registration in RefreshTasks and UnregisterTaskProvider calls. It is
        /// valid only while fTaskList is set.
        /// </summary>
        uint fCookie;

        protected abstract string GetProviderName();
        protected abstract Guid GetProviderGuid();

        /// <summary>
        /// Starts an empty batch. If the service enumerates before the next DoRefreshProviderTasks,
        /// it sees only what has been added so far.
        /// </summary>
        protected void DeferRefreshProviderTasks()
        {
            fTasks = new List<IVsTaskItem>();
        }

        protected void AddProviderTask(IVsTaskItem aTask)
        {
            fTasks.Add(aTask);
        }

        /// <summary>
        /// Registration is done lazily here, so a provider that never publishes never registers.
        /// Each call then prompts the service to re-enumerate.
        /// </summary>
        protected void DoRefreshProviderTasks()
        {
            if (fTaskList == null)
            {
                fTaskList = (IVsTaskList)Package.GetGlobalService(typeof(SVsTaskList));
                fTaskList.RegisterTaskProvider(this, out fCookie);
            }
            fTaskList.RefreshTasks(fCookie);
        }

        /// <summary>
        /// Setting the field to null afterwards makes a second call do nothing and lets the next
        /// refresh register with a new cookie.
        /// </summary>
        protected void DisposeTaskProvider()
        {
            if (fTaskList != null)
                fTaskList.UnregisterTaskProvider(fCookie);
            fTaskList = null;
        }

        public int EnumTaskItems(out IVsEnumTaskItems ppenum)
        {
            // ToArray hands the enumerator a copy, so later AddProviderTask calls do not alter an
            // enumeration already in progress.
            ppenum = new TaskItemEnumerator(fTasks.ToArray());
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Unsupported optional features return E_NOTIMPL. SubcategoryList reports zero
        /// subcategories with S_OK.
        /// </summary>
        public int ImageList(out IntPtr phImageList) { phImageList = IntPtr.Zero; return VSConstants.E_NOTIMPL; }
        public int SubcategoryList(uint cbstr, string[] rgbstr, out uint pcActual) { pcActual = 0; return VSConstants.S_OK; }
        public int ReRegistrationKey(out string pbstrKey) { pbstrKey = null; return VSConstants.E_NOTIMPL; }
        /// <summary>
        /// Drops the reference without unregistering, so the next DoRefreshProviderTasks registers
        /// again.
        /// </summary>
        public int OnTaskListFinalRelease(IVsTaskList pTaskList) { fTaskList = null; return VSConstants.S_OK; }

        /// <summary>
        /// Explicit implementations adapt the subclass's abstract name and GUID to the COM
        /// out-parameter form.
        /// </summary>
        int IVsTaskProvider3.GetProviderName(out string pbstrName) { pbstrName = GetProviderName(); return VSConstants.S_OK; }
        int IVsTaskProvider3.GetProviderGuid(out Guid pguidProvider) { pguidProvider = GetProviderGuid(); return VSConstants.S_OK; }
        /// <summary>
        /// Zero flags request no special provider behavior.
        /// </summary>
        public int GetProviderFlags(out uint tpfFlags) { tpfFlags = 0; return VSConstants.S_OK; }
        public int GetSurrogateProviderGuid(out Guid pguidProvider) { pguidProvider = Guid.Empty; return VSConstants.E_NOTIMPL; }
        public int GetProviderToolbar(out Guid pguidGroup, out uint pdwID) { pguidGroup = Guid.Empty; pdwID = 0; return VSConstants.E_NOTIMPL; }
        public int GetColumnCount(out int pnColumns) { pnColumns = 0; return VSConstants.E_NOTIMPL; }
        public int GetColumn(int iColumn, VSTASKCOLUMN[] pColumn) { return VSConstants.E_NOTIMPL; }
        public int OnBeginTaskEdit(IVsTaskItem pItem) { return VSConstants.E_NOTIMPL; }
        public int OnEndTaskEdit(IVsTaskItem pItem, int fCommitChanges, out int pfAllowChanges) { pfAllowChanges = 0; return VSConstants.E_NOTIMPL; }

        /// <summary>
        /// Cursor over a fixed array: fNext is the index of the next item to hand out and never
        /// exceeds the array length.
        /// </summary>
        class TaskItemEnumerator : IVsEnumTaskItems
        {
            readonly IVsTaskItem[] fItems;
            int fNext;

            public TaskItemEnumerator(IVsTaskItem[] aItems)
            {
                fItems = aItems;
            }

            /// <summary>
            /// Copies up to celt items into rgelt, which must hold at least celt slots. For
            /// example, with 5 items, fNext 3 and celt 4, it copies 2, leaves fNext at 5, writes 2
            /// to pceltFetched, and returns S_FALSE. pceltFetched may be null.
            /// </summary>
            public int Next(uint celt, IVsTaskItem[] rgelt, uint[] pceltFetched)
            {
                uint lFetched = 0;
                for (; lFetched < celt && fNext < fItems.Length; lFetched++)
                    rgelt[lFetched] = fItems[fNext++];
                if (pceltFetched != null && pceltFetched.Length > 0)
                    pceltFetched[0] = lFetched;
                return lFetched == celt ? VSConstants.S_OK : VSConstants.S_FALSE;
            }

            public int Skip(uint celt)
            {
                // Clamped at the end of the array. It returns S_OK even when fewer than celt items
                // remained.
                fNext = Math.Min(fItems.Length, fNext + (int)celt);
                return VSConstants.S_OK;
            }

            public int Reset()
            {
                fNext = 0;
                return VSConstants.S_OK;
            }

            public int Clone(out IVsEnumTaskItems ppenum)
            {
                // The clone shares the read-only array but copies the cursor, so each advances
                // independently. The nested class can set the private fNext in the initializer.
                ppenum = new TaskItemEnumerator(fItems) { fNext = fNext };
                return VSConstants.S_OK;
            }
        }
    }

    /// <summary>
    /// Returns the values passed to its constructor and refuses changes, so an item's text,
    /// position and flags stay as created.
    /// </summary>
    public class NotificationTaskItem : IVsTaskItem, IVsErrorItem
    {
        /// <summary>
        /// The only member not set by the constructor. GetHierarchy returns it, and it stays null
        /// until a caller assigns it.
        /// </summary>
        public IVsHierarchy fHierarchy;
        readonly VSTASKPRIORITY fPriority;
        readonly int fLine, fColumn;
        readonly string fText, fDocument, fHelpKeyword;
        readonly VSTASKCATEGORY fCategory;
        readonly int fSubcategoryIndex;
        readonly bool fCanDelete, fReadOnly, fChecked;

        public NotificationTaskItem(TaskProviderBase aProvider, MARKERTYPE aMarkerType, bool aCanDelete, VSTASKPRIORITY aPriority,
            int aLine, int aColumn, int aEndLine, int aEndColumn, string aText, bool aReadOnly, string aDocument, IVsTextLines aTextLines,
            VSTASKCATEGORY aCategory, int aSubcategoryIndex, string aHelpKeyword, string aProjectFileName, bool aChecked)
        {
            fCanDelete = aCanDelete;
            fPriority = aPriority;
            fLine = aLine;
            fColumn = aColumn;
            fText = aText;
            fReadOnly = aReadOnly;
            fDocument = aDocument;
            fCategory = aCategory;
            fSubcategoryIndex = aSubcategoryIndex;
            fHelpKeyword = aHelpKeyword;
            fChecked = aChecked;
        }

        /// <summary>
        /// Writes into the first slot of the caller's array, so a null or empty array would throw.
        /// </summary>
        public int get_Priority(VSTASKPRIORITY[] ptpPriority) { ptpPriority[0] = fPriority; return VSConstants.S_OK; }
        /// <summary>
        /// The put_ methods return E_NOTIMPL, so edits from the list are refused and the stored
        /// values stay as constructed.
        /// </summary>
        public int put_Priority(VSTASKPRIORITY tpPriority) { return VSConstants.E_NOTIMPL; }
        public int Category(VSTASKCATEGORY[] pCat) { pCat[0] = fCategory; return VSConstants.S_OK; }
        public int SubcategoryIndex(out int pIndex) { pIndex = fSubcategoryIndex; return VSConstants.S_OK; }
        public int ImageListIndex(out int pIndex) { pIndex = 0; return VSConstants.E_NOTIMPL; }
        public int get_Checked(out int pfChecked) { pfChecked = fChecked ? 1 : 0; return VSConstants.S_OK; }
        public int put_Checked(int fChecked) { return VSConstants.E_NOTIMPL; }
        public int get_Text(out string pbstrName) { pbstrName = fText; return VSConstants.S_OK; }
        public int put_Text(string bstrName) { return VSConstants.E_NOTIMPL; }
        public int Document(out string pbstrMkDocument) { pbstrMkDocument = fDocument; return VSConstants.S_OK; }
        public int Line(out int piLine) { piLine = fLine; return VSConstants.S_OK; }
        public int Column(out int piCol) { piCol = fColumn; return VSConstants.S_OK; }
        public int CanDelete(out int pfCanDelete) { pfCanDelete = fCanDelete ? 1 : 0; return VSConstants.S_OK; }
        public int IsReadOnly(VSTASKFIELD field, out int pfReadOnly) { pfReadOnly = fReadOnly ? 1 : 0; return VSConstants.S_OK; }
        /// <summary>
        /// Reports help whenever a keyword was supplied, judged only by its being non-null.
        /// </summary>
        public int HasHelp(out int pfHasHelp) { pfHasHelp = fHelpKeyword != null ? 1 : 0; return VSConstants.S_OK; }
        /// <summary>
        /// Both navigation calls report no support rather than opening the document or help
        /// themselves.
        /// </summary>
        public int NavigateTo() { return VSConstants.E_NOTIMPL; }
        public int NavigateToHelp() { return VSConstants.E_NOTIMPL; }
        /// <summary>
        /// Filtering and deletion notifications are accepted as no-ops. CanDelete alone decides
        /// whether deletion is offered.
        /// </summary>
        public int OnFilterTask(int fVisible) { return VSConstants.S_OK; }
        public int OnDeleteTask() { return VSConstants.S_OK; }

        public int GetHierarchy(out IVsHierarchy ppProject) { ppProject = fHierarchy; return VSConstants.S_OK; }
        /// <summary>
        /// The error-list category is taken from the stored priority's numeric value.
        /// </summary>
        public int GetCategory(out uint pCategory) { pCategory = (uint)fPriority; return VSConstants.S_OK; }
    }
}
