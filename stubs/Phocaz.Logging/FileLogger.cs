// Stand-in for the Phocaz.Logging library: a small rolling file logger with age-based clean-up.
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace Phocaz.Logging
{
    public interface ILogger
    {
        void WriteLine(string message);
        void LogEx(Exception ex);
    }

    public sealed class FileLoggerOptions
    {
        public string FolderPath { get; set; }
        public string FileName { get; set; }
        public long MaxLogBytes { get; set; }
        public int RetentionDays { get; set; }
    }

    public sealed class FileLogger : ILogger
    {
        private static readonly Encoding NoBom = new UTF8Encoding(false);
        private readonly object sync = new object();
        private readonly FileLoggerOptions options;
        private readonly string filePath;

        public FileLogger(FileLoggerOptions options)
        {
            if (options == null) throw new ArgumentNullException(nameof(options));
            if (string.IsNullOrWhiteSpace(options.FolderPath)) throw new ArgumentException("FolderPath is required.", nameof(options));
            if (string.IsNullOrWhiteSpace(options.FileName)) throw new ArgumentException("FileName is required.", nameof(options));
            this.options = options;
            Directory.CreateDirectory(options.FolderPath);
            filePath = Path.Combine(options.FolderPath, options.FileName);
        }

        public void WriteLine(string message)
        {
            Write(Stamp() + " " + (message ?? string.Empty) + Environment.NewLine);
        }

        public void LogEx(Exception ex)
        {
            if (ex == null) return;
            var sb = new StringBuilder();
            sb.Append(Stamp()).Append(" EXCEPTION ").Append(ex.GetType().FullName).Append(": ").AppendLine(ex.Message);
            if (ex.StackTrace != null) sb.AppendLine(ex.StackTrace);
            for (Exception inner = ex.InnerException; inner != null; inner = inner.InnerException)
            {
                sb.Append("  Inner ").Append(inner.GetType().FullName).Append(": ").AppendLine(inner.Message);
                if (inner.StackTrace != null) sb.AppendLine(inner.StackTrace);
            }
            Write(sb.ToString());
        }

        public void CleanupNow()
        {
            lock (sync)
            {
                if (!Directory.Exists(options.FolderPath) || options.RetentionDays <= 0) return;
                DateTime cutoff = DateTime.Now.AddDays(-options.RetentionDays);
                string pattern = Path.GetFileNameWithoutExtension(options.FileName) + "*" + Path.GetExtension(options.FileName);
                foreach (string file in Directory.GetFiles(options.FolderPath, pattern))
                {
                    try
                    {
                        if (File.GetLastWriteTime(file) < cutoff) File.Delete(file);
                    }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
            }
        }

        private static string Stamp()
        {
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
        }

        private void Write(string text)
        {
            lock (sync)
            {
                Directory.CreateDirectory(options.FolderPath);
                long size = File.Exists(filePath) ? new FileInfo(filePath).Length : 0;
                if (options.MaxLogBytes > 0 && size > 0 && size + NoBom.GetByteCount(text) > options.MaxLogBytes) Roll();
                File.AppendAllText(filePath, text, NoBom);
            }
        }

        private void Roll()
        {
            string stem = Path.GetFileNameWithoutExtension(options.FileName);
            string ext = Path.GetExtension(options.FileName);
            string baseName = stem + "." + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
            string target = Path.Combine(options.FolderPath, baseName + ext);
            for (int n = 1; File.Exists(target); n++) target = Path.Combine(options.FolderPath, baseName + "." + n + ext);
            File.Move(filePath, target);
        }
    }
}
