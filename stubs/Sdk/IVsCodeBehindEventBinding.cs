// Stand-in for IVsCodeBehindEventBinding of Microsoft.VisualStudio.Web.Application (not served), the
// interface through which the ASP.NET web designer binds events; the members CodeBehindEventBinding has.
namespace Microsoft.VisualStudio.Web.Application
{
    using System.Runtime.InteropServices;
    using Microsoft.VisualStudio.Shell.Interop;

    public interface IVsCodeBehindEventBinding
    {
        int ShowEventHandler(string pcszObjectName, string pcszObjectType, string pcszFilePath, string pcszEventOwnerTypeName,
            string pcszEventName, string pcszHandlerName, string pcszArguments);
        int RemoveStaticEventBinding(string pcszObjectName, string pcszObjectType, string pcszFilePath, string pcszEventOwnerTypeName,
            string pcszEventName, string pcszHandlerName, string pcszArguments);
        int IsStaticEventBindingSupported(string pcszObjectName, string pcszObjectType, string pcszFilePath, string pcszEventOwnerTypeName,
            [Out] out bool pfSupported);
        int IsExistingEventHandler(string pcszObjectName, string pcszObjectType, string pcszFilePath, string pcszEventOwnerTypeName,
            string pcszEventName, string pcszHandlerName, string pcszArguments, [Out] out bool pEventHandlerExists);
        int Initialize(Microsoft.VisualStudio.OLE.Interop.IServiceProvider pProvider, IVsHierarchy pHierarchy);
        int GetStaticEventBinding(string pcszObjectName, string pcszObjectType, string pcszFilePath, string pcszEventOwnerTypeName,
            string pcszEventName, string pcszHandlerName, out string pbstrStaticBindingReference);
        int GetCompatibleEventHandlers(string pcszObjectName, string pcszObjectType, string pcszFilePath, string pcszEventOwnerTypeName,
            string pcszEventName, string pcszHandlerName, [Out] out string[] pbstrCompatableHandlers);
        int CreateUniqueEventHandlerName(string pcszObjectName, string pcszObjectType, string pcszFilePath, string pcszEventOwnerTypeName,
            string pcszObjectId, string pcszEventName, out string pbstrUniqueHandlerName);
        int CreateEventHandler(string pcszObjectName, string pcszObjectType, string pcszFilePath, string pcszClassName,
            string pcszEventOwnerTypeName, string pcszEventName, string pcszHandlerName);
        int Close();
        int AddStaticEventBinding(string pcszObjectName, string pcszObjectType, string pcszFilePath, string pcszEventOwnerTypeName,
            string pcszEventName, string pcszUniqueMemberId, string pcszHandlerName, string pcszArguments);
    }
}
