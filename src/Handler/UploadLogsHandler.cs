/*
 * Uploads diagnostic logs after a failed driver operation, but only when the EnableFullPackage
 * application setting reads as true. UploadLogsOnFailure resolves the central data store and file
 * upload plugins through the plugin resolver for the agent held by DriverHelper. It gathers agent,
 * client application and plugin logs, and for install or rollback it also adds driver package log
 * files found by GetDupLogs. GetDupLogs relies on the database handler for the package folder and
 * last installation time, and on DriverHelper's current request for the drivers to match.
 */
using Torritix.DordeTor.Client.AgentContracts;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.DomainModel.DriverUpdate;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.Plugin.DriverUpdate.Helper;
using Torritix.DordeTor.Client.Plugin.DriverUpdate.Interface;
using Torritix.DordeTor.Client.ServiceRegistry;
using Torritix.DordeTor.Client.Utilities;
using System.Runtime.Versioning;
using EFileDownloadStatus = Torritix.DordeTor.Client.DomainModel.DriverUpdate.EDriverInstallationStatus;

namespace Torritix.DordeTor.Client.Plugin.DriverUpdate.Handler
{
    [SupportedOSPlatform("windows")]
    public class UploadLogsHandler : IUploadLogsHandler
    {
        private readonly ILogger Logger = LogManager.GetLogger(typeof(UploadLogsHandler));
        private readonly IPluginResolver _pluginResolver;
        private readonly IDbHandler _dbHandler;
        public UploadLogsHandler(IPluginResolver pluginResolver, IDbHandler dbHandler)
        {
            _pluginResolver = pluginResolver;
            _dbHandler = dbHandler;
        }

        /// <summary>
        /// Uploads log for BDB
        /// </summary>
        /// <param name="eDriverOperationCategory"></param>
        public void UploadLogsOnFailure(EDriverOperationCategory eDriverOperationCategory)
        {
            Logger.Info("Uploading logs for BDB in failure case");
            try
            {
                var centralDataStore = _pluginResolver.GetInternalPlugin(DriverHelper.Instance.Agent, typeof(ICentralDataStore)) as ICentralDataStore;
                // The asynchronous setting lookup is waited on synchronously, so this method
                // blocks until the setting is read.
                var fullPackageInstalled = centralDataStore.GetAppSettingsValueAsync(EAppSetting.EnableFullPackage).ConfigureAwait(false).GetAwaiter().GetResult();
                if (fullPackageInstalled.GetBoolValueFromString())
                {
                    IFileUpload? fileUpload = _pluginResolver.GetInternalPlugin(DriverHelper.Instance.Agent, typeof(IFileUpload)) as IFileUpload;
                    List<DebugLogsRequest> logList = new List<DebugLogsRequest>()
                    {
                        CommonUtility.GetDebugLogInfo(EDebugLogType.Agent),
                        CommonUtility.GetDebugLogInfo(EDebugLogType.ClientApplication),
                        CommonUtility.GetDebugLogInfo(EDebugLogType.PluginLogs)
                    };
                    // Driver package logs are gathered only for Install and Rollback; other
                    // categories upload just the three base logs.
                    if (eDriverOperationCategory == EDriverOperationCategory.Install || eDriverOperationCategory == EDriverOperationCategory.Rollback)
                    {
                        var bdbLogInfo = GetDupLogs();
                        // GetDupLogs always returns a request, so this count check keeps an entry
                        // with no files out of the upload list.
                        if (bdbLogInfo.LogFilePath.Count > 0)
                        {
                            logList.Add(bdbLogInfo);
                        }
                    }
                    // Any exception from resolving plugins, reading the setting or starting the
                    // upload is logged in the catch below and not rethrown.
                    fileUpload.UploadDebugLogsAsync(logList);
                    Logger.Info("Sent data to upload the logs");
                }
                else
                {
                    Logger.Info("Full package not installed so skipping the flow.");
                }

            }
            catch (Exception ex)
            {
                Logger.Error("Error uploading the logs to Back end: " + ex.Message);
            }
        }

        /// <summary>
        /// Gets logs list from the logfolder
        /// </summary>
        /// <returns>logInfo</returns>
        private DebugLogsRequest GetDupLogs()
        {
            // logInfo starts from the DriverUpdatePackage log info; matching file names are added
            // to its LogFilePath, and it is returned with whatever was added so far if the folder
            // is missing or an error occurs.
            DebugLogsRequest logInfo = CommonUtility.GetDebugLogInfo(EDebugLogType.DriverUpdatePackage);
            string agentDataBDBDir = _dbHandler.InstallDetails.ProgramDataBDBDir;
            string dupPath = FolderPath.GetFolderPath(EFeaurePath.ProgramDataPackagesBDB, agentDataBDBDir);
            if (!Directory.Exists(dupPath))
            {
                Logger.Info("Path don't exist.");
                return logInfo;
            }
            try
            {
                DirectoryInfo d = new DirectoryInfo(dupPath);
                DateTime lastModifiedtime = _dbHandler.GetLastInstallationTime();
                // Only files written after the last recorded installation time are considered, so
                // logs left from earlier runs are skipped.
                List<FileInfo> latestFiles = d.GetFiles().Where(x => x.LastWriteTime > lastModifiedtime).ToList();
                if (latestFiles.Count > 0)
                {
                    Logger.Info("getting files for the drivers");
                    // Counts drivers that were skipped as running, failed or successful; this
                    // query is re-evaluated for each file checked below.
                    var driverDetails = DriverHelper.Instance.CurrentRequestInProgress.InstallFileProgress.Where(x => x.Status == EFileDownloadStatus.SkippedRunningDrivers ||
                    x.Status == EFileDownloadStatus.Failed
                    || x.Status == EFileDownloadStatus.Successful);
                    //Filters the driver_bdb latest file and adds to the log list
                    latestFiles.ForEach(x =>
                    {
                        string fileNameOnly = Path.GetFileNameWithoutExtension(x.FullName);
                        // A file is kept when its name without extension contains any such driver
                        // ID, ignoring case; for driver ID abc, a file ABC_setup.log matches. Only
                        // the bare file name is stored, not the full path.
                        if (driverDetails.Any(f => fileNameOnly.Contains(f.DriverId, StringComparison.InvariantCultureIgnoreCase)))
                        {
                            Logger.Info($"Added the dup file name for  {x.Name} ");
                            logInfo.LogFilePath.Add(x.Name);
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
            return logInfo;
        }
    }
}
