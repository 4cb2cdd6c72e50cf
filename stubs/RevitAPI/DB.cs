// Stand-in for Revit's API (RevitAPI.dll): Revit is the host program and can't be had here. It holds only
// what the add-in calls, plus the least a host needs to build a model and drive the add-in.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class TransactionAttribute : Attribute
    {
        /// <summary>
        /// The mode is dropped in this stub. In Revit the attribute keeps it, and Revit reads it to
        /// decide how the command may use transactions.
        /// </summary>
        public TransactionAttribute(TransactionMode mode) { }
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    /// <summary>The Revit session: its version and the events it raises for documents.</summary>
    public class Application
    {
        /// <summary>
        /// This is a fixed default that the host may overwrite. In Revit the property is read-only
        /// and reports the running version.
        /// </summary>
        public string VersionNumber { get; set; } = "2025";
        public event EventHandler<DocumentSavedEventArgs> DocumentSaved;
        internal void OnDocumentSaved(Document document) =>
            DocumentSaved?.Invoke(this, new DocumentSavedEventArgs(document));
    }
}

namespace Autodesk.Revit.DB.Events
{
    public class DocumentSavedEventArgs : EventArgs
    {
        public DocumentSavedEventArgs(Document document) => Document = document;
        public Document Document { get; }
    }
}

namespace Autodesk.Revit.DB
{
    public class Document
    {
        internal readonly List<Element> Elements = new();

        public Document(Application application, string title)
        {
            Application = application;
            Title = title;
        }

        public Application Application { get; }
        public string Title { get; }
        public bool IsFamilyDocument { get; set; }

        /// <summary>Host side: adds the element to the model, which gives it its ElementId and UniqueId.</summary>
        public T Add<T>(T element) where T : Element
        {
            Elements.Add(element);
            element.Id = new ElementId(Elements.Count);
            element.UniqueId = Guid.NewGuid().ToString();
            return element;
        }

        public Element GetElement(ElementId id) => Elements.FirstOrDefault(e => e.Id.Value == id.Value);
        public Element GetElement(string uniqueId) => Elements.FirstOrDefault(e => e.UniqueId == uniqueId);

        /// <summary>Host side: saving raises the application's DocumentSaved.</summary>
        public void Save() => Application.OnDocumentSaved(this);
    }

    public class ElementId
    {
        public static readonly ElementId InvalidElementId = new(-1);
        public ElementId(long id) => Value = id;
        public long Value { get; }
    }

    public class ElementSet { }
    public class View { }
    public class SpatialElementBoundaryOptions { }

    public enum BuiltInCategory
    {
        OST_Rooms, OST_Walls, OST_Doors, OST_Windows, OST_Floors, OST_Ceilings, OST_Columns,
    }

    public class Category
    {
        /// <summary>The name is the built-in category's without its "OST_" prefix, e.g. "Walls".</summary>
        public Category(BuiltInCategory id)
        {
            BuiltInCategory = id;
            Name = id.ToString().Substring(4);
        }

        public BuiltInCategory BuiltInCategory { get; }
        public string Name { get; }
    }

    public class Element
    {
        public ElementId Id { get; internal set; }
        public string UniqueId { get; internal set; }
        public string Name { get; set; } = "";
        public Category Category { get; set; }
        public ElementId TypeId { get; set; } = ElementId.InvalidElementId;
        public ElementId LevelId { get; set; } = ElementId.InvalidElementId;
        public Location Location { get; set; }
        public BoundingBoxXYZ BoundingBox { get; set; }
        public IList<Parameter> Parameters { get; } = new List<Parameter>();

        public ElementId GetTypeId() => TypeId;
        /// <summary>
        /// The view is ignored, so every view gets the same stored box. In Revit the box can depend
        /// on the view, and null gives the model extents.
        /// </summary>
        public BoundingBoxXYZ get_BoundingBox(View view) => BoundingBox;
        public Parameter get_Parameter(BuiltInParameter id) => Parameters.FirstOrDefault(p => p.BuiltInParameter == id);
    }

    public class ElementType : Element
    {
        public string FamilyName { get; set; }
    }

    public class Level : Element
    {
        /// <summary>In feet.</summary>
        public double Elevation { get; set; }
    }

    public class Wall : Element
    {
        /// <summary>In feet.</summary>
        public double Width { get; set; }
    }

    public class FamilyInstance : Element
    {
        public Architecture.Room FromRoom { get; set; }
        public Architecture.Room ToRoom { get; set; }
        public Architecture.Room Room { get; set; }
    }

    public abstract class ElementFilter
    {
        internal abstract bool Passes(Element element);
    }

    public class ElementMulticategoryFilter : ElementFilter
    {
        private readonly ICollection<BuiltInCategory> _categories;
        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories) => _categories = categories;
        internal override bool Passes(Element element) =>
            element.Category != null && _categories.Contains(element.Category.BuiltInCategory);
    }

    public class FilteredElementCollector : IEnumerable<Element>
    {
        private IEnumerable<Element> _elements;
        /// <summary>
        /// Enumerating a collector with no filter applied yields every element in this stub. Revit
        /// instead throws, because it allows no iteration without a filter.
        /// </summary>
        public FilteredElementCollector(Document document) => _elements = document.Elements;

        public FilteredElementCollector OfClass(Type type) => Where(type.IsInstanceOfType);
        public FilteredElementCollector WherePasses(ElementFilter filter) => Where(filter.Passes);
        public FilteredElementCollector WhereElementIsNotElementType() => Where(e => e is not ElementType);

        private FilteredElementCollector Where(Func<Element, bool> keep)
        {
            _elements = _elements.Where(keep);
            return this;
        }

        public IEnumerator<Element> GetEnumerator() => _elements.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public enum StorageType { None, Integer, Double, String, ElementId }
    public enum BuiltInParameter { INVALID, ROOM_NAME }

    public class ForgeTypeId
    {
        public ForgeTypeId(string typeId) => TypeId = typeId;
        public string TypeId { get; }
        public override bool Equals(object obj) => obj is ForgeTypeId other && other.TypeId == TypeId;
        public override int GetHashCode() => TypeId.GetHashCode();
    }

    public static class SpecTypeId
    {
        public static ForgeTypeId Length { get; } = new("spec:length");
        public static ForgeTypeId Area { get; } = new("spec:area");
        public static ForgeTypeId Volume { get; } = new("spec:volume");
        public static ForgeTypeId Angle { get; } = new("spec:angle");
        public static ForgeTypeId Slope { get; } = new("spec:slope");
        public static ForgeTypeId Number { get; } = new("spec:number");
        public static class Boolean { public static ForgeTypeId YesNo { get; } = new("spec:yesno"); }
        public static class Int { public static ForgeTypeId Integer { get; } = new("spec:integer"); }
    }

    public static class UnitTypeId
    {
        public static ForgeTypeId Meters { get; } = new("unit:meters");
        public static ForgeTypeId SquareMeters { get; } = new("unit:squareMeters");
        public static ForgeTypeId CubicMeters { get; } = new("unit:cubicMeters");
        public static ForgeTypeId Degrees { get; } = new("unit:degrees");
    }

    /// <summary>Revit's internal units are feet, square feet, cubic feet and radians.</summary>
    public static class UnitUtils
    {
        private static readonly Dictionary<ForgeTypeId, double> PerInternalUnit = new()
        {
            [UnitTypeId.Meters] = 0.3048,
            [UnitTypeId.SquareMeters] = 0.3048 * 0.3048,
            [UnitTypeId.CubicMeters] = 0.3048 * 0.3048 * 0.3048,
            [UnitTypeId.Degrees] = 180 / Math.PI,
        };

        /// <summary>
        /// Only the four units listed have a factor here, and any other unit throws
        /// KeyNotFoundException. Revit converts to every unit it defines.
        /// </summary>
        public static double ConvertFromInternalUnits(double value, ForgeTypeId unitTypeId) =>
            value * PerInternalUnit[unitTypeId];
    }

    public class Definition
    {
        private readonly ForgeTypeId _dataType;

        internal Definition(string name, ForgeTypeId dataType)
        {
            Name = name;
            _dataType = dataType;
        }

        public string Name { get; }
        public ForgeTypeId GetDataType() => _dataType;
    }

    /// <summary>Host side: a double is in Revit's internal units; a null string has no value.</summary>
    public class Parameter
    {
        private readonly object _value;

        private Parameter(string name, ForgeTypeId dataType, StorageType storageType, object value)
        {
            Definition = new Definition(name, dataType);
            StorageType = storageType;
            _value = value;
        }

        public Parameter(string name, ForgeTypeId dataType, double value) : this(name, dataType, StorageType.Double, value) { }
        public Parameter(string name, ForgeTypeId dataType, int value) : this(name, dataType, StorageType.Integer, value) { }
        public Parameter(string name, string value) : this(name, null, StorageType.String, value) { }

        public BuiltInParameter BuiltInParameter { get; set; }
        public Definition Definition { get; }
        public StorageType StorageType { get; }
        public bool HasValue => _value != null;

        public double AsDouble() => _value is double d ? d : 0;
        public int AsInteger() => _value is int i ? i : 0;
        public string AsString() => _value as string;
        /// <summary>
        /// The stub returns the raw stored value in invariant text, e.g. 7 for a height. Revit
        /// formats it as shown in its UI, in the project's units.
        /// </summary>
        public string AsValueString() => Convert.ToString(_value, CultureInfo.InvariantCulture);
    }

    public class XYZ
    {
        public XYZ(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);
        public XYZ Normalize() => this * (1 / GetLength());
        public static XYZ operator -(XYZ a, XYZ b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static XYZ operator *(XYZ a, double k) => new(a.X * k, a.Y * k, a.Z * k);
    }

    public class BoundingBoxXYZ
    {
        public XYZ Min { get; set; }
        public XYZ Max { get; set; }
    }

    public abstract class Curve
    {
        public abstract XYZ GetEndPoint(int index);
        public abstract IList<XYZ> Tessellate();
        public abstract double Length { get; }
    }

    public class Line : Curve
    {
        private readonly XYZ[] _ends;
        private Line(XYZ start, XYZ end) => _ends = new[] { start, end };
        public static Line CreateBound(XYZ start, XYZ end) => new(start, end);

        public override XYZ GetEndPoint(int index) => _ends[index];
        /// <summary>A straight line is exactly its two end points.</summary>
        public override IList<XYZ> Tessellate() => _ends.ToList();
        public override double Length => (_ends[1] - _ends[0]).GetLength();
    }

    public abstract class Location { }

    public class LocationCurve : Location
    {
        public LocationCurve(Curve curve) => Curve = curve;
        public Curve Curve { get; }
    }

    public class BoundarySegment
    {
        private readonly Curve _curve;
        internal BoundarySegment(Curve curve) => _curve = curve;
        public Curve GetCurve() => _curve;
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    public class Room : Element
    {
        private readonly List<IList<BoundarySegment>> _loops = new();

        public string Number { get; set; }
        /// <summary>In feet.</summary>
        public double UnboundedHeight { get; set; }
        /// <summary>Square feet inside the first (outer) loop less the other loops (holes).</summary>
        public double Area => _loops.Select((loop, i) => (i == 0 ? 1 : -1) * Math.Abs(loop.Sum(s => Cross(s.GetCurve())) / 2)).Sum();
        public double Perimeter => _loops.Sum(loop => loop.Sum(s => s.GetCurve().Length));

        /// <summary>Host side: a closed boundary loop through the corners, a line for each side. The outer loop
        /// comes first.</summary>
        public void AddBoundaryLoop(params XYZ[] corners) => _loops.Add(corners
            .Select((c, i) => new BoundarySegment(Line.CreateBound(c, corners[(i + 1) % corners.Length])))
            .ToList());

        /// <summary>
        /// The options are ignored, so the loops come back exactly as added. In Revit the options
        /// choose where the boundary lies, such as at the wall finish or the wall centre.
        /// </summary>
        public IList<IList<BoundarySegment>> GetBoundarySegments(SpatialElementBoundaryOptions options) => _loops;

        private static double Cross(Curve side)
        {
            XYZ p = side.GetEndPoint(0), q = side.GetEndPoint(1);
            return p.X * q.Y - q.X * p.Y;
        }
    }
}
