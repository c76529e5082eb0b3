/*
 * Opens an AXM file, reads its header values (versions, unit system, sun and ground data) when
 * constructed, then loads the file into a new WSM history in LoadWSM and walks that history
 * depth-first from StartVisit. Visit sorts each history's non-owned objects by type and reports
 * levels first. It then recurses through every visible instance of each group into the group's
 * referenced history, multiplying transforms along the way. Last, it passes bodies, faces and
 * edges to the registered callbacks as transformed temporary copies. Callbacks must be registered,
 * and LoadWSM must succeed, before StartVisit; TransformManager is shared across the whole
 * recursion and records each instance path.
 */
using System;
using System.Collections;
using System.IO;
using System.Collections.Generic;
using WSMDotNetWrapper;

using InstanceContainer = System.Collections.Generic.List<WSMDotNetWrapper.APISet>;

namespace AXMImporter
{
    /// <summary>
    /// One parser serves one file: InitialHistory starts invalid and LoadWSM sets it, so a second
    /// LoadWSM on the same parser fails its first check once a load has succeeded.
    /// </summary>
    public class AXMParser
    {
        #region Member variable

        /// <summary>
        /// The initial branch loaded from the AXM file
        /// </summary>
        ulong InitialHistory;
        
        /// <summary>
        /// The AXM file version
        /// </summary>
        public ulong FileMajorVersion { get; set; }

        /// <summary>
        /// The AXM file forward compatibility version
        /// </summary>
        public ulong FileForwardCompatibilityVersion { get; set; }


        /// <summary>
        /// True if the file unit is metric.
        /// </summary>
        public bool IsMetric { get; set; }

        /// <summary>
        /// A collection of all of the sun properties defined by the user on the Properties window.
        /// Only has values if the user has entered values in the sun fields in the client.
        /// </summary>
        public APISunData APISunData { get; set; }

        /// <summary>
        /// A collection of ground basis properties defined by the user on the Properties window.
        /// Only has values if the user has entered values in the uder defined terrain fields in the client.
        /// </summary>
        public APIGBSData APIGBSData { get; set; }

        /// <summary>
        /// The path of the AXM file
        /// </summary>
        string AXMFilePath { get; set; }

        /// <summary>
        /// Logger shows information and errors
        /// </summary>
        StreamWriter Logger { get; set; }

        /// <summary>
        /// The callback function object for visiting history
        /// </summary>
        HistoryVisitDelegate VisitingHistory { get; set; }

        /// <summary>
        /// The callback function object after visit all referenced history of current method
        /// </summary>
        HistoryDidVisitDelegate DidVisitHistory { get; set; }

        /// <summary>
        /// The callback function object for visiting bodies
        /// </summary>
        BodyVisitDelegate VisitingBody { get; set; }

        /// <summary>
        /// The callback function object for visiting faceS
        /// </summary>
        FacesVisitDelegate VisitingFaces { get; set; }


        /// <summary>
        /// The callback function object for visiting edges
        /// </summary>
        EdgesVisitDelegate VisitingEdges { get; set; }

        /// <summary>
        /// The callback function object for visiting levels
        /// </summary>
        LevelsVisitDelegate VisitingLevels { get; set; }

        /// <summary>
        /// The reader of file operator
        /// </summary>
        APIAXMReader Reader { get; set; }

        /// <summary>
        /// The transform manager
        /// </summary>
        TransformManager TransformManager { get; set; }

        #endregion

        #region Public function

        /// <summary>
        /// All header values are read here through Reader, before any history exists, so callers
        /// can inspect units and versions without calling LoadWSM; InitialHistory is set invalid
        /// because LoadWSM requires that.
        /// </summary>
        public AXMParser(string axmFilePath, TransformManager transformManager, StreamWriter logger)
        {
            AXMFilePath = axmFilePath;

            TransformManager = transformManager;

            Logger = logger;

            Reader = new APIAXMReader(axmFilePath, null);

            InitialHistory = APIWSMConstants.APIINVALID_ID;

            FileMajorVersion = Reader.GetFileMajorVersion();

            FileForwardCompatibilityVersion = Reader.GetFileForwardCompatibilityVersion();

            IsMetric = Reader.GetUnitMeasure() == UnitMeasure.Metric;

            APISunData = Reader.GetAPISunData();

            APIGBSData = Reader.GetAPIGBSData();
        }

        /// <summary>
        /// Steps run in order: check that nothing is loaded yet, create an empty history, then load
        /// the file into it; any failure logs and returns false.
        /// </summary>
        public bool LoadWSM()
        {
                // Guards against loading twice into the same parser, which would replace
                // InitialHistory.
                if (!AXMImporterUtility.isInvalidWSMId(InitialHistory))
                {
                    Utils.log(Logger,"Error: Initial WSM history should be invalid");
                    return false;
                }
                // APICreateHistory writes the new history ID into InitialHistory through the ref
                // parameter.
                if (!WSMAPI.APICreateHistory(ref InitialHistory))
                {
                    Utils.log(Logger,"Failed to create history for loading axm file");
                    return false;
                }
                if (!WSMAPI.APILoadAXMFile(InitialHistory, AXMFilePath))
                {
                    Utils.log(Logger,"Failed to load axm file: " + AXMFilePath + " into history: " + InitialHistory);
                    // The history is deleted, so a later call can load again.
                    WSMAPI.APIDeleteHistory(InitialHistory);
                    InitialHistory = APIWSMConstants.APIINVALID_ID;
                    return false;
                }

            return true;
            }

        /// <summary>
        /// A null set is treated as "nothing hidden", so callers need not check for it.
        /// </summary>
        private bool isObjectHidden(HashSet<ulong> hiddenObjectsSet, ulong objectId)
        {
            if (hiddenObjectsSet != null && hiddenObjectsSet.Contains(objectId))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// The root path is built with an invalid instance ID, e.g. history 5 gives "i-1h5". Visit
        /// receives two freshly constructed transforms as parent and instance transform, and the
        /// invalid instance ID marks the root as the main history.
        /// </summary>
        public void StartVisit()
        {
             string mainPath = ConcatInstanceOfHistoryPath(string.Empty, APIWSMConstants.APIINVALID_ID, InitialHistory);

            Visit(InitialHistory, APIWSMConstants.APIINVALID_ID, mainPath, new APITransf3d(),new APITransf3d());
        }

        /// <summary>
        /// Recursive step for one history: instanceReferredFrom is the instance that led here, or
        /// invalid for the root; parentInsTrans is the accumulated transform of the enclosing
        /// histories and insTrans the transform of that instance. instanceOfHistoryPath identifies
        /// this placement and is forwarded to every callback.
        /// </summary>
        private void Visit(ulong history,ulong instanceReferredFrom, string instanceOfHistoryPath, APITransf3d parentInsTrans, APITransf3d insTrans)
        {
            bool isMainHistory = instanceReferredFrom == APIWSMConstants.APIINVALID_ID;
            bool isReferencedByGroup = Utils.IsWSMHistoryAGroupReferencedHistory(history);

            // Only the root and histories referenced by a group are visited; anything else is
            // logged and skipped.
            if (!isMainHistory && !isReferencedByGroup)
            {
              Utils.log(Logger,"Visiting a history which is not the main history or referenced by a group: " + history);
                return ;
            }

             if (isReferencedByGroup)
            {
                 // Group histories generated from a built-in family file are skipped completely,
                 // including their objects and nested groups.
                 if (IsWSMHistoryGeneratedFromBuiltinRevitRFA(history))
                 {
                     return;
                 }
             }
 
             // finalTrans is the full transform from this history into the root; it becomes the
             // parent transform of every nested visit and is applied to the copied geometry below.
             APITransf3d finalTrans = parentInsTrans.multiply(insTrans);

              // Refers only to the transform of the instance that led into this history; it is
              // passed unchanged to DidVisitHistory for each group found here.
              bool isInsTransTrivial = TransformManager.IsTrivial(insTrans);

             HashSet<ulong> hiddenObjectsSet = null;
             // Hidden objects are looked up per file major version; the set filters bodies, edges,
             // faces and group instances, but not groups or levels.
             WSMAPI.GetHiddenObjects(FileMajorVersion, history, out hiddenObjectsSet);

             ArrayList nonOwnedRoObjects = null;
            // If the object list can't be read, the whole history is abandoned, groups and
            // geometry included.
            if (!WSMAPI.APIGetAllNonOwnedReadOnly(history, out nonOwnedRoObjects))
            {
                Utils.log(Logger,"Failed to get non owned objects of history :" + history);
                return ;
            }

             ArrayList bodyRos = new ArrayList();
             ArrayList edgeRos = new ArrayList();
             ArrayList faceRos = new ArrayList();
             ArrayList groupRos = new ArrayList();
             ArrayList levelRos = new ArrayList();
             // Objects whose type can't be read are logged and dropped; hidden bodies, edges and
             // faces fall through to the final else and are logged as unsupported.
             foreach (ulong roId in nonOwnedRoObjects)
             {
                 APIWSMConstants.APIObjectType roType = APIWSMConstants.APIObjectType.APIUnknown;
                 if(!WSMAPI.APIGetObjectTypeReadOnly(history,roId,out roType))
                 {
                    Utils.log(Logger,"Failed to read type of object id: " + roId + " of history: " + history);
                 }
                 else if (roType == APIWSMConstants.APIObjectType.APIBody && !isObjectHidden(hiddenObjectsSet, roId))
                 { bodyRos.Add(roId); }
                 else if (roType == APIWSMConstants.APIObjectType.APIEdge && !isObjectHidden(hiddenObjectsSet, roId))
                 { edgeRos.Add(roId); }
                 else if (roType == APIWSMConstants.APIObjectType.APIFace && !isObjectHidden(hiddenObjectsSet, roId))
                 { faceRos.Add(roId); }
                else if (roType == APIWSMConstants.APIObjectType.APIGroup)
                 { groupRos.Add(roId); }
                else if (roType == APIWSMConstants.APIObjectType.APILevel)
                 { levelRos.Add(roId); }
                else
                 { 
                     Utils.log(Logger,"Object of unsupported type visited");
                 }
             }

            // Levels are reported at most once per history, before any group or geometry of that
            // history.
            if(levelRos.Count>0 && VisitingLevels != null)
            {
                VisitingLevels(history,levelRos, isMainHistory);
            }

             // For each group, VisitingHistory fires before its instances are walked and
             // DidVisitHistory fires after, with the data of every visible instance;
             // DidVisitHistory still fires with an empty list when all instances are hidden or
             // fail.
             foreach (ulong id in groupRos)
             {
                 ulong subHistory = APIWSMConstants.APIINVALID_ID;
                 // A group whose referenced history can't be read is logged and skipped, with no
                 // callbacks.
                 if (!WSMAPI.APIGetGroupReferencedHistoryReadOnly(history, id, out subHistory))//when a group is unuseful 
                 {
                     Utils.log(Logger,"Failed to get group reference history ");
                 }
                 else
                 {
                     if(VisitingHistory != null)
                     {
                        VisitingHistory(history, subHistory, isMainHistory);
                     }

                     ArrayList instanceIDs = null;
                    if (!WSMAPI.APIGetObjectsByTypeReadOnly(history,id,APIWSMConstants.APIObjectType.APIInstance,out instanceIDs,false))
                     {
                         Utils.log(Logger,"Failed to get instances of group: " + id + " in history: " + history);
                     }
                     else
                     {
                         List<InstanceDataForCreateInstance> insDatas = new List<InstanceDataForCreateInstance>();

                         foreach (ulong insId in instanceIDs)
                         {
                             if (isObjectHidden(hiddenObjectsSet, insId))
                             {
                                 continue;
                             }

                             APITransf3d insTransWSM;
                             if(!WSMAPI.APIGetInstanceTransf3dReadOnly(history,insId,out insTransWSM))
                             {
                                 Utils.log(Logger,"Failed to get transform of instance :" + id + "in history: " + history);
                                 continue;
                             }

                             // Example: a parent path "i-1h5", instance 12 and history 7 give
                             // "i-1h5i12h7".
                             string newPath = ConcatInstanceOfHistoryPath(instanceOfHistoryPath,insId,subHistory);//Assume one instance id is corresponding to one history id
                             bool isInsWSMTransTrivial = TransformManager.IsTrivial(insTransWSM);
                             // True when the instance's geometry would land exactly where its own
                             // history puts it; such placements are registered as possible
                             // benchmarks.
                             bool isFinalTransTrivialAndInstanceMayContainBenchmarkGeo = TransformManager.IsTrivial(finalTrans.multiply(insTransWSM));
                             TransformManager.Add(newPath,subHistory, isFinalTransTrivialAndInstanceMayContainBenchmarkGeo);

                             //To see whether the instance has the same history as family type benchmark 
                             string benchmarkFamilyTypeName = string.Empty;
                             if (isFinalTransTrivialAndInstanceMayContainBenchmarkGeo)
                             {
                                 // When a benchmark already exists for this history, its family
                                 // type name is reused and the history is not visited again;
                                 // otherwise the history is visited, and in both cases the
                                 // instance keeps its own transform.
                                 if (TransformManager.FindTrivialBenchmark(subHistory, ref benchmarkFamilyTypeName))
                                 {
                                     TransformManager.SetFamilyTypeName(newPath, benchmarkFamilyTypeName);
                                     insDatas.Add(new InstanceDataForCreateInstance(instanceOfHistoryPath, newPath, insId, isInsWSMTransTrivial, insTransWSM));
                                 }
                                 else
                                 {
                                     Visit(subHistory, insId, newPath, finalTrans, insTransWSM);
                                     insDatas.Add(new InstanceDataForCreateInstance(instanceOfHistoryPath, newPath, insId, isInsWSMTransTrivial,insTransWSM));
                                 }
                             }
                             else
                             {
 
                                 // Non-trivial placements are always visited. The recorded
                                 // transform removes the translations of the parent and instance
                                 // transforms, multiplies in insTransWSM, and keeps only the
                                 // translation part of the result.
                                 Visit(subHistory, insId, newPath, finalTrans, insTransWSM);
                                 APITransf3d oriTransform = parentInsTrans.getNonTranslation().multiply(insTrans).getNonTranslation().multiply(insTransWSM).getTranslation();
                                 insDatas.Add(new InstanceDataForCreateInstance(instanceOfHistoryPath, newPath, insId, isInsWSMTransTrivial, oriTransform));
                            }
                        }

                        if (DidVisitHistory != null)
                        {
                            DidVisitHistory(subHistory, isInsTransTrivial, insDatas);
                        }
                     }
                 }
             }

            // Bodies are handled one at a time, each in its own temporary copy. ErrorUtils holds
            // the body ID while the callback runs and is reset afterwards.
            if (VisitingBody != null)
            {
                #region Iterate the bodies and their children{Face, Loop, Coedge, Vertex}
                foreach (ulong bodyId in bodyRos)
                {
                    ArrayList objIds = new ArrayList(1);
                    objIds.Add(bodyId);

                    ErrorUtils.setOriginalIDs(history, instanceReferredFrom,objIds.Count == 1 ? (ulong)objIds[0]: APIWSMConstants.APIINVALID_ID);
                    AcceptVisitObjectsWithTranslatedGeometry(history, instanceReferredFrom, finalTrans, objIds,
                              delegate (ulong oriHisID, ulong hisID, ulong instance, ArrayList oriObjIDs, ArrayList objIDs) {
                                  // The body callback fires only when both lists hold exactly one
                                  // ID.
                                  if (oriObjIDs.Count == 1 && objIDs.Count == 1) { VisitingBody(oriHisID, hisID, instance, instanceOfHistoryPath, (ulong)oriObjIDs[0], (ulong)objIDs[0]); }
                              });
                    ErrorUtils.resetOriginalIDs();
                }
                #endregion
            }
            
            if(VisitingFaces != null)
            {
                #region Iterate the faces and their children{Loop, Coedge, Vertex}

                // Faces are passed as one batch in a single copy, so ErrorUtils is given no single
                // object ID.
                ErrorUtils.setOriginalIDs(history, instanceReferredFrom, APIWSMConstants.APIINVALID_ID);
                AcceptVisitObjectsWithTranslatedGeometry(history, instanceReferredFrom, finalTrans, faceRos,
                              delegate (ulong oriHisID, ulong hisID, ulong instance, ArrayList oriObjIDs, ArrayList objIDs)
                              {
                                  VisitingFaces(oriHisID, hisID, instance, instanceOfHistoryPath, objIDs);
                              });
                ErrorUtils.resetOriginalIDs();
                #endregion
            }

            if (VisitingEdges != null)
            {
                #region Iterate the edges and their children{Coedge, Vertex}
                ErrorUtils.setOriginalIDs(history, instanceReferredFrom, APIWSMConstants.APIINVALID_ID);
                // All visible edges are copied together; inside the copy, every edge that is still
                // non-owned is gathered and passed on. If listing the copy's edges fails,
                // VisitingEdges is not called.
                AcceptVisitObjectsWithTranslatedGeometry(history, instanceReferredFrom, finalTrans, edgeRos,
                              delegate (ulong oriHisID, ulong hisID, ulong instance, ArrayList oriObjIDs, ArrayList objIDs)
                              {
                                  ArrayList allEdgeIds = null;
                                  ArrayList openEdgeIds = new ArrayList();

                                  if (WSMAPI.APIGetAllObjectsByTypeReadOnly(hisID, APIWSMConstants.APIObjectType.APIEdge, out allEdgeIds))
                                  {
                                      foreach (ulong e in allEdgeIds)
                                      {
                                          bool isOpen = false;
                                          if (WSMAPI.APIIsNonOwnedReadOnly(hisID, e, out isOpen) &&
                                       isOpen)
                                          {
                                              openEdgeIds.Add(e);
                                          }
                                      }

                                      VisitingEdges(oriHisID, hisID, instance, instanceOfHistoryPath, openEdgeIds);
                                  }

                              });
                ErrorUtils.resetOriginalIDs();
                #endregion
            }
        }

        /// <summary>
        /// Receives the source history, the temporary copy that holds the transformed objects, the
        /// instance, and two lists of object IDs.
        /// </summary>
        private delegate void CallVisitor(ulong originalHistory, ulong history, ulong instanceReferredFrom, ArrayList originalObjects, ArrayList objects);

        /// <summary>
        /// Copies the objects into a new history, transforms the copy unless finalTrans is trivial,
        /// calls the visitor, then deletes the copy. An empty list returns at once, with no copy
        /// and no callback.
        /// </summary>
        private void AcceptVisitObjectsWithTranslatedGeometry(ulong history, ulong instance, APITransf3d finalTrans, ArrayList objects, CallVisitor callVisitor)
        {
            if (objects.Count == 0)
            {
                return;
            }

            ulong cpHistory = APIWSMConstants.APIINVALID_ID;
            // If copying fails, nothing was created, so returning skips the deletion below.
            if (!WSMAPI.CopyToNewHistory(history, objects, out cpHistory))
            {
                Utils.log(Logger,"AcceptVisitObjectsWithTranslatedGeometry: Failed to copy objects into a temporary history: " + history);
                return;
            }

            ArrayList oriObjects = new ArrayList();
            foreach (ulong obj in objects)
            {//Assume the objects IDs stay the same after copying
                oriObjects.Add(obj);
            }

            // Short-circuit: a trivial transform never calls APITransformObjects. If the transform
            // fails, the visitor is skipped but the copy is still deleted.
            if (TransformManager.IsTrivial(finalTrans) || WSMAPI.APITransformObjects(cpHistory, objects, finalTrans))
            {
                callVisitor(history, cpHistory, instance, objects, oriObjects);
            }
            else
            {
                Utils.log(Logger,"AcceptVisitObjectsWithTranslatedGeometry: Failed to translate objects in history: " + history);
            }

            // The copy is deleted as soon as the visitor returns, so visitors must finish all work
            // on the copy's history ID inside the callback.
            WSMAPI.APIDeleteHistory(cpHistory);
        }

        #endregion

        #region Register callbacks

        /// <summary>
        /// Handlers are combined with +=, so registering the same handler twice makes it run twice
        /// per event; the same holds for every Register method below.
        /// </summary>
        public void RegisterVisitingHistoryEventHandler(HistoryVisitDelegate callback)
        {
            VisitingHistory += callback;
        }

        public void RegisterDidVisitHistoryEventHandler(HistoryDidVisitDelegate callback)
        {
            DidVisitHistory += callback;
        }

        public void RegisterVisitingBodyEventHandler(BodyVisitDelegate callback)
        {
            VisitingBody += callback;
        }

        public void RegisterVisitingFacesEventHandler(FacesVisitDelegate callback)
        {
            VisitingFaces += callback;
        }

        public void RegisterVisitingEdgesEventHandler(EdgesVisitDelegate callback)
        {
            VisitingEdges += callback;
        }

        public void RegisterVisitingLevelsEventHandler(LevelsVisitDelegate callback)
        {
            VisitingLevels += callback;
        }
        #endregion

        /// <summary>
        /// True only when the family information can be read and says the history was generated
        /// from a built-in family file; a failed read counts as not.
        /// </summary>
        private bool IsWSMHistoryGeneratedFromBuiltinRevitRFA(ulong groupHistoryID)
        {
            bool isGeneratedFromRFA = false;

            bool isGeneratedFromBuiltinRFA = false;
            string categoryName = string.Empty;
            string familyName = string.Empty;
            string typeName = string.Empty;
            string extraData = string.Empty;

              // Because of the short-circuit &&, the built-in flag is read only after a successful
              // call; the other out values are discarded.
              return WSMAPI.APIGetRevitFamilyInformation(groupHistoryID, out isGeneratedFromRFA,out isGeneratedFromBuiltinRFA,out categoryName,out familyName,out typeName,out extraData)&&
                isGeneratedFromBuiltinRFA;
         }

        /// <summary>
        /// Get a unify string which represents the path of origianl history 
        /// </summary>
        /// <param name="prePath">pre path string</param>
        /// <param name="instanceID">instance ID used in current history</param>
        /// <param name="historyID">current history ID</param>
        /// <returns>A unify string</returns>
        private static string ConcatInstanceOfHistoryPath(string prePath, ulong instanceID, ulong historyID)
        {
            // A null prefix is treated as empty, so the root path starts directly with "i".
            if(prePath == null)
            {
                prePath = string.Empty;
            }

            // Invalid IDs are written as "-1" rather than as the raw constant; e.g. an empty
            // prefix, an invalid instance and history 5 give "i-1h5".
            string instancePart = instanceID == APIWSMConstants.APIINVALID_ID? "-1" : instanceID.ToString();
            string historyPart = historyID == APIWSMConstants.APIINVALID_ID ? "-1" : historyID.ToString();
            return prePath + "i" + instancePart + "h" + historyPart;
        }
 
    }
}
