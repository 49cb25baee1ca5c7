/*
 * Forwards driver update requests to an external update plugin that is resolved at runtime,
 * blocking on each of its async calls until it finishes. Cancel, service state and
 * installed-component queries resolve the plugin again on every call and report a sub-agent
 * status, which comes from a registry check when the plugin could not be loaded. Scan, download
 * and download-install do not resolve the plugin themselves, so an earlier call must already have
 * set _BdbAPIs. Those three subscribe to the plugin's progress event before starting; each event
 * becomes a driver response that is routed to the scan or install response handler, and the
 * handler unsubscribes after the final event.
 */
using Torritix.DCF.UA.Bradbury.APIs.Enums;
using Torritix.DCF.UA.Bradbury.API.Interfaces;
using Torritix.DCF.UA.Bradbury.API.Models;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.Plugin.DriverUpdate.Helper;
using Torritix.DordeTor.Client.Plugin.DriverUpdate.Interface;
using Torritix.DordeTor.Client.ServiceRegistry;
using Torritix.DordeTor.Client.Utilities;
using Torritix.DordeTor.Client.Utilities.Contracts;
using Torritix.DordeTor.Client.DomainModel.DriverUpdate;
using Microsoft.Extensions.DependencyInjection;
using System.Runtime.Versioning;

namespace Torritix.DordeTor.Client.Plugin.DriverUpdate.Handler
{
    [SupportedOSPlatform("windows")]
    public class ExternalHandler : IExternalHandler
    {
        private readonly ILogger Logger = LogManager.GetLogger(typeof(ExternalHandler));

        private readonly IPluginResolver _pluginResolver;
        private readonly IDbHandler _dbHandler;
        /// <summary>
        /// Overwritten on every GetBDBService call, and null when the resolver returns nothing or
        /// an object that does not implement IBradburyAPIs.
        /// </summary>
        private IBradburyAPIs _BdbAPIs { get; set; }
        private readonly IInstallResponseHandler _installResponseHandler;
        private readonly IScanResponseHandler _scanResponseHandler;
        private readonly IRegistryUtility _registryUtility;
        // Application information for telemetry
        private ApplicationInfo ApplicationInfo
        {
            get
            {
                // Built again on each read, so it always reflects the current project type,
                // request source, installed version and telemetry setting.
                return new ApplicationInfo(GetAppName(), _dbHandler.AppInstallVersion, GetTelemetryConsent());
            }
        }

        /// <summary>
        /// Method to check user consent on telemetry.
        /// </summary>
        private bool GetTelemetryConsent()
        {
            // Consent defaults to true, so a missing or empty setting counts as consent; only a
            // stored value can turn it off.
            bool telemetryConsent = true;
            var consent = _dbHandler.GetAppSettingValue(EAppSetting.TelemetryConsent);
            if (!string.IsNullOrEmpty(consent))
                telemetryConsent = consent.GetBoolValueFromString();

            return telemetryConsent;
        }
        public ExternalHandler(IDbHandler dbHandler, IPluginResolver pluginResolver, IInstallResponseHandler installResponseHandler, IScanResponseHandler scanResponseHandler)
        {
            Logger.Info($"Loading the External handler class.");
            _dbHandler = dbHandler;
            _pluginResolver = pluginResolver;
            _scanResponseHandler = scanResponseHandler;
            _installResponseHandler = installResponseHandler;
            // Unlike the other dependencies, this one is pulled from the plugin's static service
            // container instead of being injected.
            _registryUtility = DriverUpdateDependencyResolver.InitializeDependencies.GetService<IRegistryUtility>();
        }

        /// <summary>
        /// Cancels async
        /// </summary>
        /// <param name="clientRequestID"></param>
        public void CancelAsync(string clientRequestID ,out ESubAgentStatus agentStatus)
        {
            // Getting the plugin
            GetBDBService();
            agentStatus = GetSubAgentStatus();
            // The null-conditional means nothing is sent when the plugin failed to load; the
            // caller learns of this only through agentStatus. Exceptions from the plugin surface
            // here because GetResult rethrows them.
            _BdbAPIs?.CancelCurrentOperationAsync(clientRequestID, ApplicationInfo).ConfigureAwait(false).GetAwaiter().GetResult();
        }


        /// <summary>
        /// Checks service status
        /// </summary>
        public CurrentProgressInfo CheckServiceState(out ESubAgentStatus agentStatus)
        {
            // Getting the plugin
            GetBDBService();
            agentStatus = GetSubAgentStatus();
            // Returns null when the plugin is not loaded, with agentStatus holding the
            // registry-based status instead of Success.
            return _BdbAPIs?.CheckServiceStateAsync().ConfigureAwait(false).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Download async
        /// </summary>
        /// <param name="clientRequestID"></param>
        /// <param name="updateComponents"></param>
        /// <param name="proxyCredentials"></param>
        /// <param name="catalogLocation"></param>
        /// <param name="extendedParameters"></param>
        public void DownloadAsync(string clientRequestID, List<TorritixUpdatePackageInfo> updateComponents, ProxyInfo proxyCredentials = null, Uri catalogLocation = null, Dictionary<string, object> extendedParameters = null)
        {
            // Subscribing before the call starts ensures progress raised while the operation runs
            // reaches the handler. Subscribe uses _BdbAPIs without a null check, so the plugin
            // must already be loaded.
            Subscribe();
            _BdbAPIs.DownloadUpdatesAsync(clientRequestID, ApplicationInfo, updateComponents, proxyCredentials, catalogLocation, extendedParameters).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Download install async
        /// </summary>
        /// <param name="clientRequestID"></param>
        /// <param name="updateComponents"></param>
        /// <param name="proxyCredentials"></param>
        /// <param name="catalogLocation"></param>
        /// <param name="extendedParameters"></param>
        public void DownloadInstallAsync(string clientRequestID, List<TorritixUpdatePackageInfo> updateComponents, ProxyInfo proxyCredentials = null, Uri catalogLocation = null, Dictionary<string, object> extendedParameters = null)
        {
            // Same order as DownloadAsync: hook progress first, then block until the plugin's
            // apply call returns.
            Subscribe();
            _BdbAPIs.ApplyUpdatesAsync(clientRequestID, ApplicationInfo, updateComponents, proxyCredentials, catalogLocation, extendedParameters).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Scan async
        /// </summary>
        /// <param name="clientRequestID"></param>
        /// <param name="proxyCredentials"></param>
        /// <param name="catalogLocation"></param>
        /// <param name="extendedParameters"></param>
        public void ScanAsync(string clientRequestID, ProxyInfo proxyCredentials = null, Uri catalogLocation = null, Dictionary<string, object> extendedParameters = null)
        {
            // Scan progress events arrive with category ScanUpdates and are routed to the scan
            // response handler.
            Subscribe();
            _BdbAPIs.GetApplicableUpdatesDataAsync(clientRequestID, ApplicationInfo, proxyCredentials, catalogLocation,   extendedParameters).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Get Installed Component List
        /// </summary>
        /// <param name="requestDetails"></param>
        public List<string> GetInstalledComponentList(RequestDetails requestDetails, out ESubAgentStatus agentStatus)
        {
            GetBDBService();
            agentStatus = GetSubAgentStatus();
            // The app name here comes from the passed requestDetails, not from the request in
            // progress that the ApplicationInfo property reads. For example, a PC project with a
            // web scan source yields ApplicationNameWeb.
            string appName = string.Empty;
            if (_dbHandler.CurrentProjectType == EProjectType.DordeTorForPCs) //based on the project type app name is configured
            {
                if (requestDetails.ScanSource == EScanSource.DordeTorWeb)
                    appName = AppConstants.ApplicationNameWeb;
                else
                    appName = AppConstants.ApplicationNameOnTheBox;
            }
            else
                appName = AppConstants.ConsumerApplicationName;
            ApplicationInfo appInfo = new ApplicationInfo(appName, _dbHandler.AppInstallVersion, GetTelemetryConsent());
            return _BdbAPIs?.GetInstalledComponentListAsync(requestDetails.RequestId, appInfo).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Initialize plugin
        /// </summary>
        private void GetBDBService()
        {
            Logger.Info($"Loading BDB plugin.");
            // The as cast gives null instead of throwing when the resolved object has the wrong
            // type, which GetSubAgentStatus then reports.
            _BdbAPIs = _pluginResolver.GetExternalPlugin(DriverHelper.Instance.Agent, typeof(IBradburyAPIs),EServiceType.Binary) as IBradburyAPIs;
        }

        /// <summary>
        /// Hooking to asynchronous event from BDB component
        /// </summary>
        private void Subscribe()
        {
            // Removing before adding keeps at most one subscription from this instance, so
            // repeated Subscribe calls do not make each progress event get handled twice.
            _BdbAPIs.RaiseProgressChangedEvent -= _BdbAPIs_RaiseProgressChangedEvent;
            _BdbAPIs.RaiseProgressChangedEvent += _BdbAPIs_RaiseProgressChangedEvent;
            Logger.Info($"RaiseProgressChangedEvent subscribed");
        }

        /// <summary>
        /// Handler to the asynchronous EventHandler
        /// </summary>
        private void _BdbAPIs_RaiseProgressChangedEvent(object sender, OperationProgressChangedEventArgs e)
        {
            Logger.Info($"progress came from BDB is {e.ProgressCompletion} and operation is {e.OperationInfo.OperationCategory}");
            SaBdbOperationResponse saResponse;
            // One call builds both responses: the driver response is returned and the operation
            // response comes through the out parameter, and both go to the selected handler.
            DriverUpdateProgressResponse driverResponse = DriverHelper.Instance.BuildDriverResponse(e, out saResponse);
            // Only ScanUpdates goes to the scan handler; every other category, such as download or
            // install, goes to the download-install handler.
            if (e.OperationInfo.OperationCategory == OperationCategory.ScanUpdates)
                _scanResponseHandler.HandleScanResponse(driverResponse, saResponse);
            else
                _installResponseHandler.HandleDownloadInstallResponse(driverResponse, saResponse);
           
            // Unsubscribing on the final response lets the next operation subscribe again.
            if (e.IsFinalResponse)
            {
                DeSubscribe();
            }
        }

        /// <summary>
        /// DeSubscribes from the asynchronous events
        /// </summary>
        private void DeSubscribe()
        {
            _BdbAPIs.RaiseProgressChangedEvent -= _BdbAPIs_RaiseProgressChangedEvent;
            Logger.Info($"RaiseProgressChangedEvent unsubscribed");
        }

        /// <summary>
        /// Gets app name based on project type.
        /// </summary>
        private string GetAppName()
        {
            Logger.Debug($"Getting App Name.");
            if (_dbHandler.CurrentProjectType == EProjectType.DordeTorForPCs)  //based on the project type app name is configured
            {
                // Reads the request currently in progress, so for PC projects a request must be
                // set on DriverHelper before ApplicationInfo is read.
                if (DriverHelper.Instance.CurrentRequestInProgress.RequestDetails.ScanSource == EScanSource.DordeTorWeb)
                    return AppConstants.ApplicationNameWeb;
                else
                    return AppConstants.ApplicationNameOnTheBox;
            }
            else
                return AppConstants.ConsumerApplicationName;
        }

        /// <summary>
        /// Gets the status of the BDB sub agent
        /// </summary>
        private ESubAgentStatus GetSubAgentStatus()
        {
            // Success just means the plugin object was loaded; when it was not, the status instead
            // comes from the registry check on the plugin's service.
            ESubAgentStatus status = ESubAgentStatus.Success;
            if (_BdbAPIs == null)
            {
                Logger.Error($"BDB plugin not loaded.");
                status = _registryUtility.ServiceRunningStatus(typeof(IBradburyAPIs));
            }
            return status;
        }
    }
}
