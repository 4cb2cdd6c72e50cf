using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace CodeComply;

/// <summary>Extracts the rule-checkable model from the open Revit document into a v1 snapshot.
/// All geometry leaves Revit already converted to metres and m²; nothing downstream of this
/// class touches Revit units.</summary>
public static class SnapshotExporter
{
    private static readonly BuiltInCategory[] Categories =
    {
        BuiltInCategory.OST_Rooms, BuiltInCategory.OST_Walls, BuiltInCategory.OST_Doors,
        BuiltInCategory.OST_Windows, BuiltInCategory.OST_Floors, BuiltInCategory.OST_Ceilings,
        BuiltInCategory.OST_Columns,
    };

    public static string Export(Document doc)
    {
        // Levels are listed in ascending elevation order.
        var levels = new List<Dictionary<string, object>>(new FilteredElementCollector(doc)
            .OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation).Select(l => new Dictionary<string, object>
            {
                ["id"] = l.UniqueId, ["name"] = l.Name, ["elevation"] = Metres(l.Elevation),
            }));

        var elements = new List<Dictionary<string, object>>();
        var collector = new FilteredElementCollector(doc)
            .WherePasses(new ElementMulticategoryFilter(Categories))
            .WhereElementIsNotElementType();
        foreach (var el in collector)
        {
            // Exceptions are per element; the snapshot still serialises with the remaining
            // elements.
            try
            {
                var rec = ExportElement(doc, el);
                if (rec != null) elements.Add(rec);
            }
            catch { /* one bad element shouldn't sink the snapshot */ }
        }

        return JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["schema"] = "codecomply-snapshot/1",
            ["source"] = "revit-" + doc.Application.VersionNumber,
            ["project"] = new Dictionary<string, object> { ["name"] = doc.Title },
            ["levels"] = levels,
            ["elements"] = elements,
        });
    }

    private static Dictionary<string, object>? ExportElement(Document doc, Element el)
    {
        var category = el.Category?.Name;
        // Elements with no category name are skipped entirely.
        if (string.IsNullOrEmpty(category)) return null;
        var rec = new Dictionary<string, object>
        {
            ["id"] = el.UniqueId,
            ["category"] = category,
        };

        var type = doc.GetElement(el.GetTypeId()) as ElementType;
        if (type != null)
        {
            rec["family"] = type.FamilyName;
            rec["type"] = type.Name;
        }

        var ps = new Dictionary<string, object?>();
        if (type != null) CollectParams(type, ps);
        // Both calls write into the same dictionary, so type parameters must be collected first.
        // An instance value with the same name then overwrites the type value.
        CollectParams(el, ps); // instance wins over type

        if (el is Room room)
        {
            rec["name"] = room.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString() ?? el.Name;
            ps["Number"] = room.Number;
            ps["Area"] = Round(SquareMetres(room.Area));
            ps["Perimeter"] = Round(Metres(room.Perimeter));
            ps["Unbounded Height"] = Round(Metres(room.UnboundedHeight));
            AddRoomBoundary(room, rec);
        }
        else
        {
            rec["name"] = el.Name;
        }
        rec["params"] = ps;

        // Elements whose LevelId does not resolve to a Level get no "level" key.
        if (doc.GetElement(el.LevelId) is Level lvl) rec["level"] = lvl.UniqueId;

        // With a null view this is the model-space box; elements without geometry return null and
        // get no "bbox".
        var box = el.get_BoundingBox(null);
        if (box != null) rec["bbox"] = new[]
        {
            new[] { Round(Metres(box.Min.X)), Round(Metres(box.Min.Y)), Round(Metres(box.Min.Z)) },
            new[] { Round(Metres(box.Max.X)), Round(Metres(box.Max.Y)), Round(Metres(box.Max.Z)) },
        };

        // Doors/windows: record which rooms they separate
        if (el is FamilyInstance fi)
        {
            // From/To rooms take precedence, and a single "room" is written only when neither is
            // set.
            if (fi.FromRoom != null || fi.ToRoom != null)
                rec["rooms"] = new Dictionary<string, object?> { ["from"] = fi.FromRoom?.UniqueId, ["to"] = fi.ToRoom?.UniqueId };
            else if (fi.Room != null)
                rec["room"] = fi.Room.UniqueId;
        }
        // Walls: footprint from the location line and wall width
        if (el is Wall wall) AddWallFootprint(wall, rec);

        return rec;
    }

    private static void CollectParams(Element el, Dictionary<string, object?> into)
    {
        foreach (Parameter p in el.Parameters)
        {
            // Skip parameters without a definition name or without a value.
            var name = p.Definition?.Name;
            if (string.IsNullOrEmpty(name) || !p.HasValue) continue;
            object? v = p.StorageType switch
            {
                StorageType.Double => ConvertDouble(p),
                StorageType.String => p.AsString(),
                StorageType.Integer => ConvertInteger(p),
                _ => null,
            };
            // null and "" values are dropped so neither pollutes the JSON
            if (v != null && !"".Equals(v)) into[name] = v;
        }
    }

    /// <summary>Revit 2021+ ForgeTypeId API. Conversion by SPEC TYPE, not property name:
    /// known spec types convert to their natural SI unit and anything unknown stays
    /// unconverted.</summary>
    private static object ConvertDouble(Parameter p)
    {
        var value = p.AsDouble();
        ForgeTypeId type;
        // If the data type cannot be read, the raw internal value is emitted unconverted.
        try { type = p.Definition.GetDataType(); }
        catch { return Round(value); } // very old families with pre-ForgeType defs: leave native
        if (type.Equals(SpecTypeId.Length)) return Round(Metres(value));
        if (type.Equals(SpecTypeId.Area)) return Round(SquareMetres(value));
        if (type.Equals(SpecTypeId.Volume)) return Round(CubicMetres(value));
        if (type.Equals(SpecTypeId.Angle))
            return Round(UnitUtils.ConvertFromInternalUnits(value, UnitTypeId.Degrees));
        // slope is a TANGENT in Revit's API; emit it as an angle in degrees.
        if (type.Equals(SpecTypeId.Slope)) return Round(Math.Atan(value) * 180 / Math.PI);
        // everything else (count, mass density, damping ratio, …) stays unconverted
        return Round(value);
    }

    /// <summary>YesNo parameters return 0/1 — emit bool. Other integers keep the
    /// display value, with the raw integer as fallback.</summary>
    private static object ConvertInteger(Parameter p)
    {
        try
        {
            // Only the value 1 maps to true; any other stored integer maps to false.
            if (p.Definition.GetDataType().Equals(SpecTypeId.Boolean.YesNo)) return p.AsInteger() == 1;
        }
        catch { /* old Revit: fall through */ }
        var vs = p.AsValueString();
        // When Revit gives no display text, the raw integer is emitted instead.
        return string.IsNullOrEmpty(vs) ? p.AsInteger() : vs;
    }

    /// <summary>Room boundary as outer ring + hole rings, world metres.</summary>
    private static void AddRoomBoundary(Room room, Dictionary<string, object> rec)
    {
        IList<IList<BoundarySegment>> segs;
        try { segs = room.GetBoundarySegments(new SpatialElementBoundaryOptions()); }
        catch { return; }
        // Unplaced or unbounded rooms return no segments and get no boundary.
        if (segs == null || segs.Count == 0) return;

        var rings = new List<List<double[]>>();
        foreach (var loop in segs)
        {
            var pts = new List<double[]>();
            foreach (var s in loop)
            {
                var curve = s.GetCurve();
                var tess = curve.Tessellate(); // poly approximation
                // Tessellate returns both end points of each curve, and each segment's end is the
                // next segment's start. Dropping the last point avoids duplicates, and the ring is
                // left implicitly closed, with no repeated first point.
                for (int i = 0; i < tess.Count - 1; i++) // drop closing dup per segment
                    pts.Add(new[] { Round(Metres(tess[i].X)), Round(Metres(tess[i].Y)) });
            }
            // Fewer than three points cannot form a polygon, so that loop is dropped.
            if (pts.Count >= 3) rings.Add(pts);
        }
        if (rings.Count == 0) return;

        // outer = loop with greatest |signed area|; rest are holes
        rings.Sort((a, b) => Math.Abs(SignedArea(b)).CompareTo(Math.Abs(SignedArea(a))));
        rec["boundary"] = rings[0];
        if (rings.Count > 1) rec["holes"] = rings.Skip(1).ToList();
    }

    /// <summary>Four-point footprint offset half the wall width either side of a straight location line.</summary>
    private static void AddWallFootprint(Wall wall, Dictionary<string, object> rec)
    {
        // Only straight location lines get a footprint; arc and other curve walls are left without
        // one.
        if (wall.Location is not LocationCurve lc || lc.Curve is not Line line) return;
        var p0 = line.GetEndPoint(0);
        var p1 = line.GetEndPoint(1);
        // Normalize needs distinct end points to give a unit direction.
        var dir = (p1 - p0).Normalize();
        // Left-hand perpendicular in plan, scaled to half the width in feet. For a wall along +X
        // with width 0.5 ft, off is (0, 0.25), giving a 0.5 ft wide rectangle.
        var off = new XYZ(-dir.Y, dir.X, 0) * (wall.Width / 2.0);
        rec["footprint"] = new[]
        {
            new[] { Round(Metres(p0.X + off.X)), Round(Metres(p0.Y + off.Y)) },
            new[] { Round(Metres(p1.X + off.X)), Round(Metres(p1.Y + off.Y)) },
            new[] { Round(Metres(p1.X - off.X)), Round(Metres(p1.Y - off.Y)) },
            new[] { Round(Metres(p0.X - off.X)), Round(Metres(p0.Y - off.Y)) },
        };
    }

    private static double SignedArea(List<double[]> ring)
    {
        double a = 0;
        for (int i = 0; i < ring.Count; i++)
        {
            var p = ring[i]; var q = ring[(i + 1) % ring.Count];
            // Shoelace term. For the unit square (0,0),(1,0),(1,1),(0,1) the terms sum to 2, so
            // the signed area is 1. It is positive for counter-clockwise rings.
            a += p[0] * q[1] - q[0] * p[1];
        }
        return a / 2;
    }

    /// <summary>
    /// Revit's internal length unit is feet, so 1.0 becomes 0.3048 m.
    /// </summary>
    private static double Metres(double feet) => UnitUtils.ConvertFromInternalUnits(feet, UnitTypeId.Meters);
    private static double SquareMetres(double v) => UnitUtils.ConvertFromInternalUnits(v, UnitTypeId.SquareMeters);
    private static double CubicMetres(double v) => UnitUtils.ConvertFromInternalUnits(v, UnitTypeId.CubicMeters);
    /// <summary>
    /// Four decimals in metres is 0.1 mm, e.g. 0.30480 becomes 0.3048.
    /// </summary>
    private static double Round(double v) => Math.Round(v, 4);
}
