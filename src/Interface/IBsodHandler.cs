using Torritix.DordeTor.Client.DomainModel.DriverUpdate;

namespace Torritix.DordeTor.Client.Plugin.DriverUpdate.Interface
{
    /// <summary>
    /// Interface for BsodHandler
    /// </summary>
    public interface IBsodHandler
    {
        /// <summary>
        /// Method to determine driver BSOD rate filter list
        /// </summary>
        /// <param name="driverList">driverList</param>
        public void DetermineDriverBSodRateFilter(ref List<DriverScanDetails> driverList);
    }
}
