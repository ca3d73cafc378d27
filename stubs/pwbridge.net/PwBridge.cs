// Stand-in for the ProjectWise client bridge (pwbridge.net); ProjectWise is not available here, so no datasource is ever logged in.
using System;
using System.Text;

namespace pwbridge.net
{
    /// <summary>
    /// Every method stores "&lt;operation&gt;: ProjectWise is not available…" for ErrorMessage to
    /// return and reports failure: false, -1 from SelectProjectId, or an empty string. Pointers
    /// passed out or by ref are set to IntPtr.Zero, other ref arguments and buffers are left as
    /// given, and FreeAADOC_Item does nothing.
    /// </summary>
    public static class PwBridge
    {
        private static string lastError = string.Empty;

        private static bool Fail(string operation)
        {
            lastError = operation + ": ProjectWise is not available (no datasource logged in).";
            return false;
        }

        public static string ErrorMessage()
        {
            return lastError;
        }

        public static int SelectProjectId(int startProjectId)
        {
            Fail("SelectProjectId");
            return -1;
        }

        public static bool GetProjectPath(int projectId, StringBuilder path, int bufferSize)
        {
            return Fail("GetProjectPath");
        }

        public static bool GetURIFromProject(int projectId, out string uri)
        {
            uri = string.Empty;
            return Fail("GetURIFromProject");
        }

        public static bool SelectDocumentWithDialog(int datasource, ref int projectId, ref int documentId)
        {
            return Fail("SelectDocumentWithDialog");
        }

        public static bool SaveAsDocumentWithDialog(ref string fileName, ref int projectId, ref int documentId)
        {
            return Fail("SaveAsDocumentWithDialog");
        }

        public static bool AllocateAADOC_Item(int projectId, int documentId, ref IntPtr item)
        {
            item = IntPtr.Zero;
            return Fail("AllocateAADOC_Item");
        }

        public static bool GetURIFromDocument(IntPtr item, out string uri)
        {
            uri = string.Empty;
            return Fail("GetURIFromDocument");
        }

        public static void FreeAADOC_Item(IntPtr item)
        {
        }

        public static bool DocumentCopyOut(ref StringBuilder localPath, int projectId, int documentId)
        {
            return Fail("DocumentCopyOut");
        }

        public static bool StringsToMonikers(string[] urns, ref IntPtr monikers)
        {
            monikers = IntPtr.Zero;
            return Fail("StringsToMonikers");
        }

        public static bool AccessArrayMoniker(IntPtr monikers, int index, ref IntPtr moniker)
        {
            moniker = IntPtr.Zero;
            return Fail("AccessArrayMoniker");
        }

        public static bool GetDocumentIdsByGUID(IntPtr guid, ref int documentId, ref int projectId)
        {
            return Fail("GetDocumentIdsByGUID");
        }

        public static bool GetProjectGUIDFromMoniker(IntPtr moniker, ref IntPtr guid)
        {
            guid = IntPtr.Zero;
            return Fail("GetProjectGUIDFromMoniker");
        }

        public static bool GetProjectIdByGUID(IntPtr guid, ref int projectId)
        {
            return Fail("GetProjectIdByGUID");
        }

        public static string DocumentFileName(ref int projectId, ref int documentId)
        {
            Fail("DocumentFileName");
            return string.Empty;
        }

        public static class Guid
        {
            public static bool GetDocumentGuidFromMoniker(IntPtr moniker, ref IntPtr guid)
            {
                guid = IntPtr.Zero;
                return Fail("GetDocumentGuidFromMoniker");
            }
        }
    }
}
