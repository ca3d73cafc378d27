using Microsoft.Win32;

namespace Common
{
    /// <summary>
    /// The organization's root folder, read from the registry value PELTELIN_ORGANIZATION. The
    /// result ends in a backslash, or is empty when the value is missing.
    /// </summary>
    public static class OrganizationUtility
    {
        public static string PELTELINOrganization()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(@"Software\PELTELIN"))
            {
                string folder = key?.GetValue("PELTELIN_ORGANIZATION") as string;
                if (string.IsNullOrWhiteSpace(folder)) return string.Empty;
                return folder.EndsWith(@"\") ? folder : folder + @"\";
            }
        }
    }
}
