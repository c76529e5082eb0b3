// Plain stand-in of the host CAD program's API, only the members the parts call:
// geometry values (points, transforms, planes, curves, solids with faces, geometry of elements).
// Lengths are in feet; angles in radians.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Autodesk.Revit.DB
{
    public class XYZ
    {
        internal const double Tolerance = 1e-9;

        public XYZ() : this(0, 0, 0)
        {
        }

        public XYZ(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public double this[int index]
        {
            get
            {
                switch (index)
                {
                    case 0: return X;
                    case 1: return Y;
                    case 2: return Z;
                    default: throw new Exceptions.ArgumentOutOfRangeException(nameof(index));
                }
            }
        }

        public static XYZ Zero => new XYZ(0, 0, 0);
        public static XYZ BasisX => new XYZ(1, 0, 0);
        public static XYZ BasisY => new XYZ(0, 1, 0);
        public static XYZ BasisZ => new XYZ(0, 0, 1);

        public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);
        public double DotProduct(XYZ source) => X * source.X + Y * source.Y + Z * source.Z;
        public double DistanceTo(XYZ source) => (this - source).GetLength();
        public bool IsZeroLength() => GetLength() <= Tolerance;
        public XYZ Negate() => new XYZ(-X, -Y, -Z);
        public XYZ CrossProduct(XYZ source) => new XYZ(Y * source.Z - Z * source.Y, Z * source.X - X * source.Z, X * source.Y - Y * source.X);

        public XYZ Normalize()
        {
            double length = GetLength();
            return length <= Tolerance ? this : this / length;
        }

        public bool IsAlmostEqualTo(XYZ source) => IsAlmostEqualTo(source, Tolerance);

        public bool IsAlmostEqualTo(XYZ source, double tolerance)
        {
            return Math.Abs(X - source.X) <= tolerance && Math.Abs(Y - source.Y) <= tolerance && Math.Abs(Z - source.Z) <= tolerance;
        }

        public static XYZ operator +(XYZ left, XYZ right) => new XYZ(left.X + right.X, left.Y + right.Y, left.Z + right.Z);
        public static XYZ operator -(XYZ left, XYZ right) => new XYZ(left.X - right.X, left.Y - right.Y, left.Z - right.Z);
        public static XYZ operator -(XYZ source) => source.Negate();
        public static XYZ operator *(XYZ left, double value) => new XYZ(left.X * value, left.Y * value, left.Z * value);
        public static XYZ operator *(double value, XYZ right) => right * value;
        public static XYZ operator /(XYZ left, double value) => new XYZ(left.X / value, left.Y / value, left.Z / value);

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "({0:0.######}, {1:0.######}, {2:0.######})", X, Y, Z);
        }

        // Any unit vector perpendicular to this one.
        internal XYZ AnyPerpendicular()
        {
            XYZ n = Normalize();
            XYZ other = Math.Abs(n.X) < 0.9 ? BasisX : BasisY;
            return n.CrossProduct(other).Normalize();
        }
    }

    public class Transform
    {
        public Transform(Transform source)
        {
            BasisX = source.BasisX;
            BasisY = source.BasisY;
            BasisZ = source.BasisZ;
            Origin = source.Origin;
        }

        internal Transform(XYZ basisX, XYZ basisY, XYZ basisZ, XYZ origin)
        {
            BasisX = basisX;
            BasisY = basisY;
            BasisZ = basisZ;
            Origin = origin;
        }

        public XYZ BasisX { get; set; }
        public XYZ BasisY { get; set; }
        public XYZ BasisZ { get; set; }
        public XYZ Origin { get; set; }

        public static Transform Identity => new Transform(XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ, XYZ.Zero);

        public static Transform CreateTranslation(XYZ vector)
        {
            return new Transform(XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ, vector);
        }

        public static Transform CreateRotationAtPoint(XYZ axis, double angle, XYZ origin)
        {
            XYZ k = axis.Normalize();
            Func<XYZ, XYZ> rotate = v => v * Math.Cos(angle) + k.CrossProduct(v) * Math.Sin(angle) + k * (k.DotProduct(v) * (1 - Math.Cos(angle)));
            Transform rotation = new Transform(rotate(XYZ.BasisX), rotate(XYZ.BasisY), rotate(XYZ.BasisZ), XYZ.Zero);
            rotation.Origin = origin - rotation.OfVector(origin);
            return rotation;
        }

        public XYZ OfPoint(XYZ point) => Origin + OfVector(point);
        public XYZ OfVector(XYZ vector) => BasisX * vector.X + BasisY * vector.Y + BasisZ * vector.Z;

        public Transform Multiply(Transform right)
        {
            return new Transform(OfVector(right.BasisX), OfVector(right.BasisY), OfVector(right.BasisZ), OfPoint(right.Origin));
        }

        public static Transform operator *(Transform left, Transform right) => left.Multiply(right);

        public double Scale => BasisX.GetLength();

        public bool IsIdentity => AlmostEqual(Identity);

        public bool IsTranslation
        {
            get { return BasisX.IsAlmostEqualTo(XYZ.BasisX) && BasisY.IsAlmostEqualTo(XYZ.BasisY) && BasisZ.IsAlmostEqualTo(XYZ.BasisZ); }
        }

        public bool IsConformal
        {
            get
            {
                double lx = BasisX.GetLength(), ly = BasisY.GetLength(), lz = BasisZ.GetLength();
                double tolerance = 1e-9 * Math.Max(1.0, lx);
                return lx > tolerance && Math.Abs(lx - ly) <= tolerance && Math.Abs(lx - lz) <= tolerance
                    && Math.Abs(BasisX.DotProduct(BasisY)) <= tolerance * lx && Math.Abs(BasisY.DotProduct(BasisZ)) <= tolerance * lx
                    && Math.Abs(BasisZ.DotProduct(BasisX)) <= tolerance * lx;
            }
        }

        private bool AlmostEqual(Transform right)
        {
            return BasisX.IsAlmostEqualTo(right.BasisX) && BasisY.IsAlmostEqualTo(right.BasisY)
                && BasisZ.IsAlmostEqualTo(right.BasisZ) && Origin.IsAlmostEqualTo(right.Origin);
        }
    }

    public abstract class GeometryObject
    {
    }

    public abstract class Surface
    {
    }

    public class Plane : Surface
    {
        private Plane(XYZ origin, XYZ xVec, XYZ yVec, XYZ normal)
        {
            Origin = origin;
            XVec = xVec;
            YVec = yVec;
            Normal = normal;
        }

        public XYZ Origin { get; }
        public XYZ XVec { get; }
        public XYZ YVec { get; }
        public XYZ Normal { get; }

        public static Plane CreateByNormalAndOrigin(XYZ normal, XYZ origin)
        {
            if (normal.IsZeroLength())
            {
                throw new Exceptions.ArgumentException("The normal is a zero vector.", nameof(normal));
            }
            XYZ n = normal.Normalize();
            XYZ x = n.AnyPerpendicular();
            return new Plane(origin, x, n.CrossProduct(x), n);
        }
    }

    /// <summary>A curve over a parameter range; points come from the raw parameter.</summary>
    public abstract class Curve : GeometryObject
    {
        internal double StartParameter;
        internal double EndParameter;
        private bool bound = true;

        public bool IsBound => bound;
        public Reference Reference { get; internal set; }

        internal abstract XYZ PointAt(double parameter);
        internal virtual int SampleCount => 24;

        public XYZ Evaluate(double parameter, bool normalized)
        {
            return PointAt(normalized ? StartParameter + parameter * (EndParameter - StartParameter) : parameter);
        }

        public XYZ GetEndPoint(int index)
        {
            if (!bound)
            {
                throw new Exceptions.InvalidOperationException("The curve is unbound.");
            }
            // Any index other than 0 gives the end point in this stub. Revit throws
            // ArgumentOutOfRangeException for an index that is not 0 or 1.
            return PointAt(index == 0 ? StartParameter : EndParameter);
        }

        /// <summary>
        /// As with GetEndPoint, any non-zero index gives the end parameter here. Revit accepts only
        /// 0 or 1.
        /// </summary>
        public double GetEndParameter(int index) => index == 0 ? StartParameter : EndParameter;

        public void MakeBound(double startParameter, double endParameter)
        {
            if (endParameter <= startParameter)
            {
                throw new Exceptions.ArgumentException("The end parameter must be greater than the start parameter.");
            }
            StartParameter = startParameter;
            EndParameter = endParameter;
            bound = true;
        }

        internal void MakeUnbound()
        {
            bound = false;
        }

        public Curve Clone()
        {
            Curve copy = (Curve)MemberwiseClone();
            copy.Reference = null;
            return copy;
        }

        /// <summary>Origin: the point; BasisX and BasisY: first and second derivatives.</summary>
        public Transform ComputeDerivatives(double parameter, bool normalized)
        {
            double scale = normalized ? EndParameter - StartParameter : 1.0;
            double t = normalized ? StartParameter + parameter * scale : parameter;
            double h = 1e-5 * Math.Max(1.0, Math.Abs(EndParameter - StartParameter));
            XYZ before = PointAt(t - h), at = PointAt(t), after = PointAt(t + h);
            XYZ first = (after - before) / (2 * h) * scale;
            XYZ second = (after - at * 2 + before) / (h * h) * (scale * scale);
            XYZ third = first.CrossProduct(second);
            return new Transform(first, second, third, at);
        }

        internal static double Polyline(IList<XYZ> points)
        {
            double length = 0;
            for (int i = 1; i < points.Count; i++)
            {
                length += points[i].DistanceTo(points[i - 1]);
            }
            return length;
        }
    }

    public class Line : Curve
    {
        private Line(XYZ origin, XYZ direction)
        {
            Origin = origin;
            Direction = direction;
        }

        public XYZ Origin { get; private set; }
        public XYZ Direction { get; private set; }
        internal override int SampleCount => 1;

        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2)
        {
            double length = endpoint1.DistanceTo(endpoint2);
            // This stub refuses only lines up to 1e-9 feet long. Revit refuses any line shorter
            // than the application's short curve tolerance, which is far larger, so lines this
            // stub accepts can still fail in Revit.
            if (length <= XYZ.Tolerance)
            {
                throw new Exceptions.ArgumentsInconsistentException("The points are too close to each other.");
            }
            Line line = new Line(endpoint1, (endpoint2 - endpoint1) / length);
            line.StartParameter = 0;
            line.EndParameter = length;
            return line;
        }

        public static Line CreateUnbound(XYZ origin, XYZ direction)
        {
            Line line = new Line(origin, direction.Normalize());
            line.StartParameter = 0;
            line.EndParameter = 1;
            line.MakeUnbound();
            return line;
        }

        internal override XYZ PointAt(double parameter) => Origin + Direction * parameter;

    }

    public class Arc : Curve
    {
        private Arc(XYZ center, double radius, XYZ xDirection, XYZ yDirection, double startAngle, double endAngle)
        {
            if (radius <= XYZ.Tolerance)
            {
                throw new Exceptions.ArgumentException("The radius must be positive.", nameof(radius));
            }
            if (endAngle <= startAngle)
            {
                throw new Exceptions.ArgumentException("The end angle must be greater than the start angle.");
            }
            Center = center;
            Radius = radius;
            XDirection = xDirection.Normalize();
            YDirection = yDirection.Normalize();
            StartParameter = startAngle;
            EndParameter = endAngle;
        }

        public XYZ Center { get; private set; }
        public double Radius { get; private set; }
        public XYZ XDirection { get; private set; }
        public XYZ YDirection { get; private set; }
        public XYZ Normal => XDirection.CrossProduct(YDirection).Normalize();
        internal override int SampleCount => Math.Max(2, (int)Math.Ceiling((EndParameter - StartParameter) / (Math.PI / 12)));

        public static Arc Create(Plane plane, double radius, double startAngle, double endAngle)
        {
            return new Arc(plane.Origin, radius, plane.XVec, plane.YVec, startAngle, endAngle);
        }

        public static Arc Create(XYZ center, double radius, double startAngle, double endAngle, XYZ xAxis, XYZ yAxis)
        {
            return new Arc(center, radius, xAxis, yAxis, startAngle, endAngle);
        }

        /// <summary>The arc from end0 to end1 through pointOnArc.</summary>
        public static Arc Create(XYZ end0, XYZ end1, XYZ pointOnArc)
        {
            XYZ a = pointOnArc - end0, b = end1 - pointOnArc;
            XYZ normal = a.CrossProduct(b);
            if (normal.GetLength() <= XYZ.Tolerance * Math.Max(1.0, a.GetLength() * b.GetLength()))
            {
                throw new Exceptions.ArgumentsInconsistentException("The points are collinear.");
            }
            normal = normal.Normalize();
            // Center: the point of the plane equidistant from the three points.
            XYZ u = end1 - end0, v = pointOnArc - end0;
            XYZ w = u.CrossProduct(v);
            XYZ center = end0 + (v * u.DotProduct(u) - u * v.DotProduct(v)).CrossProduct(w) / (2 * w.DotProduct(w));
            double radius = center.DistanceTo(end0);
            XYZ x = (end0 - center).Normalize();
            XYZ y = normal.CrossProduct(x);
            XYZ toEnd = end1 - center;
            double endAngle = Math.Atan2(toEnd.DotProduct(y), toEnd.DotProduct(x));
            if (endAngle <= XYZ.Tolerance)
            {
                endAngle += 2 * Math.PI;
            }
            return new Arc(center, radius, x, y, 0, endAngle);
        }

        internal override XYZ PointAt(double parameter)
        {
            return Center + XDirection * (Radius * Math.Cos(parameter)) + YDirection * (Radius * Math.Sin(parameter));
        }

    }

    public class HermiteSplineTangents
    {
        public XYZ StartTangent { get; set; }
        public XYZ EndTangent { get; set; }
    }

    /// <summary>A cubic Hermite spline through the control points, one unit of parameter per span.</summary>
    public class HermiteSpline : Curve
    {
        private List<XYZ> points;
        private List<XYZ> tangents;

        private HermiteSpline(IList<XYZ> controlPoints, bool periodic, HermiteSplineTangents ends)
        {
            if (controlPoints == null || controlPoints.Count < 2)
            {
                throw new Exceptions.ArgumentException("At least two control points are needed.", nameof(controlPoints));
            }
            points = new List<XYZ>(controlPoints);
            IsPeriodic = periodic;
            int n = points.Count;
            tangents = new List<XYZ>(n);
            for (int i = 0; i < n; i++)
            {
                XYZ previous = i > 0 ? points[i - 1] : (periodic ? points[n - 1] : points[0]);
                XYZ next = i < n - 1 ? points[i + 1] : (periodic ? points[0] : points[n - 1]);
                double span = (i > 0 && i < n - 1) || periodic ? 2.0 : 1.0;
                tangents.Add((next - previous) / span);
            }
            if (!periodic && ends != null)
            {
                if (ends.StartTangent != null)
                {
                    tangents[0] = ends.StartTangent.Normalize() * points[1].DistanceTo(points[0]);
                }
                if (ends.EndTangent != null)
                {
                    tangents[n - 1] = ends.EndTangent.Normalize() * points[n - 1].DistanceTo(points[n - 2]);
                }
            }
            StartParameter = 0;
            EndParameter = periodic ? n : n - 1;
        }

        private bool IsPeriodic { get; }

        public static HermiteSpline Create(IList<XYZ> controlPoints, bool periodic)
        {
            return new HermiteSpline(controlPoints, periodic, null);
        }

        public static HermiteSpline Create(IList<XYZ> controlPoints, bool periodic, HermiteSplineTangents tangents)
        {
            return new HermiteSpline(controlPoints, periodic, tangents);
        }

        internal override int SampleCount => (points.Count + (IsPeriodic ? 0 : -1)) * 8;

        internal override XYZ PointAt(double parameter)
        {
            int n = points.Count;
            int spans = IsPeriodic ? n : n - 1;
            int i = (int)Math.Floor(parameter);
            i = IsPeriodic ? ((i % spans) + spans) % spans : Math.Max(0, Math.Min(spans - 1, i));
            double s = parameter - Math.Floor(parameter);
            if (!IsPeriodic)
            {
                s = parameter - i;
            }
            XYZ p0 = points[i], p1 = points[(i + 1) % n], m0 = tangents[i], m1 = tangents[(i + 1) % n];
            double s2 = s * s, s3 = s2 * s;
            return p0 * (2 * s3 - 3 * s2 + 1) + m0 * (s3 - 2 * s2 + s) + p1 * (-2 * s3 + 3 * s2) + m1 * (s3 - s2);
        }

    }

    /// <summary>A reference to an element or to a piece of its geometry.</summary>
    public class Reference
    {
        public Reference(Element element)
        {
            ElementId = element.Id;
        }

        internal Reference(ElementId elementId, Curve curve)
        {
            ElementId = elementId;
            Curve = curve;
        }

        public ElementId ElementId { get; }
        internal Curve Curve { get; }
    }

    /// <summary>Common base of the host's simple arrays: Append, Size, get_Item and iteration.</summary>
    public abstract class ApiArray<T> : IEnumerable<T>
    {
        private readonly List<T> items = new List<T>();

        public int Size => items.Count;
        public bool IsEmpty => items.Count == 0;

        [IndexerName("Items")]
        public T this[int index] => items[index];

        public void Append(T item) => items.Add(item);
        public T get_Item(int index) => items[index];
        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    public class CurveArray : ApiArray<Curve>
    {
    }

    public class CurveArrArray : ApiArray<CurveArray>
    {
    }

    public class ReferenceArray : ApiArray<Reference>
    {
    }

    public class ReferenceArrayArray : ApiArray<ReferenceArray>
    {
    }

    public class ReferencePointArray : ApiArray<ReferencePoint>
    {
    }

    public class FaceArray : ApiArray<Face>
    {
    }

    /// <summary>
    /// A face: planar facets (each a polygon, counter-clockwise seen from outside) and a material.
    /// Faces handed out by an element know it and their index, which Paint uses.
    /// </summary>
    public class Face : GeometryObject
    {
        internal Face(List<List<XYZ>> facets, ElementId materialId)
        {
            Facets = facets;
            BaseMaterialId = materialId ?? ElementId.InvalidElementId;
        }

        internal List<List<XYZ>> Facets { get; }
        internal ElementId BaseMaterialId { get; }
        internal Element Owner { get; set; }
        internal int Index { get; set; } = -1;

        public ElementId MaterialElementId
        {
            get
            {
                ElementId painted;
                if (Owner != null && Owner.Paint.TryGetValue(Index, out painted))
                {
                    return painted;
                }
                return BaseMaterialId;
            }
        }

        internal Face TransformedBy(Transform transform)
        {
            return new Face(Facets.Select(f => f.Select(transform.OfPoint).ToList()).ToList(), BaseMaterialId);
        }
    }

    public class Solid : GeometryObject
    {
        private readonly List<Face> faces;

        internal Solid(IEnumerable<Face> faces)
        {
            this.faces = faces.ToList();
        }

        public FaceArray Faces
        {
            get
            {
                FaceArray array = new FaceArray();
                faces.ForEach(array.Append);
                return array;
            }
        }

        internal IList<Face> FaceList => faces;

        internal Solid TransformedBy(Transform transform)
        {
            return new Solid(faces.Select(f => f.TransformedBy(transform)));
        }

        /// <summary>An axis-aligned box with six faces.</summary>
        internal static Solid Box(XYZ min, XYZ max)
        {
            Func<double, double, double, XYZ> p = (x, y, z) => new XYZ(x, y, z);
            double x0 = min.X, y0 = min.Y, z0 = min.Z, x1 = max.X, y1 = max.Y, z1 = max.Z;
            List<XYZ>[] quads =
            {
                new List<XYZ> { p(x0, y0, z0), p(x0, y1, z0), p(x1, y1, z0), p(x1, y0, z0) },
                new List<XYZ> { p(x0, y0, z1), p(x1, y0, z1), p(x1, y1, z1), p(x0, y1, z1) },
                new List<XYZ> { p(x0, y0, z0), p(x1, y0, z0), p(x1, y0, z1), p(x0, y0, z1) },
                new List<XYZ> { p(x1, y1, z0), p(x0, y1, z0), p(x0, y1, z1), p(x1, y1, z1) },
                new List<XYZ> { p(x0, y1, z0), p(x0, y0, z0), p(x0, y0, z1), p(x0, y1, z1) },
                new List<XYZ> { p(x1, y0, z0), p(x1, y1, z0), p(x1, y1, z1), p(x1, y0, z1) },
            };
            return new Solid(quads.Select(q => new Face(new List<List<XYZ>> { q }, ElementId.InvalidElementId)));
        }
    }

    public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        private readonly List<GeometryObject> objects;

        internal GeometryElement(IEnumerable<GeometryObject> objects)
        {
            this.objects = objects.ToList();
        }

        public IEnumerator<GeometryObject> GetEnumerator() => objects.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => objects.GetEnumerator();

    }

    /// <summary>The shared geometry of a family type placed by a transform.</summary>
    public class GeometryInstance : GeometryObject
    {
        private readonly FamilyInstance instance;

        internal GeometryInstance(FamilyInstance instance)
        {
            this.instance = instance;
        }

        public GeometryElement GetInstanceGeometry()
        {
            return new GeometryElement(Geometry.Owned(instance, instance.WorldSolids()));
        }
    }

    public enum ViewDetailLevel
    {
        Undefined,
        Coarse,
        Medium,
        Fine
    }

    /// <summary>
    /// This stub carries no settings. Revit's Options has members such as DetailLevel,
    /// ComputeReferences and View, and they change the geometry it returns.
    /// </summary>
    public class Options
    {
    }

    /// <summary>Geometry of elements: family types (boxes, visible elements, nested instances) and shapes.</summary>
    internal static class Geometry
    {
        /// <summary>Solids a family type shows, in the family's coordinates.</summary>
        internal static IEnumerable<Solid> SymbolSolids(FamilySymbol symbol, int depth)
        {
            Family family = symbol?.Family;
            if (family == null || family.Definition == null || depth > 16)
            {
                return Enumerable.Empty<Solid>();
            }
            Document definition = family.Definition;
            // Materials of the family's copy are the ones loaded with it into the symbol's document.
            Func<ElementId, ElementId> material = id =>
            {
                ElementId mapped;
                return family.MaterialMap != null && family.MaterialMap.TryGetValue(id.IntegerValue, out mapped) ? mapped : ElementId.InvalidElementId;
            };
            return DocumentSolids(definition, definition.FamilyData.FindType(symbol.TypeKey), depth + 1, null)
                .Select(s => new Solid(s.FaceList.Select(f => new Face(f.Facets, material(f.BaseMaterialId))))).ToList();
        }

        /// <summary>Solids a family document shows for one of its types (or for its current type).</summary>
        internal static IEnumerable<Solid> DocumentSolids(Document doc, FamilyType type, int depth, Func<Element, bool> shown)
        {
            List<Solid> solids = new List<Solid>();
            if (doc.FamilyData != null)
            {
                solids.AddRange(doc.FamilyData.Boxes.Select(b => Solid.Box(b[0], b[1])));
                if (type != null)
                {
                    solids.AddRange(type.Boxes.Select(b => Solid.Box(b[0], b[1])));
                }
            }
            foreach (Element element in doc.LiveElements())
            {
                if (element is ElementType || (shown != null && !shown(element)) || !IsVisible(doc, element, type))
                {
                    continue;
                }
                FamilyInstance instance = element as FamilyInstance;
                IEnumerable<Solid> own = instance != null
                    ? SymbolSolids(instance.Symbol, depth).Select(s => s.TransformedBy(instance.GetTransform()))
                    : element.OwnSolids();
                solids.AddRange(Painted(element, own));
            }
            return solids;
        }

        /// <summary>The solids with the element's painted faces taking their paint's material.</summary>
        private static IEnumerable<Solid> Painted(Element element, IEnumerable<Solid> solids)
        {
            if (element.Paint.Count == 0)
            {
                return solids;
            }
            int index = 0;
            return solids.Select(s => new Solid(s.FaceList.Select(f =>
            {
                ElementId paint;
                return element.Paint.TryGetValue(index++, out paint) ? new Face(f.Facets, paint) : f;
            }).ToList())).ToList();
        }

        /// <summary>An element's visibility: its own Visible value, or the type's value of the family parameter it is tied to.</summary>
        internal static bool IsVisible(Document doc, Element element, FamilyType type)
        {
            string label = LabelUtils.GetLabelFor(BuiltInParameter.IS_VISIBLE_PARAM);
            string familyParameter;
            if (type != null && element.Associations.TryGetValue(label, out familyParameter))
            {
                object value;
                return !type.Values.TryGetValue(familyParameter, out value) || Convert.ToDouble(value, CultureInfo.InvariantCulture) != 0;
            }
            object own;
            return !element.Values.TryGetValue(label, out own) || Convert.ToDouble(own, CultureInfo.InvariantCulture) != 0;
        }

        /// <summary>Gives the faces their owner and running index so that painting can find them.</summary>
        internal static IEnumerable<GeometryObject> Owned(Element owner, IEnumerable<Solid> solids)
        {
            List<GeometryObject> result = new List<GeometryObject>();
            int index = 0;
            foreach (Solid solid in solids)
            {
                result.Add(new Solid(solid.FaceList.Select(f => new Face(f.Facets, f.BaseMaterialId) { Owner = owner, Index = index++ }).ToList()));
            }
            return result;
        }

        /// <summary>Points along each curve (as many spans as asked per curve), each curve turned to follow the previous one.</summary>
        internal static List<List<XYZ>> ChainSamples(IList<Curve> curves, Func<int, int> samples)
        {
            List<List<XYZ>> chain = new List<List<XYZ>>();
            for (int c = 0; c < curves.Count; c++)
            {
                int count = samples(c);
                List<XYZ> points = new List<XYZ>();
                for (int i = 0; i <= count; i++)
                {
                    points.Add(curves[c].Evaluate((double)i / count, true));
                }
                if (chain.Count > 0)
                {
                    XYZ last = chain[chain.Count - 1].Last();
                    if (points.Last().DistanceTo(last) < points[0].DistanceTo(last))
                    {
                        points.Reverse();
                    }
                }
                else if (curves.Count > 1)
                {
                    XYZ next0 = curves[1].Evaluate(0, true), next1 = curves[1].Evaluate(1, true);
                    if (Math.Min(points[0].DistanceTo(next0), points[0].DistanceTo(next1)) < Math.Min(points.Last().DistanceTo(next0), points.Last().DistanceTo(next1)))
                    {
                        points.Reverse();
                    }
                }
                chain.Add(points);
            }
            return chain;
        }

        internal static List<XYZ> Outline(List<List<XYZ>> chain)
        {
            List<XYZ> outline = new List<XYZ>();
            foreach (List<XYZ> part in chain)
            {
                foreach (XYZ point in part)
                {
                    if (outline.Count == 0 || !outline[outline.Count - 1].IsAlmostEqualTo(point, 1e-7))
                    {
                        outline.Add(point);
                    }
                }
            }
            if (outline.Count > 1 && outline[0].IsAlmostEqualTo(outline[outline.Count - 1], 1e-7))
            {
                outline.RemoveAt(outline.Count - 1);
            }
            return outline;
        }

        internal static bool IsClosed(List<List<XYZ>> chain)
        {
            return chain.Count > 0 && chain[0][0].IsAlmostEqualTo(chain[chain.Count - 1].Last(), 1e-6);
        }

        /// <summary>One face between two point rows, made of triangles.</summary>
        internal static Face Strip(IList<XYZ> a, IList<XYZ> b, ElementId material)
        {
            List<List<XYZ>> facets = new List<List<XYZ>>();
            for (int i = 0; i + 1 < a.Count; i++)
            {
                AddTriangle(facets, a[i], a[i + 1], b[i + 1]);
                AddTriangle(facets, a[i], b[i + 1], b[i]);
            }
            return new Face(facets, material);
        }

        private static void AddTriangle(List<List<XYZ>> facets, XYZ p, XYZ q, XYZ r)
        {
            if ((q - p).CrossProduct(r - p).GetLength() > 1e-12)
            {
                facets.Add(new List<XYZ> { p, q, r });
            }
        }
    }
}
