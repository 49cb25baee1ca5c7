using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.DomainModel.DriverUpdate;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.Plugin.DriverUpdate.Interface;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace Torritix.DordeTor.Client.Plugin.DriverUpdate.Helper
{
    /// <summary>
    /// Feed file genaertion helper
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static class FeedfileHelper
    {
        /// <summary>
        /// LogManager instance.
        /// </summary>
        private readonly static ILogger Logger = LogManager.GetLogger(typeof(FeedfileHelper));

        /// <summary>
        /// Method to get the device details
        /// </summary>
        /// <returns>StringBuilder</returns>
        public static StringBuilder GetDeviceDetails()
        {
            // Produces one tab-separated record with eight fields in this order: service tag,
            // model, UTC timestamp, install version, operating system, service pack, type,
            // warranty expiry.
            Logger.Info("Getting the device details for feed upload.");
            // Requires the dependency container to be built; if initialization returned null,
            // resolving the service throws here.
            var dbHandler = DriverUpdateDependencyResolver.InitializeDependencies.GetService<IDbHandler>();
            StringBuilder sbDeviceDetails = new StringBuilder();
            DeviceDetails deviceDetails = dbHandler.DeviceDetails;
            WarrantyDetails warrantyDetails = dbHandler.GetWarrantyList();
            InstallDetails installDetails = dbHandler.InstallDetails;
            // Null or empty text fields become AppConstants.Unknown, so the record always has
            // eight fields and seven tabs. It has no trailing newline; WriteFile adds one.
            return sbDeviceDetails.Append($"{(string.IsNullOrEmpty(deviceDetails.ServiceTag) ? AppConstants.Unknown : deviceDetails.ServiceTag)}\t" +
                                    $"{(string.IsNullOrEmpty(deviceDetails.Model) ? AppConstants.Unknown : deviceDetails.Model)}\t" +
                                    $"{DateTime.Now.ToUniversalTime().ToString(AppConstants.UtcTimeStampFormat, CultureInfo.InvariantCulture)}\t" +
                                    $"{(string.IsNullOrEmpty(installDetails.Version) ? AppConstants.Unknown : installDetails.Version)}\t" +
                                    $"{(string.IsNullOrEmpty(deviceDetails.OperatingSystem) ? AppConstants.Unknown : deviceDetails.OperatingSystem)}\t" +
                                    $"{(string.IsNullOrEmpty(deviceDetails.ServicePack) ? AppConstants.Unknown : deviceDetails.ServicePack)}\t" +
                                    $"{(string.IsNullOrEmpty(deviceDetails.Type) ? AppConstants.Unknown : deviceDetails.Type)}\t" +
                                    $"{(!string.IsNullOrEmpty(warrantyDetails.ExpiryDate.ToString()) ? warrantyDetails.ExpiryDate.ToString(AppConstants.WarrantyTimeStampFormat, CultureInfo.InvariantCulture) : AppConstants.Unknown)}");
        }

        /// <summary>
        /// This method is responsible for writing the file to a folder.
        /// </summary>  
        /// <param name="fileName">File full path</param>
        /// <param name="data">data or file that needs to be stored</param>
        /// <returns>bool value if the file is stored or not</returns>
        public static bool WriteFile(string fileName, object data)
        {
            Logger.Info("Writing to file.");
            // AppendText creates the file if it is missing and otherwise appends, so each call
            // adds exactly one line to any existing content.
            using (StreamWriter sw = File.AppendText(fileName))
            {
                // data must be non-null because ToString is called on it directly.
                sw.WriteLine(data.ToString());
                sw.Close();
            }
            // This always returns true; any I/O failure surfaces as an exception rather than a
            // false result.
            return true;
        }

        /// <summary>
        /// This method is responsible for creating the directory for showing the driver update logs.
        /// </summary>  
        /// <returns>The Driver Log file directory has been created or not</returns>
        public static string CreateDriverLogFileDirectoryIfNotPresent()
        {
            var dbHandler = DriverUpdateDependencyResolver.InitializeDependencies.GetService<IDbHandler>();
            var DriverLogFileDirectory = FolderPath.GetFolderPath(EFeaurePath.DriverLogFeature, dbHandler.GetCommonApplicationData());
            // The directory path is returned whether it already existed or was just created, so
            // callers can use it directly.
            if (!Directory.Exists(DriverLogFileDirectory))
                Directory.CreateDirectory(DriverLogFileDirectory);
            return DriverLogFileDirectory;
        }

    }

}
