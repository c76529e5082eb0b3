/*
 * Helpers shared by the Revit tests: they locate files next to the test assembly and the example
 * model further up the tree. They also create project documents from a template, make unique
 * temporary folders, collect elements of one class from a document, and capture console output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Application = Autodesk.Revit.ApplicationServices.Application;

namespace FormItConversion.Tests
{
    /// <summary>
    /// Where the tests find the shipped files, and small helpers to write and read documents.
    /// </summary>
    internal static class TestFiles
    {
        /// <summary>
        /// Folder of the test assembly; the other paths here are built from it, so the shipped
        /// files must sit beside or above the build output.
        /// </summary>
        internal static string Bin => Path.GetDirectoryName(typeof(TestFiles).Assembly.Location);

        /// <summary>The README's example model: box, loose face and edge, levels, material, sun, groups.</summary>
        internal static string ExampleModel => Path.GetFullPath(Path.Combine(Bin, "..", "..", "..", "..", "stubs", "WSMDotNetWrapper", "example.axm"));

        internal static Document NewProject(Application app)
        {
            // The project template is read from the add-in template folder copied next to the test
            // assembly.
            return app.NewProjectDocument(Path.Combine(Bin, "RFAToAXMAddonTemplate", "default.rte"));
        }

        internal static string NewFolder()
        {
            // The "N" format gives 32 hex digits with no hyphens, so each call gets a fresh folder
            // name.
            string folder = Path.Combine(Path.GetTempPath(), "formit-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        internal static List<T> All<T>(Document doc) where T : Element
        {
            // OfClass narrows the collector to elements of class T before the cast, so Cast<T>
            // only sees matching elements.
            return new FilteredElementCollector(doc).OfClass(typeof(T)).Cast<T>().ToList();
        }

        internal static string CaptureConsole(Action action)
        {
            TextWriter console = Console.Out;
            StringWriter captured = new StringWriter();
            Console.SetOut(captured);
            try
            {
                action();
            }
            finally
            {
                // Runs even if the action throws, so the real console is restored either way.
                Console.SetOut(console);
            }
            return captured.ToString();
        }
    }
}
