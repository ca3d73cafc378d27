/*
 * Holds one process-wide file logger behind a lock and forwards log calls to it. Until Initialize
 * succeeds, or after it fails, every call is a silent no-op.
 */
namespace BraviLia {
    using System;
    using Phocaz.Logging;

    public static class LoggerUtility {
        private static ILogger _logger;
        private static readonly object Sync = new object();

        /// <summary>
        /// Null arguments throw. Any error while building the FileLogger or running its cleanup is
        /// swallowed and leaves the logger null, which turns logging off. MaxLogBytes is 5 × 1024 ×
        /// 1024 = 5,242,880, and each call replaces the previous logger.
        /// </summary>
        public static void Initialize(string folderPath, string fileName) {
            if (folderPath == null) {
                throw new ArgumentNullException(nameof(folderPath));
            }

            if (fileName == null) {
                throw new ArgumentNullException(nameof(fileName));
            }

            try {
                lock (Sync) {
                    _logger = new FileLogger(new FileLoggerOptions {
                        FolderPath = folderPath,
                        FileName = TrimLeadingDirectorySeparators(fileName),
                        MaxLogBytes = 5L * 1024 * 1024,
                        RetentionDays = 30
                    });

                    // Clean old logs at startup.
                    if (_logger is FileLogger flCleanup) {
                        flCleanup.CleanupNow();
                    }
                }
            }
            catch {
                lock (Sync) {
                    _logger = null;
                }
            }
        }

        public static void WriteLine(string s) {
            ILogger logger;

            // The reference is copied under the lock and then used outside it, so a slow write
            // does not block Initialize or other callers.
            lock (Sync) {
                logger = _logger;
            }

            // Unlike LogEx, exceptions thrown by the logger here are not caught.
            logger?.WriteLine(s);
        }

        public static void Log(string s) => WriteLine(s);

        public static void LogEx(Exception ex) {
            ILogger logger;

            lock (Sync) {
                logger = _logger;
            }

            if (logger == null) {
                return;
            }

            try {
                logger.LogEx(ex);
            }
            catch {
                // Never throw from logging path
            }
        }

        internal static void ConfigureForTests(string folder) {
            if (folder == null) {
                throw new ArgumentNullException(nameof(folder));
            }

            if (string.IsNullOrWhiteSpace(folder)) {
                throw new ArgumentException("Folder is required.", nameof(folder));
            }

            Initialize(folder, "Tests.Log");
        }

        /// <summary>
        /// '/app.log' becomes 'app.log', and a name made only of separators or whitespace becomes
        /// 'Application.Log'.
        /// </summary>
        private static string TrimLeadingDirectorySeparators(string fileName) {
            string trimmed = fileName.TrimStart('\\', '/');
            return string.IsNullOrWhiteSpace(trimmed) ? "Application.Log" : trimmed;
        }
    }
}
