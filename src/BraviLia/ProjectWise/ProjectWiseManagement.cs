using System.IO;

namespace BraviLia.ProjectWise
{
    /// <summary>
    /// ProjectWise is used only when its bridge (pwbridge.dll beside the add-in, wrapped by
    /// pwbridge.net) could be initialised.
    /// </summary>
    internal static class ProjectWiseManagement
    {
        static ProjectWiseSupportStatus status = ProjectWiseSupportStatus.Uninitialized;

        public static bool InitializeSupport(bool reinitialize)
        {
            if (status == ProjectWiseSupportStatus.Uninitialized || reinitialize)
            {
                pwbridge.net.PwBridge.ErrorMessage();
                status = File.Exists(Path.Combine(ApplicationFolders.AppExecutable, "pwbridge.dll")) ? ProjectWiseSupportStatus.Initialized : ProjectWiseSupportStatus.Error;
            }
            return status == ProjectWiseSupportStatus.Initialized;
        }

        public static bool UseDataFromPW() => status == ProjectWiseSupportStatus.Initialized;
    }
}
