using Torritix.DordeTor.Client.DomainModel.DriverUpdate;

namespace Torritix.DordeTor.Client.Plugin.DriverUpdate.Interface
{
    /// <summary>
    /// Contains the required APIs for Driver Update Plugin.
    /// </summary>
    public interface IDriverImportanceReclassification
    {
        /// <summary>
        /// Gets the latest driver importance level from the backend
        /// </summary>
        /// <param name="driverDetails">List of drivers</param>       
        List<DriverScanDetails> GetLatestDriverImportanceLevel(List<DriverScanDetails> driverDetails);
    }
}
