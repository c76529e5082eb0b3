using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace AXMImporter
{
    /// <summary>
    /// Host-document helpers shared by the import and the reload: the default 3D view, levels,
    /// family documents and family instances.
    /// </summary>
    public static class RevitAPIUtils
    {
        /// <summary>
        /// The first 3D view that is not a template; null when the document has none.
        /// </summary>
        public static View3D GetDefault3dView(Document doc)
        {
            return new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View3D>().FirstOrDefault(v => !v.IsTemplate);
        }

        /// <summary>
        /// The level with the smallest elevation; null when the document has no level.
        /// </summary>
        public static Level GetLowestLevel(Document doc)
        {
            Level lowestLevel = null;
            foreach (Level level in new FilteredElementCollector(doc).OfClass(typeof(Level)))
            {
                if (lowestLevel == null || level.Elevation < lowestLevel.Elevation)
                {
                    lowestLevel = level;
                }
            }
            return lowestLevel;
        }

        /// <summary>
        /// Finds the level at the elevation, or creates one there in a transaction of its own, so
        /// it must not be called while a transaction is open. False, with a null level, on failure.
        /// </summary>
        public static bool createLevelIfNotExist(Document doc, double elevation, out Level level, StreamWriter logger = null)
        {
            level = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                .FirstOrDefault(l => Math.Abs(l.Elevation - elevation) < WSMDotNetWrapper.APIWSMConstants.APIWSM_DISTANCE_TOL);
            if (level != null)
            {
                return true;
            }

            using (Transaction t = new Transaction(doc))
            {
                try
                {
                    t.Start("Create level");
                    level = Level.Create(doc, elevation);
                    t.Commit();
                    return true;
                }
                catch (Exception e)
                {
                    Utils.logException(logger, e, "createLevelIfNotExist", false);
                    t.RollBack();
                    level = null;
                    return false;
                }
            }
        }

        /// <summary>
        /// A new family document from the template, or null when the template is missing or the
        /// host refuses it. A family that will be nested in another one is made shared when
        /// bShared is set.
        /// </summary>
        public static Document CreateFamilyDocument(Autodesk.Revit.ApplicationServices.Application app, Document parentDoc, string templatePath, bool bShared, StreamWriter logger)
        {
            if (!File.Exists(templatePath))
            {
                Utils.log(logger, "CreateFamilyDocument: family template not found: " + templatePath, false);
                return null;
            }

            Document familyDoc = null;
            try
            {
                familyDoc = app.NewFamilyDocument(templatePath);
                if (bShared)
                {
                    using (Transaction t = new Transaction(familyDoc))
                    {
                        t.Start("Make family shared");
                        familyDoc.OwnerFamily.get_Parameter(BuiltInParameter.FAMILY_SHARED).Set(1);
                        t.Commit();
                    }
                }
            }
            catch (Exception e)
            {
                Utils.logException(logger, e, "CreateFamilyDocument for " + parentDoc.Title, false);
            }
            return familyDoc;
        }

        /// <summary>
        /// Places an instance of the symbol at the location, on the level when one is given. A
        /// material id other than -1 paints the instance's faces that carry no material of their
        /// own. Must be called inside a transaction; null on failure.
        /// </summary>
        public static FamilyInstance CreateFamilyInstance(Document doc, FamilySymbol symbol, Level level, XYZ location, StreamWriter logger = null, int nMaterialElementId = -1)
        {
            try
            {
                if (!symbol.IsActive)
                {
                    symbol.Activate();
                }

                FamilyInstance instance = null;
                if (doc.IsFamilyDocument)
                {
                    instance = (null != level)
                        ? doc.FamilyCreate.NewFamilyInstance(location, symbol, level, StructuralType.NonStructural)
                        : doc.FamilyCreate.NewFamilyInstance(location, symbol, StructuralType.NonStructural);
                }
                else
                {
                    instance = (null != level)
                        ? doc.Create.NewFamilyInstance(location, symbol, level, StructuralType.NonStructural)
                        : doc.Create.NewFamilyInstance(location, symbol, StructuralType.NonStructural);
                }

                if (null != instance && nMaterialElementId != -1)
                {
                    MaterialWrapper.MaterialAPI.PaintFamilyInstance(doc, instance, new ElementId(nMaterialElementId));
                }
                return instance;
            }
            catch (Exception e)
            {
                Utils.logException(logger, e, "CreateFamilyInstance", false);
                return null;
            }
        }

        /// <summary>
        /// Applies the transform's rotation about an axis through the origin, then its translation,
        /// to an instance placed at the origin. Must be called inside a transaction.
        /// </summary>
        public static bool MoveFamilyInstance(FamilyInstance instance, Transform transform)
        {
            if (null == instance || null == transform)
            {
                return false;
            }

            try
            {
                Line axis = null;
                double angle = 0;
                if (!Utils.extractRotationAxisAndAngle(transform, out axis, out angle))
                {
                    return false;
                }
                if (!Utils.almostZero(angle))
                {
                    ElementTransformUtils.RotateElement(instance.Document, instance.Id, axis, angle);
                }
                if (!transform.Origin.IsZeroLength())
                {
                    ElementTransformUtils.MoveElement(instance.Document, instance.Id, transform.Origin);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
