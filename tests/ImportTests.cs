/*
 * Tests that the example model imports into a new project through both entry points, Importer and
 * AXMImporter. The checks cover the resulting levels, site latitude, families, instances and
 * materials. They also cover a model that fails to load, an unknown-category group, refusal of a
 * newer file version and family reload from a folder. Each import writes its log into a fresh temp
 * folder, and the writer is disposed once importAXM returns.
 */
using System.IO;
using System.Linq;
using AXMImporter;
using Autodesk.Revit.DB;
using Xunit;
using Application = Autodesk.Revit.ApplicationServices.Application;

namespace FormItConversion.Tests
{
    public class ImportTests
    {
        private static AXMImportResult Import(Application app, Document doc, string model)
        {
            using (StreamWriter log = new StreamWriter(Path.Combine(TestFiles.NewFolder(), "import.log")))
            {
                return new Importer(model, log).importAXM(app, doc);
            }
        }

        private static AXMImportResult ImportThroughSecondEntry(Application app, Document doc, string model)
        {
            using (StreamWriter log = new StreamWriter(Path.Combine(TestFiles.NewFolder(), "import.log")))
            {
                // This entry takes a third argument, passed here as null.
                return new AXMImporter.AXMImporter(model, log).importAXM(app, doc, null);
            }
        }

        [Fact]
        public void ImporterBuildsLevelsSiteFamiliesInstancesAndMaterials()
        {
            Application app = new Application();
            Document doc = TestFiles.NewProject(app);

            Assert.Equal(AXMImportResult.Success, Import(app, doc, TestFiles.ExampleModel));

            // The model yields exactly two levels, at elevations 0 and 10.
            Assert.Equal(new[] { 0.0, 10.0 }, TestFiles.All<Level>(doc).Select(l => l.Elevation).OrderBy(e => e));
            // Latitude is read in radians; multiplying by 180/π converts it to degrees, which are
            // compared to 6 decimal places.
            Assert.Equal(47.6, doc.SiteLocation.Latitude * 180 / System.Math.PI, 6);
            var families = TestFiles.All<Family>(doc).Select(f => f.Name).ToList();
            Assert.Contains("Box", families);
            Assert.Contains("Desk", families);
            // The chair instances are found by the family name the import builds for that group.
            var chairs = TestFiles.All<FamilyInstance>(doc).Where(i => i.Symbol.Family.Name == "FormIt_FormIt_Group_Chair").ToList();
            // Both placements of the chair group come through, at X 0 and X 4.
            Assert.Equal(new[] { 0.0, 4.0 }, chairs.Select(i => i.GetTransform().Origin.X).OrderBy(x => x));
            // The family reference parameter holds the file name the model gives for the chair
            // family.
            Assert.Equal("Chair.rfa", chairs[0].Symbol.ParametersMap["FormItFamilyReference"].AsString());
            Assert.Contains(TestFiles.All<Material>(doc), m => m.Name == "FormIt-Brick" && m.Color.Red == 180);
        }

        [Fact]
        public void SecondEntryImportsTheSameModel()
        {
            Application app = new Application();
            Document doc = TestFiles.NewProject(app);
            Assert.Equal(AXMImportResult.Success, ImportThroughSecondEntry(app, doc, TestFiles.ExampleModel));
            Assert.Contains(TestFiles.All<Level>(doc), l => l.Elevation == 10.0);
            // Names are made unique across the imports of the process: "Box", then "Box1"...
            var families = TestFiles.All<Family>(doc).Select(f => f.Name).ToList();
            Assert.Contains(families, f => f.StartsWith("Box"));
            Assert.Contains("Desk", families);
            // Contains("Chair") is used instead of an exact name because names may carry a counter
            // from earlier imports in the process.
            Assert.Equal(2, TestFiles.All<FamilyInstance>(doc).Count(i => i.Symbol.Family.Name.Contains("Chair")));
        }

        [Fact]
        public void SecondEntryReportsAModelThatFailsToLoad()
        {
            Application app = new Application();
            Document doc = TestFiles.NewProject(app);
            string broken = Path.Combine(TestFiles.NewFolder(), "broken.axm");
            // The face is pointed at vertex 99 in place of 8, and the load is expected to fail,
            // giving Failure.
            File.WriteAllText(broken, File.ReadAllText(TestFiles.ExampleModel).Replace("f 4 1 5 8", "f 4 1 5 99"));
            Assert.Equal(AXMImportResult.Failure, ImportThroughSecondEntry(app, doc, broken));
        }

        [Fact]
        public void GroupOfAnUnknownCategoryIsBuiltFromTheDefaultTemplateAfterAFurnitureGroup()
        {
            Application app = new Application();
            Document doc = TestFiles.NewProject(app);
            string model = Path.Combine(TestFiles.NewFolder(), "plain.axm");
            // Inserts a group "Plain" with one instance at X 20 ahead of the Desk group. It also
            // appends a history "Plain" whose category is Plumbing Fixtures and which holds one
            // triangular face.
            File.WriteAllText(model, File.ReadAllText(TestFiles.ExampleModel).Replace("group Desk", "group Plain\ninstance 20 0 0\n\ngroup Desk")
                + "\nhistory Plain\ncategory Plumbing Fixtures\nface Sign\nv 0 0 0\nv 1 0 0\nv 1 0 1\nf 1 2 3\n");
            Assert.Equal(AXMImportResult.Success, ImportThroughSecondEntry(app, doc, model));

            // The single instance at X 20 is the Plain group's instance.
            FamilyInstance plain = Assert.Single(TestFiles.All<FamilyInstance>(doc), i => i.GetTransform().Origin.X == 20);
            // Its family ends up in the Mass category, not in the model's Plumbing Fixtures.
            Assert.Equal((int)BuiltInCategory.OST_Mass, plain.Symbol.Family.FamilyCategory.Id.IntegerValue);
        }

        [Fact]
        public void NewerModelIsRefusedAndNothingImported()
        {
            Application app = new Application();
            Document doc = TestFiles.NewProject(app);
            string newer = Path.Combine(TestFiles.NewFolder(), "newer.axm");
            // The version line is raised from 10 1 to 11 2.
            File.WriteAllText(newer, File.ReadAllText(TestFiles.ExampleModel).Replace("version 10 1", "version 11 2"));

            Assert.Equal(AXMImportResult.FileIsNewer, Import(app, doc, newer));
            // A refused file leaves no families, no materials, and only the one level the new
            // project already has.
            Assert.Empty(TestFiles.All<Family>(doc));
            Assert.Empty(TestFiles.All<Material>(doc));
            Assert.Single(TestFiles.All<Level>(doc));
        }

        [Fact]
        public void ReloadSwitchesInstancesToTheFamilyFileAndListsMissingFiles()
        {
            Application app = new Application();
            Document doc = TestFiles.NewProject(app);
            Assert.Equal(AXMImportResult.Success, Import(app, doc, TestFiles.ExampleModel));
            string emptyFolder = TestFiles.NewFolder();

            FamilyReloader missing = new FamilyReloader();
            missing.Reload(doc, emptyFolder, false);
            string logPath;
            // With no family files found, the result is false and the log names the missing
            // Chair.rfa.
            Assert.False(missing.SaveAndGetResult(out logPath));
            Assert.Contains("Chair.rfa", File.ReadAllText(logPath));

            string folder = TestFiles.NewFolder();
            Directory.CreateDirectory(Path.Combine(folder, "seating"));
            // The family file sits in a subfolder, and the reload below still finds it.
            File.WriteAllText(Path.Combine(folder, "seating", "Chair.rfa"),
                "category Furniture\ntype Large\nbox 0 0 0 3 3 4\ntype Small\nbox 0 0 0 2 2 3\n");
            FamilyReloader reloader = new FamilyReloader();
            reloader.Reload(doc, folder, false);

            Assert.True(reloader.SaveAndGetResult(out logPath));
            var chairs = TestFiles.All<FamilyInstance>(doc).Where(i => i.Symbol.Family.Name == "Chair").ToList();
            Assert.Equal(2, chairs.Count);
            // After the reload both instances use the file's Chair family with type Small, and
            // they keep their X positions of 0 and 4.
            Assert.All(chairs, c => Assert.Equal("Small", c.Symbol.Name));
            Assert.Equal(new[] { 0.0, 4.0 }, chairs.Select(i => i.GetTransform().Origin.X).OrderBy(x => x));
        }
    }
}
