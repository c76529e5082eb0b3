/*
 * Static helpers for a Revit add-in that handles materials. They cover string tests for material
 * names and image paths, a logger that writes to a stream or the console, per-face painting or
 * unpainting of a family instance's solid faces based on each face's current material, lookups of
 * materials and appearance assets by name, and a recursive comparison of rendering assets.
 * AssetsMatch and PropertiesMatch call each other to walk nested assets and connected properties,
 * and string values are compared through ImagePathsMatch. The painting and asset-creation helpers
 * change the document, so they need an open Revit transaction.
 */
using System;
using System.IO;
using Autodesk.Revit.DB;
using Visual = Autodesk.Revit.DB.Visual;

namespace MaterialWrapper
{
    internal class MaterialUtils
    {
        internal static void EnsureInstanceGeometry(FamilyInstance famInst)
        {
            // The switch is made only while the instance still reports shared geometry, so an
            // instance that already uses its own geometry is left alone.
            if (!famInst.UsesInstanceGeometry)
            {
                famInst.UseInstanceGeometry();
            }
        }

        internal static void Log(StreamWriter logger, string message, bool forceOutputToConsole)
        {
            // A null logger or a forced console flag both send the message to the console, so
            // callers may pass null when no log file exists.
            if (!forceOutputToConsole && logger != null)
            {
                logger.WriteLine(message);
                // Each line is flushed at once, so the file already holds every message written
                // before a later failure.
                logger.Flush();
            }
            else
            {
                Console.WriteLine(message);
            }
        }

        internal static bool StartsWithIgnoreCase(string str, string start)
        {
            // The comparison is ordinal and ignores case; a null str throws rather than returning
            // false.
            return str.StartsWith(start, StringComparison.OrdinalIgnoreCase);
        }

        internal static bool StringsEqual(string s1, string s2, bool bIgnoreCase)
        {
            // string.Compare with a bool compares by the current culture and treats two nulls as
            // equal, unlike the ordinal checks used elsewhere in this class.
            return (string.Compare(s1, s2, bIgnoreCase) == 0);
        }

        internal static string StripNumberSuffix(string s)
        {
            // This strips a trailing numbered suffix. Example: "Brick(3)" becomes "Brick". Only
            // the digit just before ")" is checked; a string with no "(" is kept as it is.
            if (s.EndsWith(")", StringComparison.OrdinalIgnoreCase) && (s.Length > 1) && (s[s.Length - 2] >= '0') && (s[s.Length - 2] <= '9') && s.Contains("("))
            {
                // The cut is made at the last "(", so "Brick(2)(3)" becomes "Brick(2)" and "Brick
                // (3)" keeps its trailing space.
                return s.Substring(0, s.LastIndexOf("("));
            }
            return s;
        }

        internal static string RemovePrefix(string str, string prefix)
        {
            string retVal = str;
            // If str does not start with the prefix, it is returned unchanged: ("FormIt-Brick",
            // "formit-") gives "Brick", but ("Brick", "FormIt-") gives "Brick".
            if (str.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                retVal = str.Substring(prefix.Length);
            }
            return retVal;
        }


        internal static bool IsDefaultMaterial(Document doc, int nMaterialElementId)
        {
            // An id of -1 (no material) counts as default unless it resolves to a Material; any
            // other id that resolves to nothing, or to a non-material element, counts as not
            // default.
            bool bDefaultMaterial = (nMaterialElementId == -1);
            Material rvtMat = doc.GetElement(new ElementId(nMaterialElementId)) as Material;

            if (null != rvtMat)
            {
                string formitDefaultName = "FormIt Default";
                // Only an exact, case-insensitive match on "FormIt Default" qualifies, so "FormIt
                // Default 2" is not default.
                bDefaultMaterial = (0 == string.Compare(rvtMat.Name, formitDefaultName, true));
            }

            return bDefaultMaterial;
        }

        internal static bool PaintDefaultFaces(Document doc, FamilyInstance famInst, GeometryObject geomObj, ElementId materialElementId)
        {
            bool bSolidProcessed = false;
            Solid solid = geomObj as Solid;
            if (solid != null)
            {
                bSolidProcessed = true;
                foreach (Face face in solid.Faces)
                {
                    // Faces without a material (id -1) are painted as well, because
                    // IsDefaultMaterial treats -1 as default.
                    if (IsDefaultMaterial(doc, face.MaterialElementId.IntegerValue))
                    {
                        try
                        {
                            // An ArgumentException from Paint is swallowed, so one face that
                            // cannot take paint does not stop the remaining faces from being
                            // painted.
                            doc.Paint(famInst.Id, face, materialElementId);
                        }
                        catch (Autodesk.Revit.Exceptions.ArgumentException)
                        {
                        }
                    }
                }
            }
            // True means the object was a solid and its faces were visited, even if none were
            // painted; any other geometry object gives false and is left untouched.
            return bSolidProcessed;
        }

        internal static bool IsFormItMaterial(Document doc, int nMaterialElementId)
        {
            // Uses the same rules as IsDefaultMaterial, widened to any material whose name starts
            // with "FormIt-". For example, "FormIt-Glass" and "formit default" both give true,
            // while "Glass" gives false.
            bool bFormItMaterial = (nMaterialElementId == -1);
            Material rvtMat = doc.GetElement(new ElementId(nMaterialElementId)) as Material;

            if (null != rvtMat)
            {
                string formitPrefix = "FormIt-";
                string formitDefaultName = "FormIt Default";
                bFormItMaterial = (0 == string.Compare(rvtMat.Name, formitDefaultName, true)) || rvtMat.Name.StartsWith(formitPrefix, StringComparison.OrdinalIgnoreCase);
            }

            return bFormItMaterial;
        }

        internal static bool RemoveFormItPaint(Document doc, FamilyInstance famInst, GeometryObject geomObj)
        {
            bool bSolidProcessed = false;
            Solid solid = geomObj as Solid;
            if (solid != null)
            {
                bSolidProcessed = true;
                foreach (Face face in solid.Faces)
                {
                    if (IsFormItMaterial(doc, face.MaterialElementId.IntegerValue))
                    {
                        try
                        {
                            // Paint is removed from every face whose material passes
                            // IsFormItMaterial; an ArgumentException from RemovePaint is ignored,
                            // so the loop goes on to the next face.
                            doc.RemovePaint(famInst.Id, face);
                        }
                        catch (Autodesk.Revit.Exceptions.ArgumentException)
                        {
                        }
                    }
                }
            }
            return bSolidProcessed;
        }

        internal static string GetAssetLibraryPath(string root, string version)
        {
            // The parts are joined with backslashes: root "C:\Lib" and version "v1" give
            // "C:\Lib\v1\assetlibrary_base.adsklib". A root that already ends in a backslash
            // yields a doubled separator.
            string path = root + "\\";
            path += version;
            path += "\\assetlibrary_base.adsklib";
            return path;
        }

        internal static ElementId FindMaterialByName(Document doc, string matName)
        {
            FilteredElementCollector collector = new FilteredElementCollector(doc);
            // Every element in the materials category is scanned in collector order, and the first
            // one whose name matches, ignoring case, is returned; when nothing matches, the result
            // is InvalidElementId.
            collector = collector.OfCategory(BuiltInCategory.OST_Materials);

            foreach (Element elem in collector)
            {
                if (StringsEqual(elem.Name, matName, true))
                {
                    return elem.Id;
                }
            }
            return ElementId.InvalidElementId;
        }

        internal static bool HaveSameImageExtension(string s1, string s2)
        {
            string jpgExtension = ".jpg";
            string pngExtension = ".png";
            // The result is true only if both names end in ".jpg" or both end in ".png", ignoring
            // case. Mixed extensions, ".jpeg" or any other extension give false.
            if (((!s1.EndsWith(jpgExtension, StringComparison.OrdinalIgnoreCase) || !s2.EndsWith(jpgExtension, StringComparison.OrdinalIgnoreCase)) && (!s1.EndsWith(pngExtension, StringComparison.OrdinalIgnoreCase) || !s2.EndsWith(pngExtension, StringComparison.OrdinalIgnoreCase))))
            {
                return false;
            }

            return true;
        }

        internal static string GetImageChecksum(string s)
        {
            string separator = "-";
            // The checksum layout expected is "-" + 32 characters + a 4-character extension at the
            // end of the name, which needs at least 37 characters. Shorter strings are returned
            // whole.
            if (s.Length < 37)
            {
                return s;
            }
            if (0 != string.Compare(s.Substring(s.Length - 37, 1), separator, true))
            {
                return s;
            }

            // Example: for a 45-character name, the dash sits at index 8, this takes indices 9 to
            // 40, and ".jpg" at 41 to 44 is left off. Without the dash, the whole string is
            // returned, so the caller compares full paths.
            return s.Substring(s.Length - 36, 32);
        }

        internal static bool ImagePathsMatch(string s1, string s2)
        {
            // Every string asset property comes through here, not only image paths. Equal strings
            // (ignoring case) match at once; other strings need a shared jpg/png extension.
            if (0 == string.Compare(s1, s2, true))
            {
                return true;
            }

            if (HaveSameImageExtension(s1, s2))
            {
                // Two paths in different folders, or with different prefixes, still match when
                // their embedded 32-character checksums are equal, ignoring case.
                return (0 == string.Compare(GetImageChecksum(s1), GetImageChecksum(s2), true));
            }
            return false;
        }

        internal static bool PropertiesMatch(Visual.AssetProperty p, Visual.AssetProperty pDoc)
        {
            // Properties named UIName, thumbnail, Description, common_Shared_Asset or ending in
            // GUID skip every check below and count as matching.
            if (0 != string.Compare(p.Name, "UIName", true) && 0 != string.Compare(p.Name, "thumbnail", true) && 0 != string.Compare(p.Name, "Description", true) && 0 != string.Compare(p.Name, "common_Shared_Asset", true) && !p.Name.EndsWith("GUID", StringComparison.OrdinalIgnoreCase))
            {
                bool bTypeMatch = false;
                switch (p.Type)
                {
                    case Visual.AssetPropertyType.APT_Boolean:
                        bTypeMatch = true;
                        Visual.AssetPropertyBoolean bp = p as Visual.AssetPropertyBoolean;
                        // If either side fails the cast, the value is not compared but the type
                        // still counts as matched; the same pattern holds in each case below.
                        if (bp != null)
                        {
                            Visual.AssetPropertyBoolean bpDoc = pDoc as Visual.AssetPropertyBoolean;
                            if (bpDoc != null)
                            {
                                if (bp.Value != bpDoc.Value)
                                {
                                    return false;
                                }
                            }
                        }
                        break;
                    case Visual.AssetPropertyType.APT_Integer:
                        bTypeMatch = true;
                        Visual.AssetPropertyInteger ip = p as Visual.AssetPropertyInteger;
                        if (ip != null)
                        {
                            Visual.AssetPropertyInteger ipDoc = pDoc as Visual.AssetPropertyInteger;
                            if (ipDoc != null)
                            {
                                if (ip.Value != ipDoc.Value)
                                {
                                    return false;
                                }
                            }
                        }
                        break;
                    case Visual.AssetPropertyType.APT_Double:
                        bTypeMatch = true;
                        Visual.AssetPropertyDouble dp = p as Visual.AssetPropertyDouble;
                        if (dp != null)
                        {
                            Visual.AssetPropertyDouble dpDoc = pDoc as Visual.AssetPropertyDouble;
                            if (dpDoc != null)
                            {
                                // Doubles are compared exactly, with no tolerance, so a tiny
                                // rounding difference is a mismatch.
                                if (dp.Value != dpDoc.Value)
                                {
                                    return false;
                                }
                            }
                        }
                        break;
                    case Visual.AssetPropertyType.APT_DoubleArray2d:
                        bTypeMatch = true;
                        Visual.AssetPropertyDoubleArray2d d2p = p as Visual.AssetPropertyDoubleArray2d;
                        if (d2p != null)
                        {
                            Visual.AssetPropertyDoubleArray2d d2pDoc = pDoc as Visual.AssetPropertyDoubleArray2d;
                            if (d2pDoc != null)
                            {
                                if ((d2p.Value[0] != d2pDoc.Value[0]) || (d2p.Value[1] != d2pDoc.Value[1]))
                                {
                                    return false;
                                }
                            }
                        }
                        break;
                    case Visual.AssetPropertyType.APT_DoubleArray4d:
                        bTypeMatch = true;
                        Visual.AssetPropertyDoubleArray4d d4p = p as Visual.AssetPropertyDoubleArray4d;
                        if (d4p != null)
                        {
                            Visual.AssetPropertyDoubleArray4d d4pDoc = pDoc as Visual.AssetPropertyDoubleArray4d;
                            if (d4pDoc != null)
                            {
                                for (int i = 0; i < 4; ++i)
                                {
                                    // Only the first four entries are compared, and both arrays
                                    // are fetched again on each pass of the loop.
                                    if (d4p.GetValueAsDoubles()[i] != d4pDoc.GetValueAsDoubles()[i])
                                    {
                                        return false;
                                    }
                                }
                            }
                        }
                        break;
                    case Visual.AssetPropertyType.APT_String:
                        bTypeMatch = true;
                        Visual.AssetPropertyString sp = p as Visual.AssetPropertyString;
                        if (sp != null)
                        {
                            Visual.AssetPropertyString spDoc = pDoc as Visual.AssetPropertyString;
                            if (spDoc != null)
                            {
                                // A string differs only when ImagePathsMatch rejects it, so
                                // differing texts with the same jpg/png checksum suffix count as
                                // equal.
                                if (!ImagePathsMatch(sp.Value, spDoc.Value))
                                    return false;
                            }
                        }
                        break;
                    case Visual.AssetPropertyType.APT_Distance:
                        bTypeMatch = true;
                        Visual.AssetPropertyDistance distp = p as Visual.AssetPropertyDistance;
                        if (distp != null)
                        {
                            Visual.AssetPropertyDistance distpDoc = pDoc as Visual.AssetPropertyDistance;
                            if (distpDoc != null)
                            {
                                if (distp.Value != distpDoc.Value)
                                {
                                    return false;
                                }
                            }
                        }
                        break;
                    case Visual.AssetPropertyType.APT_Asset:
                        bTypeMatch = true;
                        Visual.Asset ap = p as Visual.Asset;
                        if (ap != null)
                        {
                            Visual.Asset apDoc = pDoc as Visual.Asset;
                            if (apDoc != null)
                            {
                                // Nested assets are compared by recursing through AssetsMatch,
                                // which calls this method again for each of their properties.
                                if (!AssetsMatch(ap, apDoc))
                                {
                                    return false;
                                }
                            }
                        }
                        break;
                    default:
                        break;
                }

                // check for the correctness of the property type
                if (false == bTypeMatch)
                {
                    return false;
                }

                // Connected properties must have the same count and are compared pairwise by
                // index, recursively, so the same connections in a different order are a mismatch.
                if (p.NumberOfConnectedProperties != pDoc.NumberOfConnectedProperties)
                {
                    return false;
                }

                for (int c = 0; c < p.NumberOfConnectedProperties; ++c)
                {
                    Visual.AssetProperty cp = p.GetConnectedProperty(c);
                    Visual.AssetProperty cpDoc = pDoc.GetConnectedProperty(c);
                    if (false == PropertiesMatch(cp, cpDoc))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        internal static bool AssetsMatch(Visual.Asset a, Visual.Asset aDoc)
        {
            // there should be at least as many properties in the doc
            if (a.Size > aDoc.Size)
            {
                return false;
            }

            // Properties are paired by index, so both assets must list them in the same order. Any
            // extra trailing properties in aDoc are ignored, which means a matches when it is a
            // prefix of aDoc.
            for (int i = 0; i < a.Size; ++i)
            {
                Visual.AssetProperty p = a[i];
                Visual.AssetProperty pDoc = aDoc[i];

                if (p.Type != pDoc.Type)
                    return false;
                // The name test here is ordinal and case-sensitive, unlike the case-insensitive
                // name checks inside PropertiesMatch.
                if (p.Name != pDoc.Name)
                    return false;
                if (false == PropertiesMatch(p, pDoc))
                {
                    return false;
                }
            }

            return true;
        }

        internal static AppearanceAssetElement CreateOrUpdateAppearanceAsset(Document doc, string name, Visual.Asset asset)
        {
            // An existing element with this name gets its rendering asset replaced and is returned
            // as is; otherwise a new element is created with the name and asset.
            AppearanceAssetElement appAsset = AppearanceAssetElement.GetAppearanceAssetElementByName(doc, name);
            if (null != appAsset)
            {
                appAsset.SetRenderingAsset(asset);
                return appAsset;
            }
            return AppearanceAssetElement.Create(doc, name, asset);
        }
    }
}
