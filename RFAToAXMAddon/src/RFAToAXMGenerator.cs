#region Namespaces
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;

using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.Nitrogen;
using File = System.IO.File;

using log4net;
#endregion

namespace RFAToAXMAddon
{
    /// <summary>
    /// Convert a rfa file to .axm file
    /// </summary>
    public class RFAToAXMGenerator
    {
        private ResultLog resLog;

        /// <summary>
        /// This is written by the progress-form thread and read by the conversion loops, so it is
        /// checked only between files and family types.
        /// </summary>
        private bool canceled = false;

        private string rootRfaPath;
        private string outputPath;
        private bool recursive;
        private ILog logger;


        /// <summary>
        /// Raised each time an axm file is generated successfully.
        /// Key: axm path, Value: rfa path.
        /// </summary>
        public EventHandler<KeyValuePair<string, string>> generateNewAxmFileEvent = null;

        public RFAToAXMGenerator(string rfaPath, string outputPath, bool recursive, ResultLog reslog)
        {
            rootRfaPath = rfaPath;
            this.outputPath = outputPath;
            this.recursive = recursive;
            resLog = reslog;

            logger = LogManager.GetLogger(typeof(RFAToAXMGenerator));
        }

        /// <summary>
        /// This function handles the progress bar's "cancel" button click event and cancels generation process
        /// </summary>
        public void cancelClicked()
        {
            canceled = true;
        }

        /// <summary>
        /// Generates .axm file
        /// </summary>
        /// <param name="app">Revit application</param>
        /// <param name="doc">Revit document</param>
        /// <param name="projectTemplate">Revit project template path</param>
        /// <returns>string of file path</returns>
        /// 
        /// <seealso cref="Application.NewProjectDocument"/>
        public string Generator(Autodesk.Revit.ApplicationServices.Application app, Document doc, string projectTemplate)
        {
            bool closeDocument = false;
            // With no document supplied, a temporary project is created from the template and then
            // closed without saving.
            if (doc == null)
            {
                closeDocument = true;
                if (!File.Exists(projectTemplate))
                {
                    // A missing template fails the whole run before any file is processed.
                    throw new FileNotFoundException();
                }
                doc = app.NewProjectDocument(projectTemplate);
            }
            string result = null;
            try
            {
                result = Generator_Imp(doc, rootRfaPath, outputPath, recursive);
            }
            finally
            {
                if (closeDocument)
                {
                    doc.Close(false);
                }
            }
            return result;
        }
        #region Supported categories
        /// <summary>
        /// Supported categories: mass, casework, entourage, furniture, furniture systems, parking, site, generic models, specialty equipment
        /// </summary>
        static HashSet<BuiltInCategory> sSupportedCategories = new HashSet<BuiltInCategory>() {
            BuiltInCategory.OST_Mass, 
            BuiltInCategory.OST_Casework,
            BuiltInCategory.OST_Entourage,
            BuiltInCategory.OST_Furniture,
            BuiltInCategory.OST_FurnitureSystems,
            BuiltInCategory.OST_Parking,
            BuiltInCategory.OST_Site, 
            BuiltInCategory.OST_GenericModel,
            BuiltInCategory.OST_SpecialityEquipment};
        #endregion

        #region Private functions
        /// <summary>
        /// EMUM represents return values from all the convert functions
        /// </summary>
        private enum GeneratorResult
        {
            /// <summary>
            /// NONE means no family type has been processed yet. A family with no usable types
            /// keeps this value and is logged as failed.
            /// </summary>
            NONE = -1,//used for init
            Success,
            NotSupported,
            PartiallySuccess,
            Fail
        }

        /// <summary>
        /// Convert a rfa file to .axm file
        /// </summary>
        /// <param name="doc">Revit document</param>
        /// <param name="filePath">rfa file path</param>
        /// <param name="outputPath">output folder path</param>
        /// <returns>GeneratorResult</returns>
        /// <seealso cref="GeneratorResult"/>
        private GeneratorResult ExportOneFile(Document doc, string filePath, string outputPath)
        {
            // An unreadable file is logged as a permission failure and returns before
            // fileGenerateFinishEvent is raised, so progress does not advance for it.
            if (!PermissionHelper.CanReadFile(filePath))
            {
                logger.Info("No permission to read file " + filePath);
                resLog.AddFile(filePath, ResultLog.ResultLogType.NoFileReadPermission);

                return GeneratorResult.NotSupported;
            }

            GeneratorResult conversionResult = ExportRfaFile(doc, filePath, outputPath);

            //Add to log
            if (conversionResult == GeneratorResult.Fail || conversionResult == GeneratorResult.NONE || conversionResult == GeneratorResult.PartiallySuccess)
            {
                logger.Error("Export" + filePath + " is failed or partially failed");
                resLog.AddFile(filePath, ResultLog.ResultLogType.GenerateFailed);
            }
            else if (conversionResult == GeneratorResult.Success)
            {
                logger.Info("Export" + filePath + " is succeeded");
                resLog.AddFile(filePath, ResultLog.ResultLogType.GenerateSuccess);
            }

            return conversionResult;
        }

        /// <summary>
        /// The function convert files in the specific rfaPath to .axm file 
        /// </summary>
        /// <param name="doc">Revit document</param>
        /// <param name="rfaPath">rfa file path</param>
        /// <param name="outputPath">output folder path</param>
        /// <param name="recursive">iterate sub folder in rfaPath</param>
        /// <returns></returns>
        private string Generator_Imp(Document doc, string rfaPath, string outputPath, bool recursive)
        {
            string rfaPattern = "*.rfa";

            try
            {
                // The path specified is a file
                if (File.Exists(rfaPath))
                {
                    // convert this file
                    ExportOneFile(doc, rfaPath, outputPath);
                    // Cancellation returns an empty string while normal completion returns null,
                    // but Command_IMP ignores the return value.
                    if (canceled) return string.Empty;
                }
                // The path specified is a folder, iterate sub-folders
                else if (Directory.Exists(rfaPath))
                {
                    if (!PermissionHelper.CanReadFilesInDirectory(rfaPath))
                    {
                        logger.Info("No permission to read directory " + rfaPath);
                        resLog.AddFile(rfaPath, ResultLog.ResultLogType.NoDirectoryReadPermission);

                        // A folder without read permission is logged once and skipped entirely,
                        // including all of its subfolders.
                        return null;
                    }

                    DirectoryInfo dir = new DirectoryInfo(rfaPath);

                    // Get all the RFA files in the directory, and export them one by one
                    foreach (FileInfo file in dir.GetFiles(rfaPattern, SearchOption.TopDirectoryOnly))
                    {
                        ExportOneFile(doc, Path.Combine(rfaPath, file.Name), outputPath);
                        if (canceled) return string.Empty;
                    }

                    //// Need to iterate sub directories
                    if (!recursive) return null;
                    foreach (DirectoryInfo subDir in dir.GetDirectories())
                    {
                        // The recursive flag is passed down, so each level checks it.
                        Generator_Imp(doc, Path.Combine(rfaPath, subDir.Name), Path.Combine(outputPath, subDir.Name), recursive);
                        if (canceled) return string.Empty;
                    }
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                logger.Error("UnauthorizedAccessException caught", ex);
                // An access error in a subtree is logged and swallowed so the rest of the library
                // still converts. Any other exception aborts the whole run.
                resLog.AddFile(rfaPath, ResultLog.ResultLogType.NoDirectoryReadPermission);
            }
            catch (Exception ex)
            {
                logger.Error("Convert files error", ex);
                resLog.AddFile(rfaPath, ResultLog.ResultLogType.GenerateFailed);
                throw;
            }
            return null;
        }

        /// <summary>
        /// The function converts a family to several axm file by type
        /// </summary>
        /// <param name="doc">Revit document</param>
        /// <param name="rfaPath">rfa file path</param>
        /// <param name="outputPath">output folder path</param>
        /// <returns>GeneratorResult</returns>
        /// <seealso cref="GeneratorResult"/>
        private GeneratorResult ExportRfaFile(Document doc, string rfaPath, string outputPath)
        {
            GeneratorResult result = GeneratorResult.NONE;
            try
            {
                // The outer group is rolled back at the end, so the loaded family never stays in
                // the host document.
                using (TransactionGroup tg = new TransactionGroup(doc))
                {
                    tg.Start();

                    Family revitFamily = LoadFamilyFromFile(doc, rfaPath);

                    // Check whether the family's category is supported.
                    if (!sSupportedCategories.Contains((BuiltInCategory)(revitFamily.FamilyCategory.Id.IntegerValue)))
                    {
                        logger.Info(rfaPath + " is not supported");
                        resLog.AddFile(rfaPath, ResultLog.ResultLogType.FileNotSupported);
                        
                        tg.RollBack();
                        if (fileGenerateFinishEvent != null)
                        {
                            fileGenerateFinishEvent();
                        }
                        return GeneratorResult.NotSupported;
                    }

                    if (!Directory.Exists(outputPath))
                    {
                        Directory.CreateDirectory(outputPath);
                    }

                    foreach (ElementId symbolId in revitFamily.GetFamilySymbolIds())
                    {
                        if (canceled)
                        {
                            // A cancel stops the remaining types of this family. The types already
                            // converted still count toward the combined result.
                            break;
                        }
                        FamilySymbol symbol = doc.GetElement(symbolId) as FamilySymbol;

                        if (symbol != null)
                        {
                            // The SAT files go to the temp folder, and names are made unique there
                            // so they do not overwrite earlier exports.
                            string satFolder = System.IO.Path.GetTempPath();
                            string satName = getSatName(satFolder, symbol.Name);
                            // Output is named "Family_Type.axmf". If that name is taken, a numeric
                            // suffix is added, for example "Chair_Large_1.axmf".
                            string axmFName = getAxmfName(outputPath, symbol.FamilyName + "_" + symbol.Name);
                            bool conversionSuccessful = false;

                            using (TransactionGroup tgType = new TransactionGroup(doc))
                            {
                                tgType.Start();
                                CreateFamilyInstance(doc, symbol);
                                if (ExportToSat(doc, satFolder, satName))
                                {
                                    conversionSuccessful = true;
                                }
                                else
                                {
                                    logger.Error("Export " + symbol.Name + "to SAT failed: " + satName);
                                }
                                // The placed instance and the view changes are rolled back so the
                                // next type is exported into a clean document.
                                tgType.RollBack();
                            }
                            
                            //export sat to axm, addon tool executes in 32-bit process, use folder for tmp path
                            if (conversionSuccessful)
                            {
                                conversionSuccessful = ExportSatToAXM(rfaPath, outputPath, revitFamily, symbol, satName, axmFName, false);
                                if(!conversionSuccessful)
                                {
                                    logger.Error("Export SAT to AXM failed: " + axmFName);
                                }
                            }

                            //the generate result is combined according to all types of the family
                            if (result == GeneratorResult.NONE)
                            {
                                result = (conversionSuccessful) ? GeneratorResult.Success : GeneratorResult.Fail;
                            }
                            else if ((conversionSuccessful && result == GeneratorResult.Fail) ||
                                (!conversionSuccessful && result == GeneratorResult.Success))
                            {
                                result = GeneratorResult.PartiallySuccess;
                            }
                        }
                    }
                    tg.RollBack();
                }

                // Each family raises one progress tick, whether it succeeds, fails or throws.
                if (fileGenerateFinishEvent != null)
                {
                    fileGenerateFinishEvent();
                }
            }
            catch (Exception ex)
            {
                logger.Error("Convert Rfa file Error", ex);
                result = GeneratorResult.Fail;

                if (fileGenerateFinishEvent != null)
                {
                    fileGenerateFinishEvent();
                }
                return result;
            }
            return result;
        }

        /// <summary>
        /// The function convert sat file to axm file
        /// </summary>
        /// <param name="rfaPath">rfa file path</param>
        /// <param name="outputPath">output folder path.</param>
        /// <param name="satName">sat file name</param>
        /// <param name="axmName">axm file name</param>
        /// <returns>generate result: success or fail</returns>
        private bool ExportSatToAXM(string rfaPath, string outputPath, Family family, FamilySymbol familySymbol, string satName, string axmName, bool forFormIt360BuiltinContentLibrary)
        {   
            // The preview and the extra .cate, .refe and .type files are kept in the output folder
            // only for the built-in library. Otherwise the preview goes to temp and is deleted.
            string pathForPreviewImageAndFamilyInformation = (forFormIt360BuiltinContentLibrary == true) ? outputPath : Path.GetTempPath();

            #region Generate Image
            Size imageSize = new Size(512, 388);
            Bitmap printImage = familySymbol.GetPreviewImage(imageSize);

            // Get a snapshot image for the family type.
            string imageFileName = Path.Combine(pathForPreviewImageAndFamilyInformation, getPreviewImageName(pathForPreviewImageAndFamilyInformation, familySymbol.Name));
            printImage.Save(imageFileName, System.Drawing.Imaging.ImageFormat.Png);
            printImage.Dispose();
            #endregion//GenerateImage

            #region Generate axm(by user trigger)
            // Get the relative path of specified rfa file according to batch file's root directoy.
            int pathLen = rootRfaPath.Length;

            // This assumes rfaPath starts with rootRfaPath. For example, root "C:\Lib" and
            // "C:\Lib\Chairs\A.rfa" give "Chairs\A.rfa".
            string relativePath = rfaPath.Substring(pathLen);
            if (relativePath.IndexOf('\\') == 0)
            {
                relativePath = relativePath.Substring(1);
            }

            RFAToAXMDotNetWrapper.FamilyInformation fi = new RFAToAXMDotNetWrapper.FamilyInformation(true, forFormIt360BuiltinContentLibrary, family.FamilyCategory.Name, relativePath, familySymbol.Name, string.Empty);

            RFAToAXMDotNetWrapper.AXMGenerator generator = new RFAToAXMDotNetWrapper.AXMGenerator();
            // The SAT path is rebuilt from the temp folder, so it must match the satFolder used
            // when exporting.
            bool conversionSuccessful = generator.Generate(System.IO.Path.Combine(System.IO.Path.GetTempPath(), satName), System.IO.Path.Combine(outputPath, axmName), fi, imageFileName);
            File.Delete(System.IO.Path.Combine(System.IO.Path.GetTempPath(), satName));

            if (conversionSuccessful)
            {
                if (generateNewAxmFileEvent != null)
                {
                    KeyValuePair<string, string> paths = new KeyValuePair<string, string>(Path.Combine(outputPath, axmName), rfaPath);
                    // Uploads are queued only for files that were generated successfully.
                    generateNewAxmFileEvent(this, paths);
                }
            }
            #endregion

            if (forFormIt360BuiltinContentLibrary == false)
            {
                File.Delete(imageFileName);
            }

            #region Create .type .refe .cate
            if (forFormIt360BuiltinContentLibrary == true)
            {
                string catFileName = getCategoryFileName(outputPath, familySymbol.Name);
                StreamWriter catFile = new StreamWriter(System.IO.Path.Combine(outputPath, catFileName));
                catFile.Write(family.FamilyCategory.Name);
                catFile.Close();

                string referenceFileName = getReferenceFileName(outputPath, familySymbol.Name);
                StreamWriter referenceFile = new StreamWriter(System.IO.Path.Combine(outputPath, referenceFileName));
                referenceFile.Write(relativePath);
                referenceFile.Close();

                //use type to sort the files
                string typeFileName = getTypeFileName(outputPath, familySymbol.Name);
                StreamWriter typeFile = new StreamWriter(System.IO.Path.Combine(outputPath, typeFileName));
                typeFile.Write(familySymbol.Name);
                typeFile.Close();
            }
            #endregion
            return conversionSuccessful;
        }

        /// <summary>
        /// Generates .sat file name
        /// </summary>
        /// <param name="path">.sat folder path</param>
        /// <param name="familyName">familyName</param>
        /// <returns>.sat file name</returns>
        private string getSatName(string path, string familyName)
        {
            return getUniqueName(path, familyName, ".sat");
        }

        private string getAxmfName(string path, string familyName)
        {
            return getUniqueName(path, familyName, ".axmf");
        }

        private string getPreviewImageName(string path, string familyName)
        {
            return getUniqueName(path, familyName, ".png");
        }

        /// <summary>
        /// Generates .cate file name
        /// </summary>
        /// <param name="path">.cate folder path</param>
        /// <param name="familyName">familyName</param>
        /// <returns>.cate file name</returns>
        private string getCategoryFileName(string path, string familyName)
        {
            return getUniqueName(path, familyName, ".cate");
        }

        /// <summary>
        /// Generates .refe file name
        /// </summary>
        /// <param name="path">.refe folder path</param>
        /// <param name="familyName">familyName</param>
        /// <returns>.refe file name</returns>
        private string getReferenceFileName(string path, string familyName)
        {
            return getUniqueName(path, familyName, ".refe");
        }

        /// <summary>
        /// Generates .type file name
        /// </summary>
        /// <param name="path">.type folder path</param>
        /// <param name="familyName">familyName</param>
        /// <returns>.type file name</returns>
        private string getTypeFileName(string path, string familyName)
        {
            return getUniqueName(path, familyName, ".type");
        }

        private string getUniqueName(string path, string familyName, string extension)
        {
            // Characters that are invalid in file names are removed. A name made only of such
            // characters becomes just the extension.
            string fn = new string(familyName.Where(c => !Path.GetInvalidFileNameChars().Contains(c)).ToArray());
            int i = 1;
            string result = fn + extension;
            // The counter starts at 1, so the names run "x.ext", "x_1.ext", "x_2.ext" and so on.
            while (File.Exists(Path.Combine(path, result)))
            {
                result = fn + "_" + i + extension;
                i += 1;
            }
            return result;
        }

        /// <summary>
        /// Loads revit family from file.
        /// </summary>
        /// <param name="doc">Revit document</param>
        /// <param name="rfaPath">rfa file path</param>
        /// <returns>Revit family</returns>
        private Family LoadFamilyFromFile(Document doc, string rfaPath)
        {
            Family family = null;

            using (Transaction t = new Transaction(doc))
            {
                t.Start("Load family");
                FamilyLoadOption flo = new FamilyLoadOption();
                // The result of LoadFamily is not checked, so a family that fails to load gives
                // null here and the caller throws on FamilyCategory.
                doc.LoadFamily(rfaPath, flo, out family);
                t.Commit();
            }
            return family;
        }

        /// <summary>
        /// Creates a family instance.
        /// </summary>
        /// <param name="doc">Revit document</param>
        /// <param name="familySymbol">family symbol</param>
        /// <returns>ElementId of a created family instance</returns>
        private ElementId CreateFamilyInstance(Document doc, FamilySymbol familySymbol)
        {
            FamilyInstance fi = null;
            try
            {
                using (Transaction t = new Transaction(doc))
                {
                    t.Start("Create family");
                    // A family type must be activated before an instance of it can be placed.
                    familySymbol.Activate();
                    // Family documents place instances through FamilyCreate, while project
                    // documents use Create.
                    if (doc.IsFamilyDocument)
                    {
                        fi = doc.FamilyCreate.NewFamilyInstance(XYZ.Zero, familySymbol, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
                    }
                    else
                    {
                        fi = doc.Create.NewFamilyInstance(XYZ.Zero, familySymbol, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
                    }
                    t.Commit();
                }
            }
            catch (Exception ex)
            {
                logger.Error("Create family instance error", ex);
                throw;
            }
            return fi.Id;
        }

        /// <summary>
        /// Deletes a family instance.
        /// </summary>
        /// <param name="doc">Revit document</param>
        /// <param name="id">family instance id</param>
        private void DeleteElement(Document doc, ElementId id)
        {
            using (Transaction t = new Transaction(doc))
            {
                t.Start("delete element");
                doc.Delete(id);
                t.Commit();
            }
        }

        /// <summary>
        /// Exports all the elements in a document to .sat file
        /// </summary>
        /// <param name="doc">Revit document</param>
        /// <param name="satFolder">.sat folder path</param>
        /// <param name="satName">.sat file name</param>
        /// <returns>Success or fail</returns>
        private bool ExportToSat(Document doc, string satFolder, string satName)
        {
            ICollection<ElementId> ids = new List<ElementId>();
            // Only the default 3D view's id is passed to Export, so the SAT contains what that
            // view shows.
            View view = GetDefault3dView(doc);
            ids.Add(view.Id);

            using (Transaction transaction = new Transaction(doc))
            {
                try
                {
                    transaction.Start("Set view level");
                    // Coarse detail is set on a best-effort basis. A failure here is rolled back
                    // and the export still goes ahead.
                    view.DetailLevel = ViewDetailLevel.Coarse;
                    transaction.Commit();
                }
                catch (Exception)
                {
                    transaction.RollBack();
                }
            }

            using (Transaction transaction = new Transaction(doc))
            {
                try
                {
                    transaction.Start("Make mass family type visible");
                    Category category = doc.Settings.Categories.get_Item(BuiltInCategory.OST_Mass);
                    // Mass is shown explicitly, because mass families would otherwise export with
                    // no geometry.
                    view.SetCategoryHidden(category.Id, false);

                    transaction.Commit();
                }
                catch (Exception)
                {
                    transaction.RollBack();
                }
            }
            // Levels are hidden so that their datum lines are not exported with the geometry.
            TurnLevelOff(doc, view);

            bool result = true;
            using (Transaction transaction = new Transaction(doc))
            {
                try
                {
                    transaction.Start("Export To SAT");
                    SATExportOptions options = new SATExportOptions();
                    result = doc.Export(satFolder, satName, ids, options);
                    transaction.Commit();
                }
                catch (Exception)
                {
                    transaction.RollBack();
                    result = false;
                }
            }
            return result;
        }

        private void TurnLevelOff(Document document, View view)
        {
            ICollection<ElementId> levelsToHide = new FilteredElementCollector(document)
                .OfClass(typeof(Level))
                .ToElementIds();
            // Unlike the transactions above, this one is not guarded, so a failure here propagates
            // to ExportRfaFile.
            Transaction transaction = new Transaction(document);
            transaction.Start("Start the trasaction for turing off levels");
            view.HideElements(levelsToHide);
            transaction.Commit();
        }
        /// <summary>
        /// Gets the default 3d view of a document, create one if the view is not created.
        /// </summary>
        /// <param name="doc">Revit document</param>
        /// <returns>default 3d view</returns>
        private View GetDefault3dView(Document doc)
        {
            View3D view3D = null;
            try
            {
                FilteredElementIterator it = new FilteredElementCollector(doc).OfClass(typeof(View3D)).GetElementIterator();
                it.Reset();

                while (it.MoveNext())
                {
                    view3D = it.Current as View3D;

                    // A view is reused only if its name is wrapped in underscores and it can be
                    // printed, which matches the "_3D_" view this method creates.
                    if (view3D != null && IsDefault3dView(view3D))
                    {
                        return view3D;
                    }
                }

                Transaction transaction = new Transaction(doc);
                try
                {
                    transaction.Start("create default 3d view");
                    ElementId familyTypeId = ElementId.InvalidElementId;
                    foreach (Element element in new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).ToElements())
                    {
                        ViewFamilyType vft = element as ViewFamilyType;

                        if (vft != null &&
                            vft.ViewFamily == ViewFamily.ThreeDimensional)
                        {
                            familyTypeId = element.Id;
                            break;
                        }
                    }

                    // If no 3D view family type is found, the id is InvalidElementId and
                    // CreateIsometric throws, which is reported as a view creation failure.
                    view3D = View3D.CreateIsometric(doc, familyTypeId);
                    view3D.Name = "_3D_";

                    transaction.Commit();
                    return view3D;
                }
                catch (Exception ex)
                {
                    logger.Error("Create 3d view error", ex);
                    transaction.RollBack();
                    // The inner exception is replaced by a new generic exception, so the original
                    // detail is kept only in the log.
                    throw new Exception("Failed to create 3d view in function GetDefault3dView");
                }
            }
            catch (Exception ex)
            {
                logger.Error("Get default 3d error", ex);
                throw new Exception("Failed to GetDefault3dView");
            }
        }

        private bool IsDefault3dView(View3D view)
        {
            // Our generated view should be name with pattern "_*_"
            string viewName = view.Name;
            if (viewName.StartsWith("_") && viewName.EndsWith("_") && view.CanBePrinted)
            {
                return true;
            }
            return false;
        }
        #endregion

        /// <summary>
        /// A delegate for the event raised each time one file finishes generating
        /// </summary>
        public delegate void FileGenerateFinishDelegate();

        /// <summary>
        /// This event gets launched when each single file finishes generating and is used to update generating progress on the 
        /// progress form.
        /// </summary>
        public event FileGenerateFinishDelegate fileGenerateFinishEvent;
    }
}
