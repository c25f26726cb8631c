/*
 * Answers event-handler questions by scanning the source files of an MSBuild project for method
 * implementations. The constructor records the full path of each Compile item;
 * MethodImplementations reads each file that exists through TextBufferProvider, so an open editor
 * buffer with unsaved edits wins over the disk copy, and yields every "method Class.Name(...)"
 * match together with its file's text. Event and delegate types are found by reflection over the
 * assemblies loaded in the current AppDomain. FindPossibleEventHandlerNames keeps methods whose
 * parameter types fit the delegate, and CanFindSourceOfEventBinding turns a named method's "begin"
 * into a line and column.
 */
namespace BranoMex.Oxygene.CodeModel
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Text.RegularExpressions;
    using Microsoft.Build.BuildEngine;
    using BranoMex.Oxygene.VisualStudio.Utilities;

    public class ProjectInfo
    {
        public static readonly Dictionary<string, ProjectInfo> ProjectMap = new Dictionary<string, ProjectInfo>();

        public ProjectInfo(string aProjectFileName)
        {
            ProjectInterface = new ProjectInterface(aProjectFileName);
        }

        public ProjectInterface ProjectInterface { get; private set; }
    }

    public struct NavigationTarget
    {
        public int Line;
        public int Column;
    }

    public class ILType
    {
        public ILType(Type aType)
        {
            Type = aType;
        }

        public Type Type { get; private set; }
    }

    public class ProjectInterface
    {
        /// <summary>
        /// Group 1 is the name after the last dot and group 2 the parameter text inside the
        /// parentheses, empty when there are none: "method Default.Button1_Click(sender: Object; e:
        /// EventArgs)" gives "Button1_Click" and "sender: Object; e: EventArgs".
        /// </summary>
        static readonly Regex fMethodImplementation = new Regex(@"^[ \t]*method[ \t]+[\w.]+\.(\w+)[ \t]*(?:\(([^)]*)\))?",
            RegexOptions.Multiline | RegexOptions.IgnoreCase);
        /// <summary>
        /// Group 1 captures the blanks before "begin", which give its column.
        /// </summary>
        static readonly Regex fBegin = new Regex(@"^([ \t]*)begin\b", RegexOptions.Multiline | RegexOptions.IgnoreCase);
        readonly List<string> fSourceFiles = new List<string>();

        public ProjectInterface(string aProjectFileName)
        {
            foreach (BuildItem lItem in FileUtils.LoadProject(aProjectFileName, null).GetEvaluatedItemsByName("Compile"))
                fSourceFiles.Add(FileUtils.GetNormalizedPath(Path.GetDirectoryName(aProjectFileName), lItem.FinalItemSpec));
        }

        IEnumerable<KeyValuePair<string, Match>> MethodImplementations()
        {
            foreach (string lFile in fSourceFiles.Where(File.Exists))
            {
                // Files are read lazily and anew on every enumeration, so each query sees current
                // text.
                string lText = new TextBufferProvider(lFile, null).Text;
                foreach (Match lMethod in fMethodImplementation.Matches(lText))
                    yield return new KeyValuePair<string, Match>(lText, lMethod);
            }
        }

        public ILType GetEventHandlerReturnType(string aOwnerTypeName, string aEventName)
        {
            // The type name must be one that Assembly.GetType resolves; First throws
            // InvalidOperationException when no loaded assembly defines it, and the event must
            // exist on that type.
            Type lOwner = AppDomain.CurrentDomain.GetAssemblies().Select(aAssembly => aAssembly.GetType(aOwnerTypeName)).First(aType => aType != null);
            return new ILType(lOwner.GetEvent(aEventName).EventHandlerType);
        }

        public string GetHandlerSignature(ILType aDelegateType)
        {
            MethodInfo lInvoke = aDelegateType.Type.GetMethod("Invoke");
            // For EventHandler this gives "(sender: System.Object; e: System.EventArgs)", with no
            // return part because Invoke returns void.
            return "(" + string.Join("; ", lInvoke.GetParameters().Select(aParameter => aParameter.Name + ": " + aParameter.ParameterType.FullName)) + ")"
                + (lInvoke.ReturnType == typeof(void) ? "" : ": " + lInvoke.ReturnType.FullName);
        }

        public string[] FindPossibleEventHandlerNames(string aOwnerTypeName, string aEventName, string aHandlerName)
        {
            Type[] lTypes = GetEventHandlerReturnType(aOwnerTypeName, aEventName).Type.GetMethod("Invoke").GetParameters()
                .Select(aParameter => aParameter.ParameterType).ToArray();
            // Only parameter types are compared, not names or return types; names equal but for
            // case count once.
            return MethodImplementations().Where(aMethod => Fits(aMethod.Value.Groups[2].Value, lTypes))
                .Select(aMethod => aMethod.Value.Groups[1].Value).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }

        static bool Fits(string aParameters, Type[] aTypes)
        {
            // Each name before a colon takes the type after it: "a, b: Integer; c: String" gives
            // Integer, Integer, String; a part without a colon gives an empty type per name.
            string[] lTypeNames = aParameters.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(aParameter => aParameter.Split(':'))
                .SelectMany(aParts => aParts[0].Split(',').Select(aName => aParts.Length > 1 ? aParts[1].Trim() : "")).ToArray();
            // The counts must match, and each written type must equal the parameter type's full or
            // short name, ignoring case.
            return lTypeNames.Length == aTypes.Length && lTypeNames.Zip(aTypes, (aName, aType) =>
                aName.Equals(aType.FullName, StringComparison.OrdinalIgnoreCase) || aName.Equals(aType.Name, StringComparison.OrdinalIgnoreCase)).All(aFits => aFits);
        }

        public bool CanFindSourceOfEventBinding(string aOwnerTypeName, string aEventName, string aHandlerName, string aArguments, out NavigationTarget aTarget)
        {
            aTarget = new NavigationTarget();
            foreach (var lMethod in MethodImplementations())
            {
                if (!lMethod.Value.Groups[1].Value.Equals(aHandlerName, StringComparison.OrdinalIgnoreCase))
                    continue;
                // The first "begin" after the header is used; if none follows, the search ends
                // with false instead of trying later methods of that name.
                Match lBegin = fBegin.Match(lMethod.Key, lMethod.Value.Index);
                if (!lBegin.Success)
                    return false;
                int lColumn = lBegin.Groups[1].Length;
                // Lines are counted from 1 by the line feeds before "begin".
                aTarget.Line = lMethod.Key.Take(lBegin.Index).Count(aChar => aChar == '\n') + 1;
                // The column is stored negated: an indent of 4 gives -4, and no indent gives -5000
                // instead of 0.
                aTarget.Column = lColumn == 0 ? -5000 : -lColumn;
                return true;
            }
            return false;
        }
    }
}
