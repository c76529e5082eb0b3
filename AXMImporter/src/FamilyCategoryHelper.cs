/*
 * Static lookup tables that turn a category name or a family file name into a relative resource
 * path under a fixed prefix, with separate metric and imperial tables. GetTemplatePath and
 * GetFamilyPath pick a table by unit, return false with a null path for unknown names, and match
 * keys exactly because the dictionaries use the default comparer. Two sets also answer whether a
 * built-in category is supported and whether a category may be created as a form.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;


namespace AXMImporter
{
    public class FamilyCategoryHelper
    {
        /// <summary>
        /// The only categories IsCategorySupported accepts; the reloader uses it to pick which
        /// families it considers.
        /// </summary>
        static HashSet<BuiltInCategory> supportedCategories = new HashSet<BuiltInCategory>(
            new BuiltInCategory[] {
                BuiltInCategory.OST_Casework,
                BuiltInCategory.OST_Mass,
                BuiltInCategory.OST_Entourage,
                BuiltInCategory.OST_FurnitureSystems,
                BuiltInCategory.OST_Parking,
                BuiltInCategory.OST_Site,
                BuiltInCategory.OST_GenericModel,
                BuiltInCategory.OST_Furniture,
                BuiltInCategory.OST_SpecialityEquipment
            }
        );

        #region CategoryToPathsMapping

        /// <summary>
        /// Keys are category display names. The empty key maps to the same mass template as "Mass",
        /// so an empty category name falls back to mass.
        /// </summary>
        static Dictionary<string, string> TemplatePathsMetric = new Dictionary<string, string>
        {
            {"", "Templates\\Metric\\MassTemplateMetric.rft"},
            {"Mass",   "Templates\\Metric\\MassTemplateMetric.rft"},
            {"Casework", "Templates\\Metric\\Casework.rft"},
            {"Entourage", "Templates\\Metric\\Entourage.rft"},
            {"Furniture Systems", "Templates\\Metric\\Furniture System.rft"},
            {"Parking", "Templates\\Metric\\Parking.rft"},
            {"Site", "Templates\\Metric\\Site.rft"},
            {"Generic Models", "Templates\\Metric\\Generic Model.rft"},
            {"Furniture", "Templates\\Metric\\Furniture.rft"},
            {"Specialty Equipment", "Templates\\Metric\\Specialty Equipment.rft"},
            {"Uncategorized", "Templates\\Metric\\Uncategorized.rft"},
        };

        static Dictionary<string, string> TemplatePathsImperial = new Dictionary<string, string>
        {
            {"", "Templates\\Imperial\\MassTemplateImperial.rft"},
            {"Mass",   "Templates\\Imperial\\MassTemplateImperial.rft"},
            {"Casework", "Templates\\Imperial\\Casework.rft"},
            {"Entourage", "Templates\\Imperial\\Entourage.rft"},
            {"Furniture Systems", "Templates\\Imperial\\Furniture System.rft"},
            {"Parking", "Templates\\Imperial\\Parking.rft"},
            {"Site", "Templates\\Imperial\\Site.rft"},
            {"Generic Models", "Templates\\Imperial\\Generic Model.rft"},
            {"Furniture", "Templates\\Imperial\\Furniture.rft"},
            {"Specialty Equipment", "Templates\\Imperial\\Specialty Equipment.rft"},
            {"Uncategorized", "Templates\\Imperial\\Uncategorized.rft"},
        };

        /// <summary>
        /// Keys include the ".rfa" extension, so a lookup by a name without the extension fails.
        /// </summary>
        static Dictionary<string, string> LibraryPathsMetric = new Dictionary<string, string>
        {
            {"Bed-Standard.rfa", "Library\\Metric\\Bed-Standard.rfa" },
            {"Table-Dining.rfa", "Library\\Metric\\Table-Dining.rfa" },
            {"Chair-Desk.rfa", "Library\\Metric\\Chair-Desk.rfa" },
            {"Desk.rfa", "Library\\Metric\\Desk.rfa" },
            {"Sofa.rfa", "Library\\Metric\\Sofa.rfa" },
            {"Table-Coffee.rfa", "Library\\Metric\\Table-Coffee.rfa" }
        };

        static Dictionary<string, string> LibraryPathsImperial = new Dictionary<string, string>
        {
            {"Bed-Standard.rfa", "Library\\Imperial\\Bed-Standard.rfa" },
            {"Table-Dining.rfa", "Library\\Imperial\\Table-Dining.rfa" },
            {"Chair-Desk.rfa", "Library\\Imperial\\Chair-Desk.rfa" },
            {"Desk.rfa", "Library\\Imperial\\Desk.rfa" },
            {"Sofa.rfa", "Library\\Imperial\\Sofa.rfa" },
            {"Table-Coffee.rfa", "Library\\Imperial\\Table-Coffee.rfa" }
        };
        #endregion

        /// <summary>
        /// Every returned path is relative and starts with this prefix.
        /// </summary>
        private static string GetPrefix()
        {
            return "Resources\\2021\\";
        }

        /// <summary>
        /// Any unit other than Metric uses the imperial table. Example: "Casework" with Metric
        /// yields "Resources\\2021\\Templates\\Metric\\Casework.rft"; "Walls" yields false and
        /// null.
        /// </summary>
        public static bool GetTemplatePath(string categoryName, WSMDotNetWrapper.UnitMeasure unitMeasure, out string path)
        {
            bool ret = false;
            string foundPath = null;
            if (unitMeasure == WSMDotNetWrapper.UnitMeasure.Metric)
            {
                ret = TemplatePathsMetric.TryGetValue(categoryName, out foundPath);
            }
            else
            {
                ret = TemplatePathsImperial.TryGetValue(categoryName, out foundPath);
            }

            if (ret)
            {
                path = GetPrefix() + foundPath;
            }
            else
            {
                path = null;
            }

            return ret;
        }

        /// <summary>
        /// Same lookup for library families; e.g. "Sofa.rfa" in imperial units yields
        /// "Resources\\2021\\Library\\Imperial\\Sofa.rfa".
        /// </summary>
        public static bool GetFamilyPath(string familyName, WSMDotNetWrapper.UnitMeasure unitMeasure, out string path)
        {
            bool ret = false;
            string foundPath = null;
            if (unitMeasure == WSMDotNetWrapper.UnitMeasure.Metric)
            {
                ret = LibraryPathsMetric.TryGetValue(familyName, out foundPath);
            }
            else
            {
                ret = LibraryPathsImperial.TryGetValue(familyName, out foundPath);
            }

            if (ret)
            {
                path = GetPrefix() + foundPath;
            }
            else
            {
                path = null;
            }

            return ret;
        }


        /// <summary>
        /// Exactly the empty name and "Mass", matching the two keys that map to the mass template.
        /// </summary>
        static List<string> CategoriesCanBeCreatedUsingForm = new List<string>(
            new String[] {"", "Mass"}
        );

        public static bool CanCategoryBeCreatedUsingForm(string categoryName)
        {
            return CategoriesCanBeCreatedUsingForm.Contains(categoryName);
        }

        public static bool IsCategorySupported(BuiltInCategory categoryId)
        {
            return FamilyCategoryHelper.supportedCategories.Contains(categoryId);
        }
    }

}
