using Torritix.DCF.UA.Bradbury.API.Models;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.DomainModel.DriverUpdate;
using System;
using System.Collections.Generic;

namespace Torritix.DordeTor.Client.Plugin.DriverUpdate.Interface
{
    /// <summary>
    /// Every method here named Async returns void, so a caller cannot await the scan, apply or
    /// download it starts, and none of them returns a result. Only CheckServiceState, CancelAsync
    /// and GetInstalledComponentList give a status, through their out parameter, when the call
    /// returns. The proxy, catalog location and extended parameters are all optional, so callers
    /// must allow for null values.
    /// </summary>
    public interface IExternalHandler
    {
        /// <summary>
        /// API to check the status of Device DriverAgent service
        /// </summary>
        /// <param name="agentStatus">error code from the external SubAgents</param>
        /// <returns>CurrentProgressInfo object instance containing the service details</returns>
        CurrentProgressInfo CheckServiceState(out ESubAgentStatus agentStatus);

        /// <summary>
        /// API to initiate a Scan request to the external SubAgents using DCF library
        /// </summary>
        /// <param name="clientRequestID">the unique scan ID</param>
        /// <param name="proxyCredentials">proxy credentials to be passed to the ExternalAgent</param>
        /// <param name="catalogLocation">URI location of the catalog</param>
        /// <param name="extendedParameters">extended params that will be passed to the ExternalAgent</param>
        void ScanAsync(string clientRequestID, ProxyInfo? proxyCredentials = null, Uri? catalogLocation = null, Dictionary<string, object>? extendedParameters = null);

        /// <summary>
        /// API to cancel an ongoing scan request to the external SubAgents using DCF library
        /// </summary>
        /// <param name="clientRequestID">the unique ID of the scan to be cancelled</param>
        /// <param name="agentStatus">error code from the external SubAgents</param>
        void CancelAsync(string clientRequestID, out ESubAgentStatus agentStatus);

        /// <summary>
        /// API to initiate a Apply request to the external SubAgents using DCF library
        /// </summary>
        /// <param name="clientRequestID">the unique apply ID</param>
        /// <param name="updateComponents">the list of components to apply</param>
        /// <param name="proxyCredentials">proxy credentials to be passed to the ExternalAgent</param>
        /// <param name="catalogLocation">URI location of the catalog</param>
        /// <param name="extendedParameters">extended params that will be passed to the ExternalAgent</param>
        void DownloadInstallAsync(string clientRequestID, List<TorritixUpdatePackageInfo> updateComponents, ProxyInfo? proxyCredentials = null, Uri? catalogLocation = null, Dictionary<string, object>? extendedParameters = null);

        /// <summary>
        /// API to initiate a Download request to the external SubAgents using DCF library
        /// </summary>
        /// <param name="clientRequestID">the unique download ID</param>
        /// <param name="updateComponents">the list of components to download</param>
        /// <param name="proxyCredentials">proxy credentials to be passed to the ExternalAgent</param>
        /// <param name="catalogLocation">URI location of the catalog</param>
        /// <param name="extendedParameters">extended params that will be passed to the ExternalAgent</param>
        void DownloadAsync(string clientRequestID, List<TorritixUpdatePackageInfo> updateComponents, ProxyInfo? proxyCredentials = null, Uri? catalogLocation = null, Dictionary<string, object>? extendedParameters = null);

        /// <summary>
        /// Gets the list of installed components
        /// </summary>
        /// <param name="requestDetails">request details of scan</param>
        /// <param name="agentStatus">agent error code</param>
        /// <returns>List of installed components</returns>
        List<string> GetInstalledComponentList(RequestDetails requestDetails, out ESubAgentStatus agentStatus);
    }
}
