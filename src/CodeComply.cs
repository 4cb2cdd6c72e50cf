using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Microsoft.Web.WebView2.Wpf;

namespace CodeComply;

/// <summary>
/// CodeComply for Revit.
///
/// The add-in is a thin shell around the checking engine:
///   * a ribbon tab "CodeComply" with Check / Panel / Export / Web App buttons,
///   * a docked panel (WebView2) that loads the engine's web app,
///   * snapshot export, POSTed to the engine's /api/models.
///
/// Element selection is the one piece that needs the Revit API: the embedded web
/// app posts `codecomply:select` (a list of element UniqueIds) over the WebView2
/// bridge; this side resolves them, selects them and zooms the view.
/// </summary>
public sealed class App : IExternalApplication
{
    // ------------------------------------------------------------------ startup

    public Result OnStartup(UIControlledApplication application)
    {
        // ----- ribbon tab "CodeComply" -----
        application.CreateRibbonTab("CodeComply");
        var panel = application.CreateRibbonPanel("CodeComply", "Compliance");
        var asmPath = Assembly.GetExecutingAssembly().Location;

        panel.AddItem(new PushButtonData("CodeComplyCheck", "Check\nModel", asmPath,
                "CodeComply.CheckModelCommand")
        {
            ToolTip = "Snapshot the open model, run the compliance check on the engine "
                    + "(local machine by default), and show results in the CodeComply panel.",
        });
        panel.AddItem(new PushButtonData("CodeComplyPanel", "Code\nPanel", asmPath,
                "CodeComply.ShowPanelCommand")
        {
            ToolTip = "Show the docked CodeComply panel: code library, rule verdicts, and "
                    + "per-element findings. Clicking a finding selects it in the model.",
        });
        panel.AddItem(new PushButtonData("CodeComplyExport", "Export\nSnapshot", asmPath,
                "CodeComply.ExportSnapshotCommand")
        {
            ToolTip = "Write the model.json snapshot to Documents\\CodeComply without running "
                    + "a check (for support / manual upload).",
        });
        panel.AddItem(new PushButtonData("CodeComplyWebApp", "Open\nWeb App", asmPath,
                "CodeComply.OpenWebAppCommand")
        {
            ToolTip = "Open the CodeComply web app of the engine in the browser (for uploading a "
                    + "snapshot by hand).",
        });

        // ----- dockable panel (hosts the web app) -----
        application.RegisterDockablePane(CheckPaneProvider.PaneId, "CodeComply",
                                         new CheckPaneProvider());

        // ----- external event for cross-thread element selection -----
        _selectHandler = new SelectElementsHandler();
        _selectEvent = ExternalEvent.Create(_selectHandler);

        // ----- optional: auto-check when the model is saved -----
        application.ControlledApplication.DocumentSaved += (_, e) =>
        {
            // Family documents are skipped; only project models are checked on save.
            // AutoCheckOnSave hits the file system on every save.
            if (ServerConfig.AutoCheckOnSave
                && e.Document is { IsFamilyDocument: false })
            {
                // Runs synchronously up to the export, so a save with auto-check enabled waits for
                // the snapshot to be built.
                CheckRunner.Run(e.Document);
            }
        };
        return Result.Succeeded;
    }

    public Result OnShutdown(UIControlledApplication application) => Result.Succeeded;

    // -------- element selection (called from the dockable pane's WebView2) --------
    private static ExternalEvent? _selectEvent;
    private static SelectElementsHandler? _selectHandler;

    /// <summary>Queue element UniqueIds, then raise the external event. The handler
    /// resolves + selects on Revit's API thread; the pane is unaffected.</summary>
    public static void RequestSelect(IEnumerable<string> uniqueIds)
    {
        // Queue before Raise so the handler always sees the ids it was raised for; both are null
        // until OnStartup has run, in which case the request is dropped.
        _selectHandler?.Queue(uniqueIds);
        _selectEvent?.Raise();
    }

    public static void ShowBalloon(string title, string message)
    {
        // MessageBox needs to be posted to the WPF dispatcher.
        CheckPaneView.Instance.Dispatcher.Invoke(() =>
            MessageBox.Show(message, title, MessageBoxButton.OK,
                            MessageBoxImage.Warning));
    }
}

// =============================================================================
// CHECK PIPELINE: export snapshot -> wait for the engine -> upload -> notify the pane.
// =============================================================================

public static class CheckRunner
{
    /// <summary>
    /// Two minutes covers the upload and the check request; the status polls below share this
    /// client.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(2) };

    /// <summary>Fire-and-forget: exports the snapshot now (Revit main thread), then
    /// uploads + rechecks on a background thread so Revit stays responsive.</summary>
    public static void Run(Document doc)
    {
        // Export touches the Revit API and so must run on the calling (main) thread before the
        // background task starts; only the finished string crosses threads.
        string json = SnapshotExporter.Export(doc);    // Revit API - main thread
        // The URL is read once here so the upload and the failure message name the same server
        // even if server.txt changes meanwhile.
        string server = ServerConfig.Url;
        _ = Task.Run(() => UploadAndCheck(server, json));
    }

    private static async Task UploadAndCheck(string server, string json)
    {
        try
        {
            // The engine is started on first use if it isn't already running.
            if (!await EngineLauncher.EnsureRunning())
                throw new InvalidOperationException("the checking engine is not reachable");

            using var form = new MultipartFormDataContent();
            var file = new StringContent(json);
            file.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            // The form field name and file name are what the engine expects; the content is the
            // JSON snapshot.
            form.Add(file, "ifc", "model.json");   // server's field is named "ifc"

            var post = await Http.PostAsync($"{server}/api/models", form);
            post.EnsureSuccessStatusCode();
            string body = await post.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(body);
            string modelId = doc.RootElement.GetProperty("modelId").GetString()
                ?? throw new InvalidOperationException("engine returned no modelId");

            // The pane gets the id before the plan is ready, so the web app can show progress
            // while this loop waits.
            CheckPaneView.Instance.PostModelId(modelId);

            // Poll plan reconstruction, then check.
            for (int i = 0; i < 90; i++)       // <= ~3 min
            {
                body = await (await Http.GetAsync($"{server}/api/models/{modelId}/status"))
                    .Content.ReadAsStringAsync();
                using var st = JsonDocument.Parse(body);
                // A missing "plan" property throws and is reported through the catch below; a null
                // value is treated as not ready yet.
                var plan = st.RootElement.GetProperty("plan").GetString() ?? "";
                if (plan == "ready") break;
                if (plan == "error")
                    throw new InvalidOperationException("engine failed to build the floor plan");
                if (i == 89)
                    throw new TimeoutException("engine did not finish the floor plan within ~3 min");
                await Task.Delay(2000);
            }

            var run = await Http.PostAsync($"{server}/api/models/{modelId}/check", null);
            run.EnsureSuccessStatusCode();
        }
        catch (Exception ex)
        {
            // Runs on a background thread; ShowBalloon marshals to the pane's dispatcher, so the
            // pane instance is created if it was not already.
            App.ShowBalloon("CodeComply check failed",
                ex.Message + "\nIs the engine running at " + server + "? "
              + "(engine.bat, or set server.txt)");
        }
    }
}

// =============================================================================
// COMMANDS
// =============================================================================

[Transaction(TransactionMode.Manual)]
public sealed class CheckModelCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var doc = commandData.Application.ActiveUIDocument?.Document;
        if (doc == null) { message = "Open a model first."; return Result.Cancelled; }
        // surface the panel so the user sees progress
        commandData.Application.GetDockablePane(CheckPaneProvider.PaneId).Show();
        try { CheckRunner.Run(doc); return Result.Succeeded; }
        catch (Exception ex) { message = ex.Message; return Result.Failed; }
    }
}

[Transaction(TransactionMode.Manual)]
public sealed class ShowPanelCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        commandData.Application.GetDockablePane(CheckPaneProvider.PaneId).Show();
        return Result.Succeeded;
    }
}

[Transaction(TransactionMode.Manual)]
public sealed class ExportSnapshotCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var doc = commandData.Application.ActiveUIDocument?.Document;
        if (doc == null) { message = "Open a model first."; return Result.Cancelled; }
        try
        {
            string json = SnapshotExporter.Export(doc);
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                                      "CodeComply");
            Directory.CreateDirectory(dir);
            // Every character invalid in a file name becomes "_" so the document title can be used
            // as the file name, e.g. "a:b" gives "a_b".
            string safe = string.Join("_", doc.Title.Split(Path.GetInvalidFileNameChars()));
            string path = Path.Combine(dir, safe + ".model.json");
            // Overwrites any earlier snapshot of a document with the same title.
            File.WriteAllText(path, json);
            new TaskDialog("CodeComply")
            {
                MainInstruction = "Snapshot exported",
                MainContent = "Saved to:\n" + path + "\n\nUpload it in the CodeComply web app "
                            + "(Open Web App button) to run the compliance check.",
            }.Show();
            return Result.Succeeded;
        }
        catch (Exception ex) { message = ex.Message; return Result.Failed; }
    }
}

[Transaction(TransactionMode.Manual)]
public sealed class OpenWebAppCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        Process.Start(new ProcessStartInfo($"{ServerConfig.Url}/") { UseShellExecute = true });
        return Result.Succeeded;
    }
}

// =============================================================================
// ENGINE LAUNCHER - the checking engine lives in the user's local app folder and
// is started on demand: the dockable pane / "Check Model" shells out to
// python.exe + uvicorn (the default is to check on the user's own machine).
//
// Only an explicit server.txt pointing elsewhere is used as-is; the default -
// the local engine - is launched.
// =============================================================================

public static class EngineLauncher
{
    /// <summary>
    /// Short timeout so a health probe against a dead port fails fast inside the EnsureRunning poll
    /// loop.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(2) };
    private static readonly object Lock = new();
    private static Process? _engine;

    /// <summary>Install folder of the engine: python\ holds the bundled python.exe; the
    /// engine's pipeline package sits at the top level.</summary>
    public static string EngineDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "CodeComply", "engine");

    public static async Task<bool> IsUp()
    {
        try { return (await Http.GetAsync($"{ServerConfig.Url}/api/health")).IsSuccessStatusCode; }
        catch { return false; }
    }

    /// <summary>If the engine is already serving, returns immediately; otherwise starts
    /// the bundled python + uvicorn and waits (up to <paramref name="timeout"/>) for
    /// /api/health. Only launches when the configured server is the local engine - a
    /// remote server (server.txt) that's unreachable is never started locally.</summary>
    public static async Task<bool> EnsureRunning(TimeSpan? timeout = null)
    {
        if (await IsUp()) return true;
        string url = ServerConfig.Url;
        if (!url.Contains("localhost") && !url.Contains("127.0.0.1"))
            return false;                       // a remote server - don't spawn

        string py = Path.Combine(EngineDir, "python", "python.exe");
        if (!File.Exists(py))                   // engine not installed
            return false;

        // The lock keeps two callers (the pane's Navigate and a check) from each spawning a python
        // process; a process that has exited is replaced, a live one is reused.
        lock (Lock)
            if (_engine is null || _engine.HasExited)
                _engine = Process.Start(new ProcessStartInfo
                {
                    FileName         = py,
                    Arguments        = $"-m uvicorn pipeline.server:app --port {new Uri(url).Port}",
                    WorkingDirectory = EngineDir,
                    UseShellExecute  = false,
                    CreateNoWindow   = true,
                });

        // Default wait is 30 s, polled every 500 ms, each probe itself capped by the 2 s client
        // timeout, so roughly 15 to 60 probes.
        var deadline = DateTime.UtcNow + (timeout ?? TimeSpan.FromSeconds(30));
        while (DateTime.UtcNow < deadline)
        {
            if (await IsUp()) return true;
            await Task.Delay(500);
        }
        return false;
    }
}

// =============================================================================
// SERVER CONFIG
// =============================================================================

public static class ServerConfig
{
    public const string DefaultServer = "http://localhost:8123";

    public static string ConfigDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CodeComply");

    /// <summary>Engine origin. server.txt (one line, e.g. http://yourserver:8123), else the
    /// local engine.</summary>
    public static string Url
    {
        get
        {
            try
            {
                var f = Path.Combine(ConfigDir, "server.txt");
                if (File.Exists(f))
                {
                    // Only the first non-http check guards the value: the text is trimmed and
                    // trailing slashes removed so paths like "/api/models" can be appended
                    // directly.
                    var v = File.ReadAllText(f).Trim().TrimEnd('/');
                    // Anything not starting with "http" falls back to the local default rather
                    // than failing.
                    if (v.StartsWith("http")) return v;
                }
            }
            catch { /* ignored */ }
            return DefaultServer;
        }
    }

    /// <summary>autocheck.txt present -> re-run on DocumentSaved (off by default:
    /// a Revit save shouldn't surprise the user with a server round-trip).</summary>
    public static bool AutoCheckOnSave => File.Exists(Path.Combine(ConfigDir, "autocheck.txt"));
}

// =============================================================================
// DOCKABLE PANEL
// =============================================================================

public sealed class CheckPaneProvider : IDockablePaneProvider
{
    /// <summary>
    /// The id must stay constant: Revit remembers pane layout by it, and ShowPanel looks the pane
    /// up with it.
    /// </summary>
    public static readonly DockablePaneId PaneId =
        new(new Guid("6e6b9f2c-41d7-4c8a-b6a3-1f8d5f0c2b17"));

    public void SetupDockablePane(DockablePaneProviderData data)
    {
        // The same singleton view is handed to Revit, so there is only one WebView2 for the whole
        // session.
        data.FrameworkElement = CheckPaneView.Instance;
        data.InitialState = new DockablePaneState
        {
            DockPosition = DockPosition.Tabbed,
            TabBehind = Autodesk.Revit.UI.DockablePanes.BuiltInDockablePanes.ProjectBrowser,
        };
    }
}

/// <summary>The dockable pane content: a WPF UserControl that hosts WebView2 and
/// loads <c>ServerConfig.Url/</c> - the engine's web app.</summary>
public sealed class CheckPaneView : UserControl
{
    public static CheckPaneView Instance { get; } = new();
    private readonly WebView2 _web = new();
    private bool _navigated;
    private int _retries;

    private CheckPaneView()
    {
        // Keep the WebView2 user-data folder out of the (read-only) Revit install.
        _web.CreationProperties = new CoreWebView2CreationProperties
        {
            UserDataFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "CodeComply", "WebView2"),
        };
        _web.CoreWebView2InitializationCompleted += (_, e) =>
        {
            // If WebView2 failed to initialise, no bridge is attached and selection messages are
            // never received.
            if (!e.IsSuccess) return;
            _web.CoreWebView2.WebMessageReceived += (_, msg) => OnPageMessage(msg.WebMessageAsJson);
        };
        // If the engine wasn't up when the pane first loaded, the navigation fails
        // with "connection refused". Retry a limited number of times.
        _web.NavigationCompleted += async (_, e) =>
        {
            // Retries at most 12 times, 2.5 s apart, about 30 s in total, matching EnsureRunning's
            // default wait. The counter is never reset, so later failures are not retried.
            if (e.IsSuccess || _retries >= 12) return;
            _retries++;
            await Task.Delay(2500);
            // The await may resume off the UI thread, so the reload is marshalled back through the
            // dispatcher.
            Dispatcher.Invoke(() => _web.Reload());
        };
        Content = _web;
        // Navigation waits until the pane is actually shown so the engine is not started just by
        // registering the pane.
        Loaded += (_, _) => Navigate();
    }

    private void Navigate()
    {
        // Guards against re-navigating on every Loaded event, which fires each time the pane is
        // re-docked or shown.
        if (_navigated) return;
        _navigated = true;
        // Not awaited: the page load proceeds immediately and relies on the NavigationCompleted
        // retries if the engine is still starting.
        _ = EngineLauncher.EnsureRunning();   // start the local engine if it isn't already
        _web.Source = new Uri($"{ServerConfig.Url}/");
    }

    /// <summary>After a check is queued by <see cref="CheckRunner"/>, hand the model id
    /// to the embedded app.</summary>
    public void PostModelId(string modelId) => Dispatcher.Invoke(() =>
    {
        // A check may finish before the pane was ever shown, so this makes sure the page has been
        // requested first.
        Navigate();
        // CoreWebView2 is null until initialisation finishes; in that case the model id is
        // dropped.
        _web.CoreWebView2?.PostWebMessageAsJson(
            JsonSerializer.Serialize(new { type = "codecomply:model", modelId }));
    });

    private static void OnPageMessage(string json)
    {
        // The web app posts "codecomply:select" messages with element UniqueIds;
        // they are handed to the external event so Revit's API thread does the selection.
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // Any other message type is ignored; a missing "type" or "ids" property throws and is
            // swallowed below.
            if (root.GetProperty("type").GetString() != "codecomply:select") return;
            // Null or empty ids are dropped; a non-string array item throws and discards the whole
            // message.
            var ids = root.GetProperty("ids").EnumerateArray()
                          .Select(x => x.GetString())
                          .Where(s => !string.IsNullOrEmpty(s))
                          .Cast<string>()
                          .ToList();
            if (ids.Count > 0) App.RequestSelect(ids);
        }
        catch { /* malformed page message - ignore */ }
    }
}

// =============================================================================
// EXTERNAL-EVENT SELECTION HANDLER
//
// The dockable pane (Revit API world is single-threaded by design) raises this;
// Execute runs on Revit's API thread with a real Document in scope, where we can
// resolve UniqueIds -> Element.Id, set the selection, and ShowElements().
// =============================================================================

public sealed class SelectElementsHandler : IExternalEventHandler
{
    private readonly object _lock = new();
    private List<string> _pending = new();

    public void Queue(IEnumerable<string> uniqueIds)
    {
        // Replaces rather than appends: if the page posts several selections before Revit runs the
        // event, only the latest one is applied.
        lock (_lock) _pending = uniqueIds.ToList();
    }

    public void Execute(UIApplication app)
    {
        List<string> ids;
        // Swap under the lock so a Queue call that arrives while this runs lands in a fresh list
        // and is picked up by the next Raise, not lost or mutated mid-enumeration.
        lock (_lock) { ids = _pending; _pending = new List<string>(); }

        var uidoc = app.ActiveUIDocument;
        if (uidoc == null || ids.Count == 0) return;

        // UniqueIds not found in the active document, for example from another model, resolve to
        // null and are skipped.
        var elementIds = ids
            .Select(uid => uidoc.Document.GetElement(uid))   // resolves a UniqueId -> Element
            .Where(e => e != null)
            .Select(e => e.Id)
            .ToList();
        // Setting an empty selection would clear the user's current one, so nothing is changed
        // when no id matched.
        if (elementIds.Count == 0) return;

        uidoc.Selection.SetElementIds(elementIds);
        uidoc.ShowElements(elementIds);             // zoom = uidoc.ShowElements
    }

    public string GetName() => "CodeComply element selection";
}
