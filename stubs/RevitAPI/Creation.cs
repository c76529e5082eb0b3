// Plain stand-in of the host CAD program's API, only the members the parts call:
// the creation factories of a document (instances, model curves, reference points, forms and
// extrusions, which keep the solids they make).
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType
    {
        NonStructural,
        Beam,
        Brace,
        Column,
        Footing,
        UnknownFraming
    }
}

namespace Autodesk.Revit.Creation
{
    /// <summary>
    /// None of these factories checks for an open transaction, so they add elements straight away,
    /// whereas the host throws ModificationOutsideTransactionException when a document is changed
    /// outside a transaction.
    /// </summary>
    public abstract class ItemFactoryBase
    {
        internal ItemFactoryBase(DB.Document document)
        {
            Target = document;
        }

        internal DB.Document Target { get; }

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, StructuralType structuralType)
        {
            // The structural type is ignored here; in the host it decides whether the instance is
            // placed as a beam, brace, column, footing or non-structural instance.
            return Place(location, symbol, null);
        }

        /// <summary>An instance on the level; the location is taken from the level's elevation.</summary>
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Level level, StructuralType structuralType)
        {
            if (level != null && level.Document != Target)
            {
                throw new Exceptions.ArgumentException("The level is not a level of this document.");
            }
            return Place(location, symbol, level);
        }

        public ModelCurve NewModelCurve(Curve geometryCurve, SketchPlane sketchPlane)
        {
            if (geometryCurve == null || sketchPlane == null)
            {
                throw new Exceptions.ArgumentNullException(geometryCurve == null ? nameof(geometryCurve) : nameof(sketchPlane));
            }
            if (!geometryCurve.IsBound)
            {
                throw new Exceptions.ArgumentException("The curve must be bound.");
            }
            // The curve is not checked against the sketch plane here, while the host throws
            // ArgumentException when the curve does not lie in the plane.
            ModelCurve curve = new ModelCurve(Target, geometryCurve, sketchPlane.Id);
            Target.Add(curve);
            return curve;
        }

        private FamilyInstance Place(XYZ location, FamilySymbol symbol, Level level)
        {
            if (symbol == null || location == null)
            {
                throw new Exceptions.ArgumentNullException(symbol == null ? nameof(symbol) : nameof(location));
            }
            if (symbol.Document != Target || !symbol.IsValidObject)
            {
                throw new Exceptions.ArgumentException("The type is not a type of this document.");
            }
            if (!symbol.IsActive)
            {
                throw new Exceptions.ArgumentException("The symbol is not active.", nameof(symbol));
            }
            FamilyInstance instance = new FamilyInstance(Target)
            {
                SymbolId = symbol.Id,
                HostLevelId = level?.Id ?? ElementId.InvalidElementId,
                Placement = Transform.CreateTranslation(location + new XYZ(0, 0, level?.Elevation ?? 0.0))
            };
            Target.Add(instance);
            return instance;
        }
    }

    public class Document : ItemFactoryBase
    {
        internal Document(DB.Document document) : base(document)
        {
        }
    }

    public class FamilyItemFactory : ItemFactoryBase
    {
        internal FamilyItemFactory(DB.Document document) : base(document)
        {
        }

        public ReferencePoint NewReferencePoint(XYZ worldPosition)
        {
            RequireFamily();
            ReferencePoint point = new ReferencePoint(Target, worldPosition);
            Target.Add(point);
            return point;
        }

        public CurveByPoints NewCurveByPoints(ReferencePointArray points)
        {
            RequireFamily();
            if (points == null || points.Size < 2)
            {
                throw new Exceptions.ArgumentException("At least two reference points are needed.");
            }
            List<XYZ> positions = points.Select(p => p.Position).ToList();
            CurveByPoints curve = new CurveByPoints(Target, HermiteSpline.Create(positions, false));
            Target.Add(curve);
            return curve;
        }

        /// <summary>Extrudes the profile loops along the sketch plane's normal: a side face per curve and two caps per closed loop.</summary>
        public Extrusion NewExtrusion(bool isSolid, CurveArrArray profile, SketchPlane sketchPlane, double end)
        {
            RequireFamily();
            if (profile == null || profile.IsEmpty || sketchPlane == null)
            {
                throw new Exceptions.ArgumentException("The profile or the sketch plane is missing.");
            }
            if (Math.Abs(end) <= XYZ.Tolerance)
            {
                throw new Exceptions.ArgumentException("The extrusion length is zero.");
            }
            XYZ normal = sketchPlane.GetPlane().Normal;
            Transform offset = Transform.CreateTranslation(normal * end);
            // Faces here are flat facets, strips between points sampled along each curve and the
            // same points moved by the extrusion length, not the host's exact surfaces.
            List<Face> faces = new List<Face>();
            foreach (CurveArray loop in profile)
            {
                List<Curve> curves = loop.ToList();
                List<List<XYZ>> chain = DB.Geometry.ChainSamples(curves, i => curves[i].SampleCount);
                foreach (List<XYZ> part in chain)
                {
                    faces.Add(DB.Geometry.Strip(part, part.Select(offset.OfPoint).ToList(), ElementId.InvalidElementId));
                }
                // An open loop gets side faces but no caps in this stub, whereas the host throws
                // ArgumentException for a profile whose loops are not closed.
                AddCaps(faces, chain, normal * Math.Sign(end), offset);
            }
            Extrusion extrusion = new Extrusion(Target, isSolid, new[] { new Solid(faces) });
            Target.Add(extrusion);
            return extrusion;
        }

        /// <summary>A loft through the profiles: a side face per curve pair (one face when the counts differ) and end caps.</summary>
        public Form NewLoftForm(bool isSolid, ReferenceArrayArray profiles)
        {
            RequireFamily();
            List<List<Curve>> curves = profiles?.Select(p => p.Select(CurveOf).ToList()).ToList();
            if (curves == null || curves.Count < 2 || curves.Any(c => c.Count == 0))
            {
                throw new Exceptions.ArgumentException("A loft needs at least two non-empty profiles.");
            }
            List<Face> faces = new List<Face>();
            for (int k = 0; k + 1 < curves.Count; k++)
            {
                List<Curve> a = curves[k], b = curves[k + 1];
                if (a.Count == b.Count)
                {
                    Func<int, int> samples = i => Math.Max(a[i].SampleCount, b[i].SampleCount);
                    List<List<XYZ>> chainA = DB.Geometry.ChainSamples(a, samples), chainB = DB.Geometry.ChainSamples(b, samples);
                    for (int j = 0; j < chainA.Count; j++)
                    {
                        faces.Add(DB.Geometry.Strip(chainA[j], chainB[j], ElementId.InvalidElementId));
                    }
                }
                else
                {
                    List<XYZ> outlineA = Resample(DB.Geometry.Outline(DB.Geometry.ChainSamples(a, i => a[i].SampleCount)), 48);
                    List<XYZ> outlineB = Resample(DB.Geometry.Outline(DB.Geometry.ChainSamples(b, i => b[i].SampleCount)), 48);
                    // Profiles with different curve counts are joined by one strip between their
                    // outlines, each resampled to 48 segments along its length, rather than by the
                    // host's loft surface.
                    faces.Add(DB.Geometry.Strip(outlineA, outlineB, ElementId.InvalidElementId));
                }
            }
            List<List<XYZ>> first = DB.Geometry.ChainSamples(curves[0], i => curves[0][i].SampleCount);
            List<List<XYZ>> last = DB.Geometry.ChainSamples(curves[curves.Count - 1], i => curves[curves.Count - 1][i].SampleCount);
            if (DB.Geometry.IsClosed(first) && DB.Geometry.IsClosed(last))
            {
                faces.Add(Cap(DB.Geometry.Outline(first), -Direction(first, last)));
                faces.Add(Cap(DB.Geometry.Outline(last), Direction(first, last)));
            }
            Form form = new Form(Target, isSolid, new[] { new Solid(faces) });
            Target.Add(form);
            return form;
        }

        /// <summary>Turns the profile about the axis between the angles: a face per curve, caps when the turn is partial.</summary>
        public IList<Form> NewRevolveForms(bool isSolid, ReferenceArray profile, Reference axis, double startAngle, double endAngle)
        {
            RequireFamily();
            if (profile == null || profile.IsEmpty || axis == null)
            {
                throw new Exceptions.ArgumentException("The profile or the axis is missing.");
            }
            if (endAngle <= startAngle)
            {
                throw new Exceptions.ArgumentException("The end angle must be greater than the start angle.");
            }
            Curve axisCurve = CurveOf(axis);
            XYZ origin = axisCurve.GetEndPoint(0);
            XYZ direction = (axisCurve.GetEndPoint(1) - origin).Normalize();
            List<Curve> curves = profile.Select(CurveOf).ToList();
            List<List<XYZ>> chain = DB.Geometry.ChainSamples(curves, i => curves[i].SampleCount);
            // The turn is cut into facets of at most 15 degrees, and at least two, so a full turn
            // of 2π gives 24 strips per profile part; the host makes exact surfaces of revolution.
            int steps = Math.Max(2, (int)Math.Ceiling((endAngle - startAngle) / (Math.PI / 12)));
            Func<int, Transform> turn = s => Transform.CreateRotationAtPoint(direction, startAngle + (endAngle - startAngle) * s / steps, origin);
            List<Face> faces = new List<Face>();
            foreach (List<XYZ> part in chain)
            {
                List<List<XYZ>> facets = new List<List<XYZ>>();
                for (int s = 0; s < steps; s++)
                {
                    facets.AddRange(DB.Geometry.Strip(part.Select(turn(s).OfPoint).ToList(), part.Select(turn(s + 1).OfPoint).ToList(), null).Facets);
                }
                faces.Add(new Face(facets, ElementId.InvalidElementId));
            }
            if (endAngle - startAngle < 2 * Math.PI - 1e-9 && DB.Geometry.IsClosed(chain))
            {
                List<XYZ> outline = DB.Geometry.Outline(chain);
                faces.Add(new Face(new List<List<XYZ>> { outline.Select(turn(0).OfPoint).ToList() }, ElementId.InvalidElementId));
                faces.Add(new Face(new List<List<XYZ>> { outline.Select(turn(steps).OfPoint).Reverse().ToList() }, ElementId.InvalidElementId));
            }
            Form form = new Form(Target, isSolid, new[] { new Solid(faces) });
            Target.Add(form);
            return new List<Form> { form };
        }

        private void RequireFamily()
        {
            if (!Target.IsFamilyDocument)
            {
                throw new Exceptions.InvalidOperationException("This can only be created in a family document.");
            }
        }

        private Curve CurveOf(Reference reference)
        {
            Curve curve = reference?.Curve ?? (Target.GetElement(reference?.ElementId) as CurveElement)?.GeometryCurve;
            if (curve == null)
            {
                throw new Exceptions.ArgumentException("The reference is not a reference to a curve.");
            }
            return curve;
        }

        private static void AddCaps(List<Face> faces, List<List<XYZ>> chain, XYZ up, Transform offset)
        {
            if (!DB.Geometry.IsClosed(chain))
            {
                return;
            }
            List<XYZ> outline = DB.Geometry.Outline(chain);
            faces.Add(Cap(outline, -up));
            faces.Add(Cap(outline.Select(offset.OfPoint).ToList(), up));
        }

        /// <summary>A planar face over the outline, turned so that it faces the given way.</summary>
        private static Face Cap(List<XYZ> outline, XYZ facing)
        {
            XYZ normal = XYZ.Zero;
            for (int i = 0; i < outline.Count; i++)
            {
                XYZ p = outline[i], q = outline[(i + 1) % outline.Count];
                normal += new XYZ((p.Y - q.Y) * (p.Z + q.Z), (p.Z - q.Z) * (p.X + q.X), (p.X - q.X) * (p.Y + q.Y));
            }
            List<XYZ> points = normal.DotProduct(facing) < 0 ? Enumerable.Reverse(outline).ToList() : outline.ToList();
            return new Face(new List<List<XYZ>> { points }, ElementId.InvalidElementId);
        }

        private static XYZ Direction(List<List<XYZ>> from, List<List<XYZ>> to)
        {
            Func<List<List<XYZ>>, XYZ> centre = c =>
            {
                List<XYZ> points = c.SelectMany(p => p).ToList();
                return points.Aggregate(XYZ.Zero, (sum, p) => sum + p) / points.Count;
            };
            return (centre(to) - centre(from)).Normalize();
        }

        private static List<XYZ> Resample(List<XYZ> outline, int count)
        {
            List<XYZ> closed = outline.Concat(new[] { outline[0] }).ToList();
            double total = Curve.Polyline(closed);
            List<XYZ> result = new List<XYZ>();
            int segment = 0;
            double walked = 0;
            for (int i = 0; i <= count; i++)
            {
                double target = total * i / count;
                while (segment < closed.Count - 2 && walked + closed[segment].DistanceTo(closed[segment + 1]) < target)
                {
                    walked += closed[segment].DistanceTo(closed[segment + 1]);
                    segment++;
                }
                double length = closed[segment].DistanceTo(closed[segment + 1]);
                double t = length <= 0 ? 0 : Math.Min(1, (target - walked) / length);
                result.Add(closed[segment] + (closed[segment + 1] - closed[segment]) * t);
            }
            return result;
        }
    }
}
