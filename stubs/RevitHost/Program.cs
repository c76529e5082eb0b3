// Host example for the host CAD program's API stand-in: does the host's part for an add-in.
// RevitHost.exe <add-in dll> [<project file>] [<command class> ...]
// Loads the add-in, calls OnStartup, opens the project (or makes one from default.rte beside this
// program), runs the named commands on it, prints what the document holds, calls OnShutdown.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitHost
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("usage: RevitHost.exe <add-in dll> [<project file>] [<command class> ...]");
                return 2;
            }
            string addInPath = Path.GetFullPath(args[0]);
            bool hasProject = args.Length > 1 && new[] { ".rvt", ".rte" }.Contains(Path.GetExtension(args[1]).ToLowerInvariant());
            string projectPath = hasProject ? Path.GetFullPath(args[1]) : null;
            string[] commands = args.Skip(hasProject ? 2 : 1).ToArray();

            // The add-in is loaded from its own bin folder, and so are the assemblies it uses.
            string addInFolder = Path.GetDirectoryName(addInPath);
            AppDomain.CurrentDomain.AssemblyResolve += (sender, e) =>
            {
                string candidate = Path.Combine(addInFolder, new AssemblyName(e.Name).Name + ".dll");
                return File.Exists(candidate) ? Assembly.LoadFrom(candidate) : null;
            };
            Assembly addIn = Assembly.LoadFrom(addInPath);
            Type[] types;
            try
            {
                types = addIn.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                types = e.Types.Where(t => t != null).ToArray();
            }
            Console.WriteLine("Add-in: " + addIn.GetName().Name + " (" + addInPath + ")");

            Application application = new Application();
            UIControlledApplication controlled = new UIControlledApplication(application);
            // Every concrete IExternalApplication type in the dll is started here, whereas Revit
            // starts only the classes named in .addin manifest files.
            List<IExternalApplication> externals = types.Where(t => typeof(IExternalApplication).IsAssignableFrom(t) && !t.IsAbstract)
                .Select(t => (IExternalApplication)Activator.CreateInstance(t, true)).ToList();
            foreach (IExternalApplication external in externals)
            {
                Result started = Call(() => external.OnStartup(controlled));
                Console.WriteLine("OnStartup " + external.GetType().FullName + ": " + started);
                controlled.Made.ForEach(line => Console.WriteLine("  made " + line));
                if (started != Result.Succeeded && Type.GetType("Mono.Runtime") != null)
                {
                    Console.WriteLine("  note: under Mono the ribbon's WPF images do not load, so OnStartup fails at the panel; the commands still run.");
                }
            }

            Document document = projectPath != null
                ? application.OpenDocumentFile(projectPath)
                : application.NewProjectDocument(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "default.rte"));
            Console.WriteLine("Project: " + document.Title + (projectPath != null ? " (" + projectPath + ")" : " (new, from default.rte)"));
            UIApplication uiApplication = new UIApplication(application, document);

            int failures = 0;
            foreach (string name in commands)
            {
                Type type = types.FirstOrDefault(t => t.FullName == name) ?? types.FirstOrDefault(t => t.Name == name);
                // No availability class is consulted here, so any named command runs, whereas
                // Revit calls IsCommandAvailable to decide whether a command's button can be used.
                if (type == null || !typeof(IExternalCommand).IsAssignableFrom(type))
                {
                    Console.WriteLine("Command " + name + ": no such command class in the add-in");
                    failures++;
                    continue;
                }
                string message = string.Empty;
                IExternalCommand command = (IExternalCommand)Activator.CreateInstance(type, true);
                // The element set passed in is always empty, and the message is only printed,
                // whereas Revit shows the message to the user when a command returns Failed and
                // highlights the elements it put in the set.
                Result result = Call(() => command.Execute(new ExternalCommandData(uiApplication), ref message, new ElementSet()));
                Console.WriteLine("Command " + type.FullName + ": " + result + (string.IsNullOrEmpty(message) ? string.Empty : " - " + message));
                failures += result == Result.Failed ? 1 : 0;
            }

            PrintDocument(document);
            if (projectPath != null && document.IsModified)
            {
                Console.WriteLine("The project changed; it is not written back (the stand-in's project files hold only levels and views).");
            }
            foreach (IExternalApplication external in externals)
            {
                Console.WriteLine("OnShutdown " + external.GetType().FullName + ": " + Call(() => external.OnShutdown(controlled)));
            }
            return failures == 0 ? 0 : 1;
        }

        private delegate Result Step();

        private static Result Call(Step step)
        {
            try
            {
                return step();
            }
            catch (Exception e)
            {
                Console.WriteLine("  threw " + e);
                return Result.Failed;
            }
        }

        private static void PrintDocument(Document document)
        {
            Console.WriteLine("Document " + document.Title + ":");
            foreach (Level level in Collect<Level>(document).OrderBy(l => l.Elevation))
            {
                Console.WriteLine("  level " + level.Name + " at " + Number(level.Elevation));
            }
            foreach (View3D view in Collect<View3D>(document))
            {
                Console.WriteLine("  3D view " + view.Name);
            }
            SiteLocation site = document.SiteLocation;
            if (site != null)
            {
                Console.WriteLine("  site latitude " + Number(site.Latitude * 180 / Math.PI) + " longitude " + Number(site.Longitude * 180 / Math.PI) + " time zone " + Number(site.TimeZone));
            }
            SunAndShadowSettings sun = Collect<SunAndShadowSettings>(document).FirstOrDefault();
            if (sun != null)
            {
                Console.WriteLine("  sun " + sun.SunAndShadowType + " " + sun.StartDateAndTime.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
            }
            foreach (Material material in Collect<Material>(document))
            {
                Element asset = document.GetElement(material.AppearanceAssetId);
                Console.WriteLine("  material " + material.Name + ": " + material.Color + ", transparency " + material.Transparency + (asset != null ? ", appearance " + asset.Name : string.Empty));
            }
            foreach (Family family in Collect<Family>(document))
            {
                Console.WriteLine("  family " + family.Name + " [" + family.FamilyCategory?.Name + "]");
                foreach (ElementId id in family.GetFamilySymbolIds())
                {
                    FamilySymbol symbol = (FamilySymbol)document.GetElement(id);
                    IEnumerable<string> values = symbol.ParametersMap.Cast<Parameter>()
                        .Select(p => p.Definition.Name + "=" + (p.StorageType == StorageType.String ? p.AsString() : p.AsValueString()));
                    Console.WriteLine("    type " + symbol.Name + " " + string.Join(", ", values));
                }
            }
            foreach (FamilyInstance instance in Collect<FamilyInstance>(document))
            {
                Transform transform = instance.GetTransform();
                Console.WriteLine("  instance of " + instance.Symbol.FamilyName + " : " + instance.Symbol.Name + " at " + transform.Origin
                    + " x " + transform.BasisX + " y " + transform.BasisY + " z " + transform.BasisZ + ", " + FaceCount(instance) + " faces"
                    + (instance.LevelId != ElementId.InvalidElementId ? ", level " + document.GetElement(instance.LevelId).Name : string.Empty)
                    + LevelList(document, instance));
            }
            foreach (Element shape in Collect<DirectShape>(document).Concat<Element>(Collect<GenericForm>(document)).Concat(Collect<ImportInstance>(document)))
            {
                Console.WriteLine("  " + shape.GetType().Name + " " + shape.Name + " [" + shape.Category?.Name + "], " + FaceCount(shape) + " faces");
            }
        }

        private static string LevelList(Document document, FamilyInstance instance)
        {
            ICollection<ElementId> levels = MassInstanceUtils.GetMassLevelIds(document, instance.Id);
            return levels.Count == 0 ? string.Empty : ", mass levels " + string.Join(", ", levels.Select(id => document.GetElement(id).Name));
        }

        private static int FaceCount(Element element)
        {
            GeometryElement geometry = element.get_Geometry(new Options());
            if (geometry == null)
            {
                return 0;
            }
            return geometry.SelectMany(o => o is GeometryInstance instance ? instance.GetInstanceGeometry() : (IEnumerable<GeometryObject>)new[] { o })
                .OfType<Solid>().Sum(s => s.Faces.Size);
        }

        private static IEnumerable<T> Collect<T>(Document document) where T : Element
        {
            return new FilteredElementCollector(document).OfClass(typeof(T)).Cast<T>();
        }

        private static string Number(double value) => value.ToString("0.####", CultureInfo.InvariantCulture);
    }
}
