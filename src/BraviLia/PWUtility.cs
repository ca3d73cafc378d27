/*
 * Wraps the pwbridge calls that pick PW projects and documents through dialogs and turn "pw:" URNs
 * into project and document ids and local copied-out files. SelectProject stores the chosen id in
 * the static ProjectId, and BrowsePWFolder reads that id right afterwards to ask for the folder
 * URI. PWPathToLocalFileSpec and SelectXMLFromProjectWise both go from URN to moniker to GUID to
 * ids, then call PWCopyOut for a local copy. Paths without the "pw:" prefix are returned
 * unchanged.
 */
using pwbridge.net;
using System;
using System.Linq;
using System.Text;

namespace BraviLia
{
    public static class PWUtility
    {
        /// <summary>
        /// -1 means no project has been chosen yet. SelectProject passes this value into the
        /// project dialog and overwrites it with the dialog's result.
        /// </summary>
        public static int ProjectId { get; set; } = -1;
        public static int DocumentId { get; set; } = -1;

        public static string SelectProject()
        {
            try
            {
                // The result is stored before it is checked, so a negative result also replaces
                // any earlier selection.
                PWUtility.ProjectId = PwBridge.SelectProjectId(PWUtility.ProjectId);
                if (PWUtility.ProjectId < 0)
                {
                    return string.Empty;
                }
                // GetProjectPath is given the builder's capacity as its limit, so the path it
                // writes is capped at 260 characters.
                StringBuilder stringBuilder = new StringBuilder(260);
                PwBridge.GetProjectPath(PWUtility.ProjectId, stringBuilder, stringBuilder.Capacity);
                return stringBuilder.ToString();
            }
            catch(Exception ex)
            {
                // Any exception is logged here, and the method falls through to return an empty
                // string.
                Common.LogUtility.LogEx(ex);
            }
            return string.Empty;
        }

        public static string BrowsePWFolder()
        {
            string path = SelectProject();
            // This must be read after SelectProject, because that call is what updates ProjectId.
            var pwId = PWUtility.ProjectId;
            if (string.IsNullOrEmpty(path))
            {
                return string.Empty;
            }
            string projectUri;
            if (PwBridge.GetURIFromProject(pwId, out projectUri))
            {
                // The URI carries "&space;" tokens in place of spaces, so for example
                // "My&space;Folder" becomes "My Folder".
                return projectUri.Replace("&space;", " ");
            }
            return string.Empty;
        }

        public static string BrowsePWFile()
        {
            // The dialog fills both flags and docId, and AllocateAADOC_Item needs both to build
            // the document item.
            int flags = 0;
            int docId;
            docId = -1;
            if (!PwBridge.SelectDocumentWithDialog(0, ref flags, ref docId))
            {
                return string.Empty;
            }
            IntPtr docItem;
            docItem = IntPtr.Zero;
            // The native item is allocated, used to get the URI and freed before the managed
            // string is used.
            PwBridge.AllocateAADOC_Item(flags, docId, ref docItem);
            string documentUri;
            PwBridge.GetURIFromDocument(docItem, out documentUri);
            PwBridge.FreeAADOC_Item(docItem);
            return documentUri.Replace("&space;", " ");
        }

        public static string PWCopyOut(string fcnName, int projId, int docId)
        {
            // The builder is passed by ref with room for 256 characters, so the bridge can fill it
            // with the local path of the copy.
            StringBuilder stringBuilder = new StringBuilder(256);
            if (PwBridge.DocumentCopyOut(ref stringBuilder, projId, docId))
            {
                return stringBuilder.ToString();
            }
            else
            {
                // fcnName is only used to tell the user which caller failed; the method then
                // returns an empty string.
                Active.PWErrorMessages("PW - PWCopyOut from " + fcnName);
            }
            return string.Empty;
        }

        /// <summary>
        /// Returns false at once for paths without "pw:". Otherwise all four lookups run in turn,
        /// each failure shows the bridge error, and the result is true only if all four steps
        /// report success.
        /// </summary>
        private static bool TryGetDocumentIdsFromUrn(string urn, out int projIdOut, out int docIdOut)
        {
            IntPtr arrayMon;
            arrayMon = IntPtr.Zero;
            IntPtr mon;
            mon = IntPtr.Zero;
            IntPtr guid;
            guid = IntPtr.Zero;
            // The outputs are set to -1 first, so the early return for non-PW paths still leaves
            // them defined.
            docIdOut = -1;
            projIdOut = -1;
            if (!ProjectMode.IsPWMode(urn))
            {
                return false;
            }
            bool succeeded = true;
            if (!PwBridge.StringsToMonikers(new string[]
            {
                urn
            }, ref arrayMon))
            {
                PwBridge.ErrorMessage();
                succeeded = false;
            }
            if (!PwBridge.AccessArrayMoniker(arrayMon, 0, ref mon))
            {
                PwBridge.ErrorMessage();
                succeeded = false;
            }
            if (!PwBridge.Guid.GetDocumentGuidFromMoniker(mon, ref guid))
            {
                PwBridge.ErrorMessage();
                succeeded = false;
            }
            if (!PwBridge.GetDocumentIdsByGUID(guid, ref docIdOut, ref projIdOut))
            {
                PwBridge.ErrorMessage();
                succeeded = false;
            }
            if (!succeeded)
            {
                return false;
            }
            return true;
        }


        /// <summary>
        /// A non-PW path is returned as it is. A PW URN whose ids resolve becomes the copied-out
        /// local path, or an empty string if the copy-out fails. A URN whose ids do not resolve
        /// shows a message and is returned unchanged.
        /// </summary>
        public static string PWPathToLocalFileSpec(string libraryPath, string fcnName)
        {
            if (ProjectMode.IsPWMode(libraryPath))
            {
                int projId;
                int docId;

                if (TryGetDocumentIdsFromUrn(libraryPath, out projId, out docId))
                {
                    libraryPath = PWCopyOut(fcnName, projId, docId);
                }
                else
                {
                    Active.PWErrorMessages("PW - PWPathToLocalFileSpec from " + fcnName);
                }
            }
            return libraryPath;
        }

        /// <summary>
        /// The result is -1 when the URN can't be turned into a moniker. The moniker, GUID and id
        /// lookups that follow have their return values ignored.
        /// </summary>
        public static int GetProjectIdFromURNPath(string urnPath)
        {
            IntPtr arrayMon;
            arrayMon = IntPtr.Zero;
            IntPtr mon;
            mon = IntPtr.Zero;
            IntPtr guid;
            guid = IntPtr.Zero;
            int retProjId = -1;

            if (PwBridge.StringsToMonikers(new string[]
                {
                urnPath
                }, ref arrayMon))
            {
                PwBridge.AccessArrayMoniker(arrayMon, 0, ref mon);
                PwBridge.GetProjectGUIDFromMoniker(mon, ref guid);
                PwBridge.GetProjectIdByGUID(guid, ref retProjId);
            }
            else
            {
                Active.InfoMessage("Unable to get Moniker - browse to signs assemblies folder.");
            }
            return retProjId;

        }

        /// <summary>
        /// For a PW URN, the project id comes from the URN path. DocumentFileName then takes projId
        /// and docId by ref and returns a file name, and the document is copied out. An empty name,
        /// a failed copy-out or an exception all return startpath. A non-PW path is also returned
        /// unchanged.
        /// </summary>
        public static string SelectXMLFromProjectWise(string startpath)
        {
            try
            {
                int projId = -1;
                int docId = -1;
                string fileSpec = startpath;
                if (ProjectMode.IsPWMode(startpath))
                {
                    projId = GetProjectIdFromURNPath(startpath);
                    string libFile = PwBridge.DocumentFileName(ref projId, ref docId);

                    if (!string.IsNullOrEmpty(libFile))
                    {
                        // Here the file name, not a caller name, is passed as PWCopyOut's fcnName,
                        // so it appears in the error message.
                        fileSpec = PWCopyOut(libFile, projId, docId);
                        if (string.IsNullOrEmpty(fileSpec)) return startpath;
                    }
                    else
                    {
                        return startpath;
                    }
                }
                return fileSpec;
            }
            catch(Exception ex)
            {
                Active.PWErrorMessages("Catch - SelectXMLFromProjectWise");
                Common.LogUtility.LogEx(ex);
            }
            return startpath;
        }
    }
}
