/*
 * Uploads queued local files into a remote "FormIt/Content" folder tree that mirrors the folders
 * under a local base path. It uses one folder-creating thread and five upload threads. The
 * constructor logs in, finds or creates the two root folders, and maps the base path to the
 * Content folder id. Files can then be queued through AddFileToUploadQueue, and Upload starts the
 * threads. Queuing ends when bIsCompletedToAddFile is set, and WaitForUpload blocks until every
 * upload thread has exited. CreateFolders records a remote id for each needed local directory in
 * folderIdMap and signals the per-thread events, while each upload thread waits until its file's
 * parent directory has an id before uploading it. Upload failures and overwrites are written to
 * ResultLog through axmfFileMap.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using log4net;
using Autodesk.Revit;
using Autodesk.Revit.Nitrogen;

namespace RFAToAXMAddon
{
    /// <summary>
    /// Carries an upload thread's index through Thread.Start, so the thread uses its own entry in
    /// resetEvent.
    /// </summary>
    class ThreadParams
    {
        public int threadIndex { get; set; }
    }

    class UploadFilesToContentLib
    {
        /// <summary>
        /// Upload thread count; it also sizes resetEvent and is the starting value of
        /// liveWorkerThread.
        /// </summary>
        private const int THREAD_NUM = 5;
        /// <summary>
        /// One event per upload thread, created in Upload before any thread starts; CreateFolders
        /// sets all of them after each folder id it records and once more when it ends.
        /// </summary>
        private System.Threading.AutoResetEvent[] resetEvent = new System.Threading.AutoResetEvent[THREAD_NUM];
        private object liveWorkerThreadLock = new object();
        /// <summary>
        /// Upload threads still running; the last one to exit sets uploadFileIsDone, which releases
        /// WaitForUpload.
        /// </summary>
        private int liveWorkerThread = THREAD_NUM;
        private AutoResetEvent uploadFileIsDone = new AutoResetEvent(false);
        private object filesToUploadLock = new object();

        /// <summary>
        /// Pending files; an upload thread takes the whole list at once by swapping in an empty
        /// list under filesToUploadLock, so each queued path goes to one thread.
        /// </summary>
        private LinkedList<string> filesToUpload = new LinkedList<string>();
        private object folderToCreateLock = new object();

        /// <summary>
        /// A second copy of each queued path, consumed by CreateFolders to work out which
        /// directories must exist remotely.
        /// </summary>
        private LinkedList<string> filesToUploadForCreatingFolder = new LinkedList<string>();
        private ReaderWriterLockSlim readWriterLock = new ReaderWriterLockSlim();
        /// <summary>
        /// Local directory full path to remote folder id, written by CreateFolders under the write
        /// lock and read by upload threads under the read lock.
        /// </summary>
        private IDictionary<string, string> folderIdMap = new Dictionary<string, string>();
        private string mBasePath;
        private const string contentLibName = "Content";
        private const string formItName = "FormIt";
        /// <summary>
        /// Stays null if login fails or the folders cannot be found or created, and Upload refuses
        /// to start in that case.
        /// </summary>
        private string contentLibFolderId = null;

        private LinkedList<string> globalFailedToCreateFolderList = new LinkedList<string>();
        /// <summary>
        /// Files given up on because their parent folder never got an id; upload threads guard it
        /// by locking the list itself.
        /// </summary>
        private LinkedList<string> globalFailedToUploadFileList = new LinkedList<string>();

        private bool createFolderHasDone = false;
        /// <summary>
        /// Must become true, by the caller or cancelClicked, once no more files will be queued;
        /// until then both worker loops keep polling their queues and never end.
        /// </summary>
        public bool bIsCompletedToAddFile { get; set; }

        private ResultLog resLog;

        /// <summary>
        /// Queued local path to the value passed with it; that value, not the path, is what
        /// ResultLog receives.
        /// </summary>
        private Dictionary<string, string> axmfFileMap = new Dictionary<string, string>();

        private bool canceled = false;
        ILog logger = log4net.LogManager.GetLogger(typeof(UploadFilesToContentLib));

        /// <summary>
        /// On a failed login it returns early, so the base path is mapped to a null id and Upload
        /// later refuses to run; exceptions from the remote calls are logged and rethrown.
        /// </summary>
        public UploadFilesToContentLib(string basePath, ResultLog reslog)
        {
            mBasePath = basePath;
            bIsCompletedToAddFile = false;
            resLog = reslog;

            try
            {
                //Step0 : login a360, create folder if not exist
                if (!AdWebServicesBaseUI.GetInstance().Login())
                {
                    return;
                }
                string folderId = null;
                if (!NitrogenRestClientUtils.DoesFileOrFolderExist(formItName, AdWebServicesBaseUI.GetInstance(), NitrogenConstants.ME_USER, NitrogenConstants.SERVICE, out folderId))
                {
                    NitrogenRestClientUtils.CreateFolder(formItName, AdWebServicesBaseUI.GetInstance(), NitrogenConstants.ME_USER, NitrogenConstants.SERVICE, NitrogenConstants.ROOT_FOLDER, null, out folderId);
                }
                // When FormIt has no id, the Content lookup is skipped and contentLibFolderId
                // stays null.
                if (folderId != null &&
                    !NitrogenRestClientUtils.DoesFileOrFolderExist(formItName + "/" + contentLibName, AdWebServicesBaseUI.GetInstance(), NitrogenConstants.ME_USER, NitrogenConstants.SERVICE, out contentLibFolderId))
                {
                    NitrogenRestClientUtils.CreateFolder(contentLibName, AdWebServicesBaseUI.GetInstance(), NitrogenConstants.ME_USER, NitrogenConstants.SERVICE, folderId, null, out contentLibFolderId);
                }
            }
            catch (Exception ex)
            {
                logger.Error("Get or Create formIt/content folder error", ex);
                throw;
            }
            folderIdMap.Add(mBasePath, contentLibFolderId);
        }

        /// <summary>
        /// Runs on its own thread. Each pass takes all pending paths and gathers every ancestor
        /// directory below mBasePath. It then finds or creates each one remotely, retrying folders
        /// whose parent has no id yet or whose call failed.
        /// </summary>
        private void CreateFolders()
        {
            while (true)
            {
                try
                {
                    LinkedList<string> filesTemp = null;

                    lock (folderToCreateLock)
                    {
                        filesTemp = filesToUploadForCreatingFolder;
                        filesToUploadForCreatingFolder = new LinkedList<string>();
                    }

                    // A parent path is a prefix of its child's path and so sorts before it, and
                    // ancestors shared by many files are kept only once.
                    SortedSet<string> allFoldersNeedToBeCreated = new SortedSet<string>();

                    foreach (string filePath in filesTemp)
                    {
                        string folder = filePath;

                        // Walks up at most 30 levels. For base C:\lib and file C:\lib\x\y\f.rfa it
                        // adds C:\lib\x\y, then C:\lib\x, and stops at C:\lib, which is not added
                        // because the constructor already mapped it.
                        int i = 0;
                        while (i < 30)
                        {
                            i++;
                            string parentFolder = Directory.GetParent(folder).FullName;
                            folder = parentFolder;
                            if (parentFolder == mBasePath)
                            {
                                break;
                            }
                            allFoldersNeedToBeCreated.Add(parentFolder);
                        }
                    }

                    LinkedList<string> createFoldersQueue = new LinkedList<string>(allFoldersNeedToBeCreated);

                    LinkedList<string> failedCreateFolders = new LinkedList<string>();

                    // At most four passes, with nRetryCount going from 0 to 3; each pass retries
                    // only the folders that failed in the previous one.
                    int nRetryCount = 0;
                    while (createFoldersQueue.Count != 0 && nRetryCount <= 3)
                    {
                        foreach (var folderPath in createFoldersQueue)
                        {
                            if (folderPath == null)
                            {
                                continue;
                            }

                            string parentFolderPath = Directory.GetParent(folderPath).FullName;
                            // The base path is seeded into folderIdMap by the constructor; a folder
                            // whose parent is not created yet waits for the next pass like a failed one.
                            string parentFolderId = null;
                            if (!folderIdMap.TryGetValue(parentFolderPath, out parentFolderId) || parentFolderId == null)
                            {
                                failedCreateFolders.AddFirst(folderPath);
                                continue;
                            }
                            string folderName = Path.GetFileName(folderPath);
                            string folderId = null;
                            // An existing folder of that name under the parent is reused before a
                            // new one is created, so a rerun does not make duplicates.
                            if (NitrogenRestClientUtils.FindFolder(folderName, AdWebServicesBaseUI.GetInstance(), NitrogenConstants.ME_USER, NitrogenConstants.SERVICE, parentFolderId, out folderId)
                                || NitrogenRestClientUtils.CreateFolder(folderName, AdWebServicesBaseUI.GetInstance(), NitrogenConstants.ME_USER, NitrogenConstants.SERVICE, parentFolderId, null, out folderId))
                            {
                                readWriterLock.EnterWriteLock();
                                try
                                {
                                    folderIdMap[folderPath] = folderId;
                                }
                                finally
                                {
                                    readWriterLock.ExitWriteLock();
                                }

                                // Wakes every upload thread so any thread waiting on this
                                // directory rechecks folderIdMap.
                                for (int i = 0; i < THREAD_NUM; ++i)
                                {
                                    resetEvent[i].Set();
                                }
                            }
                            else
                            {
                                failedCreateFolders.AddFirst(folderPath);
                            }
                        }

                        nRetryCount++;
                        createFoldersQueue = failedCreateFolders;
                        failedCreateFolders = new LinkedList<string>();
                    }
                    // Folders still queued after the last pass are kept as failures; files under
                    // them fail in the upload threads once createFolderHasDone is set.
                    globalFailedToCreateFolderList = new LinkedList<string>(
                        globalFailedToCreateFolderList.Concat(createFoldersQueue)
                    );

                    // Leaves only when no more files will be added and none arrived during this
                    // pass; otherwise it runs another pass.
                    if (bIsCompletedToAddFile)
                    {
                        lock (folderToCreateLock)
                        {
                            if (filesToUploadForCreatingFolder.Count == 0)
                            {
                                break;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Error("Create folder error", ex);
                }
            }
            // Upload threads use this flag to tell a still-pending folder apart from one that will
            // never be created; they are woken to recheck it.
            createFolderHasDone = true;
            for (int i = 0; i < THREAD_NUM; ++i)
            {
                resetEvent[i].Set();
            }
        }

        /// <summary>
        /// Body of each upload thread. It takes the shared queue and uploads each file into its
        /// parent's remote folder, updating the file if one of the same name already exists. Files
        /// that fail are retried, and failures and overwrites are then written to the log.
        /// </summary>
        private void UploadFiles(object threadData)
        {
            int threadIndex = (threadData as ThreadParams).threadIndex;
            int maxRetryCount = 3;
            while (true)
            {
                LinkedList<string> filesTemp = null;
                lock (filesToUploadLock)
                {
                    filesTemp = filesToUpload;
                    filesToUpload = new LinkedList<string>();
                }

                LinkedList<string> failedUploadFiles = new LinkedList<string>();
                LinkedList<string> overwrittenFiles = new LinkedList<string>();

                int i = 0;
                // With i running from 0 to maxRetryCount, each file gets at most four attempts.
                while (filesTemp.Count != 0 && i <= maxRetryCount)
                {
                    foreach (var filePath in filesTemp)
                    {
                        //Step1: Check file parent if it was created or not
                        string parentFolderPath = Directory.GetParent(filePath).FullName;
                        string parentFolderId = null;
                        bool parentFolderMissing = false;
                        // Loops until the parent directory has an id, or until folder creation has
                        // ended without one.
                        while (true)
                        {
                            // Reset before the check, so a signal sent after it is kept for WaitOne.
                            resetEvent[threadIndex].Reset();
                            readWriterLock.EnterReadLock();
                            try
                            {
                                if (folderIdMap.ContainsKey(parentFolderPath))
                                {
                                    parentFolderId = folderIdMap[parentFolderPath];
                                }
                            }
                            finally
                            {
                                readWriterLock.ExitReadLock();
                            }
                            if (parentFolderId != null)
                            {
                                break;
                            }
                            else
                            {
                                // Once CreateFolders has finished, a missing id will never appear,
                                // so the file fails now instead of waiting on an event that may
                                // not be set again.
                                if (createFolderHasDone)
                                {
                                    lock (globalFailedToUploadFileList)
                                    {
                                        // return failed upload
                                        globalFailedToUploadFileList.AddFirst(filePath);
                                    }
                                    parentFolderMissing = true;
                                    break;
                                }

                                //wait for createFolder thread to finish
                                resetEvent[threadIndex].WaitOne();
                            }
                        }
                        if (parentFolderMissing)
                        {
                            continue;
                        }

                        //Step2: Check file if it exists or not
                        try
                        {
                            string fileId = null;
                            if (NitrogenRestClientUtils.FindFile(Path.GetFileName(filePath), AdWebServicesBaseUI.GetInstance(), NitrogenConstants.ME_USER, NitrogenConstants.SERVICE, parentFolderId, out fileId))
                            {
                                var response = NitrogenRestClient.UpdateFile(AdWebServicesBaseUI.GetInstance(), NitrogenConstants.ME_USER, NitrogenConstants.SERVICE, parentFolderId, filePath, fileId, null);
                                // A response listing exactly one file counts as success; any other
                                // count sends the file to the next retry.
                                if (response.Response.Files.Length == 1)
                                {
                                    // return overwritten file
                                    overwrittenFiles.AddFirst(filePath);
                                }
                                else
                                {
                                    failedUploadFiles.AddFirst(filePath);
                                }
                            }
                            else
                            {
                                if (NitrogenRestClient.UploadFile(AdWebServicesBaseUI.GetInstance(), NitrogenConstants.ME_USER, NitrogenConstants.SERVICE, parentFolderId, filePath, null).Response.Files.Length != 1)
                                {
                                    failedUploadFiles.AddFirst(filePath);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            logger.Error("Upload file error", ex);
                            failedUploadFiles.AddFirst(filePath);
                        }
                    }
                    i++;
                    filesTemp = failedUploadFiles;
                    failedUploadFiles = new LinkedList<string>();
                }

                // Files whose parent folder never got an id and files still failing after the last
                // attempt are logged together; both shared collections are locked in this fixed
                // order.
                lock (globalFailedToUploadFileList)
                lock (axmfFileMap)
                {
                    var allFailedUploadFiles = new LinkedList<string>(
                       globalFailedToUploadFileList.Concat(filesTemp)
                   );
                    foreach (var file in allFailedUploadFiles)
                    {
                        string value = null;
                        // Paths with no entry in axmfFileMap are not logged.
                        if (axmfFileMap.TryGetValue(file, out value))
                        {
                            resLog.AddFile(value, ResultLog.ResultLogType.UploadFailed);
                        }
                    }

                    foreach (var file in overwrittenFiles)
                    {
                        string value = null;
                        if (axmfFileMap.TryGetValue(file, out value))
                        {
                            resLog.AddFile(value, ResultLog.ResultLogType.UploadOverwritten);
                        }
                    }
                }

                // Same exit rule as CreateFolders: leave once adding is complete and no file
                // arrived while this batch ran.
                if (bIsCompletedToAddFile)
                {
                    lock (filesToUploadLock)
                    {
                        if (filesToUpload.Count == 0)
                        {
                            break;
                        }
                    }
                }
            }
            // The count is decremented under a lock, so exactly one thread sees zero and sets
            // uploadFileIsDone.
            lock (liveWorkerThreadLock)
            {
                --liveWorkerThread;

                if (liveWorkerThread == 0)
                    uploadFileIsDone.Set();
            }
        }

        /// <summary>
        /// Queues the path for both uploading and folder creation and keeps its paired value for
        /// the log; after cancellation it does nothing. Queuing the same key twice throws from
        /// Dictionary.Add after the path is already queued.
        /// </summary>
        public void AddFileToUploadQueue(Object sender, KeyValuePair<String, String> pair)
        {
            if (canceled)
                return;
            string key = pair.Key;
            string value = pair.Value;
            lock (filesToUploadLock)
            {
                filesToUpload.AddFirst(key);
            }
            lock (folderToCreateLock)
            {
                filesToUploadForCreatingFolder.AddFirst(key);
            }
            lock (axmfFileMap)
            {
                axmfFileMap.Add(key, value);
            }
        }

        /// <summary>
        /// Without a Content folder id it shows a warning dialog and throws. Otherwise it creates
        /// every event before starting any thread, because CreateFolders sets them and upload
        /// threads wait on them.
        /// </summary>
        public void Upload()
        {
            if (contentLibFolderId == null)
            {
                var dialog = new Autodesk.Revit.UI.TaskDialog("Failed to Login into a360");
                dialog.MainIcon = Autodesk.Revit.UI.TaskDialogIcon.TaskDialogIconWarning;
                dialog.MainInstruction = "You need to log into Autodesk 360 from Revit.";
                dialog.Show();
                throw new Exception("Can't create content folder in a360. Please check your network");
            }
            Thread createFolderThread = new Thread(CreateFolders);
            Thread[] uploadFileThread = new Thread[THREAD_NUM];
            ThreadParams[] arParams = new ThreadParams[THREAD_NUM];

            for (int i = 0; i < THREAD_NUM; ++i)
            {
                uploadFileThread[i] = new Thread(UploadFiles);
                arParams[i] = new ThreadParams();
                arParams[i].threadIndex = i;
                resetEvent[i] = new AutoResetEvent(false);
            }

            createFolderThread.Start();
            for (int i = 0; i < THREAD_NUM; ++i)
            {
                uploadFileThread[i].Start(arParams[i]);
            }
        }

        /// <summary>
        /// Stops further queuing, drops files not yet taken by an upload thread, and marks adding
        /// complete so the worker loops can end; files already taken, and the folder queue, are
        /// still processed.
        /// </summary>
        public void cancelClicked()
        {
            canceled = true;
            lock (filesToUploadLock)
            {
                filesToUpload.Clear();
            }
            bIsCompletedToAddFile = true;
        }

        /// <summary>
        /// Returns only after all upload threads started by Upload have exited; it does not wait
        /// for CreateFolders.
        /// </summary>
        public void WaitForUpload()
        {
            uploadFileIsDone.WaitOne();
        }

    }
}
