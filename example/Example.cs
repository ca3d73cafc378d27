// The example host: does the CAD host's part and no more. It loads BraviLia.dll, creates its
// [AddIn] class, lets it run on the host stand-in, opens a design file, and prints what the add-in
// reports (host messages as they come, then the add-in's log lines).
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Bentley.HostStandIn;
using Bentley.MstnPlatformNET;

/// <summary>
/// Loads BraviLia.dll from the program folder by reflection, creates its BraviLia.SignsApp type
/// with a zero handle, and calls HostRun. It then opens a design file through Session and prints
/// the log lines the add-in wrote during this run. Host messages are echoed as they arrive, because
/// the MessageWritten callback is set before anything loads. Running and opening each sit in their
/// own try, so a failure in the run still lets the design file open. Report unwraps reflection
/// errors before printing them.
/// </summary>
static class Example
{
    static int Main(string[] args)
    {
        // This is set before the add-in loads, so messages raised while it is constructed and run
        // are also printed.
        Host.MessageWritten = message => Console.WriteLine("host: " + message);
        string folder = AppDomain.CurrentDomain.BaseDirectory;
        string logFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Contoso", "Logs", "BraviLia.Log");
        // The log's length before loading is kept as a start offset. For example, a 4096-byte log
        // is later read from byte 4096, which shows only this run's lines; the offset is 0 when
        // the file does not yet exist.
        long logStart = File.Exists(logFile) ? new FileInfo(logFile).Length : 0;
        Assembly addInAssembly = Assembly.LoadFrom(Path.Combine(folder, "BraviLia.dll"));
        Type addInType = addInAssembly.GetType("BraviLia.SignsApp");
        Console.WriteLine($"Loading {addInType.FullName}, [AddIn(MdlTaskID = \"{addInType.GetCustomAttribute<AddInAttribute>().MdlTaskID}\")]");
        try
        {
            // Activator wraps an exception thrown by the constructor in TargetInvocationException,
            // which Report unwraps.
            var addIn = (AddIn)Activator.CreateInstance(addInType, IntPtr.Zero);
            Console.WriteLine("Run returned " + addIn.HostRun());
        }
        catch (Exception ex) { Report("Run", ex); }
        try
        {
            // The first command-line argument names the file relative to the program folder; with
            // no arguments, Signs.dgn is used.
            Session.HostOpenDesignFile(Path.Combine(folder, args.FirstOrDefault() ?? "Signs.dgn"));
            Console.WriteLine("Design file opened: " + Host.ActiveFile.GetFileName());
        }
        catch (Exception ex) { Report("Opening the design file", ex); }
        Console.WriteLine("Log (" + logFile + "):");
        // FileShare.ReadWrite lets the log be read while it may still be open for writing
        // elsewhere.
        using (var log = new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
            log.Seek(logStart, SeekOrigin.Begin);
            Console.Write(new StreamReader(log).ReadToEnd());
        }
        return 0;
    }

    static void Report(string step, Exception ex)
    {
        // Only one level of wrapping is removed; any other exception is reported as it is.
        Exception inner = ex is TargetInvocationException ? ex.InnerException : ex;
        // The whole exception text, stack trace included, is searched for the three WPF assembly
        // names.
        bool wpf = inner.ToString().Contains("PresentationFramework") || inner.ToString().Contains("PresentationCore") || inner.ToString().Contains("WindowsBase");
        Console.WriteLine($"{step} stopped: {inner.GetType().Name}: {inner.Message}");
        if (wpf) Console.WriteLine("  (WPF does not run under Mono: the add-in's WPF panel cannot open here.)");
        Console.WriteLine(inner.StackTrace);
    }
}
