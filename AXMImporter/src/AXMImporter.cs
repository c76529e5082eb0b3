/*
 * Imports an AXM model into a Revit document. It loads the file into the history held in
 * m_nHistory, creates Revit levels from the model's reference levels and records them in levelMap,
 * and applies site and sun data when the file has it. Each non-owned body then becomes its own
 * family, which is loaded into the document and placed as an instance; loose edges are gathered
 * into one family and loose faces into another. Groups are handled afterwards by
 * TranslateFormItGroups. Bodies and top-level group instances that report area by level get mass
 * level data tied to the levels in levelMap. The Revit changes made here run in separate
 * transactions, and most failures are logged and skipped rather than ending the import.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.ApplicationServices;
using WSMDotNetWrapper;

namespace AXMImporter
{
    /// <summary>
    /// One instance serves one AXM file. The history id starts invalid and is created on the first
    /// load, so a second importAXM call on the same instance reuses the history already loaded.
    /// </summary>
    public class AXMImporter
    {
        private string m_axmFilePath;
        private string m_familyTemplatePath;
        /// <summary>
        /// Id of the model history the file is loaded into. It stays APIINVALID_ID until
        /// loadAXMFile creates it, and the WSMAPI reads in this class use it.
        /// </summary>
        private ulong m_nHistory;
        private StreamWriter m_logger;
        /// <summary>
        /// Maps a reference level id in the model to a Revit level id. It is passed to
        /// TranslateLevels in createLevels, and associateLevelsWithElement looks ids up in it, so
        /// levels must be created before any instance is associated.
        /// </summary>
        private Dictionary<ulong, ElementId> levelMap = new Dictionary<ulong, ElementId>();

        /// <summary>
        /// The family template path is not set here; importAXM fills it from the file's units
        /// before any family document is created.
        /// </summary>
        public AXMImporter(string axmFilePath, StreamWriter logger)
        {
            m_axmFilePath = axmFilePath;
            m_nHistory = APIWSMConstants.APIINVALID_ID;
            m_logger = logger;
        }

        /// <summary>
        /// Main function that imports an AXM to Revit document doc.
        /// </summary>
        /// <param name="revitApp">Revit application object handle</param>
        /// <param name="doc">Revit document returned. It must be a family document. It's owner family won't be saved</param>
        /// <param name="reader">AXM reader to read AXM file, only used by testHarness</param>
        /// <returns></returns>
        public AXMImportResult importAXM(Autodesk.Revit.ApplicationServices.Application revitApp, Document doc, APIAXMReader reader)
        {
            // The title is read up front and used as the naming scope for ObjectNameGenerator,
            // both for registering existing family names to skip and for generating new body
            // names.
            string docTitle = doc.Title;

            // A null reader means normal use, and a reader is opened on the path given to the
            // constructor.
            if (reader == null)
                reader = new APIAXMReader(m_axmFilePath, null);
            
            // The import is refused only when both tests hold: the major version is past the
            // forward-compatible one, and the file's forward-compatibility level is past the one
            // supported here. A newer major version with a supported compatibility level still
            // imports.
            if ((reader.GetFileMajorVersion() > APIWSMConstants.APIAXM_VERSION_WITH_FORWARD_COMPATIBILITY) && (reader.GetFileForwardCompatibilityVersion() > APIWSMConstants.APIAXM_FORWARD_COMPATIBILITY_VERSION))
                return AXMImportResult.FileIsNewer;

            // The load result is kept and the import goes on regardless. A failed load still
            // yields Failure at the end.
            bool status = loadAXMFile();

            // The lowest level is looked up before createLevels runs, and its plane reference
            // hosts every family instance this method places.
            Level refLevel = RevitAPIUtils.GetLowestLevel(doc);
            // createLevels reads from m_nHistory, which loadAXMFile set just above, so this call
            // must follow the load.
            createLevels(doc);

            // Site and sun settings are applied only when the file has sun data. A failure in
            // either one is logged, and the import goes on.
            APISunData sunData = reader.GetAPISunData();
            if (sunData != null)
            {
                if (!setSiteLocation(doc, sunData))
                    Utils.log(m_logger, "Failed to set site location.");
                if (!setSunAndShadow(doc, sunData))
                    Utils.log(m_logger, "Failed to set sun settings.");
            }

            UnitMeasure units = reader.GetUnitMeasure();

            string templatePath = null;

            // The empty category and the file's units select the template, which the log message
            // names as the Mass default. Without a template no family can be created, so the
            // import stops here.
            if (FamilyCategoryHelper.GetTemplatePath("", units, out templatePath))
            {
                m_familyTemplatePath = Path.Combine(RevitHelper.RootPath, templatePath); 
            } else
            {
                Utils.log(m_logger, "Can't find family template path for Mass(default) category");
                return AXMImportResult.Failure;
            }

            // Families already in the document are registered with ObjectNameGenerator under the
            // document title as names to skip. Each family is guarded on its own, so one bad
            // element doesn't stop the rest.
            try
            {
                // Create a filter and get the families that pertain to this document
                FilteredElementCollector collector = new FilteredElementCollector(doc);
                ElementFilter filter = new ElementClassFilter(typeof(Family));
                ICollection<Element> collection = collector.WherePasses(filter).ToElements();
                foreach (Element elem in collection)
                {
                     try
                    {
                        Family family = elem as Family;
                         if (family != null)
                         {
                            ObjectNameGenerator.Instance.addSkipName(docTitle, family.Name);
                         }
                    }
                    catch (Exception exc)
                    {
                        Utils.logException(m_logger, exc, "importAXM #1");
                    }
                }
            }
            catch (Exception exc)
            {
                Utils.logException(m_logger, exc, "importAXM #2");
            }

            ArrayList allObjects=null;
            // If the object list cannot be read, nothing is imported.
            if (!WSMAPI.APIGetAllNonOwnedReadOnly(m_nHistory, out allObjects))
            {
                return AXMImportResult.Failure;
            }
            ArrayList nonOwnedEdges = new ArrayList();
            ArrayList nonOwnedFaces = new ArrayList();
            // Objects are sorted by type. Bodies are translated one at a time into their own
            // family, while edges and faces are only collected here and translated together
            // afterwards. Any other type is logged and skipped.
            foreach (ulong objectId in allObjects)
            {
                APIWSMConstants.APIObjectType type;
                if (!WSMAPI.APIGetObjectTypeReadOnly(m_nHistory, objectId, out type))
                {
                    Utils.log(m_logger, "Failed to read type of object id " + objectId.ToString());
                    continue;                    
                }
                if (type == APIWSMConstants.APIObjectType.WSM_TYPE_BODY)
                {
                    // A fresh family document is made for each body from the chosen template. It
                    // is closed without saving once loading is done, whether or not the
                    // translation worked.
                    Document newFamilyDoc = RevitAPIUtils.CreateFamilyDocument(revitApp, doc, m_familyTemplatePath, false, m_logger);
                    string newName = ObjectNameGenerator.Instance.getNonOwnedName(docTitle, m_nHistory, objectId);
                    IList<ElementId> elementIds = new List<ElementId>();
                    bool status2 = TranslateUtils.TranslateBody(revitApp, doc, newFamilyDoc, m_nHistory, objectId, newName, "", m_logger, ref elementIds);
                    ElementId instanceId = ElementId.InvalidElementId;
                    if (status2)
                    {
                        // loadFamilyToDoc returns InvalidElementId when loading or placing fails,
                        // and that value also stands when the translation failed.
                        instanceId = loadFamilyToDoc(doc, newFamilyDoc, refLevel.GetPlaneReference(), newName, m_logger);
                    }
                    newFamilyDoc.Close(false);
                    // Associate host levels with massing instance in project if any
                    if (instanceId != ElementId.InvalidElementId)
                    {
                        associateLevelsWithElement(doc, objectId, instanceId);
                    }
                }
                else if (type == APIWSMConstants.APIObjectType.WSM_TYPE_EDGE)
                {
                    nonOwnedEdges.Add(objectId);
                }
                else if (type == APIWSMConstants.APIObjectType.WSM_TYPE_FACE)
                {
                    nonOwnedFaces.Add(objectId);
                }
                else
                {
                    Utils.log(m_logger, "Import object id " + objectId + " of type " + type + " not supported yet here");
                    continue;
                }
            }
            // All loose edges go into one family. The null name makes loadFamilyToDoc keep the
            // family's and type's own names.
            if (nonOwnedEdges.Count > 0)
            {
                Document newFamilyDoc = RevitAPIUtils.CreateFamilyDocument(revitApp, doc, m_familyTemplatePath, false, m_logger);
                IList<ElementId> elementIds = new List<ElementId>();
                bool status2 = TranslateUtils.TranslateNonownedEdges(revitApp, newFamilyDoc, m_nHistory, nonOwnedEdges, m_logger, ref elementIds);
                ElementId instanceId = ElementId.InvalidElementId;
                if (status2)
                {
                    instanceId = loadFamilyToDoc(doc, newFamilyDoc, refLevel.GetPlaneReference(), null, m_logger);
                }
                newFamilyDoc.Close(false);
            }
            if (nonOwnedFaces.Count > 0)
            {
                // Loose faces are translated the same way into one shared family. Unlike the edge
                // call, this translation is given the project document as well as the family
                // document.
                Document newFamilyDoc = RevitAPIUtils.CreateFamilyDocument(revitApp, doc, m_familyTemplatePath, false, m_logger);
                ElementId instanceId = ElementId.InvalidElementId;
                IList<ElementId> elementIds = new List<ElementId>();
                bool status2 = TranslateUtils.TranslateNonownedFaces(doc, newFamilyDoc, m_nHistory, nonOwnedFaces, m_logger, ref elementIds);
                if (status2)
                {
                    instanceId = loadFamilyToDoc(doc, newFamilyDoc, refLevel.GetPlaneReference(), null, m_logger);
                }
                newFamilyDoc.Close(false);
            }

            // deal with groups after loose faces and edges
            using (TranslateFormItGroups tfig = new TranslateFormItGroups(revitApp, doc, m_familyTemplatePath, units, m_logger))
            {
                // Group instances are created only after the loose geometry. Their top-level
                // instances, keyed by model object id, get level data before the translator is
                // disposed at the end of the using block.
                tfig.CreateGroupInsts(m_nHistory);
                // Associate host levels with top-level massing instances in project if any
                foreach (KeyValuePair<ulong, ElementId> kvp in tfig.topLevelGroupInstancesMap)
                {
                    associateLevelsWithElement(doc, kvp.Key, kvp.Value);
                }
            }

            using (Transaction trans1 = new Transaction(doc))
            {
                try
                {
                    // The Mass category is unhidden in every view so the imported instances show.
                    // An exception in any view rolls back all of these changes, but not the
                    // earlier steps, which committed in their own transactions.
                    trans1.Start("Make mass instance visible");
                    FilteredElementCollector collector = new FilteredElementCollector(doc);
                    ElementFilter filter = new ElementCategoryFilter(BuiltInCategory.OST_Views);
                    ICollection<Element> masses = collector.WherePasses(filter).ToElements();
                    foreach (Element elem in masses)
                    {
                        View view = elem as View;
                        Category massCategory = doc.Settings.Categories.get_Item(BuiltInCategory.OST_Mass);
                        view.SetCategoryHidden(massCategory.Id, false);
                    }
                    trans1.Commit();
                }
                catch (Exception exc)
                {
                    Utils.logException(m_logger, exc, "importAXM (Make mass instance visible)");
                    trans1.RollBack();
                }
            }

            if (!status)
            {
                return AXMImportResult.Failure;
            }

            return AXMImportResult.Success;
        }

        private bool setSiteLocation(Document doc, APISunData sunData)
        {
            // ToUpper makes the test case-insensitive, so ".axme" also matches. For such files the
            // method reports success without touching the site location.
            if (Path.GetExtension(m_axmFilePath).ToUpper() == ".AXME") // If it's an unofficial .axme model...
                return true; // Skip setSiteLocation because sun settings are dictated by .gbxml contents. 

            using (Transaction t = new Transaction(doc))
            {
                try
                {
                    // If the doc passed in is a family doc, then doc.SiteLocation will throw a
                    // Revit.Exceptions.NullReferenceException

                    t.Start("set site location");
                    SiteLocation siteLocation = doc.SiteLocation;
                    if (siteLocation == null)
                    {
                        Utils.log(m_logger, "setSiteLocation (There is no site location in the project)");
                    }
                    else
                    {
                        // Convert latitude and longitude from deg to rad
                        siteLocation.Latitude = Math.PI / 180 * sunData.Latitude;
                        // The same degree-to-radian factor applies to both values, so a latitude
                        // of 45 becomes pi/4 (about 0.785) and a longitude of -90 becomes -pi/2
                        // (about -1.571). The time zone is copied as given.
                        siteLocation.Longitude = Math.PI / 180 * sunData.Longitude;
                        siteLocation.TimeZone = sunData.UTCTimeZone;
                    }
                    // Success means the commit reached Committed. A project with no site location
                    // still commits and counts as success.
                    return TransactionStatus.Committed == t.Commit();
                }
                catch (Exception exc)
                {
                    Utils.logException(m_logger, exc, "setSiteLocation");
                    return false;
                }
            }
        }

        private bool setSunAndShadow(Document doc, APISunData sunData)
        {
            // Sets the default 3D view to one still sun position at the file's date and time. If
            // that view or its sun settings are missing, the transaction is rolled back and false
            // is returned.
            using (Transaction t = new Transaction(doc))
            {
                try
                {
                    // First get the current 3D view
                    t.Start("set sun and shadow");
                    View view = RevitAPIUtils.GetDefault3dView(doc);
                    if (view == null)
                    {
                        t.RollBack();
                        return false;
                    }
                    SunAndShadowSettings settings = view.SunAndShadowSettings;
                    if (settings == null)
                    {
                        t.RollBack();
                        return false;
                    }
                    settings.SunAndShadowType = SunAndShadowType.StillImage;
                    settings.SunriseToSunset = false;
                    // SunLocationTime is in hours, and one hour is 3.6E10 ticks of 100 ns. So 13.5
                    // becomes 4.86E11 ticks, which is 13:30 on the given date.
                    long ticksToAdd = (long)(sunData.SunLocationTime  * 3.6E10);
                    DateTime newTime = new DateTime(sunData.SunLocationYear, sunData.SunLocationMonth, sunData.SunLocationDay).AddTicks(ticksToAdd);
                    // The time is marked as local. The DateTime constructor throws on an invalid
                    // year, month or day, and the catch below logs that and returns false.
                    settings.StartDateAndTime = DateTime.SpecifyKind(newTime, DateTimeKind.Local);
                    return TransactionStatus.Committed == t.Commit();
                }
                catch (Exception exc)
                {
                    Utils.logException(m_logger, exc, "setSunAndShadow");
                    return false;
                }
            }
        }

        /// <summary>
        /// Loads familyDoc into doc, activates the first type of the family and places one instance
        /// of it. When name is non-empty, both the family and the type are renamed to it. Returns
        /// the new instance id, or InvalidElementId when loading or placing fails. A load exception
        /// is logged and leaves family null, which skips placement entirely.
        /// </summary>
        static private ElementId loadFamilyToDoc(Document doc, Document familyDoc, Reference reference, string name, StreamWriter logger)
        {
            ElementId newElemId = ElementId.InvalidElementId;

            Family family = null;
            try
            {
                family = familyDoc.LoadFamily(doc);
            }
            catch (Exception exc)
            {
                Utils.logException(logger, exc, "loadFamilyToDoc #1");
            }
            if (family != null)
            {
                using (Transaction trans = new Transaction(doc))
                {
                    try
                    {
                        ISet<ElementId> symIds = family.GetFamilySymbolIds();
                        // Only the first type id in the family's set is used.
                        FamilySymbol symbol = doc.GetElement(symIds.ElementAt<ElementId>(0)) as FamilySymbol;

                        trans.Start("Create family");
                        if (!String.IsNullOrEmpty(name))
                        {
                            family.Name = name;
                        }
                        symbol.Activate();
                        if (symbol != null)
                        {
                            if (!String.IsNullOrEmpty(name))
                            {
                                symbol.Name = name;
                            }
                            newElemId = Utils.createNewFamilyInstance(doc, symbol);
                        }
                        trans.Commit();
                    }
                    catch (Exception exc)
                    {
                        Utils.logException(logger, exc, "loadFamilyToDoc #2");
                        trans.RollBack();
                    }
                }
            }
            return newElemId;
        }

        /// <summary>
        /// Ties a mass instance to the Revit levels matching the model object's levels. It returns
        /// without change if the element is missing, isn't a mass, doesn't report area by level, or
        /// has no levels. Level ids with no entry in levelMap are skipped.
        /// </summary>
        private void associateLevelsWithElement(Document doc, ulong bodyId, ElementId elemId)
        {
            Element elem = doc.GetElement(elemId);
            if (elem == null)
            {
                return;
            }

            // this device only works with Model Mass instances
            if (elem.Category.Id.IntegerValue != (int) BuiltInCategory.OST_Mass)
            {
                return;
            }

            string properties = null;
            bool reportAreaByLevel = false;
            bool status = WSMAPI.APIGetObjectPropertiesReadOnly(m_nHistory, bodyId, out properties, out reportAreaByLevel);
            // Levels are read only when the object's properties were read and the object reports its
            // area by level.
            if (status && reportAreaByLevel)
            {
                ArrayList levelIds = new ArrayList();
                if (WSMAPI.APIGetObjectLevelsReadOnly(m_nHistory, bodyId, levelIds) && levelIds.Count > 0)
                {
                    using (Transaction trans1 = new Transaction(doc))
                    {
                        try
                        {
                            trans1.Start("associate level with element");
                            // All matching levels are added in one transaction, so an exception on
                            // any one of them also rolls back those added before it.
                            foreach (ulong id in levelIds)
                            {
                                if (levelMap.ContainsKey(id))
                                {
                                    Element findElem = doc.GetElement(elemId);

                                    MassInstanceUtils.AddMassLevelDataToMassInstance(doc, elemId, levelMap[id]);
                                }
                            }
                            trans1.Commit();
                        }
                        catch (Exception exc)
                        {
                            Utils.logException(m_logger, exc, "associateLevelsWithElement");
                            trans1.RollBack();
                        }
                    }
                }
            }
        }

        // Helper functions below
        bool loadAXMFile()
        {
            // The history is created and the file loaded only while the id is invalid. Once the id
            // is valid, later calls return true without loading again.
            if (AXMImporterUtility.isInvalidWSMId(m_nHistory))
            {
                WSMAPI.APICreateHistory(ref m_nHistory);
                return WSMAPI.APILoadAXMFile(m_nHistory, m_axmFilePath);
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Creates Revit levels for the history's reference level objects inside one transaction.
        /// On an exception the transaction is rolled back and the error logged, and the finally
        /// block disposes the transaction in both outcomes.
        /// </summary>
        void createLevels(Document doc)
        {
            Transaction trans1 = new Transaction(doc);
            try
            {
                trans1.Start("create levels");
                ArrayList levels = null;
                WSMAPI.APIGetAllObjectsByTypeReadOnly(m_nHistory, APIWSMConstants.APIObjectType.WSM_TYPE_REFERENCE_LEVEL, out levels);
                RevitTranslationUtility.TranslateLevels(doc, m_nHistory, levels, levelMap);
                trans1.Commit();
            }
            catch (Exception exc)
            {
                Utils.logException(m_logger, exc, "createLevels");
                trans1.RollBack();
            }
            finally
            {
                trans1.Dispose();
            }
        }
    }
}
