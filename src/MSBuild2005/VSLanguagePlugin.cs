/*
 * Keeps the language service it is given and, on initialization, sets OxygeneCompilerTaskProvider
 * as the compiler type used by VSOxygeneCompilerFactory; UnInitialize does nothing.
 */
namespace BranoMex.Oxygene.MSBuild
{
    public class VSLanguagePlugin: BranoMex.Oxygene.VisualStudio.Language.ILanguagePlugin
    {
        public VSLanguagePlugin() {}

        private BranoMex.Oxygene.VisualStudio.Language.LanguageService fPluginAdapter;

        public void Initialize(BranoMex.Oxygene.VisualStudio.Language.LanguageService plugin)
        {
            this.fPluginAdapter = plugin;
            BranoMex.Oxygene.VisualStudio.Utilities.VSOxygeneCompilerFactory.CompilerType = typeof(OxygeneCompilerTaskProvider);
        }

        public void UnInitialize()
        {
        }

        public BranoMex.Oxygene.VisualStudio.Language.LanguageService LanguageService { get { return fPluginAdapter; }}
    }
}
