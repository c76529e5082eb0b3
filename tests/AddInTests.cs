/*
 * Tests that both add-ins' ribbon applications start and shut down, and that the about command
 * opens its page. The two start-up facts share one helper, which checks the result and the console
 * text together. The about test places a shell script on PATH at a path built from the URL's
 * segments. Launching the URL then runs that script, which records the path it was run under. PATH
 * is restored in a finally block, and the test then polls for the record file because the launch
 * need not finish before Execute returns.
 */
using System;
using System.Diagnostics;
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;
using Application = Autodesk.Revit.ApplicationServices.Application;

namespace FormItConversion.Tests
{
    public class AddInTests
    {
        /// <summary>
        /// Under Mono the ribbon's WPF images can't load: start-up stops at the panel, says why,
        /// and reports Failed; shutdown still succeeds.
        /// </summary>
        private static void StartsUpToTheRibbonImages(IExternalApplication addIn)
        {
            UIControlledApplication application = new UIControlledApplication(new Application());
            Result started = Result.Succeeded;
            // started begins as Succeeded and is set only inside the lambda, so the Failed
            // assertion shows that OnStartup itself returned Failed.
            string shown = TestFiles.CaptureConsole(() => started = addIn.OnStartup(application));

            Assert.Equal(Result.Failed, started);
            Assert.Contains("PresentationCore", shown);
            // Shutdown runs after a failed start-up, and it still has to report success.
            Assert.Equal(Result.Succeeded, addIn.OnShutdown(application));
        }

        [Fact]
        public void FormItConverterStartsAndShutsDown()
        {
            StartsUpToTheRibbonImages(new FormItConverter.Ribbon());
        }

        [Fact]
        public void RFAToAXMAddonStartsAndShutsDown()
        {
            StartsUpToTheRibbonImages(new RFAToAXMAddon.Ribbon());
        }

        /// <summary>
        /// Mono 6.8 looks for a URL as a program on PATH and never falls back to xdg-open, so the
        /// test puts a recorder there under the page's name.
        /// </summary>
        [Fact]
        public void AboutCommandOpensThePage()
        {
            string folder = TestFiles.NewFolder();
            // The folder "http:", then the host, then "Revit" mirror the URL's segments, so the
            // PATH entry joined with the URL reaches this file.
            string recorder = Path.Combine(folder, "http:", "converter-info.example", "Revit");
            string opened = Path.Combine(folder, "opened.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(recorder));
            // The script writes $0, the path it was started as, into opened.txt. That path is
            // single-quoted so the shell takes it as one word.
            File.WriteAllText(recorder, "#!/bin/sh\necho \"$0\" > '" + opened + "'\n");
            // WaitForExit makes sure the script is executable before the command runs.
            Process.Start("chmod", "+x '" + recorder + "'").WaitForExit();
            string path = Environment.GetEnvironmentVariable("PATH");
            // The folder is prepended so it is searched before any other PATH entry.
            Environment.SetEnvironmentVariable("PATH", folder + Path.PathSeparator + path);
            try
            {
                Application app = new Application();
                ExternalCommandData data = new ExternalCommandData(new UIApplication(app, TestFiles.NewProject(app)));
                string message = null;

                Assert.Equal(Result.Succeeded, new FormItConverter.FormItLink().Execute(data, ref message, new ElementSet()));
            }
            finally
            {
                // Restoring PATH in finally keeps a failed assertion from leaving the change in
                // place for later tests.
                Environment.SetEnvironmentVariable("PATH", path);
            }
            // Polls up to 50 times, 100 ms apart, which is about 5 seconds. If the file never
            // appears, ReadAllText throws and the test fails.
            for (int i = 0; i < 50 && !File.Exists(opened); i++)
            {
                System.Threading.Thread.Sleep(100);
            }
            Assert.Contains("converter-info.example/Revit", File.ReadAllText(opened));
        }
    }
}
