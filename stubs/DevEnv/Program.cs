// The start: Visual Studio 2005 with the Oxygene project system, as far as this plug-in needs it. It opens
// PROJECT and does what Visual Studio does for COMMAND.
namespace DevEnv
{
    using System;
    using System.Collections.Specialized;
    using System.IO;
    using BranoMex.Oxygene.VisualStudio.Utilities;
    using BranoMex.Oxygene.MSBuild;

    public static class Program
    {
        const string Usage = @"usage: DevEnv PROJECT COMMAND [ARGUMENTS]
  build|rebuild|cancel|clean|uptodate|compile [CONFIG]   (CONFIG defaults to Debug)
  items | debuglaunch
  handlers FILE OWNER EVENT | exists FILE OWNER EVENT HANDLER | show FILE OWNER EVENT HANDLER
  create FILE CLASS OWNER EVENT HANDLER | name OBJECTID EVENT";

        public static int Main(string[] aArgs)
        {
            if (aArgs.Length < 2)
            {
                Console.WriteLine(Usage);
                return 1;
            }
            return Run(aArgs, Console.Out);
        }

        public static int Run(string[] aArgs, TextWriter aOut)
        {
            using (var lHost = new Host(aArgs[0], aOut))
            {
                string lConfiguration = aArgs.Length > 2 ? aArgs[2] : "Debug";
                string lProjectFile = lHost.Project.ProjectFileName;
                switch (aArgs[1])
                {
                    case "build": case "rebuild": case "cancel": case "clean": case "uptodate":
                        return lHost.Build(aArgs[1], lConfiguration) ? 0 : 1;
                    case "compile":
                        ((IVSOxygeneCompiler)lHost.Configuration(lConfiguration)).ExecuteCompile(lProjectFile, ProjectBuilder.GetReferenceXml(lHost.Project));
                        aOut.WriteLine("compiled");
                        return 0;
                    case "items":
                        var lItems = new StringCollection();
                        ((IVSOxygeneCompiler)lHost.Configuration(lConfiguration)).GetAvailableItems(lProjectFile, lItems);
                        foreach (string lItem in lItems)
                            aOut.WriteLine(lItem);
                        return 0;
                    case "debuglaunch":
                        aOut.WriteLine(((IVSOxygeneCompiler)lHost.Configuration(lConfiguration)).IsDebugLaunchDisabled(lProjectFile));
                        return 0;
                    default:
                        return WebDesigner(lHost, aArgs, aOut);
                }
            }
        }

        static int WebDesigner(Host aHost, string[] a, TextWriter aOut)
        {
            // The web designer runs with System.Web loaded; the event owners are looked up there.
            GC.KeepAlive(typeof(System.Web.UI.Page));
            var lBinding = new CodeBehindEventBinding();
            // Null is passed in place of the web designer's service provider.
            lBinding.Initialize(null, aHost.Hierarchy);
            try
            {
                switch (a[1])
                {
                    case "handlers":
                        string[] lHandlers;
                        lBinding.GetCompatibleEventHandlers(null, null, a[2], a[3], a[4], "", out lHandlers);
                        aOut.WriteLine(string.Join(Environment.NewLine, lHandlers));
                        return 0;
                    case "exists":
                        bool lExists;
                        lBinding.IsExistingEventHandler(null, null, a[2], a[3], a[4], a[5], null, out lExists);
                        aOut.WriteLine(lExists);
                        return 0;
                    case "show":
                        return lBinding.ShowEventHandler(null, null, a[2], a[3], a[4], a[5], null);
                    case "create":
                        return lBinding.CreateEventHandler(null, null, a[2], a[3], a[4], a[5], a[6]);
                    case "name":
                        string lName;
                        lBinding.CreateUniqueEventHandlerName(null, null, null, null, a[2], a[3], out lName);
                        aOut.WriteLine(lName);
                        return 0;
                    default:
                        aOut.WriteLine(Usage);
                        return 1;
                }
            }
            finally
            {
                lBinding.Close();
            }
        }
    }
}
