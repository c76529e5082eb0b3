using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using WSMDotNetWrapper;
using Visual = Autodesk.Revit.DB.Visual;

namespace MaterialWrapper
{
    /// <summary>
    /// Turns the model's materials into host materials with appearance assets, and paints or
    /// unpaints family instances with them.
    /// </summary>
    public static class MaterialAPI
    {
        private const string formitPrefix = "FormIt-";
        private const string formitDefaultName = "FormIt Default";

        /// <summary>
        /// Materials found or made in this session, by document and by model material; an entry is
        /// used only while its material is still in the document.
        /// </summary>
        private static Dictionary<Tuple<Document, string>, ElementId> s_materialCache = new Dictionary<Tuple<Document, string>, ElementId>();

        public static void InitializeMaterials()
        {
            s_materialCache.Clear();
        }

        public static void UninitializeMaterials()
        {
            s_materialCache.Clear();
        }

        /// <summary>
        /// The host material matching the model's material, found by its "FormIt-" name and
        /// colour, or made with its appearance asset. It goes in the family document when one is
        /// given, else in the project. InvalidElementId when the model material can't be read.
        /// </summary>
        public static ElementId CreateRevitMaterial(UInt64 historyId, UInt64 materialId, Document projectDoc, Document familyDoc, StreamWriter logger)
        {
            Document doc = familyDoc ?? projectDoc;
            APIMaterialData data;
            if (!WSMAPI.APIGetMaterialDataReadOnly(historyId, materialId, out data))
            {
                MaterialUtils.Log(logger, "CreateRevitMaterial: can't read material " + materialId + " of history " + historyId, false);
                return ElementId.InvalidElementId;
            }

            string name = formitPrefix + MaterialUtils.RemovePrefix(data.sName, formitPrefix);
            Color color = new Color(data.nRed, data.nGreen, data.nBlue);
            int transparency = (int)Math.Round(data.dTransparency * 100);
            var key = Tuple.Create(doc, name + "|" + data.nRed + "," + data.nGreen + "," + data.nBlue + "|" + transparency);
            ElementId cachedId;
            if (s_materialCache.TryGetValue(key, out cachedId) && doc.GetElement(cachedId) is Material)
            {
                return cachedId;
            }

            // A material of that name, or of that name with a number suffix, is reused when its
            // colour and transparency are the same.
            foreach (Material existing in new FilteredElementCollector(doc).OfClass(typeof(Material)))
            {
                if (MaterialUtils.StringsEqual(MaterialUtils.StripNumberSuffix(existing.Name), name, true) && SameColor(existing.Color, color) && existing.Transparency == transparency)
                {
                    s_materialCache[key] = existing.Id;
                    return existing.Id;
                }
            }

            // Otherwise a new material gets the first free name: "FormIt-Brick", "FormIt-Brick(2)"...
            string uniqueName = name;
            for (int n = 2; MaterialUtils.FindMaterialByName(doc, uniqueName) != ElementId.InvalidElementId; ++n)
            {
                uniqueName = name + "(" + n + ")";
            }
            ElementId id = CreateMaterial(doc, uniqueName, color, transparency, logger);
            if (id != ElementId.InvalidElementId)
            {
                s_materialCache[key] = id;
            }
            return id;
        }

        /// <summary>
        /// The "FormIt Default" material of the family document (else of the project), made when
        /// missing.
        /// </summary>
        public static ElementId GetOrCreateDefaultMaterial(Document projectDoc, Document familyDoc, StreamWriter logger)
        {
            Document doc = familyDoc ?? projectDoc;
            ElementId id = MaterialUtils.FindMaterialByName(doc, formitDefaultName);
            if (id != ElementId.InvalidElementId)
            {
                return id;
            }
            return CreateMaterial(doc, formitDefaultName, new Color(192, 192, 192), 0, logger);
        }

        /// <summary>
        /// Paints the instance's faces that show the default material, or none, with the material.
        /// Must be called inside a transaction.
        /// </summary>
        public static void PaintFamilyInstance(Document doc, FamilyInstance familyInstance, ElementId materialId)
        {
            MaterialUtils.EnsureInstanceGeometry(familyInstance);
            foreach (GeometryObject geomObj in GetGeometryObjects(familyInstance))
            {
                MaterialUtils.PaintDefaultFaces(doc, familyInstance, geomObj, materialId);
            }
        }

        /// <summary>
        /// Removes the paint of "FormIt" materials from the instance's faces. Must be called inside a
        /// transaction.
        /// </summary>
        public static void RemovePaint(Document doc, FamilyInstance familyInstance)
        {
            MaterialUtils.EnsureInstanceGeometry(familyInstance);
            foreach (GeometryObject geomObj in GetGeometryObjects(familyInstance))
            {
                MaterialUtils.RemoveFormItPaint(doc, familyInstance, geomObj);
            }
        }

        /// <summary>
        /// Fills the "%1!s!" text of the failure definition with the message.
        /// </summary>
        public static void setFailureMessageString(FailureMessage failureMessage, string message)
        {
            failureMessage.SetFailureText(message);
        }

        private static bool SameColor(Color c1, Color c2)
        {
            return c1 != null && c1.IsValid && c1.Red == c2.Red && c1.Green == c2.Green && c1.Blue == c2.Blue;
        }

        private static IEnumerable<GeometryObject> GetGeometryObjects(FamilyInstance familyInstance)
        {
            foreach (GeometryObject geomObj in familyInstance.get_Geometry(new Options()))
            {
                GeometryInstance geomInst = geomObj as GeometryInstance;
                if (geomInst != null)
                {
                    foreach (GeometryObject instObj in geomInst.GetInstanceGeometry())
                    {
                        yield return instObj;
                    }
                }
                else
                {
                    yield return geomObj;
                }
            }
        }

        /// <summary>
        /// Makes the material and its appearance asset, a copy of the host's generic asset with the
        /// colour and transparency set; in a transaction of its own unless one is open.
        /// </summary>
        private static ElementId CreateMaterial(Document doc, string name, Color color, int transparency, StreamWriter logger)
        {
            Transaction t = doc.IsModifiable ? null : new Transaction(doc, "Create material " + name);
            try
            {
                t?.Start();
                Material material = doc.GetElement(Material.Create(doc, name)) as Material;
                material.Color = color;
                material.Transparency = transparency;

                Visual.Asset genericAsset = doc.Application.GetAssets(Visual.AssetType.Appearance).First(a => a.Name == "Generic");
                AppearanceAssetElement assetElement = MaterialUtils.CreateOrUpdateAppearanceAsset(doc, name, genericAsset);
                using (Visual.AppearanceAssetEditScope editScope = new Visual.AppearanceAssetEditScope(doc))
                {
                    Visual.Asset asset = editScope.Start(assetElement.Id);
                    (asset.FindByName("generic_diffuse") as Visual.AssetPropertyDoubleArray4d).SetValueAsColor(color);
                    (asset.FindByName("generic_transparency") as Visual.AssetPropertyDouble).Value = transparency / 100.0;
                    editScope.Commit(true);
                }
                material.AppearanceAssetId = assetElement.Id;
                t?.Commit();
                return material.Id;
            }
            catch (Exception e)
            {
                MaterialUtils.Log(logger, "CreateMaterial " + name + ": " + e.Message, false);
                if (t != null && t.HasStarted())
                {
                    t.RollBack();
                }
                return ElementId.InvalidElementId;
            }
            finally
            {
                t?.Dispose();
            }
        }
    }
}
