// Stand-in for Visual Studio's Microsoft.VisualStudio.Shell.Package.GetGlobalService: the served
// Microsoft.VisualStudio.Shell.15.0 needs WPF, which Mono lacks. The host (stubs/DevEnv) fills Services.
namespace Microsoft.VisualStudio.Shell
{
    using System;
    using System.Collections.Generic;

    public static class Package
    {
        public static readonly Dictionary<Type, object> Services = new Dictionary<Type, object>();

        public static object GetGlobalService(Type aServiceType)
        {
            object lService;
            Services.TryGetValue(aServiceType, out lService);
            return lService;
        }
    }
}
