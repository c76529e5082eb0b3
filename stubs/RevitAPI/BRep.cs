// Plain stand-in of the host CAD program's API, only the members the parts call:
// the boundary-representation builder (faces on planes, loops of co-edges over straight edges)
// whose result is a solid that a direct shape keeps.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum BRepType
    {
        OpenShell,
        Solid,
        Void
    }

    public enum BRepBuilderOutcome
    {
        Failure,
        Success
    }

    public class BRepBuilderGeometryId
    {
        internal BRepBuilderGeometryId(int id)
        {
            Id = id;
        }

        internal int Id { get; }

        public static BRepBuilderGeometryId InvalidGeometryId() => new BRepBuilderGeometryId(-1);

        public static bool operator ==(BRepBuilderGeometryId left, BRepBuilderGeometryId right)
        {
            return ReferenceEquals(left, right) || (!ReferenceEquals(left, null) && !ReferenceEquals(right, null) && left.Id == right.Id);
        }

        public static bool operator !=(BRepBuilderGeometryId left, BRepBuilderGeometryId right) => !(left == right);
        public override bool Equals(object obj) => obj is BRepBuilderGeometryId other && other.Id == Id;
        public override int GetHashCode() => Id;
    }

    public class BRepBuilderEdgeGeometry
    {
        private BRepBuilderEdgeGeometry(XYZ start, XYZ end)
        {
            Start = start;
            End = end;
        }

        internal XYZ Start { get; }
        internal XYZ End { get; }

        public static BRepBuilderEdgeGeometry Create(XYZ startPoint, XYZ endPoint)
        {
            return new BRepBuilderEdgeGeometry(startPoint, endPoint);
        }

        /// <summary>
        /// Only the curve's two end points are kept, so an arc or other curved edge becomes a
        /// straight chord here. Revit's builder keeps the curve itself.
        /// </summary>
        public static BRepBuilderEdgeGeometry Create(Curve edgeCurve)
        {
            return new BRepBuilderEdgeGeometry(edgeCurve.GetEndPoint(0), edgeCurve.GetEndPoint(1));
        }
    }

    public class BRepBuilderSurfaceGeometry
    {
        private BRepBuilderSurfaceGeometry(Surface surface)
        {
            Surface = surface;
        }

        internal Surface Surface { get; }

        /// <summary>
        /// The UV box is ignored in this stub. Revit uses it to bound the face's surface.
        /// </summary>
        public static BRepBuilderSurfaceGeometry Create(Surface surface, BoundingBoxUV boundingBoxUV)
        {
            if (surface == null)
            {
                throw new Exceptions.ArgumentNullException(nameof(surface));
            }
            return new BRepBuilderSurfaceGeometry(surface);
        }
    }

    public class BoundingBoxUV
    {
    }

    /// <summary>
    /// Collects faces, their loops and the loops' co-edges; Finish turns every finished face into
    /// a polygon (outer loop) with its material.
    /// </summary>
    public class BRepBuilder : IDisposable
    {
        private class FaceData
        {
            internal bool Reversed;
            internal bool Finished;
            internal ElementId Material = ElementId.InvalidElementId;
            internal List<int> Loops = new List<int>();
        }

        private class LoopData
        {
            internal int Face;
            internal bool Finished;
            internal List<XYZ> Points = new List<XYZ>();
        }

        private readonly Dictionary<int, FaceData> faces = new Dictionary<int, FaceData>();
        private readonly Dictionary<int, LoopData> loops = new Dictionary<int, LoopData>();
        private readonly Dictionary<int, BRepBuilderEdgeGeometry> edges = new Dictionary<int, BRepBuilderEdgeGeometry>();
        private int nextId;
        private Solid result;
        private bool finished;

        public BRepBuilder(BRepType bRepType)
        {
            Type = bRepType;
        }

        public BRepType Type { get; }
        public bool AllowsShortEdges { get; private set; }

        public void SetAllowShortEdges()
        {
            AllowsShortEdges = true;
        }

        public BRepBuilderGeometryId AddFace(BRepBuilderSurfaceGeometry surfaceGeometry, bool bFaceIsReversed)
        {
            RequireOpen();
            if (surfaceGeometry == null)
            {
                throw new Exceptions.ArgumentNullException(nameof(surfaceGeometry));
            }
            faces[nextId] = new FaceData { Reversed = bFaceIsReversed };
            return new BRepBuilderGeometryId(nextId++);
        }

        public BRepBuilderGeometryId AddLoop(BRepBuilderGeometryId faceId)
        {
            FaceData face = OpenFace(faceId);
            loops[nextId] = new LoopData { Face = faceId.Id };
            face.Loops.Add(nextId);
            return new BRepBuilderGeometryId(nextId++);
        }

        public BRepBuilderGeometryId AddEdge(BRepBuilderEdgeGeometry edgeGeometry)
        {
            RequireOpen();
            if (edgeGeometry == null)
            {
                throw new Exceptions.ArgumentNullException(nameof(edgeGeometry));
            }
            if (!AllowsShortEdges && edgeGeometry.Start.DistanceTo(edgeGeometry.End) < 1.0 / 256)
            {
                throw new Exceptions.ArgumentException("The edge is too short.");
            }
            edges[nextId] = edgeGeometry;
            return new BRepBuilderGeometryId(nextId++);
        }

        public BRepBuilderGeometryId AddCoEdge(BRepBuilderGeometryId loopId, BRepBuilderGeometryId edgeId, bool bCoEdgeIsReversed)
        {
            RequireOpen();
            LoopData loop;
            if (loopId == null || !loops.TryGetValue(loopId.Id, out loop) || loop.Finished)
            {
                throw new Exceptions.InvalidOperationException("The loop is not open.");
            }
            BRepBuilderEdgeGeometry edge;
            if (edgeId == null || !edges.TryGetValue(edgeId.Id, out edge))
            {
                throw new Exceptions.ArgumentException("The edge is not an edge of this builder.");
            }
            // Only the co-edge's first point joins the loop, which is the edge's end when the
            // co-edge is reversed. Unlike Revit, nothing here checks that consecutive co-edges
            // meet.
            loop.Points.Add(bCoEdgeIsReversed ? edge.End : edge.Start);
            return new BRepBuilderGeometryId(nextId++);
        }

        public void FinishLoop(BRepBuilderGeometryId loopId)
        {
            LoopData loop;
            if (loopId == null || !loops.TryGetValue(loopId.Id, out loop))
            {
                throw new Exceptions.ArgumentException("The loop is not a loop of this builder.");
            }
            loop.Finished = true;
        }

        public void SetFaceMaterialId(BRepBuilderGeometryId faceId, ElementId materialId)
        {
            OpenFace(faceId).Material = materialId;
        }

        public void FinishFace(BRepBuilderGeometryId faceId)
        {
            FaceData face = OpenFace(faceId);
            if (face.Loops.Any(l => !loops[l].Finished))
            {
                throw new Exceptions.InvalidOperationException("The face has a loop that is not finished.");
            }
            face.Finished = true;
        }

        /// <summary>Success when every face is finished and has an outer loop of at least three points.</summary>
        public BRepBuilderOutcome Finish()
        {
            RequireOpen();
            finished = true;
            if (faces.Count == 0 || faces.Values.Any(f => !f.Finished))
            {
                return BRepBuilderOutcome.Failure;
            }
            List<Face> made = new List<Face>();
            foreach (FaceData face in faces.Values)
            {
                // Only the first loop with three or more points becomes the face's outline, and
                // any other loops, such as holes, are dropped. Revit keeps inner loops, and this
                // stub does not check that the faces close into a solid.
                List<XYZ> outer = face.Loops.Select(l => loops[l].Points).FirstOrDefault(p => p.Count >= 3);
                if (outer == null)
                {
                    return BRepBuilderOutcome.Failure;
                }
                List<XYZ> points = face.Reversed ? Enumerable.Reverse(outer).ToList() : outer.ToList();
                made.Add(new Face(new List<List<XYZ>> { points }, face.Material));
            }
            result = new Solid(made);
            return BRepBuilderOutcome.Success;
        }

        public bool IsResultAvailable() => result != null;

        public Solid GetResult()
        {
            if (result == null)
            {
                throw new Exceptions.InvalidOperationException("The builder has no result.");
            }
            return result;
        }

        /// <summary>
        /// This is empty here, whereas Revit's builder frees its native resources when disposed.
        /// </summary>
        public void Dispose()
        {
        }

        private void RequireOpen()
        {
            if (finished)
            {
                throw new Exceptions.InvalidOperationException("The builder has already finished.");
            }
        }

        private FaceData OpenFace(BRepBuilderGeometryId faceId)
        {
            RequireOpen();
            FaceData face;
            if (faceId == null || !faces.TryGetValue(faceId.Id, out face) || face.Finished)
            {
                throw new Exceptions.InvalidOperationException("The face is not open.");
            }
            return face;
        }
    }
}
