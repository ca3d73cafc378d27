using System;
using BraviLia;

namespace Common
{
    /// <summary>
    /// The add-in's one log, as the rest of the code calls it; every call hands on to LoggerUtility.
    /// </summary>
    public static class LogUtility
    {
        public static string SignsAppLogFileSpec => SignsApp.GetAndEnsureLoggerFolder();
        public static void Log(string message) => LoggerUtility.Log(message);
        public static void LogEx(Exception ex) => LoggerUtility.LogEx(ex);
        public static void LogError(string message) => LoggerUtility.Log("ERROR: " + message);
        public static void LogDebug(string message) => LoggerUtility.Log("DEBUG: " + message);
        public static void LogTrace(string message) => LoggerUtility.Log("TRACE: " + message);
        public static void OpenLogFile() => System.Diagnostics.Process.Start(System.IO.Path.Combine(SignsAppLogFileSpec, SignsApp.LoggerUtilityFileName));
    }
}
