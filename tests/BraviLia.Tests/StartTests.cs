/*
 * Runs the add-in's start as the host would and checks what it leaves behind: the data files
 * extracted, the sign states and application settings loaded, the first-run defaults applied only
 * once, and a later design file made active. The start runs in a separate application domain, so
 * its static state begins empty and is discarded on unload. StartTwice records its results with
 * SetData, and the test reads them back with GetData. A second test puts a comment in each section
 * of TalsaNex.xml in place, checks that the settings still parse, and then restores the file.
 */
using System;
using System.IO;
using System.Linq;
using Bentley.HostStandIn;
using Bentley.MstnPlatformNET;
using Xunit;

namespace BraviLia.Tests
{
    /// <summary>
    /// Shares the AddIn collection, so xUnit does not run these tests in parallel with the others
    /// in that collection.
    /// </summary>
    [Collection("AddIn")]
    public class StartTests
    {
        /// <summary>
        /// These files are deleted before the start and checked afterwards, so their presence shows
        /// the start wrote them.
        /// </summary>
        static readonly string[] DataFiles = { "SignStateSymbology.xml", "SignPostDefaults.xml", "SettingsDefault.xml" };

        /// <summary>
        /// A first start in a fresh process state (its own application domain): the host creates
        /// the add-in and runs it twice, as two sessions would.
        /// </summary>
        [Fact]
        public void StartExtractsLoadsAppliesFirstRunDefaultsOnceAndLoadsTheSignsXml()
        {
            // Copying the current setup lets the new domain load the same assemblies and
            // configuration.
            AppDomain domain = AppDomain.CreateDomain("start", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                domain.DoCallBack(StartTwice);
                Assert.Equal("TypeLoadException", domain.GetData("exception"));
                Assert.Equal(true, domain.GetData("extracted"));
                Assert.Equal("PROPOSED,EXISTING", domain.GetData("states"));
                // SIGN after the first run and MINE after the second show that the defaults
                // overwrite the user's value on the first run only.
                Assert.Equal("SIGN", domain.GetData("prefixAfterFirstRun"));
                Assert.Equal("MINE", domain.GetData("prefixAfterSecondRun"));
                Assert.Equal("PROPOSED,EXISTING", domain.GetData("appStates"));
                // Another design file opened after the start: it becomes active, and only the panel's WPF fails.
                Assert.Equal("TypeLoadException", domain.GetData("reopenException"));
                Assert.EndsWith("Start2.dgn", (string)domain.GetData("reopened"));
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        /// <summary>The start's reading of TalsaNex.xml, with a comment in each section it walks.</summary>
        [Fact]
        public void StartReadsTheSignsXmlPastItsComments()
        {
            string path = Path.Combine(AddInFixture.AddInFolder, "TalsaNex.xml");
            string xml = File.ReadAllText(path);
            try
            {
                string commented = xml;
                // Each comment lands directly after the opening tag, so it is the first node the
                // reader meets in that section.
                foreach (string tag in new[] { "<StateSymbology>", "<PanelClassLayer>", "<MountingLayer>", "<LabelState>", "<Application name=\"Conventional\">" })
                    commented = commented.Replace(tag, tag + "<!-- note -->");
                File.WriteAllText(path, commented);
                var settings = new SignsCommon.ApplicationSettings(ApplicationFolders.AppExecutable);
                Assert.Equal(new[] { "PROPOSED", "EXISTING" }, settings.GetStateNames());
                Assert.Equal(new[] { "24\"x30\"", "30\"x36\"" }, settings.panelDefs.Single(p => p.PanelName == "R2-1" && p.App == "Conventional").Sizes);
                Assert.Equal("Sign_Panel_Warning", settings.GetPanelClassLayer("Warning"));
                Assert.Equal("Sign_Post_Ground", settings.GetMountingLayer("Single or Multi-Post"));
                Assert.Equal("EXIST.", settings.GetLabelStateText("EXISTING"));
            }
            finally
            {
                // Puts the shared file back even when an assertion fails.
                File.WriteAllText(path, xml);
            }
        }

        static void StartTwice()
        {
            AddInFixture.PrepareEnvironment(Path.Combine(Path.GetTempPath(), "BraviLia.Tests", Guid.NewGuid().ToString("N")));
            foreach (string file in DataFiles) File.Delete(Path.Combine(AddInFixture.AddInFolder, file));
            Session.HostOpenDesignFile(Path.Combine(AddInFixture.AddInFolder, "Start.dgn"));
            // Record.Exception keeps the run's exception, so the values set after it are still
            // recorded.
            Exception ex = Record.Exception(() => new SignsApp(IntPtr.Zero).HostRun());
            AppDomain d = AppDomain.CurrentDomain;
            // Only the type name is stored, as a string that crosses the domain boundary.
            d.SetData("exception", ex?.GetType().Name);
            d.SetData("extracted", DataFiles.All(f => File.Exists(Path.Combine(AddInFixture.AddInFolder, f))));
            d.SetData("states", string.Join(",", SignsApp.signStates.States.Select(s => s.name)));
            d.SetData("prefixAfterFirstRun", Properties.Settings.Default.userAssemblyNamePrefix);
            d.SetData("appStates", string.Join(",", SignsApp.appSettings.GetStateNames()));
            // Changing the prefix between runs makes a second application of the defaults visible,
            // because it would turn MINE back into SIGN.
            Properties.Settings.Default.userAssemblyNamePrefix = "MINE";
            Record.Exception(() => new SignsApp(IntPtr.Zero).HostRun());
            d.SetData("prefixAfterSecondRun", Properties.Settings.Default.userAssemblyNamePrefix);
            d.SetData("reopenException", Record.Exception(() => Session.HostOpenDesignFile(Path.Combine(AddInFixture.AddInFolder, "Start2.dgn")))?.GetType().Name);
            d.SetData("reopened", Host.ActiveFile.GetFileName());
        }
    }
}
