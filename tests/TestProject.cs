/*
 * Each TestProject writes an App.oxygene MSBuild file and the code-behind source into a new
 * temporary folder. It runs DevEnv's Program.Run on that project, captures the output as a string
 * and deletes the whole folder on Dispose. Names are written with backslashes and converted to the
 * platform's separator. The assembly attribute below makes all tests run one after another.
 */
using Xunit;

// The tests share Package's services, the compiler factory and the registry, as one Visual Studio does.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using DevEnv;

    // An Oxygene web project in a temporary folder, opened with DevEnv.
    public class TestProject : IDisposable
    {
        /// <summary>
        /// This holds the single existing handler, Button1_Click with (Object; EventArgs), that the
        /// event-binding tests add to and count against.
        /// </summary>
        public const string CodeBehind = @"namespace WebApp;
interface
uses System, System.Web.UI;
type
  _Default = public partial class(System.Web.UI.Page)
  protected
    method Button1_Click(sender: Object; e: EventArgs);
  end;
implementation
method _Default.Button1_Click(sender: Object; e: EventArgs);
begin
end;
end.
";

        public TestProject(string aProjectBody)
        {
            // The random folder is not created here. Write creates it, along with any subfolders,
            // on first use.
            Folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            // The caller's XML goes just before </Project>, so it can add properties, items or
            // targets. The OutputPath set here decides where built output lands.
            Write("App.oxygene", @"<Project xmlns=""http://schemas.microsoft.com/developer/msbuild/2003"">
  <PropertyGroup><AssemblyName>App</AssemblyName><OutputPath>bin\$(Configuration)\</OutputPath></PropertyGroup>
  <ItemGroup><Compile Include=""Code\Default.aspx.pas"" /></ItemGroup>
" + aProjectBody + "</Project>");
            Write(@"Code\Default.aspx.pas", CodeBehind);
        }

        public string Folder { get; private set; }

        public string FileName { get { return PathOf("App.oxygene"); } }

        public string PathOf(string aName)
        {
            // Converting backslashes lets the tests use Windows-style names on any platform.
            return Path.Combine(Folder, aName.Replace('\\', Path.DirectorySeparatorChar));
        }

        public void Write(string aName, string aText)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PathOf(aName)));
            File.WriteAllText(PathOf(aName), aText);
        }

        public string Run(params string[] aArgs)
        {
            var lOut = new StringWriter();
            // The project file always comes first, followed by the command and its arguments.
            Program.Run(new[] { FileName }.Concat(aArgs).ToArray(), lOut);
            return lOut.ToString();
        }

        public void Dispose()
        {
            // The delete is recursive, so every file a test wrote or built goes with the folder.
            Directory.Delete(Folder, true);
        }
    }
}
