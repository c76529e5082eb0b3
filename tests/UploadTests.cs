// Add-in 2's upload of converted content, through its own code (UploadFilesToContentLib), against
// the storage server stand-in started by the test as a child process on a free local port.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using RFAToAXMAddon;
using Xunit;

public class UploadTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own folders and its own server
    /// process.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), "UploadTests_" + Guid.NewGuid().ToString("N"));
    readonly string root, fam, content;
    readonly Process server;
    /// <summary>
    /// Read before the constructor overwrites it, so Dispose can put it back; null restores it as
    /// unset.
    /// </summary>
    readonly string savedLocation = Environment.GetEnvironmentVariable("NITROGEN_STORAGE_LOCATION");

    public UploadTests()
    {
        root = Path.Combine(dir, "server");
        fam = Path.Combine(dir, "fam");
        content = Path.Combine(dir, "content");
        Directory.CreateDirectory(Path.Combine(content, "Sub"));

        // Binding to port 0 lets the OS pick a free port, which is read and then released for the
        // server to take.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        string exe = Path.Combine(Path.GetDirectoryName(typeof(UploadTests).Assembly.Location), "StorageServer.exe");
        // The server gets the port and the root folder it stores uploads under; paths are quoted
        // in case they hold spaces.
        ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + exe + "\" " + port + " \"" + root + "\"") { UseShellExecute = false, RedirectStandardOutput = true };
        start.EnvironmentVariables["MONO_IOMAP"] = "all";
        server = Process.Start(start);
        // Stdout is redirected, so it is read and discarded to keep the pipe from filling and
        // stalling the server.
        server.OutputDataReceived += (s, e) => { };
        server.BeginOutputReadLine();
        // Polls until the server accepts a connection: up to 100 retries 100 ms apart. On the
        // 101st failure the exception filter is false and the SocketException fails the test.
        for (int i = 0; ; i++)
        {
            try { new TcpClient("127.0.0.1", port).Close(); break; }
            catch (SocketException) when (i < 100) { Thread.Sleep(100); }
        }

        // The storage location is pointed at this server before the add-in library is initialized.
        Environment.SetEnvironmentVariable("NITROGEN_STORAGE_LOCATION", "http://127.0.0.1:" + port + "/storage");
        RFAToAXMAddonConstants.InitNitrogenLib();
    }

    public void Dispose()
    {
        // Waiting for exit before deleting the folder makes sure the server no longer writes into
        // it.
        server.Kill();
        server.WaitForExit();
        Environment.SetEnvironmentVariable("NITROGEN_STORAGE_LOCATION", savedLocation);
        Directory.Delete(dir, true);
    }

    /// <summary>One run as Command_IMP does it: files are queued while the upload runs, then it is told no more come.</summary>
    ResultLog Upload(params string[] axmfs)
    {
        ResultLog log = new ResultLog(fam, content);
        UploadFilesToContentLib upload = new UploadFilesToContentLib(content, log);
        upload.Upload();
        foreach (string axmf in axmfs)
        {
            // For example, "Sub/Cabinet_Base.axmf" pairs with fam/Sub/Cabinet_Base.rfa.
            string rfa = Path.Combine(fam, Path.ChangeExtension(axmf, ".rfa"));
            upload.AddFileToUploadQueue(this, new KeyValuePair<string, string>(Path.Combine(content, axmf), rfa));
        }
        // Set only after every file is queued, so the upload does not finish early.
        upload.bIsCompletedToAddFile = true;
        // WaitForUpload runs on a task with a 60-second limit, so a hang fails the test instead of
        // blocking it.
        Assert.True(Task.Run(() => upload.WaitForUpload()).Wait(TimeSpan.FromSeconds(60)), "upload did not finish");
        log.Save();
        return log;
    }

    static IEnumerable<string> Overwritten(ResultLog log)
    {
        // Takes the lines after the header up to the first empty line, sorted so the order of
        // upload does not matter.
        return File.ReadAllLines(log.getPath()).SkipWhile(l => l != "The following files were overwritten with the latest version")
            .Skip(1).TakeWhile(l => l.Length > 0).OrderBy(l => l).ToArray();
    }

    [Fact]
    public void Upload_PutsFilesUnderFormItContentMirroringSubfolders_AndReportsOverwrittenOnSecondRun()
    {
        string[] files = { "Chair_Large.axmf", Path.Combine("Sub", "Cabinet_Base.axmf") };
        File.WriteAllText(Path.Combine(content, files[0]), "chair 1");
        File.WriteAllText(Path.Combine(content, files[1]), "cabinet 1");

        ResultLog first = Upload(files);

        Assert.False(first.hasFailure());
        foreach (string f in files)
        {
            // Uploads land under FormIt/Content on the server, keeping the same relative
            // subfolders as the content folder.
            Assert.Equal(File.ReadAllBytes(Path.Combine(content, f)), File.ReadAllBytes(Path.Combine(root, "FormIt", "Content", f)));
        }
        Assert.Empty(Overwritten(first));

        File.WriteAllText(Path.Combine(content, files[0]), "chair 2");
        ResultLog second = Upload(files);

        Assert.Equal("chair 2", File.ReadAllText(Path.Combine(root, "FormIt", "Content", files[0])));
        // Both files already existed, so both are listed, each as its .rfa path relative to fam
        // with a leading separator, such as "/Sub/Cabinet_Base.rfa".
        Assert.Equal(files.Select(f => Path.DirectorySeparatorChar + Path.ChangeExtension(f, ".rfa")).OrderBy(l => l), Overwritten(second));
        Assert.False(second.hasFailure());
    }

    [Fact]
    public void Upload_FolderThatCannotBeCreated_FinishesReportingItsFileFailed_AndOtherFoldersStillUpload()
    {
        // The cloud Content folder holds a file named "Sub", so the folder "Sub" cannot be made.
        Directory.CreateDirectory(Path.Combine(root, "FormIt", "Content"));
        File.WriteAllText(Path.Combine(root, "FormIt", "Content", "Sub"), "a file");
        string[] files = { Path.Combine("Sub", "Deep", "Cabinet_Base.axmf"), Path.Combine("Zed", "Chair_Large.axmf") };
        ResultLog log = new ResultLog(fam, content);
        UploadFilesToContentLib upload = new UploadFilesToContentLib(content, log);
        foreach (string f in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(content, f)));
            File.WriteAllText(Path.Combine(content, f), f);
            // Queued before the threads start, so the folder thread takes both in one batch.
            upload.AddFileToUploadQueue(this, new KeyValuePair<string, string>(Path.Combine(content, f), Path.Combine(fam, Path.ChangeExtension(f, ".rfa"))));
        }
        upload.bIsCompletedToAddFile = true;
        // Started after queuing and after the completion flag is set.
        upload.Upload();
        Assert.True(Task.Run(() => upload.WaitForUpload()).Wait(TimeSpan.FromSeconds(60)), "upload did not finish");
        log.Save();

        // The file under the other folder still uploads, with its relative path as its text.
        Assert.Equal("Zed" + Path.DirectorySeparatorChar + "Chair_Large.axmf", File.ReadAllText(Path.Combine(root, "FormIt", "Content", files[1])));
        // Only the file under the blocked folder is listed under the problem header.
        Assert.Equal(new[] { Path.DirectorySeparatorChar + Path.ChangeExtension(files[0], ".rfa") },
            File.ReadAllLines(log.getPath()).SkipWhile(l => l != "The following files had problem during uploading").Skip(1).TakeWhile(l => l.Length > 0));
    }
}
