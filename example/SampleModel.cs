/*
 * Builds the house that the example opens and the tests export. Open adds two levels, then on
 * Level 1 the two rooms with their boundary loops, the walls around and between them with their
 * shared type, a door between the rooms, a window in the kitchen and a floor slab, and returns the
 * document. Each element goes through Document.Add, so ids follow the order of the calls here.
 * AddRoom, AddWall and P only shorten those steps.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

/// <summary>The small model that the example opens and the tests export, built with the Revit stand-in.
/// Lengths are in feet, Revit's internal unit.</summary>
public static class SampleModel
{
    public static Document Open(Application revit)
    {
        var doc = new Document(revit, "Sample House");
        // Level 2 is added first, so it gets id 1 and Level 1 gets id 2.
        doc.Add(new Level { Name = "Level 2", Elevation = 10 });
        var ground = doc.Add(new Level { Name = "Level 1", Elevation = 0 });

        // The corners run counter-clockwise. Area takes the absolute value of each loop, so the
        // direction does not change the area.
        var living = AddRoom(doc, ground, "1", "Living", P(0, 0), P(20, 0), P(20, 20), P(0, 20));
        // As the second loop this counts as a hole. Living's area is 20×20 − 4×4 = 384 sq ft. Its
        // perimeter counts both loops: 80 + 16 = 96 ft.
        living.AddBoundaryLoop(P(8, 8), P(8, 12), P(12, 12), P(12, 8));   // a shaft: the hole
        // Kitchen shares Living's side at x = 20 and covers 10×20 = 200 sq ft.
        var kitchen = AddRoom(doc, ground, "2", "Kitchen", P(20, 0), P(30, 0), P(30, 20), P(20, 20));

        var wallType = doc.Add(new ElementType
        {
            Name = "Generic 6\"", FamilyName = "Basic Wall", Category = new Category(BuiltInCategory.OST_Walls),
            Parameters = { new Parameter("Structural", SpecTypeId.Boolean.YesNo, 0) },
        });
        XYZ[] corners = { P(0, 0), P(30, 0), P(30, 20), P(0, 20) };
        // (i + 1) % 4 wraps the last wall from (0,20) back to (0,0), which closes the 30×20
        // outline.
        for (int i = 0; i < 4; i++) AddWall(doc, ground, wallType, corners[i], corners[(i + 1) % 4]);
        // This partition carries its own Structural = 1, while its type says 0.
        AddWall(doc, ground, wallType, P(20, 0), P(20, 20))
            .Parameters.Add(new Parameter("Structural", SpecTypeId.Boolean.YesNo, 1));

        var doorType = doc.Add(new ElementType
        {
            Name = "36\" x 84\"", FamilyName = "Single-Flush", Category = new Category(BuiltInCategory.OST_Doors),
            Parameters = { new Parameter("Height", SpecTypeId.Length, 7.0), new Parameter("Leaves", SpecTypeId.Int.Integer, 1) },
        });
        // It has no single Room of its own. It joins Living to Kitchen through FromRoom and
        // ToRoom.
        doc.Add(new FamilyInstance
        {
            Name = "36\" x 84\"", Category = new Category(BuiltInCategory.OST_Doors), TypeId = doorType.Id,
            LevelId = ground.Id, FromRoom = living, ToRoom = kitchen,
        });
        doc.Add(new FamilyInstance
        {
            Name = "Fixed", Category = new Category(BuiltInCategory.OST_Windows), LevelId = ground.Id, Room = kitchen,
            Parameters = { new Parameter("Sill Height", SpecTypeId.Length, 3.0) },
        });
        // The slab has no type or location, only a box 1 ft thick lying just below Level 1's
        // elevation of 0.
        doc.Add(new Element
        {
            Name = "Slab 1'", Category = new Category(BuiltInCategory.OST_Floors), LevelId = ground.Id,
            BoundingBox = new BoundingBoxXYZ { Min = new XYZ(0, 0, -1), Max = new XYZ(30, 20, 0) },
        });
        return doc;
    }

    private static Room AddRoom(Document doc, Level level, string number, string name, params XYZ[] corners)
    {
        // The element's Name stays "Room". The name a user sees, e.g. "Living", is held in the
        // ROOM_NAME parameter.
        var room = doc.Add(new Room
        {
            Name = "Room", Number = number, UnboundedHeight = 10, LevelId = level.Id,
            Category = new Category(BuiltInCategory.OST_Rooms),
            Parameters = { new Parameter("Name", name) { BuiltInParameter = BuiltInParameter.ROOM_NAME } },
        });
        room.AddBoundaryLoop(corners);
        return room;
    }

    private static Wall AddWall(Document doc, Level level, ElementType type, XYZ start, XYZ end) => doc.Add(new Wall
    {
        Name = type.Name, Category = new Category(BuiltInCategory.OST_Walls), TypeId = type.Id, LevelId = level.Id,
        Width = 0.5, Location = new LocationCurve(Line.CreateBound(start, end)),
    });

    private static XYZ P(double x, double y) => new(x, y, 0);
}
