using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.DomainModel.DriverUpdate;

namespace Torritix.DordeTor.Client.Plugin.DriverUpdate.Interface
{
    /// <summary>
    /// Contains the required database APIs for Driver Update Plugin.
    /// </summary>
    public interface IDbHandler
    {
        /// <summary>
        /// Gets the value for the application setting specified by the application setting enum
        /// </summary>
        /// <param name="eAppSetting">An enum value that represents a unique application setting</param>
        /// <returns>String value of application setting</returns>
        string GetAppSettingValue(EAppSetting eAppSetting);

        /// <summary>
        /// Gets the saved preference value for the preference setting specified by the preference setting enum
        /// </summary>
        /// <param name="ePreferenceSetting">The preference enum to get the saved preference value</param>
        /// <returns>String value of preference setting</returns>
        string GetPreferenceValue(EPreference ePreferenceSetting);

        /// <summary>
        /// Gets the device information from database
        /// </summary>
        DeviceDetails DeviceDetails { get; }

        /// <summary>
        /// Gets the install information for product
        /// </summary>
        InstallDetails InstallDetails { get; }

        /// <summary>
        ///  Saves the details of an application setting into the database
        /// </summary>
        /// <param name="eAppSetting">The application setting enum</param>
        /// <param name="value">The value to be saved for an application setting.</param>
        /// <param name="isEncrypted">Whether the app setting value is encrypted or not</param>
        void SaveAppSettingValue(EAppSetting eAppSetting, string value, bool isEncrypted = false);

        /// <summary>
        /// Gets the proxy information
        /// </summary>      
        /// <returns>The proxy URL, described as a Proxy object</returns>
        Proxy GetProxy();

        /// <summary>
        /// Save Driver scan details for new system profile
        /// </summary>
        /// <param name="driverDetailsList">list of driver scan details</param>
        /// <returns>true if the details are saved successfully</returns>
        bool SaveDriverScanDetails(List<DriverScanDetails> driverDetailsList);

        /// <summary>
        /// Save Driver scan details for existing system profile
        /// </summary>
        /// <param name="driverScanDetails">scan details for a driver</param>
        /// <returns>true if the details are saved successfully</returns>
        bool SaveDriverScan(DriverScan driverScanDetails);

        /// <summary>
        /// Gets the Client Data folder present in application data storage
        /// </summary>
        /// <returns>Application data folder path</returns>
        string GetCommonApplicationData();

        /// <summary>
        /// Gets the current project type information from database
        /// </summary>
        EProjectType CurrentProjectType { get; }

        /// <summary>
        /// Gets the build version from the app settings table
        /// </summary>
        string AppInstallVersion { get; }

        /// <summary>
        /// Gets the build version
        /// </summary>
        string Build { get; }

        /// <summary>
        /// Gets the driver dependency details for the given record id.
        /// </summary>
        /// <param name="recordId">Record id of the driver</param>
        /// <returns>UpdateDependency object</returns>
        UpdateDependency GetDriverDependency(long recordId);

        /// <summary>
        /// Save Driver install details
        /// </summary>
        /// <param name="fileProgress">file progress result</param>
        /// <param name="restorePoint">restore point creation result</param>
        /// <param name="sessionId">Session id of the install</param>
        /// <param name="driverInstallType">Driver install type</param>
        /// <param name="launchContext">The mode in which Driver Update UI is launched</param>
        /// <returns>true if the details are saved successfully</returns>
        bool SaveDriverInstallDetails(List<FileProgress> fileProgress, uint restorePoint, string sessionId, EScanSource driverInstallType, ELaunchContext launchContext);

        /// <summary>
        /// Gets Warranty Details
        /// </summary>
        /// <returns>Warranty Details</returns>
        WarrantyDetails GetWarrantyList();

        /// <summary>
        /// Gets all previous driver install details
        /// </summary>
        /// <returns>List of driver install details</returns>
        List<DriverInstallDetails> GetDriverInstallDetailsList();

        /// <summary>
        /// Gets all previous driver scan details
        /// </summary>
        /// <returns>List of driver scan details</returns>
        List<DriverScanDetails> GetDriverScanDetailsList();

        /// <summary>
        /// Gets the last driver install completed time
        /// </summary>
        /// <returns>Output is last driver installed date</returns>
        DateTime GetLastInstallationTime();

        /// <summary>
        /// Returns the last driver scan details
        /// </summary>
        /// <returns>List of driver scan details</returns>
        List<DriverScanDetails> GetLastScanDriverDetails();

        /// <summary>
        /// Process the user notifications based on user preferences
        /// </summary>
        void ProcessNotifications();

        /// <summary>
        /// Removes the obsolete notifications
        /// </summary>
        void DeleteNotifications();

        /// <summary>
        /// Returns the latest restore point object
        /// </summary>
        /// <returns>Latest restore point object</returns>
        RestorePoint GetLatestRestorePoint();

        /// <summary>
        /// Gets the inventory details
        /// </summary>
        /// <returns>List of drivers</returns>
        List<DriverScanDetails> GetInventoryDetails();
    }
}
