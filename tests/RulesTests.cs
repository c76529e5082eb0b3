/*
 * Unit tests for four rule pieces: the transform manager's benchmark lookup, process-wide unique
 * names, the shipped template and family lookups, and grouping of logged errors. The name
 * generator is a shared instance, so that test uses a fresh GUID as its project key to stay
 * isolated. The error test sets an environment variable and clears it in a finally block.
 */
using System;
using System.IO;
using AXMImporter;
using Autodesk.Revit.DB;
using WSMDotNetWrapper;
using Xunit;
using Application = Autodesk.Revit.ApplicationServices.Application;

namespace FormItConversion.Tests
{
    public class RulesTests
    {
        [Fact]
        public void TransformManagerFindsTheNamedTrivialBenchmarkOnly()
        {
            TransformManager manager = new TransformManager();
            string name = null;

            Assert.True(manager.Add("i1h7", 7, false));
            Assert.True(manager.Add("i2h7", 7, true));
            // Adding a key that already exists returns false, even with a different flag.
            Assert.False(manager.Add("i2h7", 7, false));
            // No family type names are set yet, so history 7 has no benchmark.
            Assert.False(manager.FindTrivialBenchmark(7, ref name));

            Assert.True(manager.SetFamilyTypeName("i1h7", "Scaled"));
            // Naming the entry added with false does not make it found; only the one added with
            // true counts.
            Assert.False(manager.FindTrivialBenchmark(7, ref name));
            Assert.True(manager.SetFamilyTypeName("i2h7", "Plain"));
            Assert.True(manager.FindTrivialBenchmark(7, ref name));
            Assert.Equal("Plain", name);
            // History 8 has no entries, so the lookup fails.
            Assert.False(manager.FindTrivialBenchmark(8, ref name));

            // Setting a name on an unknown key returns false.
            Assert.False(manager.SetFamilyTypeName("missing", "X"));
            Assert.True(manager.GetFamilyTypeName("i1h7", ref name));
            // The name set earlier on i1h7 is still there.
            Assert.Equal("Scaled", name);
        }

        [Fact]
        public void ObjectNamesAreUniquePerProject()
        {
            ObjectNameGenerator names = ObjectNameGenerator.Instance;
            string project = Guid.NewGuid().ToString();

            Assert.Equal("Wall", names.getUniqueName(project, "Wall", false));
            // The first request returns the bare name, and repeats append 1 and then 2.
            Assert.Equal("Wall1", names.getUniqueName(project, "Wall", false));
            Assert.Equal("Wall2", names.getUniqueName(project, "Wall", false));
            // With true, even the first request gets the suffix 1.
            Assert.Equal("Door1", names.getUniqueName(project, "Door", true));
            names.addSkipName(project, "Roof");
            // The skipped name counts as taken, so the first request for Roof gets Roof1.
            Assert.Equal("Roof1", names.getUniqueName(project, "Roof", false));
            // An empty name comes back empty, even with true.
            Assert.Equal("", names.getUniqueName(project, "", true));
            // Counters are kept per project, so another key starts again at the bare name.
            Assert.Equal("Wall", names.getUniqueName(project + "-other", "Wall", false));
        }

        [Fact]
        public void FamilyCategoryHelperFindsShippedTemplatesAndLibraryFamilies()
        {
            string path;
            // An empty category picks the metric mass template. The path is relative to
            // RevitHelper.RootPath and written with backslashes.
            Assert.True(FamilyCategoryHelper.GetTemplatePath("", UnitMeasure.Metric, out path));
            Assert.Equal("Resources\\2021\\Templates\\Metric\\MassTemplateMetric.rft", path);
            Assert.True(File.Exists(Path.Combine(RevitHelper.RootPath, path)));
            Assert.True(FamilyCategoryHelper.GetTemplatePath("Furniture Systems", UnitMeasure.UnitMeasureImperial, out path));
            Assert.True(File.Exists(Path.Combine(RevitHelper.RootPath, path)));
            // An unsupported category returns false and sets the path to null.
            Assert.False(FamilyCategoryHelper.GetTemplatePath("Doors", UnitMeasure.Metric, out path));
            Assert.Null(path);

            Assert.True(FamilyCategoryHelper.GetFamilyPath("Desk.rfa", UnitMeasure.UnitMeasureImperial, out path));
            Assert.True(File.Exists(Path.Combine(RevitHelper.RootPath, path)));
            // A lower-case name with metric units is not found.
            Assert.False(FamilyCategoryHelper.GetFamilyPath("desk.rfa", UnitMeasure.Metric, out path));

            Assert.True(FamilyCategoryHelper.IsCategorySupported(BuiltInCategory.OST_Furniture));
            Assert.False(FamilyCategoryHelper.IsCategorySupported(BuiltInCategory.OST_Doors));
            Assert.True(FamilyCategoryHelper.CanCategoryBeCreatedUsingForm("Mass"));
            Assert.False(FamilyCategoryHelper.CanCategoryBeCreatedUsingForm("Furniture"));
        }

        [Fact]
        public void ErrorsAreGroupedPerObjectWithEachDetailOnce()
        {
            Application app = new Application();
            Document doc = TestFiles.NewProject(app);
            ulong none = APIWSMConstants.APIINVALID_ID;
            Environment.SetEnvironmentVariable("FORMITCONVERTERDIAGNOSTICS", "1");
            try
            {
                ErrorUtils.initializeFailureDefinition();
                ErrorUtils.initializeErrorReporting();
                // These two calls carry the same ids with different text and are expected to give
                // a single detail line.
                ErrorUtils.logError(null, "bad loop", "Face skipped", 1, 2, 3, 5, none, 7, none);
                ErrorUtils.logError(null, "bad loop", "other text", 1, 2, 3, 5, none, 7, none);
                ErrorUtils.logError(null, "bad loop", "Face skipped", 1, 2, 3, 6, none, none, none);
                // Three "bad loop" calls and one "bad edge" call give 2 errors, one per message,
                // matching the count asserted below.
                ErrorUtils.logError(null, "bad edge", "Edge skipped", 1, 2, 4);

                string shown = TestFiles.CaptureConsole(() => ErrorUtils.reportErrors(doc, null));

                Assert.Contains("There were 2 error(s)", shown);
                // Each detail prints its last four ids, with invalid ids left empty, as in
                // "(6,,,)". \r is removed so the comparison works with either line ending.
                Assert.Contains("* bad loop:\n(5,,7,)\n(6,,,)", shown.Replace("\r", ""));
                Assert.Contains("* bad edge", shown);
            }
            finally
            {
                Environment.SetEnvironmentVariable("FORMITCONVERTERDIAGNOSTICS", null);
            }
        }
    }
}
