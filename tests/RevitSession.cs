using System;
using System.IO;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

// The tests share the add-in's static state and the process's environment.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CodeComply.Tests;

/// <summary>Revit's part, on the stand-in: the add-in started and the sample model open, with the config and
/// data folders in a temporary folder of the test's own.</summary>
public abstract class RevitSession : IDisposable
{
    protected readonly string Temp = Directory.CreateDirectory(
        Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
    protected readonly Application Revit = new();
    protected readonly UIControlledApplication Controlled;
    protected readonly UIApplication UiApp;
    protected readonly Document Doc;

    protected RevitSession()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Temp, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Temp, "data"));
        Controlled = new UIControlledApplication(Revit);
        Assert.Equal(Result.Succeeded, new App().OnStartup(Controlled));
        Doc = SampleModel.Open(Revit);
        UiApp = new UIApplication(Controlled) { ActiveUIDocument = new UIDocument(Doc) };
    }

    /// <summary>A file in the add-in's config folder, which is created.</summary>
    protected static string ConfigFile(string name) =>
        Path.Combine(Directory.CreateDirectory(ServerConfig.ConfigDir).FullName, name);

    public void Dispose() => Directory.Delete(Temp, true);
}
