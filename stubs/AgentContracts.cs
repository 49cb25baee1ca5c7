// Stand-in for the agent's contracts (Torritix.DordeTor.Client.AgentContracts): the interfaces of the agent's
// internal plug-ins that the DriverUpdate plug-in calls.
namespace Torritix.DordeTor.Client.AgentContracts
{
    using System.Security;
    using Torritix.Client.Framework.Common;
    using Torritix.DordeTor.Client.DomainModel;
    using Torritix.DordeTor.Client.DomainModel.DriverUpdate;
    using Torritix.DordeTor.Client.DomainModel.Notification;

    public interface ICentralDataStore
    {
        Task<string> GetAppSettingsValueAsync(EAppSetting setting);
        Task SaveAppSettingValueAsync(EAppSetting setting, string value, bool isEncrypted);
        Task<string> GetPreferenceValueAsync(EPreference preference);
        Task<EProjectType> GetSubClientTypeAsync();
        Task<InstallDetails> GetInstallDetailsAsync();
        Task<DeviceDetails> GetDeviceDetailsAsync();
        Task<WarrantyDetails> GetWarrantyAsync();
        Task<Proxy> GetProxyAsync();
        Task<bool> CheckIfFirstServiceStartAsync();
        Task<bool> SaveDriverScanAsync(DriverScan driverScan);
        Task<bool> SaveDriverScanDetailsAsync(List<DriverScanDetails> driverScanDetails);
        Task<List<DriverScanDetails>> GetDriverScanDetailsAsync();
        Task<List<DriverScanDetails>> GetLastScanDriverDetailsAsync();
        Task<UpdateDependency> GetDriverDependencyAsync(long recordId);
        Task<bool> SaveUpToDateDriverInventoryInfoAsync(List<DriverScanDetails> inventory);
        Task<List<DriverScanDetails>> GetInventoryDataAsync();
        Task<bool> SaveDriverInstallDetailsAsync(List<FileProgress> fileProgress, uint restorePointSequenceNumber, string sessionId, EScanSource scanSource, ELaunchContext launchContext);
        Task<List<DriverInstallDetails>> GetDriverInstallDetailsAsync();
        Task<DateTime> GetLastDriverInstallTimeAsync();
        Task<RestorePoint> GetLatestRestorePointAsync();
        Task SaveCurrentAppStateAsync(StateInfo stateInfo);
        Task RemoveCurrentAppStateAsync(EOperationType operationType, EScanSource owner);
        Task<IEnumerable<StateInfo>> GetCurrentAppStateAsync();
    }

    public interface IPolicyManager
    {
        Task<bool> GetFeatureStateAsync(EFeatureName feature, ELaunchContext launchContext = default, string userId = null);
    }

    public interface IMyAccount
    {
        Task<string> GetAccessTokenAsync();
    }

    public interface INotificationManager
    {
        Task ProcessNotificationAsync(ENotificationName notification, string payload);
        Task DeleteNotificationAsync(ENotificationName notification, string payload);
    }

    public class BiosPasswordDetails
    {
        public EOnPremManagerReturnCode ErrorCode { get; set; }
        public SecureString BiosPassword { get; set; }
    }

    public interface IBiosCredentialManager
    {
        AgentPluginInfo GetAgentPluginInfo();
        Task<BiosPasswordDetails> GetBiosPasswordAsync();
    }

    public interface IFileUpload
    {
        Task UploadDebugLogsAsync(List<DebugLogsRequest> logs);
    }

    public interface IScheduler
    {
        Task RegisterOrUpdateAsync(SchedulerConfiguration configuration, string eventName, decimal delay, bool runNow = false);
    }
}

namespace Torritix.DordeTor.Client.Plugin.Interface
{
    /// <summary>Marks the agent's plug-in interface namespace, which the plug-in imports.</summary>
    public static class PluginInterfaceNamespace;
}
