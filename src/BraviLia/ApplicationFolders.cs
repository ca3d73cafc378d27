namespace BraviLia
{
    using System.IO;
    using System.Reflection;
    using System.Windows;

    /// <summary>
    /// This class associates specific file paths to application folders.
    /// </summary>
    public static class ApplicationFolders
    {
        /// <summary>
        /// Gets or sets the assembly location.
        /// </summary>
        /// <value>
        /// The assembly location.
        /// </value>
        public static string AssemblyLocation { get; set; }

        /// <summary>
        /// Gets the folder of the application assembly.
        /// </summary>
        /// <value>
        /// The folder of the application assembly.
        /// </value>
        public static string AppExecutable
        {
            get
            {
                return Path.GetDirectoryName(AssemblyLocation ?? typeof(ApplicationFolders).Assembly.Location);
            }
        }

        /// <summary>
        /// Sets the file path.
        /// </summary>
        /// <param name="filename">Name of the file.</param>
        /// <param name="showMessageBox">Whether to show a message when the file is missing.</param>
        /// <returns>The full path, or an empty string if the file is missing.</returns>
        public static string SetFilePath(string filename, bool showMessageBox)
        {
            // The assembly location is set again on every call.
            AssemblyLocation = typeof(ApplicationFolders).Assembly.Location;
            string resourceFilename = Path.Combine(AppExecutable, filename);
            if (!File.Exists(resourceFilename))
            {
                if (showMessageBox)
                {
                    // The message box opens only when asked for; the empty return happens either
                    // way.
                    MessageBox.Show("\"" + filename + "\" not found.", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                }

                // A missing file returns an empty string rather than null, so callers should test
                // for empty.
                return string.Empty;
            }

            return resourceFilename;
        }
    }
}
