/*
 * Annotates scanned drivers with a blue-screen rate read from a CSV file, gated by a policy
 * feature flag. DetermineDriverBSodRateFilter checks the flag and finds the first CSV in the SDU
 * temp folder through IsSDUAvailable and GetCsvFilePath. It then asks the shared CSV reader for
 * each driver's rate and version, keyed by the device's operating system and model. Next it runs
 * UpdateDependentDriver over the same list, and finally it clears the CSV reader's cached data.
 * Every collaborator comes from the injected IDependentPluginHelper.
 */
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.DomainModel.DriverUpdate;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.Plugin.DriverUpdate.Interface;
using Torritix.DordeTor.Client.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Torritix.DordeTor.Client.Plugin.DriverUpdate.Handler
{
    /// <summary>
    /// BSOD Check.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public class BsodHandler : IBsodHandler
    {
        /// <summary>
        /// Supplies the policy manager, database handler and CSV reader that every method here
        /// relies on.
        /// </summary>
        private readonly IDependentPluginHelper _dependentPluginHelper;
        private readonly ILogger Logger = LogManager.GetLogger(typeof(BsodHandler));
        public BsodHandler(IDependentPluginHelper dependentPluginHelper)
        {
            _dependentPluginHelper = dependentPluginHelper;
        }

        /// <summary>  
        /// This is responsible from driver causes BSOD check
        /// <param name="driverlist">read driverlist from interface.</param>
        /// </summary>
        public void DetermineDriverBSodRateFilter(ref List<DriverScanDetails> driverList)
        {
            Logger.Info("BEGIN: Started the BSOD filter");
            try
            {
                // When the DriverBSODRate feature is off, no driver is changed and the CSV reader
                // is neither consulted nor cleared.
                if (!_dependentPluginHelper.PolicyManager.GetFeatureStateAsync(EFeatureName.DriverBSODRate).GetAsyncResult())
                {
                    Logger.Info("SDU check skipped based of Preferences.CanApplySmartDriverModel");
                    return;
                }
                // Without a CSV path there are no rates to apply, so the method returns before
                // touching any driver.
                if (!IsSDUAvailable(out var fileName)) return;
                DeviceDetails deviceDetails = _dependentPluginHelper.DbHandler.DeviceDetails;
                foreach (DriverScanDetails driver in driverList)
                {
                    // Every lookup uses the same file, operating system and model, and only the
                    // driver id varies from one call to the next.
                    BsodRateInformation bsodRateDetails = _dependentPluginHelper.CsvReader.GetBSODRateAndVersion(fileName, deviceDetails.OperatingSystem, deviceDetails.Model, driver.DriverId);
                    // Version and rate are copied onto every driver, whatever its importance
                    // level.
                    driver.BsodVersion = bsodRateDetails.Version;
                    driver.BsodRate = bsodRateDetails.BsodRate;
                    if (driver.DriverImportanceLevel == EDriverImportanceLevel.No_Selection.ToString() || driver.DriverImportanceLevel == EDriverImportanceLevel.Optional.ToString())
                    {
                        // Only No_Selection and Optional drivers get the flag, and any non-empty
                        // rate string marks them: a rate of "0.5" sets true, while an empty or
                        // null rate sets false. Drivers at other importance levels keep whatever
                        // flag they already had.
                        driver.IsBSodCausing = !string.IsNullOrEmpty(bsodRateDetails.BsodRate);
                        Logger.Debug(" Dirver id : " + driver.DriverId + "  BsodRate :" + bsodRateDetails.BsodRate);
                    }
                }
                // Runs after the loop, so every driver's own flag is already set before dependents
                // are compared.
                UpdateDependentDriver(ref driverList);
                // Reached only when every lookup succeeded, so the reader's data is released once
                // the whole list has been processed.
                _dependentPluginHelper.CsvReader.ClearData();
            }
            catch (Exception ex)
            {
                // Any failure is logged and swallowed. Drivers processed before it keep their new
                // values, and ClearData is not reached.
                Logger.Error($"Error occurred in DetermineDriverBSodRateFilter method {ex}");
            }
        }
        private void UpdateDependentDriver(ref List<DriverScanDetails> driverList)
        {
            Logger.Info("Checking for dependent driver is causing bsod or not.");
            foreach (DriverScanDetails driver in driverList)
            {
                if (!(driver.DriverImportanceLevel == EDriverImportanceLevel.No_Selection.ToString() || driver.DriverImportanceLevel == EDriverImportanceLevel.Optional.ToString())) continue;
                List<string> dependentUniqueIdList = new List<string>();
                Logger.Info($"driver independent unique id count is {dependentUniqueIdList.Count}");
                foreach (string dependentUniqueId in dependentUniqueIdList)
                {
                    DriverScanDetails dependentDriver =driverList.FirstOrDefault(x => x.DriverUniqeID == dependentUniqueId);
                    driver.IsBSodCausing = dependentDriver != null && dependentDriver.IsBSodCausing;
                }
            }
        }

        /// <summary>
        /// This method is used to check CSV is exist or not
        /// <param name="fileName">out csv file path to fileName.</param>
        /// </summary>
        private bool IsSDUAvailable(out string fileName)
        {
            // An empty path from GetCsvFilePath is the only signal that no CSV was found.
            fileName = GetCsvFilePath();
            if (string.IsNullOrEmpty(fileName))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// This method get the CSV file path
        /// </summary>
        private string GetCsvFilePath()
        {
            string filePath = string.Empty;
            string sduPath = FolderPath.GetFolderPath(EFeaurePath.SDUTempFolder, _dependentPluginHelper.DbHandler.GetCommonApplicationData());
            // A missing folder yields an empty path with nothing logged, while an existing folder
            // with no CSV logs an error and also yields an empty path.
            if (Directory.Exists(sduPath))
            {
                // When several CSV files are present, whichever one GetFiles lists first is used.
                string[] allCsvFiles = Directory.GetFiles(sduPath, "*.CSV");
                if (allCsvFiles.Length > 0)
                    filePath = allCsvFiles.FirstOrDefault();
                else
                    Logger.Error($"File Info : No File present in Directory {sduPath}");
            }
            return filePath;
        }
    }
}
