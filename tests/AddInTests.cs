using System.IO;
using System.Linq;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

namespace CodeComply.Tests;

public class AddInTests : RevitSession
{
    [Fact]
    public void StartupAddsTheRibbonButtonsOfTheCommandsAndThePane()
    {
        var panel = Assert.Single(Controlled.RibbonTabs["CodeComply"]);
        Assert.Equal("Compliance", panel.Name);
        // The order matters: each text must match its position, with the line break it shows on
        // the ribbon.
        Assert.Equal(new[] { "Check\nModel", "Code\nPanel", "Export\nSnapshot", "Open\nWeb App" },
                     panel.Items.Select(b => b.Text));
        foreach (var button in panel.Items)
        {
            // Program.cs later loads this exact path with Assembly.LoadFrom and creates ClassName
            // from it.
            Assert.Equal(typeof(App).Assembly.Location, button.AssemblyName);
            Assert.True(typeof(IExternalCommand).IsAssignableFrom(typeof(App).Assembly.GetType(button.ClassName)),
                        button.ClassName);
        }
        // This throws if start-up did not register a pane under CheckPaneProvider.PaneId.
        UiApp.GetDockablePane(CheckPaneProvider.PaneId).Show();
    }

    [Fact]
    public void ExportSnapshotWritesTheSnapshotUnderTheTitleMadeSafe()
    {
        // The slash in the title cannot appear in a file name, so the path below expects it
        // replaced by an underscore. The JSON still keeps the title as given.
        UiApp.ActiveUIDocument = new UIDocument(new Document(Revit, "Block A/B"));
        string dir = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments),
                                  "CodeComply");
        string path = Path.Combine(dir, "Block A_B.model.json");
        string message = "";
        try
        {
            Assert.Equal(Result.Succeeded,
                         new ExportSnapshotCommand().Execute(new ExternalCommandData(UiApp), ref message, new ElementSet()));
            var snapshot = JsonDocument.Parse(File.ReadAllText(path)).RootElement;
            Assert.Equal("codecomply-snapshot/1", snapshot.GetProperty("schema").GetString());
            Assert.Equal("Block A/B", snapshot.GetProperty("project").GetProperty("name").GetString());
        }
        finally
        {
            // The file is deleted even when an assertion fails. The folder is removed only if
            // nothing else is left in it.
            File.Delete(path);
            if (!Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir);
        }
    }

    [Theory]
    [InlineData(typeof(ExportSnapshotCommand))]
    [InlineData(typeof(CheckModelCommand))]
    public void CommandsThatNeedAModelAreCancelledWithoutOne(System.Type command)
    {
        // With no active document, both commands must return Cancelled and set the message instead
        // of throwing.
        UiApp.ActiveUIDocument = null;
        string message = "";
        var result = ((IExternalCommand)System.Activator.CreateInstance(command))
            .Execute(new ExternalCommandData(UiApp), ref message, new ElementSet());
        Assert.Equal(Result.Cancelled, result);
        Assert.Equal("Open a model first.", message);
    }

    [Fact]
    public void PageSelectionIsAppliedAtTheIdlePassWithUnknownIdsSkipped()
    {
        var rooms = new FilteredElementCollector(Doc).OfClass(typeof(Autodesk.Revit.DB.Architecture.Room)).ToList();
        var selection = UiApp.ActiveUIDocument.Selection;

        // The middle id belongs to no element in Doc. Nothing is applied yet, as the next line
        // checks.
        App.RequestSelect(new[] { rooms[0].UniqueId, "from-another-model", rooms[1].UniqueId });
        Assert.Empty(selection.GetElementIds());
        UiApp.Idle();
        // Ids keep the order of the request, with the unknown one dropped.
        var expected = new[] { rooms[0].Id, rooms[1].Id };
        Assert.Equal(expected, selection.GetElementIds());
        Assert.Equal(expected, UiApp.ActiveUIDocument.ShownElementIds);

        // None resolved: the user's selection stays as it was.
        App.RequestSelect(new[] { "from-another-model" });
        // With nothing resolved, the earlier selection is still in place afterwards.
        UiApp.Idle();
        Assert.Equal(expected, selection.GetElementIds());
    }

    [Fact]
    public void SaveChecksOnlyProjectModelsAndOnlyWithAutocheck()
    {
        // A level elevation that JSON can't hold makes the export throw, which shows that the save reached it.
        Doc.Add(new Level { Name = "Broken", Elevation = double.NaN });
        // Without autocheck.txt this save must not throw, which shows that no export ran.
        Doc.Save();
        File.WriteAllText(ConfigFile("autocheck.txt"), "");
        Doc.IsFamilyDocument = true;
        // A family document is skipped even with autocheck.txt present.
        Doc.Save();
        Doc.IsFamilyDocument = false;
        // Now the export reaches the NaN elevation. ThrowsAny also accepts subclasses of
        // ArgumentException.
        Assert.ThrowsAny<System.ArgumentException>(() => Doc.Save());
    }

    [Fact]
    public void ServerConfigReadsServerTxtAndAutocheckTxt()
    {
        // Neither file is written yet, so both settings give their defaults.
        Assert.Equal(ServerConfig.DefaultServer, ServerConfig.Url);
        Assert.False(ServerConfig.AutoCheckOnSave);

        File.WriteAllText(ConfigFile("server.txt"), "  http://checker.test:9000//\n");
        // Surrounding spaces and trailing slashes are trimmed from the value.
        Assert.Equal("http://checker.test:9000", ServerConfig.Url);
        File.WriteAllText(ConfigFile("server.txt"), "checker.test:9000");
        // A value without a scheme falls back to the default rather than being used.
        Assert.Equal(ServerConfig.DefaultServer, ServerConfig.Url);

        File.WriteAllText(ConfigFile("autocheck.txt"), "");
        Assert.True(ServerConfig.AutoCheckOnSave);
    }
}
