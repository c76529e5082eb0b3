// Stand-in for the solid-modeling kernel's in-memory model: histories of objects linked from owner
// to owned (body > face > loop > coedge > edge > vertex, group > instance), flat polygons only.
using System;
using System.Collections.Generic;
using System.Linq;
using ObjectType = WSMDotNetWrapper.APIWSMConstants.APIObjectType;

namespace WSMDotNetWrapper
{
    internal class WSMObject
    {
        public UInt64 Id;
        public ObjectType Type;
        public List<UInt64> Children = new List<UInt64>();
        public List<UInt64> Parents = new List<UInt64>();
        public string Name = string.Empty;
        public UInt64 Material = APIWSMConstants.APIINVALID_ID;
        public List<UInt64> Levels = new List<UInt64>();
        public bool Hidden;

        public APIPoint3d Point;                                      // vertex
        public bool SameAsEdge = true;                                // coedge
        public UInt64 ReferencedHistory = APIWSMConstants.APIINVALID_ID; // group
        public APITransf3d Transform;                                 // instance
        public double Elevation;                                      // level
        public APIMaterialData MaterialData;                          // material

        public WSMObject Copy(ICollection<UInt64> kept)
        {
            WSMObject copy = (WSMObject)MemberwiseClone();
            copy.Children = Children.Where(kept.Contains).ToList();
            copy.Parents = Parents.Where(kept.Contains).ToList();
            copy.Levels = new List<UInt64>(Levels);
            return copy;
        }
    }

    internal class History
    {
        private static readonly Dictionary<UInt64, History> histories = new Dictionary<UInt64, History>();
        private static UInt64 lastHistoryId = 0;

        public UInt64 Id;
        public string Name = string.Empty;
        public SortedDictionary<UInt64, WSMObject> Objects = new SortedDictionary<UInt64, WSMObject>();
        public UInt64 NextObjectId = 1;

        // Family information: whether the history was made from a family file, from a built-in
        // library family file, its category, reference file, type and extra data.
        public bool HasFamilyInformation;
        public bool FromFamilyFile;
        public bool FromBuiltinFamilyFile;
        public string Category = string.Empty;
        public string Reference = string.Empty;
        public string FamilyType = string.Empty;
        public string ExtraData = string.Empty;

        public static IEnumerable<History> All { get { return histories.Values; } }

        public static History Find(UInt64 id)
        {
            History history;
            return histories.TryGetValue(id, out history) ? history : null;
        }

        /// <summary>Gives the history an id and keeps it.</summary>
        public static History Register(History history)
        {
            history.Id = ++lastHistoryId;
            histories[history.Id] = history;
            return history;
        }

        /// <summary>Keeps the history under an id given before, in place of the one there.</summary>
        public static void Put(UInt64 id, History history)
        {
            history.Id = id;
            histories[id] = history;
        }

        public static bool Delete(UInt64 id) { return histories.Remove(id); }

        public static void DeleteAll() { histories.Clear(); }

        public WSMObject Get(UInt64 id)
        {
            WSMObject obj;
            return Objects.TryGetValue(id, out obj) ? obj : null;
        }

        public WSMObject Add(ObjectType type, string name = null)
        {
            WSMObject obj = new WSMObject { Id = NextObjectId++, Type = type, Name = name ?? string.Empty };
            Objects[obj.Id] = obj;
            return obj;
        }

        public static void Link(WSMObject owner, WSMObject owned)
        {
            owner.Children.Add(owned.Id);
            owned.Parents.Add(owner.Id);
        }

        /// <summary>
        /// The object and everything it owns (downward) or everything that owns it (upward), each
        /// once, depth first in the owners' order.
        /// </summary>
        public List<WSMObject> Walk(WSMObject start, bool upward)
        {
            List<WSMObject> result = new List<WSMObject>();
            HashSet<UInt64> seen = new HashSet<UInt64>();
            Stack<WSMObject> stack = new Stack<WSMObject>();
            stack.Push(start);
            while (stack.Count > 0)
            {
                WSMObject obj = stack.Pop();
                if (!seen.Add(obj.Id))
                {
                    continue;
                }
                result.Add(obj);
                List<UInt64> next = upward ? obj.Parents : obj.Children;
                for (int i = next.Count - 1; i >= 0; i--)
                {
                    WSMObject other = Get(next[i]);
                    if (other != null && !seen.Contains(other.Id))
                    {
                        stack.Push(other);
                    }
                }
            }
            return result;
        }

        /// <summary>The objects of the given type under the start object, itself included.</summary>
        public List<WSMObject> Below(WSMObject start, ObjectType type)
        {
            return Walk(start, false).Where(o => o.Type == type).ToList();
        }

        public WSMObject Child(WSMObject obj, int index)
        {
            return index < obj.Children.Count ? Get(obj.Children[index]) : null;
        }

        /// <summary>The point a coedge starts at: its edge's start, or its end when reversed.</summary>
        public APIPoint3d CoedgeStart(WSMObject coedge)
        {
            WSMObject edge = Child(coedge, 0);
            return Child(edge, coedge.SameAsEdge ? 0 : 1).Point;
        }

        /// <summary>A loop's corners in the loop's order.</summary>
        public List<APIPoint3d> LoopPoints(WSMObject loop)
        {
            return loop.Children.Select(id => CoedgeStart(Get(id))).ToList();
        }

        /// <summary>The normal of a face's outer loop by Newell's sum; null for a degenerate face.</summary>
        public APIUnitVector3d FaceNormal(WSMObject face)
        {
            List<APIPoint3d> p = LoopPoints(Child(face, 0));
            double nx = 0, ny = 0, nz = 0;
            for (int i = 0; i < p.Count; i++)
            {
                APIPoint3d a = p[i], b = p[(i + 1) % p.Count];
                nx += (a.y - b.y) * (a.z + b.z);
                ny += (a.z - b.z) * (a.x + b.x);
                nz += (a.x - b.x) * (a.y + b.y);
            }
            APIVector3d n = new APIVector3d(nx, ny, nz);
            return n.Length < APIWSMConstants.APIWSM_DISTANCE_TOL * APIWSMConstants.APIWSM_DISTANCE_TOL ? null : new APIUnitVector3d(n);
        }

        /// <summary>
        /// The area centroid of a face, holes taken out (they turn the other way, so their area
        /// counts negative); the mean of the outer corners when the face has no area.
        /// </summary>
        public APIPoint3d FaceCentroid(WSMObject face)
        {
            List<APIPoint3d> outer = LoopPoints(Child(face, 0));
            APIUnitVector3d normal = FaceNormal(face);
            APIPoint3d p0 = outer[0];
            double area = 0, cx = 0, cy = 0, cz = 0;
            if (normal != null)
            {
                foreach (UInt64 loopId in face.Children)
                {
                    List<APIPoint3d> p = LoopPoints(Get(loopId));
                    for (int i = 0; i < p.Count; i++)
                    {
                        APIPoint3d a = p[i], b = p[(i + 1) % p.Count];
                        double w = APIVector3d.Dot(normal.AsVector, APIVector3d.Cross(APIVector3d.Between(p0, a), APIVector3d.Between(p0, b)));
                        area += w;
                        cx += w * (p0.x + a.x + b.x) / 3.0;
                        cy += w * (p0.y + a.y + b.y) / 3.0;
                        cz += w * (p0.z + a.z + b.z) / 3.0;
                    }
                }
            }
            if (Math.Abs(area) < APIWSMConstants.APIWSM_DISTANCE_TOL * APIWSMConstants.APIWSM_DISTANCE_TOL)
            {
                return new APIPoint3d(outer.Average(q => q.x), outer.Average(q => q.y), outer.Average(q => q.z));
            }
            return new APIPoint3d(cx / area, cy / area, cz / area);
        }

        /// <summary>
        /// A new history holding copies of the objects and all they own, under the same ids, with
        /// the levels and materials they may refer to.
        /// </summary>
        public History CopyObjects(IEnumerable<WSMObject> objects)
        {
            HashSet<UInt64> kept = new HashSet<UInt64>();
            foreach (WSMObject obj in objects)
            {
                kept.UnionWith(Walk(obj, false).Select(o => o.Id));
            }
            kept.UnionWith(Objects.Values.Where(o => o.Type == ObjectType.APILevel || o.Type == ObjectType.APIMaterial).Select(o => o.Id));

            History copy = new History { Name = Name, NextObjectId = NextObjectId };
            foreach (UInt64 id in kept)
            {
                copy.Objects[id] = Objects[id].Copy(kept);
            }
            return Register(copy);
        }

        /// <summary>The groups of all histories that place this one, each with its instances.</summary>
        public List<Tuple<UInt64, UInt64>> ReferencingGroups()
        {
            List<Tuple<UInt64, UInt64>> pairs = new List<Tuple<UInt64, UInt64>>();
            foreach (History other in All)
            {
                foreach (WSMObject group in other.Objects.Values.Where(o => o.Type == ObjectType.APIGroup && o.ReferencedHistory == Id))
                {
                    foreach (UInt64 instance in group.Children)
                    {
                        pairs.Add(Tuple.Create(group.Id, instance));
                    }
                }
            }
            return pairs;
        }
    }
}
