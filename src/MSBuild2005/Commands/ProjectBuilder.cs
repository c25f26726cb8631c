/*
 * Builds an MSBuild project in-process from its XML and collects the build's errors and warnings,
 * and lists project references for outside resolution. GetReferenceXml walks a project's
 * references and wraps a ProjectRef for each qualifying project reference in a <tag> element.
 * BuildProject sets up an engine, an optional EngineLogger writing to an output pane and global
 * properties, then builds the requested target.
 */
namespace BranoMex.Oxygene.MSBuild
{
    using System;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Text;
    using Microsoft.VisualStudio;
    using Microsoft.VisualStudio.Shell.Interop;
    using BranoMex.Oxygene.Project;
    using BranoMex.Oxygene.VisualStudio.Build;
    using BranoMex.Oxygene.VisualStudio.Utilities;

    public class ProjectBuilder
    {
        /// <summary>
        /// Compared with the kind reported by a referenced project's hierarchy; references whose
        /// hierarchy reports this value are left out of the XML.
        /// </summary>
        private const uint MSBuildSystemKind = 1;

        public static string GetReferenceXml(IOxygeneProject project)
        {
            StringBuilder tag = new StringBuilder("<tag>");
            IVsSolution solution = (IVsSolution)Microsoft.VisualStudio.Shell.Package.GetGlobalService(typeof(IVsSolution));
            for (int i = 0; i < project.ReferenceCount; i++)
            {
                IOxygeneProjectReference reference = project.Reference(i);
                if (reference.Kind == ProjectReferenceKind.rkProject) {
                    var project_reference = (ProjectReference) reference;
                    bool can_insert = false;
                    Guid project_guid;
                    // GUID is preferred over ProjectGUID, and a reference with neither is skipped;
                    // a malformed GUID string makes the Guid constructor throw.
                    if (!String.IsNullOrEmpty(project_reference.GUID))
                        project_guid = new Guid(project_reference.GUID);
                    else if (!String.IsNullOrEmpty(project_reference.ProjectGUID))
                        project_guid = new Guid(project_reference.ProjectGUID);
                    else
                        continue;

                    IVsHierarchy hier;
                    if (ErrorHandler.Succeeded(solution.GetProjectOfGuid(ref project_guid, out hier))) {
                        var build_system = hier as IVsProjectBuildSystem;
                        if (build_system != null) {
                            uint buildSystemKind;
                            if (ErrorHandler.Succeeded(build_system.GetBuildSystemKind(out buildSystemKind))) {
                                can_insert = buildSystemKind == MSBuildSystemKind;
                            }
                        }
                    }
                    // A reference is emitted when its project is not found in the solution, its
                    // hierarchy lacks IVsProjectBuildSystem, or its kind differs; with no such
                    // references the result is "<tag></tag>".
                    if (!can_insert) {
                        tag.AppendFormat("<ProjectRef Project=\"{0}\">{1}</ProjectRef>",
                            project_reference.GUID, FileUtils.GetNormalizedPath(project.ProjectPath(), project_reference.Path));
                    }
                }
            }

            tag.Append("</tag>");

            return tag.ToString();
        }

        public static bool BuildProject(string project_name, string project_xml, string configuration, [DefaultParameterValue(false)] bool rebuild_all,
            string references, [DefaultParameterValue(null)] IVsOutputWindowPane output_pane, string target_name, out BuildEvent[] buildEvents)
        {
            buildEvents = null;
            var engine = new Microsoft.Build.BuildEngine.Engine();
            // BinPath is the directory of the assembly that defines System.String, which is the
            // running framework's directory.
            string install_dir = Path.GetDirectoryName(typeof(string).Assembly.Location);
            engine.BinPath = install_dir;
            EngineLogger logger = null;
            if (output_pane != null) {
                logger =  new EngineLogger(output_pane);
                var general_key = FileUtils.UserRegistryRoot.OpenSubKey("General");
                // Verbosity is read from the General registry value MSBuildLoggerVerbosity and
                // defaults to Detailed.
                var verbosity = Convert.ToInt32(general_key.GetValue("MSBuildLoggerVerbosity", (int)Microsoft.Build.Framework.LoggerVerbosity.Detailed));
                logger.Verbosity = (Microsoft.Build.Framework.LoggerVerbosity)verbosity;
                engine.RegisterLogger(logger);
            }

            var project = new Microsoft.Build.BuildEngine.Project(engine);

            // Explicitly set the FxCop path.
            string fxProp = (string)FileUtils.ApplicationRegistryRoot.GetValue("InstallDir", "");
            if (fxProp != "")
            {
                // Goes up two levels from the install directory; e.g. X:\Root\Common7\IDE\ loses
                // its trailing separator, climbs to X:\Root, and FXCOPDIR becomes X:\Root\Team
                // Tools\Static Analysis Tools\FxCop. Keeping the separator would end one level too
                // low.
                if (fxProp.EndsWith(new string(Path.DirectorySeparatorChar, 1)))
                    fxProp = Path.GetDirectoryName(fxProp);
                fxProp = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(fxProp)), @"Team Tools\Static Analysis Tools\FxCop");
                project.GlobalProperties.SetProperty("FXCOPDIR", fxProp);
            }

            project.LoadXml(project_xml);
            project.FullFileName = project_name;
            project.GlobalProperties.SetProperty("Configuration", configuration);
            project.GlobalProperties.SetProperty("VSIDEResolvedNonMSBuildProjectOutputs", references);
            project.GlobalProperties.SetProperty("BuildingInsideVisualStudio", "true");

            // An empty target_name selects "rebuild" when rebuild_all is set, and "build"
            // otherwise.
            var result = engine.BuildProject(project, 
                target_name != "" ? target_name : (rebuild_all ? "rebuild" : "build")
			);

            // Without an output pane no logger exists and buildEvents stays null; otherwise the
            // events are read before the loggers are unregistered.
            if (logger != null) {
                buildEvents = logger.BuildEvents;
                engine.UnregisterAllLoggers();
            }
            return result;
        }
    }
}
