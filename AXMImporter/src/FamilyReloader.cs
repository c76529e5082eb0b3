/*
 * Re-loads families named by the "FormItFamilyReference" type parameter from files under basePath,
 * then switches each instance of those types to the type named by "FormItFamilyType". Reload
 * gathers families of supported categories by name and resolves each reference once, either to an
 * existing family or to a newly loaded file. Instances with a zero origin height change type in
 * place; others get a new instance created on a level at that height and moved, and the old
 * instances are deleted after all types are processed. Each document change runs in its own
 * transaction, and failures are recorded per file in a ResultLog that SaveAndGetResult writes out.
 */
using System;
using System.Collections.Generic;
using System.IO;


namespace AXMImporter
{
    public class FamilyReloader
    {
        private ResultLog ResLog { get; set; }

        private HashSet<Autodesk.Revit.DB.Family> EditedFamilies;

        #region private function
        /// <summary>
        /// Searches basePath recursively and returns the first hit. The name is compared again
        /// exactly because wildcard characters in fileNameWithExtension would widen the pattern
        /// match. Directory.GetFiles throws on a missing directory; in Reload that lands in the
        /// catch and is logged as ReloadFailed.
        /// </summary>
        private bool FindFileInDirectory(string baseDirectory, string fileNameWithExtension, ref string fullFilePath)
        {
            var files = Directory.GetFiles(baseDirectory, fileNameWithExtension, SearchOption.AllDirectories);
            foreach (var file in files)
            {
                if (Path.GetFileName(file) == fileNameWithExtension)
                {
                    fullFilePath = file;
                    return true;
                }
            }
            return false;
        }

        #endregion


        public FamilyReloader()
        {
            // The result log lives in the user's temporary directory.
            ResLog = new ResultLog(Path.GetTempPath());
            EditedFamilies = new HashSet<Autodesk.Revit.DB.Family>();
        }

        /// <summary>
        /// Writes the log, returns its path, and returns true only if no failure was recorded.
        /// </summary>
        public bool SaveAndGetResult(out string logPath)
        {
            ResLog.Save();
            logPath = ResLog.getPath();
            return !ResLog.hasFailure();
        }

        /// <summary>
        /// With forceReload, instances flagged as scaled or rotated are replaced as well; otherwise
        /// they are left untouched.
        /// </summary>
        public void Reload(Autodesk.Revit.DB.Document doc, string basePath, bool forceReload)
        {
            Dictionary<string, Autodesk.Revit.DB.Family> fileNameToFamily = new Dictionary<string, Autodesk.Revit.DB.Family>();
            LinkedList<Autodesk.Revit.DB.ElementId> elementsNeedToBeDeleted = new LinkedList<Autodesk.Revit.DB.ElementId>();

            Autodesk.Revit.DB.FilteredElementCollector collector = new Autodesk.Revit.DB.FilteredElementCollector(doc);
            Autodesk.Revit.DB.ElementClassFilter fClassFilter = new Autodesk.Revit.DB.ElementClassFilter(typeof(Autodesk.Revit.DB.Family));
            var allFamilies = collector.WherePasses(fClassFilter).ToElements();

            System.Collections.Generic.IDictionary<string, Autodesk.Revit.DB.ElementId> familiesNameMap = new Dictionary<string, Autodesk.Revit.DB.ElementId>();

            foreach (Autodesk.Revit.DB.Family f in allFamilies)
            { //Preparation

                if (f.FamilyCategory == null) continue;

                  // The category ID's integer value is cast to BuiltInCategory; families with the
                  // same name overwrite each other, so the last one wins.
                  if(FamilyCategoryHelper.IsCategorySupported((Autodesk.Revit.DB.BuiltInCategory)f.FamilyCategory.Id.IntegerValue))
                  {//Collect the customized Family and their names
                     familiesNameMap[f.Name] = f.Id;
                  }
            }

            foreach (Autodesk.Revit.DB.ElementId familyId in familiesNameMap.Values)
            {
                Autodesk.Revit.DB.Family olderFamily = doc.GetElement(familyId) as Autodesk.Revit.DB.Family;
                if (olderFamily == null) continue;

                foreach (Autodesk.Revit.DB.ElementId typeId in olderFamily.GetFamilySymbolIds())
                {
                    Autodesk.Revit.DB.FamilySymbol typeElement = doc.GetElement(typeId) as Autodesk.Revit.DB.FamilySymbol;
                    // Types without the reference parameter, or with an empty value, are not
                    // reloaded.
                    if (!typeElement.ParametersMap.Contains("FormItFamilyReference")) continue;
                    string filePath = typeElement.ParametersMap["FormItFamilyReference"].AsString();
                    if (string.IsNullOrEmpty(filePath)) continue;

                    Autodesk.Revit.DB.Family reloadedFamily = null;
                    // Loaded families are cached by reference path, so several types pointing at
                    // the same file load it only once.
                    if (fileNameToFamily.ContainsKey(filePath))
                        reloadedFamily = fileNameToFamily[filePath];
                    else
                    {
                        using (Autodesk.Revit.DB.Transaction tr = new Autodesk.Revit.DB.Transaction(doc))
                        {
                            try
                            {
                                String shortName = System.IO.Path.GetFileNameWithoutExtension(filePath);
                                // A supported family whose name equals the file name without
                                // extension is reused as is, with no load from disk; this reuse is
                                // not cached.
                                if (familiesNameMap.ContainsKey(shortName))
                                {
                                    reloadedFamily = doc.GetElement(familiesNameMap[shortName]) as Autodesk.Revit.DB.Family;
                                }

                                if (reloadedFamily == null)
                                {
                                    tr.Start("Load Family");
                                    // Path.Combine returns filePath unchanged when it is absolute;
                                    // if the combined path doesn't exist, the same file name is
                                    // searched for anywhere under basePath.
                                    String filePath_temp = System.IO.Path.Combine(basePath, filePath);
                                    if(!File.Exists(filePath_temp))
                                    {
                                        String filePathRec = string.Empty;
                                        if (FindFileInDirectory(basePath, Path.GetFileName(filePath), ref filePathRec))
                                        {
                                            filePath_temp = filePathRec;
                                        }
                                    }

                                    if (File.Exists(filePath_temp))
                                    {
                                        doc.LoadFamily(filePath_temp, new FamilyLoadOption(), out reloadedFamily);
                                        tr.Commit();
                                        fileNameToFamily[filePath] = reloadedFamily;
                                    }
                                    else
                                    {
                                        // The type is skipped and the missing file is logged; no
                                        // instance of it changes.
                                        ResLog.AddFile(filePath, ResultLog.ResultLogType.FileNotFound);
                                        tr.RollBack();
                                        continue;
                                    }
                                }
                            }
                            catch (Exception)
                            {
                                ResLog.AddFile(filePath, ResultLog.ResultLogType.ReloadFailed);
                                tr.RollBack();
                                continue;
                            }
                        }
                    }
                    // If loading left reloadedFamily null, this map stays empty, so the type
                    // lookup below throws and the type is logged as InstanceChangeFailed.
                    Dictionary<string, Autodesk.Revit.DB.FamilySymbol> typeNameToType = new Dictionary<string, Autodesk.Revit.DB.FamilySymbol>();
                    if (reloadedFamily != null)
                    {
                        foreach (Autodesk.Revit.DB.ElementId id in reloadedFamily.GetFamilySymbolIds())
                        {
                            Autodesk.Revit.DB.FamilySymbol type = doc.GetElement(id) as Autodesk.Revit.DB.FamilySymbol;
                            typeNameToType.Add(type.Name, type);
                        }
                    }

                    bool Success = true;
                    bool allInstancesSucceeded = true;
                    try 
                    {
                        string typeName = typeElement.ParametersMap["FormItFamilyType"].AsString();
                        Autodesk.Revit.DB.FamilySymbol requiredType = typeNameToType[typeName];

                        Autodesk.Revit.DB.FamilyInstanceFilter familyInstanceFilter = new Autodesk.Revit.DB.FamilyInstanceFilter(doc,typeElement.Id);

                        // The instances are collected before the loop changes them.
                        foreach (Autodesk.Revit.DB.FamilyInstance instance in new Autodesk.Revit.DB.FilteredElementCollector(doc).WherePasses(familyInstanceFilter).ToElements())
                        {
                            // Reset for each instance; a failure of an earlier instance is kept
                            // in allInstancesSucceeded.
                            allInstancesSucceeded &= Success;
                            Success = true;

                            bool shouldReplaceInstance = true;
                            if (!forceReload)
                            {
                                // An instance with no such parameter counts as not scaled or
                                // rotated and is replaced.
                                var scaledOrRotatedList = instance.GetParameters(RevitHelper.GetScaledOrRotatedParameterName());
                                if (scaledOrRotatedList.Count > 0)
                                {
                                    shouldReplaceInstance = scaledOrRotatedList[0].AsInteger() == 0;
                                }
                            }

                            if (shouldReplaceInstance)
                            {
                                Autodesk.Revit.DB.Transform originalTransform = instance.GetTransform();

                                Autodesk.Revit.DB.Level originalLevel = null;
                                // Only a non-zero origin height needs a level; if none is
                                // obtained, the in-place type change below is used instead.
                                if (!Utils.almostZero(originalTransform.Origin.Z))
                                {
                                    RevitAPIUtils.createLevelIfNotExist(doc, originalTransform.Origin.Z, out originalLevel);
                                }

                                if (originalLevel != null)
                                { //There is no way to new a family instance with a z axel value - NOT zero ,so we must move the new instance after its creation
                                    Autodesk.Revit.DB.FamilyInstance newInstance = null;
                                    using (Autodesk.Revit.DB.Transaction tr = new Autodesk.Revit.DB.Transaction(doc))
                                    {
                                        tr.Start("create Family instance");
                                        // The instance is created at the level's origin and moved
                                        // in a second transaction.
                                        newInstance = RevitAPIUtils.CreateFamilyInstance(doc, requiredType, originalLevel, Autodesk.Revit.DB.XYZ.Zero);

                                        if (newInstance == null)
                                        {
                                            Success = false;
                                            tr.RollBack();
                                        }
                                        else
                                        {
                                            tr.Commit();
                                        }
                                    }

                                    if (Success)
                                    {
                                        using (Autodesk.Revit.DB.Transaction tr = new Autodesk.Revit.DB.Transaction(doc))
                                        {
                                            tr.Start("move Family instance");
                                            // Z is cleared so the move keeps only the old X, Y and
                                            // rotation; the height comes from the level.
                                            originalTransform.Origin = new Autodesk.Revit.DB.XYZ(originalTransform.Origin.X, originalTransform.Origin.Y, 0);
                                            if (RevitAPIUtils.MoveFamilyInstance(newInstance, originalTransform))
                                            {
                                                tr.Commit();

                                                // The old instance is queued for deletion only after
                                                // a successful move; AddFirst makes deletions run
                                                // newest first.
                                                elementsNeedToBeDeleted.AddFirst(instance.Id);
                                            }
                                            else
                                            {
                                                Success = false;
                                                tr.RollBack();
                                                // The new instance, committed before the move, is
                                                // deleted with the replaced ones.
                                                elementsNeedToBeDeleted.AddFirst(newInstance.Id);
                                            }
                                        }
                                    }
                                }
                                else
                                {//the instance in on the same level ,so we change its type directly
                                    using (Autodesk.Revit.DB.Transaction tr = new Autodesk.Revit.DB.Transaction(doc))
                                    {
                                        try {
                                            tr.Start("Change Family symbol");
                                            // The type change and paint removal share one
                                            // transaction, so an exception undoes both.
                                            instance.Symbol = requiredType;
                                            MaterialWrapper.MaterialAPI.RemovePaint(doc, instance);
                                            tr.Commit();
                                        }
                                        catch(Exception)
                                        {
                                            tr.RollBack();
                                            Success = false;
                                        }
                                    }
                                }
                            } //Otherwise - the instance has a scale, so we don't reload it.
                        }
                    }
                    catch (Exception)
                    {
                        Success = false;
                    }

                    // Logs at most one InstanceChangeFailed entry per type, whether one instance
                    // or many failed.
                    if (!Success || !allInstancesSucceeded)
                    {
                        ResLog.AddFile(filePath, ResultLog.ResultLogType.InstanceChangeFailed);
                    }
                }
            }

            //There are some instances are replaced with new family instance, so we need to delete the previous ones
            foreach (Autodesk.Revit.DB.ElementId id in elementsNeedToBeDeleted)
            {
                // Each deletion has its own transaction; a failed delete is rolled back and not
                // logged.
                using (Autodesk.Revit.DB.Transaction tr = new Autodesk.Revit.DB.Transaction(doc))
                {
                    try
                    {
                        tr.Start("delete family instance");
                        doc.Delete(id);
                        tr.Commit();
                    }
                    catch(Exception)
                    {
                        tr.RollBack();
                    }
                }
            }
        }


    }
}
