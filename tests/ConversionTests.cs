// Add-in 2's family-library conversion, through its own code: RFAToAXMGenerator on a small family
// tree with the host stand-in, and the rules it rests on (ResultLog, unique output names).
using System;
using System.Collections;
using System.IO;
using System.Linq;
using RFAToAXMAddon;
using WSMDotNetWrapper;
using Xunit;

/// <summary>
/// xUnit creates a new instance for each test, so each test gets its own GUID-named temp folder,
/// and Dispose deletes that whole tree.
/// </summary>
public class ConversionTests : IDisposable
{
    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, which keeps the folder name free of
    /// separators.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), "ConversionTests_" + Guid.NewGuid().ToString("N"));
    readonly string fam, output;

    public ConversionTests()
    {
        fam = Path.Combine(dir, "fam");
        output = Path.Combine(dir, "out");
        // Creating fam/Sub also creates fam. The output folder is not made here: the tests that
        // need it beforehand create it themselves, and the rest leave that to the run.
        Directory.CreateDirectory(Path.Combine(fam, "Sub"));
    }

    public void Dispose()
    {
        Directory.Delete(dir, true);
    }

    static void Family(string path, string category, params string[] types)
    {
        // Writes a category line, one box line, then one "type" line per name. For example,
        // ("Furniture", "Large", "Small") gives four lines.
        File.WriteAllLines(path, new[] { "category " + category, "box 0 0 0 2 2 3" }.Concat(types.Select(t => "type " + t)));
    }

    /// <summary>
    /// Builds a log over the input and output folders, runs the generator with the template that
    /// sits next to the add-in assembly, then saves the log and returns the text of the saved file.
    /// </summary>
    static string Convert(string fam, string output, bool recursive = true)
    {
        ResultLog log = new ResultLog(fam, output);
        string template = Path.Combine(Path.GetDirectoryName(typeof(RFAToAXMGenerator).Assembly.Location), "RFAToAXMAddonTemplate", "default.rte");
        new RFAToAXMGenerator(fam, output, recursive, log).Generator(new Autodesk.Revit.ApplicationServices.Application(), null, template);
        log.Save();
        return File.ReadAllText(log.getPath());
    }

    /// <summary>The lines of a result.txt section, up to the blank line that ends it.</summary>
    static string[] Section(string result, string header)
    {
        // Drops \r, skips to the header, skips the header itself and takes lines until the first
        // empty one. For "H\nA\nB\n\nX" with header "H" this gives [A, B]; a missing header gives
        // an empty array.
        return result.Replace("\r", "").Split('\n').SkipWhile(l => l != header).Skip(1).TakeWhile(l => l.Length > 0).ToArray();
    }

    static string Rel(params string[] parts)
    {
        // Rel("Sub", "B.rfa") gives "/Sub/B.rfa" on Unix. This matches paths cut with
        // Substring(output.Length), which keep their leading separator.
        return Path.DirectorySeparatorChar + Path.Combine(parts);
    }

    [Fact]
    public void Generator_ConvertsTreeOneAxmfPerTypeMirroringSubfolders_AndLogsUnsupportedFile()
    {
        // Chair has two types and should yield two files named family_type. The Doors family is
        // expected to be skipped as unsupported.
        Family(Path.Combine(fam, "Chair.rfa"), "Furniture", "Large", "Small");
        Family(Path.Combine(fam, "Sub", "Cabinet.rfa"), "Casework", "Base");
        Family(Path.Combine(fam, "Door.rfa"), "Doors", "Single");

        string result = Convert(fam, output);

        // Paths are made relative to the output folder and sorted, so the comparison does not
        // depend on enumeration order.
        string[] written = Directory.GetFiles(output, "*.axmf", SearchOption.AllDirectories).Select(f => f.Substring(output.Length)).OrderBy(f => f).ToArray();
        Assert.Equal(new[] { Rel("Chair_Large.axmf"), Rel("Chair_Small.axmf"), Rel("Sub", "Cabinet_Base.axmf") }, written);
        // PARTIALLY, because one file was skipped while the others converted.
        Assert.Contains("Conversion from RFA to AXMF is PARTIALLY FAILED", result);
        Assert.Equal(new[] { Rel("Door.rfa") }, Section(result, "The following files are not supported and skipped"));
        Assert.Empty(Section(result, "The following files had problem during conversion"));

        // The .axmf carries the family information: the kernel stand-in reads it back from the
        // history that the main history's group places.
        ulong history = 0;
        Assert.True(WSMAPI.APICreateHistory(ref history));
        Assert.True(WSMAPI.APILoadAXMFile(history, Path.Combine(output, "Sub", "Cabinet_Base.axmf")));
        Assert.True(WSMAPI.APIGetAllObjectsByTypeReadOnly(history, APIWSMConstants.APIObjectType.APIGroup, out ArrayList groups));
        // Assert.Single fails unless there is exactly one group, and it returns that group's id.
        Assert.True(WSMAPI.APIGetGroupReferencedHistoryReadOnly(history, (ulong)Assert.Single(groups), out ulong placed));
        Assert.True(WSMAPI.APIGetRevitFamilyInformation(placed, out bool fromRfa, out bool builtin, out string category, out string reference, out string type, out _));
        Assert.True(fromRfa);
        Assert.False(builtin);
        Assert.Equal("Casework", category);
        Assert.Equal("Base", type);
        Assert.EndsWith("Cabinet.rfa", reference);
        // The history is deleted once its values have been read.
        WSMAPI.APIDeleteHistory(history);
    }

    [Fact]
    public void Generator_NotRecursive_LeavesSubfoldersOut()
    {
        Family(Path.Combine(fam, "Chair.rfa"), "Furniture", "Large");
        Family(Path.Combine(fam, "Sub", "Cabinet.rfa"), "Casework", "Base");

        Convert(fam, output, false);

        // With recursive off, only the top-level family produces a file.
        Assert.Equal(new[] { Rel("Chair_Large.axmf") },
            Directory.GetFiles(output, "*.axmf", SearchOption.AllDirectories).Select(f => f.Substring(output.Length)).ToArray());
    }

    [Fact]
    public void Generator_AddsCounterToNameTakenInOutputFolder()
    {
        Family(Path.Combine(fam, "Chair.rfa"), "Furniture", "Large");
        Directory.CreateDirectory(output);
        File.WriteAllText(Path.Combine(output, "Chair_Large.axmf"), "earlier");

        Convert(fam, output);
        // Each run takes the next free counter: the first run writes _1 and the second _2, while
        // the existing file keeps its text.
        Convert(fam, output);

        Assert.Equal("earlier", File.ReadAllText(Path.Combine(output, "Chair_Large.axmf")));
        Assert.Equal(new[] { "Chair_Large.axmf", "Chair_Large_1.axmf", "Chair_Large_2.axmf" },
            Directory.GetFiles(output, "*.axmf").Select(Path.GetFileName).OrderBy(f => f).ToArray());
    }

    [Fact]
    public void ResultLog_ResultStringAndSections()
    {
        Directory.CreateDirectory(output);
        Func<ResultLog, string> save = log => { log.Save(); return File.ReadAllText(log.getPath()); };
        string a = Path.Combine(fam, "A.rfa"), b = Path.Combine(fam, "Sub", "B.rfa");

        // No success at all: FAILED, even with nothing failed.
        Assert.Contains("is FAILED", save(new ResultLog(fam, output)));

        // Success only, overwritten entries do not count as failures.
        ResultLog ok = new ResultLog(fam, output);
        ok.AddFile(a, ResultLog.ResultLogType.GenerateSuccess);
        // The overwritten entry is listed in its own section and leaves hasFailure false.
        ok.AddFile(a, ResultLog.ResultLogType.UploadOverwritten);
        string okText = save(ok);
        Assert.False(ok.hasFailure());
        Assert.Contains("is SUCCEEDED", okText);
        Assert.Equal(new[] { Rel("A.rfa") }, Section(okText, "The following files were overwritten with the latest version"));

        // Success mixed with failures: PARTIALLY FAILED; each path once, relative to the input path.
        ResultLog mixed = new ResultLog(fam, output);
        mixed.AddFile(a, ResultLog.ResultLogType.GenerateSuccess);
        mixed.AddFile(b, ResultLog.ResultLogType.GenerateFailed);
        // The repeated failure for B is listed only once.
        mixed.AddFile(b, ResultLog.ResultLogType.GenerateFailed);
        // One file can appear in both the conversion and the upload problem sections.
        mixed.AddFile(b, ResultLog.ResultLogType.UploadFailed);
        string mixedText = save(mixed);
        Assert.True(mixed.hasFailure());
        Assert.Contains("is PARTIALLY FAILED", mixedText);
        Assert.Equal(new[] { Rel("Sub", "B.rfa") }, Section(mixedText, "The following files had problem during conversion"));
        Assert.Equal(new[] { Rel("Sub", "B.rfa") }, Section(mixedText, "The following files had problem during uploading"));
        Assert.Empty(Section(mixedText, "The following files are not supported and skipped"));
    }
}
