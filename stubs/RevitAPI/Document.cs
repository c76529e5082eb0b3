// Plain stand-in of the host CAD program's API, only the members the parts call:
// the document, an element store with ids (projects and family documents), loading families,
// SAT import and export, painting faces, posting failures.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.ApplicationServices;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// None of the changes here (adding, deleting, loading families, painting, importing) checks
    /// for an open transaction, whereas the host throws ModificationOutsideTransactionException for
    /// changes made outside one.
    /// </summary>
    public class Document
    {
        private readonly SortedDictionary<int, Element> live = new SortedDictionary<int, Element>();
        private readonly Dictionary<int, Element> known = new Dictionary<int, Element>();
        private int nextId = 1000;
        internal Transaction OpenTransaction;
        internal readonly Stack<TransactionGroup> OpenGroups = new Stack<TransactionGroup>();
        internal readonly Stack<SubTransaction> OpenSubTransactions = new Stack<SubTransaction>();
        internal readonly List<FailureMessage> PostedFailures = new List<FailureMessage>();

        internal Document(Application application, string title, string pathName, bool isFamilyDocument)
        {
            Application = application;
            Title = title;
            PathName = pathName ?? string.Empty;
            IsFamilyDocument = isFamilyDocument;
            Create = new Creation.Document(this);
            FamilyCreate = new Creation.FamilyItemFactory(this);
        }

        public Application Application { get; }
        public string Title { get; internal set; }
        public string PathName { get; internal set; }
        public bool IsFamilyDocument { get; }
        public bool IsModified { get; internal set; }
        public bool IsModifiable => OpenTransaction != null;
        public Settings Settings { get; } = new Settings();
        public Creation.Document Create { get; }
        public Creation.FamilyItemFactory FamilyCreate { get; }

        public Family OwnerFamily => IsFamilyDocument ? LiveElements().OfType<Family>().FirstOrDefault(f => f.IsOwnerFamily) : null;
        public FamilyManager FamilyManager => IsFamilyDocument ? new FamilyManager(this) : null;
        public SiteLocation SiteLocation => LiveElements().OfType<SiteLocation>().FirstOrDefault();
        /// <summary>
        /// The active view here is the first non-template view in id order, not the view open in
        /// the user interface as in the host.
        /// </summary>
        public View ActiveView => LiveElements().OfType<View>().FirstOrDefault(v => !v.IsTemplate);

        internal FamilyContent FamilyData => OwnerFamily?.Content;

        public Element GetElement(ElementId id)
        {
            Element element;
            return id != null && live.TryGetValue(id.IntegerValue, out element) ? element : null;
        }

        public ICollection<ElementId> Delete(ElementId elementId)
        {
            Element element = GetElement(elementId);
            if (element == null)
            {
                throw new Exceptions.ArgumentException("The element " + elementId + " is not in the document.");
            }
            List<ElementId> deleted = new List<ElementId>();
            Remove(element, deleted);
            MarkModified();
            return deleted;
        }

        public ICollection<ElementId> Delete(ICollection<ElementId> elementIds)
        {
            List<ElementId> deleted = new List<ElementId>();
            foreach (ElementId id in elementIds.ToList())
            {
                Element element = GetElement(id);
                if (element != null)
                {
                    Remove(element, deleted);
                }
            }
            MarkModified();
            return deleted;
        }

        /// <summary>Removes an element and those that depend on it (types of a family, instances of a type).</summary>
        private void Remove(Element element, List<ElementId> deleted)
        {
            live.Remove(element.Id.IntegerValue);
            deleted.Add(element.Id);
            // Only a deleted family's types and a deleted type's instances go with it in this
            // stub; the host also deletes other dependent elements, such as instances hosted by
            // the deleted element.
            IEnumerable<Element> dependents = Enumerable.Empty<Element>();
            if (element is Family)
            {
                dependents = LiveElements().OfType<FamilySymbol>().Where(s => s.FamilyId == element.Id);
            }
            else if (element is FamilySymbol)
            {
                dependents = LiveElements().OfType<FamilyInstance>().Where(i => i.SymbolId == element.Id);
            }
            foreach (Element dependent in dependents.ToList())
            {
                Remove(dependent, deleted);
            }
        }

        public bool Close() => Close(true);

        public bool Close(bool saveModified)
        {
            if (OpenTransaction != null || OpenGroups.Count > 0)
            {
                throw new Exceptions.InvalidOperationException("The document has an open transaction.");
            }
            // Nothing is written to disk here, whatever saveModified says, while the host saves a
            // modified document when it is true.
            Application?.Forget(this);
            return true;
        }

        public Document EditFamily(Family loadedFamily)
        {
            // An open transaction in this document is not checked here, while the host throws
            // InvalidOperationException when EditFamily is called on a modifiable document.
            if (loadedFamily == null || loadedFamily.Document != this || loadedFamily.Definition == null)
            {
                throw new Exceptions.ArgumentException("The family is not a loaded family of this document.");
            }
            Document familyDocument = loadedFamily.Definition.Copy(loadedFamily.Name);
            familyDocument.OwnerFamily.Name = loadedFamily.Name;
            Application?.Remember(familyDocument);
            return familyDocument;
        }

        public Family LoadFamily(Document targetDocument) => LoadFamily(targetDocument, null);

        /// <summary>Loads this family document into another document (replacing a family of the same name).</summary>
        public Family LoadFamily(Document targetDocument, IFamilyLoadOptions familyLoadOptions)
        {
            if (!IsFamilyDocument)
            {
                throw new Exceptions.InvalidOperationException("Only a family document can be loaded into another document.");
            }
            if (targetDocument == null || targetDocument == this)
            {
                throw new Exceptions.ArgumentException("The target document is invalid.");
            }
            if (targetDocument.OpenTransaction != null)
            {
                throw new Exceptions.InvalidOperationException("The target document has an open transaction.");
            }
            Family family;
            targetDocument.Receive(this, familyLoadOptions, true, out family);
            return family;
        }

        public bool LoadFamily(string filename) => LoadFamily(filename, null, out _);
        public bool LoadFamily(string filename, out Family family) => LoadFamily(filename, null, out family);

        /// <summary>Loads a family file; false when a family of that name is already loaded and is not to be replaced.</summary>
        public bool LoadFamily(string filename, IFamilyLoadOptions familyLoadOptions, out Family family)
        {
            if (!File.Exists(filename))
            {
                throw new Exceptions.FileNotFoundException("The family file " + filename + " does not exist.");
            }
            Document familyDocument = DocumentFile.Read(Application, filename);
            if (!familyDocument.IsFamilyDocument)
            {
                throw new Exceptions.ArgumentException("The file " + filename + " is not a family file.");
            }
            return Receive(familyDocument, familyLoadOptions, false, out family);
        }

        /// <summary>Adds (or replaces) the family of a family document in this document.</summary>
        private bool Receive(Document familyDocument, IFamilyLoadOptions options, bool reloadWithoutOptions, out Family loaded)
        {
            Family owner = familyDocument.OwnerFamily;
            string name = owner.Name;
            Family family = LiveElements().OfType<Family>().FirstOrDefault(f => f.Name == name);
            loaded = family;
            bool overwriteValues = true;
            if (family != null)
            {
                bool inUse = LiveElements().OfType<FamilyInstance>().Any(i => i.Symbol?.FamilyId == family.Id);
                bool reload = options != null ? options.OnFamilyFound(inUse, out overwriteValues) : reloadWithoutOptions;
                if (!reload)
                {
                    loaded = reloadWithoutOptions ? family : null;
                    return false;
                }
            }
            else
            {
                family = new Family(this);
                Add(family);
                family.Name = name;
                loaded = family;
            }
            family.FamilyCategory = owner.FamilyCategory;
            family.Definition = familyDocument.Copy(name);
            family.MaterialMap = ReceiveMaterials(familyDocument);
            FamilyContent content = family.Definition.FamilyData;
            List<string> typeNames = content.Types.Select(t => t.Name).ToList();
            if (typeNames.Count == 0)
            {
                typeNames.Add(name);
            }
            List<FamilySymbol> symbols = LiveElements().OfType<FamilySymbol>().Where(s => s.FamilyId == family.Id).ToList();
            foreach (string typeName in typeNames)
            {
                FamilySymbol symbol = symbols.FirstOrDefault(s => s.TypeKey == typeName);
                bool isNew = symbol == null;
                if (isNew)
                {
                    symbol = new FamilySymbol(this) { FamilyId = family.Id, TypeKey = typeName };
                    Add(symbol);
                    symbol.Name = typeName;
                }
                FamilyType type = content.FindType(typeName);
                if (type != null && (isNew || overwriteValues))
                {
                    foreach (FamilyParameter parameter in content.Parameters.Where(p => !p.IsInstance))
                    {
                        object value;
                        if (type.Values.TryGetValue(parameter.Definition.Name, out value))
                        {
                            symbol.Values[parameter.Definition.Name] = value;
                        }
                    }
                }
            }
            MarkModified();
            return true;
        }

        /// <summary>Copies the family document's materials (and their appearance assets) that this document lacks, by name.</summary>
        private Dictionary<int, ElementId> ReceiveMaterials(Document source)
        {
            Dictionary<int, ElementId> map = new Dictionary<int, ElementId>();
            foreach (Material material in source.LiveElements().OfType<Material>())
            {
                Material here = LiveElements().OfType<Material>().FirstOrDefault(m => m.Name == material.Name);
                if (here == null)
                {
                    here = (Material)material.CloneFor(this);
                    here.AppearanceAssetId = ElementId.InvalidElementId;
                    AppearanceAssetElement asset = source.GetElement(material.AppearanceAssetId) as AppearanceAssetElement;
                    if (asset != null)
                    {
                        AppearanceAssetElement assetHere = AppearanceAssetElement.GetAppearanceAssetElementByName(this, asset.Name);
                        if (assetHere == null)
                        {
                            assetHere = (AppearanceAssetElement)asset.CloneFor(this);
                            Add(assetHere);
                        }
                        here.AppearanceAssetId = assetHere.Id;
                    }
                    Add(here);
                }
                map[material.Id.IntegerValue] = here.Id;
            }
            return map;
        }

        /// <summary>Imports a SAT polygon list as one import instance; InvalidElementId when the file holds no face.</summary>
        public ElementId Import(string file, SATImportOptions options, View pDBView)
        {
            if (!File.Exists(file))
            {
                throw new Exceptions.FileNotFoundException("The file " + file + " does not exist.");
            }
            // The import options are not used here, whereas the host's SAT import applies them,
            // for units, placement and the like.
            List<Face> faces = SatFile.Read(file);
            if (faces.Count == 0)
            {
                return ElementId.InvalidElementId;
            }
            ImportInstance instance = new ImportInstance(this, new Solid(faces)) { Name = Path.GetFileName(file) };
            return Add(instance);
        }

        /// <summary>Writes what the given views show (faces of instances and shapes) as a SAT polygon list.</summary>
        public bool Export(string folder, string name, ICollection<ElementId> views, SATExportOptions options)
        {
            List<View> shownViews = views.Select(GetElement).OfType<View>().ToList();
            if (shownViews.Count == 0)
            {
                throw new Exceptions.ArgumentException("No view of this document is given.");
            }
            List<Solid> solids = new List<Solid>();
            foreach (View view in shownViews)
            {
                solids.AddRange(Geometry.DocumentSolids(this, FamilyData?.Current, 0, view.Shows));
            }
            string fileName = Path.GetExtension(name).Equals(".sat", StringComparison.OrdinalIgnoreCase) ? name : name + ".sat";
            Directory.CreateDirectory(folder);
            // The output is this stub's polygon list, not an ACIS SAT body as the host writes, and
            // the export options are not used.
            SatFile.Write(Path.Combine(folder, fileName), solids.SelectMany(s => s.FaceList), Title + ", " + string.Join(", ", shownViews.Select(v => v.Name)));
            return true;
        }

        public void Paint(ElementId elementId, Face face, ElementId materialId)
        {
            Element element = PaintTarget(elementId, face);
            if (!(GetElement(materialId) is Material))
            {
                throw new Exceptions.ArgumentException("The material " + materialId + " is not a material of this document.");
            }
            element.Paint[face.Index] = materialId;
            MarkModified();
        }

        public void RemovePaint(ElementId elementId, Face face)
        {
            Element element = PaintTarget(elementId, face);
            if (!element.Paint.Remove(face.Index))
            {
                throw new Exceptions.ArgumentException("The face is not painted.");
            }
            MarkModified();
        }

        public bool IsPainted(ElementId elementId, Face face) => PaintTarget(elementId, face).Paint.ContainsKey(face.Index);

        private Element PaintTarget(ElementId elementId, Face face)
        {
            Element element = GetElement(elementId);
            if (element == null || face == null || face.Index < 0 || face.Index >= element.FaceCount)
            {
                throw new Exceptions.ArgumentException("The face is not a face of element " + elementId + ".");
            }
            return element;
        }

        public FailureMessageKey PostFailure(FailureMessage failure)
        {
            if (OpenTransaction == null)
            {
                throw new Exceptions.InvalidOperationException("Failures can only be posted in an open transaction.");
            }
            PostedFailures.Add(failure.Copy());
            return new FailureMessageKey(PostedFailures.Count);
        }

        // ---- element store ----

        internal ElementId Add(Element element)
        {
            element.Document = this;
            element.Id = new ElementId(nextId++);
            known[element.Id.IntegerValue] = element;
            live[element.Id.IntegerValue] = element;
            MarkModified();
            return element.Id;
        }

        internal bool IsLive(Element element)
        {
            Element found;
            return live.TryGetValue(element.Id.IntegerValue, out found) && found == element;
        }

        internal List<Element> LiveElements() => live.Values.ToList();

        internal void MarkModified()
        {
            IsModified = true;
            Changes++;
        }

        /// <summary>Counts the changes made, so a collector can tell the document changed under it.</summary>
        internal int Changes;

        /// <summary>A copy of every element's state, taken when a transaction starts.</summary>
        internal Dictionary<int, Element> TakeSnapshot()
        {
            return live.ToDictionary(p => p.Key, p => p.Value.CloneFor(this));
        }

        /// <summary>Puts the elements back as they were: removes new ones, restores deleted and changed ones in place.</summary>
        internal void Restore(Dictionary<int, Element> snapshot)
        {
            foreach (int id in live.Keys.ToList())
            {
                if (!snapshot.ContainsKey(id))
                {
                    live.Remove(id);
                }
            }
            foreach (KeyValuePair<int, Element> saved in snapshot)
            {
                Element element = known[saved.Key];
                for (Type type = element.GetType(); type != null && type != typeof(object); type = type.BaseType)
                {
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        field.SetValue(element, field.GetValue(saved.Value));
                    }
                }
                live[saved.Key] = element;
            }
        }

        /// <summary>A separate document holding copies of this one's elements (a loaded family's definition).</summary>
        internal Document Copy(string title)
        {
            Document copy = new Document(Application, title, string.Empty, IsFamilyDocument);
            copy.nextId = nextId;
            foreach (Element element in live.Values)
            {
                Element clone = element.CloneFor(copy);
                copy.known[element.Id.IntegerValue] = clone;
                copy.live[element.Id.IntegerValue] = clone;
            }
            return copy;
        }
    }

    public class SATImportOptions
    {
    }

    public class SATExportOptions
    {
    }

    /// <summary>The SAT polygon list: one planar face a line, its vertices as x y z, in feet.</summary>
    internal static class SatFile
    {
        /// <summary>
        /// Each line must hold a whole number of x y z triples, at least three, so an ACIS SAT file
        /// as the host reads and writes it is rejected at its first non-numeric token.
        /// </summary>
        internal static List<Face> Read(string path)
        {
            List<Face> faces = new List<Face>();
            int lineNumber = 0;
            foreach (string raw in File.ReadAllLines(path))
            {
                lineNumber++;
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                {
                    continue;
                }
                string[] tokens = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                double[] numbers = new double[tokens.Length];
                for (int i = 0; i < tokens.Length; i++)
                {
                    if (!double.TryParse(tokens[i], NumberStyles.Float, CultureInfo.InvariantCulture, out numbers[i]))
                    {
                        throw new Exceptions.ArgumentException(path + ", line " + lineNumber + ": not a number: " + tokens[i]);
                    }
                }
                if (numbers.Length % 3 != 0 || numbers.Length < 9)
                {
                    throw new Exceptions.ArgumentException(path + ", line " + lineNumber + ": a face needs at least three points of three numbers.");
                }
                List<XYZ> points = new List<XYZ>();
                for (int i = 0; i < numbers.Length; i += 3)
                {
                    points.Add(new XYZ(numbers[i], numbers[i + 1], numbers[i + 2]));
                }
                faces.Add(new Face(new List<List<XYZ>> { points }, ElementId.InvalidElementId));
            }
            return faces;
        }

        internal static void Write(string path, IEnumerable<Face> faces, string source)
        {
            using (StreamWriter writer = new StreamWriter(path))
            {
                writer.WriteLine("# SAT polygon list: " + source);
                foreach (List<XYZ> facet in faces.SelectMany(f => f.Facets))
                {
                    writer.WriteLine(string.Join("  ", facet.Select(p => string.Format(CultureInfo.InvariantCulture, "{0:R} {1:R} {2:R}", Round(p.X), Round(p.Y), Round(p.Z)))));
                }
            }
        }

        private static double Round(double value)
        {
            double rounded = Math.Round(value, 10);
            return rounded == 0 ? 0 : rounded;
        }
    }
}
