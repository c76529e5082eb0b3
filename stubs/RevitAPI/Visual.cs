// Plain stand-in of the host CAD program's API, only the members the parts call:
// rendering appearance assets, their properties, and the scope in which an asset element is edited.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Autodesk.Revit.DB
{
    public class DoubleArray : ApiArray<double>
    {
    }
}

namespace Autodesk.Revit.DB.Visual
{
    public enum AssetType
    {
        Appearance,
        Structural,
        Thermal
    }

    public enum AssetPropertyType
    {
        APT_Unknown,
        APT_Boolean,
        APT_Enum,
        APT_Integer,
        APT_Float,
        APT_Double,
        APT_DoubleArray2d,
        APT_DoubleArray3d,
        APT_DoubleArray4d,
        APT_String,
        APT_Time,
        APT_Distance,
        APT_Asset,
        APT_Reference,
        APT_List
    }

    public abstract class AssetProperty
    {
        private List<Asset> connected = new List<Asset>();

        internal AssetProperty(string name)
        {
            Name = name;
        }

        public string Name { get; internal set; }
        public abstract AssetPropertyType Type { get; }
        public int NumberOfConnectedProperties => connected.Count;

        public AssetProperty GetConnectedProperty(int index) => connected[index];

        internal void Connect(Asset asset) => connected.Add(asset);

        /// <summary>A deep copy, connected assets included.</summary>
        internal AssetProperty CopyProperty()
        {
            AssetProperty copy = (AssetProperty)MemberwiseClone();
            copy.connected = connected.Select(a => a.Copy()).ToList();
            copy.CopyValue();
            return copy;
        }

        internal virtual void CopyValue()
        {
        }
    }

    /// <summary>A set of properties, looked up by position or by name.</summary>
    public class AssetProperties : AssetProperty
    {
        private List<AssetProperty> properties = new List<AssetProperty>();

        internal AssetProperties(string name) : base(name)
        {
        }

        public override AssetPropertyType Type => AssetPropertyType.APT_List;
        public int Size => properties.Count;

        [IndexerName("Items")]
        public AssetProperty this[int index] => properties[index];

        public AssetProperty get_Item(int index) => properties[index];
        public AssetProperty FindByName(string name) => properties.FirstOrDefault(p => p.Name == name);

        internal void Add(AssetProperty property) => properties.Add(property);

        internal override void CopyValue()
        {
            properties = properties.Select(p => p.CopyProperty()).ToList();
        }
    }

    public class Asset : AssetProperties
    {
        internal Asset(string name, AssetType assetType) : base(name)
        {
            AssetType = assetType;
            Title = name;
        }

        public override AssetPropertyType Type => AssetPropertyType.APT_Asset;
        public AssetType AssetType { get; }
        public string Title { get; internal set; }

        internal Asset Copy() => (Asset)CopyProperty();

        /// <summary>The host's built-in appearance library: a plain generic asset.</summary>
        internal static IList<Asset> Library(AssetType assetType)
        {
            // The stub's library holds one generic appearance asset and nothing for structural or
            // thermal types, whereas Revit returns the assets of its installed library.
            List<Asset> library = new List<Asset>();
            if (assetType == AssetType.Appearance)
            {
                Asset generic = new Asset("Generic", AssetType.Appearance);
                generic.Add(new AssetPropertyString("UIName", "Generic"));
                generic.Add(new AssetPropertyString("BaseSchema", "GenericSchema"));
                generic.Add(new AssetPropertyDoubleArray4d("generic_diffuse", new[] { 0.8, 0.8, 0.8, 1.0 }));
                generic.Add(new AssetPropertyDouble("generic_transparency", 0.0));
                generic.Add(new AssetPropertyDouble("generic_glossiness", 0.5));
                generic.Add(new AssetPropertyBoolean("generic_is_metal", false));
                library.Add(generic);
            }
            return library;
        }
    }

    public class AssetPropertyBoolean : AssetProperty
    {
        internal AssetPropertyBoolean(string name, bool value) : base(name)
        {
            Value = value;
        }

        public override AssetPropertyType Type => AssetPropertyType.APT_Boolean;
        /// <summary>
        /// The Value setters in this stub never check that the asset came from an active edit
        /// scope, whereas Revit throws when a property of an asset that is not being edited is
        /// changed.
        /// </summary>
        public bool Value { get; set; }
    }

    public class AssetPropertyInteger : AssetProperty
    {
        internal AssetPropertyInteger(string name, int value) : base(name)
        {
            Value = value;
        }

        public override AssetPropertyType Type => AssetPropertyType.APT_Integer;
        public int Value { get; set; }
    }

    public class AssetPropertyDouble : AssetProperty
    {
        internal AssetPropertyDouble(string name, double value) : base(name)
        {
            Value = value;
        }

        public override AssetPropertyType Type => AssetPropertyType.APT_Double;
        public double Value { get; set; }
    }

    public class AssetPropertyDistance : AssetProperty
    {
        internal AssetPropertyDistance(string name, double value) : base(name)
        {
            Value = value;
        }

        public override AssetPropertyType Type => AssetPropertyType.APT_Distance;
        public double Value { get; set; }
    }

    public class AssetPropertyString : AssetProperty
    {
        internal AssetPropertyString(string name, string value) : base(name)
        {
            Value = value;
        }

        public override AssetPropertyType Type => AssetPropertyType.APT_String;
        public string Value { get; set; }
    }

    public class AssetPropertyDoubleArray2d : AssetProperty
    {
        private double[] values;

        internal AssetPropertyDoubleArray2d(string name, double[] values) : base(name)
        {
            this.values = values.ToArray();
        }

        public override AssetPropertyType Type => AssetPropertyType.APT_DoubleArray2d;

        public DoubleArray Value
        {
            get
            {
                DoubleArray array = new DoubleArray();
                foreach (double value in values)
                {
                    array.Append(value);
                }
                return array;
            }
        }

        internal override void CopyValue() => values = values.ToArray();
    }

    /// <summary>Four doubles; as a color, red, green and blue from 0 to 1 and alpha.</summary>
    public class AssetPropertyDoubleArray4d : AssetProperty
    {
        private double[] values;

        internal AssetPropertyDoubleArray4d(string name, double[] values) : base(name)
        {
            this.values = values.ToArray();
        }

        public override AssetPropertyType Type => AssetPropertyType.APT_DoubleArray4d;

        public IList<double> GetValueAsDoubles() => values.ToList();

        public void SetValueAsColor(Color color)
        {
            values = new[] { color.Red / 255.0, color.Green / 255.0, color.Blue / 255.0, values[3] };
        }

        internal override void CopyValue() => values = values.ToArray();
    }

    /// <summary>Edits the asset of an appearance asset element; Commit writes the edited copy back.</summary>
    public class AppearanceAssetEditScope : IDisposable
    {
        private readonly Document document;
        private AppearanceAssetElement element;
        private Asset editable;

        public AppearanceAssetEditScope(Document document)
        {
            this.document = document ?? throw new Exceptions.ArgumentNullException(nameof(document));
        }

        public bool IsActive => editable != null;

        public Asset Start(ElementId assetElementId)
        {
            if (IsActive)
            {
                throw new Exceptions.InvalidOperationException("The edit scope is already active.");
            }
            element = document.GetElement(assetElementId) as AppearanceAssetElement;
            if (element == null)
            {
                throw new Exceptions.ArgumentException("The element " + assetElementId + " is not an appearance asset element.");
            }
            editable = element.GetRenderingAsset();
            return editable;
        }

        public void Commit(bool updateAll)
        {
            if (!IsActive)
            {
                throw new Exceptions.InvalidOperationException("The edit scope is not active.");
            }
            element.SetRenderingAsset(editable);
            editable = null;
        }

        public void Cancel()
        {
            editable = null;
        }

        public void Dispose()
        {
            Cancel();
        }
    }
}
