/*
 * Runs one import of an AXM file into a Revit document. It parses the file and refuses files that
 * are too new, then, inside one transaction group, applies the file's sun data to the project,
 * loads the WSM geometry, and lets visitor objects turn histories, bodies, faces, edges and levels
 * into Revit elements while the parser walks them. The parser and the Revit helper share the
 * single TransformManager the importer creates. Visitors must be registered before StartVisit. WSM
 * histories are deleted after the import completes or throws, and on the LoadWSM failure path.
 */
using System;
using System.IO;
using Autodesk.Revit;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.UI;

using WSMDotNetWrapper;
using AXMImporter.WSMVisitor;
using FormItConversionAnalytics;

namespace AXMImporter
{
    public class Importer
    {       
        private string m_axmFilePath = string.Empty;
        private StreamWriter m_logger;
        /// <summary>
        /// Created once per importer and handed to both the parser and the RevitHelper, so both
        /// work with the same transform state.
        /// </summary>
        private TransformManager m_transformManager;

        public Importer(string axmFilePath, StreamWriter logger)
        {
            m_axmFilePath = axmFilePath;
            m_logger = logger;
            m_transformManager = new TransformManager();
        }

        /// <summary>
        /// Returns Success unless a step fails or an exception is caught. The early returns for a
        /// too-new file or a failed project setup leave before the final APIDeleteAllHistories and
        /// the success analytics event. The LoadWSM failure path deletes histories itself.
        /// </summary>
        public AXMImportResult importAXM(Autodesk.Revit.ApplicationServices.Application app, Document doc, bool bUseRevitApidll = true)
        {
            ErrorUtils.initializeErrorReporting();

            AXMImportResult result = AXMImportResult.Success;

            try
            {
                // parse the AXM file
                AXMParser axmParser = new AXMParser(m_axmFilePath, m_transformManager, m_logger);

                // check version
                if (axmParser.FileMajorVersion > APIWSMConstants.APIAXM_VERSION_WITH_FORWARD_COMPATIBILITY &&
                    axmParser.FileForwardCompatibilityVersion > APIWSMConstants.APIAXM_FORWARD_COMPATIBILITY_VERSION)
                {
                    Utils.log(m_logger, "Input file is newer than newest version that AXM importer can support", false);
                    FormItAddInAnalytics.logEvent(FormItAddInAnalytics.EventCategoryTypes.ConversionProcessWarning, FormItAddInAnalytics.EventActionTypes.GetSum, "Input file is newer than newest version that AXM importer can support");
                    return AXMImportResult.FileIsNewer;
                }
                
                // load the AXM file    
                using (TransactionGroup transactionGroup = new TransactionGroup(doc))
                {
                    // All transactions started below are gathered in this group. Returning before
                    // Assimilate leaves the group unfinished, and Revit rolls back an unfinished
                    // group when it is disposed.
                    transactionGroup.Start("Import AXM file");

                    // Site and sun settings are applied before any geometry is loaded; a failure
                    // here aborts the import before WSM data is read.
                    if (!initializeRevitProject(doc, axmParser))
                    {
                        Utils.log(m_logger, "Initialize Revit project failed", false);
                        FormItAddInAnalytics.logEvent(FormItAddInAnalytics.EventCategoryTypes.ConversionProcessWarning, FormItAddInAnalytics.EventActionTypes.GetSum, "Initialize Revit project failed");
                        return AXMImportResult.Failure;
                    }

                    if (!axmParser.LoadWSM())
                    {
                        Utils.log(m_logger, "Load WSM part of AXM file failed", false);
                        FormItAddInAnalytics.logEvent(FormItAddInAnalytics.EventCategoryTypes.ConversionProcessWarning, FormItAddInAnalytics.EventActionTypes.GetSum, "Load WSM part of AXM file failed");
                        WSMAPI.APIDeleteAllHistories();
                        return AXMImportResult.Failure;
                    }

                    // create the helper for Revit operations
                    RevitHelper revitHelper = new RevitHelper(app, doc, m_transformManager, m_logger);

                    //
                    // Register visitors
                    //

                    WSMHistoryVisitor historyVisitor = new WSMHistoryVisitor(revitHelper, m_logger, axmParser.IsMetric);
                    // The handlers are registered before StartVisit, which is what invokes them as
                    // the parser walks the loaded WSM data.
                    axmParser.RegisterVisitingHistoryEventHandler(new HistoryVisitDelegate(historyVisitor.VisitingHistory));
                    axmParser.RegisterDidVisitHistoryEventHandler(new HistoryDidVisitDelegate(historyVisitor.DidVisitHistory));

                    // add body translate
                    WSMBodyVisitor bodyVisitor = new WSMBodyVisitor(revitHelper, m_logger, axmParser.IsMetric);
                    axmParser.RegisterVisitingBodyEventHandler(new BodyVisitDelegate(bodyVisitor.VisitingBody));

                    // add face translate
                    WSMFaceVisitor faceVisitor = new WSMFaceVisitor(revitHelper, m_logger, axmParser.IsMetric);
                    axmParser.RegisterVisitingFacesEventHandler(new FacesVisitDelegate(faceVisitor.VisitingFaces));
                    // add edge translate
                    WSMEdgeVisitor edgeVisitor = new WSMEdgeVisitor(revitHelper, m_logger, axmParser.IsMetric);
                    axmParser.RegisterVisitingEdgesEventHandler(new EdgesVisitDelegate(edgeVisitor.VisitingEdges));

                    WSMLevelsVisitor levelsVisitor = new WSMLevelsVisitor(revitHelper, m_logger, axmParser.IsMetric);
                    axmParser.RegisterVisitingLevelsEventHandler(new LevelsVisitDelegate(levelsVisitor.VisitingLevels));

                    //
                    // Start Visit
                    //
                    axmParser.StartVisit();

                    // The document is passed by ref, so the helper can replace the reference that
                    // later steps use.
                    revitHelper.RenameFamilyNameInProjectDocument(ref doc);

                    revitHelper.MakeMassInstanceVisible();
                    if (bUseRevitApidll)
                    {
                        ErrorUtils.reportErrors(doc, m_logger);
                    }
                    // Assimilate merges the group's committed transactions into a single undoable
                    // operation.
                    transactionGroup.Assimilate();
                }
            }

            catch (Exception ex)
            {
                result = AXMImportResult.Failure;
                ErrorUtils.logError(m_logger, "importAXM: " + ex.Message, "AXM import aborted");
                FormItAddInAnalytics.logException(ex);

                // Error reporting through the Revit document runs only when the caller says the
                // Revit API is in use, matching the success path.
                if (bUseRevitApidll)
                {
                    ErrorUtils.reportErrors(doc, m_logger);
                }
            }

            // Compares the enum's name, which is equivalent to testing result ==
            // AXMImportResult.Success.
            if (result.ToString() == "Success")
            {
                FormItAddInAnalytics.logEvent(FormItAddInAnalytics.EventCategoryTypes.ConversionProcessSuccess, FormItAddInAnalytics.EventActionTypes.GetSum, "FormIt to Revit conversion successful.");
            }
            
            // Deletes every WSM history on both success and caught-exception paths.
            WSMAPI.APIDeleteAllHistories();
            return result;
        }

        /// <summary>
        /// When the file has no sun data, nothing is changed and the method reports success.
        /// Otherwise site location is set before sun settings, and either failure makes the whole
        /// import fail.
        /// </summary>
        private Boolean initializeRevitProject(Document doc, AXMParser axmParser)
        {
            APISunData sunData = axmParser.APISunData;
            if (sunData != null)
            {
                if (!setSiteLocation(doc, sunData))
                {
                    Utils.log(m_logger, "Failed to set site location.", false);
                    FormItAddInAnalytics.logEvent(FormItAddInAnalytics.EventCategoryTypes.ConversionProcessWarning, FormItAddInAnalytics.EventActionTypes.SetValue, "Failed to set site location.");
                    return false;
                }

                if (!setSunAndShadow(doc, sunData))
                {
                    Utils.log(m_logger, "Failed to set sun settings.", false);
                    FormItAddInAnalytics.logEvent(FormItAddInAnalytics.EventCategoryTypes.ConversionProcessWarning, FormItAddInAnalytics.EventActionTypes.GetValue, "Failed to set sun settings.");
                    return false;
                }
            }

            return true;
        }

        private Boolean setSiteLocation(Document doc, APISunData sunData)
        {
            // at present time we are not going to change site location in AXME
            // this might be change in the future when we start to support project templates
            if (Path.GetExtension(m_axmFilePath).ToUpper() == ".AXME")
            {
                return true;
            }

            // update the siteLocation to reflect the location from AXM
            using (Transaction transaction = new Transaction(doc))
            {
                try
                {
                    transaction.Start("set site location");

                    // A missing site location is only logged; the transaction still commits, so
                    // the method can return true without changing anything.
                    SiteLocation site = doc.SiteLocation;

                    if (site == null)
                    {
                        Utils.log(m_logger, "setSiteLocation (There is no site location in the project)", false);
                        FormItAddInAnalytics.logEvent(FormItAddInAnalytics.EventCategoryTypes.ConversionProcessWarning, FormItAddInAnalytics.EventActionTypes.GetValue, "setSiteLocation (There is no site location in the project)");
                    }
                    else
                    {
                        // Revit stores latitude and longitude in radians while the sun data is in
                        // degrees, e.g. 45 degrees becomes 45 × π/180 ≈ 0.785.
                        site.Latitude = sunData.Latitude * (Math.PI / 180.0);
                        site.Longitude = sunData.Longitude * (Math.PI / 180.0);

                        // Timezone is in hours not seconds
                        site.TimeZone = sunData.UTCTimeZone;
                    }

                    // Success means the transaction actually reached the Committed status, not
                    // just that no exception was thrown.
                    return transaction.Commit() == TransactionStatus.Committed;
                }
                catch (Exception ex)
                {
                    Utils.logException(m_logger, ex, "setSiteLocation", false);
                    FormItAddInAnalytics.logException(ex);
                    return false;
                }
            }
        }

        /// <summary>
        /// Applies the sun settings to the default 3D view and to the active view in one
        /// transaction. Each view gets its own sub-transaction in setSunAndShadowSettingsOfView.
        /// </summary>
        private Boolean setSunAndShadow(Document doc, APISunData sunData)
        {
            using (Transaction transaction = new Transaction(doc))
            {
                try
                {
                    transaction.Start("set sun and shadow");

                    View view = RevitAPIUtils.GetDefault3dView(doc);
                    if (view != null)
                    {
                        setSunAndShadowSettingsOfView(doc, view, sunData);
                    }
                    
                    View acv = doc.ActiveView;
                    // The id comparison skips the active view when it is the default 3D view
                    // already handled above.
                    if ((acv != null) && (view == null || acv.Id != view.Id))
                    {
                        setSunAndShadowSettingsOfView(doc, acv, sunData);
                    }
                    
                    return transaction.Commit() == TransactionStatus.Committed;
                }
                catch (Exception ex)
                {
                    Utils.logException(m_logger, ex, "setSunAndShadow", false);
                    FormItAddInAnalytics.logException(ex);
                    return false;
                }
            }
        }

        /// <summary>
        /// Sets a still-image sun for one view at the file's date and time. Errors inside the
        /// sub-transaction are logged and swallowed, so the outer transaction in setSunAndShadow
        /// still commits.
        /// </summary>
        private void setSunAndShadowSettingsOfView(Document doc, View view, APISunData sunData)
        {
            if (view == null || sunData == null)
            {
                return;
            }

            SunAndShadowSettings sunSetting = view.SunAndShadowSettings;
            if (sunSetting == null)
            {
                return;
            }
            else
            {
                using (SubTransaction subTransaction = new SubTransaction(doc))
                {
                    try
                    {
                        subTransaction.Start();

                        sunSetting.SunAndShadowType = SunAndShadowType.StillImage;
                        sunSetting.SunriseToSunset = false;

                        // SunLocationTime is treated as hours: a .NET tick is 100 ns, so one hour
                        // is 36,000,000,000 ticks. For example, 13.5 gives 486,000,000,000 ticks,
                        // which is 13:30 on the given day.
                        Int64 ticks = (Int64)(sunData.SunLocationTime * 36000000000.0);
                        // An invalid year, month or day makes the DateTime constructor throw; the
                        // catch below logs it.
                        DateTime localTime = new DateTime(sunData.SunLocationYear, sunData.SunLocationMonth,
                                                          sunData.SunLocationDay).Add(new TimeSpan(ticks));
                        // The kind is marked Local, so Revit reads the value as local time rather
                        // than unspecified.
                        sunSetting.StartDateAndTime = DateTime.SpecifyKind(localTime, DateTimeKind.Local);

                        subTransaction.Commit();
                    }
                    catch (Exception ex)
                    {
                        Utils.logException(m_logger, ex, "setSunAndShadowSettingsOfView", false);
                        FormItAddInAnalytics.logException(ex);
                    }
                }
            }
        }
    }
}
