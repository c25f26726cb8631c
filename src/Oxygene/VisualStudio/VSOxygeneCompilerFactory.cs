/*
 * Decouples IDE code from a concrete compiler class. CompilerType is assigned once elsewhere, and
 * CreateCompiler instantiates it through reflection and returns it as IVSOxygeneCompiler, the
 * contract the compiler must meet. OxygeneCompilerCFGAbstract is the configuration object passed
 * to that compiler's Initialize.
 */
namespace BranoMex.Oxygene.VisualStudio.Utilities
{
    using System;
    using System.Collections.Specialized;
    using Microsoft.VisualStudio.Shell.Interop;
    using BranoMex.Oxygene.Project;

    public interface IVSOxygeneCompiler
    {
        void Initialize(OxygeneCompilerCFGAbstract aCFG, IOxygeneProject aProject, IVsHierarchy aHierarchy);
        void Close();
        void SetProjectSite(string aFileName, Microsoft.VisualStudio.OLE.Interop.IServiceProvider aServiceProvider);
        void ResetState();
        void GetAvailableItems(string filename, StringCollection itemNames);
        void ExecuteCompile(string filename, string aReferenceXml);
        bool IsDebugLaunchDisabled(string filename);
        void WaitForThreadEnded(bool aWait);
    }

    public abstract class OxygeneCompilerCFGAbstract
    {
        public abstract void InitForThread(out IOxygeneProject aProject);
        public abstract string GetCFGName();
    }

    public static class VSOxygeneCompilerFactory
    {
        /// <summary>
        /// Must be set before CreateCompiler. The type needs a public parameterless constructor and
        /// must implement IVSOxygeneCompiler.
        /// </summary>
        public static Type CompilerType { get; set; }

        public static IVSOxygeneCompiler CreateCompiler()
        {
            // A null type makes Activator.CreateInstance throw ArgumentNullException. A type that
            // does not implement the interface fails the cast with InvalidCastException.
            return (IVSOxygeneCompiler)Activator.CreateInstance(CompilerType);
        }
    }
}
