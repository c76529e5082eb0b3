#region Namespaces
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Drawing.Imaging;
using System.Threading;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

using log4net;

using FormItConversionAnalytics;
#endregion

namespace RFAToAXMAddon
{
    class Command_IMP
    {
        /// <summary>
        /// log4net reads its configuration from "&lt;assembly&gt;.dll.config" beside the add-in and
        /// not from the host application's config.
        /// </summary>
        static string configPath = typeof(Command_IMP).Assembly.Location + ".config";

        /******************************* member variable *********************************/
        private log4net.ILog logger;
        ProgressForm progressForm; 
        bool progressFormShown;
        /********************************************************************************/


        #region External Command Execute

        // The external command entry point invoked by the Revit framework.
        // The external application is activated right before the command execution and deactivated right after it is finished.
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // The configuration is loaded on every run, so each command run picks up edits to the
            // config file.
            log4net.Config.XmlConfigurator.Configure(new System.IO.FileInfo(configPath));
            logger = LogManager.GetLogger(typeof(Command_IMP));
            logger.Info("Execute");

            Result result = Result.Succeeded;
            bool success = true;
            ResultLog resultLog = null;
            
            try
            {

                // Set up output path and selected folder
                ExportSettingForm inputForm = new ExportSettingForm(commandData.Application.Application);
                DialogResult dlgResult = inputForm.ShowDialog();
                // The dialog is shown again until it returns OK. Cancel returns Succeeded with no
                // conversion, and any other result is logged as a missing family file.
                while (dlgResult != System.Windows.Forms.DialogResult.OK)
                {
                    if (dlgResult == System.Windows.Forms.DialogResult.Cancel)
                    {
                        // Cancel Conversion
                        logger.Info("Click cancel button");
                        FormItAddInAnalytics.logEvent(FormItAddInAnalytics.EventCategoryTypes.UserActionCancel, FormItAddInAnalytics.EventActionTypes.LoadFamilyFromFile, "ImportCancelled");
                        return result;
                    }
                    else {
                        FormItAddInAnalytics.logEvent(FormItAddInAnalytics.EventCategoryTypes.SystemActionFailure, FormItAddInAnalytics.EventActionTypes.LoadFamilyFromFile, "RFAFileNotFound");
                        dlgResult = inputForm.ShowDialog();
                    }
                }
                string folderPath = inputForm.getContentLibraryPath();
                string rfaPath = inputForm.getFamilyLibraryPath();
                //Create a new log, save log to output path

                resultLog = new ResultLog(rfaPath, folderPath);
                // Passing true asks the generator to go into subfolders, and rfaPath may name a
                // single file or a folder.
                RFAToAXMGenerator generator = new RFAToAXMGenerator(rfaPath, folderPath, true, resultLog); //rfa path can be file and folder path
                logger.Info("Revit Family Library Path: " + rfaPath);
                logger.Info("Content Library Path: " + folderPath);
                
                /*********************************  Instantiate UploadFilesToContentLib Object  *********************************/
                UploadFilesToContentLib uploadToContentLib = null;
                // Uploading starts before generation, and the handler below feeds each new axmf
                // into the queue as soon as it is written.
                if (inputForm.saveToA360 == true)
                {
                    RFAToAXMAddonConstants.InitNitrogenLib();

                    // The UploadFilesToContentLib class will take care of all the uploading of the files inside of the specified folderpath after the generation is completed
                    uploadToContentLib = new UploadFilesToContentLib(folderPath, resultLog);
                    uploadToContentLib.Upload();

                    // As AXM file is generated in a per-rfa basis, to upload as soon as the AXM file is generated, the upload handler
                    // is registered on the generator's "generateNewAxmFileEvent". This event is triggered every time
                    // an AXM file is generated and it passes the axm path and rfa path to the upload class to add to the binary queue.
                    generator.generateNewAxmFileEvent += uploadToContentLib.AddFileToUploadQueue;
                }
                /**************************************************************************************************************/

                #region Create Progress Form
                //Create new thread
                progressFormShown = false;
                int totalFiles = inputForm.totalFiles;
                // The progress dialog runs modally on its own thread so the generator can keep the
                // Revit API thread busy.
                Thread progressThread = new Thread(() => showProgressDialog(generator, uploadToContentLib, totalFiles));
                progressThread.Start();
                #endregion

                try
                {
                    // export .rfa files to .axm files
                    string template = Path.Combine(Path.GetDirectoryName(typeof(Command_IMP).Assembly.Location), "RFAToAXMAddonTemplate", "default.rte");
                    generator.Generator(commandData.Application.Application, null, template);

                    if (uploadToContentLib != null)
                    {
                        // This flag tells the uploader that no more files will be queued, so
                        // WaitForUpload can return once the queue drains.
                        uploadToContentLib.bIsCompletedToAddFile = true;
                        
                        // Pause execution until all of the files are uploaded
                        uploadToContentLib.WaitForUpload();
                    }
                }
                catch (Exception ex)
                {
                    logger.Error("Generate AXMF Error", ex);
                    FormItAddInAnalytics.logException(ex);
                    success = false;
                    result = Result.Failed;
                }
                finally
                {
                    // The loop polls until the form has actually been shown, because Invoke on a
                    // form whose handle does not exist yet would throw. If the thread exits first,
                    // the loop ends without closing anything.
                    while (progressThread.IsAlive)
                    {
                        if (progressFormShown)
                        {
                            //Close the progress form
                            progressForm.Invoke((System.Action)(() => { progressForm.Close(); }));
                            progressForm = null;
                            progressFormShown = false;
                            break;
                        }
                        else
                        {
                            Thread.Sleep(500);
                        }
                    }
                    // Join waits for ShowDialog to return after Close, so the thread is finished
                    // before the result form appears.
                    progressThread.Join();
                }
            }
            catch (Exception ex)
            {
                logger.Error("Conversion Error", ex);
                FormItAddInAnalytics.logException(ex);
                success = false;
                result = Result.Failed;
            }

            if (resultLog != null)
            {
                resultLog.Save();

                // Show result message
                ConversionResultForm form = new ConversionResultForm(resultLog.getPath(), success && !resultLog.hasFailure());
                form.ShowDialog();
            }

            // result is Failed when conversion or upload threw; files that failed one by one
            // are told in the result log.
            if (result == Result.Succeeded)
            {
                FormItAddInAnalytics.logEvent(FormItAddInAnalytics.EventCategoryTypes.SystemActionSuccess, FormItAddInAnalytics.EventActionTypes.LoadFamilyFromFile, "File Conversion Successful.");
            }
            else if (result == Result.Failed)
            {
                FormItAddInAnalytics.logEvent(FormItAddInAnalytics.EventCategoryTypes.SystemActionFailure, FormItAddInAnalytics.EventActionTypes.LoadFamilyFromFile, "File Conversion Failed.");
            }
            else if (result == Result.Cancelled)
            {
                FormItAddInAnalytics.logEvent(FormItAddInAnalytics.EventCategoryTypes.UserActionCancel, FormItAddInAnalytics.EventActionTypes.LoadFamilyFromFile, "File Conversion Cancelled.");
            }

            return result;
        }

        private void showProgressDialog(RFAToAXMGenerator generator, UploadFilesToContentLib contentLib, int totalFiles)
        {
            try
            {
                //Create and register to progress dialog
                if (generator != null)
                {
                    // The form is created on this thread so that this thread owns its message loop
                    // and handle. The main thread reaches it only through Invoke.
                    progressForm = new ProgressForm(totalFiles);

                    if (generator != null)
                    {
                        // The cancel button stops both generation and upload. The upload handler
                        // is attached only when uploading was requested.
                        progressForm.cancelButtonEvent += generator.cancelClicked;
                    }

                    if(contentLib != null)
                    {
                        progressForm.cancelButtonEvent += contentLib.cancelClicked;
                    }

                    // The generator raises this event on the Revit thread, so the form's handler
                    // must marshal to its own thread.
                    generator.fileGenerateFinishEvent += progressForm.OneFileGenerateFinish;

                    progressForm.Shown += new System.EventHandler(this.progressFormHasShown);

                    //ShowDialog
                    progressForm.ShowDialog();
                }
            }
            catch(ThreadAbortException)
            {
                // Resetting the abort lets the thread end quietly instead of raising the abort
                // again at the end of the catch block.
                Thread.ResetAbort();
                return;
            }
            catch(Exception ex)
            {
                logger.Error("Progress dialog error", ex);
                FormItAddInAnalytics.logException(ex);
            }
        }

        /// <summary>
        /// This function gets called when the progress form has been shown
        /// </summary>
        /// <param name="sender">the sender object that sends progressFormHasShown event</param>
        /// <param name="e">parameter from progressFormHasShown event</param>
        private void progressFormHasShown(object sender, EventArgs e)
        {
            // This is set on the progress thread and read by Execute's polling loop on the main
            // thread.
            progressFormShown = true;
        }

        private void cancelClicked()
        {
            MessageBox.Show("cancel button clicked");
            logger.Info("cancel button clicked");
        }
        #endregion
    }
}
