using Torritix.DCF.UA.Bradbury.API.Models;
using Torritix.DordeTor.Client.DomainModel.DriverUpdate;

namespace Torritix.DordeTor.Client.Plugin.DriverUpdate.Interface
{
    /// <summary>
    /// Contains the required driver process APIs for Driver Update Plugin.
    /// </summary>
    public interface IDriverProcessor
    {
        /// <summary>
        /// This method is used to get system bios password
        /// </summary>      
        /// <param name="torritixUpdatePackageInfoList">List of torritix update package info</param>
        /// <param name="locale">locale</param>
        /// <param name="crmErrorCode">enum - returns if system bios password decryption fails</param>
        /// <returns>returns system bios password</returns>
        string GetSystemBiosPassword(List<TorritixUpdatePackageInfo> torritixUpdatePackageInfoList, string locale, out EOnPremManagerReturnCode crmErrorCode);

        /// <summary>
        /// This method identifies descriminate value for all the unknown drivers with the help of predefined keywords.
        /// </summary>
        /// <param name="driverScanDetails"> Collection of scanned drivers </param>
        void ProcessDriverClassification(IList<DriverScanDetails> driverScanDetails);
    }
}
