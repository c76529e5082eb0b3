// Plain stand-in of the host CAD program's API, only the members the parts call:
// element ids, categories, the element base class and its parameters.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Autodesk.Revit.DB
{
    public class ElementId : IComparable<ElementId>
    {
        public ElementId(int id)
        {
            IntegerValue = id;
        }

        public ElementId(BuiltInCategory id) : this((int)id)
        {
        }

        public ElementId(BuiltInParameter id) : this((int)id)
        {
        }

        public int IntegerValue { get; }
        public static ElementId InvalidElementId => new ElementId(-1);

        public static bool operator ==(ElementId left, ElementId right)
        {
            if (ReferenceEquals(left, right))
            {
                return true;
            }
            if (ReferenceEquals(left, null) || ReferenceEquals(right, null))
            {
                return false;
            }
            return left.IntegerValue == right.IntegerValue;
        }

        public static bool operator !=(ElementId left, ElementId right) => !(left == right);
        public override bool Equals(object obj) => obj is ElementId other && other.IntegerValue == IntegerValue;
        public override int GetHashCode() => IntegerValue;
        public int CompareTo(ElementId other) => IntegerValue.CompareTo(other.IntegerValue);
        public override string ToString() => IntegerValue.ToString(CultureInfo.InvariantCulture);
    }

    public enum BuiltInCategory
    {
        INVALID = -1,
        OST_GenericModel = -2000151,
        OST_Furniture = -2000080,
        OST_FurnitureSystems = -2001100,
        OST_SpecialityEquipment = -2001350,
        OST_Mass = -2003400,
        OST_Casework = -2001000,
        OST_Entourage = -2001370,
        OST_Parking = -2001180,
        OST_Site = -2001260,
        OST_Planting = -2001360,
        OST_Doors = -2000023,
        OST_Windows = -2000014,
        OST_Walls = -2000011,
        OST_LightingFixtures = -2001120,
        OST_PlumbingFixtures = -2001160,
        OST_Materials = -2000700,
        OST_Views = -2000279,
        OST_Levels = -2000240,
        OST_Lines = -2000051,
        OST_ReferencePoints = -2000710,
        OST_ImportObjectStyles = -2000270,
    }

    public class Category
    {
        /// <summary>
        /// Only the categories in this table exist in this stub, so any other BuiltInCategory gives
        /// null from Get, ByName and the Categories indexer, while a Revit document's settings hold
        /// many more categories.
        /// </summary>
        private static readonly Dictionary<BuiltInCategory, string> names = new Dictionary<BuiltInCategory, string>
        {
            { BuiltInCategory.OST_GenericModel, "Generic Models" },
            { BuiltInCategory.OST_Furniture, "Furniture" },
            { BuiltInCategory.OST_FurnitureSystems, "Furniture Systems" },
            { BuiltInCategory.OST_SpecialityEquipment, "Specialty Equipment" },
            { BuiltInCategory.OST_Mass, "Mass" },
            { BuiltInCategory.OST_Casework, "Casework" },
            { BuiltInCategory.OST_Entourage, "Entourage" },
            { BuiltInCategory.OST_Parking, "Parking" },
            { BuiltInCategory.OST_Site, "Site" },
            { BuiltInCategory.OST_Planting, "Planting" },
            { BuiltInCategory.OST_Doors, "Doors" },
            { BuiltInCategory.OST_Windows, "Windows" },
            { BuiltInCategory.OST_Walls, "Walls" },
            { BuiltInCategory.OST_LightingFixtures, "Lighting Fixtures" },
            { BuiltInCategory.OST_PlumbingFixtures, "Plumbing Fixtures" },
            { BuiltInCategory.OST_Materials, "Materials" },
            { BuiltInCategory.OST_Views, "Views" },
            { BuiltInCategory.OST_Levels, "Levels" },
            { BuiltInCategory.OST_Lines, "Lines" },
            { BuiltInCategory.OST_ReferencePoints, "Reference Points" },
            { BuiltInCategory.OST_ImportObjectStyles, "Imports in Families" },
        };

        private static readonly Dictionary<BuiltInCategory, Category> all = names.ToDictionary(p => p.Key, p => new Category(p.Key, p.Value));

        private Category(BuiltInCategory id, string name)
        {
            Id = new ElementId(id);
            Name = name;
        }

        public ElementId Id { get; }
        public string Name { get; }

        internal static Category Get(BuiltInCategory id)
        {
            Category category;
            return all.TryGetValue(id, out category) ? category : null;
        }

        internal static Category Get(ElementId id) => id == null ? null : Get((BuiltInCategory)id.IntegerValue);

        internal static Category ByName(string name)
        {
            return all.Values.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
        }
    }

    public class Categories
    {
        internal Categories()
        {
        }

        [IndexerName("Items")]
        public Category this[BuiltInCategory categoryId] => get_Item(categoryId);

        public Category get_Item(BuiltInCategory categoryId) => Category.Get(categoryId);
    }

    public class Settings
    {
        internal Settings()
        {
        }

        public Categories Categories { get; } = new Categories();
    }

    public class CategorySet : IEnumerable<Category>
    {
        private readonly List<Category> items = new List<Category>();

        public int Size => items.Count;

        /// <summary>
        /// Insert adds duplicates and always returns true in this stub, whereas Revit's CategorySet
        /// is a set whose Insert reports false for an item it already holds.
        /// </summary>
        public bool Insert(Category item)
        {
            items.Add(item);
            return true;
        }

        public IEnumerator<Category> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    public class ElementSet : IEnumerable<Element>
    {
        private readonly List<Element> items = new List<Element>();

        public int Size => items.Count;

        /// <summary>
        /// Insert adds duplicates and always returns true in this stub, whereas Revit's ElementSet
        /// returns false for an element already in the set.
        /// </summary>
        public bool Insert(Element item)
        {
            items.Add(item);
            return true;
        }

        public IEnumerator<Element> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    /// <summary>
    /// An element of a document. Its state lives in fields so that a transaction can copy it at
    /// Start and put it back at RollBack; parameter values are kept by parameter name.
    /// </summary>
    public class Element
    {
        private string name = string.Empty;
        internal Category category;
        internal Dictionary<string, object> Values = new Dictionary<string, object>();
        internal Dictionary<string, string> Associations = new Dictionary<string, string>();
        internal Dictionary<int, ElementId> Paint = new Dictionary<int, ElementId>();

        internal Element(Document document)
        {
            Document = document;
        }

        public Document Document { get; internal set; }
        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        public virtual Category Category => category;
        public bool IsValidObject => Document != null && Document.IsLive(this);

        public virtual string Name
        {
            get { return name; }
            set { name = value ?? string.Empty; }
        }

        public Parameter get_Parameter(BuiltInParameter parameterId)
        {
            ParameterSpec spec = Specs().FirstOrDefault(s => s.BuiltIn == parameterId && parameterId != BuiltInParameter.INVALID);
            return spec == null ? null : new Parameter(this, spec);
        }

        public IList<Parameter> GetParameters(string name)
        {
            return Specs().Where(s => s.Name == name).Select(s => new Parameter(this, s)).ToList();
        }

        public ParameterMap ParametersMap
        {
            get
            {
                ParameterMap map = new ParameterMap();
                foreach (ParameterSpec spec in Specs())
                {
                    map.Insert(spec.Name, new Parameter(this, spec));
                }
                return map;
            }
        }

        /// <summary>
        /// The options argument is ignored here, so every call gives the same solids, whereas Revit
        /// uses Options for detail level, view-specific geometry and whether references are
        /// computed.
        /// </summary>
        public GeometryElement get_Geometry(Options options)
        {
            List<GeometryObject> objects = GeometryObjects().ToList();
            return objects.Count == 0 ? null : new GeometryElement(objects);
        }

        /// <summary>The parameters the element has.</summary>
        internal virtual IEnumerable<ParameterSpec> Specs() => Enumerable.Empty<ParameterSpec>();

        /// <summary>The element's own solids in model coordinates (none for most elements).</summary>
        internal virtual IEnumerable<Solid> OwnSolids() => Enumerable.Empty<Solid>();

        internal virtual IEnumerable<GeometryObject> GeometryObjects() => Geometry.Owned(this, OwnSolids());

        internal int FaceCount => OwnSolids().Sum(s => s.FaceList.Count);

        /// <summary>A copy of the element's state for a snapshot or for another document.</summary>
        internal Element CloneFor(Document document)
        {
            Element copy = (Element)MemberwiseClone();
            copy.Document = document;
            copy.Values = new Dictionary<string, object>(Values);
            copy.Associations = new Dictionary<string, string>(Associations);
            copy.Paint = new Dictionary<int, ElementId>(Paint);
            copy.CopyState();
            return copy;
        }

        /// <summary>Makes the element's own copies of its mutable collections after a member-wise clone.</summary>
        internal virtual void CopyState()
        {
        }

        internal static readonly ParameterSpec VisibleSpec = new ParameterSpec(LabelUtils.GetLabelFor(BuiltInParameter.IS_VISIBLE_PARAM),
            ParameterType.YesNo, BuiltInParameterGroup.PG_GRAPHICS, BuiltInParameter.IS_VISIBLE_PARAM, 1);
    }

    public class ElementType : Element
    {
        internal ElementType(Document document) : base(document)
        {
        }

        public virtual string FamilyName => string.Empty;
    }

    public enum StorageType
    {
        None,
        Integer,
        Double,
        String,
        ElementId
    }

    public enum ParameterType
    {
        Invalid,
        Text,
        Integer,
        Number,
        Length,
        Area,
        Volume,
        Angle,
        URL,
        Material,
        YesNo,
        FamilyType
    }

    public enum BuiltInParameterGroup
    {
        INVALID = -1,
        PG_CONSTRAINTS = -5000000,
        PG_CONSTRUCTION,
        PG_GRAPHICS,
        PG_GENERAL,
        PG_GEOMETRY,
        PG_IDENTITY_DATA,
        PG_IFC,
        PG_MATERIALS,
        PG_MOVEMENT,
        PG_TEXT,
        PG_VISIBILITY,
        PG_DATA
    }

    public enum BuiltInParameter
    {
        INVALID = -1,
        IS_VISIBLE_PARAM = -1013303,
        IMPORT_BASE_LEVEL = -1002115,
        FAMILY_SHARED = -1011900,
    }

    /// <summary>What a parameter is: name, kind, group, built-in id, and its value when none is set.</summary>
    internal class ParameterSpec
    {
        internal ParameterSpec(string name, ParameterType type, BuiltInParameterGroup group, BuiltInParameter builtIn, object defaultValue, bool readOnly = false)
        {
            Name = name;
            Type = type;
            Group = group;
            BuiltIn = builtIn;
            Default = defaultValue;
            ReadOnly = readOnly;
        }

        internal string Name { get; }
        internal ParameterType Type { get; }
        internal BuiltInParameterGroup Group { get; }
        internal BuiltInParameter BuiltIn { get; }
        internal object Default { get; }
        internal bool ReadOnly { get; }
        internal StorageType Storage => StorageOf(Type);

        internal static StorageType StorageOf(ParameterType type)
        {
            switch (type)
            {
                case ParameterType.Text:
                case ParameterType.URL:
                    return StorageType.String;
                case ParameterType.Integer:
                case ParameterType.YesNo:
                    return StorageType.Integer;
                case ParameterType.Material:
                case ParameterType.FamilyType:
                    return StorageType.ElementId;
                case ParameterType.Invalid:
                    return StorageType.ElementId;
                default:
                    return StorageType.Double;
            }
        }

        /// <summary>A value converted to the storage kind, or an exception when it cannot be.</summary>
        internal static object Coerce(StorageType storage, object value)
        {
            switch (storage)
            {
                case StorageType.Integer:
                    if (value is int || value is double)
                    {
                        return Convert.ToInt32(value, CultureInfo.InvariantCulture);
                    }
                    break;
                case StorageType.Double:
                    if (value is int || value is double)
                    {
                        return Convert.ToDouble(value, CultureInfo.InvariantCulture);
                    }
                    break;
                case StorageType.String:
                    if (value == null || value is string)
                    {
                        return value;
                    }
                    break;
                case StorageType.ElementId:
                    if (value is ElementId)
                    {
                        return value;
                    }
                    break;
            }
            throw new Exceptions.InvalidOperationException("The value does not match the parameter's storage type " + storage + ".");
        }
    }

    public class Definition
    {
        internal Definition(string name, ParameterType type, BuiltInParameterGroup group)
        {
            Name = name;
            ParameterType = type;
            ParameterGroup = group;
        }

        public string Name { get; }
        public ParameterType ParameterType { get; }
        public BuiltInParameterGroup ParameterGroup { get; }
    }

    public class InternalDefinition : Definition
    {
        internal InternalDefinition(string name, ParameterType type, BuiltInParameterGroup group, BuiltInParameter builtIn) : base(name, type, group)
        {
            BuiltInParameter = builtIn;
        }

        public BuiltInParameter BuiltInParameter { get; }
    }

    /// <summary>A parameter of one element; reads and writes the element's value by name.</summary>
    public class Parameter
    {
        private readonly ParameterSpec spec;

        internal Parameter(Element element, ParameterSpec spec)
        {
            Element = element;
            this.spec = spec;
        }

        public Element Element { get; }
        public Definition Definition => new InternalDefinition(spec.Name, spec.Type, spec.Group, spec.BuiltIn);
        public StorageType StorageType => spec.Storage;

        private object Value
        {
            get
            {
                object value;
                return Element.Values.TryGetValue(spec.Name, out value) ? value : spec.Default;
            }
        }

        public int AsInteger() => StorageType == StorageType.Integer && Value != null ? Convert.ToInt32(Value, CultureInfo.InvariantCulture) : 0;
        public double AsDouble() => StorageType == StorageType.Double && Value != null ? Convert.ToDouble(Value, CultureInfo.InvariantCulture) : 0.0;
        public string AsString() => StorageType == StorageType.String ? Value as string : null;
        public ElementId AsElementId() => StorageType == StorageType.ElementId ? (Value as ElementId ?? ElementId.InvalidElementId) : ElementId.InvalidElementId;

        /// <summary>
        /// Doubles are written in internal units with at most three decimals and no unit symbol in
        /// this stub, whereas Revit formats the value with the document's display units.
        /// </summary>
        public string AsValueString()
        {
            object value = Value;
            if (value is double)
            {
                return ((double)value).ToString("0.###", CultureInfo.InvariantCulture);
            }
            if (value is int && spec.Type == ParameterType.YesNo)
            {
                return (int)value != 0 ? "Yes" : "No";
            }
            return value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public bool Set(int value) => Store(value);
        public bool Set(double value) => Store(value);
        public bool Set(string value) => Store(value);
        public bool Set(ElementId value) => Store(value);

        private bool Store(object value)
        {
            if (spec.ReadOnly)
            {
                throw new Exceptions.InvalidOperationException("The parameter " + spec.Name + " is read-only.");
            }
            Element.Values[spec.Name] = ParameterSpec.Coerce(StorageType, value);
            Element.Document?.MarkModified();
            return true;
        }

        internal string SpecName => spec.Name;
    }

    public class ParameterMap : IEnumerable<Parameter>
    {
        private readonly Dictionary<string, Parameter> items = new Dictionary<string, Parameter>();

        public int Size => items.Count;

        [IndexerName("Items")]
        public Parameter this[string key] => get_Item(key);

        public Parameter get_Item(string key)
        {
            Parameter parameter;
            return items.TryGetValue(key, out parameter) ? parameter : null;
        }

        public bool Contains(string key) => items.ContainsKey(key);

        public void Insert(string key, Parameter item)
        {
            if (!items.ContainsKey(key))
            {
                items.Add(key, item);
            }
        }

        public IEnumerator<Parameter> GetEnumerator() => items.Values.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
