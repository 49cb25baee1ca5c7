/*
 * Keeps a local driver model catalog current on a weekly schedule. RegisterForEvents must be
 * called first: it resolves the scheduler, registers a weekly trigger only on the first service
 * start, and subscribes WeeklyJob to the agent event of the same name on every start. Each weekly
 * run downloads a cab into the generic catalog folder, extracts it into an Extract subfolder,
 * checks that at least one CSV came out, then swaps the old CSV files for the new ones; a false
 * result from any step stops the chain. An AutoResetEvent shared with the completion handler turns
 * the asynchronous download into a blocking call.
 */
namespace Torritix.DordeTor.Client.Plugin.DriverUpdate.Handler
{
    #region Using

    using Torritix.Client.Framework.Common;
    using Torritix.DordeTor.Client.AgentContracts;
    using Torritix.DordeTor.Client.DomainModel;
    using Torritix.DordeTor.Client.DownloadManager;
    using Torritix.DordeTor.Client.Logger;
    using Torritix.DordeTor.Client.Plugin.DriverUpdate.Helper;
    using Torritix.DordeTor.Client.Plugin.DriverUpdate.Interface;
    using Torritix.DordeTor.Client.ServiceRegistry;
    using Torritix.DordeTor.Client.Utilities;
    using Torritix.DordeTor.Client.Utilities.CabLib;
    using System;
    using System.IO;
    using System.Net;
    using System.Runtime.Versioning;
    using System.Threading;

    #endregion Using

    [SupportedOSPlatform("windows")]
    public class DriverModelUpdateHandler : IDriverModelUpdate
    {
        /// <summary>
        /// Used both as the scheduler registration name and as the agent event name, so the two
        /// must stay equal for WeeklyJob to fire.
        /// </summary>
        private const string _weeklyEventName = "DriverModelUpdateWeeklyJob";

        private IScheduler Scheduler { get; set; }

        private readonly ILogger Logger = LogManager.GetLogger(typeof(DriverModelUpdateHandler));
        /// <summary>
        /// Starts unsignalled; DownloadCab waits on it and the completion handler sets it, and
        /// because it resets itself after releasing the waiter, the next run waits again.
        /// </summary>
        private readonly AutoResetEvent autoResetEventForCatalog = new AutoResetEvent(false);

        /// <summary>
        /// Written by the completion handler before it signals the event and read by DownloadCab
        /// after the wait, so each run sees its own outcome.
        /// </summary>
        private bool _isDownloadSuccess = false;
        private readonly IPluginResolver _pluginResolver;
        private readonly IDependentPluginHelper _dependentPluginHelper;

        public DriverModelUpdateHandler(IPluginResolver pluginResolver, IDependentPluginHelper dependentPluginHelper)
        {
            this._dependentPluginHelper = dependentPluginHelper;
            this._pluginResolver = pluginResolver;
        }

        public void RegisterForEvents()
        {
            InitializeService();
            this.RegisterWeeklyWorkflowJob();
        }

        private void InitializeService()
        {
            #region Initializing Plugins

            this.Logger.Info("Initializing the internal plugins");
            // Must run before RegisterWeeklyWorkflowJob, which uses Scheduler; the as cast yields
            // null if the resolved plugin is not an IScheduler.
            this.Scheduler = this._pluginResolver.GetInternalPlugin(DriverHelper.Instance.Agent, typeof(IScheduler)) as IScheduler;

            #endregion
        }
        private void RegisterWeeklyWorkflowJob()
        {
            try
            {
                // The scheduler entry is created only when the store reports a first service
                // start; on later starts only the event subscription below is made.
                if (this._dependentPluginHelper.CentralDataStore.CheckIfFirstServiceStartAsync().ConfigureAwait(false).GetAwaiter().GetResult() == true)
                {
                    SchedulerConfiguration schedulerConfiguration = new SchedulerConfiguration()
                    {
                        PrimaryTriggerCondition = PrimaryTriggerCondition.Weekly,
                    };
                    this.Scheduler.RegisterOrUpdateAsync(schedulerConfiguration, _weeklyEventName, 0).ConfigureAwait(false).GetAwaiter().GetResult();
                }
                // Subscribed on every call, outside the first-start check, so the handler is
                // attached even when the scheduler entry already exists.
                DriverHelper.Instance.Agent.RegisterForEvent(_weeklyEventName, WeeklyJob);
            }
            catch (Exception ex)
            {
                this.Logger.Error("Error occurs while executing: session change Error:" + ex.Message);
            }
        }

        private void WeeklyJob(object sender, EventManagerArgs e)
        {
            this.Logger.Info("Weekly task event executed.");
            ProcessDriverModelDownload();
        }

        private void ProcessDriverModelDownload()
        {
            // The cab is downloaded to the same path that is later passed to Decompress and
            // deleted by UpdateFile.
            string cabDownloadUrl = AppConstants.FtpServerCabDownloadPath;
            string triggerCatalogPath = Path.Combine(FolderPath.GetFolderPath(EFeaurePath.GenericCatalog, _dependentPluginHelper.DbHandler.GetCommonApplicationData()),
                                                                            AppConstants.DordeTorDriverModelCatalogFile);
            bool result = this.DownloadCab(cabDownloadUrl, triggerCatalogPath);

            if (result)
                result = this.Decompress(triggerCatalogPath);

            if (result)
                result = this.ValidateFile();

            if (result)
                result = this.UpdateFile();

            Logger.Info($"Process completed with result as {result}");
        }

        private bool DownloadCab(string sourceDownloadFilePath, string targetDownloadPath)
        {
            Logger.Info("Cab downloading started.");
            IDownloadManager downloadManager = this._dependentPluginHelper.DownloadManager;
            // Removing before adding keeps a single subscription of this handler across weekly
            // runs if the download manager instance is reused.
            downloadManager.DownloadCompleted -= DownloadManager_DownloadCompleted;
            downloadManager.DownloadCompleted += DownloadManager_DownloadCompleted;
            downloadManager.DownLoad(sourceDownloadFilePath, EBaseLocation.FtpBase, targetDownloadPath, WebRequest.DefaultWebProxy, false);
            // WaitOne without a timeout blocks until DownloadCompleted fires and then returns
            // true, so the real outcome is _isDownloadSuccess; if the event is never raised, this
            // thread stays blocked.
            bool result = autoResetEventForCatalog.WaitOne();
            Logger.Info($"Cab downloading ended with result as  {result}");
            return _isDownloadSuccess;
        }
        private void DownloadManager_DownloadCompleted(object sender, ProgressEventArgs args)
        {
            if (args.Status == EDownloadStatus.Success)
            {
                Logger.Info("Cab downloaded success.");
                _isDownloadSuccess = true;
            }
            else
            {
                _isDownloadSuccess = false;
                Logger.Error($"Download failed due to " + args.Message);
            }
            // Set last, after the flag is written, so the waiting DownloadCab reads the final
            // value.
            autoResetEventForCatalog.Set();
        }

        private bool Decompress(string cabPath)
        {
            try
            {
                Logger.Info("starting to extract the cab");
                CabExtractor cabExtractor = new CabExtractor(cabPath);
                string commonAppdata = FolderPath.GetFolderPath(EFeaurePath.GenericCatalog, this._dependentPluginHelper.DbHandler.GetCommonApplicationData());
                commonAppdata = Path.Combine(commonAppdata, "Extract");
                // Extraction goes into GenericCatalog\Extract, the folder that ValidateFile and
                // UpdateFile read afterwards.
                var extractionResult = cabExtractor.ExtractCabFilesWithPath(commonAppdata);
                Logger.Info($"Extract cab process done with result as {extractionResult}");
                return extractionResult;
            }
            catch (Exception ex)
            {
                Logger.Error("Error occurred while decompressing in Driver model update handler " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Passes only when the Extract folder holds at least one .csv at its top level;
        /// Directory.GetFiles throws if the folder does not exist, and that exception is not caught
        /// here.
        /// </summary>
        private bool ValidateFile()
        {
            bool status = false;
            Logger.Info("Check if the extracted cab exist");
            string folderPath = Path.Combine(FolderPath.GetFolderPath(EFeaurePath.GenericCatalog, this._dependentPluginHelper.DbHandler.GetCommonApplicationData()), "Extract");
            string[] csvfiles = Directory.GetFiles(folderPath, "*.csv");
            if (csvfiles.Length != 0)
            {
                status = true;
            }
            Logger.Info($"validate file process done with result as {status}");
            return status;
        }

        /// <summary>
        /// Deletes every CSV in the catalog folder and the downloaded cab, copies each extracted
        /// CSV in with overwrite, then removes Extract; with no try block, any I/O exception
        /// propagates, and it returns true whenever it completes.
        /// </summary>
        private bool UpdateFile()
        {
            Logger.Info("Updating the files");
            string csvFolder = FolderPath.GetFolderPath(EFeaurePath.GenericCatalog, this._dependentPluginHelper.DbHandler.GetCommonApplicationData());
            string[] csvfiles = Directory.GetFiles(csvFolder, "*.csv");
            foreach (string csvfile in csvfiles)
            {
                Logger.Info("Deleting the files " + Path.GetFileName(csvfile));
                File.Delete(csvfile);
            }
            // File.Delete does not throw when the file is absent.
            File.Delete(Path.Combine(csvFolder, AppConstants.DordeTorDriverModelCatalogFile));
            Logger.Info("Old files deleted.");

            string outputDir = Path.Combine(csvFolder, "Extract");
            string[] extractedFiles = Directory.GetFiles(outputDir, "*.csv");
            foreach (string extractedFile in extractedFiles)
            {
                string filename = Path.GetFileName(extractedFile);
                // Overwrite is true, though the deletes above normally leave no file with that
                // name.
                File.Copy(extractedFile, Path.Combine(csvFolder, filename), true);
            }
            Logger.Info("Files copied to final path");
            DeleteFolder(outputDir);
            return true;
        }

        /// <summary>
        /// Deletes only the top-level files and then the directory itself; DirectoryInfo.Delete()
        /// without the recursive flag throws IOException if any subfolder remains.
        /// </summary>
        private void DeleteFolder(string folderName)
        {
            Logger.Info("Delete the folder after file copied");
            DirectoryInfo dir = new DirectoryInfo(folderName);
            foreach (FileInfo file in dir.GetFiles()) { file.Delete(); }
            dir.Delete();
            Logger.Info("Delete the folder Done..");
        }
    }
}
