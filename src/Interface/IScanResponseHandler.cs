using Torritix.DCF.UA.Bradbury.API.Models;
using Torritix.DordeTor.Client.DomainModel.DriverUpdate;
using Torritix.DordeTor.Client.Plugin.DriverUpdate.Helper;

namespace Torritix.DordeTor.Client.Plugin.DriverUpdate.Interface
{
    /// <summary>
    /// Turns scan output into driver lists. Scan responses arrive through HandleScanResponse.
    /// Applicable updates or inventory data become package info, with isInventoryData saying which
    /// kind is passed. That package list then becomes driver scan details.
    /// </summary>
    public interface IScanResponseHandler
    {
        /// <summary>
        /// This method handle reponse of scan operation
        /// </summary>
        /// <param name="driverUpdateProgress">driver update progress details</param>
        /// <param name="operationProgress">Driver scan progress</param>
        void HandleScanResponse(DriverUpdateProgressResponse driverUpdateProgress, SaBdbOperationResponse operationProgress);

        /// <summary>
        /// Gets torritix update package info details list
        /// </summary>
        /// <param name="applicableUpdatesData">applicable updates data</param>
        /// <param name="isInventoryData">is inventory data</param>
        /// <returns>Torritix update package info details list</returns>
        List<TorritixUpdatePackageInfo> GetTorritixUpdatePackageList(ExtendedApplicableUpdatesData applicableUpdatesData, bool isInventoryData);

        /// <summary>
        /// Returns the driver scan details
        /// </summary>
        /// <param name="torritixUpdatePackageInfo">Applicable Updates or inventory details</param>
        /// <returns>driver scan list</returns>
        List<DriverScanDetails> GetDriverScanDetailsList(List<TorritixUpdatePackageInfo> torritixUpdatePackageInfo);
    }
}
