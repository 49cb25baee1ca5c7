using System.Runtime.Versioning;
using Torritix.DCF.UA.Bradbury.API.Models;
using Torritix.DordeTor.Client.DomainModel.DriverUpdate;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.Plugin.DriverUpdate.Interface;

namespace Torritix.DordeTor.Client.Plugin.DriverUpdate.Processor
{
    /// <summary>
    /// Derived Interface which handles Consumer-Exclusive behavior for driver processing
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class ConsumerDriverProcessor : IDriverProcessor
    {
        /// <summary>
        /// Logger
        /// </summary>
        private static readonly ILogger Logger = LogManager.GetLogger(typeof(ConsumerDriverProcessor));

        public string GetSystemBiosPassword(List<TorritixUpdatePackageInfo> torritixUpdatePackageInfoList
            , string locale, out EOnPremManagerReturnCode crmErrorCode)
        {
            // Both arguments are ignored. The result is always an empty string with code 0, the
            // same as the commercial processor gives when no password is needed.
            Logger.Debug(">> GetSystemBiosPassword");
            crmErrorCode = 0;
            return string.Empty;
        }

        /// <summary>
        /// No Driver Importance Classification Required for Consumer driver processing
        /// </summary>
        public void ProcessDriverClassification(IList<DriverScanDetails> driverScanDetails)
        {
            // The scan details are left untouched.
            Logger.Debug("Not Applicable for Consumer Project");
        }
    }
}
