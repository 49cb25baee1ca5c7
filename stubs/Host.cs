// Stand-in for the host agent (DordeTor agent) and its internal plug-ins: central data store (in memory),
// policy manager, scheduler, notification manager, my account (sign-in), BIOS credential manager and file upload.
// They hold what they were seeded with and what the plug-in saved into them.
namespace Torritix.DordeTor.Client.Agent.Host
{
    using System.Security;
    using Torritix.Client.Framework.Common;
    using Torritix.Client.Framework.Interfaces;
    using Torritix.DordeTor.Client.AgentContracts;
    using Torritix.DordeTor.Client.DomainModel;
    using Torritix.DordeTor.Client.DomainModel.DriverUpdate;
    using Torritix.DordeTor.Client.DomainModel.Notification;

    /// <summary>The agent: its loaded plug-ins, the events others registered for, and the values plug-ins set.</summary>
    public class StandInAgent : IAgent
    {
        private readonly Dictionary<string, EventHandler<EventManagerArgs>> events = new();

        public List<object> InternalPlugins { get; } = new();
        public List<object> ExternalPlugins { get; } = new();
        public Dictionary<string, object> DynamicValues { get; } = new();

        public IEnumerable<object> GetLoadedPlugins(bool external)
        {
            lock (this)
            {
                return (external ? ExternalPlugins : InternalPlugins).ToList();
            }
        }

        public void RegisterForEvent(string eventName, EventHandler<EventManagerArgs> handler)
        {
            lock (events)
            {
                events[eventName] = events.GetValueOrDefault(eventName) + handler;
            }
        }

        public bool IsRegisteredForEvent(string eventName)
        {
            lock (events)
            {
                return events.ContainsKey(eventName);
            }
        }

        /// <summary>Raises a registered event by name, as the agent's scheduler does when a job is due.</summary>
        public void RaiseEvent(string eventName)
        {
            EventHandler<EventManagerArgs> handler;
            lock (events)
            {
                handler = events.GetValueOrDefault(eventName);
            }
            handler?.Invoke(this, new EventManagerArgs { EventName = eventName });
        }

        public void DynamicValueSet(string key, object value)
        {
            lock (DynamicValues)
            {
                DynamicValues[key] = value;
            }
        }
    }

    /// <summary>The agent's database, in memory.</summary>
    public class CentralDataStore : ICentralDataStore
    {
        private readonly object sync = new();
        private readonly List<DriverScanDetails> allScanDetails = new();
        private readonly List<DriverInstallDetails> installDetails = new();
        private readonly List<StateInfo> appStates = new();
        private readonly List<RestorePoint> restorePoints = new();
        private List<DriverScanDetails> lastScanDetails = new();
        private List<DriverScanDetails> inventory = new();
        private long nextRecordId;
        private DateTime lastInstallTime;

        public EProjectType ProjectType { get; set; }
        public DeviceDetails Device { get; set; } = new();
        public InstallDetails Install { get; set; } = new();
        public WarrantyDetails Warranty { get; set; } = new();
        public Proxy Proxy { get; set; } = new();
        public Dictionary<EAppSetting, string> AppSettings { get; set; } = new();
        public Dictionary<EPreference, string> Preferences { get; set; } = new();
        public bool FirstServiceStart { get; set; }
        public List<DriverScan> Scans { get; } = new();

        public Task<string> GetAppSettingsValueAsync(EAppSetting setting) => Task.FromResult(Locked(() => AppSettings.GetValueOrDefault(setting)));

        public Task SaveAppSettingValueAsync(EAppSetting setting, string value, bool isEncrypted) => Task.Run(() => Locked(() => AppSettings[setting] = value));

        public Task<string> GetPreferenceValueAsync(EPreference preference) => Task.FromResult(Locked(() => Preferences.GetValueOrDefault(preference)));

        public Task<EProjectType> GetSubClientTypeAsync() => Task.FromResult(ProjectType);

        public Task<InstallDetails> GetInstallDetailsAsync() => Task.FromResult(Install);

        public Task<DeviceDetails> GetDeviceDetailsAsync() => Task.FromResult(Device);

        public Task<WarrantyDetails> GetWarrantyAsync() => Task.FromResult(Warranty);

        public Task<Proxy> GetProxyAsync() => Task.FromResult(Proxy);

        public Task<bool> CheckIfFirstServiceStartAsync() => Task.FromResult(FirstServiceStart);

        public Task<bool> SaveDriverScanAsync(DriverScan driverScan) => Task.FromResult(Locked(() =>
        {
            Scans.Add(driverScan);
            return true;
        }));

        /// <summary>Saves the details of a scan, giving each its RecordID; they become the last scan's details.</summary>
        public Task<bool> SaveDriverScanDetailsAsync(List<DriverScanDetails> driverScanDetails) => Task.FromResult(Locked(() =>
        {
            driverScanDetails.ForEach(details => details.RecordID = ++nextRecordId);
            allScanDetails.AddRange(driverScanDetails);
            lastScanDetails = driverScanDetails.ToList();
            return true;
        }));

        public Task<List<DriverScanDetails>> GetDriverScanDetailsAsync() => Task.FromResult(Locked(() => allScanDetails.ToList()));

        public Task<List<DriverScanDetails>> GetLastScanDriverDetailsAsync() => Task.FromResult(Locked(() => lastScanDetails.ToList()));

        public Task<UpdateDependency> GetDriverDependencyAsync(long recordId) =>
            Task.FromResult(Locked(() => allScanDetails.FirstOrDefault(details => details.RecordID == recordId)?.Dependencies));

        public Task<bool> SaveUpToDateDriverInventoryInfoAsync(List<DriverScanDetails> inventoryDetails) => Task.FromResult(Locked(() =>
        {
            inventory = inventoryDetails.ToList();
            return true;
        }));

        public Task<List<DriverScanDetails>> GetInventoryDataAsync() => Task.FromResult(Locked(() => inventory.ToList()));

        /// <summary>Saves an install: each driver's details linked to its scan details and to the restore point of the sequence number (none for 0).</summary>
        public Task<bool> SaveDriverInstallDetailsAsync(List<FileProgress> fileProgress, uint restorePointSequenceNumber, string sessionId, EScanSource scanSource, ELaunchContext launchContext) =>
            Task.FromResult(Locked(() =>
            {
                lastInstallTime = DateTime.Now;
                RestorePoint restorePoint = null;
                if (restorePointSequenceNumber != 0)
                {
                    restorePoint = restorePoints.FirstOrDefault(point => point.ID == restorePointSequenceNumber);
                    if (restorePoint == null)
                    {
                        restorePoint = new RestorePoint { ID = restorePointSequenceNumber, DetailID = restorePoints.Count + 1 };
                        restorePoints.Add(restorePoint);
                    }
                }
                installDetails.AddRange(fileProgress.Select(progress => new DriverInstallDetails
                {
                    ModifiedTime = lastInstallTime,
                    RestorePoint = restorePoint,
                    DriverScanDetails = allScanDetails.FirstOrDefault(details => details.RecordID == progress.RecordID),
                }));
                return true;
            }));

        public Task<List<DriverInstallDetails>> GetDriverInstallDetailsAsync() => Task.FromResult(Locked(() => installDetails.ToList()));

        public Task<DateTime> GetLastDriverInstallTimeAsync() => Task.FromResult(Locked(() => lastInstallTime));

        public Task<RestorePoint> GetLatestRestorePointAsync() => Task.FromResult(Locked(() => installDetails.LastOrDefault(details => details.RestorePoint != null)?.RestorePoint));

        public Task SaveCurrentAppStateAsync(StateInfo stateInfo) => Task.Run(() => Locked(() =>
        {
            appStates.Add(stateInfo);
            return true;
        }));

        public Task RemoveCurrentAppStateAsync(EOperationType operationType, EScanSource owner) =>
            Task.Run(() => Locked(() => appStates.RemoveAll(state => state.OperationType == operationType && state.CurrentOwner == owner)));

        public Task<IEnumerable<StateInfo>> GetCurrentAppStateAsync() => Task.FromResult<IEnumerable<StateInfo>>(Locked(() => appStates.ToList()));

        private T Locked<T>(Func<T> action)
        {
            lock (sync)
            {
                return action();
            }
        }
    }

    public class PolicyManager : IPolicyManager
    {
        public HashSet<EFeatureName> EnabledFeatures { get; set; } = new();

        public Task<bool> GetFeatureStateAsync(EFeatureName feature, ELaunchContext launchContext = default, string userId = null) =>
            Task.FromResult(EnabledFeatures.Contains(feature));
    }

    public class Scheduler : IScheduler
    {
        public List<(string EventName, SchedulerConfiguration Configuration)> Registrations { get; } = new();

        public Task RegisterOrUpdateAsync(SchedulerConfiguration configuration, string eventName, decimal delay, bool runNow = false)
        {
            lock (Registrations)
            {
                Registrations.RemoveAll(registration => registration.EventName == eventName);
                Registrations.Add((eventName, configuration));
            }
            return Task.CompletedTask;
        }
    }

    public class NotificationManager : INotificationManager
    {
        public List<(ENotificationName Name, string Payload)> Processed { get; } = new();
        public List<ENotificationName> Deleted { get; } = new();

        public Task ProcessNotificationAsync(ENotificationName notification, string payload)
        {
            lock (Processed)
            {
                Processed.Add((notification, payload));
            }
            return Task.CompletedTask;
        }

        public Task DeleteNotificationAsync(ENotificationName notification, string payload)
        {
            lock (Deleted)
            {
                Deleted.Add(notification);
            }
            return Task.CompletedTask;
        }
    }

    /// <summary>Sign-in: the access token it was given, empty when signed out.</summary>
    public class MyAccount : IMyAccount
    {
        public string AccessToken { get; set; } = string.Empty;

        public Task<string> GetAccessTokenAsync() => Task.FromResult(AccessToken);
    }

    /// <summary>The BIOS credential manager: the password and error code it was given.</summary>
    public class BiosCredentialManager : IBiosCredentialManager
    {
        public string Password { get; set; }
        public EOnPremManagerReturnCode ErrorCode { get; set; }

        public AgentPluginInfo GetAgentPluginInfo() => new AgentPluginInfo { PluginName = nameof(BiosCredentialManager), PluginEnabled = true };

        public Task<BiosPasswordDetails> GetBiosPasswordAsync()
        {
            SecureString password = null;
            if (Password != null)
            {
                password = new SecureString();
                Password.ToList().ForEach(password.AppendChar);
            }
            return Task.FromResult(new BiosPasswordDetails { ErrorCode = ErrorCode, BiosPassword = password });
        }
    }

    /// <summary>Log upload: records the logs it was asked to upload.</summary>
    public class FileUpload : IFileUpload
    {
        public List<List<DebugLogsRequest>> Uploads { get; } = new();

        public Task UploadDebugLogsAsync(List<DebugLogsRequest> logs)
        {
            lock (Uploads)
            {
                Uploads.Add(logs);
            }
            return Task.CompletedTask;
        }
    }
}
