// Stand-in for Revit 2020's API (RevitAPI.dll and RevitAPIUI.dll): the application, the UI side
// and the hosting members an add-in uses. ExternalEvent.RunRaised is the host's own part: the
// stand-in Revit.exe and the tests call it to run raised events, as Revit does on its thread.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace Autodesk.Revit.Exceptions
{
    public class InvalidOperationException : Exception
    {
        public InvalidOperationException(string message) : base(message) { }
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public enum LanguageType
    {
        Unknown = -1, English_USA, German, Spanish, French, Italian, Chinese_Simplified, Chinese_Traditional,
        Japanese, Korean, Russian, Czech, Polish, Brazilian_Portuguese, English_GB
    }

    public class Application
    {
        public string VersionNumber { get { return "2020"; } }
        public string VersionBuild { get { return "20.0.0.0"; } }
        public LanguageType Language { get { return LanguageType.English_USA; } }
        /// <summary>No template file is installed with the stand-in.</summary>
        public string DefaultProjectTemplate { get { return ""; } }

        /// <summary>A blank project: one level at 0, two basic and one curtain wall type, a 3D view
        /// type, a stairs type, a railing type and the starting view settings.</summary>
        public Document NewProjectDocument(UnitSystem unitSystem)
        {
            var doc = new Document(new Model(), null);
            Level.Create(doc, 0);
            doc.Add(new WallType { category = BuiltInCategory.OST_Walls, Name = "Generic - 200mm", Kind = WallKind.Basic, Width = 200 / 304.8 });
            doc.Add(new WallType { category = BuiltInCategory.OST_Walls, Name = "Generic - 300mm", Kind = WallKind.Basic, Width = 300 / 304.8 });
            doc.Add(new WallType { category = BuiltInCategory.OST_Walls, Name = "Curtain Wall", Kind = WallKind.Curtain });
            doc.Add(new ViewFamilyType { Name = "3D View", ViewFamily = ViewFamily.ThreeDimensional });
            doc.Add(new StairsType { category = BuiltInCategory.OST_Stairs, Name = "Monolithic Stair" });
            doc.Add(new RailingType { category = BuiltInCategory.OST_StairsRailing, Name = "Handrail" });
            doc.Add(new StartingViewSettings());
            return doc;
        }

        public Document NewProjectDocument(string templateFileName) { return new Document(Document.Read(templateFileName), null); }
        public Document OpenDocumentFile(string modelPath) { return new Document(Document.Read(modelPath), modelPath); }
    }
}

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }
    public enum ExternalEventRequest { Accepted, Pending, Denied, TimedOut }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public class UIControlledApplication { }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public class ExternalEvent : IDisposable
    {
        private static readonly BlockingCollection<ExternalEvent> raised = new BlockingCollection<ExternalEvent>();
        private readonly IExternalEventHandler handler;
        private bool disposed;

        private ExternalEvent(IExternalEventHandler handler) { this.handler = handler; }
        public static ExternalEvent Create(IExternalEventHandler handler) { return new ExternalEvent(handler); }
        public ExternalEventRequest Raise() { raised.Add(this); return ExternalEventRequest.Accepted; }
        public void Dispose() { disposed = true; }

        /// <summary>The host's part: runs raised events one at a time on the calling thread, with
        /// the host's UIApplication, until stop is cancelled.</summary>
        public static void RunRaised(UIApplication app, CancellationToken stop)
        {
            try
            {
                while (true)
                {
                    ExternalEvent e = raised.Take(stop);
                    if (!e.disposed)
                        e.handler.Execute(app);
                }
            }
            catch (OperationCanceledException) { }
        }
    }

    public class UIApplication
    {
        public UIApplication(Application application) { Application = application; }
        public Application Application { get; private set; }
        public UIDocument ActiveUIDocument { get; private set; }

        public UIDocument OpenAndActivateDocument(string modelPath)
        {
            return ActiveUIDocument = new UIDocument(Application.OpenDocumentFile(modelPath));
        }
    }

    public class UIDocument
    {
        internal UIDocument(Document document) { Document = document; Selection = new Selection(); }
        public Document Document { get; private set; }
        public Selection Selection { get; private set; }

        /// <summary>The model's starting view, else null.</summary>
        public View ActiveView
        {
            get { return Document.GetElement(StartingViewSettings.GetStartingViewSettings(Document).ViewId) as View; }
        }
    }

    public class Selection
    {
        private List<ElementId> ids = new List<ElementId>();
        public void SetElementIds(ICollection<ElementId> elementIds) { ids = elementIds.ToList(); }
        public ICollection<ElementId> GetElementIds() { return ids.ToList(); }
    }
}
