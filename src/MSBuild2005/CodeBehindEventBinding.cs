namespace BranoMex.Oxygene.VisualStudio.Utilities
{
    using System;
    using System.Runtime.InteropServices;
    using Microsoft.VisualStudio;
    using Microsoft.VisualStudio.Shell;
    using Microsoft.VisualStudio.Shell.Interop;
    using Microsoft.VisualStudio.TextManager.Interop;
    using Microsoft.VisualStudio.Web.Application;
    using BranoMex.Oxygene.Editor;
    using BranoMex.Oxygene.CodeModel;
    using BranoMex.Oxygene.MSBuild;

    [Guid("2654B7D3-0086-4846-8545-B776C40D9C07")]
    [ComVisible(true)]
    public partial class CodeBehindEventBinding : IVsCodeBehindEventBinding
    {
        #region Member Variables

        Microsoft.VisualStudio.OLE.Interop.IServiceProvider fServiceProvider;
        IVsHierarchy fHierarchy;
        ProjectInterface project_info;

        #endregion

        #region IVsCodeBehindEventBinding Members

        /// <summary>
        /// Shows the handler for the event specified in the event signature.
        /// </summary>
        /// <param name="pcszObjectName">The name of the object object in the aspx. </param>
        /// <param name="pcszObjectType">The type of the object in the aspx. </param>
        /// <param name="pcszFilePath">The file path to the aspx page.</param>
        /// <param name="pcszEventOwnerTypeName">Type name or any type name which could be aliased, which defines the event.</param>
        /// <param name="pcszEventName">The name of the event to navigate to.</param>
        /// <param name="pcszHandlerName">The name of the handler method.</param>
        /// <param name="pcszArguments">Arguments passed as sender and args to method. Not used in C# and VB languages.</param>
        /// <returns>S_OK.</returns>
        public int ShowEventHandler(
            string pcszObjectName,
            string pcszObjectType,
            string pcszFilePath,
            string pcszEventOwnerTypeName,
            string pcszEventName,
            string pcszHandlerName,
            string pcszArguments
        )
        {
            NavigationTarget eventLocation;
            // When the handler's source can't be located, nothing is shown and the method still
            // returns S_OK.
            if (project_info.CanFindSourceOfEventBinding(pcszEventOwnerTypeName, pcszEventName, pcszHandlerName, pcszArguments, out eventLocation))
            {
                IVsTextLines textLines = TextBufferProvider.GetTextLines(pcszFilePath);
                // With no text lines for the file, the code window is neither focused nor
                // navigated.
                if (textLines != null)
                {
                    // The -5000 check must come before the general negative branch; otherwise this
                    // value would become 5000 plus the indent size. Here the column becomes just
                    // the indent size.
                    if (eventLocation.Column == -5000)
                    {
                        eventLocation.Column = EditorOptions.IndentSize;
                    }
                    else if (eventLocation.Column < 0)
                    {
                        // Any other negative column is negated and shifted by the indent size. For
                        // example, -4 with an indent size of 2 gives column 6.
                        eventLocation.Column = -eventLocation.Column + EditorOptions.IndentSize;
                    }

                    // The code window for the same file path is brought forward before the caret
                    // is positioned in its text lines.
                    FileUtils.FocusCodeWindow(pcszFilePath);

                    Guid logicalView = VSConstants.LOGVIEWID_TextView;
                    IVsTextManager tm = Package.GetGlobalService(typeof(SVsTextManager)) as IVsTextManager;
                    // Start and end are the same point, so the caret is placed with no selection.
                    tm.NavigateToLineAndColumn(textLines, ref logicalView,
                        eventLocation.Line, eventLocation.Column, eventLocation.Line, eventLocation.Column);
                }
            }
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Not implemented.
        /// </summary>
        /// <returns>E_NOTIMPL.</returns>
        public int RemoveStaticEventBinding(
            string pcszObjectName,
            string pcszObjectType,
            string pcszFilePath,
            string pcszEventOwnerTypeName,
            string pcszEventName,
            string pcszHandlerName,
            string pcszArguments
        )
        {
            return VSConstants.E_NOTIMPL;
        }

        /// <summary>
        /// Determines whether adding static event bindings is supported.
        /// </summary>
        /// <param name="pcszObjectName">The name of the object in the aspx.</param>
        /// <param name="pcszObjectType">The type of the object in the aspx.</param>
        /// <param name="pcszFilePath">The file path to the aspx page.</param>
        /// <param name="pcszEventOwnerTypeName">Type name or any type name which could be aliased, which defines the event.</param>
        /// <param name="pfSupported">If true, the static event bindings are supported.</param>        
        /// <returns>S_OK if there is no error.</returns>
        public int IsStaticEventBindingSupported(
            string pcszObjectName,
            string pcszObjectType,
            string pcszFilePath,
            string pcszEventOwnerTypeName,
            [Out] out bool pfSupported
        )
        {
            // Static bindings are always reported as unsupported, consistent with the Add, Remove
            // and Get static binding methods returning E_NOTIMPL.
            pfSupported = false;
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Determines whether an event handler exists in the codebehind file.
        /// </summary>
        /// <param name="pcszObjectName">The name of the object in the aspx.</param>
        /// <param name="pcszObjectType">The type of the object in the aspx.</param>
        /// <param name="pcszFilePath">The file path to the aspx page.</param>
        /// <param name="pcszEventOwnerTypeName">Type name or any type name which could be aliased, which defines the event.</param>
        /// <param name="pcszEventName">The name of the event to navigate to.</param>
        /// <param name="pcszHandlerName">The name of the handler method.</param>
        /// <param name="pcszArguments">Not used in C# and VB languages.</param>
        /// <param name="pEventHandlerExists">If true, the handler exists.</param>
        /// <returns>S_OK.</returns>
        public int IsExistingEventHandler(
            string pcszObjectName,
            string pcszObjectType,
            string pcszFilePath,
            string pcszEventOwnerTypeName,
            string pcszEventName,
            string pcszHandlerName,
            string pcszArguments,
            [Out] out bool pEventHandlerExists
        )
        {
            NavigationTarget eventLocation;
            // Only the found or not-found result is reported; the location is discarded.
            pEventHandlerExists = project_info.CanFindSourceOfEventBinding(pcszEventOwnerTypeName, pcszEventName, pcszHandlerName, pcszArguments, out eventLocation);

            return VSConstants.S_OK;
        }

        /// <summary>
        /// Must run before the other members, since they dereference project_info.
        /// ProjectInfo.ProjectMap must already hold an entry for this project's full name.
        /// </summary>
        public int Initialize(Microsoft.VisualStudio.OLE.Interop.IServiceProvider pProvider, IVsHierarchy pHierarchy)
        {
            fServiceProvider = pProvider;
            fHierarchy = pHierarchy;

            object oProject;
            // The root item's ExtObject is the project automation object, which is cast to
            // EnvDTE.Project to get its FullName.
            fHierarchy.GetProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_ExtObject, out oProject);
            EnvDTE.Project project = (EnvDTE.Project)oProject;

            project_info = ProjectInfo.ProjectMap[project.FullName].ProjectInterface;
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Not implemented.
        /// </summary>
        /// <returns>E_NOTIMPL.</returns>
        public int GetStaticEventBinding(
            string pcszObjectName,
            string pcszObjectType,
            string pcszFilePath,
            string pcszEventOwnerTypeName,
            string pcszEventName,
            string pcszHandlerName,
            out string pbstrStaticBindingReference
        )
        {
            pbstrStaticBindingReference = null;
            return VSConstants.E_NOTIMPL;
        }

        /// <summary>
        /// Retrieves a list of handlers whose signatures are compatible with the specified object, event name, and argument for events configured declaratively.
        /// </summary>
        /// <param name="pcszObjectName">The name of the object in the aspx.</param>
        /// <param name="pcszObjectType">The type of the object in the aspx.</param>
        /// <param name="pcszFilePath">The file path to the aspx page.</param>
        /// <param name="pcszEventOwnerTypeName">Type name or any type name which could be aliased, which defines the event.</param>
        /// <param name="pcszEventName ">The name of the event to navigate to.</param>
        /// <param name="pcszHandlerName  ">If creating multiple handler names from a single interface, then the existing handler names enumerated. Empty string if none.</param>
        /// <param name="pbstrCompatableHandlers">Returns a list of compatible handlers.</param>
        /// <returns>S_OK.</returns>
        public int GetCompatibleEventHandlers(
            string pcszObjectName,
            string pcszObjectType,
            string pcszFilePath,
            string pcszEventOwnerTypeName,
            string pcszEventName,
            string pcszHandlerName,
            [Out] out string[] pbstrCompatableHandlers
        )
        {
            // The existing handler names in pcszHandlerName are passed through so the project
            // interface can take them into account.
            pbstrCompatableHandlers = project_info.FindPossibleEventHandlerNames(
                pcszEventOwnerTypeName, pcszEventName, pcszHandlerName
            );

            return VSConstants.S_OK;
        }

        /// <summary>
        /// Create a unique event handler name for an event binding with the given object and event name. This method will be called only when enumerating 
        /// handler names is not supported in a given language (Managed Extensions for C++). 
        /// </summary>
        /// <param name="pcszObjectName">The name of the object in the aspx.</param>
        /// <param name="pcszObjectType">The type of the object in the aspx.</param>
        /// <param name="pcszFilePath">The file path to the aspx page.</param>
        /// <param name="pcszEventOwnerTypeName">Type name or any type name which could be aliased, which defines the event.</param>
        /// <param name="pcszObjectId">The first part of the generated name.</param>
        /// <param name="pcszEventName">The second part of the generated name.</param>
        /// <param name="pbstrUniqueHandlerName">Returns the new unique name of the handler.</param>
        /// <returns>S_OK.</returns>
        public int CreateUniqueEventHandlerName(
            string pcszObjectName,
            string pcszObjectType,
            string pcszFilePath,
            string pcszEventOwnerTypeName,
            string pcszObjectId,
            string pcszEventName,
            out string pbstrUniqueHandlerName
        )
        {
            // For example, object id "Button1" and event "Click" give "Button1_Click".
            pbstrUniqueHandlerName = string.Format("{0}_{1}", pcszObjectId, pcszEventName);
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Adds a handler to the code-behind class: a declaration inside the class and an
        /// implementation with an empty body. Always returns S_OK.
        /// </summary>
        public int CreateEventHandler(
            string pcszObjectName,
            string pcszObjectType,
            string pcszFilePath,
            string pcszClassName,
            string pcszEventOwnerTypeName,
            string pcszEventName,
            string pcszHandlerName
        )
        {
            try
            {
                string class_name = pcszClassName;
                // Only the last segment of a dotted class name is kept. "Site.Pages.Default"
                // becomes "Default"; a name without a dot is left unchanged.
                int i = class_name.LastIndexOf('.');
                if (i > -1)
                    class_name = class_name.Substring(i + 1);

                ILType handler_return_type = project_info.GetEventHandlerReturnType(
                    pcszEventOwnerTypeName, pcszEventName
                    );

                BufferUtil buffer = new BufferUtil(new TextBufferProvider(pcszFilePath, fHierarchy));
                HandlerSignature class_info = (HandlerSignature)buffer.Document.FindClass(class_name);

                string signature = project_info.GetHandlerSignature(handler_return_type);
                // member is the in-class declaration, "method <handler><signature>;".
                string member = string.Format("method {0}{1};", pcszHandlerName, signature);

                // code is the class-qualified implementation, "method
                // Default.<handler><signature>;", followed by begin, a blank line indented two
                // spaces, and end.
                string code = string.Format("method {0}.{1}{2};\r\nbegin\r\n  \r\nend;",
                 class_name, pcszHandlerName, signature);

                // The finally block ensures EndUpdate and the reload still happen when UpdateCode
                // throws, so the buffer is never left mid-update.
                buffer.BeginUpdate(class_info);
                try {
                    buffer.UpdateCode(member, true, code, false, HandlerInsertMode.Append, false);
                } finally {
                    buffer.EndUpdate(false);
                    buffer.DocumentHost.Reload();
                }
            } catch (Exception) {
            }
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Invoked when the event binding provider exited. To be used for disposal.
        /// </summary>
        public int Close()
        {
            // After Close, Initialize must run again before any other member is used, since
            // project_info is null.
            fHierarchy = null;
            fServiceProvider = null;
            project_info = null;
            
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Not implemented.
        /// </summary>
        /// <returns>E_NOTIMPL.</returns>
        public int AddStaticEventBinding(
            string pcszObjectName,
            string pcszObjectType,
            string pcszFilePath,
            string pcszEventOwnerTypeName,
            string pcszEventName,
            string pcszUniqueMemberId,
            string pcszHandlerName,
            string pcszArguments
        )
        {
            return VSConstants.E_NOTIMPL;
        }

        #endregion
    }
}
