/*
 * Loads the default sign post entries from an XML file whose root <PostDefaults> holds repeated
 * <Post> elements, each carrying its values as attributes. Loading follows a fixed recovery
 * sequence: ensure the file exists by extracting an embedded copy, deserialize it, then validate
 * it. On failure it writes a report, backs up the bad file, replaces it with the embedded copy and
 * tries once more. When no recovery works, an empty SignPostDefaults is returned instead of an
 * exception.
 */
namespace BraviLia {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;
    using System.Text;
    using System.Xml;
    using System.Xml.Serialization;

    [Serializable]
    [XmlType(AnonymousType = true)]
    [XmlRoot("PostDefaults", Namespace = "", IsNullable = false)]
    public class SignPostDefaults {
        /// <summary>
        /// This file name is joined to ApplicationFolders.AppExecutable by both
        /// EnsureXmlExistsInExecutableFolder and LoadFromDefaultLocation.
        /// </summary>
        private const string FileName = "SignPostDefaults.xml";
        private const string EmbeddedResourceName = "BraviLia.SignObjects.Post.SignPostDefaults.xml";

        /// <summary>
        /// XmlElement on a list makes each entry a direct &lt;Post&gt; child of the root, with no
        /// wrapping element.
        /// </summary>
        [XmlElement("Post")]
        public List<SignPostDefault> Posts { get; set; } = new List<SignPostDefault>();

        public static bool EnsureXmlExistsInExecutableFolder() {
            string filespec = Path.Combine(ApplicationFolders.AppExecutable, FileName);
            return EnsureXmlExists(filespec);
        }

        /// <summary>
        /// Only existence is checked here; LoadFromFile detects an existing file that is broken. A
        /// blank path throws into the local catch and ends as false after logging and notifying.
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
                LoggerUtility.Log("SignPostDefaults - EnsureXmlExists: " + ex.Message);
                LoggerUtility.LogEx(ex);
                try {
                    LoggerUtility.Log("SignPostDefaults.xml is missing and could not be created.");
                    Active.CriticalNotificationBox("SignPostDefaults.xml is missing and could not be created. The program will not work correctly without this file. Please contact support.");
                }
                catch {
                    // fail silently
                }
                return false;
            }
        }

        public static SignPostDefaults LoadFromDefaultLocation() {
            string filespec = Path.Combine(ApplicationFolders.AppExecutable, FileName);
            if (!EnsureXmlExists(filespec)) {
                return new SignPostDefaults();
            }
            return LoadFromFile(filespec);
        }

        /// <summary>
        /// A blank or missing path here returns an empty instance silently, with no extraction and
        /// no notification.
        /// </summary>
        public static SignPostDefaults LoadFromFile(string filespec) {
            try {
                if (string.IsNullOrWhiteSpace(filespec)) {
                    return new SignPostDefaults();
                }

                if (!File.Exists(filespec)) {
                    return new SignPostDefaults();
                }

                SignPostDefaults defaults = DeserializeFromFile(filespec);

                // Validate looks only at the deserialized objects, so a missing attribute shows up
                // only as a null or blank property.
                if (!defaults.Validate(out string report)) {
                    WriteValidationReport(report);

                    // After a successful replacement, the reloaded object reaches the final
                    // return. A replacement that still fails validation throws into the catch
                    // below, which backs up and extracts the file once more.
                    if (TryReplaceWithEmbedded(filespec)) {
                        defaults = DeserializeFromFile(filespec);
                        if (!defaults.Validate(out string report2)) {
                            WriteValidationReport(report2);
                            throw new InvalidDataException("SignPostDefaults.xml validation failed after replacement.");
                        }
                    }
                    else {
                        LoggerUtility.Log("SignPostDefaults.xml is invalid and could not be replaced.");
                        Active.CriticalNotificationBox("SignPostDefaults.xml is invalid and could not be replaced. The program will not work correctly without this file. Please contact support.");
                        return new SignPostDefaults();
                    }
                }

                return defaults;
            }
            catch (Exception ex) {
                // This catch is reached on malformed XML, on file errors, or on the
                // post-replacement validation throw. When TryReplaceWithEmbedded returns false
                // here, no notification appears and an empty instance is returned; only an
                // exception during the retry shows one.
                LoggerUtility.Log("SignPostDefaults - LoadFromFile (deserialization/validation failed): " + ex.Message);
                LoggerUtility.LogEx(ex);
                try {
                    if (TryReplaceWithEmbedded(filespec)) {
                        SignPostDefaults defaults = DeserializeFromFile(filespec);
                        if (!defaults.Validate(out string report3)) {
                            WriteValidationReport(report3);
                            throw new InvalidDataException("SignPostDefaults.xml validation failed after replacement.");
                        }

                        return defaults;
                    }
                }
                catch (Exception inner2) {
                    LoggerUtility.Log("SignPostDefaults - LoadFromFile (replace and retry failed): " + inner2.Message);
                    LoggerUtility.LogEx(inner2);
                    try {
                        Active.CriticalNotificationBox("SignPostDefaults.xml is invalid and could not be replaced. The program will not work correctly without this file. Please contact support.");
                    }
                    catch { }
                }

                return new SignPostDefaults();
            }
        }

        /// <summary>
        /// FileShare.ReadWrite lets the file be read while another handle has it open. A new
        /// serializer is built on every call.
        /// </summary>
        private static SignPostDefaults DeserializeFromFile(string filespec) {
            XmlSerializer serializer = new XmlSerializer(typeof(SignPostDefaults));
            using (FileStream stream = new FileStream(filespec, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                return (SignPostDefaults)serializer.Deserialize(stream);
            }
        }

        /// <summary>
        /// Checks every post and records all errors instead of stopping at the first. Each of the
        /// seven attributes must be non-blank, and state must be unique across posts regardless of
        /// case: with states 'A1' then 'a1', Post[1] gets a duplicate error.
        /// </summary>
        public bool Validate(out string report) {
            int errors = 0;
            StringBuilder sb = new StringBuilder();

            // A null or empty list counts as one error. The loop below skips a null list and finds
            // nothing in an empty one, so either case yields exactly that error.
            if (Posts == null || Posts.Count == 0) {
                AddError("No <Post> entries found under <PostDefaults>.");
            }

            // The set grows only from non-blank states, so several blank states produce
            // missing-attribute errors but never duplicate errors.
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (Posts != null) {
                for (int i = 0; i < Posts.Count; i++) {
                    SignPostDefault post = Posts[i];
                    string label = string.Format("Post[{0}]", i);

                    // A null entry is reported and skipped, so its attributes are never read.
                    if (post == null) {
                        AddError(label + " is null.");
                        continue;
                    }

                    if (string.IsNullOrWhiteSpace(post.installation)) {
                        AddError(label + ": missing or empty attribute 'installation'.");
                    }

                    if (string.IsNullOrWhiteSpace(post.mounting)) {
                        AddError(label + ": missing or empty attribute 'mounting'.");
                    }

                    if (string.IsNullOrWhiteSpace(post.state)) {
                        AddError(label + ": missing or empty attribute 'state'.");
                    }
                    else {
                        if (!seen.Add(post.state)) {
                            AddError(label + ": duplicate attribute 'state' value '" + post.state + "'.");
                        }
                    }

                    if (string.IsNullOrWhiteSpace(post.signtype)) {
                        AddError(label + ": missing or empty attribute 'signtype'.");
                    }

                    if (string.IsNullOrWhiteSpace(post.option)) {
                        AddError(label + ": missing or empty attribute 'option'.");
                    }

                    if (string.IsNullOrWhiteSpace(post.payitemname)) {
                        AddError(label + ": missing or empty attribute 'payitemname'.");
                    }

                    if (string.IsNullOrWhiteSpace(post.payitemdesc)) {
                        AddError(label + ": missing or empty attribute 'payitemdesc'.");
                    }
                }
            }

            // The header goes to the front after the errors are appended, and the totals follow
            // them. For example, two posts sharing one state produce the header, one duplicate
            // line, 'Total Posts: 2' and 'Error Count: 1'.
            sb.Insert(0, string.Format("SignPostDefaults validation report ({0:yyyy-MM-dd HH:mm:ss}){1}", DateTime.Now, Environment.NewLine));
            sb.AppendLine(string.Format("Total Posts: {0}", Posts == null ? 0 : Posts.Count));
            sb.AppendLine(string.Format("Error Count: {0}", errors));

            report = sb.ToString();
            return errors == 0;

            // local helper
            void AddError(string message) {
                errors++;
                sb.AppendLine(message);
            }
        }

        /// <summary>
        /// Each report goes to its own file in the logger folder, named with a second-resolution
        /// timestamp. Any failure is logged and swallowed so that loading continues.
        /// </summary>
        private static void WriteValidationReport(string report) {
            try {
                string logsDir = SignsApp.GetAndEnsureLoggerFolder();
                string logName = string.Format("SignPostDefaults.Validation.{0:yyyyMMddHHmmss}.txt", DateTime.Now);
                string fileSpec = Path.Combine(logsDir, logName);
                File.WriteAllText(fileSpec, report ?? string.Empty);
                LoggerUtility.Log("SignPostDefaults validation report written: " + fileSpec);
            }
            catch (Exception ex) {
                LoggerUtility.Log("SignPostDefaults - WriteValidationReport: " + ex.Message);
                LoggerUtility.LogEx(ex);
            }
        }

        /// <summary>
        /// Backs up an existing file as '&lt;filespec&gt;.bad.&lt;yyyyMMddHHmmss&gt;.xml' and then
        /// overwrites it with the embedded copy; an absent file is only extracted. Any failure is
        /// logged and returned as false.
        /// </summary>
        private static bool TryReplaceWithEmbedded(string filespec) {
            try {
                if (string.IsNullOrWhiteSpace(filespec)) {
                    return false;
                }

                if (File.Exists(filespec)) {
                    string backup = filespec + ".bad." + DateTime.Now.ToString("yyyyMMddHHmmss") + ".xml";
                    File.Copy(filespec, backup, overwrite: true);
                }
                else {
                    return ExtractEmbeddedResourceToFile(filespec);
                }

                return ExtractEmbeddedResourceToFile(filespec);
            }
            catch (Exception ex) {
                LoggerUtility.Log("SignPostDefaults - TryReplaceWithEmbedded: " + ex.Message);
                LoggerUtility.LogEx(ex);
                return false;
            }
        }

        /// <summary>
        /// Creates the folder, then truncates and rewrites the target from the embedded resource. A
        /// missing resource throws, and callers turn that exception into false.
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

            return File.Exists(filespec);
        }
    }

    /// <summary>
    /// Represents one &lt;Post&gt; element. Each property is read from the XML attribute of the
    /// same name, and an absent attribute leaves the property null, which Validate reports as
    /// missing.
    /// </summary>
    [Serializable]
    [XmlType(AnonymousType = true)]
    public class SignPostDefault {
        [XmlAttribute]
        public string installation { get; set; }

        [XmlAttribute]
        public string mounting { get; set; }

        [XmlAttribute]
        public string state { get; set; }

        [XmlAttribute]
        public string signtype { get; set; }

        [XmlAttribute]
        public string option { get; set; }

        [XmlAttribute]
        public string payitemname { get; set; }

        [XmlAttribute]
        public string payitemdesc { get; set; }
    }
}
