// Stand-in for the Oxygene language service and project system interfaces that this plug-in is loaded
// through: the members that it calls. stubs/DevEnv implements the project.
namespace BranoMex.Oxygene.VisualStudio.Language
{
    using System;

    public interface ILanguagePlugin
    {
        void Initialize(LanguageService plugin);
        void UnInitialize();
        LanguageService LanguageService { get; }
    }

    public class LanguageService
    {
        public ILanguagePlugin LoadPlugin(Type aPluginType)
        {
            var lPlugin = (ILanguagePlugin)Activator.CreateInstance(aPluginType);
            lPlugin.Initialize(this);
            return lPlugin;
        }
    }
}

namespace BranoMex.Oxygene.Project
{
    public enum ProjectReferenceKind { rkAssembly, rkProject }

    public interface IOxygeneProjectReference
    {
        ProjectReferenceKind Kind { get; }
    }

    public interface IOxygeneProject
    {
        string ProjectFileName { get; }
        string ActiveConfiguration { get; }
        int ReferenceCount { get; }
        IOxygeneProjectReference Reference(int aIndex);
        string ProjectPath();
        void SetActiveConfiguration(string aName);
        string SaveToXML();
    }

    public class ProjectReference : IOxygeneProjectReference
    {
        public ProjectReferenceKind Kind { get; set; }
        public string GUID { get; set; }
        public string ProjectGUID { get; set; }
        public string Path { get; set; }
    }
}
