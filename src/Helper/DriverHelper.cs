/*
 * Tracks the driver-operation requests queued in one shared helper instance and turns progress
 * reported by the update service into responses for the requesters. The first queued request is
 * treated as the one in progress. BuildDriverResponse maps each progress event and caches it.
 * BuildMessageResponse wraps it for callers and empties the queue on the final response.
 * CreateErrorResponse also ends the operation, marking install files as failed. Other members
 * persist scan results, build the service proxy settings, seed per-file install progress and keep
 * a per-release map of CRM error codes for drivers whose BIOS password is set.
 */
using Torritix.DCF.UA.Bradbury.API.Models;
using Torritix.DCF.UA.Bradbury.API.Updates;
using Torritix.DCF.UA.Bradbury.APIs.Enums;
using Torritix.DordeTor.Client.AgentContracts;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.DomainModel.DriverUpdate;
using Torritix.DordeTor.Client.DomainModel.Helpers;
using Torritix.DordeTor.Client.Plugin.DriverUpdate.Handler;
using Torritix.DordeTor.Client.Plugin.DriverUpdate.Interface;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.Utility;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Threading.Tasks;
using System.Web;

namespace Torritix.DordeTor.Client.Plugin.DriverUpdate.Helper
{
    /// <summary>
    /// Provides helper methods to validate operation related rules
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class DriverHelper
    {
        /// <summary>
        /// Object to be used for the lock statement
        /// </summary>
        private static readonly Object _lock = new Object();

        /// <summary>
        /// Singleton instance
        /// </summary>
        private static DriverHelper instance = null;

        /// <summary>
        /// Logger shared by every method of the single instance; most steps log their outcome
        /// instead of throwing.
        /// </summary>
        readonly ILogger Logger = LogManager.GetLogger(typeof(DriverHelper));

        /// <summary>
        /// Queue of requests attached to the current driver operation. Index 0 is the request in
        /// progress, and every later entry receives the same progress. It is emptied only by a
        /// final BuildMessageResponse or by CreateErrorResponse. None of the methods shown lock it.
        /// </summary>
        readonly List<RequestWrapper> _requestDetails = new List<RequestWrapper>();

        /// <summary>
        /// Map from driver release id to the CRM return code recorded for it. Entries persist
        /// across operations until ResetDriverInstallCrmErrorCodeDictionary is called.
        /// </summary>
        private readonly Dictionary<string, EOnPremManagerReturnCode> driverInstallCrmErrorCodeDictionary;


        /// <summary>
        /// Private ctor to avoid instantiation other then the GetInstance method
        /// </summary>
        private DriverHelper() {
            // Created once per instance, so the map lives as long as the singleton.
            driverInstallCrmErrorCodeDictionary = new Dictionary<string, EOnPremManagerReturnCode>();
        }

        /// <summary>
        /// This Gets a singleton instance of the helper class
        /// </summary>
        public static DriverHelper Instance
        {
            // Lazy creation is done under _lock so that concurrent first callers cannot build two
            // instances and split the queue between them.
            get
            {
                // The lock is held for the null check and the return. After creation, each access
                // still takes the lock briefly.
                lock (_lock)
                {
                    if (instance == null)
                    {
                        instance = new DriverHelper();
                    }
                    return instance;
                }
            }
        }

        /// <summary>
        /// This determines the new and update operation 
        /// </summary>
        /// <param name="operationType"></param>
        /// <returns></returns>
        public DriverOperationStatus CanPerformOperation(EDriverOperationCategory operationType)
        {
            // The category argument is only logged. The result depends solely on whether any
            // request is already queued.
            Logger.Info($"Checking if another operation is in progress of the same category or not.operation type passed is  {operationType} ");
            // An empty queue means nothing is running, so the caller starts a new operation.
            // Otherwise the caller joins the running one and receives its updates.
            if (_requestDetails.Count == 0)
            {
                return DriverOperationStatus.NewOperation;
            }

            return DriverOperationStatus.UpdateOperation;
        }

        /// <summary>
        /// Gets the list of queued request details
        /// </summary>
        /// <returns></returns>
        public List<RequestWrapper> GetRequestDetailList()
        {
            // Returns the live list rather than a copy, so changes the caller makes alter the
            // queue itself.
            return _requestDetails;
        }

        /// <summary>
        /// Gets or sets the BDB agent instance
        /// </summary>
        public Torritix.Client.Framework.Interfaces.IAgent Agent { get; set; }

        /// <summary>
        /// Gets the request source that is currently in progress
        /// </summary>
        public RequestWrapper CurrentRequestInProgress { get { return _requestDetails.FirstOrDefault(); } }

        /// <summary>
        /// This will add the request detail the the queue
        /// </summary>
        /// <param name="requestDetails"></param>
        public void AddRequestDetail(RequestWrapper requestDetails)
        {
            // Appends to the end; the request only becomes CurrentRequestInProgress if the queue
            // was empty beforehand.
            _requestDetails.Add(requestDetails);
        }

        /// <summary>
        /// Gets the current progress information of the triggered driver operation
        /// </summary>
        public DriverUpdateProgressResponse CurrentOperationProgress { get; protected set; }

        /// <summary>
        /// This will build the response to send update to the all request source
        /// </summary>
        /// <param name="operationProgress"></param>
        /// <returns></returns>
        public DriverUpdateProgressResponse BuildDriverResponse(OperationProgressChangedEventArgs operationProgress
            , out SaBdbOperationResponse bdbOperationResponse)
        {
            // The out value is always assigned, even when no progress is given, so callers can
            // read it unconditionally.
            bdbOperationResponse = new SaBdbOperationResponse();
            DriverUpdateProgressResponse progress = new DriverUpdateProgressResponse();

            if (operationProgress != null)
            {
                // Every queued requester is listed, so a single progress event serves all of them.
                progress.RequestDetails = _requestDetails.Select(x => x.RequestDetails).ToList();
                // Maps the service category to the local enum by member name. A name with no local
                // match falls back to Scan rather than failing.
                progress.OperationCategory = Enum.TryParse(operationProgress.OperationInfo.OperationCategory.ToString(), out EDriverOperationCategory result)
               ? result : EDriverOperationCategory.Scan;
                progress.IsCancelled = operationProgress.IsCancelled;
                progress.IsCancellationRequested = operationProgress.IsCancellationRequested;
                // ProgressCompletion is a fraction. Convert.ToInt32 rounds half to even, so 0.125
                // gives 12.5, which becomes 12, and 0.135 gives about 13.5, which becomes 14.
                progress.PercentageCompleted = Convert.ToInt32(operationProgress.ProgressCompletion * 100);
                progress.IsFinalResponse = operationProgress.IsFinalResponse;
                // The stage string is parsed by enum name. An unknown or null stage falls back to
                // Stage_initialize.
                progress.Stage = Enum.TryParse(operationProgress.Stage, out EDriverProgressStage stageResult)
                    ? stageResult : EDriverProgressStage.Stage_initialize;
                progress.StageCompletion = operationProgress.StageCompletion;

                progress.DriverOperationInfo = new DriverOpInfo()
                {
                    CurrentProgress = Convert.ToInt32(operationProgress.ProgressCompletion * 100),
                    OperationId = operationProgress.OperationInfo.OperationId,
                    OperationName = operationProgress.OperationInfo.OperationName,
                    Owner = operationProgress.OperationInfo.Owner,
                };
                // Error details are copied only when the service reports one, so ErrorInfo stays
                // unset on normal progress.
                if (operationProgress.ErrorInfo != null)
                {
                    progress.ErrorInfo = new ErrorDetails
                    {
                        ErrorNumber = operationProgress.ErrorInfo.Code,
                        Description = operationProgress.ErrorInfo.Message,
                        Recovery = operationProgress.ErrorInfo.IsRecoverable,
                    };
                }

                // Only scan and download/install categories add data. Any other category leaves
                // the response with the common fields only.
                switch (operationProgress.OperationInfo.OperationCategory)
                {                    
                    case OperationCategory.ScanUpdates:
                        // Applicable-update data is passed back through the out parameter only on
                        // the final scan event.
                        if (operationProgress.IsFinalResponse) {
                            bdbOperationResponse.ExtendedApplicableUpdatesData = operationProgress.ExtendedApplicableUpdatesData;
                        }
                        break;
                    case OperationCategory.UpdatesDownload:
                    case OperationCategory.UpdatesDownloadAndInstall:
                    case OperationCategory.UpdatesInstall:
                        {
                            // Download and install events also carry item and byte counters,
                            // handled separately.
                            ProcessInstallInfo(ref progress, operationProgress, ref bdbOperationResponse);
                        }
                        break;
                }
            }
            else
            {
                // A null event still yields an empty progress object, which is cached and returned
                // below.
                Logger.Info("Progress received from BDB is null");
            }

            // Cached so later callers can read the latest state. BuildMessageResponse or
            // CreateErrorResponse reset it to null when the operation ends.
            CurrentOperationProgress = progress;

            return progress;
        }

        /// <summary>
        /// This will build the response to send update to the all request source
        /// </summary>
        /// <param name="driverUpdateProgressResponse"></param>
        /// <returns></returns>
        public MessageResponse BuildMessageResponse(DriverUpdateProgressResponse driverUpdateProgressResponse)
        {
            // Expects a non-null progress object, as returned by BuildDriverResponse.
            Logger.Info($"building  message response for the other plugin, and progress done {driverUpdateProgressResponse.PercentageCompleted}");

            MessageResponse response = new MessageResponse();
            response.ErrorDetails = driverUpdateProgressResponse.ErrorInfo;
            response.Progress = driverUpdateProgressResponse.PercentageCompleted;
            // The requester list is copied before the queue may be cleared below, so the final
            // response still names everyone who was waiting.
            response.RequestDetails = GetRequestDetails();
            response.ResponseData = driverUpdateProgressResponse;

            if (driverUpdateProgressResponse.IsFinalResponse)
            {
                Logger.Info("Final response came clearing the request details");

                // On the final response the operation is over. Clearing the queue makes the next
                // CanPerformOperation report NewOperation.
                _requestDetails.Clear();
                CurrentOperationProgress = null;
            }

            return response;
        }


        /// <summary>
        /// This will save the driver scan details
        /// </summary>
        /// <param name="driverScanDetails"></param>
        /// <returns></returns>
        public IEnumerable<DriverScanDetails> SaveDriverScanDetails(List<DriverScanDetails> driverScanDetails,
            EDriverScanStatus scanStatus, IUploadLogsHandler uploadLogsHandler, IDbHandler dbHandler)
        {
            // Logs are uploaded only after a successful scan launched in-app and not silently.
            // This path reads CurrentRequestInProgress, so a request must be queued.
            if (scanStatus == EDriverScanStatus.Success) {
                if (CurrentRequestInProgress.RequestDetails.LaunchContext == ELaunchContext.InApp && CurrentRequestInProgress.RequestDetails.ScanSource != EScanSource.Silent)
                {
                // The upload runs in the background without being awaited, so saving is not
                // delayed and upload errors are not seen here.
                Task.Run(() => { uploadLogsHandler.UploadLogsOnFailure(EDriverOperationCategory.Scan); });
                }
            }
            // One scan record is saved per queued requester, each with its own session id, source
            // and start time. The same detail list is also saved once per requester.
            foreach (RequestWrapper requestDetails in Instance.GetRequestDetailList())
            {
                DriverScan scan = new DriverScan()
                {
                    AvailableDriversForUpdate = driverScanDetails.Count,
                    ScanType = requestDetails.RequestDetails.ScanSource,
                    LaunchContext = requestDetails.RequestDetails.LaunchContext,
                    SessionId = requestDetails.SessionId,
                    Status = scanStatus,
                    StartTime = requestDetails.DriverScanStartTime,
                };
                bool success = dbHandler.SaveDriverScan(scan);
                Logger.Info($"Done updating the driver scan info  and result is {success} and for source {requestDetails.RequestDetails.ScanSource}");

                success = dbHandler.SaveDriverScanDetails(driverScanDetails);

                Logger.Info($"Done saving the driver details and result is {success} and for source {requestDetails.RequestDetails.ScanSource}");
            }

            Logger.Info("Saving for all request details done.");

            // Returns the input list unchanged; save failures are only logged.
            return driverScanDetails;
        }

        /// <summary>
        /// Gets the Error Response
        /// </summary>
        /// <returns></returns>
        public MessageResponse CreateErrorResponse(string errorCode, string description, int code, bool isRecovery = true, OperationProgressChangedEventArgs operationProgress = null)
        {
           
            // Progress is 100 and IsFinalResponse is true so that receivers treat the error as the
            // end of the operation.
            var response= new MessageResponse()
            {
                ErrorDetails = new ErrorDetails
                {
                    ErrorNumber = errorCode,
                    Description = description,
                    Code = code,
                    Recovery = isRecovery
                },
                Progress = 100,
                RequestDetails = GetRequestDetails(),
                ResponseData = new DriverUpdateProgressResponse
                { IsFinalResponse = true }
            };
            // When a progress event is supplied, the full mapped state replaces the bare response
            // data. It is still forced to final and stamped with the service version.
            if (operationProgress != null)
            {
                DriverUpdateProgressResponse progress = BuildDriverResponse(operationProgress, out SaBdbOperationResponse _);

                progress.IsFinalResponse = true;
                progress.BDBServiceVersion = AppConstants.BDBServiceVersion;
                response.ResponseData = progress;
            }
            // Reads the first queued request, so at least one must be queued when this is called.
            var operationType = CurrentRequestInProgress.OperationType;
            // For install operations the response data is replaced again, this time by the
            // per-file list. That overrides any progress built just above.
            if (operationType == EDriverOperationCategory.DriversInstall || operationType == EDriverOperationCategory.UpdatesDownloadAndInstall)
            {
                DriverUpdateProgressResponse progress = new DriverUpdateProgressResponse
                {
                    IsFinalResponse = true
                };
                // Every tracked file is marked Failed with the generic message, including files
                // that had already finished. The list must have been created, for example by
                // InsertFileProgress.
                CurrentRequestInProgress.InstallFileProgress.ForEach(x =>
                {
                    x.Status = EDriverInstallationStatus.Failed;
                    x.ErrorMessage = ErrorMessages.GenericErrorMessage;
                });

                progress.DriverInstallInfo.AllDriversProgress = CurrentRequestInProgress.InstallFileProgress;
                progress.OperationCategory = operationType;

                response.ResponseData = progress;
            }

            // ErrorDetails is always set above, so this clears the queue and cached progress. The
            // next request therefore starts a new operation.
            if (response.ErrorDetails != null)
            {
                _requestDetails.Clear();
                CurrentOperationProgress = null;
            }

            return response;
        }

        /// <summary>
        /// This will get the proxy information for BDB
        /// </summary>
        /// <param name="proxy"></param>
        /// <returns></returns>
        public ProxyInfo GetBdbProxyInfo(Proxy proxy)
        {
            // Stays null unless a user name is given. A proxy without credentials therefore
            // produces no ProxyInfo.
            ProxyInfo bdbProxyInfo = null;
            ProxyCredential proxyCredential = new ProxyCredential();
            proxyCredential.UserName = proxy.ProxyUserName;
            proxyCredential.Credential = proxy.ProxySecretCode;
            // The address is URL-decoded unless it is null or empty, which pass through unchanged.
            string address = string.IsNullOrEmpty(proxy.ProxyAddress) ? proxy.ProxyAddress : HttpUtility.UrlDecode(proxy.ProxyAddress);
            if (proxy.ProxyAddress != null && !proxy.ProxyAddress.StartsWith("http://") && !proxy.ProxyAddress.StartsWith("https://"))
            {
                address = "http://" + address;
            }
            if (proxy.ProxyUserName != null)
            {
                if (proxy.ProxyUserName.Contains('\\') && proxy.ProxyUserName.Split('\\').Length > 0)
                {
                    proxyCredential.Domain = proxy.ProxyUserName.Split('\\')[0];
                }
                // A "user@domain" name takes the part after '@'. Because this runs second, it
                // overrides the backslash form when both appear.
                if (proxy.ProxyUserName.Contains('@') && proxy.ProxyUserName.Split('@').Length > 1)
                {
                    proxyCredential.Domain = proxy.ProxyUserName.Split('@')[1];
                }
                bdbProxyInfo = new ProxyInfo();
                bdbProxyInfo.Credential = proxyCredential;
                // Address and port are joined as "address:port" and validated before building the
                // Uri. An invalid result discards the whole ProxyInfo, credentials included.
                if (string.IsNullOrEmpty(address) || !Uri.IsWellFormedUriString(string.Format("{0}:{1}", address, proxy.ProxyPort), UriKind.RelativeOrAbsolute))
                {
                    bdbProxyInfo = null;
                    Logger.Info("Proxy is not valid URI.");
                }
                else
                {
                    bdbProxyInfo.Address = new Uri(string.Format("{0}:{1}", address, proxy.ProxyPort));
                }
            }
            return bdbProxyInfo;
        }

        /// <summary>
        /// Inserts the file progess details to the driver details object
        /// </summary>
        /// <param name="driverScanDetails"></param>
        public void InsertFileProgress(List<DriverScanDetails> driverScanDetails)
        {
            try
            {
                // Creates the file list on first use so repeated calls append to it. A missing
                // current request raises an exception, which the catch below only logs.
                if (Instance.CurrentRequestInProgress.InstallFileProgress == null)
                {
                    Instance.CurrentRequestInProgress.InstallFileProgress = new List<FileProgress>();
                }

                foreach (DriverScanDetails downloadDetail in driverScanDetails)
                {
                    Logger.Info($"Adding file progress for driver id {downloadDetail.RecordID} ");
                    // DriverSize is parsed with the invariant culture, so a decimal point is
                    // expected whatever the machine locale.
                    double size = Convert.ToDouble(downloadDetail.DriverSize, CultureInfo.InvariantCulture);
                    // For DriverSize "5242880", TotalFileSize is 5242880/1024/1024 = 5 and
                    // DownloadedMB is "0 - 5.24288", because the two use different divisors.
                    FileProgress progress = new FileProgress()
                    {
                        DriverId = downloadDetail.DriverId,
                        RecordID = downloadDetail.RecordID,
                        FileUniqueId = downloadDetail.FileUniqueId,
                        PercentCompleted = 0,
                        FileName = Path.GetFileName(downloadDetail.FileName),
                        TotalFileSize = Convert.ToSingle(Math.Round((size / 1024 / 1024), 2)),
                        
                       Status = EDriverInstallationStatus.DownloadInProgress,
                        ErrorMessage = string.Empty,
                        DriverTitle = downloadDetail.DriverTitle,
                        DownloadedMB = "0 - " + (size * 0.000001).ToString(),
                        DriverTypeName = downloadDetail.DriverTypeName,
                        
                    };

                  

                    // Entries are appended one by one. If a later driver's size fails to parse,
                    // the earlier entries remain and the rest are skipped.
                    Instance.CurrentRequestInProgress.InstallFileProgress.Add(progress);
                }
            }
            catch (Exception ex)
            {
                // Errors are swallowed, so callers cannot tell whether the list is complete.
                Logger.Error("Error in  file progress. " + ex.Message);
            }
        }


        /// <summary>
        /// Method to check whether BIOS password feature is enabled or disabled
        /// </summary>
        /// <param name="policyManager"></param>
        /// <returns>feature state</returns>
        public bool IsBiosPasswordSupportFeatureAvailable(IPolicyManager policyManager)
        {
            // Blocks the calling thread on the async policy lookup. The state is always queried
            // for the Scheduler context, and a null manager means disabled.
            bool featureState = policyManager != null ? policyManager.GetFeatureStateAsync(EFeatureName.BiosPasswordSupport,
                ELaunchContext.Scheduler).ConfigureAwait(false).GetAwaiter().GetResult() : false;
            Logger.Info($"IsBiosPwdSupportFeatureAvailable value is {featureState}");
            return featureState;
        }

        /// <summary>
        /// Returns a map of driverId and its corresponding error code
        /// Ex: driver with id xyz have incorrect bios password, so got error code cannot_authenticate_bios_password (1024), 
        /// using this code app queries CRM to enable SigCheck plugin result webpage based on locale.
        /// </summary>
        /// <returns>Map</returns>
        public IReadOnlyDictionary<string, EOnPremManagerReturnCode> GetDriverInstallCrmErrorCode() {
            // Exposes the live map read-only; later Set or Reset calls are visible through the
            // returned reference.
            return driverInstallCrmErrorCodeDictionary;
        }

        /// <summary>
        /// Sets driver install error code for updating SL-CRM after successful install.
        /// </summary>
        /// <param name="torritixComponent"></param>
        /// <param name="crmErrorCode"></param>
        public void SetDriverInstallCrmErrorCode(List<TorritixUpdatePackageInfo> torritixComponent, EOnPremManagerReturnCode crmErrorCode)
        {
            // Only components whose BIOS password status is Set get a code; all others are
            // ignored.
            var passwordSetDriversList = GetPasswordSetDriversList(torritixComponent);
            if (passwordSetDriversList == null || !passwordSetDriversList.Any()) {
                Logger.Info("No PwdSet drivers found in the request");
                return;
            }
            passwordSetDriversList.ToList().ForEach(id =>
            {
                // TryAdd keeps the first code stored for a release id, so later codes for the same
                // id are dropped until the map is reset.
                if (driverInstallCrmErrorCodeDictionary.TryAdd(id.ReleaseId, crmErrorCode)) {
                    Logger.Info($"Crm error code {(int)crmErrorCode} added for driverId {id.ReleaseId}");
                }
           });
            return;
        }

        /// <summary>
        /// Resets driver install error code for updating SL-CRM after successful install.
        /// </summary>
        public void ResetDriverInstallCrmErrorCodeDictionary() {
            // Clears all entries, letting the next SetDriverInstallCrmErrorCode record fresh codes
            // for the same release ids.
            this.driverInstallCrmErrorCodeDictionary?.Clear();
        }

        /// <summary>
        /// Filters and returns a list of drivers with "BiosPasswordSet" flag is true, if not returns null
        /// </summary>
        /// <returns>A list of drivers with bios password set as true</returns>
        public static IEnumerable<TorritixUpdatePackageInfo> GetPasswordSetDriversList(List<TorritixUpdatePackageInfo> torritixComponent)
        {
            // Null input is the only case that returns null. Otherwise the result is a list, which
            // may be empty.
            if (torritixComponent == null ) return null;

            // Equals compares the status value, so only entries that are exactly Set are kept.
            var passwordSetDriversList = torritixComponent.Where(
                    x => x.IsBiosPasswordSet.Equals(BiosPasswordStatus.Set));
            if (passwordSetDriversList == null) {
                return null;
            }

            // Materialized so the result does not re-run the filter or reflect later changes to
            // the input list.
            return passwordSetDriversList.ToList();
        }

        /// <summary>
        /// This will process the driver install info and create the progress
        /// </summary>
        /// <param name="progress"></param>
        /// <param name="operationProgress"></param>
        /// <param name="bdbOperationResponse"></param>
        private void ProcessInstallInfo(ref DriverUpdateProgressResponse progress, OperationProgressChangedEventArgs operationProgress,
            ref SaBdbOperationResponse bdbOperationResponse)
        {
            // Called only for download and install categories, which carry DriverInstallationInfo.
            Logger.Debug("Processing the driver install info from BDB.");
            // Replaces any earlier install info. Each event gives the counters as the service
            // reported them, with no accumulation.
            progress.DriverInstallInfo = new DriverInstallInfo()
            {
                BytesDownloaded = operationProgress.DriverInstallationInfo.BytesDownloaded,
                CurrentItemNumber = operationProgress.DriverInstallationInfo.CurrentItem,
                ProgressItemId = operationProgress.DriverInstallationInfo.ProgressItemId,
                ProgressItemName = operationProgress.DriverInstallationInfo.ProgressItemName,
                ProgressSequence = operationProgress.DriverInstallationInfo.ProgressSequence,
                TotalBytesToDownload = operationProgress.DriverInstallationInfo.TotalBytesToDownload,
                TotalItemNumber = operationProgress.DriverInstallationInfo.TotalItems,
            };

            // Attaches the scan details stored on the first queued request, so a request must be
            // queued while install progress arrives.
            progress.DriverDetails = Instance.CurrentRequestInProgress.DriverScanDetails;

            // Download and apply results reach the caller only with the final event, through the
            // out parameter of BuildDriverResponse.
            if (operationProgress.IsFinalResponse)
            {
                bdbOperationResponse.ExtendedUpdatesApplyResult = operationProgress.ExtendedUpdatesApplyResult;
                bdbOperationResponse.UpdatesDownloadResult = operationProgress.UpdatesDownloadResult;
            }
        }

        /// <summary>
        /// Returns a snapshot of the requesters' details; later changes to the queue do not affect
        /// the returned list.
        /// </summary>
        private List<RequestDetails> GetRequestDetails()
        {
            return _requestDetails.Select(x => x.RequestDetails).ToList();
        }
    }
}
