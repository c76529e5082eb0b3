using Autodesk.Revit.DB;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using System.IO;
using System.Reflection;
using WSMDotNetWrapper;

namespace AXMImporter
{
    /// <summary>
    /// Keeps the state of one import: the host document, the level and family bookkeeping shared
    /// between nested sketch histories, and the cache of opened built-in family files.
    /// </summary>
    public class RevitHelper
    {
        // the app and current document
        public Autodesk.Revit.ApplicationServices.Application App { get; set; }
        public Autodesk.Revit.DB.Document Doc { get; set; }
        public TransformManager TransformManager { get; set; }

        // some data to remember from one FormIt History to another (i.e. group)
        public Dictionary<ulong, ElementId> LevelMap { get; set; }
        public Autodesk.Revit.DB.Level LowestLevel { get; set; }

        /// <summary>
        /// Keyed by sketch history id. An entry holds the family document built for that history
        /// and, for a built-in family, the id of the loaded family.
        /// </summary>
        public Dictionary<ulong, FormItGroupInfo> FormItGroupInfosOfHistories { get; set; } = null;

        /// <summary>
        /// Maps each history id to the history that holds it. A top-level history maps to
        /// APIWSMConstants.APIINVALID_ID, and CreateInstance relies on that to decide whether
        /// levels are linked.
        /// </summary>
        public Dictionary<ulong, ulong> HistoryToParentHistory { get; set; } = null;

        // Hash key could be RFA file path, and value is a tuple for family document and ElementId
        //    ElementId is the family element
        private Dictionary<String, Tuple<Document,ElementId>> LoadedRFAs { get; set; }

        // logs
        private StreamWriter Logger { get; set; }

        /// <summary>
        /// LowestLevel is read once here, so levels created later during the import never change
        /// it.
        /// </summary>
        public RevitHelper(Autodesk.Revit.ApplicationServices.Application app, Autodesk.Revit.DB.Document doc, TransformManager transformManager, StreamWriter logger)
        {
            App = app;
            Doc = doc;
            TransformManager = transformManager;
            Logger = logger;
            LevelMap = new Dictionary<ulong, ElementId>();
            LowestLevel = RevitAPIUtils.GetLowestLevel(doc);
            FormItGroupInfosOfHistories = new Dictionary<ulong, FormItGroupInfo>();
            HistoryToParentHistory = new Dictionary<ulong, ulong>();
            LoadedRFAs = new Dictionary<String, Tuple<Document, ElementId>>();
        }

        // These are the anchor points for generating relative paths
        private static string rootPath = System.IO.Directory.GetParent(typeof(RevitHelper).Assembly.Location).FullName;
        /// <summary>
        /// Every template and family path from FamilyCategoryHelper is taken relative to this
        /// folder. It defaults to the folder of this assembly and can be replaced through
        /// SetRootPathFolder.
        /// </summary>
        public static string RootPath { get { return rootPath; } }


        /// <summary>
        /// Returns null when the helper knows no template for the category. Otherwise it returns
        /// RootPath joined with the relative path, whether or not that file exists.
        /// </summary>
        public string GetFamilyTemplatePath(string categoryName, bool isMetric)
        {
            string retVal = null;
            if (FamilyCategoryHelper.GetTemplatePath(categoryName, isMetric ? UnitMeasure.UnitMeasureMetric : UnitMeasure.UnitMeasureImperial, out retVal))
                return Path.Combine(RootPath, retVal);

            return null;
        }

        /// <summary>
        /// Same rule as GetFamilyTemplatePath, applied to a built-in family file looked up by its
        /// reference name.
        /// </summary>
        public string GetFamilyPath(string referenceName, bool isMetric)
        {
            string retVal = null;
            if (FamilyCategoryHelper.GetFamilyPath(referenceName, isMetric ? UnitMeasure.UnitMeasureMetric : UnitMeasure.UnitMeasureImperial, out retVal))
                return Path.Combine(RootPath, retVal);

            return null;
        }

        // Make the mass instance visible. By default this Category is hidden in the active view
        // In the document global visibility can be changed by editing the Visibility/graphics 
        // overrides for the Default 3D View and the active view.
        // Note: this function won't work in the constructor because the active view
        // is not created until the Document is loaded.
        public void MakeMassInstanceVisible()
        {
            Autodesk.Revit.DB.Document doc = this.Doc;
            using (Transaction t = new Transaction(doc))
            {
                try
                {
                    t.Start("Make mass instance visible");
                    Category c = doc.Settings.Categories[BuiltInCategory.OST_Mass];
                    var defaultView = RevitAPIUtils.GetDefault3dView(doc);
                    if (null != defaultView)
                    {
                        defaultView.SetCategoryHidden(c.Id, false);
                    }
                    var av = doc.ActiveView;
                    // Skips the active view when it is the default 3D view, which was already
                    // changed above.
                    if (null != av && (null == defaultView || av.Id != defaultView.Id))
                    {
                        av.SetCategoryHidden(c.Id, false);
                    }
                    t.Commit();

                }
                catch ( Exception e)
                {
                    // A failure only logs and rolls back, so the mass category can stay hidden
                    // without the caller being told.
                    Utils.logException(Logger, e, "MakeMassInstanceVisible", false);

                    t.RollBack();
                }
            }
        }

        /// <summary>
        /// Returns InvalidElementId whenever loading or instance creation fails. Only the first
        /// family type of the loaded family is renamed and used.
        /// </summary>
        public ElementId LoadFamilyToDoc(Autodesk.Revit.DB.Document familyDoc, Reference reference, String name /*could be NULL*/, StreamWriter logger)
        {
            ElementId newInstanceId = ElementId.InvalidElementId;

            Family newFamily = null;
            try
            {
                // The family is loaded before the transaction below starts. A failure here is
                // logged and skips the rest of the method.
                newFamily = familyDoc.LoadFamily(Doc);
            }
            catch ( Exception e)
            {
                Utils.logException(logger, e, "loadFamilyToDoc #1", false);
            }

            if (newFamily != null)
            {
                using (Transaction t = new Transaction(Doc))
                {
                    try
                    {
                        ISet<ElementId> ids = newFamily.GetFamilySymbolIds();
                        FamilySymbol famSymbol = Doc.GetElement(ids.ElementAt(0)) as FamilySymbol;
                        t.Start("Create family");

                        // A null or empty name leaves the family and type names as they were
                        // loaded.
                        if (!string.IsNullOrEmpty(name))
                            newFamily.Name = name;

                        famSymbol.Activate();

                        if (null != famSymbol)
                        {
                            if (!string.IsNullOrEmpty(name))
                                famSymbol.Name = name;

                            // for the generated FormItGeneratedFaceType 
                            // we need to return a type that has a geometry
                            newInstanceId = Utils.createNewFamilyInstance(Doc, famSymbol);
                        }
                        t.Commit();
                    }
                    catch ( Exception e)
                    {
                        Utils.logException(Logger, e, "LoadFamilyToDoc #2", false);
                        t.RollBack();
                    }
                }
            }

            return newInstanceId;
        }


        /// <summary>
        /// Links a mass instance to the mapped levels of its sketch object. It does nothing unless
        /// the element is a mass, the properties read succeeds, and the levels flag is set.
        /// </summary>
        public void AssociateLevelsWithElement(ulong historyId, ulong bodyId, ElementId elemId)
        {
            // Make sure the crEle is of Mass type
            Element elem = Doc.GetElement(elemId);
            if (null == elem)
                return;
            if( elem.Category.Id.IntegerValue != (int)BuiltInCategory.OST_Mass)
            {
                return;
            }

            // Check to see if this is a floor-level
            string propertyValue = null;
            bool bReportAreaByLevel = false;
            bool bSucceedToGetProperties = WSMAPI.APIGetObjectPropertiesReadOnly(historyId, bodyId, out propertyValue, out bReportAreaByLevel);
            if (!(bSucceedToGetProperties && bReportAreaByLevel))
                return;

            // Get the levels associated with the object.
            ArrayList levelList = new ArrayList();
            if (WSMAPI.APIGetObjectLevelsReadOnly(historyId, bodyId, levelList))
            {
                if (levelList.Count > 0)
                {
                    using (Transaction t = new Transaction(Doc))
                    {
                        try
                        {
                            t.Start("associate level with element");

                            foreach (UInt64 levelId in levelList)
                            {
                                // Sketch levels that have no Revit level in LevelMap are skipped
                                // without notice.
                                if (LevelMap.ContainsKey(levelId))
                                {
                                    Doc.GetElement(elemId);
                                    MassInstanceUtils.AddMassLevelDataToMassInstance(Doc, elemId, LevelMap[levelId]);
                                    
                                }
                            }
                            // All levels are added in one transaction, so a failure on one of them
                            // rolls back every link.
                            t.Commit();
                        }
                        catch (Exception e)
                        {
                            Utils.logException(Logger, e, "AssociateLevelsWithElement", false);
                            t.RollBack();
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Returns the family document for a group history and records a FormItGroupInfo for it.
        /// Returns null for a null parent document or a missing template file. An exception is
        /// logged, and whatever document was opened so far is still returned.
        /// </summary>
        public Autodesk.Revit.DB.Document CreateFamilyDocumentForGroup( Autodesk.Revit.DB.Document parentDoc, ulong groupHistoryID, bool bTopLevel, bool isMetric)
        {
            if (null == parentDoc)
            {
                return null;
            }

            // query if this group is of built-in rfa
            Autodesk.Revit.DB.Family family = null;
            Autodesk.Revit.DB.Document familyDoc = null;

            // A history that was already processed returns its recorded family document and is not
            // rebuilt.
            if( FormItGroupInfosOfHistories.ContainsKey(groupHistoryID))
            {
                bool bCanReuseFamilyDocument = !FormItGroupInfosOfHistories[groupHistoryID].bSucceedToLoadBuiltinRFA;
                
                if (!bCanReuseFamilyDocument)
                {
                    family = parentDoc.GetElement(FormItGroupInfosOfHistories[groupHistoryID].m_familyId) as Family;
                    if (null != family)
                        bCanReuseFamilyDocument = true;
                }

                if (bCanReuseFamilyDocument)
                    return FormItGroupInfosOfHistories[groupHistoryID].familyDoc;
            }

            try
            {
                bool bIsGeneratedFromRFA = false;
                bool bIsGeneratedFromBuiltinRFA = false;
                string sFamilyCategory = string.Empty;
                string sFamilyReference = string.Empty;
                string sFamilyType = string.Empty;
                string sFamilyExtraData = string.Empty;

                // Query the group's family information
                bool bSucceedToGetFamilyInfo = WSMAPI.APIGetRevitFamilyInformation(groupHistoryID, out bIsGeneratedFromRFA, out bIsGeneratedFromBuiltinRFA,
                    out sFamilyCategory, out sFamilyReference, out sFamilyType, out sFamilyExtraData);

                string familyTemplatePath = GetFamilyTemplatePath(sFamilyCategory, isMetric);
                // File.Exists(null) is false, so a category with no template also ends the method
                // here.
                if (!File.Exists(familyTemplatePath))
                {
                    return null;
                }

                bool bSucceedToLoadBuiltinRFA = false;
                string rfaPath = null;
                if (bSucceedToGetFamilyInfo && bIsGeneratedFromBuiltinRFA)
                {
                    // get the rfa path of the built-in family according to its name
                    rfaPath = GetFamilyPath(sFamilyReference, isMetric);
                    if ( null != rfaPath)
                    {
                        bSucceedToLoadBuiltinRFA = true;
                    }
                }

                FormItGroupInfo resultGroupInfo = new FormItGroupInfo(groupHistoryID,
                                                                        null,
                                                                        bIsGeneratedFromRFA,
                                                                        bIsGeneratedFromBuiltinRFA,
                                                                        sFamilyCategory,
                                                                        sFamilyReference,
                                                                        sFamilyType,
                                                                        sFamilyExtraData
                                                                        );
                // A built-in family file is used only when it was found by name and is present on
                // disk. Otherwise a new family document is made from the template.
                if (bSucceedToLoadBuiltinRFA && File.Exists(rfaPath))
                {
                    // Files are cached by path, so one file opened for several groups yields a
                    // single family document.
                    if ( LoadedRFAs.ContainsKey(rfaPath) )
                    {
                        familyDoc = LoadedRFAs[rfaPath].Item1;
                        family = parentDoc.GetElement(LoadedRFAs[rfaPath].Item2) as Family;
                        // If the family was removed from the project while the document is still
                        // cached, it is loaded again from that cached document.
                        if( null == family)
                        {
                            // the document is there, but the family has been deleted from the project
                            // we attempt to reload the family here. 
                            family = familyDoc.LoadFamily(parentDoc, new FamilyLoadOption());
                        }
                    }
                    else
                    {
                        // load document into the family edit mode
                        familyDoc = App.OpenDocumentFile(rfaPath);
                        // load family back to the temporary document
                        try
                        {
                            family = familyDoc.LoadFamily(parentDoc, new FamilyLoadOption());
                        }
                        catch
                        {
                            familyDoc.Close(false);
                            throw;
                        }
                        // Cached only after a successful load; a file that fails to load is
                        // closed.
                        LoadedRFAs[rfaPath] = new Tuple<Document, ElementId>(familyDoc, family.Id);
                    }
                    resultGroupInfo.familyDoc = familyDoc;
                    resultGroupInfo.m_rfaPath = rfaPath;
                    resultGroupInfo.m_familyId = family.Id;
                    resultGroupInfo.bSucceedToLoadBuiltinRFA = true;
                }
                else
                {
                    // A category counts as generic when it is not blank and not "Mass". The
                    // IsNullOrWhiteSpace test already covers the empty case.
                    bool bMyKindOfGeneric = (!string.IsNullOrEmpty(sFamilyCategory)) && (!string.IsNullOrWhiteSpace(sFamilyCategory)) && (!sFamilyCategory.Equals("Mass"));

                    familyDoc = RevitAPIUtils.CreateFamilyDocument(App, parentDoc, familyTemplatePath, bMyKindOfGeneric , Logger);
                    // Only groups that came from an RFA get the Yes/No instance parameter
                    // "ScaledOrRotated".
                    if (null != familyDoc && bIsGeneratedFromRFA )
                    {
                        using (Transaction t = new Transaction(familyDoc))
                        {
                            try
                            {
                                t.Start("Add Scaled or Rotated instance parameter");
                                FamilyManager FamMgr = familyDoc.FamilyManager;
                                FamMgr.AddParameter(RevitHelper.GetScaledOrRotatedParameterName(), BuiltInParameterGroup.PG_GENERAL, ParameterType.YesNo, true);
                                t.Commit();
                            }
                            catch (Exception e)
                            {
                                Utils.logException(Logger, e, "CreateFamilyDocumentForGroup", false);
                                t.RollBack();
                            }
                        }
                    }
                    resultGroupInfo.familyDoc = familyDoc;
                    resultGroupInfo.bSucceedToLoadBuiltinRFA = false;
                }
                // Overwrites any earlier entry for this history.
                FormItGroupInfosOfHistories[groupHistoryID]  = resultGroupInfo;
            }
            catch( Exception e)
            {
                Utils.logException(Logger, e, "CreateFamilyDocumentForGroup", false);
            }
            return familyDoc;
        }

        public static void SetRootPathFolder(String rootPath)
        {
            RevitHelper.rootPath = rootPath;
        }

        /// <summary>
        /// Builds a unique family name from "FormIt_Group_" and the file name in the reference. For
        /// example, "C:\lib\Chair.rfa" gives "FormIt_Group_Chair", and a group from an RFA asks for
        /// "FormIt_FormIt_Group_Chair". An empty reference gives "FormIt_Group_".
        /// </summary>
        private string GetPreferredFamilyName(String familyReference, bool isGeneratedFromRFA)
        {
            // We must make sure the name of family is unique among all families in one document.
            // If the family name is generated from RFA, we use the FormItTool name 
            // as the preferred name which is much better than using generated family name.
            const String reservedPrefix = "FormIt_";
            String FormItPreferredPrefix = reservedPrefix + "Group_";
            string preferredFamilyName = string.IsNullOrEmpty(familyReference)
                ? FormItPreferredPrefix
                : FormItPreferredPrefix + Path.GetFileNameWithoutExtension(familyReference);

            string uniqueName = string.Empty;

            // at this stage, current work-doc is actually the data doc
            if (isGeneratedFromRFA)
            {
                // the unique family name must have a prefix "FormIt"
                uniqueName = ObjectNameGenerator.Instance.getUniqueName(Doc.Title, reservedPrefix + preferredFamilyName, false);
            }
            else
            {
                uniqueName = ObjectNameGenerator.Instance.getUniqueName(Doc.Title, preferredFamilyName, false);
            }
            return uniqueName;
        }

        /// <summary>
        /// Tries at most 10 names. Each ArgumentException asks the generator for another unique
        /// name. The transaction commits only if one assignment succeeded, and otherwise rolls
        /// back.
        /// </summary>
        void RenameFamilyNameByPreferredName(Document parentDoc, Family family, string preferFamilyName)
        {
            if (null == parentDoc || null == family)
                return;

            using (Transaction t = new Transaction(parentDoc))
            {
                try
                {
                    t.Start("Set Family Name");
                    bool bHasChangedName = false;
                    int tryCount = 0;
                    while (!bHasChangedName && tryCount < 10)
                    {
                        try
                        {
                            ++tryCount;
                            family.Name = preferFamilyName;
                            bHasChangedName = true;
                        }
                        catch (Autodesk.Revit.Exceptions.ArgumentException ae)
                        {
                            Utils.logException(Logger, ae, "RenameFamilyNameByPreferredName #1", false);
                            // This family has the same name to the family we already created.
                            // Use FamilyType name to generate unique name
                            preferFamilyName = ObjectNameGenerator.Instance.getUniqueName(Doc.Title, preferFamilyName, true);
                        }
                    }
                    if (bHasChangedName)
                    {
                        t.Commit();
                    }
                    else
                    {
                        t.RollBack();
                    }
                }
                catch ( Exception e)
                {
                    Utils.logException(Logger, e, "RenameFamilyNameByPreferredName #2", false);
                }
            }
        }

        /// <summary>
        /// Renames only families whose first type has the "IsFromFormIt360" parameter, which
        /// CreateNewFamilyType adds. All other families keep their names.
        /// </summary>
        private void RenameFamilyNameIfNeeded(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.Family family)
        {
            try
            {
                ISet<ElementId> familyTypeIds = family.GetFamilySymbolIds();
                if (familyTypeIds.Count > 0)
                {
                    FamilySymbol firstType = doc.GetElement(familyTypeIds.ElementAt(0)) as FamilySymbol;
                    if (null != firstType)
                    {
                        // For the generated RFA, we need reset the family type name
                        // From DS issue , the family parameter Name is not same to its element name
                        // The FamilyType name has been customized to Type Parameter of Name, is it the FamilyType may have same name
                        // Caused AddParameter function crashed.
                        if (firstType.ParametersMap.Contains("IsFromFormIt360"))
                        {
                            string familyGroupName = string.Empty;
                            if (firstType.ParametersMap.Contains("FormIt360GroupName"))
                            {
                                familyGroupName = firstType.ParametersMap["FormIt360GroupName"].AsString();
                            }

                            bool bIsGeneratedFromRFA = false;
                            if (firstType.ParametersMap.Contains("IsGeneratedFromRFA"))
                            {
                                bIsGeneratedFromRFA = firstType.ParametersMap["IsGeneratedFromRFA"].AsInteger() == 1;
                            }
                            string newFamilyName = GetPreferredFamilyName(familyGroupName, bIsGeneratedFromRFA);
                            RenameFamilyNameByPreferredName(doc, family, newFamilyName);
                        }
                    }
                }
            }
            catch ( Exception e)
            {
                Utils.logException(Logger, e, "RenameFamilyNameIfNeeded", false);
            }
        }

        /// <summary>
        /// A family can be renamed only when it is the owner family or editable, and its category
        /// is one FamilyCategoryHelper supports.
        /// </summary>
        private bool canRenameFamily(Autodesk.Revit.DB.Family family)
        {
            if( null != family)
            {
                if( family.IsOwnerFamily || family.IsEditable)
                {
                    return FamilyCategoryHelper.IsCategorySupported((BuiltInCategory)family.FamilyCategory.Id.IntegerValue);
                }                 
            }
            return false;
        }

        /// <summary>
        /// Walks nested mass families one level down at a time. Each nested family document is
        /// processed before the family itself is renamed in this document.
        /// </summary>
        private void RenameFamilyNameInFamilyDocument(ref Document doc)
        {
            if (null == doc && !doc.IsFamilyDocument)
                return;
            try
            {
                ICollection<ElementId> EIds = (new FilteredElementCollector(doc)).OfClass(typeof(Family)).ToElementIds();

                // In mass family, there are lots of profile families
                // If we rename every family here, the performance is very slow
                // Especially because we repeat the same operationg from project document to family document
                // Here we only flag the family name is customized or not
                // We only renamed then if necessary.
                ElementId IdOfOwnerFamily = (doc.IsFamilyDocument && null != doc.OwnerFamily) ? doc.OwnerFamily.Id : ElementId.InvalidElementId;
                foreach (ElementId Id in EIds)
                {
                    // The owner family of a family document is skipped so that the document does
                    // not rename or recurse into itself.
                    if (Id == IdOfOwnerFamily)
                        continue;

                    Family family = doc.GetElement(Id) as Family;
                    if (canRenameFamily(family))
                    {
                        if ( family.FamilyCategory.Id.IntegerValue == (int)BuiltInCategory.OST_Mass )
                        {
                            // EditFamily opens a separate family document for each nested mass
                            // family on every call; it is closed once walked.
                            Document subDoc = family.IsOwnerFamily ? family.Document : doc.EditFamily(family);
                            RenameFamilyNameInFamilyDocument(ref subDoc);
                            if (!family.IsOwnerFamily)
                                subDoc.Close(false);
                            RenameFamilyNameIfNeeded(doc, family);
                        }
                    }
                }

            }
            catch( Exception e)
            {
                Utils.logException(Logger, e, "RenameFamilyNameInFamilyDocument", false);
            }
        }

        /// <summary>
        /// Because the FormItFamilyType is only customized for our own shaped generated FamilyType
        /// For built-in FamilyType, we must get name from its parent name
        /// Because the same FamilyType name may appear in different Family of one document
        /// And Revit API won't allow us to set the Family with the same name in the same document
        /// So we need rename the family, not family type
        /// </summary>
        /// <param name="doc"></param>
        public void RenameFamilyNameInProjectDocument(ref Autodesk.Revit.DB.Document doc)
        {
            if (null == doc && doc.IsFamilyDocument)
                return;

            // We first rename the families of this document
            try
            {
                ICollection<ElementId> EIds = (new FilteredElementCollector(doc)).OfClass(typeof(Family)).ToElementIds();
                foreach (ElementId Id in EIds)
                {
                    Family family = doc.GetElement(Id) as Family;
                    if ( canRenameFamily(family))
                    {
                        RenameFamilyNameIfNeeded(doc, family);
                    }
                }
            }
            catch( Exception e)
            {
                Utils.logException(Logger, e, "RenameFamilyNameInProjectDocument #1", false);
            }

            // Second, we need to access the family document, if family is customized,
            // we may also have to rename the family type and family name.
            try
            {
                ICollection<ElementId> EIds = (new FilteredElementCollector(doc)).OfClass(typeof(Family)).ToElementIds();
                foreach (ElementId Id in EIds)
                {
                    Family family = doc.GetElement(Id) as Family;
                    if (canRenameFamily(family) && family.FamilyCategory.Id.IntegerValue == (int)BuiltInCategory.OST_Mass)
                    {
                    
                      Document FamilyDoc = family.IsOwnerFamily ? family.Document : doc.EditFamily(family);
                      RenameFamilyNameInFamilyDocument(ref FamilyDoc);
                      if (!family.IsOwnerFamily)
                          FamilyDoc.Close(false);
                    }
                }
            }
            catch ( Exception e)
            {
                Utils.logException(Logger, e, "RenameFamilyNameInProjectDocument #2", false);
            }
        }

        /// <summary>
        /// Places one instance of famSymbol, moved by instTrf. The material id is an integer, and
        /// -1 means none. Returns InvalidElementId on any failure, after rolling back.
        /// </summary>
        private ElementId CreateInstForExistingGroup(Autodesk.Revit.DB.Document parentDoc,
                                                     Autodesk.Revit.DB.FamilySymbol famSymbol, 
                                                     bool isGeneratedFromBuiltinRFA,
                                                     Transform instTrf,
                                                     int nMaterialElementId = -1)
        {
            Autodesk.Revit.DB.ElementId instId = ElementId.InvalidElementId;

            if (null == parentDoc || null == famSymbol)
            {
                return instId;
            }

            // make sure the level exist.
            Level outLevel = null;
            // For a built-in family raised above zero, a level is made or found at the origin
            // height, and the instance is hosted on it.
            if ( isGeneratedFromBuiltinRFA && !Utils.almostZero(instTrf.Origin.Z))
                RevitAPIUtils.createLevelIfNotExist(parentDoc, instTrf.Origin.Z, out outLevel, Logger);

            using (Transaction t = new Transaction(parentDoc))
            {
                try
                {
                    t.Start("create instance");
                    famSymbol.Activate();

                    var lowestLevel = RevitAPIUtils.GetLowestLevel(parentDoc);

                    FamilyInstance newInst = RevitAPIUtils.CreateFamilyInstance(parentDoc, famSymbol, outLevel, XYZ.Zero, Logger, nMaterialElementId);
                    if (null == newInst)
                    {
                        t.RollBack();
                        return instId;
                    }

                    // The level already carries the height, so Z is cleared to avoid lifting the
                    // instance twice. For example, an origin of (3, 4, 10) gives a level at 10 and
                    // a move of (3, 4, 0).
                    if (null != outLevel)
                    {
                        instTrf.Origin = new XYZ(instTrf.Origin.X, instTrf.Origin.Y, 0.0);
                    }

                    if (!RevitAPIUtils.MoveFamilyInstance(newInst, instTrf))
                    {
                        t.RollBack();
                        return instId;
                    }

                    instId = newInst.Id;
                    t.Commit();
                }
                catch (Exception e)
                {
                    Utils.logException(Logger, e, "CreateInstForExistingGroup", false);
                    t.RollBack();
                    return instId;
                }
            }

            return instId;
        }

        //
        // Create family type
        // 
        // FamilyParameters:
        //   IsFromFormIt360: if this family type is what we generated based on an existing group, this value will be Non-zero;
        //                    otherwise this value will be zero
        //   IsGeneratedFromRFA: if this group is generated from RFA, this value will be non-zero; otherwise it will be zero
        //   IsGeneratedFromBuiltinRFA: if we generated this Type which is based on an mass family of Revit native type, it's Non-zero;otherwise this value will be zero
        //   FormItFamilyReference: FormIt tool reference name, for mass family, this will be empty string ("")
        //   FormItFamilyType: the FormIt type string. Normally we will generate the FamilyType name based on this value. However, otherwise the group bIsFromFormIt360=0, we may also use generated group name to generated the family type
        //   FormItFamilyExtraData: because Reference is not detailed enough, we have to store some extra data sometimes. It's empty if not used
        public string CreateNewFamilyType(Autodesk.Revit.DB.Document familyDoc, bool bIsGeneratedFromRFA, bool bIsGeneratedFromBuiltinRFA,
                                           string sFamilyCategory, string sFamilyReference, string sFamilyType, string sFamilyExtraData)
        {
            // Adds a new family type and returns its name. Returns an empty string when there is
            // no FamilyManager, or when the transaction fails and rolls back.
            FamilyManager Mgr = familyDoc.FamilyManager;
            if (Mgr == null)
                return string.Empty;

            string newFamilyTypeName = string.Empty;
            using (Transaction t = new Transaction(familyDoc))
            {
                try
                {
                    t.Start("Add Parameters");

                    // With no type string, the name is generated from "FamilyType". Otherwise
                    // sType itself is made unique within the document title.
                    string preferredName = string.IsNullOrEmpty(sFamilyType)
                        ? ObjectNameGenerator.Instance.getUniqueName(Doc.Title, "FamilyType", true)
                        : ObjectNameGenerator.Instance.getUniqueName(Doc.Title, sFamilyType, false);

                    FamilyType newFamilyType = Mgr.NewType(preferredName);
                    if (null == newFamilyType)
                    {
                        t.RollBack();
                        return string.Empty;
                    }

                    string paramName = "IsFromFormIt360";
                    BuiltInParameterGroup paramGroup = BuiltInParameterGroup.PG_MOVEMENT;
                    bool bIsInstance = false;
                    ParameterType paramType = ParameterType.Integer;

                    // The marker parameters are added only once per family document, the first
                    // time a type is created. Later types reuse them.
                    if( null == Mgr.get_Parameter(paramName))
                    {
                        FamilyParameter ownerParam = Mgr.AddParameter(paramName, paramGroup, paramType, bIsInstance);
                        // Type parameters are set on the current type only, which is the one
                        // NewType just created.
                        Mgr.Set(ownerParam, 1);

                        if (bIsGeneratedFromRFA)
                        {
                            paramName = "IsGeneratedFromRFA";
                            ownerParam = Mgr.AddParameter(paramName, paramGroup, paramType, bIsInstance);
                            Mgr.Set(ownerParam, bIsGeneratedFromRFA ? 1 : 0);

                            paramName = "IsGeneratedFromBuiltinRFA";
                            ownerParam = Mgr.AddParameter(paramName, paramGroup, paramType, bIsInstance);
                            Mgr.Set(ownerParam, bIsGeneratedFromBuiltinRFA ? 1 : 0);

                            paramName = "FormItFamilyReference";
                            paramType = ParameterType.Text;
                            ownerParam = Mgr.AddParameter(paramName, paramGroup, paramType, bIsInstance);
                            if (!string.IsNullOrEmpty(sFamilyReference))
                                Mgr.Set(ownerParam, sFamilyReference);

                            paramName = "FormItFamilyType";
                            ownerParam = Mgr.AddParameter(paramName, paramGroup, paramType, bIsInstance);
                            if (!string.IsNullOrEmpty(sFamilyType))
                                Mgr.Set(ownerParam, sFamilyType);

                            paramName = "FormItFamilyExtraData";
                            ownerParam = Mgr.AddParameter(paramName, paramGroup, paramType, bIsInstance);
                            if (!string.IsNullOrEmpty(sFamilyExtraData))
                                Mgr.Set(ownerParam, sFamilyExtraData);
                        }

                        string groupNameParamName = "FormIt360GroupName";
                        if (null == Mgr.get_Parameter(groupNameParamName))
                        {
                            FamilyParameter groupNameParam = Mgr.AddParameter(groupNameParamName,
                                                          BuiltInParameterGroup.PG_MOVEMENT, ParameterType.Text, false);
                            // Stores the reference as the group name. RenameFamilyNameIfNeeded
                            // later reads it back to build the family name.
                            Mgr.Set(groupNameParam, sFamilyReference);
                        }

                    }

                    newFamilyTypeName = newFamilyType.Name;
                    // Each type gets its own Yes/No visibility parameter named after the type.
                    // With types A and new type B, "BVisible" is 0 for A and 1 for B.
                    string visibilityParamName = GenerateVisibilityParameterName(preferredName);
                    FamilyParameter paramVisibility = Mgr.AddParameter(visibilityParamName, BuiltInParameterGroup.PG_VISIBILITY, ParameterType.YesNo, false);

                    // reset all visibility parameters of this family to zero
                    foreach (FamilyParameter param in Mgr.GetParameters())
                    {
                        // Every visibility parameter is cleared on the current type before the
                        // loop below sets the new parameter for each type.
                        if (param.Definition.ParameterGroup == BuiltInParameterGroup.PG_VISIBILITY)
                        {
                            Mgr.Set(param, 0);
                        }
                    }

                    // set the visibility for all family types of this family
                    foreach (FamilyType type in Mgr.Types)
                    {
                        Mgr.CurrentType = type;
                        if (type.Name != preferredName)
                        {
                            Mgr.Set(paramVisibility, 0);
                        }
                        else
                        {
                            Mgr.Set(paramVisibility, 1);
                        }
                    }

                    t.Commit();
                }
                catch (Exception e)
                {
                    Utils.logException(Logger, e, "CreateNewFamilyType", false);
                    t.RollBack();
                }
            }

            return newFamilyTypeName;
        }

        // Visibility parameter name will contains familyType name, not the FamilyType private parameter name
        private string GenerateVisibilityParameterName(string familyTypeName)
        {
            // Must give the same format as GetVisibilityParameterNameByFamilyTypeName, because
            // callers look the parameter up by that name.
            return familyTypeName + "Visible";
        }
        public string GetVisibilityParameterNameByFamilyTypeName(string familyTypeName)
        {
            return familyTypeName + "Visible";
        }

        public static string GetScaledOrRotatedParameterName()
        {
            return "ScaledOrRotated";
        }
        /// <summary>
        /// Places an instance of a group inside the document of its parent history. Both
        /// originalHistory and its parent must already be in the maps, or the lookups throw
        /// KeyNotFoundException. New ids are appended to elemIds only on success.
        /// </summary>
        public void CreateInstance(ulong originalHistory, ulong wsmInstanceID, APITransf3d instanceTransform, FormItGroupInfo resultGroupInfo, Autodesk.Revit.DB.Document familyDoc, String familyTypeName, 
                                   ref IList<Autodesk.Revit.DB.ElementId> elemIds)
        {
            // From version 2018.1.1, we allow we create instance of mass family inside mass family
            // However, from version 2019.2 , we don't really use this feature because it may confuse revit and crash eventually
            // We don't want to do any changes for this function, because ragardless the way we call this function, it should work
            ulong parentHistoryID = HistoryToParentHistory[originalHistory];
            Document instanceParentDoc = FormItGroupInfosOfHistories[parentHistoryID].familyDoc;

            // An instance is hosted only when the group is built-in and its file actually loaded.
            // The family then comes from the id cached by CreateFamilyDocumentForGroup instead of
            // being loaded again.
            Boolean bUsingHostedInstance = resultGroupInfo.bIsGeneratedFromBuiltinRFA && resultGroupInfo.bSucceedToLoadBuiltinRFA;

            // Create material in Revit
            Autodesk.Revit.DB.ElementId MaterialElementId = Autodesk.Revit.DB.ElementId.InvalidElementId;
            ulong materialId = APIWSMConstants.APIINVALID_ID;
            // A material is created only when the sketch object has a valid material id. Otherwise
            // InvalidElementId is passed on.
            if( WSMAPI.APIGetObjectMaterialReadOnly( parentHistoryID, wsmInstanceID, out materialId ) 
                && materialId != APIWSMConstants.APIINVALID_ID )
            {
                MaterialElementId = MaterialWrapper.MaterialAPI.CreateRevitMaterial(parentHistoryID, materialId,this.Doc, instanceParentDoc, Logger);
            }

            Autodesk.Revit.DB.Family family = null;
            string familyLoadErrorMessage = "";
            if (bUsingHostedInstance)
            {
                family = instanceParentDoc.GetElement(FormItGroupInfosOfHistories[originalHistory].m_familyId) as Autodesk.Revit.DB.Family;
            }
            else
            {
                // load back family to this document
                try
                {
                    family = familyDoc.LoadFamily(instanceParentDoc, new FamilyLoadOption());
                    // Saving family id, so we can get generated family type name later
                    resultGroupInfo.m_familyId = family.Id;
                }
                catch (Exception e)
                {
                    familyLoadErrorMessage = e.Message;
                    Utils.logException(Logger, e, "CreateInstance #1", false);
                }
            }
            // A missing family is reported as a user error naming the history, and the main sketch
            // is used when the history name is empty. No instance is placed.
            if (family == null)
            {
                string historyName = ErrorUtils.HistoryName(parentHistoryID);
                if( historyName.Length == 0)
                    historyName = "<main sketch>";
                ErrorUtils.logError(Logger, 
                    "CreateInstance: " + familyLoadErrorMessage,
                    "Can't insert Mass instance to non-Mass template: " + historyName, originalHistory);
                return;
            }

            Autodesk.Revit.DB.FamilySymbol famSymbol = null;
            using (Transaction t = new Transaction(instanceParentDoc))
            {
                try
                {
                    ISet<ElementId> symbols = family.GetFamilySymbolIds();
                    if( bUsingHostedInstance)
                    {
                        // For inner mass instance use case. the family type should be read from Element->String parameters based on "ElementId"
                        bool bSucceedToFindType = false;
                        foreach (ElementId id in symbols)
                        {
                            famSymbol = instanceParentDoc.GetElement(id) as FamilySymbol;
                            if (famSymbol.Name == resultGroupInfo.sFamilyType)
                            {
                                bSucceedToFindType = true;
                                break;
                            }
                        }
                        if (!bSucceedToFindType)
                        {
                            famSymbol = null;
                            Utils.log(Logger,
                                string.Format("CreateInstance: cannot find family type #1: {0}", resultGroupInfo.sFamilyType));
                        }
                    }
                    else
                    {
                        bool bSucceedToFindType = false;
                        foreach (ElementId id in symbols)
                        {
                            famSymbol = instanceParentDoc.GetElement(id) as FamilySymbol;
                            if (famSymbol.Name == familyTypeName)
                            {
                                bSucceedToFindType = true;
                                break;
                            }
                        }
                        if (!bSucceedToFindType)
                        {
                            famSymbol = null;
                            Utils.log(
                                Logger,
                                string.Format("CreateInstance: cannot find family type #2: {0}", resultGroupInfo.sFamilyType));
                        }
                    }
                }
                catch ( Exception e)
                {
                    Utils.logException(Logger, e, "CreateInstance #2", false);
                }
            }

            Autodesk.Revit.DB.Transform trans = AXMImporter_WSMUtility.ConvertWSMTransformToRevitTransform(instanceTransform);

            Autodesk.Revit.DB.ElementId newInstId = CreateInstForExistingGroup(instanceParentDoc, famSymbol, resultGroupInfo.bIsGeneratedFromBuiltinRFA, trans, MaterialElementId.IntegerValue);

            if (Autodesk.Revit.DB.ElementId.InvalidElementId == newInstId)
            {
                Utils.log(Logger, "call CreateInstForExistingGroup from CreateInstance: failed to create instance");
                return;                
            }


            // Levels are linked only for instances whose parent history is top-level.
            if (HistoryToParentHistory[parentHistoryID] == APIWSMConstants.APIINVALID_ID)
                AssociateLevelsWithElement(parentHistoryID, wsmInstanceID, newInstId);


            elemIds.Add(newInstId);            
        }

        /// <summary>
        /// Places an instance of a built-in family that was already loaded for originalHistory.
        /// Returns false, and logs, when the history has no parent entry or the placement fails.
        /// </summary>
        public bool CreateBuiltinInstance(ulong originalHistory, APITransf3d trans, string familyTypeName, ref IList<Autodesk.Revit.DB.ElementId> elemIds)
        {
            // make sure the original history is in the relationship map
            if( !HistoryToParentHistory.ContainsKey(originalHistory))
            {
                Utils.log(Logger, "CreateBuiltinInstance: history should have parent history: " + originalHistory.ToString());
                return false;
            }

            ulong parentHistoryId = HistoryToParentHistory[originalHistory];
            Autodesk.Revit.DB.Document instanceParentDoc = FormItGroupInfosOfHistories[parentHistoryId].familyDoc;

            Autodesk.Revit.DB.Family family = instanceParentDoc.GetElement(FormItGroupInfosOfHistories[originalHistory].m_familyId) as Autodesk.Revit.DB.Family;

            Autodesk.Revit.DB.FamilySymbol famSymbol = null;
            using (Transaction t = new Transaction(instanceParentDoc))
            {
                try
                {
                    ISet<ElementId> symbols = family.GetFamilySymbolIds();
                    bool bSucceedToFindType = false;
                    foreach (ElementId id in symbols)
                    {
                        famSymbol = instanceParentDoc.GetElement(id) as FamilySymbol;
                        if (famSymbol.Name == familyTypeName)
                        {
                            bSucceedToFindType = true;
                            break;
                        }
                    }
                    if (!bSucceedToFindType)
                    {
                        famSymbol = null;
                        Utils.log(
                                Logger,
                                string.Format("CreateBuiltInInstance: cannot find family type: {0}", familyTypeName));
                    }
                }
                catch (Exception e)
                {
                    Utils.logException(Logger, e, "CreateBuiltInInstance", false);
                }
            }

            Autodesk.Revit.DB.Transform revittrans = AXMImporter_WSMUtility.ConvertWSMTransformToRevitTransform(trans);

            // Passing true applies the level-at-height handling of built-in families to every
            // instance placed here.
            Autodesk.Revit.DB.ElementId newInstId = CreateInstForExistingGroup(instanceParentDoc, famSymbol, true, revittrans);

            if (Autodesk.Revit.DB.ElementId.InvalidElementId == newInstId)
            {
                Utils.log(Logger, "call CreateInstForExistingGroup from CreateBuiltInInstance: failed to create instance");
                return false;
            }

            elemIds.Add(newInstId);
            return true;
        }
    }

    /// <summary>
    /// Data for a pending instance, identified by a path through nested histories together with its
    /// instance id.
    /// </summary>
    public class InstanceDataForCreateInstance
    {
        public string ParentInstanceOfHistoryPath { get; set; }

        // This  ==  InstanceOfHistoryPath + delimiter + instanceID
        public string InstanceOfHistoryPath { get; set; }
        public ulong InstanceID { get; set; }

        // transforms: the identity transforms are represented as a null = the 'trans'
        public bool IsRelativeTransformTrivial { get; set; }

        public APITransf3d RelativeTransform { get; set; }

        public InstanceDataForCreateInstance(string parentInstanceOfHistoryPath,
            string instanceOfHistoryPath,
            ulong instanceID,
            bool isRelativeTransformTrivial,
            APITransf3d relativeTransform)
        {
            ParentInstanceOfHistoryPath = parentInstanceOfHistoryPath;
            InstanceOfHistoryPath = instanceOfHistoryPath;
            InstanceID = instanceID;
            IsRelativeTransformTrivial = isRelativeTransformTrivial;
            RelativeTransform = relativeTransform;
        }
    }
}
