/*
 * Checks the JSON that SnapshotExporter.Export writes for the session's open model. Each test
 * exports, parses the text and picks elements by their category string, then compares levels,
 * geometry, room links and parameters. Expected lengths are the model's feet times 0.3048, so any
 * change in the exporter's units or rounding shows up here first.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Autodesk.Revit.DB;
using Xunit;

namespace CodeComply.Tests;

/// <summary>The snapshot of the sample model (lengths in feet there, metres here).</summary>
public class SnapshotTests : RevitSession
{
    /// <summary>
    /// Exports at the moment of the call, so elements a test adds to Doc beforehand are in the
    /// result.
    /// </summary>
    private JsonElement Export() => JsonDocument.Parse(SnapshotExporter.Export(Doc)).RootElement;

    /// <summary>
    /// Keeps the array's order, which the tests rely on when they index with [0] and [1].
    /// </summary>
    private static JsonElement[] Elements(JsonElement snapshot, string category) => snapshot.GetProperty("elements")
        .EnumerateArray().Where(e => e.GetProperty("category").GetString() == category).ToArray();

    /// <summary>Numbers compared as numbers: .NET Framework writes doubles with all their digits.</summary>
    private static T Read<T>(JsonElement element, string property) =>
        JsonSerializer.Deserialize<T>(element.GetProperty(property).GetRawText())!;

    [Fact]
    public void LevelsRoomsWallsAndBoxesAreInMetres()
    {
        var snapshot = Export();
        Assert.Equal(new[] { "Level 1", "Level 2" },
                     snapshot.GetProperty("levels").EnumerateArray().Select(l => l.GetProperty("name").GetString()));
        // 10 ft × 0.3048 = 3.048; index 1 relies on the levels coming out in the order asserted
        // just above.
        Assert.Equal(3.048, snapshot.GetProperty("levels")[1].GetProperty("elevation").GetDouble());

        var living = Elements(snapshot, "Rooms")[0];
        Assert.Equal("Living", living.GetProperty("name").GetString());
        // 20 ft = 6.096 m; the points are compared as a whole, so both their order and their
        // starting corner matter.
        Assert.Equal(new[] { new[] { 0d, 0 }, new[] { 6.096, 0 }, new[] { 6.096, 6.096 }, new[] { 0, 6.096 } },
                     Read<double[][]>(living, "boundary"));
        // One hole running from 8 ft to 12 ft on each axis, which is 2.4384 to 3.6576 m.
        Assert.Equal(new[] { new[] { new[] { 2.4384, 2.4384 }, new[] { 2.4384, 3.6576 }, new[] { 3.6576, 3.6576 }, new[] { 3.6576, 2.4384 } } },
                     Read<double[][][]>(living, "holes"));
        // 400 sq ft less the 16 sq ft hole is 384 sq ft; × 0.09290304 = 35.67476736, so an exact
        // match needs the exporter to round to four places.
        Assert.Equal(35.6748, living.GetProperty("params").GetProperty("Area").GetDouble());
        Assert.Equal(snapshot.GetProperty("levels")[0].GetProperty("id").GetString(),
                     living.GetProperty("level").GetString());

        // The wall along +X, 0.5 ft wide: 0.0762 m either side of its location line.
        Assert.Equal(new[] { new[] { 0d, 0.0762 }, new[] { 9.144, 0.0762 }, new[] { 9.144, -0.0762 }, new[] { 0, -0.0762 } },
                     Read<double[][]>(Elements(snapshot, "Walls")[0], "footprint"));
        // Two corners, min then max, each as x, y, z: the floor reaches 1 ft (0.3048 m) below
        // zero.
        Assert.Equal(new[] { new[] { 0d, 0, -0.3048 }, new[] { 9.144, 6.096, 0 } },
                     Read<double[][]>(Elements(snapshot, "Floors")[0], "bbox"));
    }

    [Fact]
    public void DoorsGetTheirFromAndToRoomsAndWindowsTheirRoom()
    {
        var snapshot = Export();
        var rooms = Elements(snapshot, "Rooms").Select(r => r.GetProperty("id").GetString()).ToArray();
        // Assert.Single fails if the sample ever holds a second door.
        var door = Assert.Single(Elements(snapshot, "Doors"));
        Assert.Equal(new Dictionary<string, string?> { ["from"] = rooms[0], ["to"] = rooms[1] },
                     Read<Dictionary<string, string?>>(door, "rooms"));
        // A door carries only the from/to map and a window only its single room; each must lack
        // the other's key.
        Assert.False(door.TryGetProperty("room", out _));
        var window = Assert.Single(Elements(snapshot, "Windows"));
        Assert.Equal(rooms[1], window.GetProperty("room").GetString());
        Assert.False(window.TryGetProperty("rooms", out _));
    }

    [Fact]
    public void ParametersAreConvertedBySpecTypeWithInstanceOverType()
    {
        // Raw values are in Revit's internal units: square feet, cubic feet, radians and rise over
        // run.
        Doc.Add(new Element
        {
            Name = "C1", Category = new Category(BuiltInCategory.OST_Columns),
            Parameters =
            {
                new Parameter("Area", SpecTypeId.Area, 10.0), new Parameter("Volume", SpecTypeId.Volume, 10.0),
                new Parameter("Angle", SpecTypeId.Angle, System.Math.PI / 2), new Parameter("Slope", SpecTypeId.Slope, 1.0),
                new Parameter("Factor", SpecTypeId.Number, 2.5), new Parameter("Load Bearing", SpecTypeId.Boolean.YesNo, 1),
                new Parameter("Comments", ""), new Parameter("Mark", null),
            },
        });
        Doc.Add(new Element { Name = "No category" });
        var snapshot = Export();

        var column = Assert.Single(Elements(snapshot, "Columns")).GetProperty("params");
        string[] numbers = { "Area", "Volume", "Angle", "Slope", "Factor" };
        // The empty and null text parameters are left out, and the rest keep their order.
        Assert.Equal(numbers.Append("Load Bearing"), column.EnumerateObject().Select(p => p.Name));
        // 10 sq ft → 0.929, 10 cu ft → 0.2832 (0.28317 rounded), π/2 rad → 90°, a slope of 1 →
        // 45°, and a plain number is unchanged.
        Assert.Equal(new[] { 0.929, 0.2832, 90, 45, 2.5 }, numbers.Select(n => column.GetProperty(n).GetDouble()));
        Assert.True(column.GetProperty("Load Bearing").GetBoolean());
        var door = Elements(snapshot, "Doors")[0].GetProperty("params");
        // 7 ft → 2.1336 m.
        Assert.Equal(2.1336, door.GetProperty("Height").GetDouble());
        // Leaves comes out as text, not as a number.
        Assert.Equal("1", door.GetProperty("Leaves").GetString());
        // Only the partition (the last wall) sets Structural on the instance, over its type's No.
        Assert.Equal(new[] { false, false, false, false, true }, Elements(snapshot, "Walls")
            .Select(w => w.GetProperty("params").GetProperty("Structural").GetBoolean()));
        // The sample's 2 rooms, 5 walls, door, window and floor (not its types) and the column, not the element
        // without a category.
        Assert.Equal(11, snapshot.GetProperty("elements").GetArrayLength());
    }
}
