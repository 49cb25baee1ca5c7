/*
 * Turns progress responses from a driver download-and-install operation into per-driver and
 * overall status, and forwards each response to the internal client. HandleDownloadInstallResponse
 * is the single entry point: it finds the matching FileProgress in
 * DriverHelper.Instance.CurrentRequestInProgress, updates it according to the progress stage, and
 * on the final response runs a fixed sequence. That sequence applies per-driver apply results,
 * applies cancel or error overrides, re-derives InventoryFailed and password-set result codes,
 * saves to the database with a restore-point sequence number, writes a tab-separated install feed
 * file and processes notifications. The shared request state and the isInstalling flag tie these
 * steps together, and the flag is only valid during one call.
 */
namespace Torritix.DordeTor.Client.Plugin.DriverUpdate.Handler
{
    using Torritix.DCF.UA.Bradbury.API.Models;
    using Torritix.DCF.UA.Bradbury.APIs.Enums;
    using Torritix.DordeTor.Client.DomainModel;
    using Torritix.DordeTor.Client.DomainModel.DriverUpdate;
    using Torritix.DordeTor.Client.Logger;
    using Torritix.DordeTor.Client.Plugin.DriverUpdate.Helper;
    using Torritix.DordeTor.Client.Plugin.DriverUpdate.Interface;
    using Torritix.DordeTor.Client.Utilities;
    using Microsoft.Extensions.DependencyInjection;
    using Microsoft.VisualBasic;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Runtime.Versioning;
    using System.Text;
    using System.Threading.Tasks;

    /// <summary>
    /// Handles one progress response per call and keeps per-call state in isInstalling and
    /// notApplicableDriverIds, so calls on one instance must not overlap.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class InstallResponseHandler : IInstallResponseHandler
    {
        private readonly ILogger Logger = LogManager.GetLogger(typeof(InstallResponseHandler));
        /// <summary>
        /// Supplies DbHandler for scan, inventory, notification and install-detail persistence, and
        /// MessageRouterManager for sending progress to the internal client.
        /// </summary>
        private readonly IDependentPluginHelper _dependentPluginHelper;
        /// <summary>
        /// Holds the ids of drivers whose ResultCode is InventoryFailed for the current final
        /// response; it is cleared and refilled by InitializeNotApplicableDrivers only when the
        /// response has driver progress.
        /// </summary>
        private readonly List<string> notApplicableDriverIds = new List<string>();
        /// <summary>
        /// Used only to read the latest restore point sequence number when install details are
        /// saved.
        /// </summary>
        private readonly ISystemRestore _systemRestore;

        /// <summary>
        /// True only while handling a response whose stage is Apply; it is reset in the finally
        /// block of every call, so GetDriverInstallationStatus sees it set only when the final
        /// response itself is at the Apply stage.
        /// </summary>
        private bool isInstalling;

        public InstallResponseHandler(IDependentPluginHelper dependentPluginHelper, ISystemRestore systemRestore)
        {
            _dependentPluginHelper = dependentPluginHelper;
            _systemRestore = systemRestore;
        }

        public void HandleDownloadInstallResponse(DriverUpdateProgressResponse driverUpdateProgress,
            SaBdbOperationResponse operationProgress)
        {
            DriverInstallInfo driverInstallInfo = driverUpdateProgress.DriverInstallInfo;
            try
            {
                Logger.Info($"Response came and Current Stage is {driverUpdateProgress.Stage} , " +
                            $"progress is {driverUpdateProgress.PercentageCompleted} is final response " +
                            $"{driverUpdateProgress.IsFinalResponse}");
                // Matches the current driver first by id and then by title, both case-insensitive;
                // currentDriver stays null when neither matches, and the stage handlers below then
                // update only the overall install info.
                string currentItem = driverUpdateProgress.DriverInstallInfo.ProgressItemId;
                string currentItemName = driverUpdateProgress.DriverInstallInfo.ProgressItemName;
                FileProgress currentDriver = DriverHelper.Instance.CurrentRequestInProgress.InstallFileProgress
                    .FirstOrDefault(x => (x.DriverId.EqualsIgnoreCase(currentItem)
                                         || x.DriverTitle.EqualsIgnoreCase(currentItemName)));
                driverInstallInfo.PercentCompleted = driverUpdateProgress.PercentageCompleted.ToString();
                // Converts the stage by its name; if the name is not a ProgressStage member,
                // Enum.Parse throws and control goes to the catch block, which sends to the client
                // only on the final response.
                ProgressStage eProgressStage = Enum.Parse<ProgressStage>(driverUpdateProgress.Stage.ToString());
                if (currentDriver != null)
                {
                    Logger.Info($"Current driver info is {currentDriver.DriverTitle} and " +
                                $" {currentDriver.PercentCompleted}");
                }

                // Stages not listed here, and DependencyDownload apart from its stage label, leave
                // per-driver progress unchanged.
                switch (eProgressStage)
                {
                    case ProgressStage.Download:
                        driverInstallInfo.CurrentStage = EDriverInstallationStatus.Download;
                        // Marks every driver in the request as DownloadStarted, not just the
                        // current one; drivers still at this status on the final response are
                        // turned into Failed with TimeOutError by UpdateFileProgressNotUsed.
                        UpdateDriverDetailsStatus(EDriverInstallationStatus.DownloadStarted);
                        break;
                    case ProgressStage.ProcessingDownloadedEntities:
                        UpdateDownloadingDrivers(currentDriver, driverInstallInfo);
                        break;
                    case ProgressStage.DependencyDownload:
                        driverInstallInfo.CurrentStage = EDriverInstallationStatus.Downloaded;
                        break;
                    case ProgressStage.Apply:
                        // Set before UpdateApplyDrivers so that the final-response block below
                        // skips its own UpdateResultData call and the feed file uses install exit
                        // codes instead of stage codes.
                        isInstalling = true;
                        UpdateApplyDrivers(driverUpdateProgress, operationProgress, currentDriver, driverInstallInfo);
                        break;
                    default:
                        break;
                }

                // Exposes the shared per-driver list on the response, so the client message, the
                // database save and the feed file all see the statuses set above.
                driverUpdateProgress.DriverInstallInfo.AllDriversProgress =
                    DriverHelper.Instance.CurrentRequestInProgress.InstallFileProgress;

                if (driverUpdateProgress.IsFinalResponse)
                {
                    // At the Apply stage UpdateApplyDrivers has already called UpdateResultData in
                    // this call; skipping it here keeps apply results from being mapped twice.
                    if (!isInstalling)
                    {
                        UpdateResultData(driverUpdateProgress, operationProgress, driverInstallInfo);
                    }

                    // Cancellation is checked before the error so a cancelled run is never
                    // reported as failed; clearing ErrorInfo also stops UploadLogIfFailed from
                    // uploading logs for it, because CurrentStage is Cancelled rather than Failed.
                    if (driverUpdateProgress.IsCancelled)
                    {
                        driverUpdateProgress.ErrorInfo = null;
                        driverInstallInfo.CurrentStage = EDriverInstallationStatus.Cancelled;
                        UpdateDriverDetailsStatus(EDriverInstallationStatus.Cancelled);
                    }
                    else if (null != driverUpdateProgress.ErrorInfo)
                    {
                        Logger.Info($"Error came in BDB Description is {driverUpdateProgress.ErrorInfo.Description} " +
                                    $"error code is {driverUpdateProgress.ErrorInfo.Code} ");
                        driverUpdateProgress.DriverInstallInfo.OverallErrorStatus = true;
                        driverInstallInfo.CurrentStage = EDriverInstallationStatus.Failed;
                        // Overwrites every driver's Status with Failed, replacing the per-driver
                        // results set by UpdateResultData, while their ResultCode values are kept.
                        UpdateDriverDetailsStatus(EDriverInstallationStatus.Failed);
                    }

                    // Both passes select drivers by ResultCode rather than Status, so they can
                    // still change the Status or code of InventoryFailed or password-set drivers
                    // after the cancel or error overrides above; they must run before the save so
                    // the stored rows carry the adjusted codes.
                    driverUpdateProgress = RecalculateInstallationStatusForNotApplicableDrivers(driverUpdateProgress);
                    driverUpdateProgress = UpdateCRMErrorCodesForPasswordSetDrivers(driverUpdateProgress);

                    Logger.Info("Saving the final response to DB.");
                    // Saving also decides on log upload from CurrentStage and ErrorInfo, so it has
                    // to follow the overrides above.
                    SaveDriverInstallationDetails(driverUpdateProgress);

                    GenerateDriverInstallFeedFile(driverUpdateProgress);
                    ProcessorNotification(driverUpdateProgress);
                }

                // Every response, final or not, is forwarded to the client after its state is
                // updated.
                SendMessageToClient(driverUpdateProgress);
            }
            catch (Exception ex)
            {
                Logger.Error("Error in updating the progress. " + ex.Message);
                if (driverUpdateProgress.IsFinalResponse)
                {
                    // On failure, only a final response is still forwarded so the client learns
                    // that the operation ended; intermediate progress that failed is dropped.
                    SendMessageToClient(driverUpdateProgress);
                }
            }
            finally
            {
                isInstalling = false;
                if (driverUpdateProgress.IsFinalResponse)
                {
                    // The CRM error code dictionary read by
                    // UpdateCRMErrorCodesForPasswordSetDrivers is cleared after the final
                    // response, whether it succeeded or threw.
                    DriverHelper.Instance.ResetDriverInstallCrmErrorCodeDictionary();
                }
            }
        }

        /// <summary>
        /// Processes notifications only for a scheduled launch when the last scan still has driver
        /// records, and deletes notifications whenever the last scan has none. A scheduled launch
        /// with zero records therefore only deletes, and a non-scheduled launch with records does
        /// nothing here.
        /// </summary>
        private void ProcessorNotification(DriverUpdateProgressResponse driverUpdateProgress)
        {
            Logger.Info("ProcessorNotification: for the scan");
            int lastScanRecords = _dependentPluginHelper.DbHandler.GetLastScanDriverDetails().Count;
            // The launch context comes from the first entry of the response's RequestDetails
            // collection; an empty collection counts as not scheduled.
            bool isScheduled = driverUpdateProgress.RequestDetails.Count > 0 &&
                              driverUpdateProgress.RequestDetails.FirstOrDefault()?.LaunchContext == ELaunchContext.Scheduled;
            if (isScheduled && lastScanRecords > 0)
            {
                _dependentPluginHelper.DbHandler.ProcessNotifications();
            }

            if (lastScanRecords == 0)
            {
                _dependentPluginHelper.DbHandler.DeleteNotifications();
            }
        }

        private void SendMessageToClient(DriverUpdateProgressResponse driverUpdateProgress)
        {
            MessageResponse progressResponse = DriverHelper.Instance.BuildMessageResponse(driverUpdateProgress);
            _dependentPluginHelper.MessageRouterManager.SendMessageToInternalClient(progressResponse);
        }

        /// <summary>
        /// TotalItemSize is set as a raw byte count, while CurrentItemSize is the downloaded bytes
        /// divided by 1024 twice and rounded to two decimals. For example, 5,242,880 bytes
        /// downloaded gives "5".
        /// </summary>
        private void UpdateDownloadingDrivers(FileProgress currentDriver, DriverInstallInfo driverInstallInfo)
        {
            Logger.Debug("Downloading method hit.");
            driverInstallInfo.TotalItemSize = Convert.ToString(driverInstallInfo.TotalBytesToDownload);
            driverInstallInfo.CurrentItemSize =
                Math.Round(Convert.ToDouble(driverInstallInfo.BytesDownloaded / 1024 / 1024,
                    CultureInfo.InvariantCulture), 2).ToString();
            driverInstallInfo.CurrentStage = EDriverInstallationStatus.Downloading;
            if (currentDriver != null)
            {
                currentDriver.DownloadedMB = $"{driverInstallInfo.CurrentItemSize} - {currentDriver.TotalFileSize}";
                // Percentage is downloaded over total bytes times 100, rounded to the nearest
                // integer: 31,457,280 of 41,943,040 bytes gives 75. Only an exact 100 moves the
                // driver to Downloaded.
                currentDriver.PercentCompleted =
                    (int)Math.Round((double)(100 * driverInstallInfo.BytesDownloaded) / driverInstallInfo.TotalBytesToDownload);
                Logger.Info($"Current driver download percent completed {currentDriver.PercentCompleted}");
                currentDriver.Status = EDriverInstallationStatus.Downloading;
                if (currentDriver.PercentCompleted == 100)
                {
                    currentDriver.Status = EDriverInstallationStatus.Downloaded;
                }
            }
        }

        /// <summary>
        /// Moves the overall stage and the current driver to Installing, shows the driver's
        /// download as complete, then delegates to UpdateResultData, which only acts when this is
        /// the final response.
        /// </summary>
        private void UpdateApplyDrivers(DriverUpdateProgressResponse driverUpdateProgress,
            SaBdbOperationResponse operationProgress, FileProgress currentDriver,
            DriverInstallInfo driverInstallInfo)
        {
            Logger.Debug("Installing method came..");
            driverInstallInfo.CurrentStage = EDriverInstallationStatus.Installing;
            if (null != currentDriver)
            {
                driverInstallInfo.TotalItemSize = driverInstallInfo.CurrentItemSize = currentDriver.TotalFileSize.ToString();
                // Both sides of the "downloaded - total" text are the total size, so the client
                // shows the full download once installing has begun.
                currentDriver.DownloadedMB = $"{currentDriver.TotalFileSize} - {currentDriver.TotalFileSize}";
                currentDriver.Status = EDriverInstallationStatus.Installing;
            }
            UpdateResultData(driverUpdateProgress, operationProgress, driverInstallInfo);
        }

        /// <summary>
        /// On the final response, it maps apply results onto drivers and marks leftovers as failed,
        /// then derives the overall outcome: any single Failed driver makes the whole run Failed
        /// with OverallErrorStatus true, otherwise it is Installed. Non-final responses are
        /// ignored.
        /// </summary>
        private void UpdateResultData(DriverUpdateProgressResponse driverUpdateProgress,
            SaBdbOperationResponse operationProgress, DriverInstallInfo driverInstallInfo)
        {
            if (driverUpdateProgress.IsFinalResponse)
            {
                // Apply results must be mapped before UpdateFileProgressNotUsed, so only drivers
                // with no result remaining in a download or pending status are turned into
                // time-outs.
                UpdateFinalResult(operationProgress);
                UpdateFileProgressNotUsed();
                if (DriverHelper.Instance.CurrentRequestInProgress.InstallFileProgress.Any
                    (x => (x.Status == EDriverInstallationStatus.Failed)))
                {
                    driverInstallInfo.CurrentStage = EDriverInstallationStatus.Failed;
                    driverInstallInfo.OverallErrorStatus = true;
                }
                else
                {
                    driverInstallInfo.CurrentStage = EDriverInstallationStatus.Installed;
                    driverInstallInfo.OverallErrorStatus = false;
                }
            }
        }

        /// <summary>
        /// Sets the same status on every driver in the current request, replacing whatever
        /// per-driver status each had.
        /// </summary>
        private void UpdateDriverDetailsStatus(EDriverInstallationStatus eDriverInstallationStatus)
        {
            Logger.Info($"Updating the driver status as {eDriverInstallationStatus}");
            DriverHelper.Instance.CurrentRequestInProgress.InstallFileProgress.ForEach(fileObj =>
            {
                fileObj.Status = eDriverInstallationStatus;
            });
        }

        /// <summary>
        /// Maps each component result in the extended apply result onto the driver whose DriverId
        /// equals the component's ReleaseId, using exact, case-sensitive equality. Results with no
        /// matching driver are skipped, and an empty or missing result list changes nothing. An
        /// exception is only logged, so drivers already processed keep their new values.
        /// </summary>
        private void UpdateFinalResult(SaBdbOperationResponse saBdbOperationResponse)
        {
            try
            {
                Logger.Info($">> UpdateFinalResult");
                ExtendedUpdatesApplyResult applyUpdatesResult = saBdbOperationResponse.ExtendedUpdatesApplyResult;
                if (applyUpdatesResult != null && applyUpdatesResult.UpdateComponentApplyResultList.Count > 0)
                {
                    Logger.Info($"Applying the final result as applyUpdatesResult is not null");
                    List<FileProgress> allDrivers = DriverHelper.Instance.CurrentRequestInProgress.InstallFileProgress;
                    foreach (ExtensibleUpdateComponentApplyResult updateResult in applyUpdatesResult
                                 .UpdateComponentApplyResultList)
                    {
                        Logger.Info($"ExtensibleApplyResultCode : {updateResult.Code} for Name : {updateResult.UpdateComponent.Name}");
                        FileProgress currentDriver =
                            allDrivers.FirstOrDefault(x => x.DriverId == updateResult.UpdateComponent.ReleaseId);
                        if (currentDriver != null)
                        {
                            switch (updateResult.Code)
                            {
                                // Unknown is treated the same as Success and counts as Installed.
                                case ExtensibleApplyResultCode.Unknown:
                                case ExtensibleApplyResultCode.Success:
                                    currentDriver.Status = EDriverInstallationStatus.Installed;
                                    break;
                                case ExtensibleApplyResultCode.InventoryFailed:
                                case ExtensibleApplyResultCode.CrcValidationFailed:
                                    // These drivers are later revisited when their ResultCode is
                                    // InventoryFailed:
                                    // RecalculateInstallationStatusForNotApplicableDrivers may
                                    // turn them into Installed or Failed from database contents;
                                    // CrcValidationFailed drivers keep NotApplicable.
                                    currentDriver.Status = EDriverInstallationStatus.NotApplicable;
                                    break;
                                case ExtensibleApplyResultCode.InvalidOperation:
                                    currentDriver.Status = EDriverInstallationStatus.Cancelled;
                                    break;
                                case ExtensibleApplyResultCode.CatalogDownloadFailed:
                                case ExtensibleApplyResultCode.CatalogDownloadError:
                                case ExtensibleApplyResultCode.DriverDownloadFailed:
                                case ExtensibleApplyResultCode.HashValidationFailed:
                                case ExtensibleApplyResultCode.PackageExtractionFailed:
                                case ExtensibleApplyResultCode.HashCompareFailed:
                                case ExtensibleApplyResultCode.RetryLimitReached:
                                case ExtensibleApplyResultCode.DependencyFailed:
                                case ExtensibleApplyResultCode.GeneralFailure:
                                case ExtensibleApplyResultCode.PlatformFailed:
#pragma warning disable CS0618 // Type or member is obsolete
                                // Password-set codes land here as Failed; their ResultCode keeps
                                // the code name, which UpdateCRMErrorCodesForPasswordSetDrivers
                                // later looks for to substitute a CRM code.
                                case ExtensibleApplyResultCode.BiosPasswordSet:
                                case ExtensibleApplyResultCode.BootAssetPasswordSet:
#pragma warning restore CS0618 // Type or member is obsolete
                                    currentDriver.Status = EDriverInstallationStatus.Failed;
                                    currentDriver.ErrorMessage = ErrorMessages.GenericErrorMessage;
                                    break;
                                case ExtensibleApplyResultCode.OperationCancelledByUser:
                                case ExtensibleApplyResultCode.Unrecognized:
                                    // User cancellation and unrecognized results are both reported
                                    // to the user as needing a reboot.
                                    currentDriver.Status = EDriverInstallationStatus.RebootRequired;
                                    currentDriver.ErrorMessage = ErrorMessages.DriversNeedsRebootMessage;
                                    break;
                                case ExtensibleApplyResultCode.InstallationCompletedRestartRequired:
                                    currentDriver.Status = EDriverInstallationStatus.RestartNeededAsStandardDriverUpdated;
                                    currentDriver.ErrorMessage = ErrorMessages.GenericErrorMessage;
                                    break;
                            }

                            // The raw code name is stored for every matched result, including
                            // codes the switch does not list, whose Status is left as it was;
                            // later steps compare ResultCode against these names.
                            currentDriver.ResultCode = updateResult.Code.ToString();
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.Error($" Error in applying the result: {exception.Message}");
            }
        }

        /// <summary>
        /// Persists all driver progress together with the restore point sequence number, session
        /// id, scan source and launch context of the current request; log upload is decided first
        /// from the same final state.
        /// </summary>
        private void SaveDriverInstallationDetails(DriverUpdateProgressResponse driverUpdateProgress)
        {
            UploadLogIfFailed(driverUpdateProgress);
            uint sequenceNumber = _systemRestore.GetRestorePointSequenceNumber(Constants.SoftwareDescription);
            Logger.Info($"Latest restore point sequence ID fetched by WMI query: {sequenceNumber}");

            var allDriversProgress = driverUpdateProgress?.DriverInstallInfo?.AllDriversProgress;
            // When the run holds exactly one driver and its type name matches Firmware or Bios
            // ignoring case, the stored sequence number becomes 0. A null type name makes the
            // comparison not true, so the fetched number is kept.
            if (allDriversProgress?.Count == 1 &&
                allDriversProgress?.FirstOrDefault()?.DriverTypeName
                    ?.EqualsAnyIgnoreCase(BradburyDriverTypeNames.Firmware.ToString(), BradburyDriverTypeNames.Bios.ToString()) == true)
            {
                Logger.Info($"Only BIOS/Firmware driver was installed. Hence restore point will not be saved");
                sequenceNumber = 0u;
            }

            _dependentPluginHelper.DbHandler.SaveDriverInstallDetails(
                driverUpdateProgress.DriverInstallInfo.AllDriversProgress, sequenceNumber,
                DriverHelper.Instance.CurrentRequestInProgress.SessionId,
                DriverHelper.Instance.CurrentRequestInProgress.RequestDetails.ScanSource,
                DriverHelper.Instance.CurrentRequestInProgress.RequestDetails.LaunchContext);
        }

        /// <summary>
        /// Uploads logs when the response carries ErrorInfo, or when the overall stage is Failed
        /// for a manual launch that is not a BIOS-update scan and not every driver ended with
        /// InstallationCompletedRestartRequired.
        /// </summary>
        private void UploadLogIfFailed(DriverUpdateProgressResponse driverUpdateProgress)
        {
            Logger.Info($"checking if failed");
            EDriverInstallationStatus overallInstallStatus = driverUpdateProgress.DriverInstallInfo.CurrentStage;
            // All returns true for an empty driver list, so with no drivers a Failed stage alone
            // never triggers an upload; only ErrorInfo would.
            bool isTpmErrorCodeExist = DriverHelper.Instance.CurrentRequestInProgress.InstallFileProgress.All(all =>
                                     (all.ResultCode == ExtensibleApplyResultCode.InstallationCompletedRestartRequired.ToString()));
            bool isSourceFromBiosUpdate = DriverHelper.Instance.CurrentRequestInProgress.RequestDetails.ScanSource == EScanSource.BiosUpdate;

            Logger.Info($"Overall install status is {overallInstallStatus}");
            if (driverUpdateProgress.ErrorInfo is not null ||
                (overallInstallStatus.EqualsAny(EDriverInstallationStatus.Failed) &&
                 DriverHelper.Instance.CurrentRequestInProgress.RequestDetails.LaunchContext == ELaunchContext.Manual &&
                 !isTpmErrorCodeExist && !isSourceFromBiosUpdate))
            {
                Logger.Info($"Uploading logs");
                // The upload runs on a thread-pool task that is not awaited, so the save continues
                // at once and failures inside the upload do not reach this handler's catch block.
                Task.Run(() => DriverUpdateDependencyResolver.InitializeDependencies.GetService<IUploadLogsHandler>().UploadLogsOnFailure(driverUpdateProgress.OperationCategory));
            }
        }

        /// <summary>
        /// Drivers still in Downloading, Pending or DownloadStarted on the final response never got
        /// an apply result, so they are marked Failed with a TimeOutError result code, which the
        /// feed maps to "_Download_Failure_37" when installing.
        /// </summary>
        private void UpdateFileProgressNotUsed()
        {
            Logger.Info($"Updating the final progress for those drivers where it was not successful");
            DriverHelper.Instance.CurrentRequestInProgress.InstallFileProgress
                .Where(x => x.Status == EDriverInstallationStatus.Downloading ||
                            x.Status == EDriverInstallationStatus.Pending ||
                            x.Status == EDriverInstallationStatus.DownloadStarted)
                .ToList().ForEach(fileObj =>
                {
                    fileObj.Status = EDriverInstallationStatus.Failed;
                    fileObj.ResultCode = DriverExitCode.TimeOutError.ToString();
                    Logger.Info($"Driver error out with details as " +
                                $"{fileObj.DriverId},{fileObj.DriverTitle},{fileObj.PercentCompleted}," +
                                $"{fileObj.Status},{fileObj.FileName}");
                });
        }

        /// <summary>
        /// Writes one file per final response, named with a local-time timestamp, containing a
        /// heading line and one tab-separated row per driver in DriverDetails. Any exception,
        /// including an Enum.Parse failure while building rows, is logged and no file is written.
        /// </summary>
        private void GenerateDriverInstallFeedFile(DriverUpdateProgressResponse driverUpdateProgressResponse)
        {
            Logger.Info("BEGIN : Generating Driver install feed file");
            try
            {
                StringBuilder installfeed = new StringBuilder();
                string feedPath = Path.Combine(FeedfileHelper.CreateDriverLogFileDirectoryIfNotPresent(), "DriverInstallFeed_"
                                                                                                  + DateTime.Now.ToString(AppConstants.FileTimeStampForClickFeed) + ".txt");
                // The heading is followed by a tab and a newline; the trailing whitespace of the
                // whole text is trimmed before writing.
                installfeed.Append(string.Format("{0}\t{1}",
                    AppConstants.DriverInstallFeedFileHeading
                    , Environment.NewLine));
                if (driverUpdateProgressResponse.DriverDetails.Count > 0)
                {
                    string sessionId = DriverHelper.Instance.CurrentRequestInProgress.SessionId;
                    installfeed = InstallFeedlist(driverUpdateProgressResponse, sessionId, installfeed);
                }

                FeedfileHelper.WriteFile(feedPath, installfeed.ToString().Trim());
                Logger.Info("END : Generating Driver install feed file");
            }
            catch (Exception ex)
            {
                Logger.Error($"Error in Generating Driver install feed file,  {ex.Message}");
            }
        }

        /// <summary>
        /// Builds one row per driver by appending each field followed by a tab, then a newline. If
        /// DriverInstallFeedFinalList returns null after an error, that driver contributes only a
        /// newline.
        /// </summary>
        private StringBuilder InstallFeedlist(DriverUpdateProgressResponse updateProgressResponse, string sessionId,
            StringBuilder driversInstallFeedData)
        {
            StringBuilder strDeviceDetails = FeedfileHelper.GetDeviceDetails();
            string installStatus = string.Empty;
            string installerStatus = string.Empty;
            string installationreturncode = string.Empty;
            foreach (DriverScanDetails driver in updateProgressResponse.DriverDetails)
            {
                string driverImportanceLevel = driver.DriverImportanceLevel;
                // BSOD-causing drivers skip their own result code and always get the Suppressed
                // mapping; their importance level gets a "-Suppressed" suffix only for this row
                // and is restored at the end of the loop.
                if (driver.IsBSodCausing)
                {
                    installStatus = GetDriverInstallationStatus(DriverExitCode.Suppressed.ToString(), DriverExitCode.Suppressed.ToString());
                    driver.DriverImportanceLevel = $"{driver.DriverImportanceLevel}-Suppressed";
                }
                else
                {
                    // installationreturncode comes from the per-driver progress matched by
                    // DriverId, and installerStatus is the overall stage name; both are then
                    // parsed as DriverExitCode names inside GetDriverInstallationStatus.
                    installationreturncode = updateProgressResponse.DriverInstallInfo.AllDriversProgress.FirstOrDefault(x => x.DriverId == driver.DriverId).ResultCode;
                    installerStatus = updateProgressResponse.DriverInstallInfo.CurrentStage.ToString();
                    installStatus = GetDriverInstallationStatus(installationreturncode, installerStatus);
                }

                DriverInstallFeedFinalList(driver, strDeviceDetails, installStatus, sessionId)
                    ?.ForEach(delegate (string item) { driversInstallFeedData.Append(item + "\t"); });
                driver.DriverImportanceLevel = driverImportanceLevel;
                driversInstallFeedData.Append(Environment.NewLine);
                Logger.Info(string.Format("Driver Name :{0}. Installation Status: {1} Installation  ErrorCode : {2}",
                    driver.DriverTitle, installerStatus, installationreturncode));
            }

            return driversInstallFeedData;
        }

        /// <summary>
        /// Field order defines the feed columns: device details, inventory version, status,
        /// importance, download URL, id, title, catalog version, release date, IC source, session
        /// id, BSOD version and rate, driver type and category. On an exception it logs and returns
        /// null.
        /// </summary>
        private List<string> DriverInstallFeedFinalList(DriverScanDetails item,
            StringBuilder strDeviceDetails, string installStatus, string sessionId)
        {
            List<string> driversInstallFeedData = null;
            try
            {
                // The IC source column is always written as Unknown.
                ICSource icSource = ICSource.Unknown;
                Logger.Info("BEGIN : Generating Install Driver feed final list");
                driversInstallFeedData = new List<string>
                {
                    strDeviceDetails.ToString(),
                    item.InventoryVersion.GetValueOrDefault(AppConstants.Unknown),
                    installStatus,
                    item.DriverImportanceLevel.GetValueOrDefault(AppConstants.Unknown),
                    item.DownloadUrl.GetValueOrDefault(AppConstants.Unknown),
                    item.DriverId.GetValueOrDefault(AppConstants.Unknown),
                    item.DriverTitle.GetValueOrDefault(AppConstants.Unknown),
                    item.CatalogVersion.GetValueOrDefault(AppConstants.Unknown),
                    DateTime.TryParse(item.DriverReleaseDate, CultureInfo.InvariantCulture,
                        DateTimeStyles.None, out DateTime dateTime)
                        ? dateTime.ToString(AppConstants.UtcTimeStampFormat)
                        : AppConstants.Unknown,
                    icSource.ToString(),
                    sessionId,
                    item.BsodVersion.GetValueOrDefault(AppConstants.Unknown),
                    item.BsodRate.GetValueOrDefault(AppConstants.Unknown),
                    item.DriverType.GetValueOrDefault(AppConstants.Unknown),
                    item.DriverCategory.GetValueOrDefault(AppConstants.Unknown)
                };
            }
            catch (Exception ex)
            {
                Logger.Error($"Error occurred while processing Driver feed final list " +
                             $"{ex.Message}" + $" for driver scan details of {item.FileName}");
            }

            return driversInstallFeedData;
        }

        /// <summary>
        /// Builds a status string from a prefix chosen by scan source (Silent for AutoUpdate, Auto
        /// otherwise) plus a suffix. Both arguments must be DriverExitCode member names, otherwise
        /// Enum.Parse throws to the feed generator's catch. When not installing, the suffix follows
        /// the stage code, and when installing it follows the per-driver error code; unlisted codes
        /// return the prefix alone.
        /// </summary>
        private string GetDriverInstallationStatus(string installationErrorCode, string installationStatusCode)
        {
            string driverInstallationStatus =
                DriverHelper.Instance.CurrentRequestInProgress.RequestDetails.ScanSource == EScanSource.AutoUpdate
                    ? AppConstants.Silent
                    : AppConstants.Auto;
            DriverExitCode driverExitCode =
                Enum.Parse<DriverExitCode>(installationStatusCode);
            DriverExitCode installationExitCode =
                Enum.Parse<DriverExitCode>(installationErrorCode);
            // Outside the Apply stage the stage code decides: a Cancelled stage with an AutoUpdate
            // source yields AppConstants.Silent followed by "_Download_Cancelled_2", while Aborted
            // or PkgFailed stages add nothing.
            if (!isInstalling)
            {
                switch (driverExitCode)
                {
                    case DriverExitCode.Aborted:
                    case DriverExitCode.PkgFailed:
                    case DriverExitCode.DownloadPkgHst:
                    case DriverExitCode.DownloadCatalogHst:
                        break;
                    case DriverExitCode.NoOperation:
                    case DriverExitCode.Cancelled:
                        driverInstallationStatus += "_Download_Cancelled_2";
                        break;
                    case DriverExitCode.Filedownloaded:
                    case DriverExitCode.Alreadydownloaded:
                        driverInstallationStatus += "_Download_Success_0";
                        break;
                    case DriverExitCode.DownloadFailed:
                    case DriverExitCode.BIOSHashCheckFailed:
                        // Download or BIOS hash failures get a failure suffix only when the error
                        // code is the HashValidationFailed name; otherwise the prefix is returned
                        // as is.
                        if (installationErrorCode == EDriverInstallationErrorCode.HashValidationFailed.ToString())
                        {
                            driverInstallationStatus += "_install_Failure_1";
                        }
                        break;
                    default:
                        break;
                }

                return driverInstallationStatus;
            }

            // During Apply the per-driver code decides: for example a RebootRequired code from a
            // manual scan yields AppConstants.Auto followed by "_install_Success_15".
            switch (installationExitCode)
            {
                case DriverExitCode.Success:
                case DriverExitCode.Aborted:
                case DriverExitCode.PkgFailed:
                case DriverExitCode.DownloadPkgHst:
                case DriverExitCode.DownloadCatalogHst:
                    driverInstallationStatus += "_install_Success_0";
                    break;
                case DriverExitCode.RebootRequired:
                    driverInstallationStatus += "_install_Success_15";
                    break;
                case DriverExitCode.InstallerFailed:
                case DriverExitCode.UnExpectedFail:
                    driverInstallationStatus += "_install_Failure_1";
                    break;
                case DriverExitCode.InstallerSuccess:
                case DriverExitCode.NoInstallerSuccess:
                    driverInstallationStatus += "_install_Success_4";
                    break;
                case DriverExitCode.Custominstaller:
                    driverInstallationStatus += "_install_Failure_26";
                    break;
                case DriverExitCode.CustominstallerExternal:
                    driverInstallationStatus += "_install_Failure_27";
                    break;
                case DriverExitCode.FormatDetectionFailed:
                    driverInstallationStatus += "_install_Failure_11";
                    break;
                case DriverExitCode.HeaderIntegrity:
                    driverInstallationStatus += "_install_Failure_10";
                    break;
                case DriverExitCode.DuplicateInstall:
                    driverInstallationStatus += "_install_Failure_8";
                    break;
                case DriverExitCode.HashFailed:
                    driverInstallationStatus += "_install_Failure_19";
                    break;
                case DriverExitCode.DepNotAvailable:
                    driverInstallationStatus += "_install_Failure_13";
                    break;
                case DriverExitCode.SignatureCheckFailed:
                    driverInstallationStatus += "_install_Failure_12";
                    break;
                case DriverExitCode.UnsupportedDependency:
                case DriverExitCode.DsiNotFound:
                    driverInstallationStatus += "_install_Failure_3";
                    break;
                case DriverExitCode.ConstraintsNotMet:
                    driverInstallationStatus += "_install_Failure_25";
                    break;
                case DriverExitCode.VerificationFailed:
                    driverInstallationStatus += "_install_Failure_9";
                    break;
                case DriverExitCode.Suppressed:
                    driverInstallationStatus += "_install_Suppressed_0";
                    break;
                case DriverExitCode.TimeOutError:
                    driverInstallationStatus += "_Download_Failure_37";
                    break;
                case DriverExitCode.IncorrectVolume:
                    driverInstallationStatus += "_install_Failure_38";
                    break;
                case DriverExitCode.LockedFiles:
                    driverInstallationStatus += "_install_Failure_39";
                    break;
                case DriverExitCode.DeletionError:
                    driverInstallationStatus += "_Download_Failure_40";
                    break;
                case DriverExitCode.BadExecutionEnv:
                    driverInstallationStatus += "_install_Failure_50";
                    break;
                case DriverExitCode.ClassRemovalError:
                    driverInstallationStatus += "_install_Failure_51";
                    break;
                case DriverExitCode.UPKGVerificationError:
                    driverInstallationStatus += "_install_Failure_52";
                    break;
                case DriverExitCode.UPKGModelUnsupported:
                    driverInstallationStatus += "_install_Failure_53";
                    break;
                case DriverExitCode.UPKGOSUnsupported:
                    driverInstallationStatus += "_install_Failure_54";
                    break;
                case DriverExitCode.UPKGCorrupt:
                    driverInstallationStatus += "_install_Failure_55";
                    break;
                case DriverExitCode.TorritixDownloadError:
                    driverInstallationStatus += "_install_Failure_56";
                    break;
                case DriverExitCode.InstallerNotFound:
                    driverInstallationStatus += "_install_Failure_28";
                    break;
                case DriverExitCode.NoOperation:
                case DriverExitCode.DownloadFailed:
                case DriverExitCode.BIOSHashCheckFailed:
                case DriverExitCode.NoUpdateFound:
                case DriverExitCode.Unsupported:
                case DriverExitCode.Filepresent:
                case DriverExitCode.DownloadFailedButFetchedPreviously:
                case DriverExitCode.RebootRequiredSkipped:
                case DriverExitCode.HandledInternally:
                case DriverExitCode.NotCompliant:
                case DriverExitCode.ClassDependency:
                case DriverExitCode.UpgradePass:
                case DriverExitCode.Queued:
                case DriverExitCode.RunOnceDependency:
                case DriverExitCode.NotApplicable:
                case DriverExitCode.NetworkFailed:
                case DriverExitCode.DPSucceedUAFailed:
                case DriverExitCode.NoUpdateFoundButFetchedPreviously:
                case DriverExitCode.Filedownloaded:
                case DriverExitCode.Alreadydownloaded:
                    break;
            }

            return driverInstallationStatus;
        }

        /// <summary>
        /// For drivers whose ResultCode is the BiosPasswordSet name and that have an entry in the
        /// CRM error code dictionary, the ResultCode is replaced by the
        /// EDriverInstallationErrorCode member named like the CRM code. A CRM code with no such
        /// member makes Enum.Parse throw, with no local catch here.
        /// </summary>
        private DriverUpdateProgressResponse UpdateCRMErrorCodesForPasswordSetDrivers(
            DriverUpdateProgressResponse driverUpdateProgressResponse)
        {
            Logger.Info($">> UpdateCRMErrorCodesForPwdSetDrivers");

            if (driverUpdateProgressResponse?.DriverInstallInfo == null)
            {
                Logger.Info("DriverUpdateProgressResponse param null.");
                return driverUpdateProgressResponse;
            }

            List<FileProgress> fileProgress = driverUpdateProgressResponse.DriverInstallInfo.AllDriversProgress;
            IReadOnlyDictionary<string, EOnPremManagerReturnCode> crmErrorCodeDictionary = DriverHelper.Instance.GetDriverInstallCrmErrorCode();

            // A null dictionary skips the update, but an empty one passes this check and simply
            // matches no driver below.
            if (fileProgress == null || (fileProgress.Count == 0) || (crmErrorCodeDictionary == null))
            {
                Logger.Info("fileProgress/CrmErrorCodeDictionary is null/empty. Hence not updating the CrmErrorCode");
                return driverUpdateProgressResponse;
            }

#pragma warning disable CS0618 // Type or member is obsolete
            List<string> biosPasswordRequiredDriverIds = fileProgress
                 .Where(x => x.ResultCode == ExtensibleApplyResultCode.BiosPasswordSet.ToString())?.Select(x => x.DriverId)?.ToList();
#pragma warning restore CS0618 // Type or member is obsolete
           
            if (biosPasswordRequiredDriverIds == null || (biosPasswordRequiredDriverIds.Count == 0))
            {
                Logger.Info("No BIOSPwdRequired drivers. Hence not updating the CrmErrorCode");
                return driverUpdateProgressResponse;
            }

            // Drivers with the password-set code but no dictionary entry keep the BiosPasswordSet
            // name as their ResultCode.
            foreach (var driver in fileProgress)
            {
                if (biosPasswordRequiredDriverIds.Contains(driver.DriverId) &&
                    crmErrorCodeDictionary.TryGetValue(driver.DriverId, out EOnPremManagerReturnCode crmErrorCode))
                {
                    driver.ResultCode = Enum.Parse<EDriverInstallationErrorCode>(crmErrorCode.ToString()).ToString();
                    Logger.Info($"Updating the ResultCode for {driver.DriverId} to {(int)crmErrorCode}");
                }
            }

            driverUpdateProgressResponse.DriverInstallInfo.AllDriversProgress = fileProgress;
            return driverUpdateProgressResponse;
        }

        /// <summary>
        /// Reclassifies drivers whose apply result was InventoryFailed by looking them up in the
        /// database, then returns the same response object. Errors are logged and the response is
        /// returned with whatever changes were already made.
        /// </summary>
        private DriverUpdateProgressResponse RecalculateInstallationStatusForNotApplicableDrivers(
                    DriverUpdateProgressResponse driverUpdateProgressResponse)
        {
            try
            {
                Logger.Info($">> RecalculateInstallationStatusForNotApplicableDrivers");
                InitializeNotApplicableDrivers(driverUpdateProgressResponse);
                // An empty id list means no driver had InventoryFailed and nothing is changed.
                if (notApplicableDriverIds != null && notApplicableDriverIds.Count == 0)
                {
                    Logger.Info($"No drivers were found with NotApplicable status");
                    return driverUpdateProgressResponse;
                }
                driverUpdateProgressResponse.DriverInstallInfo.AllDriversProgress.ForEach(fileObj =>
                {
                    if (notApplicableDriverIds.Contains(fileObj.DriverId))
                    {
                        GetInstallationStatusForNotApplicableDrivers(fileObj.DriverId, fileObj);
                    }
                });
            }
            catch (Exception ex)
            {
                Logger.Error($"Exception in " +
                    $"RecalculateInstallationStatusForNotApplicableDrivers : {ex.Message}");
            }
            return driverUpdateProgressResponse;
        }

        /// <summary>
        /// Refills notApplicableDriverIds from drivers whose ResultCode is the InventoryFailed
        /// name; when the response has no driver progress it returns before clearing, leaving the
        /// list unchanged.
        /// </summary>
        private void InitializeNotApplicableDrivers(DriverUpdateProgressResponse driverUpdateProgressResponse)
        {
            List<FileProgress> fileProgress = GetAllDriversProgressFromResponse(driverUpdateProgressResponse);
            if (fileProgress == null || (fileProgress.Count == 0))
            {
                Logger.Info("Param null. NotApplicable drivers not found");
                return;
            }

            notApplicableDriverIds.Clear();
            fileProgress.Where(x => x.ResultCode == ExtensibleApplyResultCode.InventoryFailed.ToString())
                    ?.ToList()?.ForEach(x => notApplicableDriverIds.Add(x.DriverId));
        }

        /// <summary>
        /// Returns an empty list when the response or its install info is null, and otherwise the
        /// stored list as is, which may itself be null.
        /// </summary>
        private List<FileProgress> GetAllDriversProgressFromResponse(DriverUpdateProgressResponse driverUpdateProgressResponse)
        {
            if ((driverUpdateProgressResponse == null) ||
                    (driverUpdateProgressResponse.DriverInstallInfo == null))
            {
                Logger.Info($"DriverUpdateProgressResponse or DriverInstallInfo is null. " +
                            $"Returning empty fileProgress");
                return new List<FileProgress>();
            }
            return driverUpdateProgressResponse.DriverInstallInfo.AllDriversProgress;
        }

        /// <summary>
        /// Decides the outcome by where the driver id is found. In the inventory table it is
        /// Installed with InstalledInPMPlugin and no message. In the last scan table only, it is
        /// Failed with FailedInOSEnvironment. In neither, it is Installed with
        /// NoUpdateFoundInPMPlugin. The inventory check wins when the id is in both tables, and
        /// each call queries the database again.
        /// </summary>
        private void GetInstallationStatusForNotApplicableDrivers(string driverId, FileProgress fileProgress)
        {
            if (IsDriverAvailable(_dependentPluginHelper.DbHandler.GetInventoryDetails(), driverId))
            {
                fileProgress.Status = EDriverInstallationStatus.Installed;
                fileProgress.ResultCode = EDriverInstallationErrorCode.InstalledInPMPlugin.ToString();
                fileProgress.ErrorMessage = String.Empty;
                Logger.Info($"Driver {driverId} is present in InventoryDetails table. New InstallationReturnCode value " +
                            $"is {fileProgress.ResultCode}");
            }
            else if (IsDriverAvailable(_dependentPluginHelper.DbHandler.GetLastScanDriverDetails(), driverId))
            {
                fileProgress.Status = EDriverInstallationStatus.Failed;
                fileProgress.ResultCode = EDriverInstallationErrorCode.FailedInOSEnvironment.ToString();
                fileProgress.ErrorMessage = ErrorMessages.GenericErrorMessage;
                Logger.Info($"Driver {driverId} is present in DriverScanDetails table. New InstallationReturnCode value " +
                            $"is {fileProgress.ResultCode}");
            }
            else
            {
                fileProgress.Status = EDriverInstallationStatus.Installed;
                fileProgress.ResultCode = EDriverInstallationErrorCode.NoUpdateFoundInPMPlugin.ToString();
                fileProgress.ErrorMessage = ErrorMessages.GenericErrorMessage;
                Logger.Info($"Driver {driverId} is neither present in InventoryDetails table, " +
                            $"nor in DriverScanDetails table." +
                            $" New InstallationReturnCode value is {fileProgress.ResultCode}");
            }
        }

        /// <summary>
        /// Matches driver ids with exact, case-sensitive equality; a null or empty list always
        /// gives false.
        /// </summary>
        private static bool IsDriverAvailable(List<DriverScanDetails> driverDetails, string driverId)
        {
            return driverDetails != null && driverDetails.Count > 0
                                                && driverDetails.Any(x => x.DriverId == driverId);
        }
    }
}
