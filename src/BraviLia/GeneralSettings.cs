/*
 * Reads general user settings from an XML file whose root is <Settings>, and keeps that file
 * present and valid beside the executable. LoadFromDefaultLocation first ensures the file exists,
 * extracting the copy embedded in the assembly when it is absent. LoadFromFile then deserializes
 * the file with XmlSerializer and runs Validate. When validation fails, it writes a timestamped
 * report, backs up the bad file, overwrites it with the embedded copy and loads that copy instead;
 * a thrown exception takes a similar replace-and-retry path. When nothing works, callers get a new
 * GeneralSettings whose properties keep their defaults.
 */
namespace BraviLia {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;
    using System.Text;
    using System.Xml;
    using System.Xml.Serialization;

    /// <summary>
    /// XmlSerializer maps each public property to the child element named in its XmlElement
    /// attribute. A missing element leaves the property at its default: null for strings, false for
    /// bools and 0 for doubles.
    /// </summary>
    [Serializable]
    [XmlType(AnonymousType = true)]
    [XmlRoot("Settings", Namespace = "", IsNullable = false)]
    public class GeneralSettings {
        /// <summary>
        /// This file name is joined to ApplicationFolders.AppExecutable by both
        /// EnsureXmlExistsInExecutableFolder and LoadFromDefaultLocation, so the two always point
        /// at the same path.
        /// </summary>
        private const string FileName = "SettingsDefault.xml";
        /// <summary>
        /// This manifest resource name must match the resource in this assembly exactly; otherwise
        /// extraction throws FileNotFoundException and every recovery path fails.
        /// </summary>
        private const string EmbeddedResourceName = "BraviLia.SignObjects.General.SettingsDefault.xml";

        /// <summary>
        /// The list is written as one &lt;postCells&gt; element that wraps a &lt;name&gt; element
        /// for each entry. The initializer keeps the list non-null on a new instance, but Validate
        /// still checks for null and requires at least one non-blank name.
        /// </summary>
        [XmlArray("postCells")]
        [XmlArrayItem("name")]
        public List<string> postCells { get; set; } = new List<string>();

        [XmlElement("userAngle")]
        public double userAngle { get; set; }
        [XmlElement("userRotation")]
        public string userRotation { get; set; }
        [XmlElement("userAddLabelShapes")]
        public bool userAddLabelShapes { get; set; }
        [XmlElement("userGroupPanels")]
        public bool userGroupPanels { get; set; }
        [XmlElement("userJustification")]
        public string userJustification { get; set; }
        [XmlElement("userPlaceType")]
        public string userPlaceType { get; set; }
        [XmlElement("userLabelPanelName")]
        public bool userLabelPanelName { get; set; }
        [XmlElement("userLabelDrag")]
        public string userLabelDrag { get; set; }
        [XmlElement("userLabelPanelSize")]
        public bool userLabelPanelSize { get; set; }
        [XmlElement("userLabelPanelLayer")]
        public string userLabelPanelLayer { get; set; }
        [XmlElement("userLabelPanelSpacing")]
        public double userLabelPanelSpacing { get; set; }
        [XmlElement("userLabelPanelPayItem")]
        public bool userLabelPanelPayItem { get; set; }
        [XmlElement("userLabelPanelState")]
        public bool userLabelPanelState { get; set; }
        [XmlElement("userLabelPanelBlockLib")]
        public string userLabelPanelBlockLib { get; set; }
        [XmlElement("userLabelPostPayItem")]
        public bool userLabelPostPayItem { get; set; }
        [XmlElement("userLabelPostStation")]
        public bool userLabelPostStation { get; set; }
        [XmlElement("userLabelPostState")]
        public bool userLabelPostState { get; set; }
        [XmlElement("userLabelPostLayer")]
        public string userLabelPostLayer { get; set; }
        [XmlElement("userLabelPostSpacing")]
        public double userLabelPostSpacing { get; set; }
        [XmlElement("userLabelWarning")]
        public bool userLabelWarning { get; set; }
        [XmlElement("userLabelPostBlockLib")]
        public string userLabelPostBlockLib { get; set; }
        [XmlElement("userLabelTextStyle")]
        public string userLabelTextStyle { get; set; }
        [XmlElement("userHighlight")]
        public bool userHighlight { get; set; }
        [XmlElement("userTwist")]
        public bool userTwist { get; set; }
        [XmlElement("userZoomUsed")]
        public bool userZoomUsed { get; set; }
        [XmlElement("userZoom")]
        public double userZoom { get; set; }
        [XmlElement("userDecimalPlaces")]
        public string userDecimalPlaces { get; set; }
        [XmlElement("userCustomGuide")]
        public string userCustomGuide { get; set; }
        [XmlElement("userSorting")]
        public string userSorting { get; set; }
        [XmlElement("userConnectorLayerUsed")]
        public bool userConnectorLayerUsed { get; set; }
        [XmlElement("userConnectorLayer")]
        public string userConnectorLayer { get; set; }
        [XmlElement("userAssemblyNamePrefix")]
        public string userAssemblyNamePrefix { get; set; }
        [XmlElement("updateCellPaths")]
        public bool updateCellPaths { get; set; }
        [XmlElement("userBrowse")]
        public string userBrowse { get; set; }
        [XmlElement("userPanelBlockFolder")]
        public string userPanelBlockFolder { get; set; }
        [XmlElement("userPostBlockLib")]
        public string userPostBlockLib { get; set; }
        [XmlElement("userConnectOnPlace")]
        public bool userConnectOnPlace { get; set; }
        [XmlElement("userUpdateAlignmentAngle")]
        public bool userUpdateAlignmentAngle { get; set; }
        [XmlElement("userAlignmentMove")]
        public bool userAlignmentMove { get; set; }
        [XmlElement("userAlignmentRemove")]
        public bool userAlignmentRemove { get; set; }
        [XmlElement("userAlignmentWarning")]
        public bool userAlignmentWarning { get; set; }

        public static bool EnsureXmlExistsInExecutableFolder() {
            string filespec = Path.Combine(ApplicationFolders.AppExecutable, FileName);
            return EnsureXmlExists(filespec);
        }

        /// <summary>
        /// Returns true without opening an existing file, even an invalid one, because only
        /// LoadFromFile checks content. A blank path throws and is caught right here, so it ends in
        /// the same log-and-notify path as a failed extraction and returns false.
        /// </summary>
        public static bool EnsureXmlExists(string filespec) {
            try {
                if (string.IsNullOrWhiteSpace(filespec)) {
                    throw new ArgumentException("filespec is required", nameof(filespec));
                }
                if (File.Exists(filespec)) {
                    return true;
                }
                return ExtractEmbeddedResourceToFile(filespec);
            }
            catch (Exception ex) {
                LoggerUtility.Log("GeneralSettings - EnsureXmlExists: " + ex.Message);
                LoggerUtility.LogEx(ex);
                // The notification has its own try block so that a failure to show it cannot
                // escape, which keeps the method returning false instead of throwing.
                try {
                    LoggerUtility.Log("SettingsDefault.xml is missing and could not be created.");
                    Active.CriticalNotificationBox("SettingsDefault.xml is missing and could not be created. The program will not work correctly without this file. Please contact support.");
                }
                catch {
                    /* fail silently */
                }
                return false;
            }
        }

        /// <summary>
        /// When the file could not be ensured, defaults are returned without reading anything, and
        /// EnsureXmlExists has already shown the notification.
        /// </summary>
        public static GeneralSettings LoadFromDefaultLocation() {
            string filespec = Path.Combine(ApplicationFolders.AppExecutable, FileName);
            if (!EnsureXmlExists(filespec)) {
                return new GeneralSettings();
            }
            return LoadFromFile(filespec);
        }

        /// <summary>
        /// A blank or nonexistent path here yields defaults with no notification and no extraction,
        /// unlike LoadFromDefaultLocation, which creates the file first.
        /// </summary>
        public static GeneralSettings LoadFromFile(string filespec) {
            try {
                if (string.IsNullOrWhiteSpace(filespec)) {
                    return new GeneralSettings();
                }
                if (!File.Exists(filespec)) {
                    return new GeneralSettings();
                }
                GeneralSettings settings = DeserializeFromFile(filespec);

                string report;
                // Validate reloads the file as raw XML to check the boolean elements, so filespec
                // must still point at the file that was just deserialized.
                if (!settings.Validate(filespec, out report)) {
                    WriteValidationReport(report);
                    // Validation failed: try to replace the file with a fresh, embedded-from-assembly copy.
                    if (TryReplaceWithEmbedded(filespec)) {
                        // The replaced file is read and validated from scratch. If the embedded
                        // copy also fails, the throw below lands in this method's catch, which
                        // backs up and re-extracts the file once more before giving up with
                        // defaults.
                        settings = DeserializeFromFile(filespec);
                        string restoredReport;
                        if (!settings.Validate(filespec, out restoredReport)) {
                            WriteValidationReport(restoredReport);
                            throw new InvalidDataException("SettingsDefault.xml validation failed after replacement.");
                        }
                        return settings;
                    }
                    else {
                        LoggerUtility.Log("SettingsDefault.xml is invalid and could not be replaced.");
                        Active.CriticalNotificationBox("SettingsDefault.xml is invalid and could not be replaced. The program will not work correctly without this file. Please contact support.");
                        return new GeneralSettings();
                    }
                }

                return settings;
            }
            catch (Exception ex) {
                // Deserialization or validation failure: try replace once, then attempt again; otherwise return defaults.
                LoggerUtility.Log("GeneralSettings - LoadFromFile (deserialization/validation failed): " + ex.Message);
                LoggerUtility.LogEx(ex);
                // This block is reached on malformed XML, on file access errors, or on the throw
                // from a failed post-replacement validation. When TryReplaceWithEmbedded returns
                // false, no notification appears and execution falls through to the defaults. Only
                // an exception during the retry shows the critical notification.
                try {
                    if (TryReplaceWithEmbedded(filespec)) {
                        GeneralSettings s = DeserializeFromFile(filespec);
                        string restoredReport;
                        if (!s.Validate(filespec, out restoredReport)) {
                            WriteValidationReport(restoredReport);
                            throw new InvalidDataException("SettingsDefault.xml validation failed after replacement.");
                        }
                        return s;
                    }
                }
                catch (Exception retryEx) {
                    LoggerUtility.Log("GeneralSettings - LoadFromFile (replace and retry failed): " + retryEx.Message);
                    LoggerUtility.LogEx(retryEx);
                    try {
                        Active.CriticalNotificationBox("SettingsDefault.xml is invalid and could not be replaced. The program will not work correctly without this file. Please contact support.");
                    }
                    catch { }
                }
                return new GeneralSettings();
            }
        }

        /// <summary>
        /// FileShare.ReadWrite lets the file be opened even while another handle holds it for
        /// reading or writing. A new serializer is built on every call.
        /// </summary>
        private static GeneralSettings DeserializeFromFile(string filespec) {
            XmlSerializer serializer = new XmlSerializer(typeof(GeneralSettings));
            using (FileStream stream = new FileStream(filespec, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                return (GeneralSettings)serializer.Deserialize(stream);
            }
        }

        /// <summary>
        /// Records every problem instead of stopping at the first one, so a single report lists all
        /// of them, and returns true only when the count is zero. The local functions share errors
        /// and sb through closure. The double properties (userAngle, userZoom and the two spacings)
        /// are not checked.
        /// </summary>
        public bool Validate(string filespec, out string report) {
            int errors = 0;
            StringBuilder sb = new StringBuilder();

            // --- Required elements: must exist with a value ---
            RequireValue("userRotation", userRotation);
            RequireValue("userJustification", userJustification);
            RequireValue("userPlaceType", userPlaceType);
            RequireValue("userLabelDrag", userLabelDrag);
            RequireValue("userLabelPanelLayer", userLabelPanelLayer);
            RequireValue("userLabelPanelBlockLib", userLabelPanelBlockLib);
            RequireValue("userLabelPostLayer", userLabelPostLayer);
            RequireValue("userLabelPostBlockLib", userLabelPostBlockLib);
            RequireValue("userLabelTextStyle", userLabelTextStyle);
            RequireValue("userDecimalPlaces", userDecimalPlaces);
            RequireValue("userCustomGuide", userCustomGuide);
            RequireValue("userSorting", userSorting);
            RequireValue("userConnectorLayer", userConnectorLayer);
            RequireValue("userAssemblyNamePrefix", userAssemblyNamePrefix);
            RequireValue("userBrowse", userBrowse);
            RequireValue("userPanelBlockFolder", userPanelBlockFolder);
            RequireValue("userPostBlockLib", userPostBlockLib);

            // --- Booleans must be exactly lower-case 'true' or 'false' ---
            try {
                // When the path is blank or missing, this check is skipped silently, so Validate
                // then checks only the deserialized values.
                if (!string.IsNullOrWhiteSpace(filespec) && File.Exists(filespec)) {
                    XmlDocument doc = new XmlDocument();
                    doc.Load(filespec);

                    // A missing bool element would deserialize as false without any error, so
                    // presence can only be seen in the raw document. SelectSingleNode returns the
                    // first match, so only the first of any duplicated element is checked.
                    string[] boolNames = new string[] {
                        "userAddLabelShapes",
                        "userGroupPanels",
                        "userLabelPanelName",
                        "userLabelPanelSize",
                        "userLabelPanelPayItem",
                        "userLabelPanelState",
                        "userLabelPostPayItem",
                        "userLabelPostStation",
                        "userLabelPostState",
                        "userLabelWarning",
                        "userHighlight",
                        "userTwist",
                        "userZoomUsed",
                        "userConnectorLayerUsed",
                        "updateCellPaths",
                        "userConnectOnPlace",
                        "userUpdateAlignmentAngle",
                        "userAlignmentMove",
                        "userAlignmentRemove",
                        "userAlignmentWarning"
                    };

                    foreach (string boolName in boolNames) {
                        XmlNode node = doc.SelectSingleNode("/Settings/" + boolName);
                        if (node == null) {
                            AddError("Missing element <" + boolName + ">.");
                            continue;
                        }
                        // Surrounding whitespace is tolerated but case is not: ' true ' passes,
                        // while 'True' and '1' are reported.
                        string text = (node.InnerText ?? string.Empty).Trim();
                        if (text != "true" && text != "false") {
                            AddError("Element <" + boolName + "> must be lower-case 'true' or 'false' but was '" + text + "'.");
                        }
                    }
                }
            }
            catch (Exception ex) {
                // XML load issue - surface it
                AddError("Unable to validate boolean element casing: " + ex.Message);
            }

            // Deserialize doesn't enforce boolean literals, so we must check the raw XML above.

            // --- postCells list validation (must contain names) ---
            if (postCells == null) {
                AddError("Missing <postCells>.");
            }
            else {
                // An empty list and blank entries are both errors. For the names ["A", " "], one
                // error is added, for index 1.
                if (postCells.Count == 0) {
                    AddError("<postCells> must contain at least one <name> entry.");
                }

                for (int i = 0; i < postCells.Count; i++) {
                    if (string.IsNullOrWhiteSpace(postCells[i])) {
                        AddError(string.Format("postCells/name[{0}] is missing or empty.", i));
                    }
                }
            }

            // --- Build report prefaces ---
            sb.Insert(0, string.Format("SettingsDefault validation report ({0:yyyy-MM-dd HH:mm:ss}){1}", DateTime.Now, Environment.NewLine));
            // The header was inserted at position 0 after the errors were appended, so the report
            // reads header, then error lines, then the count.
            sb.AppendLine(string.Format("Error Count: {0}", errors));

            report = sb.ToString();
            return errors == 0;

            // ---- local helpers ----
            void AddError(string message) {
                errors++;
                sb.AppendLine(message);
            }

            bool RequireValue(string name, string value) {
                if (string.IsNullOrWhiteSpace(value)) {
                    AddError("Missing or empty element <" + name + ">.");
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Any failure to write the report is logged and swallowed, so reporting never interrupts
        /// loading or replacement.
        /// </summary>
        private static void WriteValidationReport(string report) {
            try {
                string logsDir = SignsApp.GetAndEnsureLoggerFolder();
                string logName = string.Format("SettingsDefault.Validation.{0:yyyyMMddHHmmss}.txt", DateTime.Now);
                string fileSpec = Path.Combine(logsDir, logName);
                File.WriteAllText(fileSpec, report ?? string.Empty);
                LoggerUtility.Log("SettingsDefault validation report written: " + fileSpec);
            }
            catch (Exception ex) {
                LoggerUtility.Log("GeneralSettings - WriteValidationReport: " + ex.Message);
                LoggerUtility.LogEx(ex);
            }
        }

        /// <summary>
        /// Copies the current file to '&lt;filespec&gt;.bad.&lt;yyyyMMddHHmmss&gt;.xml' and then
        /// overwrites the original with the embedded copy. When the file is absent there is nothing
        /// to back up, so it only extracts. Any failure, including a missing resource, is logged
        /// and returned as false.
        /// </summary>
        private static bool TryReplaceWithEmbedded(string filespec) {
            try {
                if (string.IsNullOrWhiteSpace(filespec)) {
                    return false;
                }
                // Backup the bad file first (if exists)
                if (File.Exists(filespec)) {
                    string backup = filespec + ".bad." + DateTime.Now.ToString("yyyyMMddHHmmss") + ".xml";
                    File.Copy(filespec, backup, overwrite: true);
                }
                else {
                    // If there's nothing to backup; just ensure we have an embedded file
                    return ExtractEmbeddedResourceToFile(filespec);
                }
                return ExtractEmbeddedResourceToFile(filespec);
            }
            catch (Exception ex) {
                LoggerUtility.Log("GeneralSettings - TryReplaceWithEmbedded: " + ex.Message);
                LoggerUtility.LogEx(ex);
                return false;
            }
        }

        /// <summary>
        /// Creates the target folder first, then writes the resource bytes over any existing file,
        /// because FileMode.Create truncates it. A missing resource throws instead of returning
        /// false; the callers turn that exception into false or a notification.
        /// </summary>
        private static bool ExtractEmbeddedResourceToFile(string filespec) {
            string dir = Path.GetDirectoryName(filespec);
            if (!string.IsNullOrWhiteSpace(dir)) {
                Directory.CreateDirectory(dir);
            }
            Assembly asm = Assembly.GetExecutingAssembly();
            using (Stream resStream = asm.GetManifestResourceStream(EmbeddedResourceName)) {
                if (resStream == null) {
                    throw new FileNotFoundException("Embedded resource '" + EmbeddedResourceName + "' not found.");
                }
                using (FileStream fs = new FileStream(filespec, FileMode.Create, FileAccess.Write, FileShare.Read)) {
                    resStream.CopyTo(fs);
                }
            }
            // Confirms that the write actually produced a file at the path.
            return File.Exists(filespec);
        }
    }
}
