/*
 * Declares the driver update calls that the plug-in publishes, on top of IInternalEventClient: its
 * lifecycle and info, scan, download, install and cancel, and queries of progress, BDB state,
 * restore points and installed components. Scan and install each come in two overloads. One takes
 * no request details and its Task yields a DriverUpdateProgressResponse. The other takes
 * RequestDetails and a session id, its Task yields nothing, and it sits next to
 * DriverProgressChangedEvent, which carries MessageResponse values.
 */
using Torritix.Client.Framework.Common;
using Torritix.DordeTor.Client.Agent.CustomCatalogManager.Interface;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.DomainModel.DriverUpdate;
using Torritix.DordeTor.Client.MessageRouter;

namespace Torritix.DordeTor.Client.Plugin.DriverUpdate.Interface
{
    /// <summary>
    /// Driver update calls that the plugin publishes to the agent and the other plugins
    /// </summary>
    public interface IDriverManager : IInternalEventClient
    {
        event EventHandler<MessageResponse> DriverProgressChangedEvent;

        AgentPluginInfo GetAgentPluginInfo();

        void OnStartPlugin();

        void OnStopPlugin();

        Task<DriverUpdateProgressResponse> ScanAsync();

        /// <summary>
        /// The domain defaults to empty, isForce to false and catalogLocation to null.
        /// </summary>
        Task ScanAsync(RequestDetails requestDetails, string sessionId, string domain = "", bool isForce = false, Uri catalogLocation = null);

        Task CancelAsync(RequestDetails requestDetails, string sessionId);

        Task<DriverUpdateProgressResponse> DownloadInstallAsync(List<DriverScanDetails> driverDetails);

        /// <summary>
        /// Unlike the overload above, this one takes request details and a session id, and
        /// catalogLocation and locale default to null.
        /// </summary>
        Task DownloadInstallAsync(RequestDetails requestDetails, string sessionId, List<DriverScanDetails> driverDetails, Uri catalogLocation = null, string locale = null);

        Task DownloadFilesAsync(RequestDetails requestDetails, string sessionId, List<DriverScanDetails> driverDetails, Uri catalogLocation = null);

        Task<EServiceType> GetServiceTypeAsync();

        Task NotifyAsync(BaseCommand eventMessage);

        Task<DriverUpdateProgressResponse> GetCurrentDriverProgressAsync();

        Task<CustomCatalogRetryCodes> ProcessCustomCatalogAsync(EScanSource eScanSource);

        Task<List<string>> GetInstalledComponentListAsync(RequestDetails requestDetails);

        Task<bool> ResultCodeExistsInDriverInstallInfoAsync(DriverUpdateProgressResponse driverUpdateProgressResponse, string resultCode);

        Task<List<RestorePointDetails>> GetFilteredRestorePointDetailsAsync();

        Task<ERestorePoint> GetLastRestoreStatusAsync();

        Task<string> GetCurrentBdbStateAsync();
    }
}
