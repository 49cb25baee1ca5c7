using Torritix.DordeTor.Client.DomainModel.DriverUpdate;
using Torritix.DordeTor.Client.Plugin.DriverUpdate.Helper;

namespace Torritix.DordeTor.Client.Plugin.DriverUpdate.Interface
{
    /// <summary>
    /// Handles download and install results. It takes the plugin's progress details together with
    /// the operation response they describe.
    /// </summary>
    public interface IInstallResponseHandler
    {
        /// <summary>
        /// This method handle the response of install operation 
        /// </summary>
        /// <param name="driverUpdateProgress">driver update progress details</param>
        /// <param name="operationProgress">Driver install progress</param>
        void HandleDownloadInstallResponse(DriverUpdateProgressResponse driverUpdateProgress, SaBdbOperationResponse operationProgress);
    }
}
