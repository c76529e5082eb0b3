// Stand-in for the solid-modeling kernel's wrapper API: histories created, loaded from the
// stand-in's model files, copied, transformed and deleted, and the read-only queries the importer
// makes on them. Flat polygons only: the curve and sphere queries answer false. Only the members
// the parts call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ObjectType = WSMDotNetWrapper.APIWSMConstants.APIObjectType;

namespace WSMDotNetWrapper
{
    public static class WSMAPI
    {
        private const UInt64 InvalidId = APIWSMConstants.APIINVALID_ID;

        private static bool Find(UInt64 nHistoryId, UInt64 nObjectId, out History history, out WSMObject obj)
        {
            history = History.Find(nHistoryId);
            obj = history?.Get(nObjectId);
            return obj != null;
        }

        private static bool Find(UInt64 nHistoryId, UInt64 nObjectId, ObjectType type, out History history, out WSMObject obj)
        {
            return Find(nHistoryId, nObjectId, out history, out obj) && obj.Type == type;
        }

        private static bool FindAll(UInt64 nHistoryId, ArrayList objectIds, out History history, out List<WSMObject> objects)
        {
            history = History.Find(nHistoryId);
            objects = new List<WSMObject>();
            foreach (object id in objectIds ?? new ArrayList())
            {
                WSMObject obj = history?.Get(Convert.ToUInt64(id));
                if (obj == null)
                {
                    return false;
                }
                objects.Add(obj);
            }
            return history != null;
        }

        private static ArrayList Ids(IEnumerable<WSMObject> objects)
        {
            ArrayList ids = new ArrayList();
            foreach (WSMObject obj in objects)
            {
                ids.Add(obj.Id);
            }
            return ids;
        }

        #region Histories

        public static bool APICreateHistory(ref UInt64 nHistoryId)
        {
            nHistoryId = History.Register(new History()).Id;
            return true;
        }

        /// <summary>
        /// Loads a model file: its first history into this one, the histories its groups place
        /// into new ones.
        /// </summary>
        public static bool APILoadAXMFile(UInt64 nHistoryId, string path)
        {
            return History.Find(nHistoryId) != null && ModelLoader.Load(nHistoryId, path);
        }

        public static bool APIDeleteHistory(UInt64 nHistoryId)
        {
            return History.Delete(nHistoryId);
        }

        public static bool APIDeleteAllHistories()
        {
            History.DeleteAll();
            return true;
        }

        /// <summary>A new history holding copies of the objects, and all they own, under the same ids.</summary>
        public static bool CopyToNewHistory(UInt64 nHistoryId, ArrayList objectIds, out UInt64 nNewHistoryId)
        {
            nNewHistoryId = InvalidId;
            History history;
            List<WSMObject> objects;
            if (!FindAll(nHistoryId, objectIds, out history, out objects))
            {
                return false;
            }
            nNewHistoryId = history.CopyObjects(objects).Id;
            return true;
        }

        /// <summary>Moves the vertices and instances of the objects, and of all they own, by the transform.</summary>
        public static bool APITransformObjects(UInt64 nHistoryId, ArrayList objectIds, APITransf3d transform)
        {
            History history;
            List<WSMObject> objects;
            if (!FindAll(nHistoryId, objectIds, out history, out objects))
            {
                return false;
            }
            HashSet<UInt64> done = new HashSet<UInt64>();
            foreach (WSMObject obj in objects.SelectMany(o => history.Walk(o, false)).Where(o => done.Add(o.Id)))
            {
                if (obj.Type == ObjectType.APIVertex)
                {
                    obj.Point = transform.Apply(obj.Point);
                }
                else if (obj.Type == ObjectType.APIInstance)
                {
                    obj.Transform = transform.multiply(obj.Transform);
                }
            }
            return true;
        }

        /// <summary>
        /// SAT: writes the faces of the objects, and of all they own, as the SAT polygon list, one
        /// face a line, its outer loop's corners in order as "x y z". bOverwrite false keeps an
        /// existing file and answers false.
        /// </summary>
        public static bool APISaveToFileReadOnly(UInt64 nHistoryId, ArrayList objectIds, string path, APIWSMConstants.APIFileType fileType, bool bOverwrite)
        {
            History history;
            List<WSMObject> objects;
            if (fileType != APIWSMConstants.APIFileType.APIFileSAT || !FindAll(nHistoryId, objectIds, out history, out objects)
                || (!bOverwrite && File.Exists(path)))
            {
                return false;
            }
            HashSet<UInt64> done = new HashSet<UInt64>();
            List<string> lines = new List<string>();
            foreach (WSMObject face in objects.SelectMany(o => history.Below(o, ObjectType.APIFace)).Where(f => done.Add(f.Id)))
            {
                IEnumerable<string> corners = history.LoopPoints(history.Child(face, 0)).Select(p => string.Format(CultureInfo.InvariantCulture, "{0:R} {1:R} {2:R}", p.x, p.y, p.z));
                lines.Add(string.Join("  ", corners));
            }
            try
            {
                File.WriteAllLines(path, lines);
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return false;
            }
        }

        #endregion

        #region Objects and topology

        /// <summary>The objects no other object owns: bodies, loose faces and edges, groups, levels.</summary>
        public static bool APIGetAllNonOwnedReadOnly(UInt64 nHistoryId, out ArrayList objectIds)
        {
            History history = History.Find(nHistoryId);
            objectIds = history == null ? null : Ids(history.Objects.Values.Where(o => o.Parents.Count == 0 && o.Type != ObjectType.APIMaterial));
            return history != null;
        }

        public static bool APIGetAllObjectsByTypeReadOnly(UInt64 nHistoryId, APIWSMConstants.APIObjectType type, out ArrayList objectIds)
        {
            History history = History.Find(nHistoryId);
            objectIds = history == null ? null : Ids(history.Objects.Values.Where(o => o.Type == type));
            return history != null;
        }

        /// <summary>
        /// The objects of the type that the object owns, directly or not (upward false), or that
        /// own it (upward true), the object itself included when of that type; in the owners'
        /// order (a face's loops and coedges in turn, an edge's start vertex first).
        /// </summary>
        public static bool APIGetObjectsByTypeReadOnly(UInt64 nHistoryId, UInt64 nObjectId, APIWSMConstants.APIObjectType type, out ArrayList objectIds, bool upward)
        {
            objectIds = null;
            History history;
            WSMObject obj;
            if (!Find(nHistoryId, nObjectId, out history, out obj))
            {
                return false;
            }
            objectIds = Ids(history.Walk(obj, upward).Where(o => o.Type == type));
            return true;
        }

        public static bool APIGetObjectTypeReadOnly(UInt64 nHistoryId, UInt64 nObjectId, out APIWSMConstants.APIObjectType type)
        {
            History history;
            WSMObject obj;
            bool found = Find(nHistoryId, nObjectId, out history, out obj);
            type = found ? obj.Type : ObjectType.APIUnknown;
            return found;
        }

        public static bool APIIsNonOwnedReadOnly(UInt64 nHistoryId, UInt64 nObjectId, out bool bNonOwned)
        {
            History history;
            WSMObject obj;
            bool found = Find(nHistoryId, nObjectId, out history, out obj);
            bNonOwned = found && obj.Parents.Count == 0;
            return found;
        }

        /// <summary>True when the coedge runs from its edge's start to its end.</summary>
        public static bool APIGetCoedgeDirectionReadOnly(UInt64 nHistoryId, UInt64 nCoedgeId, out bool bSameAsEdge)
        {
            History history;
            WSMObject coedge;
            bool found = Find(nHistoryId, nCoedgeId, ObjectType.APICoedge, out history, out coedge);
            bSameAsEdge = !found || coedge.SameAsEdge;
            return found;
        }

        public static bool APIGetEdgePointsReadOnly(UInt64 nHistoryId, UInt64 nEdgeId, out APIPoint3d start, out APIPoint3d end)
        {
            start = end = null;
            History history;
            WSMObject edge;
            if (!Find(nHistoryId, nEdgeId, ObjectType.APIEdge, out history, out edge))
            {
                return false;
            }
            start = history.Child(edge, 0).Point;
            end = history.Child(edge, 1).Point;
            return true;
        }

        public static bool APIGetVertexPoint3dReadOnly(UInt64 nHistoryId, UInt64 nVertexId, out APIPoint3d point)
        {
            History history;
            WSMObject vertex;
            bool found = Find(nHistoryId, nVertexId, ObjectType.APIVertex, out history, out vertex);
            point = found ? vertex.Point : null;
            return found;
        }

        /// <summary>The plane of the face's outer loop, its normal by the loop's turn (counter-clockwise seen from the normal's side).</summary>
        public static bool APIGetFacePlaneReadOnly(UInt64 nHistoryId, UInt64 nFaceId, out APIPlane plane)
        {
            plane = null;
            History history;
            WSMObject face;
            if (!Find(nHistoryId, nFaceId, ObjectType.APIFace, out history, out face))
            {
                return false;
            }
            APIUnitVector3d normal = history.FaceNormal(face);
            if (normal == null)
            {
                return false;
            }
            APIPoint3d centroid = history.FaceCentroid(face);
            plane = new APIPlane(normal, -(normal.x * centroid.x + normal.y * centroid.y + normal.z * centroid.z));
            return true;
        }

        public static bool APIGetFaceCentroidPoint3dReadOnly(UInt64 nHistoryId, UInt64 nFaceId, out APIPoint3d centroid)
        {
            History history;
            WSMObject face;
            bool found = Find(nHistoryId, nFaceId, ObjectType.APIFace, out history, out face);
            centroid = found ? history.FaceCentroid(face) : null;
            return found;
        }

        /// <summary>False: the stand-in's edges are straight.</summary>
        public static bool APIIsEdgeOnCircleReadOnly(UInt64 nHistoryId, UInt64 nEdgeId, out double radius, out APIPoint3d center,
            out APIUnitVector3d normal, out APIUnitVector3d xDir, out ArrayList siblingEdgeIds, out bool isLinear)
        {
            radius = 0.0;
            center = null;
            normal = xDir = null;
            siblingEdgeIds = new ArrayList();
            isLinear = false;
            return false;
        }

        /// <summary>False: the stand-in's edges are straight.</summary>
        public static bool APIIsEdgeOnSplineReadOnly(UInt64 nHistoryId, UInt64 nEdgeId, out IList<APIPoint3d> controlPoints, out bool closed,
            out APIVector3d startTangent, out APIVector3d endTangent, out ArrayList siblingEdgeIds, out bool isLinear)
        {
            controlPoints = new List<APIPoint3d>();
            closed = false;
            startTangent = endTangent = null;
            siblingEdgeIds = new ArrayList();
            isLinear = false;
            return false;
        }

        /// <summary>False: the stand-in's faces are flat.</summary>
        public static bool APIIsFaceOnSphereReadOnly(UInt64 nHistoryId, UInt64 nFaceId, out double radius, out APIPoint3d center,
            out APIUnitVector3d axis, out APIUnitVector3d xDir, out ArrayList siblingFaceIds, out bool isSphere)
        {
            radius = 0.0;
            center = null;
            axis = xDir = null;
            siblingFaceIds = new ArrayList();
            isSphere = false;
            return false;
        }

        #endregion

        #region Groups and instances

        public static bool APIGetGroupReferencedHistoryReadOnly(UInt64 nHistoryId, UInt64 nGroupId, out UInt64 nReferencedHistoryId)
        {
            History history;
            WSMObject group;
            bool found = Find(nHistoryId, nGroupId, ObjectType.APIGroup, out history, out group);
            nReferencedHistoryId = found ? group.ReferencedHistory : InvalidId;
            return found && History.Find(group.ReferencedHistory) != null;
        }

        /// <summary>(group, instance) for each instance of each group, in any history, that places this history.</summary>
        public static bool APIGetHistoryReferencingGroupsReadOnly(UInt64 nHistoryId, out List<Tuple<UInt64, UInt64>> groupInstancePairs)
        {
            History history = History.Find(nHistoryId);
            groupInstancePairs = history?.ReferencingGroups();
            return history != null;
        }

        public static bool APIGetInstanceTransf3dReadOnly(UInt64 nHistoryId, UInt64 nInstanceId, out APITransf3d transform)
        {
            History history;
            WSMObject instance;
            bool found = Find(nHistoryId, nInstanceId, ObjectType.APIInstance, out history, out instance);
            transform = found ? instance.Transform : null;
            return found;
        }

        #endregion

        #region Levels, materials, names, properties

        public static bool APIGetLevelDataReadOnly(UInt64 nHistoryId, UInt64 nLevelId, out string name, out double elevation)
        {
            History history;
            WSMObject level;
            bool found = Find(nHistoryId, nLevelId, ObjectType.APILevel, out history, out level);
            name = found ? level.Name : string.Empty;
            elevation = found ? level.Elevation : 0.0;
            return found;
        }

        /// <summary>Adds the ids of the levels the object is on to the list.</summary>
        public static bool APIGetObjectLevelsReadOnly(UInt64 nHistoryId, UInt64 nObjectId, ArrayList levelIds)
        {
            History history;
            WSMObject obj;
            if (!Find(nHistoryId, nObjectId, out history, out obj))
            {
                return false;
            }
            foreach (UInt64 id in obj.Levels)
            {
                levelIds.Add(id);
            }
            return true;
        }

        /// <summary>The object's material, else that of the nearest owner with one (a face painted through its body); APIINVALID_ID for none.</summary>
        public static bool APIGetObjectMaterialReadOnly(UInt64 nHistoryId, UInt64 nObjectId, out UInt64 nMaterialId)
        {
            nMaterialId = InvalidId;
            History history;
            WSMObject obj;
            if (!Find(nHistoryId, nObjectId, out history, out obj))
            {
                return false;
            }
            WSMObject painted = history.Walk(obj, true).FirstOrDefault(o => o.Material != InvalidId);
            nMaterialId = painted == null ? InvalidId : painted.Material;
            return true;
        }

        public static bool APIGetMaterialDataReadOnly(UInt64 nHistoryId, UInt64 nMaterialId, out APIMaterialData materialData)
        {
            History history;
            WSMObject material;
            bool found = Find(nHistoryId, nMaterialId, ObjectType.APIMaterial, out history, out material);
            materialData = found ? material.MaterialData : null;
            return found;
        }

        /// <summary>The object's name; empty when it has none or is not found.</summary>
        public static bool APIGetObjectNameReadOnly(UInt64 nHistoryId, UInt64 nObjectId, out string name)
        {
            History history;
            WSMObject obj;
            bool found = Find(nHistoryId, nObjectId, out history, out obj);
            name = found ? obj.Name : string.Empty;
            return found;
        }

        /// <summary>The object's name, and whether it reports its area by level (it does when it is on any level).</summary>
        public static bool APIGetObjectPropertiesReadOnly(UInt64 nHistoryId, UInt64 nObjectId, out string name, out bool bReportAreaByLevel)
        {
            History history;
            WSMObject obj;
            bool found = Find(nHistoryId, nObjectId, out history, out obj);
            name = found ? obj.Name : string.Empty;
            bReportAreaByLevel = found && obj.Levels.Count > 0;
            return found;
        }

        /// <summary>
        /// Whether the history was made from a family file, and from a built-in library one, its
        /// category, reference file, type and extra data. False when the history holds no family
        /// information.
        /// </summary>
        public static bool APIGetRevitFamilyInformation(UInt64 nHistoryId, out bool bIsGeneratedFromRFA, out bool bIsGeneratedFromBuiltinRFA,
            out string category, out string reference, out string type, out string extraData)
        {
            History history = History.Find(nHistoryId);
            bool found = history != null && history.HasFamilyInformation;
            bIsGeneratedFromRFA = found && history.FromFamilyFile;
            bIsGeneratedFromBuiltinRFA = found && history.FromBuiltinFamilyFile;
            category = found ? history.Category : string.Empty;
            reference = found ? history.Reference : string.Empty;
            type = found ? history.FamilyType : string.Empty;
            extraData = found ? history.ExtraData : string.Empty;
            return found;
        }

        /// <summary>The hidden objects of the history. Every version of the stand-in's files marks them the same way.</summary>
        public static bool GetHiddenObjects(UInt64 nFileMajorVersion, UInt64 nHistoryId, out HashSet<UInt64> hiddenObjectIds)
        {
            History history = History.Find(nHistoryId);
            hiddenObjectIds = history == null ? new HashSet<UInt64>() : new HashSet<UInt64>(history.Objects.Values.Where(o => o.Hidden).Select(o => o.Id));
            return history != null;
        }

        #endregion
    }
}
