// Stand-in for Revit's UI API (RevitAPIUI.dll): Revit is the host program and can't be had here. It holds
// only what the add-in calls, plus the least a host needs to drive the add-in; it touches no WPF type.
using System;
using System.Collections.Generic;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public interface IDockablePaneProvider
    {
        void SetupDockablePane(DockablePaneProviderData data);
    }

    /// <summary>What Revit hands an add-in at start-up.</summary>
    public class UIControlledApplication
    {
        internal readonly Dictionary<Guid, DockablePane> Panes = new();

        public UIControlledApplication(Application application) => ControlledApplication = application;

        public Application ControlledApplication { get; }
        /// <summary>Host side: the ribbon's tabs and their panels.</summary>
        public Dictionary<string, List<RibbonPanel>> RibbonTabs { get; } = new();

        public void CreateRibbonTab(string tabName) => RibbonTabs.Add(tabName, new List<RibbonPanel>());

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            var panel = new RibbonPanel(panelName);
            RibbonTabs[tabName].Add(panel);
            return panel;
        }

        /// <summary>The provider is not asked for its WPF content, which runs only inside Revit.</summary>
        public void RegisterDockablePane(DockablePaneId id, string title, IDockablePaneProvider provider) =>
            Panes.Add(id.Guid, new DockablePane(title));
    }

    public class UIApplication
    {
        private readonly UIControlledApplication _controlled;
        public UIApplication(UIControlledApplication controlled) => _controlled = controlled;

        public UIDocument ActiveUIDocument { get; set; }

        public DockablePane GetDockablePane(DockablePaneId id) =>
            _controlled.Panes.TryGetValue(id.Guid, out var pane)
                ? pane : throw new InvalidOperationException("No dockable pane is registered with that id.");

        /// <summary>Host side: Revit's idle pass, which runs the external events raised since the last one.</summary>
        public void Idle() => ExternalEvent.RunRaised(this);
    }

    public class UIDocument
    {
        public UIDocument(Document document) => Document = document;

        public Document Document { get; }
        public Selection.Selection Selection { get; } = new();
        /// <summary>Host side: the elements that the view was last zoomed to.</summary>
        public ICollection<ElementId> ShownElementIds { get; private set; } = new List<ElementId>();

        public void ShowElements(ICollection<ElementId> elementIds) => ShownElementIds = elementIds;
    }

    public class ExternalCommandData
    {
        public ExternalCommandData(UIApplication application) => Application = application;
        public UIApplication Application { get; }
    }

    public class ExternalEvent
    {
        private static readonly List<ExternalEvent> Raised = new();
        private readonly IExternalEventHandler _handler;

        private ExternalEvent(IExternalEventHandler handler) => _handler = handler;

        public static ExternalEvent Create(IExternalEventHandler handler) => new(handler);

        /// <summary>A raised event runs once at the next idle pass, however often it was raised.</summary>
        public void Raise()
        {
            lock (Raised)
                if (!Raised.Contains(this)) Raised.Add(this);
        }

        internal static void RunRaised(UIApplication app)
        {
            ExternalEvent[] due;
            lock (Raised)
            {
                due = Raised.ToArray();
                Raised.Clear();
            }
            foreach (var e in due) e._handler.Execute(app);
        }
    }

    public class RibbonPanel
    {
        internal RibbonPanel(string name) => Name = name;

        public string Name { get; }
        /// <summary>Host side: the panel's buttons in the order they were added.</summary>
        public List<PushButtonData> Items { get; } = new();

        public void AddItem(PushButtonData item) => Items.Add(item);
    }

    public class PushButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className)
        {
            Text = text;
            AssemblyName = assemblyName;
            ClassName = className;
        }

        public string Text { get; }
        public string AssemblyName { get; }
        public string ClassName { get; }
        public string ToolTip { get; set; }
    }

    /// <summary>Prints what Revit would show.</summary>
    public class TaskDialog
    {
        private readonly string _title;
        public TaskDialog(string title) => _title = title;

        public string MainInstruction { get; set; }
        public string MainContent { get; set; }

        public void Show() => Console.WriteLine($"[{_title}] {MainInstruction}\n{MainContent}");
    }

    public class DockablePaneId
    {
        public DockablePaneId(Guid guid) => Guid = guid;
        public Guid Guid { get; }
    }

    /// <summary>Prints what Revit would show.</summary>
    public class DockablePane
    {
        private readonly string _title;
        internal DockablePane(string title) => _title = title;

        public void Show() => Console.WriteLine($"[pane] {_title} shown");
    }

    public enum DockPosition { Tabbed }

    public class DockablePaneState
    {
        public DockPosition DockPosition { get; set; }
        public DockablePaneId TabBehind { get; set; }
    }

    public class DockablePaneProviderData
    {
        public System.Windows.FrameworkElement FrameworkElement { get; set; }
        public DockablePaneState InitialState { get; set; }
    }
}

namespace Autodesk.Revit.UI.DockablePanes
{
    public static class BuiltInDockablePanes
    {
        public static DockablePaneId ProjectBrowser { get; } = new(new Guid("4362a020-6f0b-4090-8c87-693d97726367"));
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public class Selection
    {
        private ICollection<ElementId> _ids = new List<ElementId>();

        public ICollection<ElementId> GetElementIds() => _ids;
        public void SetElementIds(ICollection<ElementId> elementIds) => _ids = elementIds;
    }
}
