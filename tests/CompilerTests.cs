/*
 * Builds, rebuilds, cancels and cleans run through DevEnv commands against MSBuild targets written
 * into each TestProject, and the tests check the lines that reach the output pane and the task
 * list. Other tests check up-to-date checks, the reference XML handed to the build, the project's
 * available item names, the debug launch flag and a verbosity setting read from the registry. The
 * compiler factory and the registry are shared state, and each test resets what it changes.
 */
namespace Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using Microsoft.Build.Framework;
    using Microsoft.Win32;
    using Xunit;
    using BranoMex.Oxygene.VisualStudio.Utilities;
    using DevEnv;
    using BranoMex.Oxygene.MSBuild;

    public class CompilerTests
    {
        static readonly string NL = Environment.NewLine;

        [Fact]
        public void LanguageServiceMakesTheConfigurationHandOutTheCompiler()
        {
            // Clearing the static CompilerType makes the assertion depend on what this Host sets
            // up, not on a value left by an earlier test.
            VSOxygeneCompilerFactory.CompilerType = null;
            using (var lProject = new TestProject(""))
            using (var lHost = new Host(lProject.FileName, TextWriter.Null))
                Assert.IsType<OxygeneCompilerTaskProvider>(lHost.Configuration("Debug"));
        }

        [Fact]
        public void BuildPutsErrorsAndWarningsIntoThePaneAndTheTaskList()
        {
            using (var lProject = new TestProject(@"<Target Name=""Build""><Csc Sources=""Code\A.cs"" TargetType=""library"" OutputAssembly=""bin\A.dll"" /></Target>"))
            {
                lProject.Write(@"Code\A.cs", "#warning careful\nclass A {\n  void M() {\n    Missing();\n  }\n}\n");
                string lOutput = lProject.Run("build");
                Assert.Contains("Code/A.cs(4,5) : error : (CS0103) The name `Missing' does not exist", lOutput);
                Assert.Contains(" : warning : (CS1030) #warning: `careful'", lOutput);
                // In the task list, errors get TP_HIGH priority and warnings get TP_NORMAL.
                Assert.Contains("Oxygene Compiler Task Provider: TP_HIGH Code/A.cs(4,5): (CS0103) The name", lOutput);
                Assert.Contains("Oxygene Compiler Task Provider: TP_NORMAL Code/A.cs(", lOutput);
                // Because the build failed, BuildEnd reports 0, whereas the successful rebuild
                // below reports 1.
                Assert.EndsWith("BuildEnd(0)" + NL, lOutput);
            }
        }

        [Fact]
        public void RebuildRunsTheRebuildTarget()
        {
            // Build does nothing, so the message can only come from the Rebuild target, built here
            // under the Release configuration.
            using (var lProject = new TestProject(@"<Target Name=""Build"" /><Target Name=""Rebuild""><Message Text=""rebuilding $(Configuration)"" Importance=""High"" /></Target>"))
            {
                string lOutput = lProject.Run("rebuild", "Release");
                Assert.Contains("rebuilding Release", lOutput);
                Assert.EndsWith("BuildEnd(1)" + NL, lOutput);
            }
        }

        [Fact]
        public void CancelEndsALongBuild()
        {
            // The Exec task would take 60 seconds. Finishing well under 30 seconds shows that
            // cancel stopped it, and the cancelled build ends with BuildEnd(0).
            using (var lProject = new TestProject(@"<Target Name=""Build""><Exec Command=""sleep 60"" /></Target>"))
            {
                var lWatch = Stopwatch.StartNew();
                Assert.EndsWith("BuildEnd(0)" + NL, lProject.Run("cancel"));
                Assert.True(lWatch.Elapsed < TimeSpan.FromSeconds(30));
            }
        }

        [Fact]
        public void CleanIsNotSupported()
        {
            // Clean is reported as unsupported, yet a build still begins and ends with
            // BuildEnd(1).
            using (var lProject = new TestProject(""))
                Assert.Equal("clean supported: False" + NL + "BuildBegin" + NL + "BuildEnd(1)" + NL, lProject.Run("clean"));
        }

        static bool IsUpToDate(TestProject aProject, string aConfiguration)
        {
            // A stale output makes the uptodate command print a line that contains "not up to
            // date".
            return !aProject.Run("uptodate", aConfiguration).Contains("not up to date");
        }

        [Fact]
        public void CompiledOutputIsUpToDateUntilASourceChanges()
        {
            // The target creates bin\<configuration>\App.dll, which matches the OutputPath in
            // TestProject, so each configuration has its own output.
            using (var lProject = new TestProject(@"<Target Name=""Build""><MakeDir Directories=""bin\$(Configuration)"" /><Touch Files=""bin\$(Configuration)\App.dll"" AlwaysCreate=""true"" /></Target>"))
            {
                Assert.False(IsUpToDate(lProject, "Debug"));
                // The compile builds only the active configuration's output, which here is Debug.
                Assert.Equal("compiled" + NL, lProject.Run("compile"));
                Assert.True(IsUpToDate(lProject, "Debug"));
                Assert.False(IsUpToDate(lProject, "Release"));
                // Giving the source a write time one minute in the future makes it newer than the
                // Debug output.
                File.SetLastWriteTimeUtc(lProject.PathOf(@"Code\Default.aspx.pas"), DateTime.UtcNow.AddMinutes(1));
                Assert.False(IsUpToDate(lProject, "Debug"));
            }
        }

        static string Reference(string aPath, char aDigit)
        {
            // The GUID is 32 copies of the digit, so '1' gives
            // 11111111-1111-1111-1111-111111111111. Doubled braces in the format produce literal
            // braces around it.
            return string.Format(@"<ProjectReference Include=""{0}""><Project>{{{1}}}</Project></ProjectReference>", aPath, new Guid(new string(aDigit, 32)));
        }

        [Fact]
        public void ReferenceXmlListsOnlyProjectsThatVisualStudioDoesNotBuildWithMSBuild()
        {
            using (var lProject = new TestProject("<ItemGroup>" + Reference(@"Lib\Lib.oxygene", '1') + Reference(@"Native\Native.vcproj", '2')
                + Reference(@"Gone\Gone.oxygene", '3') + "</ItemGroup>"))
            {
                // Lib and Native are written to disk, while Gone stays missing. The expected XML
                // keeps the existing .vcproj and the missing project but drops Lib, an existing
                // Oxygene project. Each entry carries its GUID and full path.
                lProject.Write(@"Lib\Lib.oxygene", "");
                lProject.Write(@"Native\Native.vcproj", "");
                using (var lHost = new Host(lProject.FileName, TextWriter.Null))
                    Assert.Equal(string.Format("<tag><ProjectRef Project=\"{{{0}}}\">{1}</ProjectRef><ProjectRef Project=\"{{{2}}}\">{3}</ProjectRef></tag>",
                        new Guid(new string('2', 32)), lProject.PathOf(@"Native\Native.vcproj"), new Guid(new string('3', 32)), lProject.PathOf(@"Gone\Gone.oxygene")),
                        ProjectBuilder.GetReferenceXml(lHost.Project));
            }
        }

        [Fact]
        public void AvailableItemsComeFromTheProject()
        {
            // The names come back in the order the project lists them.
            using (var lProject = new TestProject(@"<ItemGroup><AvailableItemName Include=""Content"" /><AvailableItemName Include=""Resource"" /></ItemGroup>"))
                Assert.Equal("Content" + NL + "Resource" + NL, lProject.Run("items"));
        }

        [Fact]
        public void DebugLaunchIsDisabledOnlyByTheProject()
        {
            // With the DisableDebugLaunch property set to True the answer is True, and without it
            // the answer is False.
            using (var lProject = new TestProject("<PropertyGroup><DisableDebugLaunch>True</DisableDebugLaunch></PropertyGroup>"))
                Assert.Equal("True" + NL, lProject.Run("debuglaunch"));
            using (var lProject = new TestProject(""))
                Assert.Equal("False" + NL, lProject.Run("debuglaunch"));
        }

        [Fact]
        public void MessagesBelowTheVerbosityInTheRegistryAreLeftOut()
        {
            // The first message has High importance. The second has no Importance attribute, which
            // MSBuild treats as Normal.
            using (var lProject = new TestProject(@"<Target Name=""Build""><Message Text=""loud"" Importance=""High"" /><Message Text=""quiet"" /></Target>"))
            using (RegistryKey lGeneral = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\VisualStudio\8.0\General"))
            {
                // At Minimal verbosity, MSBuild passes High-importance messages and drops Normal
                // ones.
                lGeneral.SetValue("MSBuildLoggerVerbosity", (int)LoggerVerbosity.Minimal);
                try
                {
                    string lOutput = lProject.Run("build");
                    Assert.Contains("loud", lOutput);
                    Assert.DoesNotContain("quiet", lOutput);
                }
                finally
                {
                    // Removing the value leaves later builds at the default verbosity.
                    lGeneral.DeleteValue("MSBuildLoggerVerbosity");
                }
            }
        }
    }
}
