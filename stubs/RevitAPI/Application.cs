// Plain stand-in of the host CAD program's API, only the members the parts call:
// the application (open documents, new projects and family documents from templates, library
// paths, built-in appearance assets) and the reader of the stand-in's document files.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.ApplicationServices
{
    public class Application
    {
        private readonly List<Document> documents = new List<Document>();
        private Dictionary<string, string> libraryPaths = new Dictionary<string, string>();
        private int projectCount;
        private int familyCount;

        public Application()
        {
        }

        /// <summary>A new project from a template file (.rte): its levels and 3D views.</summary>
        public Document NewProjectDocument(string templateFileName)
        {
            // Unlike Revit, which needs a real template, this stub reads the template as a
            // plain-text statement file through DocumentFile.Read and titles the result ProjectN,
            // using a counter kept on this Application.
            Document document = DocumentFile.Read(this, templateFileName, "Project" + ++projectCount, false);
            Remember(document);
            return document;
        }

        /// <summary>A new family document from a family template file (.rft), named "FamilyN".</summary>
        public Document NewFamilyDocument(string templateFileName)
        {
            Document document = DocumentFile.Read(this, templateFileName, "Family" + ++familyCount, true);
            Remember(document);
            return document;
        }

        /// <summary>Opens a project (.rvt, .rte) or family (.rfa, .rft) file; an open file is not read twice.</summary>
        public Document OpenDocumentFile(string modelPath)
        {
            string fullPath = Path.GetFullPath(modelPath);
            Document open = documents.FirstOrDefault(d => string.Equals(d.PathName, fullPath, StringComparison.OrdinalIgnoreCase));
            if (open != null)
            {
                return open;
            }
            Document document = DocumentFile.Read(this, fullPath);
            Remember(document);
            return document;
        }

        /// <summary>
        /// The stub starts with no library paths and keeps them only in memory on this object,
        /// handing out copies. Revit takes its library paths from its configured options.
        /// </summary>
        public IDictionary<string, string> GetLibraryPaths() => new Dictionary<string, string>(libraryPaths);

        public void SetLibraryPaths(IDictionary<string, string> paths)
        {
            libraryPaths = new Dictionary<string, string>(paths);
        }

        public IList<DB.Visual.Asset> GetAssets(DB.Visual.AssetType assetType) => DB.Visual.Asset.Library(assetType);

        internal void Remember(Document document)
        {
            if (!documents.Contains(document))
            {
                documents.Add(document);
            }
        }

        internal void Forget(Document document) => documents.Remove(document);
    }
}

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Reads the stand-in's document files: plain text, one statement a line (category, family,
    /// parameter, type, value, box, level, view3d); see the README.
    /// </summary>
    internal static class DocumentFile
    {
        /// <summary>
        /// Here the extension alone decides the kind of document, and the content is read as
        /// plain-text statements. A file in Revit's own binary format is not understood.
        /// </summary>
        internal static Document Read(ApplicationServices.Application application, string path)
        {
            string extension = Path.GetExtension(path).ToLowerInvariant();
            bool family = extension == ".rfa" || extension == ".rft";
            if (!family && extension != ".rvt" && extension != ".rte")
            {
                throw new Exceptions.ArgumentException("Not a project or family file: " + path);
            }
            Document document = Read(application, path, Path.GetFileNameWithoutExtension(path), family);
            document.PathName = Path.GetFullPath(path);
            return document;
        }

        internal static Document Read(ApplicationServices.Application application, string path, string title, bool family)
        {
            if (!File.Exists(path))
            {
                throw new Exceptions.FileNotFoundException("The file " + path + " does not exist.");
            }
            Document document = new Document(application, title, null, family);
            Family owner = null;
            if (family)
            {
                owner = new Family(document) { Content = new FamilyContent(), FamilyCategory = Category.Get(BuiltInCategory.OST_GenericModel) };
                document.Add(owner);
                owner.Name = title;
            }
            document.Add(new ViewFamilyType(document, ViewFamily.ThreeDimensional) { Name = "3D View" });
            if (!family)
            {
                document.Add(new SiteLocation(document));
            }
            document.Add(new SunAndShadowSettings(document));
            bool isTemplate = Path.GetExtension(path).Equals(".rft", StringComparison.OrdinalIgnoreCase);
            FamilyType type = null;
            int lineNumber = 0;
            foreach (string raw in File.ReadAllLines(path))
            {
                lineNumber++;
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                {
                    continue;
                }
                int space = line.IndexOf(' ');
                string keyword = space < 0 ? line : line.Substring(0, space);
                string rest = space < 0 ? string.Empty : line.Substring(space + 1).Trim();
                string where = path + ", line " + lineNumber + ": ";
                switch (keyword)
                {
                    case "level":
                        string[] level = SplitLast(rest, where);
                        Level created = new Level(document) { Elevation = Number(level[1], where) };
                        created.Name = level[0];
                        document.Add(created);
                        break;
                    case "view3d":
                        View3D view = new View3D(document);
                        view.Name = Required(rest, where);
                        document.Add(view);
                        break;
                    case "category":
                        RequireFamily(owner, keyword, where);
                        owner.FamilyCategory = Category.ByName(rest) ?? throw new Exceptions.ArgumentException(where + "unknown category " + rest);
                        break;
                    case "family":
                        RequireFamily(owner, keyword, where);
                        if (!isTemplate)
                        {
                            owner.Name = Required(rest, where);
                        }
                        break;
                    case "parameter":
                        RequireFamily(owner, keyword, where);
                        bool instance = rest.EndsWith(" instance", StringComparison.Ordinal);
                        string parameterName = Required(instance ? rest.Substring(0, rest.Length - " instance".Length).Trim() : rest, where);
                        if (owner.Content.Parameters.All(p => p.Definition.Name != parameterName))
                        {
                            // Every parameter read here is a number in the Data group, made an
                            // instance parameter only by a trailing "instance" word. Revit reads
                            // each parameter's real type and group from the family file.
                            owner.Content.Parameters.Add(new FamilyParameter(owner.Content.NextParameterId++, parameterName, BuiltInParameterGroup.PG_DATA, ParameterType.Number, instance));
                        }
                        break;
                    case "type":
                        RequireFamily(owner, keyword, where);
                        type = new FamilyType(Required(rest, where));
                        owner.Content.Types.Add(type);
                        owner.Content.CurrentIndex = 0;
                        break;
                    case "value":
                        RequireFamily(owner, keyword, where);
                        if (type == null)
                        {
                            throw new Exceptions.ArgumentException(where + "a value needs a type line before it");
                        }
                        SetValue(owner.Content, type, rest, where);
                        break;
                    case "box":
                        RequireFamily(owner, keyword, where);
                        double[] numbers = rest.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries).Select(t => Number(t, where)).ToArray();
                        if (numbers.Length != 6)
                        {
                            throw new Exceptions.ArgumentException(where + "a box needs six numbers");
                        }
                        XYZ[] box =
                        {
                            new XYZ(Math.Min(numbers[0], numbers[3]), Math.Min(numbers[1], numbers[4]), Math.Min(numbers[2], numbers[5])),
                            new XYZ(Math.Max(numbers[0], numbers[3]), Math.Max(numbers[1], numbers[4]), Math.Max(numbers[2], numbers[5]))
                        };
                        (type != null ? type.Boxes : owner.Content.Boxes).Add(box);
                        break;
                    default:
                        throw new Exceptions.ArgumentException(where + "unknown statement " + keyword);
                }
            }
            if (family && !document.LiveElements().OfType<Level>().Any())
            {
                Level reference = new Level(document);
                reference.Name = "Ref. Level";
                document.Add(reference);
            }
            if (family && !document.LiveElements().OfType<View3D>().Any())
            {
                View3D view = new View3D(document);
                view.Name = "{3D}";
                document.Add(view);
            }
            document.IsModified = false;
            return document;
        }

        /// <summary>"value NAME VALUE": the longest declared parameter name that starts the text, else the text up to its last word.</summary>
        private static void SetValue(FamilyContent content, FamilyType type, string rest, string where)
        {
            FamilyParameter parameter = content.Parameters
                .Where(p => rest.StartsWith(p.Definition.Name + " ", StringComparison.Ordinal))
                .OrderByDescending(p => p.Definition.Name.Length).FirstOrDefault();
            string text;
            if (parameter != null)
            {
                text = rest.Substring(parameter.Definition.Name.Length).Trim();
            }
            else
            {
                string[] parts = SplitLast(rest, where);
                text = parts[1];
                parameter = new FamilyParameter(content.NextParameterId++, parts[0], BuiltInParameterGroup.PG_DATA, ParameterType.Number, false);
                content.Parameters.Add(parameter);
            }
            double number;
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number) && parameter.Definition.ParameterType == ParameterType.Number)
            {
                type.Values[parameter.Definition.Name] = number;
                return;
            }
            if (parameter.Definition.ParameterType == ParameterType.Number)
            {
                // A parameter with a value that is not a number is a text parameter.
                FamilyParameter textParameter = new FamilyParameter(parameter.Id.IntegerValue, parameter.Definition.Name, parameter.Definition.ParameterGroup, ParameterType.Text, parameter.IsInstance);
                content.Parameters[content.Parameters.IndexOf(parameter)] = textParameter;
                foreach (FamilyType other in content.Types)
                {
                    object old;
                    if (other.Values.TryGetValue(textParameter.Definition.Name, out old))
                    {
                        other.Values[textParameter.Definition.Name] = Convert.ToString(old, CultureInfo.InvariantCulture);
                    }
                }
            }
            type.Values[parameter.Definition.Name] = text;
        }

        private static void RequireFamily(Family owner, string keyword, string where)
        {
            if (owner == null)
            {
                throw new Exceptions.ArgumentException(where + keyword + " belongs in a family file or family template");
            }
        }

        private static string Required(string text, string where)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                throw new Exceptions.ArgumentException(where + "a name is missing");
            }
            return text;
        }

        private static string[] SplitLast(string text, string where)
        {
            int space = text.LastIndexOf(' ');
            if (space <= 0)
            {
                throw new Exceptions.ArgumentException(where + "a name and a value are needed");
            }
            return new[] { text.Substring(0, space).Trim(), text.Substring(space + 1) };
        }

        private static double Number(string text, string where)
        {
            double value;
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            {
                throw new Exceptions.ArgumentException(where + "not a number: " + text);
            }
            return value;
        }
    }
}
