/*
 * Gives the driver update plugin synchronous access to the central data store and to the
 * notification manager, both taken from the dependent plugin helper. The constructor fetches the
 * project type, install details and device details once and keeps them in properties, so later
 * reads of AppInstallVersion, Build and the program data path return those values, not fresh ones.
 * Every other data method forwards one call to the store and blocks on its task until the result
 * is ready. The notification methods act only when the helper supplies a notification manager.
 */
namespace Torritix.DordeTor.Client.Plugin.DriverUpdate.Handler
{
    #region NameSpaces

    using Torritix.DordeTor.Client.AgentContracts;
    using Torritix.DordeTor.Client.DomainModel;
    using Torritix.DordeTor.Client.DomainModel.DriverUpdate;
    using Torritix.DordeTor.Client.DomainModel.Notification;
    using Torritix.DordeTor.Client.Plugin.DriverUpdate.Interface;
    using Torritix.DordeTor.Client.Utilities;
    using System;
    using System.Collections.Generic;
    using System.Runtime.Versioning;
    using System.Text.Json;

    #endregion NameSpaces

    [SupportedOSPlatform("windows")]
    public class DbHandler : IDbHandler
    {
        #region Variables

        /// <summary>
        /// Variable holding Central Data store object
        /// </summary>
        private ICentralDataStore _dataStore { get; set; }

        /// <summary>
        /// Device Details property
        /// </summary>
        public DeviceDetails DeviceDetails { get; protected set; }

        /// <summary>
        /// Install details property
        /// </summary>
        public InstallDetails InstallDetails { get; protected set; }

        /// <summary>
        /// Source of both the data store and the notification manager; the data store is read from
        /// it once in InitializeService, while the notification manager is read from it again on
        /// each notification call.
        /// </summary>
        private readonly IDependentPluginHelper _dependentPluginHelper;
        #endregion Variables

        #region Constructor

        /// <summary>
        /// Blocks while three data store calls complete; nothing here catches their exceptions, so
        /// any failure escapes the constructor.
        /// </summary>
        public DbHandler(IDependentPluginHelper dependentPluginHelper)
        {
            this._dependentPluginHelper = dependentPluginHelper;
            this.InitializeService();
        }
        #endregion

        

        #region IDBHandler Members

        /// <summary>
        /// Filled once at construction from the store's sub-client type.
        /// </summary>
        public EProjectType CurrentProjectType
        {
            get;
            protected set;
        }

        /// <summary>
        /// Copied from InstallDetails.Version at construction and not refreshed afterwards; Build
        /// below follows the same rule.
        /// </summary>
        public string AppInstallVersion
        {
            get;
            protected set;
        }

        public string Build
        {
            get;
            protected set;
        }

        #endregion IDBHandler Members

        #region Get AppSetting table value

        /// <summary>
        /// Gets app setting value
        /// </summary>
        /// <param name="eAppSetting">App setting enum value which needs to be retrieved</param>
        /// <returns>returns the value for given app setting</returns>
        public string GetAppSettingValue(EAppSetting eAppSetting)
        {
            // GetAsyncResult blocks the calling thread until the store's task finishes; most
            // forwarding methods below use the same pattern.
            return _dataStore.GetAppSettingsValueAsync(eAppSetting).GetAsyncResult();
        }
        #endregion

        #region Get Preference table values

        /// <summary>
        /// To Get the preference values from Db
        /// </summary>
        /// <param name="ePreferenceSetting"> preference variable that needs to be obtained</param>
        /// <returns>preference setting value</returns>
        public string GetPreferenceValue(EPreference ePreferenceSetting)
        {
            return _dataStore.GetPreferenceValueAsync(ePreferenceSetting).GetAsyncResult();
        }

        #endregion

        #region Save appsettings value

        /// <summary>
        /// Saves appsetting value
        /// </summary>
        /// <param name="eAppSetting">App setting enum variable which needs to be saved</param>
        /// <param name="value">value of the app setting</param>
        /// <param name="isEncrypted">
        /// if <c>true</c> then data will be encrypted else plain.
        /// </param>
        public void SaveAppSettingValue(EAppSetting eAppSetting, string value, bool isEncrypted)
        {
            // Nothing is returned to the caller; the save is only waited on to completion.
            _dataStore.SaveAppSettingValueAsync(eAppSetting, value, isEncrypted).GetAsyncResult();
        }
        #endregion

        #region Proxy

        /// <summary>
        /// Gets Proxy proeprties
        /// </summary>
        /// <returns>Proxy</returns>
        public Proxy GetProxy()
        {
            return _dataStore.GetProxyAsync().GetAsyncResult();
        }
        #endregion

        #region Driver Scan Details

        public bool SaveDriverScanDetails(List<DriverScanDetails> driverDetailsList)
        {
            // Returns the store's boolean result as is, and SaveDriverScan below does the same.
            return _dataStore.SaveDriverScanDetailsAsync(driverDetailsList).GetAsyncResult();
        }

        public bool SaveDriverScan(DriverScan driverScanDetails)
        {
            return _dataStore.SaveDriverScanAsync(driverScanDetails).GetAsyncResult();
        }

        public UpdateDependency GetDriverDependency(long recordId)
        {
            return _dataStore.GetDriverDependencyAsync(recordId).GetAsyncResult();
        }

        #endregion Driver Scan Details

        #region Driver Install

        public bool SaveDriverInstallDetails(List<FileProgress> fileProgress, uint restorePoint, string sessionId, EScanSource driverInstallType, ELaunchContext launchContext)
        {
            // Passes every argument unchanged to the store and returns its boolean result.
            return _dataStore.SaveDriverInstallDetailsAsync(fileProgress, restorePoint, sessionId, driverInstallType, launchContext).GetAsyncResult();
        }

        #endregion

        #region Get warranty

        public WarrantyDetails GetWarrantyList()
        {
            return _dataStore.GetWarrantyAsync().GetAsyncResult();
        }
        #endregion

        #region Get Driver Install Details

        /// <summary>
        /// Function gets the driver install details list.
        /// </summary>
        public List<DriverInstallDetails> GetDriverInstallDetailsList()
        {
            return _dataStore.GetDriverInstallDetailsAsync().GetAsyncResult();
        }
        #endregion

        #region Get Driver Scan Details

        public List<DriverScanDetails> GetDriverScanDetailsList()
        {
            return _dataStore.GetDriverScanDetailsAsync().GetAsyncResult();
        }

        public List<DriverScanDetails> GetLastScanDriverDetails()
        {
            // Waits with ConfigureAwait(false) and GetAwaiter().GetResult() instead of
            // GetAsyncResult; GetResult rethrows the task's own exception rather than an
            // AggregateException.
            return _dataStore.GetLastScanDriverDetailsAsync().ConfigureAwait(false).GetAwaiter().GetResult();
        }

        #endregion

        #region GetCommonAppdataPath

        public string GetCommonApplicationData()
        {
            // Served from the InstallDetails cached by the constructor, so it makes no store call;
            // DriverModelUpdateHandler builds its catalog folder paths from this value through the
            // helper's DbHandler.
            return this.InstallDetails.ProgramDataDir;
        }

        #endregion GetCommonAppdataPath

        #region GetLastInstallationTime

        /// <summary>
        /// GetLastInstallationTime
        /// </summary>
        public DateTime GetLastInstallationTime()
        {
            return _dataStore.GetLastDriverInstallTimeAsync().GetAsyncResult();
        }

        public RestorePoint GetLatestRestorePoint()
        {
            return _dataStore.GetLatestRestorePointAsync().GetAsyncResult();
        }
        #endregion GetLastInstallationTime

        #region Notifications

        /// <summary>
        /// This method process SW Update notification to UI.
        /// </summary>
        public void ProcessNotifications()
        {
            // Payload sent with the notification; serialized, it reads
            // {"Context":"Notification1"}.
            Dictionary<string, string> notifyEvents = new Dictionary<string, string>();
            notifyEvents.Add("Context", ELaunchContext.Notification1.ToString());

            // With no notification manager the method does nothing.
            if (_dependentPluginHelper.NotificationManager is not null)
            {
                // The existing notification of this name is deleted and waited on before the new
                // one is processed, so the two calls always run in that order.
                _dependentPluginHelper.NotificationManager.DeleteNotificationAsync(ENotificationName.TorritixSWNotification, string.Empty).GetAsyncResult();
                _dependentPluginHelper.NotificationManager.ProcessNotificationAsync(ENotificationName.TorritixSWNotification, JsonSerializer.Serialize(notifyEvents)).GetAsyncResult();
            }
        }

        public void DeleteNotifications()
        {
            if (_dependentPluginHelper.NotificationManager is not null)
            {
                // Same delete as in ProcessNotifications, with string.Empty as the second
                // argument, but no new notification follows.
                _dependentPluginHelper.NotificationManager.DeleteNotificationAsync(ENotificationName.TorritixSWNotification, string.Empty).GetAsyncResult();
            }
        }

        #endregion Notifications

        #region Driver Inventory

        /// <summary>
        /// This method is used to get inventory details
        /// </summary>
        /// <returns> Return driver inventory result</returns>
        public List<DriverScanDetails> GetInventoryDetails()
        {
            return _dataStore.GetInventoryDataAsync().GetAsyncResult();
        }

        #endregion Driver Inventory

        #region private methods

        /// <summary>
        /// Order matters: _dataStore must be assigned before the three calls that use it, and
        /// AppInstallVersion and Build read InstallDetails, so they must follow its load.
        /// </summary>
        private void InitializeService()
        {
            // Initializing required services
            this._dataStore = _dependentPluginHelper.CentralDataStore;
            this.CurrentProjectType = this._dataStore.GetSubClientTypeAsync().GetAsyncResult();
            this.InstallDetails = this._dataStore.GetInstallDetailsAsync().GetAsyncResult();
            AppInstallVersion = this.InstallDetails.Version;
            Build = this.InstallDetails.Build;
            this.DeviceDetails = this._dataStore.GetDeviceDetailsAsync().GetAsyncResult();
        }

        #endregion private methods
    }
}
