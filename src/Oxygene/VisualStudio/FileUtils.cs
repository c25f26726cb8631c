/*
 * Groups IDE helpers: building absolute paths, opening a file in a code window through the shell,
 * loading an MSBuild project for a chosen configuration, reading the indent size from the per-user
 * registry, tracking background threads, and deciding whether a build output is newer than its
 * inputs. UpToDateChecker chains several of these: it calls LoadProject, builds paths with
 * GetNormalizedPath, and then compares file times. ThreadHelper keeps static state, a thread list
 * guarded by its own lock.
 */
namespace BranoMex.Oxygene.VisualStudio.Utilities
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Threading;
    using Microsoft.Build.BuildEngine;
    using Microsoft.VisualStudio;
    using Microsoft.VisualStudio.Shell;
    using Microsoft.VisualStudio.Shell.Interop;
    using Microsoft.Win32;
    using BranoMex.Oxygene.Project;

    public static class FileUtils
    {
        /// <summary>
        /// The same subpath is opened under both the current-user and the local-machine hives by
        /// the two properties below.
        /// </summary>
        const string RegistryRoot = @"Software\Microsoft\VisualStudio\8.0";

        /// <summary>
        /// Each read opens a new key handle. OpenSubKey returns null when the key does not exist.
        /// </summary>
        public static RegistryKey UserRegistryRoot { get { return Registry.CurrentUser.OpenSubKey(RegistryRoot); } }

        public static RegistryKey ApplicationRegistryRoot { get { return Registry.LocalMachine.OpenSubKey(RegistryRoot); } }

        /// <summary>
        /// Backslashes are turned into the platform separator before combining. For example,
        /// ("/proj/src", @"..\bin\a.dll") becomes "/proj/bin/a.dll" on Unix. If aPath is rooted,
        /// Path.Combine ignores aFolder.
        /// </summary>
        public static string GetNormalizedPath(string aFolder, string aPath)
        {
            return Path.GetFullPath(Path.Combine(aFolder, aPath.Replace('\\', Path.DirectorySeparatorChar)));
        }

        public static void FocusCodeWindow(string aFileName)
        {
            // Show brings the frame to the front. If opening fails, OpenDocument throws first, so
            // Show is never reached.
            OpenDocument(aFileName).Show();
        }

        /// <summary>
        /// Asks the shell to open the file through the project that owns it, in the logical code
        /// view. ThrowOnFailure turns a failing HRESULT into an exception, so callers get a frame
        /// or an exception. The hierarchy, item id and service provider outputs are discarded.
        /// </summary>
        internal static IVsWindowFrame OpenDocument(string aFileName)
        {
            var lOpenDocument = (IVsUIShellOpenDocument)Package.GetGlobalService(typeof(SVsUIShellOpenDocument));
            // Held in a local because the shell call takes the view GUID by ref.
            Guid lView = VSConstants.LOGVIEWID_Code;
            Microsoft.VisualStudio.OLE.Interop.IServiceProvider lServiceProvider;
            IVsUIHierarchy lHierarchy;
            uint lItemId;
            IVsWindowFrame lFrame;
            ErrorHandler.ThrowOnFailure(lOpenDocument.OpenDocumentViaProject(aFileName, ref lView, out lServiceProvider, out lHierarchy, out lItemId, out lFrame));
            return lFrame;
        }

        /// <summary>
        /// Builds a new MSBuild engine on each call, rooted at the folder of the assembly that
        /// defines System.String. Configuration must be set as a global property before Load, so
        /// conditions that test $(Configuration) evaluate for it. When aConfiguration is null, the
        /// project file's own default applies.
        /// </summary>
        internal static Project LoadProject(string aFileName, string aConfiguration)
        {
            var lProject = new Project(new Engine(Path.GetDirectoryName(typeof(string).Assembly.Location)));
            if (aConfiguration != null)
                lProject.GlobalProperties.SetProperty("Configuration", aConfiguration);
            lProject.Load(aFileName);
            return lProject;
        }
    }

    public static class EditorOptions
    {
        public static int IndentSize
        {
            get
            {
                RegistryKey lKey = FileUtils.UserRegistryRoot.OpenSubKey(@"Text Editor\Oxygene");
                // Falls back to 2 when the key or the "Indent Size" value is missing.
                // Convert.ToInt32 accepts the value whether it is stored as a number or as a
                // string.
                return lKey == null ? 2 : Convert.ToInt32(lKey.GetValue("Indent Size", 2));
            }
        }
    }

    public static class ThreadHelper
    {
        /// <summary>
        /// Every thread started through Start; all access happens under a lock on this list.
        /// </summary>
        static readonly List<Thread> fThreads = new List<Thread>();

        public static void Start(Thread aThread)
        {
            lock (fThreads)
            {
                // Dead threads are pruned on each start so the list does not keep finished
                // threads.
                fThreads.RemoveAll(aRunning => !aRunning.IsAlive);
                fThreads.Add(aThread);
                // Starting inside the lock means StopThreads cannot run between adding the thread
                // and starting it.
                aThread.Start();
            }
        }

        /// <summary>
        /// Aborts each tracked thread and forgets all of them. Threads started later are tracked
        /// anew.
        /// </summary>
        public static void StopThreads()
        {
            lock (fThreads)
            {
                foreach (Thread lThread in fThreads)
                    lThread.Abort();
                fThreads.Clear();
            }
        }
    }

    public static class UpToDateChecker
    {
        /// <summary>
        /// The project is up to date only if the output exists and neither the project file nor any
        /// Compile item has a later UTC write time. Equal times count as up to date because the
        /// comparisons are strict.
        /// </summary>
        public static bool IsUpToDate(IOxygeneProject aProject)
        {
            Project lProject = FileUtils.LoadProject(aProject.ProjectFileName, aProject.ActiveConfiguration);
            string lFolder = aProject.ProjectPath();
            string lType = lProject.GetEvaluatedProperty("OutputType") ?? "";
            bool lExe = lType.Equals("Exe", StringComparison.OrdinalIgnoreCase) || lType.Equals("WinExe", StringComparison.OrdinalIgnoreCase);
            string lOutput = FileUtils.GetNormalizedPath(lFolder,
                lProject.GetEvaluatedProperty("OutputPath") + lProject.GetEvaluatedProperty("AssemblyName") + (lExe ? ".exe" : ".dll"));
            if (!File.Exists(lOutput))
                return false;
            DateTime lBuilt = File.GetLastWriteTimeUtc(lOutput);
            if (File.GetLastWriteTimeUtc(aProject.ProjectFileName) > lBuilt)
                return false;
            foreach (BuildItem lItem in lProject.GetEvaluatedItemsByName("Compile"))
                if (File.GetLastWriteTimeUtc(FileUtils.GetNormalizedPath(lFolder, lItem.FinalItemSpec)) > lBuilt)
                    return false;
            return true;
        }
    }
}
