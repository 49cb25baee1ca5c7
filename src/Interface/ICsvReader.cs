using Torritix.DordeTor.Client.DomainModel.DriverUpdate;

namespace Torritix.DordeTor.Client.Plugin.DriverUpdate.Interface
{
    /// <summary>
    /// Implementations return the BSOD rate and version for one driver from the CSV at the given
    /// path, matched on OS, platform and driver ID.
    /// </summary>
    public interface ICsvReader
    {
        /// <summary>
        /// Method to get BSOD rate and version for a driver
        /// </summary>
        /// <param name="csvFilePath">csv file path</param>
        /// <param name="os">OS</param>
        /// <param name="platform">devide arch is 64 or 32 bit</param>
        /// <param name="driverID">driverID</param>
        /// <returns>returns BSODRateInformation object</returns>
        public BsodRateInformation GetBSODRateAndVersion(string csvFilePath, string os, string platform, string driverID);
        public void ClearData();
    }
}
