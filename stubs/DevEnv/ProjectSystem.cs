// Stand-in for the Oxygene project system: the project read from its file and a configuration that hands
// out the compiler through VSOxygeneCompilerFactory.
namespace DevEnv
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Xml.Linq;
    using Microsoft.VisualStudio;
    using Microsoft.VisualStudio.OLE.Interop;
    using Microsoft.VisualStudio.Shell.Interop;
    using BranoMex.Oxygene.Project;
    using BranoMex.Oxygene.VisualStudio.Utilities;

    public class OxygeneProject : IOxygeneProject
    {
        readonly List<ProjectReference> fReferences;

        public OxygeneProject(string aFileName)
        {
            ProjectFileName = Path.GetFullPath(aFileName);
            XNamespace lNamespace = "http://schemas.microsoft.com/developer/msbuild/2003";
            // Only ProjectReference items are read, each as a project reference; no other
            // references are loaded.
            fReferences = XDocument.Load(ProjectFileName).Descendants(lNamespace + "ProjectReference").Select(aReference => new ProjectReference
            {
                Kind = ProjectReferenceKind.rkProject,
                Path = (string)aReference.Attribute("Include"),
                GUID = (string)aReference.Element(lNamespace + "Project")
            }).ToList();
        }

        public string ProjectFileName { get; private set; }
        public string ActiveConfiguration { get; private set; }
        public int ReferenceCount { get { return fReferences.Count; } }
        public IOxygeneProjectReference Reference(int aIndex) { return fReferences[aIndex]; }
        public string ProjectPath() { return Path.GetDirectoryName(ProjectFileName); }
        public void SetActiveConfiguration(string aName) { ActiveConfiguration = aName; }
        public string SaveToXML() { return File.ReadAllText(ProjectFileName); }

        // The referenced project's file where it is on disk.
        public string FindReference(Guid aGuid)
        {
            return fReferences.Where(aReference => aReference.GUID != null && new Guid(aReference.GUID) == aGuid)
                .Select(aReference => FileUtils.GetNormalizedPath(ProjectPath(), aReference.Path)).FirstOrDefault(File.Exists);
        }
    }

    public class ProjectConfiguration : OxygeneCompilerCFGAbstract, IVsProjectCfg
    {
        readonly string fName;
        readonly IOxygeneProject fProject;
        readonly IVsHierarchy fHierarchy;
        IVSOxygeneCompiler fCompiler;

        public ProjectConfiguration(string aName, IOxygeneProject aProject, IVsHierarchy aHierarchy)
        {
            fName = aName;
            fProject = aProject;
            fHierarchy = aHierarchy;
        }

        public override void InitForThread(out IOxygeneProject aProject) { aProject = fProject; }
        public override string GetCFGName() { return fName; }

        public int get_BuildableProjectCfg(out IVsBuildableProjectCfg ppIVsBuildableProjectCfg)
        {
            if (fCompiler == null)
            {
                fCompiler = VSOxygeneCompilerFactory.CreateCompiler();
                fCompiler.Initialize(this, fProject, fHierarchy);
            }
            ppIVsBuildableProjectCfg = (IVsBuildableProjectCfg)fCompiler;
            return VSConstants.S_OK;
        }

        public void Close()
        {
            if (fCompiler != null)
                fCompiler.Close();
        }

        /// <summary>
        /// These IVsProjectCfg members throw NotImplementedException, where a Visual Studio project
        /// configuration answers them; only get_BuildableProjectCfg works here.
        /// </summary>
        public int get_DisplayName(out string pbstrDisplayName) { throw new NotImplementedException(); }
        public int get_IsDebugOnly(out int pfIsDebugOnly) { throw new NotImplementedException(); }
        public int get_IsReleaseOnly(out int pfIsReleaseOnly) { throw new NotImplementedException(); }
        public int EnumOutputs(out IVsEnumOutputs ppIVsEnumOutputs) { throw new NotImplementedException(); }
        public int OpenOutput(string szOutputCanonicalName, out IVsOutput ppIVsOutput) { throw new NotImplementedException(); }
        public int get_ProjectCfgProvider(out IVsProjectCfgProvider ppIVsProjectCfgProvider) { throw new NotImplementedException(); }
        public int get_CanonicalName(out string pbstrCanonicalName) { throw new NotImplementedException(); }
        public int get_Platform(out Guid pguidPlatform) { throw new NotImplementedException(); }
        public int get_IsPackaged(out int pfIsPackaged) { throw new NotImplementedException(); }
        public int get_IsSpecifyingOutputSupported(out int pfIsSpecifyingOutputSupported) { throw new NotImplementedException(); }
        public int get_TargetCodePage(out uint puiTargetCodePage) { throw new NotImplementedException(); }
        public int get_UpdateSequenceNumber(ULARGE_INTEGER[] puliUSN) { throw new NotImplementedException(); }
        public int get_RootURL(out string pbstrRootURL) { throw new NotImplementedException(); }
    }
}
