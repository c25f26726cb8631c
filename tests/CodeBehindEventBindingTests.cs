/*
 * Each test builds a fresh project from TestProject.CodeBehind and passes DevEnv commands (exists,
 * create, show, handlers, name) through TestProject.Run, then checks the printed text and the
 * code-behind source. The Host.Documents entry and the registry value are shared by all tests, so
 * the tests that set them undo them in finally blocks.
 */
namespace Tests
{
    using System;
    using System.IO;
    using DevEnv;
    using Microsoft.Win32;
    using Xunit;

    public class CodeBehindEventBindingTests
    {
        const string Button = "System.Web.UI.WebControls.Button";
        static readonly string NL = Environment.NewLine;

        [Fact]
        public void CreatedHandlerIsShownAndExists()
        {
            using (var lProject = new TestProject(""))
            {
                string lFile = lProject.PathOf(@"Code\Default.aspx.pas");
                // Before anything is created, the one handler in CodeBehind is Button1_Click, so
                // Button2_Click is reported as absent.
                Assert.Equal("False" + NL, lProject.Run("exists", lFile, Button, "Click", "Button2_Click"));
                Assert.Equal("reloaded " + lFile + NL, lProject.Run("create", lFile, "WebApp._Default", Button, "Click", "Button2_Click"));
                string lText = File.ReadAllText(lFile);
                // The declaration goes into the class's last visibility section, just ahead of the
                // class's closing end;.
                Assert.Contains("    method Button2_Click(sender: System.Object; e: System.EventArgs);\r\n  end;", lText);
                // The body is put before the closing end., with one line that holds only two
                // spaces as its empty statement part.
                Assert.Contains("\r\nmethod _Default.Button2_Click(sender: System.Object; e: System.EventArgs);\r\nbegin\r\n  \r\nend;\r\nend.", lText);
                Assert.Equal("code window " + lFile + NL + "moved to " + lFile + " line 16 column 2" + NL, lProject.Run("show", lFile, Button, "Click", "Button2_Click"));
                // Lower-case letters still match the created method, so the name lookup ignores
                // case.
                Assert.Equal("True" + NL, lProject.Run("exists", lFile, Button, "Click", "button2_click"));
            }
        }

        [Fact]
        public void CreateInAnOpenDocumentKeepsItsUnsavedEdits()
        {
            using (var lProject = new TestProject(""))
            {
                string lFile = lProject.PathOf(@"Code\Default.aspx.pas");
                // An entry in the shared Host.Documents stands for an open, unsaved document. Its
                // text differs from the file on disk by the extra Unsaved; line.
                Host.Documents[lFile] = TestProject.CodeBehind.Replace("\nbegin\n", "\nbegin\n  Unsaved;\n");
                try
                {
                    lProject.Run("create", lFile, "WebApp._Default", Button, "Click", "Button2_Click");
                    // The change lands in the in-memory text, after the unsaved line. The inserted
                    // lines use \r\n while the existing text keeps \n.
                    Assert.Contains("  Unsaved;\nend;\n\r\nmethod _Default.Button2_Click(", Host.Documents[lFile]);
                    // Because the document is open, the file on disk keeps its original text.
                    Assert.Equal(TestProject.CodeBehind, File.ReadAllText(lFile));
                    // The extra Unsaved; line moves the caret one line further down than in the
                    // first test.
                    Assert.EndsWith(" line 17 column 2" + NL, lProject.Run("show", lFile, Button, "Click", "Button2_Click"));
                }
                finally
                {
                    Host.Documents.Remove(lFile);
                }
            }
        }

        [Fact]
        public void CreateForAClassTheFileDoesNotHoldLeavesItAsItWas()
        {
            using (var lProject = new TestProject(""))
            {
                string lFile = lProject.PathOf(@"Code\Default.aspx.pas");
                // The file declares only WebApp._Default, so asking for WebApp.Other changes
                // nothing.
                lProject.Run("create", lFile, "WebApp.Other", Button, "Click", "Button2_Click");
                Assert.Equal(TestProject.CodeBehind, File.ReadAllText(lFile));
            }
        }

        [Fact]
        public void HandlersAreTheMethodsWhoseParametersFitTheEvent()
        {
            using (var lProject = new TestProject(""))
            {
                string lFile = lProject.PathOf(@"Code\Default.aspx.pas");
                // Other_Click names its parameter types in full, while Page_Load takes a single
                // parameter.
                lProject.Write(@"Code\Default.aspx.pas", TestProject.CodeBehind.Replace("end.", @"method _Default.Other_Click(sender: System.Object; e: System.EventArgs);
begin
end;
method _Default.Page_Load(sender: Object);
begin
end;
end."));
                // Object and System.Object count as the same type, so Other_Click is listed.
                // Page_Load is left out because it has the wrong number of parameters.
                Assert.Equal("Button1_Click" + NL + "Other_Click" + NL, lProject.Run("handlers", lFile, Button, "Click"));
                // The suggested name joins the control ID and the event name with an underscore.
                Assert.Equal("Button1_Click" + NL, lProject.Run("name", "Button1", "Click"));
            }
        }

        [Fact]
        public void ShowLandsOneIndentInsideAnIndentedBody()
        {
            using (var lProject = new TestProject(""))
            using (RegistryKey lOxygene = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\VisualStudio\8.0\Text Editor\Oxygene"))
            {
                string lFile = lProject.PathOf(@"Code\Default.aspx.pas");
                lProject.Write(@"Code\Default.aspx.pas", TestProject.CodeBehind.Replace("\nbegin\nend;", "\n   begin\n   end;"));
                // An indent size of 4 plus the three spaces before begin gives the expected column
                // 7, on the line after begin.
                lOxygene.SetValue("Indent Size", 4);
                try
                {
                    Assert.EndsWith("moved to " + lFile + " line 11 column 7" + NL, lProject.Run("show", lFile, Button, "Click", "Button1_Click"));
                }
                finally
                {
                    // Removing the value leaves later tests with the default indent.
                    lOxygene.DeleteValue("Indent Size");
                }
            }
        }
    }
}
