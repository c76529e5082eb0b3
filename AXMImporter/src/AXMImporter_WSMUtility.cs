/*
 * Wraps read-only WSM topology queries into helpers that move by id between a history's bodies,
 * faces, loops, coedges, edges and vertices, and converts WSM points, vectors, planes and
 * transforms into Revit XYZ and Transform values. The helpers build on each other: partner and
 * next/previous coedge lookups go through the coedge's edge or face, and getCurvePoints combines
 * them to find where a run of coedges belonging to one curve starts and ends on a face. Query
 * failures come back as -1 counts, false, null or APIWSMConstants.APIINVALID_ID, so callers must
 * check those values before using the results.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.Attributes;
using WSMDotNetWrapper;

namespace AXMImporter
{
    internal class AXMImporter_WSMUtility
    {
        /// <summary>
        /// Returns the number of loops under the face, or -1 when the WSM query fails, in which
        /// case loopIds stays null.
        /// </summary>
        public static Int32 getLoopIdsFromFace(UInt64 nHistoryId, UInt64 faceId, out ArrayList loopIds)
        {
            loopIds = null;
            ArrayList firstList = null;
            if (WSMAPI.APIGetObjectsByTypeReadOnly(nHistoryId, faceId, APIWSMConstants.APIObjectType.WSM_LOOP, out firstList, false))
            {
                loopIds = firstList;
                return loopIds.Count;
            }
            return -1;
        }

        /// <summary>
        /// Same pattern as getLoopIdsFromFace: a count of the face's edges, or -1 with a null list
        /// on query failure.
        /// </summary>
        public static Int32 getEdgeIdsFromFace(UInt64 nHistoryId, UInt64 faceId, out ArrayList edgeIds)
        {
            edgeIds = null;
            ArrayList firstList = null;
            if (WSMAPI.APIGetObjectsByTypeReadOnly(nHistoryId, faceId, APIWSMConstants.APIObjectType.WSM_EDGE, out firstList, false))
            {
                edgeIds = firstList;
                return edgeIds.Count;
            }
            return -1;
        }

        /// <summary>
        /// Gives the face's coedges in the order the WSM query returns them; getNextCoedge and
        /// getPrevCoedge rely on that order.
        /// </summary>
        public static Int32 getCoedgeIdsFromFace(UInt64 nHistoryId, UInt64 faceId, out ArrayList coedgeIds)
        {
            coedgeIds = null;
            ArrayList firstList = null;
            if (WSMAPI.APIGetObjectsByTypeReadOnly(nHistoryId, faceId, APIWSMConstants.APIObjectType.WSM_COEDGE, out firstList, false))
            {
                coedgeIds = firstList;
                return coedgeIds.Count;
            }
            return -1;
        }

        /// <summary>
        /// Returns APIINVALID_ID unless the query succeeds and yields exactly one edge, so zero or
        /// several edges are both treated as no answer.
        /// </summary>
        public static UInt64 getEdgeIdFromCoedge(UInt64 nHistoryId, UInt64 coedgeId)
        {
            UInt64 id = APIWSMConstants.APIINVALID_ID;
            ArrayList edgeIds = null;
            if (WSMAPI.APIGetObjectsByTypeReadOnly(nHistoryId, coedgeId, APIWSMConstants.APIObjectType.WSM_EDGE, out edgeIds, false))
            {
                if (edgeIds.Count == 1)
                {
                    id = (UInt64)edgeIds[0];
                }
            }
            return id;
        }

        /// <summary>
        /// Unlike the face-based queries, this one passes true as the last query argument, as does
        /// getFaceIdFromCoedge.
        /// </summary>
        public static Int32 getCoedgeIdsFromEdge(UInt64 nHistoryId, UInt64 edgeId, out ArrayList coedgeIds)
        {
            coedgeIds = null;
            ArrayList firstList = null;
            if (WSMAPI.APIGetObjectsByTypeReadOnly(nHistoryId, edgeId, APIWSMConstants.APIObjectType.WSM_COEDGE, out firstList, true))
            {
                coedgeIds = firstList;
                return coedgeIds.Count;
            }
            return -1;
        }

        /// <summary>
        /// Finds the edge of the coedge, then returns the first other coedge on that edge. If the
        /// edge has only this coedge, the result is APIINVALID_ID. If the edge has three or more
        /// coedges, only the first other one in list order is returned.
        /// </summary>
        public static UInt64 getCoedgePartner(UInt64 nHistoryId, UInt64 coedgeId)
        {
            UInt64 edgeId = getEdgeIdFromCoedge(nHistoryId, coedgeId);
            ArrayList coedgeIds = null;
            getCoedgeIdsFromEdge(nHistoryId, edgeId, out coedgeIds);
            UInt64 partnerId = APIWSMConstants.APIINVALID_ID;
            if (coedgeIds != null)
            {
                for (Int32 i = 0; i < coedgeIds.Count; i++)
                {
                    // Boxed ids are unboxed to UInt64 so the comparison is by value.
                    if ((UInt64)coedgeIds[i] != coedgeId)
                    {
                        partnerId = (UInt64)coedgeIds[i];
                        break;
                    }
                }
            }
            return partnerId;
        }

        /// <summary>
        /// Steps forward through the coedge list of the coedge's own face and wraps at the end,
        /// e.g. for [a, b, c] the coedge c has index 2, (2 + 1) % 3 = 0, so the result is a. The
        /// wrap treats the face's whole list as one cycle. Returns APIINVALID_ID if the face lookup
        /// or the list query fails or the coedge is not in the list.
        /// </summary>
        public static UInt64 getNextCoedge(UInt64 nHistoryId, UInt64 coedgeId)
        {
            UInt64 faceId = getFaceIdFromCoedge(nHistoryId, coedgeId);
            ArrayList coedgeIds = null;
            getCoedgeIdsFromFace(nHistoryId, faceId, out coedgeIds);
            UInt64 nextId = APIWSMConstants.APIINVALID_ID;
            if (coedgeIds != null && coedgeIds.Contains(coedgeId))
            {
                Int32 index = coedgeIds.IndexOf(coedgeId);
                // Modulo keeps the index in range, so the last coedge wraps to the first.
                index = (index + 1) % coedgeIds.Count;
                nextId = (UInt64)coedgeIds[index];
            }
            return nextId;
        }

        /// <summary>
        /// Mirror of getNextCoedge: for [a, b, c] the coedge a has index 0, (0 - 1 + 3) % 3 = 2, so
        /// the result is c.
        /// </summary>
        public static UInt64 getPrevCoedge(UInt64 nHistoryId, UInt64 coedgeId)
        {
            UInt64 faceId = getFaceIdFromCoedge(nHistoryId, coedgeId);
            ArrayList coedgeIds = null;
            getCoedgeIdsFromFace(nHistoryId, faceId, out coedgeIds);
            UInt64 prevId = APIWSMConstants.APIINVALID_ID;
            if (coedgeIds != null && coedgeIds.Contains(coedgeId))
            {
                Int32 index = coedgeIds.IndexOf(coedgeId);
                // Adding Count before the modulo keeps the index from going negative when the
                // coedge is first in the list.
                index = (index - 1 + coedgeIds.Count) % coedgeIds.Count;
                prevId = (UInt64)coedgeIds[index];
            }
            return prevId;
        }

        /// <summary>
        /// Returns the single owning face, or APIINVALID_ID if the query fails or yields a count
        /// other than one.
        /// </summary>
        public static UInt64 getFaceIdFromCoedge(UInt64 nHistoryId, UInt64 coedgeId)
        {
            UInt64 id = APIWSMConstants.APIINVALID_ID;
            ArrayList firstList = null;
            if (WSMAPI.APIGetObjectsByTypeReadOnly(nHistoryId, coedgeId, APIWSMConstants.APIObjectType.WSM_FACE, out firstList, true))
            {
                if (firstList.Count == 1)
                {
                    id = (UInt64)firstList[0];
                }
            }
            return id;
        }

        /// <summary>
        /// Reads the normal of the face's plane into a Revit XYZ. Returns false and leaves the
        /// normal null when the plane query fails.
        /// </summary>
        public static Boolean getFaceNormal(UInt64 nHistoryId, UInt64 faceId, out XYZ faceNormal)
        {
            faceNormal = null;
            APIPlane facePlane = null;
            if (WSMAPI.APIGetFacePlaneReadOnly(nHistoryId, faceId, out facePlane))
            {
                APIUnitVector3d faceNormal1 = facePlane.getNormal();
                faceNormal = new XYZ(faceNormal1.x, faceNormal1.y, faceNormal1.z);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true only when the WSM query succeeds, its isLinear flag is set, and at least
        /// one sibling edge comes back. In every other case center and normal stay null. radius and
        /// siblingsIds still hold whatever the query wrote.
        /// </summary>
        public static Boolean isEdgeOnCircle(UInt64 nHistoryId, UInt64 edgeId, out Double radius,
            out XYZ center, out XYZ normal, out ArrayList siblingsIds)
        {
            radius = 0.0;
            center = null;
            normal = null;
            siblingsIds = null;
            Boolean isLinear = false;
            APIPoint3d apiCenter = null;
            APIUnitVector3d apiNormal = null, xDir = null;
            // The && chain stops before siblingsIds.Count is read when the query fails or isLinear
            // is false.
            if (WSMAPI.APIIsEdgeOnCircleReadOnly(nHistoryId, edgeId, out radius, out apiCenter, out apiNormal, out xDir, out siblingsIds, out isLinear) &&
                isLinear && siblingsIds.Count > 0)
            {
                center = new XYZ(apiCenter.x, apiCenter.y, apiCenter.z);
                normal = new XYZ(apiNormal.x, apiNormal.y, apiNormal.z);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Same acceptance rule as isEdgeOnCircle. On success the control points are copied in
        /// their original order and both tangents are converted to XYZ. On failure the outputs stay
        /// null, except closed and siblingsIds, which the query has already written.
        /// </summary>
        public static Boolean isEdgeOnSpline(UInt64 nHistoryId, UInt64 edgeId,
            out IList<XYZ> controlPoints, out Boolean closed, out XYZ startTangent, out XYZ endTangent, out ArrayList siblingsIds)
        {
            closed = false;
            startTangent = endTangent = null;
            siblingsIds = null;
            controlPoints = null;
            IList<APIPoint3d> apiControlPoints = null;
            Boolean isLinear = false;
            APIVector3d apiStartTangent = null, apiEndTangent = null;
            if (WSMAPI.APIIsEdgeOnSplineReadOnly(nHistoryId, edgeId, out apiControlPoints, out closed,
                        out apiStartTangent, out apiEndTangent, out siblingsIds, out isLinear) && isLinear && siblingsIds.Count > 0)
            {
                //XYZ.Compare has a surprising issue that two XYZs a and b, both a.IsAlmostEqualTo(b) and b.IsAlmostEqualTo(a) may return false.
                //So here in order to add control points to spline, I use List<XYZ> instead of HashSet.
                controlPoints = new List<XYZ>();
                foreach (APIPoint3d apiPoint in apiControlPoints)
                {
                    controlPoints.Add(new XYZ(apiPoint.x, apiPoint.y, apiPoint.z));
                }
                startTangent = new XYZ(apiStartTangent.x, apiStartTangent.y, apiStartTangent.z);
                endTangent = new XYZ(apiEndTangent.x, apiEndTangent.y, apiEndTangent.z);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Looks only at the edge of the face's first coedge. The face counts as a full circle when
        /// that edge lies on a circle and the face's coedge count equals the circle's sibling
        /// count. For example, 4 coedges and 4 siblings gives true. Only the counts are compared;
        /// membership of each coedge is not checked.
        /// </summary>
        public static Boolean isFullCircle(UInt64 nHistoryId, UInt64 faceId)
        {
            ArrayList coedgeIds = null;
            getCoedgeIdsFromFace(nHistoryId, faceId, out coedgeIds);
            if (coedgeIds == null ||
                coedgeIds.Count == 0)
            {
                return false;
            }
            ArrayList siblingsIds = null;
            UInt64 edgeId = getEdgeIdFromCoedge(nHistoryId, (UInt64)(coedgeIds[0]));
            XYZ center = null, normal = null;
            Double radius;
            Boolean ret = isEdgeOnCircle(nHistoryId, edgeId, out radius, out center, out normal, out siblingsIds);
            return ret && siblingsIds != null && coedgeIds.Count == siblingsIds.Count;
        }

        /// <summary>
        /// Returns null when the vertex query fails, so callers must check for null before doing
        /// arithmetic on the point.
        /// </summary>
        public static XYZ getVertexPoint(UInt64 nHistoryId, UInt64 vertexId)
        {
            APIPoint3d point = null;
            if (WSMAPI.APIGetVertexPoint3dReadOnly(nHistoryId, vertexId, out point))
            {
                return new XYZ(point.x, point.y, point.z);
            }
            return null;
        }

        /// <summary>
        /// Takes the first two vertices the query returns as the edge's start and end. midXYZ is
        /// the straight-line average of those two points, not a point on a curved edge.
        /// </summary>
        public static Boolean getEdgePoints(UInt64 nHistoryId, UInt64 edgeId, out XYZ startXYZ, out XYZ midXYZ, out XYZ endXYZ)
        {
            startXYZ = midXYZ = endXYZ = null;
            ArrayList vertices = null;
            Boolean retVal = WSMAPI.APIGetObjectsByTypeReadOnly(nHistoryId, edgeId, APIWSMConstants.APIObjectType.WSM_VERTEX, out vertices, false);
            if (retVal)
            {
                startXYZ = getVertexPoint(nHistoryId, (UInt64)(vertices[0]));
                endXYZ = getVertexPoint(nHistoryId, (UInt64)(vertices[1]));
                midXYZ = (startXYZ + endXYZ) / 2.0;
            }
            return retVal;
        }

        /// <summary>
        /// Orients the edge's endpoints by the coedge's direction flag. If the edge runs from A to
        /// B and the coedge is reversed, start is B and end is A. Returns false when the direction
        /// query or the edge-point query fails.
        /// </summary>
        public static Boolean getCoedgePoints(UInt64 nHistoryId, UInt64 coedgeId, out XYZ startPoint, out XYZ endPoint)
        {
            startPoint = null;
            endPoint = null;
            Boolean sameAsEdge = true;
            if (!WSMAPI.APIGetCoedgeDirectionReadOnly(nHistoryId, coedgeId, out sameAsEdge))
            {
                return false;
            }
            UInt64 edgeId = getEdgeIdFromCoedge(nHistoryId, coedgeId);
            XYZ firstPoint = null, midPoint = null, lastPoint = null;
            Boolean retVal = getEdgePoints(nHistoryId, edgeId, out firstPoint, out midPoint, out lastPoint);
            if (retVal)
            {
                //the two points are the same anyway if this edge is circle
                startPoint = sameAsEdge ? firstPoint : lastPoint;
                endPoint = sameAsEdge ? lastPoint : firstPoint;
            }
            return retVal;
        }

        /// <summary>
        /// Thin wrappers that keep one end from getCoedgePoints and discard the other.
        /// </summary>
        public static Boolean getCoedgeStartPoint(UInt64 nHistoryID, UInt64 coedgeID, out XYZ xyz)
        {
            XYZ unusedEndPt = null;
            return getCoedgePoints(nHistoryID, coedgeID, out xyz, out unusedEndPt);
        }
        public static Boolean getCoedgeEndPoint(UInt64 nHistoryID, UInt64 coedgeID, out XYZ xyz)
        {
            XYZ unusedStartPt = null;
            return getCoedgePoints(nHistoryID, coedgeID, out unusedStartPt, out xyz);
        }

        /// <summary>
        /// Returns the count of whatever list the vertex query leaves in vertexIds; the query's
        /// success flag is not consulted.
        /// </summary>
        public static Int32 getVertexIdsFromCoedge(UInt64 nHistoryId, UInt64 coedgeId, out ArrayList vertexIds)
        {
            WSMAPI.APIGetObjectsByTypeReadOnly(nHistoryId, coedgeId, APIWSMConstants.APIObjectType.WSM_VERTEX, out vertexIds, false);
            return vertexIds.Count;
        }

        /// <summary>
        /// Linear scan of the vertices found under f1 for the given vertex id; returns false when
        /// the query fails.
        /// </summary>
        public static Boolean hasVertex(UInt64 nHistoryId, UInt64 f1, UInt64 vertex)
        {
            ArrayList f1Vertices = null;
            Boolean retVal = WSMAPI.APIGetObjectsByTypeReadOnly(nHistoryId, f1, APIWSMConstants.APIObjectType.WSM_VERTEX, out f1Vertices, false);
            if (retVal)
                for (Int32 i = 0; i < f1Vertices.Count; i++)
                {
                    if ((UInt64)f1Vertices[i] == vertex)
                        return true;
                }

            return false;
        }

        /// <summary>
        /// Collects the face across each coedge's partner, one entry per coedge with a partner, in
        /// coedge order. A face that shares several edges with this one appears several times. An
        /// entry is APIINVALID_ID when the partner's face lookup does not yield exactly one face.
        /// </summary>
        public static void getAdjacentFaces(UInt64 nHistoryId, UInt64 faceId, out ArrayList adjacentFaceIds)
        {
            adjacentFaceIds = new ArrayList();
            getCoedgeIdsFromFace(nHistoryId, faceId, out ArrayList coedgeIds);
            if (coedgeIds != null)
            {
                for (Int32 i = 0; i < coedgeIds.Count; i++)
                {
                    UInt64 coedgePartnerId = getCoedgePartner(nHistoryId, (UInt64)(coedgeIds[i]));
                    if (coedgePartnerId != APIWSMConstants.APIINVALID_ID)
                    {
                        adjacentFaceIds.Add(getFaceIdFromCoedge(nHistoryId, coedgePartnerId));
                    }
                }
            }
        }

        /// <summary>
        /// Returns the face count, or -1 when the query fails; faceIds is whatever the query wrote.
        /// </summary>
        public static Int32 getFaceIdsFromBody(UInt64 nHistoryId, UInt64 bodyId, out ArrayList faceIds)
        {
            if (WSMAPI.APIGetObjectsByTypeReadOnly(nHistoryId, bodyId, APIWSMConstants.APIObjectType.WSM_FACE,
                                                   out faceIds, false))
            {
                return faceIds.Count;
            }
            return -1;
        }

        /// <summary>
        /// Picks out the face coedges whose edge is one of siblingIds, then finds the head of that
        /// run (its previous coedge is not in the run) and the tail (its next coedge is not in the
        /// run). For face coedges [c1..c5] where c2, c3 and c4 belong to the curve: c2 is the head
        /// and c4 is the tail. startPoint is the start of c2, pointOnCurve is the end of c2 (shared
        /// with c3), and endPoint is the end of c4.
        /// </summary>
        public static Boolean getCurvePoints(UInt64 nHistoryId, UInt64 faceId,
            ArrayList siblingIds, out XYZ startPoint, out XYZ endPoint, out XYZ pointOnCurve)
        {
            startPoint = endPoint = pointOnCurve = null;

            getCoedgeIdsFromFace(nHistoryId, faceId, out ArrayList coedgeIds);

            ArrayList coedgeIdsOfCurve = new ArrayList();
            if (coedgeIds != null)
            {
                for (Int32 i = 0; i < coedgeIds.Count; i++)
                {
                    UInt64 edgeId = getEdgeIdFromCoedge(nHistoryId, (UInt64)(coedgeIds[i]));
                    // ArrayList.Contains compares boxed UInt64 values by Equals, so matching is by
                    // id value.
                    if (siblingIds.Contains(edgeId))
                    {
                        coedgeIdsOfCurve.Add((UInt64)(coedgeIds[i]));
                    }
                }
            }
            if (coedgeIdsOfCurve.Count == 0)
                return false;

            //Below try to get the current start/end point of this curve, which would be
            //later used as hint to get the full wsmCurve from this piece of curve.

            UInt64 firstCoedgeId = APIWSMConstants.APIINVALID_ID, lastCoedgeId = APIWSMConstants.APIINVALID_ID;
            // If the curve's coedges occur as several separate runs, later heads and tails
            // overwrite earlier ones. If they close a full cycle, no head or tail is found and
            // both ids stay APIINVALID_ID.
            foreach (UInt64 coedgeIdOfCurve in coedgeIdsOfCurve)
            {
                UInt64 prevCoedgeId = AXMImporter_WSMUtility.getPrevCoedge(nHistoryId, coedgeIdOfCurve);
                if (!coedgeIdsOfCurve.Contains(prevCoedgeId))
                {
                    //coedgeOfCurve is head
                    firstCoedgeId = coedgeIdOfCurve;
                }

                UInt64 nextCoedgeId = AXMImporter_WSMUtility.getNextCoedge(nHistoryId, coedgeIdOfCurve);
                if (!coedgeIdsOfCurve.Contains(nextCoedgeId))
                {
                    //coedgeOfCurve is tail
                    lastCoedgeId = coedgeIdOfCurve;
                }
            }

            // The return value is true whenever some coedge matched; the results of these point
            // lookups are not checked.
            AXMImporter_WSMUtility.getCoedgeStartPoint(nHistoryId, firstCoedgeId, out startPoint);
            AXMImporter_WSMUtility.getCoedgeEndPoint(nHistoryId, firstCoedgeId, out pointOnCurve);
            AXMImporter_WSMUtility.getCoedgeEndPoint(nHistoryId, lastCoedgeId, out endPoint);
            return true;
        }

        /// <summary>
        /// Returns the first coedge of the edge that also belongs to the face, or APIINVALID_ID
        /// when either query fails or the edge has no coedge on that face.
        /// </summary>
        public static UInt64 getCoedgeIdOnFaceFromEdge(UInt64 nHistoryId, UInt64 faceId, UInt64 edgeId)
        {
            ArrayList edgeCoedgeIds = null;
            if (WSMAPI.APIGetObjectsByTypeReadOnly(nHistoryId, edgeId, APIWSMConstants.APIObjectType.WSM_COEDGE, out edgeCoedgeIds, true))
            {
                ArrayList faceCoedgeIds = null;
                if (WSMAPI.APIGetObjectsByTypeReadOnly(nHistoryId, faceId, APIWSMConstants.APIObjectType.WSM_COEDGE, out faceCoedgeIds, false))
                {
                    for (Int32 i = 0; i < edgeCoedgeIds.Count; i++)
                    {
                        if (faceCoedgeIds.Contains(edgeCoedgeIds[i]))
                        {
                            return (UInt64)(edgeCoedgeIds[i]);
                        }
                    }
                }
            }
            return APIWSMConstants.APIINVALID_ID;
        }

        /// <summary>
        /// Starts from an identity transform and copies the WSM axes and origin component by
        /// component. The axis vectors are copied as given, with no normalization.
        /// </summary>
        public static Transform ConvertWSMTransformToRevitTransform(APITransf3d wsmTransform)
        {
            APIVector3d xDir = wsmTransform.xDir();
            APIVector3d yDir = wsmTransform.yDir();
            APIVector3d zDir = wsmTransform.zDir();
            APIPoint3d origin = wsmTransform.origin();

            Transform result = Transform.CreateTranslation(XYZ.Zero);
            result.BasisX = new XYZ(xDir[0], xDir[1], xDir[2]);
            result.BasisY = new XYZ(yDir[0], yDir[1], yDir[2]);
            result.BasisZ = new XYZ(zDir[0], zDir[1], zDir[2]);
            result.Origin = new XYZ(origin[0], origin[1], origin[2]);
            return result;
        }
    }
}
