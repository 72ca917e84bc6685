// Stand-in for Revit.exe: it does Revit's part for an add-in and no more. It opens the model that
// is named, loads the application add-in of a .addin manifest, calls OnStartup, runs raised
// external events on this thread until Ctrl+C, then calls OnShutdown.
// Usage: mono Revit.exe <the .addin> [model.rvt]
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.UI;

internal static class Program
{
    private static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.Error.WriteLine("Usage: Revit.exe <manifest.addin> [model.rvt]");
            return 2;
        }
        Trace.Listeners.Add(new ConsoleTraceListener());
        var app = new UIApplication(new Application());
        if (args.Length > 1)
            Console.WriteLine("Opened " + app.OpenAndActivateDocument(Path.GetFullPath(args[1])).Document.Title);

        string manifest = Path.GetFullPath(args[0]);
        XElement addIn = XDocument.Load(manifest).Root.Element("AddIn");
        Assembly assembly = Assembly.LoadFrom(Path.Combine(Path.GetDirectoryName(manifest), (string)addIn.Element("Assembly")));
        var application = (IExternalApplication)assembly.CreateInstance((string)addIn.Element("FullClassName"));
        var controlled = new UIControlledApplication();
        if (application.OnStartup(controlled) != Result.Succeeded)
            return 1;

        var stop = new CancellationTokenSource();
        Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Cancel(); };
        Console.WriteLine("Running; Ctrl+C stops.");
        ExternalEvent.RunRaised(app, stop.Token);
        application.OnShutdown(controlled);
        return 0;
    }
}
