/*
 * Builds, once for every test class in the "AddIn" collection, what the add-in needs before it can
 * run. Per-user folders are pointed at a fresh temporary folder, and configuration variables at
 * the repository's src/StandardsData folder. Signs.dgn is opened from the add-in's output folder,
 * and a SignsApp is created and run. The assembly attribute turns off parallel test runs, so these
 * process-wide environment variables and the static host state are used by one test at a time. A
 * failure in HostRun is kept in StartException rather than thrown, so the fixture is still built.
 */
using System;
using System.IO;
using Bentley.MstnPlatformNET;
using BraviLia;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BraviLia.Tests
{
    /// <summary>
    /// Does the host's part once for the tests that share it: the environment the host's
    /// configuration gives, a design file open, the add-in created and run.
    /// </summary>
    public sealed class AddInFixture
    {
        /// <summary>
        /// Folder of the built add-in assembly; Signs.dgn is opened from here and the StandardsData
        /// search starts here.
        /// </summary>
        public static readonly string AddInFolder = Path.GetDirectoryName(typeof(SignsApp).Assembly.Location);
        /// <summary>
        /// Static initializers run in textual order, so AddInFolder is already set when
        /// FindStandardsData reads it; with these two lines swapped the search would start from
        /// null and fail.
        /// </summary>
        public static readonly string StandardsData = FindStandardsData();
        public SignsApp App { get; }
        public Exception StartException { get; }

        public AddInFixture()
        {
            // A new GUID-named folder for each run, so per-user settings written by an earlier run
            // are not read back; "N" gives 32 hex digits with no hyphens.
            PrepareEnvironment(Path.Combine(Path.GetTempPath(), "BraviLia.Tests", Guid.NewGuid().ToString("N")));
            Session.HostOpenDesignFile(Path.Combine(AddInFolder, "Signs.dgn"));
            App = new SignsApp(IntPtr.Zero);
            // Record.Exception returns the exception HostRun throws, or null, instead of letting
            // it end the fixture's construction.
            StartException = Record.Exception(() => App.HostRun());
        }

        /// <summary>
        /// Per-user folders go to a fresh folder, and the configuration variables point at the
        /// standards data shipped with the add-in.
        /// </summary>
        public static void PrepareEnvironment(string userFolder)
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(userFolder, "config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(userFolder, "data"));
            Environment.SetEnvironmentVariable("PELTELIN_STANDARDSDATA", StandardsData);
            Environment.SetEnvironmentVariable("PELTELIN_ASSETMANAGER", StandardsData);
            // The cell folder value ends with a directory separator, as the browse path below
            // does, while the two cell files are full file paths.
            Environment.SetEnvironmentVariable("TALSANEX_PANELCELLS_PATH", Path.Combine(StandardsData, "Cell") + Path.DirectorySeparatorChar);
            Environment.SetEnvironmentVariable("TALSANEX_POSTCELLS_FILE", Path.Combine(StandardsData, "Cell", "PavementMarkings.cel"));
            Environment.SetEnvironmentVariable("TALSANEX_GUIDESIGNS_FILE", Path.Combine(StandardsData, "Cell", "Guidesigns.cel"));
            Environment.SetEnvironmentVariable("TALSANEX_BROWSE_PATH", Path.Combine(userFolder, "Assemblies") + Path.DirectorySeparatorChar);
        }

        static string FindStandardsData()
        {
            // Walks from the add-in folder up through each parent to the root and returns the
            // first that holds src/StandardsData, e.g. the repository root above a bin folder.
            for (var dir = new DirectoryInfo(AddInFolder); dir != null; dir = dir.Parent)
            {
                string candidate = Path.Combine(dir.FullName, "src", "StandardsData");
                if (Directory.Exists(candidate)) return candidate;
            }
            // Thrown from a static initializer, so it reaches the tests as a
            // TypeInitializationException the first time AddInFixture is used.
            throw new DirectoryNotFoundException("src/StandardsData");
        }
    }

    /// <summary>
    /// xUnit creates one AddInFixture for this collection and shares it with every class marked
    /// [Collection("AddIn")].
    /// </summary>
    [CollectionDefinition("AddIn")]
    public class AddInCollection : ICollectionFixture<AddInFixture>
    {
    }
}
