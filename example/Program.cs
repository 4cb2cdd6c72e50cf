// Plays Revit's part on the Revit stand-in (stubs/RevitAPI): loads the add-in from the manifest beside it,
// opens the sample model, and presses the ribbon buttons whose text the arguments give ("save" saves the
// model). After each, Revit's idle pass runs the external events that were raised.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

string here = AppDomain.CurrentDomain.BaseDirectory;
var addIn = XDocument.Load(Directory.GetFiles(here, "*.addin").Single()).Root.Element("AddIn");
var application = (IExternalApplication)Assembly.LoadFrom(Path.Combine(here, addIn.Element("Assembly").Value))
    .CreateInstance(addIn.Element("FullClassName").Value);
var revit = new Application();
var ui = new UIControlledApplication(revit);
Console.WriteLine($"OnStartup: {application.OnStartup(ui)}");
foreach (var tab in ui.RibbonTabs)
    foreach (var panel in tab.Value)
        Console.WriteLine($"{tab.Key} > {panel.Name}: {string.Join(" | ", panel.Items.Select(Label))}");
var buttons = ui.RibbonTabs.Values.SelectMany(panels => panels).SelectMany(panel => panel.Items).ToList();

var doc = SampleModel.Open(revit);
var uiapp = new UIApplication(ui) { ActiveUIDocument = new UIDocument(doc) };
Console.WriteLine($"Opened {doc.Title}");
foreach (string arg in args)
{
    var button = buttons.FirstOrDefault(b => Label(b) == arg);
    if (arg == "save")
    {
        doc.Save();
        Console.WriteLine($"Saved {doc.Title}");
    }
    else if (button == null) Console.WriteLine($"{arg}: no such button");
    else
    {
        string message = "";
        try
        {
            var command = (IExternalCommand)Assembly.LoadFrom(button.AssemblyName).CreateInstance(button.ClassName);
            var result = command.Execute(new ExternalCommandData(uiapp), ref message, new ElementSet());
            Console.WriteLine($"{arg}: {result} {message}");
        }
        catch (Exception ex) { Console.WriteLine($"{arg}: {ex.GetType().Name}: {ex.Message}"); }
    }
    uiapp.Idle();
}

static string Label(PushButtonData button) => button.Text.Replace('\n', ' ');
