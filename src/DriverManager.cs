/*
 * Exposes driver scan, cancel, download and install operations as a plugin, and turns each request
 * into an ordered flow of steps (a precheck step, then the scan, install or download step) handed
 * to the flow manager. Dependencies are resolved on a background task when the plugin starts, and
 * most collaborators are looked up again through the plugin resolver on each access. Progress
 * comes back through NotifyAsync, which raises DriverProgressChangedEvent. The blocking
 * ScanAsync() and DownloadInstallAsync(list) overloads hook a handler to that event, start the
 * flow, then wait on waitForScanComplete. ResetState releases that wait after a final, cancelled,
 * failed or timed-out result, so the last progress response is returned to the caller.
 */
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Interfaces;
using Torritix.DCF.UA.Bradbury.API.Interfaces;
using Torritix.DCF.UA.Bradbury.APIs.Enums;

using Torritix.DordeTor.Client.AgentContracts;
using Torritix.DordeTor.Client.Agent.CustomCatalogManager.Interface;
using Torritix.DordeTor.Client.Diagnostics;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.DomainModel.AppCategory;
using Torritix.DordeTor.Client.DomainModel.DriverUpdate;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.MessageRouter;
using Torritix.DordeTor.Client.Plugin.DriverUpdate.Helper;
using Torritix.DordeTor.Client.Plugin.DriverUpdate.Interface;
using Torritix.DordeTor.Client.RestFramework.Contract;
using Torritix.DordeTor.Client.ServiceRegistry;
using Torritix.DordeTor.Client.Utilities;
using Torritix.DordeTor.Client.Utilities.Contracts;

using Microsoft.Extensions.DependencyInjection;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Torritix.DordeTor.Client.Plugin.DriverUpdate
{
    /// <summary>
    /// New SA Driver scan plugin
    /// </summary>
    [SupportedOSPlatform("windows")]
    [Plugin(PluginId, PluginName, Version = PluginVersion)]
    [Descriptor(Description = PluginDesc)]
    [Publisher(Name = PublisherCompany, Website = PublisherWebsite, Support = PublisherSupport)]
    [PublishedInterface(typeof(IDriverManager))]
    [PluginRequires(Id = "{7c9e6679-7425-40de-944b-e07fc1f90ae7}", Version = "1.0")]
    [PluginRequires(Id = "{90fc112c-d4d6-48f7-8388-17bd13e16a38}", Version = "1.0")]
    public sealed class DriverManager : IDriverManager
    {
        #region "Declaration"
        /// <summary>
        /// One logger per instance, tagged with this type, used by every method here for progress
        /// and error messages.
        /// </summary>
        private readonly ILogger Logger = LogManager.GetLogger(typeof(DriverManager));

        /// <summary>
        /// Created unsignalled, so WaitOne in RunDriverScan and DownloadAndInstallDrivers blocks
        /// until ResetState calls Set; being auto-reset, each Set releases one waiter and then
        /// clears itself.
        /// </summary>
        private readonly AutoResetEvent waitForScanComplete = new AutoResetEvent(false);

        /// <summary>
        /// Static, so the single retry allowed in ProcessCustomCatalogAsync is counted across all
        /// instances; it goes back to 0 on every exit path of that method except the retry branch.
        /// </summary>
        private static int customCatalogRetryCount = 0;

        /// <summary>
        /// Shared result slot: the progress handlers write the latest response here, and the
        /// blocking overloads read it after the wait ends, so the scan path and the install path
        /// both overwrite the same value.
        /// </summary>
        private DriverUpdateProgressResponse driverUpdateProgressResponse;

        /// <summary>
        /// The six dependencies below stay null until OnDriverManagerPluginStart assigns them, so
        /// any call that arrives before that background task finishes cannot reach the flow
        /// manager, router or handlers.
        /// </summary>
        private IFlowManager flowManager { get; set; }

        private IMessageRouterManager messageRouter { get; set; }

        private IExternalHandler externalHandler { get; set; }

        private ICustomCatalogHandler CustomCatalogHandler { get; set; }

        private IPluginResolver PluginResolver { get; set; }

        private ISystemRestoreHandler SystemRestoreHandler { get; set; }

        /// <summary>
        /// Resolved again on every access from the agent stored by the constructor; the "as" cast
        /// gives null if the resolver returns something that is not an ICentralDataStore.
        /// </summary>
        public ICentralDataStore CentralDataStore
        {
            get { return PluginResolver.GetInternalPlugin(DriverHelper.Instance.Agent, typeof(ICentralDataStore)) as ICentralDataStore; }
        }

        /// <summary>
        /// Resolved on each access in the same way as CentralDataStore; here it is only passed to
        /// the custom catalog handler.
        /// </summary>
        public IMyAccount MyAccount
        {
            get
            {
                return PluginResolver.GetInternalPlugin(DriverHelper.Instance.Agent, typeof(IMyAccount)) as IMyAccount;
            }
        }

        /// <summary>
        /// Read from the dependency container on every access; it tracks the progress timeouts
        /// registered under EMessageTrackerkey.DriverScan.
        /// </summary>
        public static IMessageTracker MessageTracker => DriverUpdateDependencyResolver.InitializeDependencies.GetService<IMessageTracker>();

        /// <summary>
        /// Resolved on each access; it is used only to register the catalog-change scan job.
        /// </summary>
        private IScheduler Scheduler
        {
            get { return PluginResolver.GetInternalPlugin(DriverHelper.Instance.Agent, typeof(IScheduler)) as IScheduler; }
        }
        #endregion
        #region "Constants"

        /// <summary>
        /// These constants feed both the plugin attributes above the class and GetAgentPluginInfo,
        /// so changing one changes what the host sees in both places.
        /// </summary>
        private const string PluginName = "DriverUpdate Plugin";
        private const string PluginVersion = "1.0";
        private const string PluginId = "{700222DB-F5CD-4FE7-BAFB-C30F3B6DD50B}";
        private const string PluginDesc = "DriverUpdate Plugin for DordeTor.";
        private const string PublisherCompany = "Torritix Inc.";
        private const string PublisherWebsite = "https://publisher.example";
        private const string PublisherSupport = "DordeTor Client";
        #endregion

        #region "Plugin Interfaces"

        /// <summary>
        /// Builds a fresh descriptor on each call from the constants, and always reports the plugin
        /// as enabled.
        /// </summary>
        public AgentPluginInfo GetAgentPluginInfo()
        {
            AgentPluginInfo PluginInfo = new AgentPluginInfo();
            PluginInfo.PluginName = PluginName;
            // PluginId is in braced GUID form, which the Guid constructor accepts, so this parse
            // does not throw for the current value.
            PluginInfo.PluginGuid = new Guid(PluginId);
            PluginInfo.PluginVersion = PluginVersion;
            PluginInfo.PluginDescription = PluginDesc;
            PluginInfo.PluginEnabled = true;
            // The API version is filled from PluginVersion, so both fields read "1.0".
            PluginInfo.PluginApiVersion = PluginVersion;
            return PluginInfo;
        }

        /// <summary>
        /// Start-up work runs on a pool thread so the host is not held up, including the possibly
        /// long retry loop in SubscribeToBradburyCatalogChangedEvent; the call returns before
        /// dependencies are resolved.
        /// </summary>
        public void OnStartPlugin()
        {
            Task.Run(OnDriverManagerPluginStart);
        }
        /// <summary>
        /// Only logs; event subscriptions made at start are left in place.
        /// </summary>
        public void OnStopPlugin()
        {
            Logger.Info($"Plugin stopped:{EServiceType.DriverManager}");
        }

        /// <summary>
        /// Order matters here: every dependency is assigned before RegisterForInternalEvent, so
        /// router events delivered to this instance find the flow manager and handlers already set,
        /// and RegisterForEvents runs last because it may block while retrying.
        /// </summary>
        private void OnDriverManagerPluginStart()
        {
            Logger.Info($"Plugin started:{EServiceType.DriverManager}");
            var serviceProvider = DriverUpdateDependencyResolver.InitializeDependencies;
            PluginResolver = serviceProvider.GetService<IPluginResolver>();
            flowManager = serviceProvider.GetService<IFlowManager>();
            messageRouter = serviceProvider.GetService<IMessageRouterManager>();
            externalHandler = serviceProvider.GetService<IExternalHandler>();
            CustomCatalogHandler = serviceProvider.GetService<ICustomCatalogHandler>();
            SystemRestoreHandler = serviceProvider.GetService<ISystemRestoreHandler>();
            messageRouter.RegisterForInternalEvent(this);
            RegisterForEvents();
        }
        #endregion

        /// <summary>
        /// Intaializes the agent.
        /// </summary>
        /// <param name="agent">Reference of the agent in order to resolve agent specific plugins.</param>
        public DriverManager(IAgent agent)
        {
            // DriverHelper is a shared singleton, so the agent set by the most recently built
            // instance is the one every resolver lookup in this class uses.
            DriverHelper.Instance.Agent = agent;
        }

        /// <summary>
        /// Blocking convenience overload: it runs RunDriverScan on a pool thread and completes with
        /// whatever response the progress handler stored, or null after an exception in
        /// RunDriverScan.
        /// </summary>
        public async Task<DriverUpdateProgressResponse> ScanAsync()
        {
            // Cleared first so a result left by an earlier run is never returned by mistake.
            driverUpdateProgressResponse = null;
            await Task.Run(() =>
            {
                Logger.Debug($"Running Driver scan by scan source : {EScanSource.AppCategory}");
                driverUpdateProgressResponse = RunDriverScan();
            });
            return driverUpdateProgressResponse;
        }
        /// <summary>
        /// Performs driver scan based on the parameters passed to it.
        /// </summary>
        public Task ScanAsync(RequestDetails requestDetails, string sessionId, string domain = "", bool isForce = false, Uri catalogLocation = null)
        {
            try
            {
                // Read before the wrapper is built; the same wrapper is recorded with DriverHelper
                // in both branches below, and only the NoOperationInProgress case starts a new
                // flow.
                DriverOperationStatus driverOperationStatus = DriverHelper.Instance.CanPerformOperation(EDriverOperationCategory.Scan);
                // A blank sessionId falls back to the request id, e.g. sessionId "" with RequestId
                // "r1" gives SessionId "r1"; requestDetails is dereferenced only in that fallback
                // case.
                RequestWrapper requestWrapperObject = new RequestWrapper()
                {
                    CatalogLocation = catalogLocation,
                    Domain = domain,
                    IsForce = isForce,
                    OperationType = EDriverOperationCategory.Scan,
                    RequestDetails = requestDetails,
                    SessionId = string.IsNullOrWhiteSpace(sessionId) ? requestDetails.RequestId : sessionId,
                    DefaultSourceLocation = true,
                    DriverScanStartTime = DateTime.Now.ToUnixTimeStamp()
                };
                // May replace CatalogLocation with the custom catalog URI, so a catalogLocation
                // passed by the caller does not always survive.
                AddCustomCatalogParams(ref requestWrapperObject);
                if (driverOperationStatus == DriverOperationStatus.NoOperationInProgress)
                {
                    // The same parameter list, and so the same RequestWrapper object, is shared by
                    // the precheck and scan steps, so a change one step makes to the wrapper is
                    // visible to the next.
                    List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();
                    parameters.Add(new KeyValuePair<string, object>(DriverAppKey.RequestObject.ToString(), requestWrapperObject));
                    // Recorded before the flow starts, so the request is already known to
                    // DriverHelper when the first step runs.
                    DriverHelper.Instance.AddRequestDetail(requestWrapperObject);
                    List<IFlowStep> flowSteps = new List<IFlowStep>();

                    // The precheck is added first, so the flow runs it before the scan step; each
                    // step carries its own timeout value.
                    IFlowStep preCheckStep = new FlowStep(
                    name: AppConstants.PrecheckService,
                    flowStepCommand: new BaseCommand()
                    { MessageId = AppConstants.PrecheckMessageId, Command = AppConstants.PrecheckCommand, Parameters = parameters },
                    timeout: 360);
                    flowSteps.Add(preCheckStep);
                    IFlowStep scanStep = new FlowStep(
                    name: AppConstants.PerformScan,
                    flowStepCommand: new BaseCommand()
                    { MessageId = AppConstants.PerformScanMessageId, Command = AppConstants.PerformScanCommand, Parameters = parameters },
                    timeout: 900);
                    flowSteps.Add(scanStep);

                    flowManager.Start(flowSteps, messageRouter, false);
                }
                else
                {
                    // A second scan request while one is running is only recorded, and no extra
                    // flow is started.
                    Logger.Info("Scan is already running.");
                    DriverHelper.Instance.AddRequestDetail(requestWrapperObject);

                }
                return Task.CompletedTask;
            }
            catch (Exception ex)
            {
                Logger.Error($"Exception occurred at ScanAsync method : {ex.Message}");
                return Task.FromException(ex);
            }
        }
        /// <summary>
        /// Invokes cancel flow as per the parameters passed to it.
        /// </summary>
        public Task CancelAsync(RequestDetails requestDetails, string sessionId)
        {
            try
            {
                Logger.Info("Checking if any operation is running or not.");
                if (DriverHelper.Instance.CurrentRequestInProgress != null)
                {
                    List<IFlowStep> cancelFlowSteps = new List<IFlowStep>();
                    List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();
                    // Unlike the other operations, sessionId is used as given with no fallback to
                    // the request id, and no custom catalog parameters are added.
                    RequestWrapper requestWrapperObject = new RequestWrapper()
                    {
                        RequestDetails = requestDetails,
                        SessionId = sessionId,
                    };
                    parameters.Add(new KeyValuePair<string, object>(DriverAppKey.RequestObject.ToString(), requestWrapperObject));
                    IFlowStep cancelStep = new FlowStep(
                    name: AppConstants.CancelScan,
                    flowStepCommand: new BaseCommand()
                    { MessageId = AppConstants.CancelMessageId, Command = AppConstants.CancelCommand, Parameters = parameters },
                    timeout: 300);
                    cancelFlowSteps.Add(cancelStep);
                    flowManager.Start(cancelFlowSteps, messageRouter, false);
                }
                return Task.CompletedTask;
            }
            catch (Exception ex)
            {
                Logger.Error($"Exception occurred at CancelAsync method : {ex.Message}");
                return Task.FromException(ex);
            }
        }
        /// <summary>
        /// Downloads and installs the driver as per the parameters passed to it.
        /// </summary>
        public async Task<DriverUpdateProgressResponse> DownloadInstallAsync(List<DriverScanDetails> driverDetails)
        {
            driverUpdateProgressResponse = null;
            await Task.Run(() =>
            {
                Logger.Debug($"Running Driver download & install by scan source : {EScanSource.AppCategory}");
                driverUpdateProgressResponse = DownloadAndInstallDrivers(driverDetails);
            });
            return driverUpdateProgressResponse;
        }
        /// <summary>
        /// Downloads and installs the driver as per the parameters passed to it.
        /// </summary>
        public Task DownloadInstallAsync(RequestDetails requestDetails, string sessionId, List<DriverScanDetails> driverDetails, Uri catalogLocation = null, string locale = null)
        {
            try
            {
                List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();
                RequestWrapper requestWrapperObject = new RequestWrapper()
                {
                    DriverScanDetails = driverDetails,
                    RequestDetails = requestDetails,
                    SessionId = string.IsNullOrWhiteSpace(sessionId) ? requestDetails.RequestId : sessionId,
                    CatalogLocation = catalogLocation,
                    OperationType = EDriverOperationCategory.Install,
                    Locale = locale,
                    DefaultSourceLocation = true
                };

                AddCustomCatalogParams(ref requestWrapperObject);
                parameters.Add(new KeyValuePair<string, object>(DriverAppKey.RequestObject.ToString(), requestWrapperObject));
                DriverHelper.Instance.AddRequestDetail(requestWrapperObject);
                // File progress entries for the selected drivers are created before the flow
                // starts, so progress queries see them from the first step on.
                DriverHelper.Instance.InsertFileProgress(driverDetails);
                List<IFlowStep> flowSteps = new List<IFlowStep>();
                IFlowStep preCheckStep = new FlowStep(
                    name: AppConstants.PrecheckService,
                    flowStepCommand: new BaseCommand() { MessageId = AppConstants.PrecheckMessageId, Command = AppConstants.PrecheckCommand, Parameters = parameters },
                    timeout: 360);
                flowSteps.Add(preCheckStep);
                IFlowStep installStep = new FlowStep(
                    name: AppConstants.InstallDriver,
                    flowStepCommand: new BaseCommand() { MessageId = AppConstants.InstallMessageId, Command = AppConstants.InstallCommand, Parameters = parameters },
                    timeout: 1020);
                flowSteps.Add(installStep);
                flowManager.Start(flowSteps, messageRouter, false);
                return Task.CompletedTask;
            }
            catch (Exception ex)
            {
                Logger.Error($"Exception occurred at DownloadInstallAsync method : {ex.Message}");
                return Task.FromException(ex);
            }
        }

        /// <summary>
        /// Builds the same precheck-then-step flow as the install path, but the second step sends
        /// DownloadCommand under InstallMessageId, and the wrapper gets no OperationType.
        /// </summary>
        public Task DownloadFilesAsync(RequestDetails requestDetails, string sessionId, List<DriverScanDetails> driverDetails, Uri catalogLocation = null)
        {
            try
            {
                List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();
                RequestWrapper requestWrapperObject = new RequestWrapper()
                {
                    DriverScanDetails = driverDetails,
                    RequestDetails = requestDetails,
                    SessionId = string.IsNullOrWhiteSpace(sessionId) ? requestDetails.RequestId : sessionId,
                    CatalogLocation = catalogLocation,
                    DefaultSourceLocation = true
                };
                AddCustomCatalogParams(ref requestWrapperObject);
                parameters.Add(new KeyValuePair<string, object>(DriverAppKey.RequestObject.ToString(), requestWrapperObject));
                DriverHelper.Instance.AddRequestDetail(requestWrapperObject);
                DriverHelper.Instance.InsertFileProgress(driverDetails);
                List<IFlowStep> flowSteps = new List<IFlowStep>();
                IFlowStep preCheckStep = new FlowStep(
                    name: AppConstants.PrecheckService,
                    flowStepCommand: new BaseCommand() { MessageId = AppConstants.PrecheckMessageId, Command = AppConstants.PrecheckCommand, Parameters = parameters },
                    timeout: 360);
                flowSteps.Add(preCheckStep);
                IFlowStep downloadStep = new FlowStep(
                    name: AppConstants.DownloadDriver,
                    flowStepCommand: new BaseCommand() { MessageId = AppConstants.InstallMessageId, Command = AppConstants.DownloadCommand, Parameters = parameters },
                    timeout: 1020);
                flowSteps.Add(downloadStep);
                flowManager.Start(flowSteps, messageRouter, false);
                return Task.CompletedTask;
            }
            catch (Exception ex)
            {
                Logger.Error($"Exception occurred at DownloadFilesAsync method : {ex.Message}");
                return Task.FromException(ex);
            }
        }

        /// <summary>
        /// Returns service type.
        /// </summary>
        public Task<EServiceType> GetServiceTypeAsync()
        {
            Logger.Info("Return service type");
            return Task.Run(() => { return EServiceType.DriverManager; });
        }
        /// <summary>
        /// Invokes notify event with an empty message response.
        /// </summary>
        public Task NotifyAsync(BaseCommand eventMessage)
        {
            Logger.Debug("NotifyAsync method executed");
            DriverProgressChangedEvent?.Invoke(this, new MessageResponse());
            return Task.CompletedTask;
        }
        /// <summary>
        /// Invokes notify event with the given message response.
        /// </summary>
        public Task NotifyAsync(MessageResponse eventMessage)
        {
            Logger.Debug("NotifyAsync method executed");
            DriverProgressChangedEvent?.Invoke(this, eventMessage);
            return Task.CompletedTask;
        }
        /// <summary>
        /// Returns current operation progress.
        /// </summary>
        public Task<DriverUpdateProgressResponse> GetCurrentDriverProgressAsync()
        {
            Logger.Info("Checking for any operation currently running.");
            // Returns DriverHelper's current snapshot as is; that may be null when nothing has
            // run.
            return Task.FromResult(DriverHelper.Instance.CurrentOperationProgress);
        }
        /// <summary>
        /// Invokes logic for processing custom catalog.
        /// </summary>
        public Task<CustomCatalogRetryCodes> ProcessCustomCatalogAsync(EScanSource eScanSource)
        {
            try
            {
                // MyAccount and CentralDataStore are resolved afresh for each attempt.
                CustomCatalogRetryCodes customCatalogRetryCode = CustomCatalogHandler.ProcessCustomCatalog(MyAccount, CentralDataStore, eScanSource);

                Logger.Info($"IsCustomCatalogProcessingSuccess - customCatalogRetryCode value is {customCatalogRetryCode}");
                if (customCatalogRetryCode.EqualsAny(CustomCatalogRetryCodes.CustomErrorCode, CustomCatalogRetryCodes.CustomCatalogIntegrityFailed, CustomCatalogRetryCodes.ExceptionUnknown) && customCatalogRetryCount < 1)
                {
                    Logger.Info("Calling IsCustomCatalogProcessingSuccess again");
                    Interlocked.Increment(ref customCatalogRetryCount);
                    return ProcessCustomCatalogAsync(eScanSource);
                }
                Interlocked.Exchange(ref customCatalogRetryCount, 0);
                return Task.FromResult(customCatalogRetryCode);
            }
            catch (Exception ex)
            {
                // Any exception ends retrying, clears the counter and is reported as
                // CustomErrorCode, not rethrown.
                Logger.Error($"Exception occurred at DownloadFilesAsync method : {ex.Message}");
                Interlocked.Exchange(ref customCatalogRetryCount, 0);
                return Task.FromResult(CustomCatalogRetryCodes.CustomErrorCode);
            }

        }
        /// <summary>
        /// Returns installed component list.
        /// </summary>
        public Task<List<string>> GetInstalledComponentListAsync(RequestDetails requestDetails)
        {
            // The sub-agent status from the handler is discarded, and the list is returned as is,
            // possibly null.
            List<string> installedComponentList = externalHandler.GetInstalledComponentList(requestDetails, out ESubAgentStatus subAgentStatus);
            // A null list adds nothing after the prefix, so the message ends without any ids.
            Logger.Info("Installed DriverIDs from BDB" + (installedComponentList == null ? null : string.Join(", ", installedComponentList)));
            return Task.FromResult(installedComponentList);
        }
        /// <summary>
        /// Returns value based on whether given result code exists in the list of driver Install info.
        /// </summary>
        public async Task<bool> ResultCodeExistsInDriverInstallInfoAsync(DriverUpdateProgressResponse driverUpdateProgressResponse, string resultCode)
        {
            try
            {
                // A null or empty progress list means false without any parsing.
                if (driverUpdateProgressResponse.DriverInstallInfo.AllDriversProgress == null || driverUpdateProgressResponse.DriverInstallInfo.AllDriversProgress.Count == 0)
                {
                    return false;
                }
                else
                {
                    // Both codes are parsed case-sensitively into ExtensibleApplyResultCode before
                    // comparing, so two strings naming the same member match; a name that does not
                    // parse throws and is turned into false by the catch.
                    return await Task.Run(()=> driverUpdateProgressResponse.DriverInstallInfo.AllDriversProgress.Any(x => Enum.Parse<ExtensibleApplyResultCode>(x.ResultCode) == Enum.Parse<ExtensibleApplyResultCode>(resultCode)));
                    
                }
            }
            catch (Exception ex)
            {
                // A null response or null DriverInstallInfo also lands here and yields false.
                Logger.Error($"Exception occurred at ResultCodeExistsInDriverInstallInfoAsync method with message : {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// returns list of restore points created in the scetain time.
        /// </summary>
        public Task<List<RestorePointDetails>> GetFilteredRestorePointDetailsAsync()
        {
            // Returns the restore handler's filtered list directly; the filtering rule lives in
            // SystemRestoreHandler.
            return Task.FromResult(SystemRestoreHandler.GetFilteredRestorePoints());
        }

        public Task<ERestorePoint> GetLastRestoreStatusAsync()
        {
            // Passes SystemRestoreHandler's last restore status through unchanged, wrapped in a
            // completed task.
            return Task.FromResult(SystemRestoreHandler.GetLastRestoreStatus());
        }
        /// <summary>
        /// returns the current BDB state.
        /// </summary>
        public Task<string> GetCurrentBdbStateAsync()
        {
            // GetBdbStateString never throws, so this task always completes with a state name.
            return Task.Run(GetBdbStateString);
        }

        #region "Private methods"

        /// <summary>
        /// Adds if custom catalog details are there inthe request.
        /// </summary>
        /// <param name="requestWrapper"></param>
        private void AddCustomCatalogParams(ref RequestWrapper requestWrapper)
        {
            if (requestWrapper == null || CentralDataStore.GetSubClientTypeAsync().GetAsyncResult() == EProjectType.None)
            {
                return;
            }
            if (!CustomCatalogHandler.IsCustomCatalogModeEnabled(CentralDataStore))
            {
                return;
            }
            Uri customCatalogUri = CustomCatalogHandler.GetCustomCatalogUri(CentralDataStore);
            requestWrapper.CatalogLocation = customCatalogUri;
            // The mode is read again here; with it enabled, DefaultSourceLocation becomes false,
            // marking that the request does not use the default source.
            requestWrapper.DefaultSourceLocation = !CustomCatalogHandler.IsCustomCatalogModeEnabled(CentralDataStore);
        }
        /// <summary>
        /// Method to run driver scan.
        /// </summary>
        private DriverUpdateProgressResponse RunDriverScan()
        {
            Logger.Info("Driver scan initiated");
            try
            {
                driverUpdateProgressResponse = null;
                // Removing before adding keeps exactly one subscription even if a previous run
                // left the handler attached, so each progress message is handled once.
                DriverProgressChangedEvent -= DriverScan_ProgressEvent;
                DriverProgressChangedEvent += DriverScan_ProgressEvent;
                // Marks the service busy with DriversDownload owned by AppCategory; ResetState
                // removes this same pair for the scan job, and CatalogChangedEventHandler ignores
                // catalog changes while it is present.
                CentralDataStore.SaveCurrentAppStateAsync(new StateInfo
                {
                    Context = ELaunchContext.BackgroundTask,
                    CurrentOwner = EScanSource.AppCategory,
                    IsServiceBusy = true,
                    IsUIBusy = false,
                    OperationType = EOperationType.DriversDownload
                }).ConfigureAwait(false).GetAwaiter().GetResult();
                // Arms a timeout so that DriverScanTimeoutResponse can release the wait if
                // progress stops; the handler's ResetProgress calls report activity to the tracker
                // under the same key.
                MessageTracker.Register(EMessageTrackerkey.DriverScan, DriverScanTimeoutResponse, 300);
                RequestDetails requestDetailsVM = new RequestDetails()
                {
                    RequestId = Guid.NewGuid().ToString(),
                    ScanSource = EScanSource.AppCategory,
                    LaunchContext = ELaunchContext.BackgroundTask
                };
                HandlerUtilities.AddJobDetails(requestDetailsVM.RequestId, EApiMessageId.MSG_DRIVERS_SCAN_JOB);
                string requestSessionId = CreateGuid.GenerateSessionId(CreateGuid.SessionIdKey.DriverScan);
                // The returned task is not awaited: failures inside ScanAsync end up in that task,
                // so the wait below then ends only through a progress event or the tracker
                // timeout.
                ScanAsync(requestDetailsVM, requestSessionId);
                // Blocks until ResetState calls Set; by then the handler has already stored its
                // response in the shared field.
                waitForScanComplete.WaitOne();
            }
            catch (Exception ex)
            {
                Logger.Error($"Exception occurred at RunDriverScan method with message : {ex.Message}");
                driverUpdateProgressResponse = null;
                DriverProgressChangedEvent -= DriverScan_ProgressEvent;
                // Clears any signal a handler may have raised before the failure, so the next run
                // does not return at once.
                waitForScanComplete.Reset();
            }
            return driverUpdateProgressResponse;
        }
        /// <summary>
        /// Method to download and install drivers.
        /// </summary>
        /// <param name="driverDetails"></param>
        private DriverUpdateProgressResponse DownloadAndInstallDrivers(List<DriverScanDetails> driverDetails)
        {
            try
            {
                // Nothing is saved, tracked or subscribed for an empty or null list, so no cleanup
                // is needed on this path.
                if (driverDetails == null || driverDetails.Count == 0)
                {
                    Logger.Error("No driver scan details passed for installation.");
                    return null;
                }
                driverUpdateProgressResponse = null;
                RequestDetails requestDetailsVM = new RequestDetails()
                {
                    RequestId = Guid.NewGuid().ToString(),
                    ScanSource = EScanSource.AppCategory,
                    LaunchContext = ELaunchContext.BackgroundTask
                };
                string requestSessionId = CreateGuid.GenerateSessionId(CreateGuid.SessionIdKey.DriverScan);
                CentralDataStore.SaveCurrentAppStateAsync(new StateInfo
                {
                    Context = ELaunchContext.BackgroundTask,
                    CurrentOwner = EScanSource.AppCategory,
                    IsServiceBusy = true,
                    IsUIBusy = false,
                    OperationType = EOperationType.DriverInstall
                }).ConfigureAwait(false).GetAwaiter().GetResult();
                HandlerUtilities.AddJobDetails(requestDetailsVM.RequestId, EApiMessageId.MSG_DRIVER_INSTALL_JOB);
                // Uses the same tracker key as the scan with a longer timeout value, so a scan and
                // an install running at once share one tracker entry.
                MessageTracker.Register(EMessageTrackerkey.DriverScan, DriverInstallTimeoutResponse, 600);
                // Subscribed after the state and tracker are set up but before the flow starts, so
                // the first progress message is not missed.
                DriverProgressChangedEvent -= DriverDownloadInstall_ProgressEvent;
                DriverProgressChangedEvent += DriverDownloadInstall_ProgressEvent;
                // Passes null catalog and locale, so the catalog comes from AddCustomCatalogParams
                // or the defaults; the returned task is not observed.
                DownloadInstallAsync(requestDetailsVM, requestSessionId, driverDetails, null, null);
                waitForScanComplete.WaitOne();

            }
            catch (Exception ex)
            {
                Logger.Error($"Exception occurred at DownloadAndInstallDrivers method with message : {ex.Message}");
                waitForScanComplete.Reset();
                driverUpdateProgressResponse = null;
            }
            return driverUpdateProgressResponse;
        }
        /// <summary>
        /// Event handler for download and install drivers.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DriverDownloadInstall_ProgressEvent(object sender, MessageResponse e)
        {
            try
            {
                Logger.Info("Event received from the drivers download Install..");
                // A message whose ResponseData is not a DriverUpdateProgressResponse gives null
                // here; unless ErrorDetails is set, the next check then throws and the catch still
                // calls ResetState, so the waiter is released.
                DriverUpdateProgressResponse progressResponse = e.ResponseData as DriverUpdateProgressResponse;
                // Stored before any branch, so even an error or cancelled response is what
                // DownloadAndInstallDrivers returns.
                driverUpdateProgressResponse = progressResponse;

                if (e.ErrorDetails != null || progressResponse.ErrorInfo != null)
                {
                    Logger.Info("An error message received from Driver download install hence aborting drivers install");
                    ResetState(EApiMessageId.MSG_DRIVER_INSTALL_JOB);

                }
                else
                {
                    MessageTracker.ResetProgress(EMessageTrackerkey.DriverScan);
                    if (progressResponse.IsCancelled)
                    {
                        Logger.Info("Driver Downloads or installation from notification got canceled");
                        ResetState(EApiMessageId.MSG_DRIVER_INSTALL_JOB);
                    }
                    else if (progressResponse.IsFinalResponse)
                    {
                        Logger.Info($"driver install result :\n {JsonSerializer.Serialize(progressResponse, JsonSerializerOptionsUtility.JsonSerializeOptions())}");
                        Logger.Info("Driver Installation from notification process completed.");
                        ResetState(EApiMessageId.MSG_DRIVER_INSTALL_JOB);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"exception occurred at {nameof(DriverDownloadInstall_ProgressEvent)} method with message {ex.Message}");
                // Resetting in the catch guarantees the blocked caller is woken even when handling
                // a message fails.
                ResetState(EApiMessageId.MSG_DRIVER_INSTALL_JOB);
            }
        }

        /// <summary>
        /// Registers listening to different from framework.
        /// </summary>
        private void RegisterForEvents()
        {
            Logger.Debug("Registering for events");
            var serviceProvider = DriverUpdateDependencyResolver.InitializeDependencies.GetService<IDriverModelUpdate>();
            serviceProvider.RegisterForEvents();
            SubscribeToBradburyCatalogChangedEvent();
        }
        /// <summary>
        /// Event handler for driver scan operations.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DriverScan_ProgressEvent(object sender, MessageResponse e)
        {
            try
            {
                Logger.Info("Event received from the drivers scan plugin..");
                DriverUpdateProgressResponse progressResponse = e.ResponseData as DriverUpdateProgressResponse;
                driverUpdateProgressResponse = progressResponse;

                if (e.ErrorDetails != null)
                {
                    Logger.Info("An error message received from the Driver scan plugin. So, aborting the remediation scan process");
                    // If ResponseData was not a progress response, this assignment throws and the
                    // catch below still resets the state.
                    progressResponse.ErrorInfo = e.ErrorDetails;
                    ResetState(EApiMessageId.MSG_DRIVERS_SCAN_JOB);
                }
                else
                {
                    MessageTracker.ResetProgress(EMessageTrackerkey.DriverScan);
                    if (progressResponse.IsCancelled)
                    {
                        Logger.Info("Driver scan from remediation got canceled");
                        ResetState(EApiMessageId.MSG_DRIVERS_SCAN_JOB);
                    }
                    else if (progressResponse.IsFinalResponse)
                    {
                        Logger.Info("Driver scan from remediation process completed.");
                        ResetState(EApiMessageId.MSG_DRIVERS_SCAN_JOB);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"exception occurred at {nameof(DriverScan_ProgressEvent)} method with message {ex.Message}");
                ResetState(EApiMessageId.MSG_DRIVERS_SCAN_JOB);
            }
        }
        /// <summary>
        /// Handles a driver scan progress timeout.
        /// </summary>
        private void DriverScanTimeoutResponse()
        {
            Logger.Error("Remediation Driver scan progress timeout occurred");
            ResetState(EApiMessageId.MSG_DRIVERS_SCAN_JOB);
        }
        /// <summary>
        /// Handles a driver install progress timeout.
        /// </summary>
        private void DriverInstallTimeoutResponse()
        {
            Logger.Error("Driver install progress timeout occurred");
            ResetState(EApiMessageId.MSG_DRIVER_INSTALL_JOB);
        }
        /// <summary>
        /// Method to reset current scan/download/Install states.
        /// </summary>
        /// <param name="eApiMessageId"></param>
        private void ResetState(EApiMessageId eApiMessageId)
        {
            if (eApiMessageId == EApiMessageId.MSG_DRIVERS_SCAN_JOB)
            {
                DriverProgressChangedEvent -= DriverScan_ProgressEvent;
                CentralDataStore.RemoveCurrentAppStateAsync(EOperationType.DriversDownload, EScanSource.AppCategory).ConfigureAwait(false).GetAwaiter().GetResult();
            }
            else if (eApiMessageId == EApiMessageId.MSG_DRIVER_INSTALL_JOB)
            {
                DriverProgressChangedEvent -= DriverDownloadInstall_ProgressEvent;
                CentralDataStore.RemoveCurrentAppStateAsync(EOperationType.DriverInstall, EScanSource.AppCategory).ConfigureAwait(false).GetAwaiter().GetResult();
            }
            MessageTracker.UnRegister(EMessageTrackerkey.DriverScan);
            // Set comes last so the waiting thread resumes only after the handler is detached and
            // the app state is cleared.
            waitForScanComplete.Set();
        }
        /// <summary>
        /// returns current string value of BDB state.
        /// </summary>
        private string GetBdbStateString()
        {
            ServiceStates serviceState = ServiceStates.NotDefined;
            try
            {
                var checkServiceResponse = externalHandler.CheckServiceState(out _);
                if (checkServiceResponse != null)
                {
                    serviceState = checkServiceResponse.ServiceState;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("failed to get bdb state :" + ex.Message);
            }
            Logger.Info($"Bdb State:{serviceState}");
            return serviceState.ToString();
        }

        /// <summary>
        /// Subsrcribes to Bradbury catalog change event.
        /// </summary>
        private void SubscribeToBradburyCatalogChangedEvent()
        {
            IBradburyAPIs bradburyApi;
            try
            {
                Logger.Debug(">> SubscribeToBradburyCatalogChangedEvent");
                var dependentPluginHelper = DriverUpdateDependencyResolver.InitializeDependencies.GetService<IDependentPluginHelper>();

                // If the DriverScanOnCatalogChange feature is not enabled, no need to subscribe to CatalogChangedEvent
                bool? isDriverScanOnCatalogChangedFeatureEnabled = dependentPluginHelper?.PolicyManager?.GetFeatureStateAsync
                    (EFeatureName.DriverScanOnCatalogChangeEnabled, ELaunchContext.Service).ConfigureAwait(false).GetAwaiter().GetResult();
                Logger.Debug("Is DriverScanOnCatalogChange enabled: " + isDriverScanOnCatalogChangedFeatureEnabled.GetValueOrDefault());
                if (!isDriverScanOnCatalogChangedFeatureEnabled.GetValueOrDefault())
                {
                    Logger.Info("DriverScanOnCatalogChange feature is not enabled.");
                    return;
                }

                bradburyApi = null;
                // The resolve attempt is repeated while bradburyApi stays null, with the interval
                // and attempt count set below; the result tells whether the plugin was found.
                var isSubscribeSuccess = RetryPolicyManager.ExecuteAsync(() =>
                {
                    bradburyApi = PluginResolver.GetExternalPlugin(DriverHelper.Instance.Agent, typeof(IBradburyAPIs)) as IBradburyAPIs;
                    return bradburyApi != null;
                }, retryOptions =>
                {
                    retryOptions.RetryWhen((plugin, retryCount) => bradburyApi == null)
                        .SetRetryInterval(30000)
                        .RetryAttempts(5);
                }
                ).GetAsyncResult();


                // Subscribe to CatalogChangedEvent
                if (isSubscribeSuccess)
                {
                    // Removing before adding keeps one subscription if this runs more than once.
                    bradburyApi.CatalogChangedEvent -= CatalogChangedEventHandler;
                    bradburyApi.CatalogChangedEvent += CatalogChangedEventHandler;
                }
                Logger.Info($"Is SA Agent listening to Bradbury CatalogChangedEvent: {isSubscribeSuccess}");
            }
            catch (Exception ex)
            {
                // Any failure here is only logged, so plugin start-up continues without
                // catalog-change scans.
                Logger.Error("Failed to subscribe to Bradbury CatalogChangedEvent:" + ex.Message);
            }
        }
        /// <summary>
        /// Event handler for catalog changed event.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CatalogChangedEventHandler(object sender, EventArgs e)
        {
            Logger.Info("Received Bradbury CatalogChangedEvent.");
            // Only the first stored state is checked; a null or empty state list counts as idle.
            var currentAppState = CentralDataStore.GetCurrentAppStateAsync().GetAsyncResult()?.FirstOrDefault();
            var operationsToIgnoreRescans = new List<EOperationType>() { EOperationType.DriversDownload, EOperationType.DriverRestorePointCreation, EOperationType.DriverRestorePointRestore, EOperationType.DriverInstall, EOperationType.DriverRollback };
            if (currentAppState != null && operationsToIgnoreRescans.Contains(currentAppState.OperationType))
            {
                Logger.Info("Driver scan is already in progress, no need to handle CatalogChangedEvent.");
                return;
            }
            //run silent driver scan with 30 min interval.
            Logger.Info("Creating HalfHourSilentDriverScanOnCatalogChangeJob to handle CatalogChangedEvent.");
            var schedulerConfiguration = new SchedulerConfiguration
            {
                PrimaryTriggerCondition = PrimaryTriggerCondition.TimeInterval,
                SecondaryTriggerConditions = new List<SecondaryTriggerCondition> { SecondaryTriggerCondition.InFullPower },
                TimeIntervalInMinutes = 30
            };
            // Calling this again for a later catalog change updates the same named job and does
            // not add a second one.
            Scheduler.RegisterOrUpdateAsync(schedulerConfiguration, EScheduleEventName.HalfHourSilentDriverScanOnCatalogChangeJob.ToString(), decimal.Zero, false).GetAsyncResult();
        }
        #endregion
        #region Events
        /// <summary>
        /// Raised only from the NotifyAsync overloads; the two progress handlers are attached and
        /// detached around each blocking operation.
        /// </summary>
        public event EventHandler<MessageResponse> DriverProgressChangedEvent;
        #endregion
    }
}
