// Plain stand-in of the host CAD program's API, only the members the parts call:
// the kinds of elements (levels, views, sketch planes, curves, forms, direct shapes, imports,
// materials, site and sun) and small utility classes.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class Color
    {
        public Color(byte red, byte green, byte blue)
        {
            Red = red;
            Green = green;
            Blue = blue;
        }

        public byte Red { get; set; }
        public byte Green { get; set; }
        public byte Blue { get; set; }
        /// <summary>
        /// IsValid is fixed at true in this stub, whereas Revit's Color reports false for a color
        /// that holds no valid value.
        /// </summary>
        public bool IsValid => true;
        public override string ToString() => "RGB " + Red + " " + Green + " " + Blue;
    }

    public class Level : Element
    {
        private double elevation;

        internal Level(Document document) : base(document)
        {
            category = Category.Get(BuiltInCategory.OST_Levels);
        }

        public double Elevation
        {
            get { return elevation; }
            set
            {
                elevation = value;
                Document?.MarkModified();
            }
        }

        public override string Name
        {
            get { return base.Name; }
            set
            {
                UniqueName.Check(Document, this, value, "level");
                base.Name = value;
            }
        }

        /// <summary>A new level at the elevation, named "Level N" with the first free N.</summary>
        public static Level Create(Document document, double elevation)
        {
            Level level = new Level(document) { elevation = elevation };
            level.Name = UniqueName.Next(document, "Level ", level);
            document.Add(level);
            return level;
        }

        public Reference GetPlaneReference() => new Reference(this);
    }

    public enum ViewFamily
    {
        Invalid,
        ThreeDimensional,
        FloorPlan,
        Elevation,
        Schedule
    }

    public class View : Element
    {
        internal HashSet<int> HiddenCategories = new HashSet<int>();
        internal HashSet<int> HiddenElements = new HashSet<int>();
        private ViewDetailLevel detailLevel = ViewDetailLevel.Coarse;

        internal View(Document document) : base(document)
        {
            category = Category.Get(BuiltInCategory.OST_Views);
        }

        public bool IsTemplate { get; internal set; }
        public bool CanBePrinted => !IsTemplate;
        public SunAndShadowSettings SunAndShadowSettings => Document.LiveElements().OfType<SunAndShadowSettings>().FirstOrDefault();

        public ViewDetailLevel DetailLevel
        {
            get { return detailLevel; }
            set
            {
                detailLevel = value;
                Document.MarkModified();
            }
        }

        public override string Name
        {
            get { return base.Name; }
            set
            {
                UniqueName.Check(Document, this, value, "view");
                base.Name = value;
            }
        }

        public void SetCategoryHidden(ElementId categoryId, bool hide)
        {
            if (Category.Get(categoryId) == null)
            {
                throw new Exceptions.ArgumentException("The category " + categoryId + " is not a category of the document.");
            }
            if (hide)
            {
                HiddenCategories.Add(categoryId.IntegerValue);
            }
            else
            {
                HiddenCategories.Remove(categoryId.IntegerValue);
            }
            Document.MarkModified();
        }

        public void HideElements(ICollection<ElementId> elementIdSet)
        {
            foreach (ElementId id in elementIdSet)
            {
                HiddenElements.Add(id.IntegerValue);
            }
            Document.MarkModified();
        }

        /// <summary>Whether the view shows the element: neither it nor its category is hidden.</summary>
        internal bool Shows(Element element)
        {
            Category elementCategory = element.Category;
            return !HiddenElements.Contains(element.Id.IntegerValue)
                && (elementCategory == null || !HiddenCategories.Contains(elementCategory.Id.IntegerValue));
        }

        internal override void CopyState()
        {
            HiddenCategories = new HashSet<int>(HiddenCategories);
            HiddenElements = new HashSet<int>(HiddenElements);
        }
    }

    public class View3D : View
    {
        internal View3D(Document document) : base(document)
        {
        }

        public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId)
        {
            ViewFamilyType type = document.GetElement(viewFamilyTypeId) as ViewFamilyType;
            if (type == null || type.ViewFamily != ViewFamily.ThreeDimensional)
            {
                throw new Exceptions.ArgumentException("The view family type is not a 3D view type.");
            }
            View3D view = new View3D(document);
            view.Name = UniqueName.Next(document, "3D View ", view);
            document.Add(view);
            return view;
        }
    }

    public class ViewFamilyType : ElementType
    {
        internal ViewFamilyType(Document document, ViewFamily viewFamily) : base(document)
        {
            ViewFamily = viewFamily;
        }

        public ViewFamily ViewFamily { get; }
    }

    public class SketchPlane : Element
    {
        private Plane plane;

        internal SketchPlane(Document document) : base(document)
        {
        }

        public static SketchPlane Create(Document document, Plane plane)
        {
            SketchPlane sketchPlane = new SketchPlane(document) { plane = plane };
            document.Add(sketchPlane);
            return sketchPlane;
        }

        public Plane GetPlane() => plane;
    }

    public class ReferencePoint : Element
    {
        private XYZ position;

        internal ReferencePoint(Document document, XYZ position) : base(document)
        {
            this.position = position;
            category = Category.Get(BuiltInCategory.OST_ReferencePoints);
        }

        public XYZ Position => position;
    }

    public abstract class CurveElement : Element
    {
        private readonly Curve curve;

        internal CurveElement(Document document, Curve curve, ElementId sketchPlaneId) : base(document)
        {
            this.curve = curve.Clone();
            SketchPlaneId = sketchPlaneId;
            category = Category.Get(BuiltInCategory.OST_Lines);
        }

        internal ElementId SketchPlaneId { get; }
        public SketchPlane SketchPlane => Document.GetElement(SketchPlaneId) as SketchPlane;

        /// <summary>The element's curve, with a reference to the element.</summary>
        public Curve GeometryCurve
        {
            get
            {
                Curve copy = curve.Clone();
                copy.Reference = new Reference(Id, copy);
                return copy;
            }
        }

        internal override IEnumerable<ParameterSpec> Specs() => new[] { VisibleSpec };
    }

    public class ModelCurve : CurveElement
    {
        internal ModelCurve(Document document, Curve curve, ElementId sketchPlaneId) : base(document, curve, sketchPlaneId)
        {
        }
    }

    public class CurveByPoints : CurveElement
    {
        internal CurveByPoints(Document document, Curve curve) : base(document, curve, ElementId.InvalidElementId)
        {
        }
    }

    /// <summary>A form or extrusion of a family document, kept as the solids it makes.</summary>
    public class GenericForm : Element
    {
        internal List<Solid> Solids;

        internal GenericForm(Document document, bool isSolid, IEnumerable<Solid> solids) : base(document)
        {
            IsSolid = isSolid;
            Solids = solids.ToList();
        }

        public bool IsSolid { get; }
        public override Category Category => Document.OwnerFamily?.FamilyCategory ?? category;
        internal override IEnumerable<Solid> OwnSolids() => IsSolid ? Solids : Enumerable.Empty<Solid>();
        internal override IEnumerable<ParameterSpec> Specs() => new[] { VisibleSpec };
    }

    public class Form : GenericForm
    {
        internal Form(Document document, bool isSolid, IEnumerable<Solid> solids) : base(document, isSolid, solids)
        {
        }
    }

    public class Extrusion : GenericForm
    {
        internal Extrusion(Document document, bool isSolid, IEnumerable<Solid> solids) : base(document, isSolid, solids)
        {
        }
    }

    public class DirectShape : Element
    {
        internal List<Solid> Shape = new List<Solid>();

        internal DirectShape(Document document, Category category) : base(document)
        {
            this.category = category;
        }

        /// <summary>
        /// Any category in the stub's table is accepted here, including views, levels and
        /// materials, whereas Revit rejects categories for which DirectShape.IsValidCategoryId is
        /// false.
        /// </summary>
        public static DirectShape CreateElement(Document document, ElementId categoryId)
        {
            Category category = Category.Get(categoryId);
            if (category == null)
            {
                throw new Exceptions.ArgumentException("The category " + categoryId + " cannot hold direct shapes.");
            }
            DirectShape shape = new DirectShape(document, category);
            document.Add(shape);
            return shape;
        }

        public void SetShape(BRepBuilder builder)
        {
            if (builder == null || !builder.IsResultAvailable())
            {
                throw new Exceptions.ArgumentException("The builder has no result.");
            }
            Shape = new List<Solid> { builder.GetResult() };
            Document.MarkModified();
        }

        /// <summary>
        /// Objects that are not solids are silently dropped in this stub, whereas Revit's
        /// DirectShape also keeps meshes, curves and points passed in the shape list.
        /// </summary>
        public void SetShape(IList<GeometryObject> shape)
        {
            Shape = shape.OfType<Solid>().ToList();
            Document.MarkModified();
        }

        internal override IEnumerable<Solid> OwnSolids() => Shape;
        internal override IEnumerable<ParameterSpec> Specs() => new[] { VisibleSpec };
    }

    public class ImportInstance : Instance
    {
        private static readonly ParameterSpec BaseLevelSpec = new ParameterSpec(LabelUtils.GetLabelFor(BuiltInParameter.IMPORT_BASE_LEVEL),
            ParameterType.Invalid, BuiltInParameterGroup.PG_CONSTRAINTS, BuiltInParameter.IMPORT_BASE_LEVEL, ElementId.InvalidElementId);

        private readonly Solid solid;

        internal ImportInstance(Document document, Solid solid) : base(document)
        {
            this.solid = solid;
            category = Category.Get(BuiltInCategory.OST_ImportObjectStyles);
        }

        internal override IEnumerable<Solid> OwnSolids() => new[] { solid.TransformedBy(GetTransform()) };
        internal override IEnumerable<ParameterSpec> Specs() => new[] { VisibleSpec, BaseLevelSpec };
    }

    public class Material : Element
    {
        private Color color = new Color(128, 128, 128);
        private int transparency;

        internal Material(Document document) : base(document)
        {
            category = Category.Get(BuiltInCategory.OST_Materials);
        }

        public ElementId AppearanceAssetId { get; set; } = ElementId.InvalidElementId;

        public Color Color
        {
            get { return new Color(color.Red, color.Green, color.Blue); }
            set { color = new Color(value.Red, value.Green, value.Blue); }
        }

        public int Transparency
        {
            get { return transparency; }
            set
            {
                if (value < 0 || value > 100)
                {
                    throw new Exceptions.ArgumentOutOfRangeException(nameof(value), "The transparency must be between 0 and 100.");
                }
                transparency = value;
            }
        }

        public override string Name
        {
            get { return base.Name; }
            set
            {
                UniqueName.Check(Document, this, value, "material");
                base.Name = value;
            }
        }

        public static ElementId Create(Document document, string name)
        {
            Material material = new Material(document);
            material.Name = name;
            return document.Add(material);
        }
    }

    public class AppearanceAssetElement : Element
    {
        private Visual.Asset asset;

        internal AppearanceAssetElement(Document document) : base(document)
        {
        }

        public override string Name
        {
            get { return base.Name; }
            set
            {
                UniqueName.Check(Document, this, value, "appearance asset");
                base.Name = value;
            }
        }

        public static AppearanceAssetElement Create(Document document, string name, Visual.Asset asset)
        {
            if (asset == null)
            {
                throw new Exceptions.ArgumentNullException(nameof(asset));
            }
            AppearanceAssetElement element = new AppearanceAssetElement(document) { asset = asset.Copy() };
            element.Name = name;
            document.Add(element);
            return element;
        }

        public static AppearanceAssetElement GetAppearanceAssetElementByName(Document document, string name)
        {
            return document.LiveElements().OfType<AppearanceAssetElement>().FirstOrDefault(e => e.Name == name);
        }

        public Visual.Asset GetRenderingAsset() => asset.Copy();

        public void SetRenderingAsset(Visual.Asset renderingAsset)
        {
            asset = renderingAsset.Copy();
            Document.MarkModified();
        }

        internal override void CopyState()
        {
            asset = asset?.Copy();
        }
    }

    public class SiteLocation : Element
    {
        internal SiteLocation(Document document) : base(document)
        {
            Name = "Internal";
        }

        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double TimeZone { get; set; }
    }

    public enum SunAndShadowType
    {
        StillImage,
        OneDayStudy,
        MultiDayStudy,
        Lighting
    }

    public class SunAndShadowSettings : Element
    {
        internal SunAndShadowSettings(Document document) : base(document)
        {
            Name = "Sun Settings";
        }

        public SunAndShadowType SunAndShadowType { get; set; } = SunAndShadowType.StillImage;
        public bool SunriseToSunset { get; set; }
        public DateTime StartDateAndTime { get; set; } = new DateTime(2020, 6, 21, 12, 0, 0, DateTimeKind.Local);
    }

    public static class LabelUtils
    {
        /// <summary>
        /// Only three parameter ids have labels in this stub, and any other id gives its enum
        /// member name, whereas Revit returns the user-visible, localized label for every built-in
        /// parameter.
        /// </summary>
        public static string GetLabelFor(BuiltInParameter parameterId)
        {
            switch (parameterId)
            {
                case BuiltInParameter.IS_VISIBLE_PARAM: return "Visible";
                case BuiltInParameter.IMPORT_BASE_LEVEL: return "Base Level";
                case BuiltInParameter.FAMILY_SHARED: return "Shared";
                default: return parameterId.ToString();
            }
        }
    }

    public static class MassInstanceUtils
    {
        /// <summary>Ties a level to a mass instance (for its floor areas); returns the level's id.</summary>
        public static ElementId AddMassLevelDataToMassInstance(Document document, ElementId massInstanceId, ElementId levelId)
        {
            FamilyInstance mass = document.GetElement(massInstanceId) as FamilyInstance;
            if (mass == null || mass.Category == null || mass.Category.Id.IntegerValue != (int)BuiltInCategory.OST_Mass)
            {
                throw new Exceptions.ArgumentException("The element " + massInstanceId + " is not a mass instance.");
            }
            if (!(document.GetElement(levelId) is Level))
            {
                throw new Exceptions.ArgumentException("The element " + levelId + " is not a level.");
            }
            if (mass.MassLevelIds.Contains(levelId))
            {
                throw new Exceptions.ArgumentException("The level is already tied to the mass instance.");
            }
            mass.MassLevelIds.Add(levelId);
            document.MarkModified();
            return levelId;
        }

        public static ICollection<ElementId> GetMassLevelIds(Document document, ElementId massInstanceId)
        {
            return ((document.GetElement(massInstanceId) as FamilyInstance)?.MassLevelIds ?? new List<ElementId>()).ToList();
        }
    }

    public static class ElementTransformUtils
    {
        public static void MoveElement(Document document, ElementId elementToMove, XYZ translation)
        {
            Instance instance = PlacedInstance(document, elementToMove);
            instance.Placement = Transform.CreateTranslation(translation).Multiply(instance.Placement);
        }

        public static void RotateElement(Document document, ElementId elementToRotate, Line axis, double angle)
        {
            Instance instance = PlacedInstance(document, elementToRotate);
            instance.Placement = Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin).Multiply(instance.Placement);
        }

        /// <summary>
        /// Only Instance elements can be moved or rotated in this stub, and every other element
        /// throws, whereas Revit's ElementTransformUtils also moves elements such as walls and
        /// model curves.
        /// </summary>
        private static Instance PlacedInstance(Document document, ElementId id)
        {
            Instance instance = document.GetElement(id) as Instance;
            if (instance == null)
            {
                throw new Exceptions.ArgumentException("The element " + id + " cannot be moved.");
            }
            return instance;
        }
    }

    /// <summary>Names that must be unique among the elements of one kind in a document.</summary>
    internal static class UniqueName
    {
        internal static void Check(Document document, Element element, string name, string kind)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new Exceptions.ArgumentException("The " + kind + " name is empty.");
            }
            if (document != null && document.LiveElements().Any(e => e != element && SameKind(e, element) && e.Name == name))
            {
                throw new Exceptions.ArgumentException("The name " + name + " is already in use by another " + kind + ".");
            }
        }

        private static bool SameKind(Element one, Element other)
        {
            return one is View && other is View || one.GetType() == other.GetType();
        }

        internal static string Next(Document document, string prefix, Element element)
        {
            for (int n = 1; ; n++)
            {
                string name = prefix + n;
                if (!document.LiveElements().Any(e => SameKind(e, element) && e.Name == name))
                {
                    return name;
                }
            }
        }
    }
}
