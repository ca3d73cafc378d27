/*
 * Holds the list of sign states read from SignStateSymbology.xml next to the executable, with
 * per-state line symbology, layers and default pay item. Loading goes through LoadFromFile. It
 * deserializes the file, runs Validate, and when parsing or validation fails it moves the file
 * aside as a timestamped .bad copy, writes the embedded copy in its place and tries again.
 * Validation reports go to text files in the log folder. Every load path that gives up returns an
 * empty SignStates instead of null. After loading, the lookup helpers match state names
 * case-insensitively and return empty strings for unknown states.
 */
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.Elements;
using Bentley.GeometryNET;
using Bentley.Interop.MicroStationDGN;
using Bentley.MstnPlatformNET;
using BraviLia.CM;
using BraviLia.PreviewDialog;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Xml.Serialization;
using Application = Bentley.Interop.MicroStationDGN.Application;
using Color = System.Drawing.Color;
using Line = Bentley.Interop.MicroStationDGN.Line;
using LineString = Bentley.Interop.MicroStationDGN.LineString;
using Path = System.IO.Path;
using Point = System.Windows.Point;
using Range = Bentley.Interop.MicroStationDGN.Range;
using Size = System.Windows.Size;

namespace BraviLia
{
    [Serializable]
    [XmlType(AnonymousType = true)]
    [XmlRoot("SignStates", Namespace = "", IsNullable = false)]
    public class SignStates
    {
        // File required in execution folder
        private const string FileName = "SignStateSymbology.xml";

        // Embedded resource to allow self-healing
        private const string EmbeddedResourceName = "BraviLia.SignObjects.SignState.SignStateSymbology.xml";

        /// <summary>
        /// Serializes as &lt;StateSymbology&gt; containing one &lt;State&gt; element per entry; the
        /// initializer means a newly constructed object starts with an empty list.
        /// </summary>
        [XmlArray("StateSymbology")]
        [XmlArrayItem("State")]
        public List<State> States
        {
            get;
            set;
        } = new List<State>();

        /// <summary>
        /// Builds a new list on each read, keeping non-null states whose set flag is true; it is
        /// not serialized.
        /// </summary>
        [XmlIgnore]
        public IReadOnlyList<State> EnabledStates =>
            States?.Where(s => s != null && s.set == true).ToList()
            ?? new List<State>();

        /// <summary>
        /// Ensures the required XML file exists at:
        /// ApplicationFolders.AppExecutable \ SignStateSymbology.xml
        /// If missing, extracts the embedded file.
        /// Returns false if the embedded extraction fails.
        /// </summary>
        public static bool EnsureXmlExistsInExecutableFolder()
        {
            var requiredPath = Path.Combine(ApplicationFolders.AppExecutable, FileName);
            return EnsureXmlExists(requiredPath);
        }

        /// <summary>
        /// Only checks that the file exists; whether its contents are valid is left to
        /// LoadFromFile. A blank path and any extraction error both end in the catch, which logs,
        /// tries to notify the user and returns false.
        /// </summary>
        public static bool EnsureXmlExists(string filespec)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(filespec))
                    throw new ArgumentException("filespec is required", nameof(filespec));

                if (File.Exists(filespec))
                    return true;

                return ExtractEmbeddedResourceToFile(filespec);
            }
            catch (Exception e)
            {
                LoggerUtility.Log("SignStates - EnsureXmlExists: " + e.Message);
                LoggerUtility.LogEx(e);

                try
                {
                    LoggerUtility.Log("SignStateSymbology.xml is missing and could not be created.");
                    
                    // The notification call is wrapped in its own try so that a failure to notify
                    // cannot escape from this method.
                    Active.CriticalNotificationBox("SignStateSymbology.xml is missing and could not be created. The program will not work correctly without this file. Please contact support.");
                }
                catch
                {
                    // last-ditch failure, nothing more to do
                }

                return false;
            }
        }

        public static SignStates LoadFromDefaultLocation()
        {
            var path = Path.Combine(ApplicationFolders.AppExecutable, FileName);

            // If the file cannot be ensured, the caller gets an empty SignStates with no states.
            if (!EnsureXmlExists(path))
                return new SignStates();

            return LoadFromFile(path);
        }

        public static SignStates LoadFromFile(string filespec)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(filespec))
                    return new SignStates();

                if (!File.Exists(filespec))
                    return new SignStates();

                var result = DeserializeFromFile(filespec);

                // Validation failure does not throw; the method replaces the file and validates
                // once more.
                if (!result.Validate(out var report))
                {
                    // Write report (never throw because of it)
                    WriteValidationReport(report);

                    // Self-heal: replace with embedded resource
                    if (TryReplaceWithEmbedded(filespec))
                    {
                        result = DeserializeFromFile(filespec);

                        if (!result.Validate(out var report2))
                        {
                            WriteValidationReport(report2);
                            // Thrown into the outer catch, which tries the replacement a second
                            // time. In the worst case a second .bad copy is made, of the embedded copy.
                            throw new InvalidDataException("SignStateSymbology.xml validation failed after replacement.");
                        }
                    }
                    else
                    {
                        LoggerUtility.Log("SignStateSymbology.xml is missing and could not be replaced.");
                        // Reached when the file could not be backed up or the embedded copy could
                        // not be written; the bad file stays in place.
                        Active.CriticalNotificationBox("SignStateSymbology.xml is invalid and could not be replaced. The program will not work correctly without this file. Please contact support.");
                        return new SignStates();
                    }
                }

                return result;
            }
            catch (Exception e)
            {
                LoggerUtility.Log("SignStates - LoadFromFile (deserialization/validation failed): " + e.Message);
                LoggerUtility.LogEx(e);

                // Self-heal once (in case file is corrupt XML)
                try
                {
                    // Handles deserialization exceptions such as malformed XML, as well as the
                    // rethrow after a failed second validation above.
                    if (TryReplaceWithEmbedded(filespec))
                    {
                        var result = DeserializeFromFile(filespec);
                        if (!result.Validate(out var report))
                        {
                            WriteValidationReport(report);
                            throw new InvalidDataException("SignStateSymbology.xml validation failed after replacement.");
                        }
                        return result;
                    }
                }
                catch (Exception e2)
                {
                    LoggerUtility.Log("SignStates - LoadFromFile (replace and retry failed): " + e2.Message);
                    LoggerUtility.LogEx(e2);

                    try
                    {
                        Active.CriticalNotificationBox("SignStateSymbology.xml is invalid and could not be replaced. The program will not work correctly without this file. Please contact support.");
                    }
                    catch
                    {
                        // last-ditch failure, nothing more to do
                    }
                }

                // Every failure path that does not return a validated result ends here with an
                // empty object, never null.
                return new SignStates();
            }
        }

        private static SignStates DeserializeFromFile(string filespec)
        {
            var serializer = new XmlSerializer(typeof(SignStates));

            // FileShare.ReadWrite lets the file be opened even while another process has it open
            // for writing.
            using (var stream = new FileStream(filespec, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                return (SignStates)serializer.Deserialize(stream);
            }
        }

        // ========================================================
        // Validation
        // ========================================================
        public bool Validate(out string report)
        {
            var sb = new StringBuilder();
            int errors = 0;

            void err(string message)
            {
                errors++;
                sb.AppendLine(message);
            }

            // An empty or missing list counts as one error, so an empty SignStates never
            // validates.
            if (States == null || States.Count == 0)
                err("No <State> entries found under <SignStates>/<StateSymbology>.");

            // Names are compared ignoring case, so "Red" and "red" in the same file are reported
            // as a duplicate.
            var nameSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (States != null)
            {
                for (int i = 0; i < States.Count; i++)
                {
                    var s = States[i];
                    var prefix = $"State[{i}]";

                    if (s == null)
                    {
                        err(prefix + " is null.");
                        continue;
                    }

                    if (string.IsNullOrWhiteSpace(s.name))
                        err(prefix + ": missing or empty attribute 'name'.");
                    else
                    {
                        if (!nameSet.Add(s.name))
                            err(prefix + ": duplicate attribute 'name' value '" + s.name + "'.");
                    }

                    // A key of zero or below is rejected.
                    if (s.key <= 0)
                        err(prefix + ": attribute 'key' is missing or invalid (<= 0).");

                    // Declared inside the loop so that each message carries the current state's
                    // index prefix.
                    void reqStr(string val, string name)
                    {
                        if (string.IsNullOrWhiteSpace(val))
                            err(prefix + ": missing or empty element <" + name + ">.");
                    }

                    reqStr(s.LineColor, "LineColor");
                    reqStr(s.LineType, "LineType");
                    reqStr(s.LineWeight, "LineWeight");
                    reqStr(s.PostLayer, "PostLayer");
                    reqStr(s.PanelLayer, "PanelLayer");
                    reqStr(s.PayItemDefault, "PayItemDefault");
                }
            }

            // The header is inserted at the start after the checks, so it appears first. Example:
            // three states, one missing LineColor and one with a repeated name, give "Total
            // States: 3" and "Error Count: 2", and the method returns false.
            sb.Insert(0, $"SignStateSymbology validation report ({DateTime.Now:yyyy-MM-dd HH:mm:ss}){Environment.NewLine}");
            sb.AppendLine($"Total States: {(States == null ? 0 : States.Count)}");
            sb.AppendLine($"Error Count: {errors}");

            report = sb.ToString();

            return errors == 0;
        }

        // ========================================================
        // DIAGNOSTIC REPORT
        // ========================================================
        private static void WriteValidationReport(string report)
        {
            try
            {
                var folder = SignsApp.GetAndEnsureLoggerFolder();
                // The file name has one-second resolution, so a second report within the same
                // second overwrites the first.
                var name = $"SignStateSymbology.Validation.{DateTime.Now:yyyyMMddHHmmss}.txt";
                var path = Path.Combine(folder, name);

                File.WriteAllText(path, report ?? string.Empty);

                LoggerUtility.Log("SignStateSymbology validation report written: " + path);
            }
            catch (Exception e)
            {
                LoggerUtility.Log("SignStates - WriteValidationReport: " + e.Message);
                LoggerUtility.LogEx(e);
            }
        }

        // ========================================================
        // SELF-HEALING MECHANISM
        // ========================================================
        private static bool TryReplaceWithEmbedded(string filespec)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(filespec))
                    return false;

                // With no file on disk there is nothing to back up, so the embedded copy is
                // written straight away.
                if (File.Exists(filespec) == false)
                    return ExtractEmbeddedResourceToFile(filespec);

                // Example: SignStateSymbology.xml becomes
                // SignStateSymbology.xml.bad.<yyyyMMddHHmmss>.xml beside the original.
                var badCopy = filespec + ".bad." + DateTime.Now.ToString("yyyyMMddHHmmss") + ".xml";
                // A second replacement within the same second keeps the first copy, of the rejected file.
                if (!File.Exists(badCopy)) File.Copy(filespec, badCopy, true);

                // The rejected file is overwritten by the embedded copy; any exception, including
                // a missing resource, is logged and reported as false.
                return ExtractEmbeddedResourceToFile(filespec);
            }
            catch (Exception e)
            {
                LoggerUtility.Log("SignStates - TryReplaceWithEmbedded: " + e.Message);
                LoggerUtility.LogEx(e);
                return false;
            }
        }

        /// <summary>
        /// Throws instead of returning false when the resource is missing; its callers catch the
        /// exception.
        /// </summary>
        private static bool ExtractEmbeddedResourceToFile(string filespec)
        {
            var dir = Path.GetDirectoryName(filespec);

            if (!string.IsNullOrWhiteSpace(dir))
                Directory.CreateDirectory(dir);

            var asm = Assembly.GetExecutingAssembly();

            using (var stream = asm.GetManifestResourceStream(EmbeddedResourceName))
            {
                if (stream == null)
                    throw new FileNotFoundException("Embedded resource '" + EmbeddedResourceName + "' not found.");

                // FileMode.Create replaces any existing file completely, so no part of the old
                // content remains.
                using (var outFile = new FileStream(filespec, FileMode.Create, FileAccess.Write, FileShare.Read))
                {
                    stream.CopyTo(outFile);
                }
            }

            return File.Exists(filespec);
        }

        // ========================================================
        // HELPERS
        // ========================================================
        public bool TryGetState(string stateName, out State state)
        {
            state = null;

            if (string.IsNullOrWhiteSpace(stateName))
                return false;

            // Returns the first non-null state whose name matches ignoring case; a blank name
            // returns false with state set to null.
            state = (States ?? new List<State>())
                .FirstOrDefault(s => s != null &&
                                     string.Equals(s.name, stateName, StringComparison.OrdinalIgnoreCase));

            return state != null;
        }

        /// <summary>
        /// Distinct uses the default case-sensitive comparison, so names differing only in case are
        /// both listed even though Validate rejects them.
        /// </summary>
        public List<string> GetStateNames()
        {
            return (States ?? new List<State>())
                .Where(s => s != null)
                .Select(s => s.name)
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Distinct()
                .ToList();
        }

        public string GetPanelLayerForState(string stateName)
        {
            if (TryGetState(stateName, out var s))
                return s.PanelLayer ?? string.Empty;

            return string.Empty;
        }

        public string GetPostLayerForState(string stateName)
        {
            if (TryGetState(stateName, out var s))
                return s.PostLayer ?? string.Empty;

            return string.Empty;
        }

        /// <summary>
        /// With onlyEnabled false this gives the same names as GetStateNames(); with true it first
        /// keeps only states whose set flag is true.
        /// </summary>
        public IEnumerable<string> GetStateNames(bool onlyEnabled)
        {
            var src = States ?? new List<State>();

            if (onlyEnabled)
                src = src.Where(s => s != null && s.set).ToList();

            return src
                .Where(s => s != null)
                .Select(s => s.name)
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// Gives the same result as GetPanelLayerForState: the state's panel layer, or an empty
        /// string when the state is unknown or has no layer.
        /// </summary>
        public string GetPanelLayer(string stateName)
        {
            if (TryGetState(stateName, out var s))
                return s.PanelLayer ?? string.Empty;

            return string.Empty;
        }

        /// <summary>
        /// Gives the same result as GetPostLayerForState, including the empty string for unknown
        /// states.
        /// </summary>
        public string GetPostLayer(string stateName)
        {
            if (TryGetState(stateName, out var s))
                return s.PostLayer ?? string.Empty;

            return string.Empty;
        }
    }
}
