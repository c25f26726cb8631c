// Stand-in for Visual Studio 2005: its registry keys, the services that Package.GetGlobalService answers,
// an output pane, a build status callback and the project's hierarchy. What they receive is printed.
namespace DevEnv
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Threading;
    using Microsoft.VisualStudio;
    using Microsoft.VisualStudio.Shell;
    using Microsoft.VisualStudio.Shell.Interop;
    using Microsoft.VisualStudio.TextManager.Interop;
    using Microsoft.Win32;
    using BranoMex.Oxygene.VisualStudio.Language;
    using BranoMex.Oxygene.CodeModel;
    using BranoMex.Oxygene.MSBuild;

    public class Host : IDisposable
    {
        const string RegistryRoot = @"Software\Microsoft\VisualStudio\8.0";
        const uint MSBuildSystemKind = 1;
        readonly TextWriter fOut;
        readonly ILanguagePlugin fPlugin;
        readonly Dictionary<string, ProjectConfiguration> fConfigurations = new Dictionary<string, ProjectConfiguration>();
        readonly ManualResetEvent fBuildEnded = new ManualResetEvent(false);
        readonly ManualResetEvent fOutputWritten = new ManualResetEvent(false);
        IVsTaskProvider fTaskProvider;

        // The editor's open documents and their text, unsaved edits included; they stay open from one Host to the next.
        public static readonly Dictionary<string, string> Documents = new Dictionary<string, string>();

        public Host(string aProjectFile, TextWriter aOut)
        {
            fOut = TextWriter.Synchronized(aOut);
            Registry.CurrentUser.CreateSubKey(RegistryRoot + @"\General").Close();
            using (RegistryKey lKey = Registry.LocalMachine.CreateSubKey(RegistryRoot))
                lKey.SetValue("InstallDir", AppDomain.CurrentDomain.BaseDirectory);

            // NavigateToLineAndColumn only prints its target here, while Visual Studio moves the
            // editor to that position.
            Package.Services[typeof(SVsTextManager)] = VsObject.Create<IVsTextManager>(new Members {
                ["NavigateToLineAndColumn"] = a => Print("moved to {0} line {1} column {2}", VsObject.TagOf(a[0]), a[2], a[3]) });
            Package.Services[typeof(SVsUIShellOpenDocument)] = VsObject.Create<IVsUIShellOpenDocument>(new Members {
                ["OpenDocumentViaProject"] = a => { a[5] = OpenFrame((string)a[0]); return VSConstants.S_OK; },
                ["IsDocumentOpen"] = a => { a[8] = Documents.ContainsKey((string)a[2]) ? 1 : 0; a[7] = OpenFrame((string)a[2]); return VSConstants.S_OK; } });
            // SyncFile only prints here, while Visual Studio checks the file and raises its change
            // events.
            Package.Services[typeof(SVsFileChangeEx)] = VsObject.Create<IVsFileChangeEx>(new Members {
                ["SyncFile"] = a => Print("reloaded {0}", a[0]) });
            Package.Services[typeof(SVsTaskList)] = VsObject.Create<IVsTaskList>(new Members {
                ["RegisterTaskProvider"] = a => { fTaskProvider = (IVsTaskProvider)a[0]; a[1] = 1u; return VSConstants.S_OK; },
                ["RefreshTasks"] = a => PrintTasks(),
                ["UnregisterTaskProvider"] = a => { fTaskProvider = null; return VSConstants.S_OK; } });
            Package.Services[typeof(IVsSolution)] = VsObject.Create<IVsSolution>(new Members {
                ["GetProjectOfGuid"] = a => OpenReference(a) });
            Pane = VsObject.Create<IVsOutputWindowPane>(new Members {
                ["OutputString"] = a => { fOut.Write(a[0]); fOutputWritten.Set(); return VSConstants.S_OK; } });
            BuildStatusCallback = VsObject.Create<IVsBuildStatusCallback>(new Members {
                ["BuildBegin"] = a => Print("BuildBegin"),
                ["BuildEnd"] = a => { Print("BuildEnd({0})", a[0]); BuildSucceeded = (int)a[0] != 0; fBuildEnded.Set(); return VSConstants.S_OK; } });

            fPlugin = new LanguageService().LoadPlugin(typeof(VSLanguagePlugin));
            Project = new OxygeneProject(aProjectFile);
            Hierarchy = VsObject.Create<IVsHierarchy>(new Members {
                ["GetProperty"] = a => { a[2] = VsObject.Create<EnvDTE.Project>(new Members { ["get_FullName"] = b => Project.ProjectFileName }); return VSConstants.S_OK; } });
            ProjectInfo.ProjectMap[Project.ProjectFileName] = new ProjectInfo(Project.ProjectFileName);
        }

        public OxygeneProject Project { get; private set; }
        public IVsHierarchy Hierarchy { get; private set; }
        public IVsOutputWindowPane Pane { get; private set; }
        public IVsBuildStatusCallback BuildStatusCallback { get; private set; }
        public bool BuildSucceeded { get; private set; }

        public IVsBuildableProjectCfg Configuration(string aName)
        {
            ProjectConfiguration lConfiguration;
            if (!fConfigurations.TryGetValue(aName, out lConfiguration))
                fConfigurations[aName] = lConfiguration = new ProjectConfiguration(aName, Project, Hierarchy);
            IVsBuildableProjectCfg lBuildable;
            ((IVsProjectCfg)lConfiguration).get_BuildableProjectCfg(out lBuildable);
            return lBuildable;
        }

        public bool Build(string aCommand, string aConfiguration)
        {
            IVsBuildableProjectCfg lConfiguration = Configuration(aConfiguration);
            uint lCookie;
            lConfiguration.AdviseBuildStatusCallback(BuildStatusCallback, out lCookie);
            if (aCommand == "clean")
            {
                int[] lSupported = new int[1];
                lConfiguration.QueryStartClean(0, lSupported, new int[1]);
                Print("clean supported: {0}", lSupported[0] != 0);
                lConfiguration.StartClean(Pane, 0);
            }
            else if (aCommand == "uptodate")
            {
                lConfiguration.StartUpToDateCheck(Pane, 0);
                Print(BuildSucceeded ? "up to date" : "not up to date");
            }
            else
            {
                lConfiguration.StartBuild(Pane, aCommand == "rebuild" ? VSConstants.VS_BUILDABLEPROJECTCFGOPTS_REBUILD : 0u);
                if (aCommand == "cancel")
                {
                    fOutputWritten.WaitOne(10000);
                    lConfiguration.Stop(1);
                }
                fBuildEnded.WaitOne();
            }
            lConfiguration.UnadviseBuildStatusCallback(lCookie);
            return BuildSucceeded;
        }

        object Print(string aFormat, params object[] aArgs)
        {
            fOut.WriteLine(aFormat, aArgs);
            return VSConstants.S_OK;
        }

        IVsWindowFrame OpenFrame(string aFileName)
        {
            var lTextLines = VsObject.Create<IVsTextLines>(new Members {
                ["GetLastLineIndex"] = a => { string lText = Documents[aFileName]; a[0] = lText.Split('\n').Length - 1; a[1] = lText.Length - Offset(lText, (int)a[0], 0); return VSConstants.S_OK; },
                ["GetLineText"] = a => { string lText = Documents[aFileName]; int lStart = Offset(lText, (int)a[0], (int)a[1]);
                    a[4] = lText.Substring(lStart, Offset(lText, (int)a[2], (int)a[3]) - lStart); return VSConstants.S_OK; },
                ["ReplaceLines"] = a => { string lText = Documents[aFileName]; int lStart = Offset(lText, (int)a[0], (int)a[1]);
                    Documents[aFileName] = lText.Remove(lStart, Offset(lText, (int)a[2], (int)a[3]) - lStart).Insert(lStart, Marshal.PtrToStringUni((IntPtr)a[4], (int)a[5])); return VSConstants.S_OK; } }, aFileName);
            return VsObject.Create<IVsWindowFrame>(new Members {
                ["GetProperty"] = a => { a[1] = lTextLines; return VSConstants.S_OK; },
                ["Show"] = a => Print("code window {0}", aFileName) });
        }

        static int Offset(string aText, int aLine, int aIndex)
        {
            int lOffset = 0;
            for (int i = 0; i < aLine; i++)
                lOffset = aText.IndexOf('\n', lOffset) + 1;
            return lOffset + aIndex;
        }

        // Visual Studio builds a .vcproj without MSBuild; other projects of the solution with it.
        object OpenReference(object[] aArgs)
        {
            string lFile = Project.FindReference((Guid)aArgs[0]);
            if (lFile == null)
                return VSConstants.E_FAIL;
            var lMembers = new Members();
            if (!lFile.EndsWith(".vcproj", StringComparison.OrdinalIgnoreCase))
                lMembers["GetBuildSystemKind"] = a => { a[0] = MSBuildSystemKind; return VSConstants.S_OK; };
            aArgs[1] = VsObject.Create<IVsHierarchy>(lMembers);
            return VSConstants.S_OK;
        }

        object PrintTasks()
        {
            string lProvider;
            ((IVsTaskProvider3)fTaskProvider).GetProviderName(out lProvider);
            IVsEnumTaskItems lItems;
            fTaskProvider.EnumTaskItems(out lItems);
            var lItem = new IVsTaskItem[1];
            while (lItems.Next(1, lItem, null) == VSConstants.S_OK)
            {
                var lPriority = new VSTASKPRIORITY[1];
                string lText, lDocument;
                int lLine, lColumn;
                lItem[0].get_Priority(lPriority);
                lItem[0].get_Text(out lText);
                lItem[0].Document(out lDocument);
                lItem[0].Line(out lLine);
                lItem[0].Column(out lColumn);
                Print("{0}: {1} {2}({3},{4}): {5}", lProvider, lPriority[0], lDocument, lLine + 1, lColumn + 1, lText);
            }
            return VSConstants.S_OK;
        }

        public void Dispose()
        {
            foreach (ProjectConfiguration lConfiguration in fConfigurations.Values)
                lConfiguration.Close();
            fPlugin.UnInitialize();
            ProjectInfo.ProjectMap.Remove(Project.ProjectFileName);
        }
    }
}
