using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Bentley.HostStandIn;
using BraviLia.ProjectWise;
using Xunit;

namespace BraviLia.Tests
{
    /// <summary>
    /// The Settings tab (ToolboxSettings). Its handlers sit in a WPF control, so each job runs
    /// through what its handler calls; the bindings are read from the tab's XAML.
    /// </summary>
    [Collection("AddIn")]
    public class SettingsTabTests
    {
        static readonly string[] Variables = { "TALSANEX_BROWSE_PATH", "TALSANEX_PANELCELLS_PATH", "TALSANEX_POSTCELLS_FILE", "TALSANEX_GUIDESIGNS_FILE" };
        static Properties.Settings S => Properties.Settings.Default;

        static string NewFolder(string name)
        {
            string folder = Path.Combine(Path.GetTempPath(), "BraviLia.Tests", Guid.NewGuid().ToString("N"), name) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Runs a job with the configuration variables given (the others undefined) and puts the
        /// variables and the settings back afterwards.
        /// </summary>
        static void Isolated(Action job, params string[] defined)
        {
            var env = Variables.ToDictionary(v => v, Environment.GetEnvironmentVariable);
            var settings = S.Properties.Cast<System.Configuration.SettingsProperty>().ToDictionary(p => p.Name, p => S[p.Name]);
            try
            {
                foreach (string v in Variables) Environment.SetEnvironmentVariable(v, defined.Contains(v) ? env[v] ?? NewFolder("var") : null);
                job();
            }
            finally
            {
                foreach (var v in env) Environment.SetEnvironmentVariable(v.Key, v.Value);
                foreach (var s in settings) if (!Equals(S[s.Key], s.Value)) S[s.Key] = s.Value;
            }
        }

        static GeneralSettings Defaults => SignsApp.defaultsettings ??= GeneralSettings.LoadFromDefaultLocation();

        static XDocument Xaml => XDocument.Load(Path.Combine(Path.GetDirectoryName(AddInFixture.StandardsData), "APP", "TalsaNex", "Forms", "ToolboxSettings.xaml"));

        [Fact]
        public void TabControlsAreBoundTwoWayToEverySettingTheCodeReads()
        {
            var bindings = Xaml.Descendants().Attributes().Select(a => Regex.Match(a.Value, @"Settings\.Default}, Path=(\w+)(, Mode=TwoWay)?}")).Where(m => m.Success).ToList();
            // MainForm reads userTabAlignment; the placement, label and data code read the others.
            string[] read = { "userHighlight", "userTwist", "userLabelWarning", "userConnectOnPlace", "userAlignmentMove", "userAlignmentRemove",
                "userAlignmentWarning", "userAssemblyLayoutSpacingHorizontal", "userAssemblyLayoutSpacingVertical", "userAssemblyLayoutSpacingFrontBack",
                "userZoomUsed", "userZoom", "userZoomView", "userSorting", "userStationPrecision", "userTabAlignment", "userShowToolTips" };
            Assert.Empty(read.Except(bindings.Where(m => m.Groups[2].Success).Select(m => m.Groups[1].Value)));
            Assert.All(bindings, m => Assert.NotNull(TypeDescriptor.GetProperties(S)[m.Groups[1].Value]));
        }

        // Restore Defaults copies SettingsDefault.xml's values over the user's settings.
        [Fact]
        public void RestoreDefaultsAppliesTheDefaults()
        {
            Isolated(() =>
            {
                S.userHighlight = !Defaults.userHighlight;
                S.userAssemblyNamePrefix = "OTHER";
                S.userZoom = 7;
                S.userPanelBlockFolder = "elsewhere";
                SettingsUtility.LoadFolderSettings();
                SettingsUtility.LoadDefaultToolboxSettings();
                GUIUtility.SetToolSettingsFile();
                Assert.Equal(Defaults.userHighlight, S.userHighlight);
                Assert.Equal("SIGN", S.userAssemblyNamePrefix);
                Assert.Equal(1, S.userZoom);
                // The folders are those the variables give: the panels are found again.
                Assert.Equal(Environment.GetEnvironmentVariable("TALSANEX_PANELCELLS_PATH"), S.userPanelBlockFolder);
                Assert.True(File.Exists(S.userPanelBlockFolder + "Regulatory.cel"));
            }, Variables);
        }

        // The four folder settings are restored alike: only where their variable is defined.
        [Theory]
        [InlineData("TALSANEX_BROWSE_PATH", "userBrowse")]
        [InlineData("TALSANEX_PANELCELLS_PATH", "userPanelBlockFolder")]
        [InlineData("TALSANEX_POSTCELLS_FILE", "userPostBlockLib")]
        [InlineData("TALSANEX_GUIDESIGNS_FILE", "userCustomGuide")]
        public void RestoreDefaultsResetsAFolderSettingOnlyWhereItsVariableIsDefined(string variable, string setting)
        {
            string defaultValue = (string)typeof(GeneralSettings).GetProperty(setting).GetValue(Defaults);
            Isolated(() => { S[setting] = "mine"; SettingsUtility.LoadFolderSettings(); Assert.Equal(defaultValue, S[setting]); }, variable);
            Isolated(() => { S[setting] = "mine"; SettingsUtility.LoadFolderSettings(); Assert.Equal("mine", S[setting]); });
        }

        // With no variable and no ProjectWise, the local choices become the data locations.
        [Fact]
        public void DataLocationsComeFromTheLocalChoices()
        {
            Isolated(() =>
            {
                string cells = Path.Combine(AddInFixture.StandardsData, "Cell") + Path.DirectorySeparatorChar;
                S.LocalBrowse = NewFolder("Assemblies");
                S.LocalPanelBlockFolder = cells;
                S.LocalPostBlockLib = cells + "PavementMarkings.cel";
                S.LocalCustomGuide = cells + "Guidesigns.cel";
                Assert.False(ProjectWiseManagement.UseDataFromPW());
                GUIUtility.SetToolSettingsFile();
                Assert.Equal(S.LocalBrowse, S.userBrowse);
                Assert.Equal(cells, S.userPanelBlockFolder);
                Assert.Equal(S.LocalPostBlockLib, S.userPostBlockLib);
                Assert.Equal(S.LocalCustomGuide, S.userCustomGuide);
            });
        }

        // Without a local choice, an existing folder is kept. A missing one gives way to the
        // organisation's folder, absent here: the browse folder is then emptied, the panel folder left.
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void AFolderSettingIsKeptWhileTheFolderExists(bool exists)
        {
            Isolated(() =>
            {
                S.LocalBrowse = S.LocalPanelBlockFolder = "";
                S.userBrowse = exists ? NewFolder("Mine") : "/missing/";
                S.userPanelBlockFolder = exists ? NewFolder("MyCells") : "/missing/";
                string browse = S.userBrowse, panels = S.userPanelBlockFolder;
                GUIUtility.SetToolSettingsFile();
                Assert.Equal(exists ? browse : "", S.userBrowse);
                Assert.Equal(panels, S.userPanelBlockFolder);
            });
        }

        // With the bridge present, ProjectWise choices (pw: paths only) become the data locations;
        // ProjectWise answers "not available", so browsing gives nothing and a library path
        // stays the pw: path after an error message.
        [Fact]
        public void ProjectWiseLocationsAreChosenAndFallBackWhenProjectWiseAnswersNothing()
        {
            string bridge = Path.Combine(ApplicationFolders.AppExecutable, "pwbridge.dll");
            File.WriteAllText(bridge, "");
            try
            {
                Isolated(() =>
                {
                    Assert.True(ProjectWiseManagement.InitializeSupport(true));
                    S.userPostBlockLib = "kept.cel";
                    S.PWBrowse = "pw://ds/Signs/Assemblies/";
                    S.PWPanelBlockFolder = "PW://ds/Signs/Cell/";
                    S.PWPostBlockLib = "C:\\Cell\\PavementMarkings.cel";
                    GUIUtility.SetToolSettingsFile();
                    Assert.Equal(S.PWBrowse, S.userBrowse);
                    Assert.Equal(S.PWPanelBlockFolder, S.userPanelBlockFolder);
                    Assert.Equal("kept.cel", S.userPostBlockLib);

                    Assert.Equal("", PWUtility.BrowsePWFolder());
                    Assert.Equal("", PWUtility.BrowsePWFile());
                    int before = Host.Messages.Count;
                    string library = S.userPanelBlockFolder + "Regulatory.cel";
                    Assert.Equal(library, PWUtility.PWPathToLocalFileSpec(library, "ValidateCellsAvailable"));
                    Assert.Contains(Host.Messages.Skip(before), m => m.Contains("PW - PWPathToLocalFileSpec from ValidateCellsAvailable"));
                });
            }
            finally
            {
                File.Delete(bridge);
                ProjectWiseManagement.InitializeSupport(true);
            }
        }

        // The three files the buttons open are where the handlers look.
        [Fact]
        public void TheFilesTheButtonsOpenExist()
        {
            Assert.True(File.Exists(SignsApp.appSettings.peltelinXmlDoc.TalsaNexXmlDocPath));
            Assert.True(File.Exists(SignsApp.appSettings.DefaultsPath));
            Assert.True(File.Exists(Path.Combine(Common.LogUtility.SignsAppLogFileSpec, SignsApp.LoggerUtilityFileName)));
        }
    }
}
