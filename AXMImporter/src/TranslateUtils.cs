/*
 * Turns geometry from a WSM modeling history into Revit elements in a family document, appending
 * each new element id to the caller's elemIds list. Bodies and non-owned faces are rebuilt face by
 * face through BRepBuilder into generic-model DirectShapes. A body that fails there is written to
 * a temporary SAT file and imported. A second route builds revolve, loft or extrusion forms from
 * cap-face pairs found by walking coedge adjacency. Loose edges become model lines, arcs or
 * Hermite splines, with sibling edges grouped so that one curve covers them. Failures are mostly
 * logged and reported as false.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.ApplicationServices;
using WSMDotNetWrapper;

namespace AXMImporter
{
    /// <summary>
    /// Holds only static methods and no fields, so no state carries over between calls. The shared
    /// state lives in the WSM history and in the Revit documents and elemIds list that callers pass
    /// in.
    /// </summary>
    class TranslateUtils
    {
        /// <summary>
        /// Chooses a strategy for one body. CanCreateDirectShapes decides between the BRepBuilder
        /// DirectShape route and the form route; if the chosen route fails, the body is exported
        /// alone to SAT and imported as an ImportInstance. revitDoc is passed on only to the
        /// DirectShape route, which uses it when resolving materials, and categoryName matters only
        /// on the form route. The result is true when any attempt succeeded.
        /// </summary>
        public static bool TranslateBody(Autodesk.Revit.ApplicationServices.Application revitApp,
            Document revitDoc, Document familyDoc, UInt64 historyId, UInt64 bodyId, string bodyName, string categoryName, StreamWriter logger, ref IList<ElementId> elemIds)
        {
            bool translated = false;

            if (CanCreateDirectShapes(familyDoc))
            {
                // A body without vertices returns true here with no element added, so the SAT
                // fallback is skipped for it.
                translated = CreateDirectShapeFromWSMBody(historyId, bodyId, revitDoc, familyDoc, ref elemIds, logger);

                if (!translated)
                {
                    // try import the body as an ImportInstance
                    ArrayList bodyIds = new ArrayList();
                    // The SAT export takes a list of ids, so the single body id is wrapped;
                    // bodyName becomes the temporary file name.
                    bodyIds.Add(bodyId);
                    translated = TranslatedToImportInstance(familyDoc, historyId, bodyIds, bodyName, logger, ref elemIds);
                }
            }
            else
            { 
                // Generic Category - Form, Extrusion, SAT
                if (FamilyCategoryHelper.CanCategoryBeCreatedUsingForm(categoryName))
                {
                    // Tries a revolved sphere or hemisphere first, then lofts between cap-face
                    // pairs.
                    translated = TranslateToFormElement(revitApp, familyDoc, historyId, bodyId, logger, ref elemIds);
                }
                else
                {
                    // The extrusion search asks GetLoftOrExtrusionInfos for pairs whose side faces
                    // are perpendicular to both caps.
                    translated = TranslateToExtrusionElement(revitApp, familyDoc, historyId, bodyId, logger, ref elemIds);
                }

                if (!translated)
                {
                    // try import the body as an ImportInstance
                    ArrayList bodyIds = new ArrayList();
                    bodyIds.Add(bodyId);
                    translated = TranslatedToImportInstance(familyDoc, historyId, bodyIds, bodyName, logger, ref elemIds);
                }
            }

            return translated;
        }

        /// <summary>
        /// Turns each free edge into one curve element, testing in a fixed order: circle first,
        /// then spline, then a straight line. The circle and spline tests return a sibling list
        /// that is marked processed, so a circle split into, say, eight edges yields one arc
        /// element instead of eight. Each curve is made in its own transaction, so a failed edge
        /// only writes to the log and the remaining edges still go through.
        /// </summary>
        public static bool TranslateNonownedEdges(Autodesk.Revit.ApplicationServices.Application revitApp, Document familyDoc, UInt64 historyId, ArrayList edgeIds, StreamWriter logger, ref IList<ElementId> elemIds)
        {
            // A linear-search list of edge ids already covered by an earlier curve; Contains makes
            // the whole walk quadratic in the edge count.
            ArrayList processed = new ArrayList();

            foreach (UInt64 edgeId in edgeIds)
            {
                if (!processed.Contains(edgeId))
                {
                    // check if the edge is an arc/circle or a spline
                    double radius = 0.0;
                    XYZ center = null;
                    XYZ normal = null;
                    ArrayList sibEdges = null;
                    if (AXMImporter_WSMUtility.isEdgeOnCircle(historyId, edgeId, out radius, out center, out normal, out sibEdges))
                    {
                        processed.AddRange(sibEdges);
                        // The siblings were marked processed before this call, so if the arc fails
                        // they are not retried as splines or lines; only the log records it.
                        if (!TranslateEdgesToArcElement(revitApp, familyDoc, historyId, sibEdges, center, normal, radius, logger, ref elemIds))
                        {
                            Utils.log(logger, "Fail to translate edge " + edgeId.ToString() + " to circle or arc", false);
                        }
                    }
                    else
                    {
                        IList<XYZ> controlPoints = null;
                        bool closed = false;
                        XYZ startTangent = null, endTangent = null;
                        ArrayList sibEdges2 = null;
                        if (AXMImporter_WSMUtility.isEdgeOnSpline(historyId, edgeId, out controlPoints, out closed, out startTangent, out endTangent, out sibEdges2))
                        {
                            processed.AddRange(sibEdges2);
                            if (!TranslateEdgesToSplineElement(revitApp, familyDoc, historyId, sibEdges2, controlPoints, closed, startTangent, endTangent, logger, ref elemIds))
                            {
                                Utils.log(logger, "Fail to translate edge " + edgeId.ToString() + " to spline", false);
                            }
                        }
                        else
                        {
                            // translate the edge to a line
                            processed.Add(edgeId);
                            // A straight edge covers only its own id, which was added to processed
                            // just above.
                            if (!TranslateEdgeToLineElement(revitApp, familyDoc, historyId, edgeId, logger, ref elemIds))
                            {
                                Utils.log(logger, "Fail to translate edge " + edgeId.ToString() + " to line", false);
                            }
                        }
                    }
                }
            }

            // Per-edge failures are only logged. The result is true whatever happened, so callers
            // cannot detect a missing edge from it.
            return true;
        }

        /// <summary>
        /// Converts a set of faces that belong to no body into DirectShapes, one per face, as all
        /// or nothing. Null arguments, an invalid history id and an empty list each log a message
        /// and return false before anything is created.
        /// </summary>
        public static bool TranslateNonownedFaces(Document revitDoc, Document familyDoc, UInt64 historyId, ArrayList faceIds, StreamWriter logger, ref IList<ElementId> elemIds)
        {
            if (familyDoc == null
             || historyId == APIWSMConstants.APIINVALID_ID
             || faceIds == null)
            {
                Utils.log(logger, "TranslateNonownedFaces Error: Invalid arguments of function TranslateNonownedFaces()", false);
                return false;
            }

            if (faceIds.Count == 0)
            {
                Utils.log(logger, "TranslateNonownedFaces Error: faceIds is empty", false);
                return false;
            }

            if (CanCreateDirectShapes(familyDoc))
            {
                // Two transaction groups, one per document, bracket every per-face transaction. A
                // failure can then undo, in one step, the DirectShapes in familyDoc and whatever
                // the per-face work changed in revitDoc.
                using (TransactionGroup txFamilyGroup = new TransactionGroup(familyDoc))
                {
                    using (TransactionGroup txGroup = new TransactionGroup(revitDoc))
                    {
                        // The groups start outer to inner, family group first, and are closed
                        // below in the reverse order.
                        txFamilyGroup.Start("create non-owned faces");
                        txGroup.Start("create non-owned faces");

                        // Holds only the latest face's result. The loop stops at the first face
                        // that fails, so reaching the check below with true means every face
                        // succeeded.
                        bool translated = false;
                        foreach (UInt64 faceId in faceIds)
                        {
                            translated = CreateDirectShapeFromWSMBody(historyId, faceId, revitDoc, familyDoc, ref elemIds, logger);

                            if (!translated)
                            {
                                break;
                            }
                        }

                        // The inner group is committed before the outer one, mirroring the start
                        // order.
                        if (translated)
                        {
                            txGroup.Commit();
                            txFamilyGroup.Commit();
                        }
                        else
                        {
                            // Rolling back discards the shapes made for earlier faces in this call
                            // as well, not only the failing one.
                            txGroup.RollBack();
                            txFamilyGroup.RollBack();
                            return false;
                        }
                    }
                }
            }
            else
            {
                // A null bodyName makes the SAT file name a fresh GUID; all faces go into one file
                // and one import.
                bool translated = TranslatedToImportInstance(familyDoc, historyId, faceIds, null, logger, ref elemIds);
                if (!translated)
                {
                    Utils.log(logger, "TranslateNonownedFaces Error: Failure to translate faces as ImportInstance", false);
                    return false;
                }
            }

            return true;
        }

        // helper functions
        private static Autodesk.Revit.DB.Plane CreatePlaneByNormalAndOrigin(Autodesk.Revit.ApplicationServices.Application app, XYZ normal, XYZ origin)
        {
            // Wraps Plane.CreateByNormalAndOrigin: the plane passes through origin and is
            // perpendicular to normal. Every sketch plane in this class is built through it; the
            // BRepBuilder face planes are not.
            return Autodesk.Revit.DB.Plane.CreateByNormalAndOrigin(normal, origin);
        }

        /// <summary>
        /// Draws one straight edge as a model line in its own transaction. If the edge end points
        /// cannot be read, nothing is drawn, yet the transaction is still committed and its status
        /// decides the result. Any exception is logged and returns false without committing;
        /// disposing the started transaction then discards its changes.
        /// </summary>
        private static bool TranslateEdgeToLineElement(Autodesk.Revit.ApplicationServices.Application revitApp, Document familyDoc, UInt64 historyId, UInt64 edgeId, StreamWriter logger, ref IList<ElementId> elemIds)
        {
            using (Transaction txLine = new Transaction(familyDoc))
            {
                txLine.Start("create line element");

                try
                {
                    // try to create a line
                    APIPoint3d start = null, end = null;
                    if (WSMAPI.APIGetEdgePointsReadOnly(historyId, edgeId, out start, out end))
                    {
                        // APIPoint3d coordinates are copied straight into XYZ, with no unit
                        // conversion.
                        XYZ startPt = new XYZ(start.x, start.y, start.z);
                        XYZ endPt = new XYZ(end.x, end.y, end.z);

                        // CreateBound throws when the two points are closer than Revit's
                        // short-curve tolerance; the catch turns that into false.
                        Line line = Line.CreateBound(startPt, endPt);

                        // The sketch plane passes through the start point, with the normal that
                        // Utils derives from the line direction. NewModelCurve requires the line
                        // to lie in that plane.
                        XYZ normal = Utils.getNormalizedNormalOfPlaneContainingLine(endPt - startPt);
                        Autodesk.Revit.DB.Plane plane = CreatePlaneByNormalAndOrigin(revitApp, normal, startPt);
                        SketchPlane sketchPlane = SketchPlane.Create(familyDoc, plane);
                        ModelCurve line_c = familyDoc.FamilyCreate.NewModelCurve(line, sketchPlane);
                        elemIds.Add(line_c.Id);
                    }
                }
                catch (Exception ex)
                {
                    Utils.logException(logger, ex, "TranslateEdgeToLineElement", false);
                    return false;
                }

                return (TransactionStatus.Committed == txLine.Commit());
            }
        }

        /// <summary>
        /// Replaces a chain of sibling edges lying on one circle with a single Arc model curve. The
        /// edges are taken as ordered, so the start of the first edge, the end of the middle edge
        /// and the end of the last edge are three points along the circle. If the first start and
        /// the last end coincide, the chain closes and a full circle of the given radius is drawn
        /// around center. For 4 edges the middle index is (4-1)/2 = 1, so the end of the second
        /// edge is the through point.
        /// </summary>
        private static bool TranslateEdgesToArcElement(Autodesk.Revit.ApplicationServices.Application revitApp, Document familyDoc, UInt64 historyId, ArrayList edgeIds, XYZ center, XYZ normal, double radius, StreamWriter logger, ref IList<ElementId> elemIds)
        {
            using (Transaction txArc = new Transaction(familyDoc))
            {
                txArc.Start("create arc element");

                try
                {
                    int edgesCount = edgeIds.Count;

                    // One edge alone is rejected. A single-edge circle therefore reaches the
                    // caller's failure log, and that edge is not drawn as a line either.
                    if (edgesCount < 2)
                    {
                        txArc.RollBack();
                        return false;
                    }

                    // Build an arc using 3 points
                    // we need 3 points on the arc: start, end, and mid
                    // and a sketch plane that contain all 3 points
                    Autodesk.Revit.DB.Plane plane = CreatePlaneByNormalAndOrigin(revitApp, normal, center);
                    // Both the full-circle plane and the model curve's sketch plane pass through
                    // center with the given normal, so the arc lies in the sketch plane.
                    SketchPlane sketchPlane = SketchPlane.Create(familyDoc, plane); // sketch plane

                    // we know the edges are ordered
                    UInt64 edgeId0 = (UInt64)edgeIds[0];
                    // The middle edge is index (count-1)/2; for example, 2 edges give index 0 and 5
                    // edges give index 2. Its end point is used as the point through which the arc
                    // passes.
                    UInt64 edgeId1 = (UInt64)edgeIds[(edgesCount - 1) / 2];
                    UInt64 edgeId2 = (UInt64)edgeIds[edgesCount - 1];

                    // dummy receives whichever edge end point is not needed and is reused for each
                    // read.
                    APIPoint3d startPt3d = null, dummy = null;
                    if (!WSMAPI.APIGetEdgePointsReadOnly(historyId, edgeId0, out startPt3d, out dummy))
                    {
                        txArc.RollBack();
                        return false;
                    }

                    XYZ startPt = new XYZ(startPt3d.x, startPt3d.y, startPt3d.z);

                    // Each of the three reads rolls back and returns false on failure, before any
                    // curve is made.
                    if (!WSMAPI.APIGetEdgePointsReadOnly(historyId, edgeId1, out dummy, out APIPoint3d midPt3d))
                    {
                        txArc.RollBack();
                        return false;
                    }

                    XYZ midPt = new XYZ(midPt3d.x, midPt3d.y, midPt3d.z);

                    if (!WSMAPI.APIGetEdgePointsReadOnly(historyId, edgeId2, out dummy, out APIPoint3d endPt3d))
                    {
                        txArc.RollBack();
                        return false;
                    }

                    XYZ endPt = new XYZ(endPt3d.x, endPt3d.y, endPt3d.z);

                    Arc arc = null;
                    // Coinciding ends, within IsAlmostEqualTo tolerance, mean the ordered chain
                    // closes on itself. Three points with equal ends cannot define an arc, so the
                    // plane-based overload is used.
                    if (startPt.IsAlmostEqualTo(endPt))
                    {
                        // Angles 0 to 2π give a closed circle centred at the plane origin, which
                        // is center.
                        arc = Arc.Create(plane, radius, 0.0, 2.0 * Math.PI);
                    }
                    else
                    {
                        // Arc.Create takes the two end points first and the point on the arc last.
                        arc = Arc.Create(startPt, endPt, midPt);
                    }
                    ModelCurve arc_c = familyDoc.FamilyCreate.NewModelCurve(arc, sketchPlane);
                    elemIds.Add(arc_c.Id);
                }
                catch (Exception ex)
                {
                    Utils.logException(logger, ex, "TranslateEdgesToArcElement", false);
                    return false;
                }

                // The commit status decides the result; the catch path returns without committing.
                return (TransactionStatus.Committed == txArc.Commit());
            }
        }

        /// <summary>
        /// Turns one spline made of sibling edges into model curves. A closed spline is drawn as
        /// two open halves on a sketch plane through the first control points. An open spline is
        /// drawn as a CurveByPoints through new ReferencePoints, one per control point.
        /// </summary>
        private static bool TranslateEdgesToSplineElement(Autodesk.Revit.ApplicationServices.Application revitApp, Document familyDoc, UInt64 historyId, ArrayList edgeIds,
            IList<XYZ> controlPoints, bool closed, XYZ startTangent, XYZ endTangent, StreamWriter logger, ref IList<ElementId> elemIds)
        {
            using (Transaction txSpline = new Transaction(familyDoc))
            {
                txSpline.Start("create spline element");

                try
                {
                    if (closed)
                    {
                        Autodesk.Revit.DB.Plane clPlane = null;
                        SketchPlane sketchPlane = null;
                        // Fewer than two control points are logged and return false, leaving the
                        // transaction uncommitted.
                        if (controlPoints.Count < 2)
                        {
                            Utils.log(logger, "ERROR: Invalid parameter - controlPoints. Should have more than 2 control points.", false);
                            return false;
                        }

                        XYZ p0 = controlPoints[0];
                        XYZ p1 = controlPoints[1];
                        // Two points only give a line, so the plane uses a normal derived from
                        // that line. Three or more points use the normal (p1 - p0) × (p2 - p1) of
                        // the plane through the first three points.
                        if (controlPoints.Count == 2)
                        {
                            XYZ clNormal = Utils.getNormalizedNormalOfPlaneContainingLine(p1 - p0);
                            clPlane = CreatePlaneByNormalAndOrigin(revitApp, clNormal, p0);
                        }
                        else
                        {
                            XYZ p2 = controlPoints[2];
                            clPlane = CreatePlaneByNormalAndOrigin(revitApp, (p1 - p0).CrossProduct(p2 - p1), p0);
                        }

                        sketchPlane = SketchPlane.Create(familyDoc, clPlane);

                        HermiteSplineTangents tsa = new HermiteSplineTangents();
                        HermiteSpline spline = null;

                        // Two zero tangents let HermiteSpline choose its own end tangents;
                        // otherwise both tangents are normalized and imposed.
                        if (startTangent.IsZeroLength() && endTangent.IsZeroLength())
                        {
                            spline = HermiteSpline.Create(controlPoints, closed);
                        }
                        else
                        {
                            tsa.StartTangent = startTangent.Normalize();
                            tsa.EndTangent = endTangent.Normalize();
                            spline = HermiteSpline.Create(controlPoints, closed, tsa);
                        }

                        // ComputeDerivatives at normalized parameters 0 and 1 returns a transform
                        // whose BasisX is the first derivative. These become the imposed unit
                        // tangents of an open spline through the same control points.
                        tsa.StartTangent = spline.ComputeDerivatives(0, true).BasisX.Normalize();
                        tsa.EndTangent = spline.ComputeDerivatives(1, true).BasisX.Normalize();
                        HermiteSpline newSpline = HermiteSpline.Create(controlPoints, false, tsa);

                        // Worked example: end parameters 0 and 1 give midPoint 0.5. Pass 0 bounds
                        // the clone to [0, 0.5] and pass 1 to [0.5, 1], so the two pieces meet at
                        // midPoint. The variables end and start below hold the lower and upper
                        // bound respectively.
                        double midPoint = (newSpline.GetEndParameter(1) - newSpline.GetEndParameter(0))/2;
                        for (int i = 0; i < 2; i++)
                        {
                            double endPoint = newSpline.GetEndParameter(i);

                            // On termine un arc sur deux.
                            double end = (endPoint > midPoint) ? midPoint : endPoint;
                            double start = (endPoint > midPoint) ? endPoint : midPoint;
                            // Each piece is a clone, so MakeBound on one piece leaves newSpline
                            // unchanged for the next pass.
                            Curve newCurve = newSpline.Clone();
                            newCurve.MakeBound(end, start);
                            // Both pieces share the sketch plane and each gets its own ModelCurve,
                            // so a closed spline adds two ids.
                            ModelCurve spline_c = familyDoc.FamilyCreate.NewModelCurve(newCurve, sketchPlane);
                            elemIds.Add(spline_c.Id);
                        }
                    }
                    else
                    {
                        // Open spline: one ReferencePoint per control point, in order, followed by
                        // one CurveByPoints through them.
                        ReferencePointArray rpArr = new ReferencePointArray();
                        foreach (XYZ cp in controlPoints)
                        {
                            ReferencePoint rp = familyDoc.FamilyCreate.NewReferencePoint(cp);
                            rpArr.Append(rp);
                        }

                        if (closed)
                        {
                            // Close the loop. The start and end control points are the same.
                            familyDoc.FamilyCreate.NewReferencePoint(controlPoints[0]);
                        }

                        // The id recorded is that of the CurveByPoints; the reference points are
                        // not added to elemIds.
                        CurveByPoints curveByPoints = familyDoc.FamilyCreate.NewCurveByPoints(rpArr);
                        elemIds.Add(curveByPoints.Id);
                    }
                }
                catch (Exception ex)
                {
                    Utils.logException(logger, ex, "TranslateEdgesToSplineElement", false);
                    return false;
                }

                return (TransactionStatus.Committed == txSpline.Commit());
            }
        }

        /// <summary>
        /// A body that is not a single sphere or hemisphere falls through to the loft builder.
        /// </summary>
        private static bool TranslateToFormElement(Autodesk.Revit.ApplicationServices.Application revitApp, Document familyDoc, UInt64 historyId, UInt64 bodyId, StreamWriter logger, ref IList<ElementId> elemIds)
        {
            bool translated = (TranslateSphereToFormElement(revitApp, familyDoc, historyId, bodyId, logger, ref elemIds));
            if (!translated)
            {
                translated = TranslateGenericBodyToFormElement(revitApp, familyDoc, historyId, bodyId, logger, ref elemIds);
            }
            return translated;
        }

        /// <summary>
        /// Lofts each cap-face pair found by GetLoftOrExtrusionInfos, with extrusion set to false
        /// so that slanted side faces are allowed. All lofts share one transaction, so any failure,
        /// reported by an exception, discards every loft from this body and returns false. Pairs
        /// with an invalid face id are skipped without error.
        /// </summary>
        private static bool TranslateGenericBodyToFormElement(Autodesk.Revit.ApplicationServices.Application revitApp, Document familyDoc, UInt64 historyId, UInt64 bodyId, StreamWriter logger, ref IList<ElementId> elemIds)
        {
            IList<WSMLoftOrExtrusionFaceInfo> infos = new List<WSMLoftOrExtrusionFaceInfo>();
            if (!GetLoftOrExtrusionInfos(historyId, bodyId, infos, false)) // loft
            {
                return false;
            }

            using (Transaction txLoft = new Transaction(familyDoc))
            {
                txLoft.Start("create loft element");

                try
                {
                    foreach (WSMLoftOrExtrusionFaceInfo faceInfo in infos)
                    {
                        UInt64 f1 = faceInfo.f1;
                        UInt64 f2 = faceInfo.f2;

                        XYZ pref1 = null, pref2 = null;
                        // Preferred start points exist only for pairs of full circles. Each
                        // becomes the start of its profile's circle, so the two profiles line up.
                        if (faceInfo.hasPreferredStartPoint)
                        {
                            pref1 = faceInfo.p1;
                            pref2 = faceInfo.p2;
                        }
                        if (AXMImporterUtility.isValidWSMId(f1) && AXMImporterUtility.isValidWSMId(f2))
                        {
                            // loft f1 and f2
                            XYZ norm = null;
                            // The normal of f1 is given to both profiles as their preferred
                            // normal. Each face normal is flipped where needed to agree with it,
                            // so the arcs of both profiles are oriented against the same
                            // direction.
                            AXMImporter_WSMUtility.getFaceNormal(historyId, f1, out norm);

                            ReferenceArrayArray profiles = new ReferenceArrayArray();
                            ReferenceArray profile1 = new ReferenceArray();
                            CreateModelCurvesAndAddToReferenceArray(revitApp, familyDoc, historyId, f1, profile1, pref1, norm);
                            profiles.Append(profile1);

                            ReferenceArray profile2 = new ReferenceArray();
                            CreateModelCurvesAndAddToReferenceArray(revitApp, familyDoc, historyId, f2, profile2, pref2, norm);
                            profiles.Append(profile2);

                            // The first argument, true, asks for a solid form. A null or invalid
                            // result is turned into an exception, so the catch handles it like any
                            // other failure.
                            Form loft = familyDoc.FamilyCreate.NewLoftForm(true, profiles);

                            if (null == loft || loft.Id == ElementId.InvalidElementId)
                            {
                                throw new Exception("Translation Error");
                            }
                            elemIds.Add(loft.Id);
                        }
                    }

                    // The commit status is not checked; reaching this point returns true.
                    txLoft.Commit();
                }
                catch (Exception ex)
                {
                    Utils.logException(logger, ex, "TranslateGenericBodyToFormElement", false);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Recognises a body that is one full sphere or one hemisphere and rebuilds it as a revolve
        /// form. The faces of the first sphere found, together with the sibling list
        /// APIIsFaceOnSphereReadOnly returns, are marked processed; a second sphere group ends the
        /// attempt. Faces off the sphere matter only if one of them is a full circle. Example: four
        /// faces, three on the sphere plus one circular disc, give 3 = 4 - 1 with a full circle, so
        /// the body counts as a hemisphere.
        /// </summary>
        private static bool TranslateSphereToFormElement(Autodesk.Revit.ApplicationServices.Application revitApp, Document familyDoc, UInt64 historyId, UInt64 bodyId, StreamWriter logger, ref IList<ElementId> elemIds)
        {
            ArrayList faceIds = null;
            WSMAPI.APIGetObjectsByTypeReadOnly(historyId, bodyId, APIWSMConstants.APIObjectType.APIFace, out faceIds, false);

            if (faceIds.Count == 0)
            {
                return false;
            }

            XYZ x = null, y = null, z = null, c = null;
            double radius = 0.0;
            bool foundFullCircle = false;
            int numberofSphereFaces = 0;
            ArrayList processed = new ArrayList();

            foreach (UInt64 faceId in faceIds)
            {
                if (!processed.Contains(faceId))
                {
                    // see if any adjacent faces also form a sphere
                    ArrayList sibSphereFaceIds = null;
                    APIPoint3d center = null;
                    APIUnitVector3d xdir = null, ydir = null;
                    double sphereRadius = 0.0;
                    bool isSphere = false;

                    if (WSMAPI.APIIsFaceOnSphereReadOnly(historyId, faceId, out sphereRadius, out center, out ydir, out xdir, out sibSphereFaceIds, out isSphere) && isSphere)
                    {
                        // A second, separate sphere group means the body is not one sphere.
                        // Returning false lets the caller fall back to the loft builder.
                        if (numberofSphereFaces > 0)
                        {
                            // more than one sphere??  Return false and try other options.
                            return false;
                        }

                        processed.AddRange(sibSphereFaceIds);
                        radius = sphereRadius;
                        numberofSphereFaces = sibSphereFaceIds.Count;
                        x = new XYZ(xdir.x, xdir.y, xdir.z);
                        y = new XYZ(ydir.x, ydir.y, ydir.z);
                        // z completes a frame with x and y. x and z span the plane of the profile
                        // arc, and y is that plane's normal.
                        z = y.CrossProduct(x);
                        c = new XYZ(center.x, center.y, center.z);
                    }
                    else
                    {
                        // see if face is a full circle
                        if (AXMImporter_WSMUtility.isFullCircle(historyId, faceId))
                        {
                            foundFullCircle = true;
                        }
                        processed.Add(faceId);
                    }
                }
            }

            // Full sphere: every face lies on the sphere. Hemisphere: all faces but one lie on it,
            // and some non-spherical face is a full circle.
            bool isHemisphere = ((foundFullCircle && numberofSphereFaces == faceIds.Count - 1));
            bool isFullSphere = ((numberofSphereFaces == faceIds.Count));
            if (isHemisphere || isFullSphere)
            {
                // a sphere of rotation
                // X is dir to set ref plane width = min(X, Y) -> (X), max(Y->Z) -> start profile, min(Y->-Z) = end profile
                XYZ minX = c + (x * radius);
                // minX and minZ are the two ends of the diameter along x, and minY lies on the
                // circle a quarter turn between them, toward -z. Example: c = (0,0,0), r = 1, x =
                // (1,0,0), z = (0,0,1) give (1,0,0), (0,0,-1) and (-1,0,0).
                XYZ minY = c - (z * radius);
                XYZ minZ = c - (x * radius);
                using (Transaction txSphere = new Transaction(familyDoc))
                {

                    txSphere.Start("create sphere element");

                    try
                    {
                        // The diameter from minX to minZ is the revolve axis. It is drawn as a
                        // model curve on the same sketch plane so that its Reference can be passed
                        // to NewRevolveForms.
                        Line refPlaneAxis = Line.CreateBound(minX, minZ);

                        //Create a work plane to place the reference plane into.
                        Autodesk.Revit.DB.Plane plane = CreatePlaneByNormalAndOrigin(revitApp, y, c);
                        SketchPlane sketchPlane = SketchPlane.Create(familyDoc, plane);

                        // Create the profile for rotation. This is comprised of a single line.
                        Reference pathToRotateProfileAbout = familyDoc.FamilyCreate.NewModelCurve(refPlaneAxis, sketchPlane).GeometryCurve.Reference;


                        // Build the profile to rotate about the reference plane line.
                        ReferenceArray arrProfile = new ReferenceArray();

                        // The profile arc runs from minX to minZ through minY.
                        Arc arc = Arc.Create(minX, minZ, minY);
                        ModelCurve arc1 = familyDoc.FamilyCreate.NewModelCurve(arc, sketchPlane);
                        arrProfile.Append(arc1.GeometryCurve.Reference);

                        // If it's not a full sphere... move along the path
                        if (isHemisphere)
                        {
                            // A hemisphere's profile is the closed half-disc: the arc plus the
                            // diameter running back from minZ to minX.
                            Line line2 = Line.CreateBound(minZ, minX);
                            ModelCurve diameterCurve = familyDoc.FamilyCreate.NewModelCurve(line2, sketchPlane);
                            arrProfile.Append(diameterCurve.GeometryCurve.Reference);
                        }

                        double startAngle = 0.0;
                        // Full sphere: the open semicircle is turned through 2π. Hemisphere: the
                        // half-disc is turned through π.
                        double endAngle = (isHemisphere) ? Math.PI : 2 * Math.PI;
                        // Rotate the profile to generate the sphere.

                        IList<Form> forms = familyDoc.FamilyCreate.NewRevolveForms(true, arrProfile, pathToRotateProfileAbout, startAngle, endAngle);

                        // NewRevolveForms can return more than one form, and every id is kept.
                        foreach (Form form in forms)
                        {
                            elemIds.Add(form.Id);
                        }
                        txSphere.Commit();

                        return true;
                    }
                    catch (Exception ex)
                    {
                        Utils.logException(logger, ex, "TranslateSphereToFormElement", false);
                        return false;
                    }
                }
            }
            // Neither a full sphere nor a hemisphere, so nothing was created.
            return false;
        }

        /// <summary>
        /// Finds one cap pair f1, f2 for a loft or extrusion among faces not yet in processedFaces.
        /// It writes the pair into faceInfo and returns true, or returns false when no face
        /// qualifies. Each pass picks as f1 the untried face with fewer than two loops, more than
        /// two edges and the smallest normal·Z. It then steps across f1's first coedge to a side
        /// face and walks that side to the opposite face, f2. Rejected candidates are marked and
        /// the search repeats. On success, f1, f2 and their neighbours join processedFaces.
        /// </summary>
        private static bool GetLoftOrExtrusionInfo(UInt64 historyId, UInt64 bodyId, ArrayList processedFaces, WSMLoftOrExtrusionFaceInfo faceInfo, bool canBeExtruded)
        {
            bool found = false;
            ArrayList edgeIds = null;

            // Obtain a list of face IDs and process until we have either: no faces left, or found a loft profile
            ArrayList faceIds = null;
            WSMAPI.APIGetObjectsByTypeReadOnly(historyId, bodyId, APIWSMConstants.APIObjectType.APIFace, out faceIds, false);

            // processed is indexed like faceIds and marks faces already tried as f1 in this call.
            // It outlives the retries of the while loop, so a rejected candidate is never picked
            // again and each pass either tries a new face or returns false.
            bool[] processed = new bool[faceIds.Count];
            // whether or not a face can be a valid loft or extrusion profile, you must start from this face.
            for (int i = 0; i < faceIds.Count; i++)
            {
                processed[i] = false;
            }

            while (!found)
            {
                // reset
                faceInfo.f1 = APIWSMConstants.APIINVALID_ID;

                // find top planar face
                int bestI = -1;
                // bestEdgesCount is kept so that f2 can be required to have the same edge count as
                // f1.
                int bestEdgesCount = 0;
                // Unit normals give dot products in [-1, 1], so the first candidate always beats
                // the start value of 2.0. Example: normals (0,0,-1) and (1,0,0) score -1 and 0, so
                // the downward-facing one wins.
                double bestNormDotZ = 2.0; // scalar
                for (int i = 0; i < faceIds.Count; i++)
                {
                    UInt64 faceId = (UInt64)faceIds[i];

                    // Both helpers write their id list into edgeIds; only the returned counts are
                    // used here.
                    int loopsCount = AXMImporter_WSMUtility.getLoopIdsFromFace(historyId, faceId, out edgeIds);
                    int edgesCount = AXMImporter_WSMUtility.getEdgeIdsFromFace(historyId, faceId, out edgeIds);

                    // it has only one loop
                    if (loopsCount < 2
                        && edgesCount > 2
                        && !processed[i]
                        && !processedFaces.Contains(faceId))
                    {
                        // it has either an arc or a line
                        // check if the normal of each face is [0, 0, 1]
                        XYZ norm = null;
                        AXMImporter_WSMUtility.getFaceNormal(historyId, faceId, out norm);
                        double dotValue = norm.DotProduct(XYZ.BasisZ);
                        // The strict comparison keeps the earliest face on ties.
                        if (dotValue < bestNormDotZ)
                        {
                            bestNormDotZ = dotValue;
                            faceInfo.f1 = faceId;
                            bestI = i;
                            bestEdgesCount = edgesCount;
                        }
                    }
                }

                // No candidate is left, so the result is false and processedFaces is left as it
                // was.
                if (AXMImporterUtility.isInvalidWSMId(faceInfo.f1))
                {
                    return false;
                }

                // found is set optimistically. Each check below can reset it, which sends the loop
                // back for the next-best candidate.
                processed[bestI] = true;
                found = true;

                // get one connected face with the same number of edges
                ArrayList coedgeIds = null;
                AXMImporter_WSMUtility.getCoedgeIdsFromFace(historyId, faceInfo.f1, out coedgeIds);

                // The partner of f1's first coedge runs along the same edge on the neighbouring
                // side face, connectedFace.
                UInt64 coedge = AXMImporter_WSMUtility.getCoedgePartner(historyId, (UInt64)coedgeIds[0]);
                UInt64 connectedFace = AXMImporter_WSMUtility.getFaceIdFromCoedge(historyId, coedge);

                int connectedFace_edgeCount = AXMImporter_WSMUtility.getEdgeIdsFromFace(historyId, connectedFace, out edgeIds);
                if (connectedFace_edgeCount == 4)
                {
                    // loft
                    // this face must be a tilted face with 4 edges
                    // get an adjacent face of nextCoedge->nextCoedge
                    UInt64 nextCoedge = AXMImporter_WSMUtility.getNextCoedge(historyId, coedge);
                    // Quad side face: taking the next coedge twice from the shared coedge reaches
                    // the opposite side, and the face across that edge is f2. Example: side
                    // coedges a (shared with f1), b, c and d give next(next(a)) = c.
                    nextCoedge = AXMImporter_WSMUtility.getNextCoedge(historyId, nextCoedge);
                    UInt64 connectedCoedge = AXMImporter_WSMUtility.getCoedgePartner(historyId, nextCoedge);
                    faceInfo.f2 = AXMImporter_WSMUtility.getFaceIdFromCoedge(historyId, connectedCoedge);
                }
                else if (connectedFace_edgeCount == 3)
                {
                    // extrusion
                    // this face must be a circular arc plus a line
                    UInt64 nextCoedge = AXMImporter_WSMUtility.getNextCoedge(historyId, coedge);
                    // Three-edge side face: prevCoedge is the coedge before the shared one on f1.
                    // f2 is then taken across a neighbouring coedge, chosen by whether nextFace
                    // and prevFace coincide.
                    UInt64 prevCoedge = AXMImporter_WSMUtility.getPrevCoedge(historyId, (UInt64)coedgeIds[0]);
                    UInt64 nextFace = AXMImporter_WSMUtility.getFaceIdFromCoedge(historyId, AXMImporter_WSMUtility.getCoedgePartner(historyId, nextCoedge));
                    UInt64 prevFace = AXMImporter_WSMUtility.getFaceIdFromCoedge(historyId, AXMImporter_WSMUtility.getCoedgePartner(historyId, prevCoedge));
                    if (nextFace == prevFace)
                    {
                        faceInfo.f2 = AXMImporter_WSMUtility.getFaceIdFromCoedge(historyId, AXMImporter_WSMUtility.getCoedgePartner(historyId, AXMImporter_WSMUtility.getNextCoedge(historyId, prevCoedge)));
                    }
                    else
                    {
                        faceInfo.f2 = AXMImporter_WSMUtility.getFaceIdFromCoedge(historyId, AXMImporter_WSMUtility.getCoedgePartner(historyId, AXMImporter_WSMUtility.getPrevCoedge(historyId, AXMImporter_WSMUtility.getCoedgePartner(historyId, nextCoedge))));
                    }
                }
                else
                {
                    // Side faces with any other edge count reject this f1.
                    found = false;
                }

                // validation
                // make sure f2 has at most one loop
                if (found && AXMImporter_WSMUtility.getLoopIdsFromFace(historyId, faceInfo.f2, out edgeIds) > 1)
                {
                    // f2 must have fewer than two loops.
                    found = false;
                }

                // make sure f2 has the same number of edges as f1.
                if (found && AXMImporter_WSMUtility.getEdgeIdsFromFace(historyId, faceInfo.f2, out edgeIds) != bestEdgesCount)
                {
                    // f2 must match f1's edge count; for example, a triangular cap needs a
                    // triangular opposite cap.
                    found = false;
                }

                // make sure end surfaces have at least 4 edges, if they do
                // then all coedges have partners on the same side
                // and all vertextes on the opposit surface

                // also make sure all side faces are perpendicular to
                // one or the other end surface when needed (extrusion vs loft).
                if (found && !ValidateSideFaces(historyId, faceInfo.f1, faceInfo.f2, canBeExtruded))
                {
                    // ValidateSideFaces demands perpendicular sides only when canBeExtruded is
                    // true, which is the extrusion case.
                    found = false;
                }

                // we also need to populate preferred start points for forms derived from full circles
                if (found && AXMImporter_WSMUtility.isFullCircle(historyId, faceInfo.f1)
                          && AXMImporter_WSMUtility.isFullCircle(historyId, faceInfo.f2))
                {
                    // try to get some preferred start points, this is especially needed for test family 3
                    // we don't want them to be swallowed, so
                    // we try to manually set the start point of the full circle
                    // so that the two faces have a secondary full circle edge
                    // that share the same starting point
                    ArrayList coedgeIds2 = null;
                    // For two full-circle caps, the side face's coedges are scanned for one whose
                    // partner lies on f1 or f2. The start of that coedge and the start of the
                    // coedge before it on the side face give p1 and p2, swapped when the match is
                    // on f2.
                    AXMImporter_WSMUtility.getCoedgeIdsFromFace(historyId, connectedFace, out coedgeIds2);

                    bool foundStartPoint = false;
                    for (int coedgeIdx = 0; coedgeIdx < coedgeIds2.Count; coedgeIdx++)
                    {
                        UInt64 coedgeId = (UInt64)coedgeIds2[coedgeIdx];
                        UInt64 coedgeId2 = AXMImporter_WSMUtility.getCoedgePartner(historyId, coedgeId);
                        UInt64 faceId2 = AXMImporter_WSMUtility.getFaceIdFromCoedge(historyId, coedgeId2);
                        if (faceId2 == faceInfo.f1)
                        {
                            // it is on f1, make a circle starting from here
                            AXMImporter_WSMUtility.getCoedgeStartPoint(historyId, coedgeId, out faceInfo.p1);
                            // get the prime - this is where the sweep is applied
                            UInt64 prevCoedgeId = AXMImporter_WSMUtility.getPrevCoedge(historyId, coedgeId);
                            AXMImporter_WSMUtility.getCoedgeStartPoint(historyId, prevCoedgeId, out faceInfo.p2);
                            foundStartPoint = true;
                        }
                        else if (faceId2 == faceInfo.f2)
                        {
                            // it is on f2, need to reverse the direction and set start point to this
                            AXMImporter_WSMUtility.getCoedgeStartPoint(historyId, coedgeId, out faceInfo.p2);
                            UInt64 prevCoedgeId = AXMImporter_WSMUtility.getPrevCoedge(historyId, coedgeId);
                            AXMImporter_WSMUtility.getCoedgeStartPoint(historyId, prevCoedgeId, out faceInfo.p1);
                            foundStartPoint = true;
                        }

                        if (foundStartPoint)
                        {
                            // got it
                            faceInfo.hasPreferredStartPoint = true;
                            // Only the first matching coedge sets the points.
                            break;
                        }
                    }
                }
            } // end while !found

            // f1 and f2 are added without a duplicate check, while their neighbours are added only
            // if missing. The caller stops once this list is as long as the body's face list.
            processedFaces.Add(faceInfo.f1);
            processedFaces.Add(faceInfo.f2);

            ArrayList connectedFaces = null;
            AXMImporter_WSMUtility.getAdjacentFaces(historyId, faceInfo.f1, out connectedFaces);

            // add all neighbors of f1
            foreach (UInt64 connectedFaceId in connectedFaces)
            {
                if (!processedFaces.Contains(connectedFaceId))
                {
                    processedFaces.Add(connectedFaceId);
                }
            }

            AXMImporter_WSMUtility.getAdjacentFaces(historyId, faceInfo.f2, out connectedFaces);

            foreach (UInt64 connectedFaceId in connectedFaces)
            {
                if (!processedFaces.Contains(connectedFaceId))
                {
                    processedFaces.Add(connectedFaceId);
                }
            }

            return true;
        }

        /// <summary>
        /// Accepts f2 only if every face across one of its coedges is a proper side face. A valid
        /// partner and face must exist, the side must have at most four edges and must not be f1,
        /// and the edge two coedges further round the side must have all its vertices on f1. With
        /// perpendicular set, each side normal must also be almost orthogonal to both cap normals.
        /// Any side that fails returns false at once.
        /// </summary>
        private static bool ValidateSideFaces(UInt64 nHistoryId, UInt64 f1, UInt64 f2, bool perpendicular)
        {
            ArrayList coedgeIds = null;
            AXMImporter_WSMUtility.getCoedgeIdsFromFace(nHistoryId, f2, out coedgeIds);

            for (int i = 0; i < coedgeIds.Count; i++)
            {
                UInt64 partner = AXMImporter_WSMUtility.getCoedgePartner(nHistoryId, (UInt64)coedgeIds[i]);
                if (AXMImporterUtility.isInvalidWSMId(partner))
                {
                    return false;
                }

                UInt64 side = AXMImporter_WSMUtility.getFaceIdFromCoedge(nHistoryId, partner);
                if (AXMImporterUtility.isInvalidWSMId(side))
                {
                    return false;
                }

                // it is perpendicular if it is not greater than 4 edges
                ArrayList edges = null;
                if (AXMImporter_WSMUtility.getEdgeIdsFromFace(nHistoryId, side, out edges) > 4)
                {
                    return false;
                }

                // should not be the same as the start face
                if (side == f1)
                {
                    return false;
                }

                // check that side face neighbors the start face
                // check that opposit vertex is on the start face
                UInt64 nextCoedge = AXMImporter_WSMUtility.getNextCoedge(nHistoryId, partner);
                // this edge should have f1 as partner
                nextCoedge = AXMImporter_WSMUtility.getNextCoedge(nHistoryId, nextCoedge);

                // Two next steps from partner reach the opposite edge of a quad side, and its
                // vertices must lie on f1. An edge with no vertices passes this test trivially.
                ArrayList vertices = null;
                AXMImporter_WSMUtility.getVertexIdsFromCoedge(nHistoryId, nextCoedge, out vertices);
                for (int j = 0; j < vertices.Count; j++)
                {
                    if (!AXMImporter_WSMUtility.hasVertex(nHistoryId, f1, (UInt64)vertices[j]))
                    {
                        return false;
                    }
                }

                if (perpendicular)
                {
                    //  the side must be perpendicular to both f1 and f2
                    XYZ norm1, norm2;
                    XYZ norm = null;

                    AXMImporter_WSMUtility.getFaceNormal(nHistoryId, f1, out norm1);
                    AXMImporter_WSMUtility.getFaceNormal(nHistoryId, f2, out norm2);
                    AXMImporter_WSMUtility.getFaceNormal(nHistoryId, side, out norm);

                    // Both vectors are normalised, so the dot product is the cosine of the angle;
                    // almostZero accepts angles near 90°.
                    if (!Utils.almostZero(norm1.Normalize().DotProduct(norm.Normalize())))
                    {
                        return false;
                    }

                    if (!Utils.almostZero(norm2.Normalize().DotProduct(norm.Normalize())))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Loft profiles need References, and a model curve's GeometryCurve carries one. The curves
        /// are therefore always created as model curves here, and their References are copied into
        /// refArray in loop order.
        /// </summary>
        private static void CreateModelCurvesAndAddToReferenceArray(Autodesk.Revit.ApplicationServices.Application revitApp, Document doc, UInt64 nHistoryId, UInt64 faceId, ReferenceArray refArray, XYZ preferredStart, XYZ preferredNorm)
        {
            CurveArray cArray = new CurveArray();
            CreateModelCurvesAndAddToCurveArray(revitApp, doc, nHistoryId, faceId, cArray, preferredStart, preferredNorm, true /*createModelCurve */);
            foreach (Autodesk.Revit.DB.Curve c in cArray)
            {
                refArray.Append(c.Reference);
            }
        }

        /// <summary>
        /// Converts the boundary of one face into Revit curves in coedge order. When
        /// createModelCurve is set it creates model curves on per-curve sketch planes; otherwise it
        /// returns loose curves. Circles become arcs through CreateArc and splines go through
        /// CreateSpline. Every other edge becomes a line from its coedge's start to the next
        /// coedge's start. Sibling edges on the same circle or spline are recorded in tedges so
        /// they are skipped later.
        /// </summary>
        private static void CreateModelCurvesAndAddToCurveArray(Autodesk.Revit.ApplicationServices.Application revitApp, Document doc, UInt64 nHistoryId, UInt64 faceId, CurveArray curves, XYZ preferredStart, XYZ preferredNorm, bool createModelCurve)
        {
            XYZ norm = null;
            AXMImporter_WSMUtility.getFaceNormal(nHistoryId, faceId, out norm);

            // The face normal is flipped when it points away from preferredNorm. Example: norm
            // (0,0,-1) against preferredNorm (0,0,1) gives a dot product of -1 and becomes
            // (0,0,1). A null preferredNorm keeps the face normal.
            if (null != preferredNorm && (norm.DotProduct(preferredNorm) < 0.0))
            {
                // flip normal
                norm = -1.0 * norm;
            }

            ArrayList coedgeIds = null;
            AXMImporter_WSMUtility.getCoedgeIdsFromFace(nHistoryId, faceId, out coedgeIds);
            ArrayList tedges = new ArrayList();

            for (int i = 0; i < coedgeIds.Count; i++)
            {
                UInt64 coedgeId = (UInt64)coedgeIds[i];
                // The modulo wraps the last coedge onto the first: with four coedges, i = 3 pairs
                // with index 0, closing the loop.
                UInt64 nextCoEdgeId = (UInt64)coedgeIds[(i + 1) % coedgeIds.Count];

                // access coedge for ordered edge loop of current face of Loft
                UInt64 edgeId = AXMImporter_WSMUtility.getEdgeIdFromCoedge(nHistoryId, coedgeId);
                // tedges holds the edges already turned into curves, including siblings of an arc
                // or spline emitted earlier.
                if (!tedges.Contains(edgeId))
                {
                    tedges.Add(edgeId);

                    // access the edge id and determine if it is a curve or has start point and end point
                    double radius = 0.0;
                    XYZ center = null, gnormal = null;
                    ArrayList sibEdges = null;

                    if (AXMImporter_WSMUtility.isEdgeOnCircle(nHistoryId, edgeId, out radius, out center, out gnormal, out sibEdges))
                    {
                        tedges.AddRange(sibEdges);
                        // When the face has as many coedges as the circle has sibling edges, for
                        // example eight and eight, the circle is treated as full and CreateArc
                        // splits it into two halves.
                        bool isFullCircle = (coedgeIds.Count == sibEdges.Count);
                        IList<Arc> arcs = CreateArc(nHistoryId, faceId, coedgeId, center, norm, radius, sibEdges, isFullCircle, preferredStart);
                        if (createModelCurve)
                        {
                            // Each arc's sketch plane passes through the circle centre and uses
                            // the face normal, flipped if needed.
                            Autodesk.Revit.DB.Plane plane = CreatePlaneByNormalAndOrigin(revitApp, norm, center);
                            SketchPlane sketchPlane = SketchPlane.Create(doc, plane);
                            foreach (Arc a in arcs)
                            {
                                ModelCurve a_c = doc.FamilyCreate.NewModelCurve(a, sketchPlane);
                                curves.Append(a_c.GeometryCurve);
                            }
                        }
                        else
                        {
                            foreach (Arc a in arcs)
                            {
                                curves.Append(a);
                            }
                        }
                    }
                    else
                    {
                        // see if edge is a spline
                        IList<XYZ> controlPoints = null;
                        bool closed = false;
                        XYZ startTangent = null, endTangent = null;
                        if (AXMImporter_WSMUtility.isEdgeOnSpline(nHistoryId, edgeId, out controlPoints, out closed, out startTangent, out endTangent, out sibEdges))
                        {
                            tedges.AddRange(sibEdges);
                            IList<Autodesk.Revit.DB.Curve> splines = CreateSpline(nHistoryId, coedgeId, startTangent, endTangent, controlPoints, closed);

                            if (createModelCurve)
                            {
                                // The spline's sketch plane passes through the coedge's start
                                // point and uses the face normal.
                                XYZ startPt1 = null;
                                AXMImporter_WSMUtility.getCoedgeStartPoint(nHistoryId, coedgeId, out startPt1);
                                Autodesk.Revit.DB.Plane plane1 = CreatePlaneByNormalAndOrigin(revitApp, norm, startPt1);
                                SketchPlane sketchPlane1 = SketchPlane.Create(doc, plane1);

                                foreach (Autodesk.Revit.DB.Curve spl in splines)
                                {
                                    ModelCurve spl_c = doc.FamilyCreate.NewModelCurve(spl, sketchPlane1);
                                    curves.Append(spl_c.GeometryCurve);
                                }
                            }
                            else
                            {
                                foreach (Autodesk.Revit.DB.Curve spl in splines)
                                {
                                    curves.Append(spl);
                                }
                            }
                        }
                        else
                        {
                            // else let's simply create a line
                            XYZ pt = null;
                            XYZ ptnext = null;
                            // Start points of consecutive coedges are used rather than the edge's
                            // own end points, so the line follows the loop's direction.
                            AXMImporter_WSMUtility.getCoedgeStartPoint(nHistoryId, coedgeId, out pt);
                            AXMImporter_WSMUtility.getCoedgeStartPoint(nHistoryId, nextCoEdgeId, out ptnext);
                            Autodesk.Revit.DB.Line line = Autodesk.Revit.DB.Line.CreateBound(pt, ptnext);
                            if (createModelCurve)
                            {
                                // This plane passes through ptnext and uses the face normal.
                                Autodesk.Revit.DB.Plane plane = CreatePlaneByNormalAndOrigin(revitApp, norm, ptnext);
                                SketchPlane sketchPlane = SketchPlane.Create(doc, plane);
                                ModelCurve line_c = doc.FamilyCreate.NewModelCurve(line, sketchPlane);
                                curves.Append(line_c.GeometryCurve);
                            }
                            else
                            {
                                curves.Append(line);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Splits a body into cap-face pairs by calling GetLoftOrExtrusionInfo until processedFaces
        /// is as long as the body's face list. Each call consumes a pair plus its neighbours; for a
        /// box, one pair and its four side faces cover all six faces. The first failure ends the
        /// search with false, and infos may already hold earlier pairs; callers use infos only when
        /// true comes back.
        /// </summary>
        private static bool GetLoftOrExtrusionInfos(UInt64 historyId, UInt64 bodyId, IList<WSMLoftOrExtrusionFaceInfo> infos, bool extrusion)
        {
            int tries = 0;
            ArrayList processedFaces = new ArrayList();
            ArrayList faceIds = null;
            int faceIdsCount = AXMImporter_WSMUtility.getFaceIdsFromBody(historyId, bodyId, out faceIds);
            bool foundAll = true;

            while (processedFaces.Count < faceIdsCount)
            {
                WSMLoftOrExtrusionFaceInfo faceInfo = new WSMLoftOrExtrusionFaceInfo();

                if (GetLoftOrExtrusionInfo(historyId, bodyId, processedFaces, faceInfo, extrusion))
                {
                    infos.Add(faceInfo);
                }
                else
                {
                    foundAll = false;
                    break;
                }

                tries++;
                // Caps the iterations at 50, so a body that needs a 51st pair returns false.
                if (tries > 50)
                {
                    // to avoid an infinity loop
                    return false;
                }
            }

            if (!foundAll)
            {
                return false;
            }

            return true;
        }

        private static void LogSATImportException(StreamWriter logger, UInt64 historyId, string details, string exceptionMessage)
        {
            Utils.log(logger, "TranslatedToImportInstance exception (HistoryId=" + historyId.ToString() + "): "+details+": "+exceptionMessage, false);
        }

        /// <summary>
        /// Exports the listed WSM ids to a SAT file in the temp folder and imports it into
        /// familyDoc through the default 3D view. The resulting ImportInstance is then tied to the
        /// lowest level. The result is true only when the import yields a valid element and the
        /// transaction commits. A failed export, an invalid import id and exceptions all leave it
        /// false; the last two are logged.
        /// </summary>
        private static bool TranslatedToImportInstance(Document familyDoc, UInt64 historyId, ArrayList bodyIds, string bodyName, StreamWriter logger, ref IList<ElementId> elemIds)
        {
            bool success = false;

            // A bodyName of Roof gives Roof.sat, while null or empty gives a fresh GUID name.
            // Bodies with the same name reuse the same temp path.
            string filename = (String.IsNullOrEmpty(bodyName) ? Guid.NewGuid().ToString() : bodyName) + ".sat";
            string tempSATPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), filename);

            // If the export fails, nothing is imported and false comes back without a log entry.
            if (WSMAPI.APISaveToFileReadOnly(historyId, bodyIds, tempSATPath, APIWSMConstants.APIFileType.APIFileSAT, true))
            {
                // import into family document and then translate the result
                using (Transaction txImport = new Transaction(familyDoc))
                {
                    try
                    {
                        txImport.Start("Import SAT into family document");

                        // why the heck is there no Import method without a View in FamilyDoc 
                        View view = RevitAPIUtils.GetDefault3dView(familyDoc);

                        SATImportOptions importOptions = new SATImportOptions();

                        // Document.Import requires a view, hence the default 3D view; an invalid
                        // id means the import produced nothing.
                        ElementId elemId = familyDoc.Import(tempSATPath, importOptions, view);
                        if (elemId != ElementId.InvalidElementId)
                        {
                            // The id is recorded before the type check, so it is kept even if the
                            // element is not an ImportInstance.
                            elemIds.Add(elemId);
                            ImportInstance imInstance = familyDoc.GetElement(elemId) as ImportInstance;
                            if (imInstance != null)
                            {
                                // 'create constraints' - but simply set to the lowest level
                                ParameterMap parameters = imInstance.ParametersMap;
                                // The parameter is looked up by its display label for
                                // IMPORT_BASE_LEVEL.
                                if (parameters.Contains(LabelUtils.GetLabelFor(BuiltInParameter.IMPORT_BASE_LEVEL)))
                                {
                                    Parameter p = parameters[LabelUtils.GetLabelFor(BuiltInParameter.IMPORT_BASE_LEVEL)];
                                    if (p != null)
                                    {
                                        // The lowest level in the family document becomes the
                                        // import's base level.
                                        Level lvl = RevitAPIUtils.GetLowestLevel(familyDoc);
                                        p.Set(lvl.Id);
                                    }
                                    // could also search for other levels by name here, but there's no means of locating them easily
                                }

                            }
                            // The commit happens even when the base-level parameter was absent and
                            // left unset.
                            txImport.Commit();
                            success = true;
                        }
                        else
                        {
                            LogSATImportException(logger, historyId, "", "Import SAT into family document failed");
                            txImport.RollBack();
                        }
                    }
                    catch (Exception e)
                    {
                        LogSATImportException(logger, historyId, "Import SAT failed", e.Message);
                        txImport.RollBack();
                    }
                }
            }

            return success;
        }

        /// <summary>
        /// Adds one straight BRepBuilder edge per WSM edge, between the stored points of its two
        /// vertices, and records the builder id under the WSM edge id, overwriting any existing
        /// key. An edge that does not report exactly two vertices returns false. A vertex missing
        /// from vertexMap throws KeyNotFoundException, which the caller's catch logs.
        /// </summary>
        private static bool PopulateEdgeMap(UInt64 historyId, ArrayList edgeIds,
            BRepBuilder brepBuilder, Dictionary<UInt64, XYZ> vertexMap,
            ref Dictionary<UInt64, BRepBuilderGeometryId> wsmToRvtEdgeMap)
        {
            for (int eIdx = 0; eIdx < edgeIds.Count; ++eIdx)
            {
                ArrayList vertexIdsOnEdge = null;
                if (!WSMAPI.APIGetObjectsByTypeReadOnly(historyId, (UInt64)edgeIds[eIdx], APIWSMConstants.APIObjectType.APIVertex, out vertexIdsOnEdge, false) || vertexIdsOnEdge.Count != 2)
                {
                    return false;
                }
                // Only straight edges are built, so a curved WSM edge becomes the chord between
                // its end vertices.
                BRepBuilderEdgeGeometry edgeCurve = BRepBuilderEdgeGeometry.Create(
                    vertexMap[(UInt64)vertexIdsOnEdge[0]], vertexMap[(UInt64)vertexIdsOnEdge[1]]);
                BRepBuilderGeometryId edgeGeomId = brepBuilder.AddEdge(edgeCurve);
                wsmToRvtEdgeMap[(UInt64)edgeIds[eIdx]] = edgeGeomId;
            }
            return true;
        }

        /// <summary>
        /// Forwards to ErrorUtils with every WSM id involved; the second id slot is given
        /// APIINVALID_ID.
        /// </summary>
        private static void LogCreateDirectShapeException(StreamWriter logger, string details, string exceptionMessage,
            UInt64 historyId, UInt64 bodyId, UInt64 faceId, UInt64 coedgeId, UInt64 edgeId, UInt64 loopId)
        {
            ErrorUtils.logError(logger, "CreateDirectShapeFromWSMBody exception: " + details + ": "+ exceptionMessage, "Cannot import geometry",
                historyId, APIWSMConstants.APIINVALID_ID, bodyId, faceId, coedgeId, edgeId, loopId);
        }

        /// <summary>
        /// Overload for errors tied to the whole body: the face, coedge, edge and loop ids are
        /// filled with APIINVALID_ID.
        /// </summary>
        private static void LogCreateDirectShapeException(StreamWriter logger, string details, string exceptionMessage,
            UInt64 historyId, UInt64 bodyId)
        {
            LogCreateDirectShapeException(logger, details, exceptionMessage,
            historyId, bodyId, APIWSMConstants.APIINVALID_ID, APIWSMConstants.APIINVALID_ID, APIWSMConstants.APIINVALID_ID, APIWSMConstants.APIINVALID_ID);
        }

        /// <summary>
        /// Returns true for every document, so TranslateBody and TranslateNonownedFaces take the
        /// DirectShape branch.
        /// </summary>
        private static bool CanCreateDirectShapes(Document doc)
        {
            return (true);
        }

        /// <summary>
        /// Rebuilds a WSM body, or a single face, as a generic-model DirectShape in doc. Vertex
        /// points are read into vertexMap, and the edges are checked to choose between a closed
        /// Solid and an OpenShell. Every face is added as an unbounded plane with loops of straight
        /// coedges and a material. The builder is finished outside any transaction; only on success
        /// is the DirectShape created, in its own transaction. Any exception is logged and yields
        /// false.
        /// </summary>
        private static bool CreateDirectShapeFromWSMBody(UInt64 historyId, UInt64 bodyId,
            Document revitDoc, Document doc, ref IList<ElementId> elemIds, StreamWriter logger)
        {
            try
            {
                Dictionary<UInt64, XYZ> vertexMap = new Dictionary<UInt64, XYZ>();
                ArrayList vertexIds = null;
                if (!WSMAPI.APIGetObjectsByTypeReadOnly(historyId, bodyId, APIWSMConstants.APIObjectType.APIVertex, out vertexIds, false))
                {
                    return false;
                }

                // No vertices means nothing to build, so the result is true with no element added.
                if (vertexIds == null || vertexIds.Count == 0)
                {
                    return true;
                }

                // A vertex whose point cannot be read is left out of the map; an edge that uses it
                // later throws KeyNotFoundException.
                for (int vtxIdx = 0; vtxIdx < vertexIds.Count; ++vtxIdx)
                {
                    APIPoint3d apipt3d = null;
                    if (WSMAPI.APIGetVertexPoint3dReadOnly(historyId, (UInt64)vertexIds[vtxIdx], out apipt3d))
                    {
                        vertexMap[(UInt64)vertexIds[vtxIdx]] = new XYZ(apipt3d.x, apipt3d.y, apipt3d.z);
                    }
                }

                Dictionary<UInt64, BRepBuilderGeometryId> wsmEdgeToRvtEdgeMap = new Dictionary<UInt64, BRepBuilderGeometryId>();
                ArrayList edgeIds = null;
                // The body's edges are read once, for the manifold check below and for the
                // shared-edge map.
                if (!WSMAPI.APIGetObjectsByTypeReadOnly(historyId, bodyId, APIWSMConstants.APIObjectType.APIEdge, out edgeIds, false))
                {
                    return false;
                }

                // A solid is assumed until the edge scan proves otherwise.
                bool solidOuterBoundary = true;
                APIWSMConstants.APIObjectType bodyType;
                if (WSMAPI.APIGetObjectTypeReadOnly(historyId, bodyId, out bodyType))
                {
                    // A single face cannot close a solid, so it is built as an open shell.
                    if (APIWSMConstants.APIObjectType.APIFace == bodyType)
                    {
                        solidOuterBoundary = false;
                    }
                    else if (APIWSMConstants.APIObjectType.APIBody != bodyType)
                    {
                        // Types other than face and body are logged but still processed like a
                        // body.
                        LogCreateDirectShapeException(logger, "CreateDirectShapeFromWSMBody only expects to process Faces and Bodies.  Another type was found.", "",
                            historyId, bodyId);
                    }
                }
                bool needToRebuildMap = false;
                if (solidOuterBoundary)
                {
                    // Check if edges are self intersecting in which case they cannot form an outer boundary of a solid
                    for (int edgeIdx = 0; edgeIdx < edgeIds.Count; ++edgeIdx)
                    {
                        ArrayList coedgeIdsOnEdge = null;
                        if (!WSMAPI.APIGetObjectsByTypeReadOnly(historyId, (UInt64)edgeIds[edgeIdx], APIWSMConstants.APIObjectType.APICoedge, out coedgeIdsOnEdge, true))
                        {
                            return false;
                        }
                        // More than two coedges on one edge is non-manifold. The body becomes an
                        // open shell, and edges are rebuilt per face instead of being shared.
                        if (2 < coedgeIdsOnEdge.Count)
                        {
                            needToRebuildMap = true;
                            solidOuterBoundary = false;
                            break;
                        }
                        if (2 == coedgeIdsOnEdge.Count)
                        {
                            bool direction1 = true, direction2 = true;
                            if (!WSMAPI.APIGetCoedgeDirectionReadOnly(historyId, (UInt64)coedgeIdsOnEdge[0], out direction1))
                            {
                                return false;
                            }
                            if (!WSMAPI.APIGetCoedgeDirectionReadOnly(historyId, (UInt64)coedgeIdsOnEdge[1], out direction2))
                            {
                                return false;
                            }
                            // Two coedges running the same way along an edge mean the adjacent
                            // faces disagree in orientation, which is handled like the
                            // non-manifold case. Example: directions true and true trigger it,
                            // while true and false do not.
                            if (direction1 == direction2)
                            {
                                needToRebuildMap = true;
                                solidOuterBoundary = false;
                                break;
                            }
                        }
                        // A single coedge marks a boundary edge, giving an open shell. The scan
                        // continues because a later edge may still require the per-face rebuild.
                        if (1 == coedgeIdsOnEdge.Count)
                        {
                            solidOuterBoundary = false;
                        }
                    }
                }
                // Solid asks the builder for a closed volume, while OpenShell accepts surfaces
                // that do not enclose one.
                BRepBuilder brepBuilder = new BRepBuilder(solidOuterBoundary ? BRepType.Solid : BRepType.OpenShell);
                // Lets the builder accept edges shorter than Revit's usual short-curve tolerance.
                brepBuilder.SetAllowShortEdges();

                // If we need to rebuild the map, because persistent references are not persistent in the source FormIt file
                // there are self-intersecting loops that will fail in the BRepBuilder, on the medium term this should be fixed in FormIt itself
                if (!needToRebuildMap && !PopulateEdgeMap(historyId, edgeIds, brepBuilder, vertexMap, ref wsmEdgeToRvtEdgeMap))
                {
                    // Without a rebuild, every edge is registered once up front, so adjacent faces
                    // share builder edges; a failure there aborts with false.
                    return false;
                }

                ArrayList faceIds = null;
                if (!WSMAPI.APIGetObjectsByTypeReadOnly(historyId, bodyId, APIWSMConstants.APIObjectType.APIFace, out faceIds, false))
                {
                    return false;
                }

                // Fallback material for faces that have no WSM material or whose material cannot
                // be created.
                ElementId matId = MaterialWrapper.MaterialAPI.GetOrCreateDefaultMaterial(revitDoc, doc, logger);

                for (UInt32 activeFaceInFaceIds = 0; activeFaceInFaceIds < faceIds.Count; ++activeFaceInFaceIds)
                {
                    if (needToRebuildMap)
                    {
                        // We are building the data structures individually for each face because inconsistencies need to be corrected on a per face basis
                        wsmEdgeToRvtEdgeMap.Clear();
                        // Per-face rebuild: the map is emptied and the face's own edges are added
                        // as fresh builder edges, so faces no longer share edges with each other.
                        edgeIds.Clear();
                        if (!WSMAPI.APIGetObjectsByTypeReadOnly(historyId, (UInt64)faceIds[(int)activeFaceInFaceIds], APIWSMConstants.APIObjectType.APIEdge, out edgeIds, false))
                        {
                            return false;
                        }
                        if (!PopulateEdgeMap(historyId, edgeIds, brepBuilder, vertexMap, ref wsmEdgeToRvtEdgeMap))
                        {
                            return false;
                        }
                    }
                    APIPlane apiplane = null;
                    if (!WSMAPI.APIGetFacePlaneReadOnly(historyId, (UInt64)faceIds[(int)activeFaceInFaceIds], out apiplane))
                    {
                        return false;
                    }
                    // The face plane comes as a unit normal n and an offset d, and origin is -d·n,
                    // the point with n·p = -d. Example: n = (0,0,1) and d = -3 give origin
                    // (0,0,3), which lies on the plane z = 3.
                    APIUnitVector3d normal = apiplane.getNormal();
                    XYZ nrml = new XYZ(normal.x, normal.y, normal.z);
                    double distOffset = apiplane.getDist();
                    XYZ origin = new XYZ(-distOffset * normal.x, -distOffset * normal.y, -distOffset * normal.z);
                    Autodesk.Revit.DB.Plane planeInfo = Autodesk.Revit.DB.Plane.CreateByNormalAndOrigin(nrml, origin);

                    // The surface gets no UV bounds (null), so its extent comes from the loops.
                    // false keeps the face orientation equal to the plane normal.
                    BRepBuilderGeometryId rvtFaceId = brepBuilder.AddFace(BRepBuilderSurfaceGeometry.Create(planeInfo, null), false);
                    ArrayList loopIds = null;
                    if (!WSMAPI.APIGetObjectsByTypeReadOnly(historyId, (UInt64)faceIds[(int)activeFaceInFaceIds], APIWSMConstants.APIObjectType.APILoop, out loopIds, false))
                    {
                        return false;
                    }
                    for (int loopIdsIdx = 0; loopIdsIdx < loopIds.Count; loopIdsIdx++)
                    {
                        BRepBuilderGeometryId rvtLoopId = brepBuilder.AddLoop(rvtFaceId);
                        ArrayList coedges = null;
                        if (!WSMAPI.APIGetObjectsByTypeReadOnly(historyId, (UInt64)loopIds[loopIdsIdx], APIWSMConstants.APIObjectType.APICoedge, out coedges, false))
                        {
                            return false;
                        }
                        // Each entry holds the builder edge and the coedge direction, plus the WSM
                        // coedge and edge ids for logging, stored at the coedge's position in the
                        // loop.
                        Tuple<BRepBuilderGeometryId, bool, UInt64, UInt64>[] coedgeEntries = new Tuple<BRepBuilderGeometryId, bool, UInt64, UInt64>[coedges.Count];
                        Dictionary<BRepBuilderGeometryId, int> edgeIndexInLoop = new Dictionary<BRepBuilderGeometryId, int>(coedges.Count);
                        for (int coedgesIdx = 0; coedgesIdx < coedges.Count; coedgesIdx++)
                        {
                            ArrayList coedgeEdges = null;
                            if (!WSMAPI.APIGetObjectsByTypeReadOnly(historyId, (UInt64)coedges[coedgesIdx], APIWSMConstants.APIObjectType.APIEdge, out coedgeEdges, false)
                                || 1 != coedgeEdges.Count)
                            {
                                return false;
                            }
                            UInt64 parentEdge = (UInt64)(coedgeEdges[0]);
                            // Every edge used by a coedge must already be in the map; a missing
                            // key throws into the outer catch.
                            BRepBuilderGeometryId rvtEdgeId = wsmEdgeToRvtEdgeMap[parentEdge];

                            bool forward = true;
                            if (!WSMAPI.APIGetCoedgeDirectionReadOnly(historyId, (UInt64)coedges[coedgesIdx], out forward))
                            {
                                return false;
                            }
                            int existingIdx = -1;
                            // Both uses of a doubled edge vanish: the first slot is nulled and the
                            // second is never filled. Example: the loop a, b, c, b nulls slot 1
                            // and leaves slot 3 empty, so only a and c are added. A third use
                            // nulls the same slot again.
                            if (edgeIndexInLoop.TryGetValue(rvtEdgeId, out existingIdx) && 0 <= existingIdx)
                            {
                                // the edge is used twice in this loop, drop it
                                coedgeEntries[existingIdx] = null;
                            }
                            else
                            {
                                coedgeEntries[coedgesIdx] = new Tuple<BRepBuilderGeometryId, bool, UInt64, UInt64>(rvtEdgeId, forward, (UInt64)coedges[coedgesIdx], parentEdge);
                                // The map records the first position of each edge so that a repeat
                                // can find it.
                                edgeIndexInLoop.Add(rvtEdgeId, coedgesIdx);
                            }
                        }
                        foreach (Tuple<BRepBuilderGeometryId, bool, UInt64, UInt64> entry in coedgeEntries)
                        {
                            if (entry != null && entry.Item1 != BRepBuilderGeometryId.InvalidGeometryId())
                            {
                                try
                                {
                                    // The builder's third argument means reversed, hence the
                                    // negation: a forward WSM coedge is added as not reversed.
                                    brepBuilder.AddCoEdge(rvtLoopId, entry.Item1, !entry.Item2);
                                }
                                catch (Autodesk.Revit.Exceptions.InvalidOperationException e)
                                {
                                    // A coedge that the builder rejects is logged with all its ids
                                    // and skipped.
                                    LogCreateDirectShapeException(logger, "BRepBuilder.AddCoEdge ", e.Message,
                                        historyId, bodyId, (UInt64)faceIds[(int)activeFaceInFaceIds], entry.Item3, entry.Item4, (UInt64)loopIds[loopIdsIdx]);
                                }
                                catch (Autodesk.Revit.Exceptions.ArgumentException e)
                                {
                                    LogCreateDirectShapeException(logger, "BRepBuilder.AddCoEdge ", e.Message,
                                        historyId, bodyId, (UInt64)faceIds[(int)activeFaceInFaceIds], entry.Item3, entry.Item4, (UInt64)loopIds[loopIdsIdx]);
                                }
                            }
                        }
                        // The loop is finished even if some of its coedges were skipped.
                        brepBuilder.FinishLoop(rvtLoopId);
                    }
                    UInt64 wsmMatId = APIWSMConstants.APIINVALID_ID;
                    ElementId validMatID = matId;
                    // A face material is used only if the face has one and CreateRevitMaterial
                    // returns a valid id; otherwise the default material stays.
                    if (WSMAPI.APIGetObjectMaterialReadOnly(historyId, (UInt64)faceIds[(int)activeFaceInFaceIds], out wsmMatId) && wsmMatId != APIWSMConstants.APIINVALID_ID)
                    {
                        ElementId rvtMatId = MaterialWrapper.MaterialAPI.CreateRevitMaterial(historyId, wsmMatId, revitDoc, doc, logger);
                        if (rvtMatId != ElementId.InvalidElementId)
                        {
                            validMatID = rvtMatId;
                        }
                    }
                    if (validMatID != ElementId.InvalidElementId)
                    {
                        brepBuilder.SetFaceMaterialId(rvtFaceId, validMatID);
                    }
                    brepBuilder.FinishFace(rvtFaceId);
                }
                try
                {
                    // Finish validates the whole shape. Any outcome other than Success is logged,
                    // and no DirectShape is made.
                    if (BRepBuilderOutcome.Success == brepBuilder.Finish())
                    {
                        using (Transaction txDirectShape = new Transaction(doc, "Create a DirectShape"))
                        {
                            txDirectShape.Start();
                            // The element is always placed in the generic model category.
                            DirectShape DS = DirectShape.CreateElement(doc, new ElementId(BuiltInCategory.OST_GenericModel));

                            DS.SetShape(brepBuilder);
                            txDirectShape.Commit();

                            // The id check follows the commit; an invalid id falls through to
                            // false.
                            if (DS.Id != ElementId.InvalidElementId)
                            {
                                elemIds.Add(DS.Id);
                                return true;
                            }
                        }
                    }
                    else
                    {
                        LogCreateDirectShapeException(logger, "BRepBuilder.Finish unsuccessful", "",
                            historyId, bodyId);
                    }
                }
                catch (Autodesk.Revit.Exceptions.InvalidOperationException e)
                {
                    LogCreateDirectShapeException(logger, "BRepBuilder.Finish unsuccessful", e.Message,
                        historyId, bodyId);
                }
            }
            catch (Exception e)
            {
                LogCreateDirectShapeException(logger, "", e.Message, historyId, bodyId);
            }

            return false;
        }

        /// <summary>
        /// Extrudes each cap pair found with extrusion set to true, so side faces must be
        /// perpendicular to both caps. The direction runs from p1 to p2 when preferred points
        /// exist, and otherwise from f1's centroid to f2's. The sketch plane is normal to that
        /// direction at the origin, the profile is f1's boundary as loose curves, and the depth is
        /// the direction's length. Example: centroids (0,0,0) and (0,0,5) give direction (0,0,5)
        /// and depth 5. All extrusions share one transaction.
        /// </summary>
        private static bool TranslateToExtrusionElement(Autodesk.Revit.ApplicationServices.Application revitApp, Document familyDoc, UInt64 historyId, UInt64 bodyId, StreamWriter logger, ref IList<ElementId> elemIds)
        {
            IList<WSMLoftOrExtrusionFaceInfo> infos = new List<WSMLoftOrExtrusionFaceInfo>();

            if (!GetLoftOrExtrusionInfos(historyId, bodyId, infos, true))  // extrusion
            {
                return false;
            }

            using (Transaction txExtrusion = new Transaction(familyDoc))
            {
                try
                {
                    txExtrusion.Start("create extrusion element");
                    foreach (WSMLoftOrExtrusionFaceInfo faceInfo in infos)
                    {
                        XYZ extrusionDir = null;
                        XYZ origin = null;

                        if (faceInfo.hasPreferredStartPoint)
                        {
                            extrusionDir = faceInfo.p2 - faceInfo.p1;
                            origin = faceInfo.p1;
                        }
                        else
                        {
                            APIPoint3d centroidOfBaseCap = null;
                            APIPoint3d centroidOfOtherCap = null;

                            WSMAPI.APIGetFaceCentroidPoint3dReadOnly(historyId, faceInfo.f1, out centroidOfBaseCap);
                            WSMAPI.APIGetFaceCentroidPoint3dReadOnly(historyId, faceInfo.f2, out centroidOfOtherCap);

                            extrusionDir = new XYZ(
                                centroidOfOtherCap.x - centroidOfBaseCap.x, centroidOfOtherCap.y - centroidOfBaseCap.y, centroidOfOtherCap.z - centroidOfBaseCap.z);

                            origin = new XYZ(centroidOfBaseCap.x, centroidOfBaseCap.y, centroidOfBaseCap.z);
                        }

                        Autodesk.Revit.DB.Plane plane = CreatePlaneByNormalAndOrigin(revitApp, extrusionDir, origin);
                        SketchPlane sketchPlane = SketchPlane.Create(familyDoc, plane); // sketch plane

                        // extrusionDir is passed as the preferred normal, so arcs in the profile
                        // are oriented along the extrusion; no preferred start point is given.
                        CurveArray curves = new CurveArray();
                        // pass in null because we're not sure if we are picking up the major profile (prone to error)
                        CreateModelCurvesAndAddToCurveArray(revitApp, familyDoc, historyId, faceInfo.f1, curves, null, extrusionDir, false);
                        CurveArrArray curvesArr = new CurveArrArray();
                        curvesArr.Append(curves);

                        Extrusion extrusion = familyDoc.FamilyCreate.NewExtrusion(true, curvesArr, sketchPlane, extrusionDir.GetLength());

                        if (null == extrusion || extrusion.Id == ElementId.InvalidElementId)
                        {
                            Utils.log(logger, "Translation error: NewExtrusion for " + bodyId.ToString() + " failed", false);
                            // Returning here leaves the transaction uncommitted, which also drops
                            // the extrusions made earlier in the loop.
                            return false;
                        }
                        elemIds.Add(extrusion.Id);
                    }

                    txExtrusion.Commit();
                }
                catch (Exception ex)
                {
                    Utils.logException(logger, ex, "TranslateToExtrusionElement", false);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Builds the Revit arcs for one circular edge group. A full circle becomes two half arcs
        /// starting at preferredStart, or at the coedge's start point when none is given. Any other
        /// arc is created through the start, end and middle points from getCurvePoints.
        /// </summary>
        private static IList<Arc> CreateArc(UInt64 nHistoryId, UInt64 faceId, UInt64 coedgeId, XYZ center, XYZ faceNorm, double radius, ArrayList siblingIds, bool isFullCircle, XYZ preferredStart)
        {
            IList<Arc> arcs = new List<Arc>();
            if (isFullCircle)
            {
                XYZ start = null;
                if (null != preferredStart)
                {
                    start = preferredStart;
                }
                else
                {
                    AXMImporter_WSMUtility.getCoedgeStartPoint(nHistoryId, coedgeId, out start);
                }

                // subdivide the arc
                XYZ x = (start - center) / radius;
                // x is the unit vector from center to start when start lies on the circle, and y =
                // x × faceNorm. Example: center (0,0,0), radius 2, start (2,0,0) and faceNorm
                // (0,0,1) give x = (1,0,0) and y = (0,-1,0). The first half therefore passes
                // (0,-2,0) on its way to (-2,0,0).
                XYZ y = x.CrossProduct(faceNorm);

                arcs.Add(Arc.Create(center, radius, 0, Math.PI, x, y));
                arcs.Add(Arc.Create(center, radius, Math.PI, 2 * Math.PI, x, y));
            }
            else
            {
                // not full circle, just pick the two ends and the mid point to create the arc
                XYZ start = null, mid = null, end = null;
                // getCurvePoints fills end before mid, matching Arc.Create's order of start, end
                // and point on the arc.
                AXMImporter_WSMUtility.getCurvePoints(nHistoryId, faceId, siblingIds, out start, out end, out mid);

                arcs.Add(Arc.Create(start, end, mid));
            }

            return arcs;
        }

        /// <summary>
        /// Builds the Revit curve list for one spline edge group without creating elements. An open
        /// spline is returned as one HermiteSpline. A closed spline is returned as two bounded
        /// halves of an open rebuild that carries the closed spline's end tangents, split the same
        /// way as in TranslateEdgesToSplineElement.
        /// </summary>
        private static IList<Autodesk.Revit.DB.Curve> CreateSpline(UInt64 nHistoryId, UInt64 coedgeId, XYZ startTangent, XYZ endTangent, IList<XYZ> controlPoints, bool closed)
        {
            IList<Autodesk.Revit.DB.Curve> spline = new List<Autodesk.Revit.DB.Curve>();

            HermiteSpline hermiteSpline = null;
            if (startTangent.IsZeroLength() && endTangent.IsZeroLength())
            {
                hermiteSpline = HermiteSpline.Create(controlPoints, closed);
            }
            else
            {
                HermiteSplineTangents tsa = new HermiteSplineTangents();
                tsa.StartTangent = startTangent.Normalize();
                tsa.EndTangent = endTangent.Normalize();
                hermiteSpline = HermiteSpline.Create(controlPoints, closed, tsa);
            }

            if (closed)
            {
                HermiteSplineTangents tsa = new HermiteSplineTangents();
                tsa.StartTangent = hermiteSpline.ComputeDerivatives(0, true).BasisX.Normalize();
                tsa.EndTangent = hermiteSpline.ComputeDerivatives(1, true).BasisX.Normalize();
                HermiteSpline newSpline = HermiteSpline.Create(controlPoints, false, tsa);

                // Same split as the element version: end parameters 0 and 1 give the pieces [0,
                // 0.5] and [0.5, 1].
                double midPoint = (newSpline.GetEndParameter(1) - newSpline.GetEndParameter(0))/2;
                for (int i = 0; i < 2; i++)
                {
                    double endPoint = newSpline.GetEndParameter(i);

                    // On termine un arc sur deux.
                    double end = (endPoint > midPoint) ? midPoint : endPoint;
                    double start = (endPoint > midPoint) ? endPoint : midPoint;
                    Autodesk.Revit.DB.Curve newCurve = newSpline.Clone();
                    newCurve.MakeBound(end, start);
                    spline.Add(newCurve);
                }
            }
            else
            {
                spline.Add(hermiteSpline);
            }
            return spline;
        }
    }
}
