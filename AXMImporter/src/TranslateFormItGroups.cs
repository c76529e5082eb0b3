/*
 * Translates FormIt group histories into Revit families and places instances of them in a parent
 * document. CreateGroupInsts walks the group instance objects of a history and, for each
 * referenced group, either reuses a cached FormItGroupInfo or calls
 * CreateFamilyDocumentForNewGroup. That method opens a builtin RFA, or builds a new family from
 * the group's solids, edges and faces and recurses into CreateGroupInsts for nested groups. Each
 * family is then loaded into the parent, its family and type are named, and
 * CreateInstForExistingGroup places one instance per instance history. groupInfos, the
 * builtin-document cache and topLevelGroupInstancesMap persist across calls, and Dispose closes
 * every family document without saving.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.Exceptions;
using AXMImporter;
using WSMDotNetWrapper;
using System.Reflection;

namespace AXMImporter
{
   internal class TranslateFormItGroups:IDisposable
   {
      Autodesk.Revit.ApplicationServices.Application revitApp { get; set; }
      Document revitDoc { get; set; }     
      String familyTemplatePath { get; set; }
      UnitMeasure unitMeasure { get; set; }

      /// <summary>
      /// One entry per group history already turned into a family; FindExistingGroupInfo searches
      /// it by historyId, so later instances of the same group reuse that family document instead
      /// of building it again.
      /// </summary>
      SortedSet<FormItGroupInfo> groupInfos { get; set; }

      /// <summary>
      /// Keyed by the full builtin RFA path, so groups referring to the same library file share one
      /// opened document rather than opening it again.
      /// </summary>
      Dictionary<string, Autodesk.Revit.DB.Document> pathToBuiltinFamilyDocument = new Dictionary<string, Autodesk.Revit.DB.Document>();

      StreamWriter logger { get; set; }

      /// <summary>
      /// Keyed by the FormIt instance history id, not the referenced group; the value is the id of
      /// the Revit FamilyInstance placed for it, and entries are added only by a top-level
      /// CreateGroupInsts call.
      /// </summary>
      public Dictionary<UInt64, ElementId> topLevelGroupInstancesMap { get; set; }

      private string assemblyDirectory { get; set; }

      
      public TranslateFormItGroups(Autodesk.Revit.ApplicationServices.Application revitApp, Document revitDoc, string familyTemplatePath, UnitMeasure unitMeasure, StreamWriter logger)
      {
         this.revitApp = revitApp;
         this.revitDoc = revitDoc;        
         this.familyTemplatePath = familyTemplatePath;
         this.unitMeasure = unitMeasure;

         this.groupInfos = new SortedSet<FormItGroupInfo>();
         this.topLevelGroupInstancesMap = new Dictionary<UInt64, ElementId>();
         this.logger = logger;

         // Folder that holds this assembly, taken as the parent directory of the assembly's
         // Location.
         this.assemblyDirectory = System.IO.Directory.GetParent(typeof(TranslateFormItGroups).Assembly.Location).FullName;
      }

      /// <summary>
      /// Family documents are first gathered into a HashSet because cached builtin RFAs can make
      /// several infos share one document, and each document must be closed only once; Close(false)
      /// discards unsaved changes.
      /// </summary>
      private void Cleanup()
      {
         HashSet<Document> docs = new HashSet<Document>();
         foreach (FormItGroupInfo info in this.groupInfos)
         {
            if (info.familyDoc == null)
            {
               Utils.log(this.logger, "Cleanup: Family document is null", false);
               continue;
            }

            docs.Add(info.familyDoc);
         }
         foreach (Document doc in docs)
         {
            doc.Close(false);
         }
      }

      public void Dispose()
      {
         Cleanup();
         // Cleanup has already run, so the finalizer is suppressed to keep it from running a
         // second time.
         GC.SuppressFinalize(this);
      }

      ~TranslateFormItGroups()
      {
         Cleanup();
      }


      /// <summary>
      /// Uses the project document as the parent and marks the call as top level, so every instance
      /// placed here is recorded in topLevelGroupInstancesMap.
      /// </summary>
      public bool CreateGroupInsts(ulong historyId)
      {
         return CreateGroupInsts(revitDoc, historyId,true);
      }

      /// <summary>
      /// Returns true only when exactly one cached info has this history id; zero matches, or more
      /// than one, give false with a null result.
      /// </summary>
      internal bool FindExistingGroupInfo(UInt64 groupHistId, out FormItGroupInfo resultGroupInfo)
      {
         var existingGroupInfos = groupInfos.Where(p=>p.historyId == groupHistId);
         var count = existingGroupInfos.Count();

         if (count == 1)
         {
            resultGroupInfo = existingGroupInfos.ToArray()[0];
            return true;
         }

         resultGroupInfo = null;
         return false;           
      }

      /// <summary>
      /// Builds or opens the family for one group history and records it in groupInfos. Returns
      /// false when parentDoc is null, when the object query fails, or when an exception escapes;
      /// otherwise the info is stored with whatever family document was obtained.
      /// </summary>
      private bool CreateFamilyDocumentForNewGroup(Document parentDoc,
                                                   UInt64 groupHistoryID,
                                                   bool bTopLevel)
      {
         if (parentDoc == null)
            return false;

         ArrayList nonOwnedObjectIds = null;
         // The returned ids are sorted by type below into solids, non-owned edges and non-owned
         // faces.
         if (!WSMAPI.APIGetAllNonOwnedReadOnly(groupHistoryID, out nonOwnedObjectIds))
            return false;

         ArrayList nonOwnedEdges = new ArrayList();
         ArrayList nonOwnedFaces = new ArrayList();

         Autodesk.Revit.DB.Level lowestLevel = RevitAPIUtils.GetLowestLevel(parentDoc);

         try
         {            
            bool bIsGeneratedFromRFA = false;
            bool bIsGeneratedFromBuiltinRFA = false;
            String sFamilyCategory = String.Empty;
            String sFamilyReference = String.Empty;
            String sFamilyType = string.Empty;
            String sFamilyExtraData = string.Empty;

            // ok only gates the builtin branch; the category, reference and type strings are still
            // used below even when this call fails.
            bool ok = WSMAPI.APIGetRevitFamilyInformation(groupHistoryID, out bIsGeneratedFromRFA, out bIsGeneratedFromBuiltinRFA,
               out sFamilyCategory, out sFamilyReference, out sFamilyType, out sFamilyExtraData);
         
            string templatePath = null;
            // A category with a known template replaces the default template for this group only.
            string familyTemplatePath = this.familyTemplatePath;
            if (FamilyCategoryHelper.GetTemplatePath(sFamilyCategory, this.unitMeasure, out templatePath))
               familyTemplatePath = Path.Combine(RevitHelper.RootPath, templatePath);          

            bool bFoundFamilyPath = false;
            string sFamilyPathToLoadFromBuiltin = null;
            // For a builtin RFA the reference is mapped to a library path under
            // RevitHelper.RootPath, and bFoundFamilyPath records whether that mapping succeeded.
            if (ok && bIsGeneratedFromBuiltinRFA)
            {
               if (FamilyCategoryHelper.GetFamilyPath(sFamilyReference, this.unitMeasure, out sFamilyPathToLoadFromBuiltin))
               {
                  bFoundFamilyPath = true; 
               }

               sFamilyPathToLoadFromBuiltin = Path.Combine(RevitHelper.RootPath, sFamilyPathToLoadFromBuiltin);
            }

            Document familyDoc = null;
            bool bSucceedToLoadBuiltinRFA = false;           

            // A library RFA is opened only when the mapping succeeded and the file exists; in
            // every other case the group's geometry is translated into a fresh family document.
            if (bFoundFamilyPath && File.Exists(sFamilyPathToLoadFromBuiltin))
            {
               try
               {
                  if (!this.pathToBuiltinFamilyDocument.ContainsKey(sFamilyPathToLoadFromBuiltin))
                  {                   
                     familyDoc = revitApp.OpenDocumentFile(sFamilyPathToLoadFromBuiltin);
                     this.pathToBuiltinFamilyDocument[sFamilyPathToLoadFromBuiltin] = familyDoc;
                  }
                  else
                  {
                     familyDoc = this.pathToBuiltinFamilyDocument[sFamilyPathToLoadFromBuiltin];
                  }
                  // Set both on a cache hit and on a fresh open; when opening throws, it stays
                  // false.
                  bSucceedToLoadBuiltinRFA = true;                  
               }
               catch (Exception e)
               {
                  ErrorUtils.logError(logger, "CreateFamilyDocumentForNewGroup: " + e.Message, "Failed to open document: " + Path.GetFileName(sFamilyPathToLoadFromBuiltin), groupHistoryID);
               }
            }
            else
            {
               // A nested group whose category is empty, whitespace or "Mass" is handled as top
               // level, which flips the last argument to CreateFamilyDocument; a nested "Mass"
               // group, for example, passes false. The recursion below still passes false on its
               // own.
               if (!bTopLevel)
               {
                  if (string.IsNullOrEmpty(sFamilyCategory) || string.IsNullOrWhiteSpace(sFamilyCategory) || sFamilyCategory.Equals("Mass"))
                  {
                     bTopLevel = true;
                  }
               }           

               familyDoc = RevitAPIUtils.CreateFamilyDocument(revitApp, parentDoc, familyTemplatePath, !bTopLevel, logger);

               if (familyDoc == null)
               {
                  Utils.log(logger, "CreateFamilyDocumentForNewGroup: family doc is null", false);
               }

               // Parameters are written before any geometry is added to the new family.
               AddParametersIntoFamilyDocument(familyDoc, bIsGeneratedFromRFA, bIsGeneratedFromBuiltinRFA, sFamilyCategory, sFamilyReference, sFamilyType, sFamilyExtraData);
                     
               // Solids are translated into the family one at a time. Non-owned edges and faces
               // are collected and translated in batches after the loop, while objects of other
               // types, or whose type cannot be read, are logged and skipped.
               foreach (UInt64 id in nonOwnedObjectIds)
               {
                  APIWSMConstants.APIObjectType type;
                  if (!WSMAPI.APIGetObjectTypeReadOnly(groupHistoryID, id, out type))
                  {
                     Utils.log(logger, "Failed to read type of object id " + id.ToString(), false);
                     continue;
                  }

                  if (type == APIWSMConstants.APIObjectType.API_SOLID_OBJECT)
                  {
                     IList<ElementId> newIds = new List<ElementId>();
                     if (false == TranslateUtils.TranslateBody(this.revitApp, this.revitDoc, familyDoc, groupHistoryID, id, null, sFamilyCategory,  logger, ref newIds))
                        continue;
                  }
                  else if (APIWSMConstants.APIObjectType.API_NONOWNED_EDGE == type)
                  {
                     nonOwnedEdges.Add(id);
                  }
                  else if (APIWSMConstants.APIObjectType.API_NONOWNED_FACE == type)
                  {
                     nonOwnedFaces.Add(id);
                  }
                  else
                  {
                     Utils.log(logger, "Import object id " + id.ToString() + " of type " + type.ToString() + " not supported yet here", false);
                  }
               }

               if (nonOwnedEdges.Count > 0)
               {
                 IList<ElementId> newIds = new List<ElementId>();
                  TranslateUtils.TranslateNonownedEdges(this.revitApp, familyDoc, groupHistoryID, nonOwnedEdges, logger, ref newIds);// "lines" should be generated, and added to family        
               }

               if ( nonOwnedFaces.Count > 0)
               {
                  IList<ElementId> newIds = new List<ElementId>();
                 TranslateUtils.TranslateNonownedFaces(this.revitDoc, familyDoc, groupHistoryID, nonOwnedFaces, logger, ref newIds);
               }

               // Nested groups are placed inside this new family with bTopLevel false, so children
               // are loaded into a family before that family is loaded into its own parent, and
               // their instances are not added to topLevelGroupInstancesMap.
               if (!CreateGroupInsts(familyDoc, groupHistoryID, false))
               {
                  Utils.log(logger, "Failed to create sub group instances of group:" + groupHistoryID.ToString(), false);
               }
            }

            // The info is cached only after the whole subtree of nested groups has been built.
            FormItGroupInfo info = new FormItGroupInfo(groupHistoryID, familyDoc, bIsGeneratedFromRFA, bIsGeneratedFromBuiltinRFA, sFamilyCategory, sFamilyReference, sFamilyType, sFamilyExtraData, bSucceedToLoadBuiltinRFA, null, null);
            this.groupInfos.Add(info);
         }
         catch (System.Exception e)
         {
            Utils.logException(logger, e, "CreateFamilyDocumentForNewGroup",false);
            return false;
         }

         return true;
      }
      
      /// <summary>
      /// Works inside one transaction: it creates a type when the family has none, always adds
      /// IsFromFormIt360 = 1, and adds the five RFA-source parameters only for RFA-generated
      /// groups. An exception rolls back the transaction, so no partial set of parameters is left
      /// behind. All parameters are type parameters in the IFC group.
      /// </summary>
      private void AddParametersIntoFamilyDocument(Document familyDoc,bool bIsGeneratedFromRFA, bool bIsGeneratedFromBuiltinRFA, String sFamilyCategory, String sFamilyReference, String sFamilyType, string sFamilyExtraData)
      {
         FamilyManager familyManager = familyDoc.FamilyManager;

         if (familyManager == null)          
            return;

         using (Transaction transaction = new Transaction(familyDoc))
         {
            try
            {
               transaction.Start("Add Parameters");

               FamilyType currentType = familyManager.CurrentType;

               if (currentType == null)
               {
                  // A type needs a name, so an empty sFamilyType falls back to "FormItType".
                  currentType = familyManager.NewType(String.IsNullOrEmpty(sFamilyType) ? "FormItType" : sFamilyType);
               }

               if (currentType == null)
               {
                  transaction.RollBack();
                  return;
               }

               string paramName = "IsFromFormIt360";
               BuiltInParameterGroup paramGroup = BuiltInParameterGroup.PG_IFC;
               bool isInstanceParam = false;
               ParameterType paramType = ParameterType.Integer;
               var pIsFromFormIt360 = familyManager.AddParameter(paramName, paramGroup, paramType, isInstanceParam);
               familyManager.Set(pIsFromFormIt360, 1);   //YES, it is true

               if (bIsGeneratedFromRFA)
               {
                  paramName = "IsGeneratedFromRFA";
                  var pIsGeneratedFromRFA = familyManager.AddParameter(paramName, paramGroup, paramType, isInstanceParam);
                  // Inside this branch the flag is always true, so the value stored is 1.
                  familyManager.Set(pIsGeneratedFromRFA, bIsGeneratedFromRFA?1:0);  

                  paramName = "IsGeneratedFromBuiltinRFA";
                  var pIsGeneratedFromBuiltinRFA = familyManager.AddParameter(paramName, paramGroup, paramType, isInstanceParam);
                  familyManager.Set(pIsGeneratedFromBuiltinRFA, bIsGeneratedFromBuiltinRFA?1:0);  

                  paramName = "FormItFamilyReference";
                  // From here on the parameters are text, and each is set only when its source
                  // string is non-empty; otherwise it is left without a value.
                  paramType = ParameterType.Text;
                  var pFamilyReference = familyManager.AddParameter(paramName, paramGroup, paramType, isInstanceParam);
                  if (!string.IsNullOrEmpty(sFamilyReference))
                     familyManager.Set(pFamilyReference, sFamilyReference);

                  paramName = "FormItFamilyType";
                  var pFamilyType = familyManager.AddParameter(paramName, paramGroup, paramType, isInstanceParam);
                  if (!string.IsNullOrEmpty(sFamilyType))
                     familyManager.Set(pFamilyType, sFamilyType);

                  paramName = "FormItFamilyExtraData";
                  var pFamilyExtraData = familyManager.AddParameter(paramName, paramGroup, paramType, isInstanceParam);
                  if (!string.IsNullOrEmpty(sFamilyExtraData))
                     familyManager.Set(pFamilyExtraData, sFamilyExtraData);
               }
               transaction.Commit();
            }
            catch (System.Exception e)
            {
               Utils.logException(logger, e, "AddParametersIntoFamilyDocument", false);
               transaction.RollBack();
            }
         }
      }

      /// <summary>
      /// For each group instance object in the parent history, it resolves the referenced group
      /// history and that object's instance histories, then makes sure a family exists for the
      /// group. The family is loaded into parentDoc, a type is chosen or renamed, and one instance
      /// is placed per instance history. A failure for one group skips only that group. The method
      /// returns false only for a null parentDoc, a failed query, or a missing type.
      /// </summary>
      private bool CreateGroupInsts(Document parentDoc, UInt64 parentHistoryId, bool bTopLevel)
      {
         if (parentDoc == null)
            return false;

         ArrayList groupInstIds = null;
         if (!WSMAPI.APIGetAllObjectsByTypeReadOnly(parentHistoryId, APIWSMConstants.APIObjectType.API_INSTANCE_OBJECT_GROUP, out groupInstIds))
            return false;

         // A history with no group instances counts as success.
         if (groupInstIds.Count == 0)
            return true;

         // Local to this call, so each family document is loaded into this parent at most once,
         // even when several group instance objects refer to the same group.
         Dictionary<Document, ElementId> docToFamilyId = new Dictionary<Document, ElementId>();

         foreach (UInt64 id in groupInstIds)
         {
            UInt64 referencedId = APIWSMConstants.APIINVALID_ID;
            if (!WSMAPI.APIGetGroupReferencedHistoryReadOnly(parentHistoryId, id, out referencedId))
               continue;

            ArrayList instIds = null;
            if (!WSMAPI.APIGetObjectsByTypeReadOnly(parentHistoryId, id, APIWSMConstants.APIObjectType.API_INSTANCE_OBJECT_HISTORY, out instIds, false))
               continue;

            if (instIds == null || instIds.Count == 0)
               continue;

         
            FormItGroupInfo info = null;
            // Because of short-circuiting, creation runs only when no cached info exists; the
            // lookup below then finds the newly cached entry.
            if (!FindExistingGroupInfo(referencedId, out info) && !CreateFamilyDocumentForNewGroup(parentDoc, referencedId, bTopLevel))
               continue;           

            if (FindExistingGroupInfo(referencedId, out info))
            {                             
               Document familyDoc = info.familyDoc;
               Family family = null;
               if (docToFamilyId.ContainsKey(familyDoc))
               {
                  family = parentDoc.GetElement(docToFamilyId[familyDoc]) as Family;
               }

               if (family == null)
               {
                  try
                  {
                     family = familyDoc.LoadFamily(parentDoc, new FamilyLoadOption());//for new family doc, ReloadFrom will not work, use LoadFamily instead
                     docToFamilyId.Add(familyDoc, family.Id);
                  }
                  catch (Exception e)
                  {
                     Utils.logException(logger, e, "CreateGroupInsts", false);
                     continue;
                  }
               }

               FamilySymbol fs = null;
               // The builtin path is taken only when the RFA really opened; a builtin group whose
               // file failed to open is named and typed like a translated family.
               bool bIsGeneratedFromBuiltinRFA = info.bIsGeneratedFromBuiltinRFA && info.bSucceedToLoadBuiltinRFA;             
               
               using (Transaction transaction = new Transaction(parentDoc))
               {
                  try
                  {
                     var ids = family.GetFamilySymbolIds();  
                     
                     // Builtin families keep their own names; the loop only looks for the symbol
                     // whose name equals sFamilyType, and nothing in the document is changed, so
                     // no transaction is started.
                     if (bIsGeneratedFromBuiltinRFA)
                     {
                        bool bTypeFound = false;
                        foreach (ElementId sid in ids)
                        {
                           fs = parentDoc.GetElement(sid) as FamilySymbol;
                           if (fs.Name == info.sFamilyType)
                           {
                              bTypeFound = true;
                              break;
                           }
                        }
                     }
                     else
                     {
                        // A translated family has its first symbol used, and both renames below
                        // happen inside this transaction.
                        fs = parentDoc.GetElement(ids.ElementAt(0)) as FamilySymbol;

                        transaction.Start("create instance");                        
                        // The family name is the reference's file name without its extension, for
                        // example "Desk.rfa" becomes "Desk", or "FormItGroup" when there is no
                        // reference; the name is then made unique.
                        string familyName = string.IsNullOrEmpty(info.sFamilyReference) ? "FormItGroup" : Path.GetFileNameWithoutExtension(info.sFamilyReference);
                        familyName = ObjectNameGenerator.Instance.getUniqueName(string.Empty, familyName, true);

                        //set family name
                        if (info.bIsGeneratedFromRFA)
                        {
                           // Families from an RFA get a prefix, so "Desk" becomes "FormIt_Desk".
                           string sPrefix = "FormIt_";
                           try
                           {
                              familyName = sPrefix + familyName;
                           }
                           catch (System.Exception)
                           {
                              familyName = sPrefix + "Family";//if the family name is empty, assign a default name
                           }
                        }
                        if (!string.IsNullOrEmpty(familyName))
                        {
                           // At most two attempts are made: an ArgumentException from the setter
                           // causes a fresh unique name to be generated and tried. If both
                           // attempts throw, the family keeps its current name.
                           for (int itry = 0; itry < 2; itry++)
                           {
                              try
                              {
                                 family.Name = familyName;//set family name for new family doc
                                 break;
                              }
                              catch (Autodesk.Revit.Exceptions.ArgumentException)
                              {
                                 //change the name, then retry
                                 familyName = ObjectNameGenerator.Instance.getUniqueName(string.Empty, familyName, true);
                              }
                           }
                        }

                        //set family symbol name
                        string symbolName = string.IsNullOrEmpty(info.sFamilyType) ? "FamilyType" : info.sFamilyType;                       
                        if (!string.IsNullOrEmpty(symbolName))
                        {
                           // Uses the same two-attempt retry as the family name, with "FamilyType"
                           // as the fallback base name.
                           for (int itry = 0; itry < 2; itry++)
                           {
                              try
                              {
                                 fs.Name = symbolName;//set family symbol name for new family doc
                                 break;
                              }
                              catch (Autodesk.Revit.Exceptions.ArgumentException)
                              {
                                 symbolName = ObjectNameGenerator.Instance.getUniqueName(string.Empty, symbolName, true); //change the name, then retry      
                              }
                           }
                        }
                        // One commit covers both the family rename and the type rename.
                        transaction.Commit();
                     }                     

                     // A missing symbol ends the whole method with false, so the remaining group
                     // instance objects are not processed.
                     if (fs == null)
                     {
                        return false;//should not happen
                     }
                     
                  }
                  catch (Exception)
                  {
                     transaction.RollBack();
                  }
               }

               // Each instance history is placed separately with its own converted transform; an
               // instance whose transform cannot be read is skipped without logging.
               foreach (UInt64 instHistoryId in instIds)
               {
                  APITransf3d transform = null;
                  if (WSMAPI.APIGetInstanceTransf3dReadOnly(parentHistoryId, instHistoryId, out transform))
                  {
                     Autodesk.Revit.DB.Transform instTrf = AXMImporter_WSMUtility.ConvertWSMTransformToRevitTransform(transform);
                     // create instance in top level doc for this family                     
                     ElementId newFamilyInstanceId = CreateInstForExistingGroup(parentDoc, fs, instTrf, bIsGeneratedFromBuiltinRFA);
                     if (ElementId.InvalidElementId != newFamilyInstanceId)
                     {
                        if (bTopLevel)
                        {
                           this.topLevelGroupInstancesMap[instHistoryId] = newFamilyInstanceId;
                        }                        
                     }
                  }
               }
            }
         }

         return true;
      }

      /// <summary>
      /// Returns the new instance id, or InvalidElementId for null inputs, a failed move, or an
      /// exception. For a builtin family with a non-zero origin Z, a level at that elevation is
      /// found or created and used as the host, and Z is removed from the move. For example, origin
      /// (3, 4, 2.5) gives a level at 2.5 and a move by (3, 4, 0); other families are moved by the
      /// full transform.
      /// </summary>
      private ElementId CreateInstForExistingGroup(Document parentDoc, FamilySymbol famSymbol, Autodesk.Revit.DB.Transform instTrf, bool isGeneratedFromBuiltinRFA)
      {
         ElementId newFamilyInstanceId = ElementId.InvalidElementId;
         if (parentDoc == null || famSymbol == null)
            return newFamilyInstanceId;

         Level newInstHostLevel = null;
         if (isGeneratedFromBuiltinRFA && !Utils.almostZero(instTrf.Origin.Z))
         {
            RevitAPIUtils.createLevelIfNotExist(parentDoc, instTrf.Origin.Z, out newInstHostLevel,logger);
         }

         using (Transaction transaction = new Transaction(parentDoc))
         {
            try
            {
               transaction.Start("create instance");
               // In Revit a family symbol must be active before an instance of it can be created.
               famSymbol.Activate();
               RevitAPIUtils.GetLowestLevel(parentDoc);
               // The instance is created at the origin, and its final position comes only from the
               // MoveFamilyInstance call below.
               FamilyInstance famInstance = RevitAPIUtils.CreateFamilyInstance(parentDoc, famSymbol, newInstHostLevel, XYZ.Zero, logger, -1);

               if (newInstHostLevel != null)
               {   
                  // This changes the caller's transform object, which CreateGroupInsts builds
                  // fresh for each instance.
                  instTrf.Origin = new XYZ(instTrf.Origin.X, instTrf.Origin.Y, 0);//zero-ed out the z offset                  
               }

               bool res = RevitAPIUtils.MoveFamilyInstance(famInstance, instTrf);
               // Rolling back here leaves no unplaced instance behind in the document.
               if (!res || (famInstance == null))
               {
                  transaction.RollBack();
                  return newFamilyInstanceId;
               }

               newFamilyInstanceId = famInstance.Id;
             
               transaction.Commit();
        
            }
            catch (System.Exception e)
            {
               Utils.logException(logger, e, "CreateInstForExistingGroup", false);
               transaction.RollBack();
               return newFamilyInstanceId;
            }
         }
         return newFamilyInstanceId;
      }

   }
}
