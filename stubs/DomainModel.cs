// Stand-in for the agent's domain model (Torritix.DordeTor.Client.DomainModel.*): the messages, records and
// enums that the agent, its plug-ins and its UI exchange, with the members that the plug-in uses.
namespace Torritix.DordeTor.Client
{
    /// <summary>Dependencies of a driver as the data store keeps them (release ids).</summary>
    public class UpdateDependency
    {
        public List<string> Roots { get; set; }
        public List<string> Requires { get; set; }
        public List<string> RequiredBy { get; set; }
    }
}

namespace Torritix.DordeTor.Client.DomainModel
{
    using Torritix.DordeTor.Client.DomainModel.DriverUpdate;

    public class BaseCommand
    {
        public string MessageId { get; set; }
        public string Command { get; set; }
        public List<KeyValuePair<string, object>> Parameters { get; set; }
    }

    public class MessageResponse
    {
        public ErrorDetails ErrorDetails { get; set; }
        public int Progress { get; set; }
        public List<RequestDetails> RequestDetails { get; set; }
        public object ResponseData { get; set; }
    }

    public class ErrorDetails
    {
        public string ErrorNumber { get; set; }
        public string Description { get; set; }
        public bool Recovery { get; set; }
        public int Code { get; set; }
    }

    public class DeviceDetails
    {
        public string ServiceTag { get; set; }
        public string Model { get; set; }
        public string OperatingSystem { get; set; }
        public string ServicePack { get; set; }
        public string Type { get; set; }
    }

    public class InstallDetails
    {
        public string Version { get; set; }
        public string Build { get; set; }
        public string ProgramDataDir { get; set; }
        public string ProgramDataBDBDir { get; set; }
    }

    public class Proxy
    {
        public string ProxyUserName { get; set; }
        public string ProxyAddress { get; set; }
        public string ProxySecretCode { get; set; }
        public int ProxyPort { get; set; }
        public EProxyOption ProxyOption { get; set; }
    }

    public class WarrantyDetails
    {
        public DateTime ExpiryDate { get; set; }
    }

    public class StateInfo
    {
        public ELaunchContext Context { get; set; }
        public EScanSource CurrentOwner { get; set; }
        public bool IsServiceBusy { get; set; }
        public bool IsUIBusy { get; set; }
        public EOperationType OperationType { get; set; }
    }

    public class DebugLogsRequest
    {
        public EDebugLogType LogType { get; set; }
        public List<string> LogFilePath { get; set; } = new List<string>();
    }

    public static class FolderPath
    {
        private static readonly Dictionary<EFeaurePath, string> SubFolders = new()
        {
            [EFeaurePath.DriverLogFeature] = "DriverLogs",
            [EFeaurePath.SDUTempFolder] = "SDU",
            [EFeaurePath.GenericCatalog] = "GenericCatalog",
            [EFeaurePath.ProgramDataPackagesBDB] = "Packages",
        };

        public static string GetFolderPath(EFeaurePath feature, string baseDirectory) => Path.Combine(baseDirectory, SubFolders[feature]);
    }

    public static class HandlerUtilities
    {
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, EApiMessageId> Jobs = new();

        public static void AddJobDetails(string requestId, EApiMessageId messageId) => Jobs[requestId] = messageId;
    }

    public static class CreateGuid
    {
        public enum SessionIdKey
        {
            DriverScan,
        }

        public static string GenerateSessionId(SessionIdKey key) => $"{key}-{Guid.NewGuid()}";
    }

    public enum EAppSetting
    {
        Bitlocker,
        TelemetryConsent,
        EnableFullPackage,
        DriverScanSupported,
        IsDeviceBKCCompliant,
        CustomCatalogMode,
        CustomCatalogLocation,
    }

    public enum EPreference
    {
        ImplicitReclassificationToggle,
    }

    public enum EProjectType
    {
        None,
        Consumer,
        DordeTorForPCs,
    }

    public enum EServiceType
    {
        Binary,
        DriverManager,
    }

    public enum EProxyOption
    {
        NoProxy,
        ManualProxy,
    }

    public enum EClientSource
    {
        DordeTorClient,
    }

    public enum EMessageTrackerkey
    {
        DriverScan,
    }

    public enum EFeatureName
    {
        DriverBSODRate,
        BiosPasswordSupport,
        DriverImportanceClassification,
        DriverClassification,
        DriverScanOnCatalogChangeEnabled,
        BaselineComplianceDriverUpdate,
        InventoryDataRequired,
    }

    public enum ELaunchContext
    {
        Service,
        Driver,
        Scheduler,
        BackgroundTask,
        InApp,
        Notification1,
        ManualLaunch,
        Scheduled,
        Manual,
    }

    public enum EScanSource
    {
        AppCategory,
        UI,
        Silent,
        DordeTorWeb,
        BiosUpdate,
        AutoUpdate,
    }

    public enum EDriverOperationCategory
    {
        Scan,
        Install,
        DriversInstall,
        UpdatesDownloadAndInstall,
        Rollback,
        UpdatesDownload,
        UpdatesInstall,
    }

    public enum EOperationType
    {
        DriversDownload,
        DriverRestorePointCreation,
        DriverRestorePointRestore,
        DriverInstall,
        DriverRollback,
    }

    public enum EApiMessageId
    {
        MSG_DRIVERS_SCAN_JOB,
        MSG_DRIVER_INSTALL_JOB,
    }

    public enum EScheduleEventName
    {
        HalfHourSilentDriverScanOnCatalogChangeJob,
    }

    public enum EDebugLogType
    {
        Agent,
        ClientApplication,
        PluginLogs,
        DriverUpdatePackage,
    }

    public enum EFeaurePath
    {
        DriverLogFeature,
        SDUTempFolder,
        GenericCatalog,
        ProgramDataPackagesBDB,
    }

    public enum FlowStateSignalStatus
    {
        Success,
        Error,
        DriverScanCompleted,
    }

    /// <summary>State of a sub-agent (service) that the agent depends on; a loaded, running one is Success.</summary>
    public enum ESubAgentStatus
    {
        Success = 0,
        Running = Success,
        NotInstalled = 1,
        NotRunning = 2,
    }
}

namespace Torritix.DordeTor.Client.DomainModel.Notification
{
    public enum ENotificationName
    {
        TorritixSWNotification,
    }
}

namespace Torritix.DordeTor.Client.DomainModel.AppCategory
{
    /// <summary>Marks the agent's app-category model namespace, which the plug-in imports.</summary>
    public static class AppCategoryNamespace;
}

namespace Torritix.DordeTor.Client.DomainModel.Helpers
{
    /// <summary>Marks the agent's domain-model helper namespace, which the plug-in imports.</summary>
    public static class DomainModelHelpersNamespace;
}

namespace Torritix.DordeTor.Client.DomainModel.DriverUpdate
{
    using Torritix.DordeTor.Client.DomainModel;

    public class RequestDetails
    {
        public string RequestId { get; set; }
        public EScanSource ScanSource { get; set; }
        public ELaunchContext LaunchContext { get; set; }
    }

    public class DriverScanDetails
    {
        public long RecordID { get; set; }
        public string DriverId { get; set; }
        public string DriverSize { get; set; }
        public string FileUniqueId { get; set; }
        public string FileName { get; set; }
        public string DriverTitle { get; set; }
        public string DriverTypeName { get; set; }
        public string DriverType { get; set; }
        public string DriverCategory { get; set; }
        public string DriverCategoryName { get; set; }
        public string DriverDescription { get; set; }
        public string DeviceDescription { get; set; }
        public string DriverReleaseDate { get; set; }
        public string DriverTorritixVersion { get; set; }
        public string CatalogVersion { get; set; }
        public string CatalogPnpId { get; set; }
        public string InventoryVersion { get; set; }
        public string ComponentIdMatchingInventory { get; set; }
        public string DriverImportanceLevel { get; set; }
        public string ReclassifiedDriverImportance { get; set; }
        public string DriverUniqeID { get; set; }
        public string PluginId { get; set; }
        public string DownloadUrl { get; set; }
        public string ImportantUrl { get; set; }
        public string HashAlgorithm { get; set; }
        public string HashValue { get; set; }
        public string SharedModules { get; set; }
        public string IsBiosPasswordSet { get; set; }
        public string BsodVersion { get; set; }
        public string BsodRate { get; set; }
        public bool RebootRequired { get; set; }
        public bool IsDependency { get; set; }
        public bool HasDependency { get; set; }
        public bool IsDockUpdate { get; set; }
        public bool IsIsvLocked { get; set; }
        public bool IsInventoryComponent { get; set; }
        public bool IsPowerAdapterRequired { get; set; }
        public bool IsBSodCausing { get; set; }
        public int SortOrder { get; set; }
        public UpdateDependency Dependencies { get; set; }
        public EBiosCodeStatus BiosCodeStatus { get; set; }
    }

    public class DriverUpdateProgressResponse
    {
        public List<RequestDetails> RequestDetails { get; set; }
        public EDriverOperationCategory OperationCategory { get; set; }
        public bool IsCancelled { get; set; }
        public bool IsCancellationRequested { get; set; }
        public bool IsFinalResponse { get; set; }
        public int PercentageCompleted { get; set; }
        public EDriverProgressStage Stage { get; set; }
        public double StageCompletion { get; set; }
        public DriverOpInfo DriverOperationInfo { get; set; }
        public ErrorDetails ErrorInfo { get; set; }
        public DriverInstallInfo DriverInstallInfo { get; set; } = new DriverInstallInfo();
        public List<DriverScanDetails> DriverDetails { get; set; }
        public string BDBServiceVersion { get; set; }
        public List<string> BDBScanErrorCode { get; set; }
    }

    public class DriverOpInfo
    {
        public int CurrentProgress { get; set; }
        public string OperationId { get; set; }
        public string OperationName { get; set; }
        public string Owner { get; set; }
    }

    public class DriverInstallInfo
    {
        public long BytesDownloaded { get; set; }
        public long TotalBytesToDownload { get; set; }
        public int CurrentItemNumber { get; set; }
        public int ProgressSequence { get; set; }
        public int TotalItemNumber { get; set; }
        public string ProgressItemId { get; set; }
        public string ProgressItemName { get; set; }
        public string PercentCompleted { get; set; }
        public string TotalItemSize { get; set; }
        public string CurrentItemSize { get; set; }
        public List<FileProgress> AllDriversProgress { get; set; }
        public EDriverInstallationStatus CurrentStage { get; set; }
        public bool OverallErrorStatus { get; set; }
    }

    public class FileProgress
    {
        public string DriverId { get; set; }
        public string FileName { get; set; }
        public string ErrorMessage { get; set; }
        public string DriverTitle { get; set; }
        public string DownloadedMB { get; set; }
        public string DriverTypeName { get; set; }
        public string ResultCode { get; set; }
        public long RecordID { get; set; }
        public string FileUniqueId { get; set; }
        public int PercentCompleted { get; set; }
        public float TotalFileSize { get; set; }
        public EDriverInstallationStatus Status { get; set; }
    }

    public class DriverScan
    {
        public int AvailableDriversForUpdate { get; set; }
        public EScanSource ScanType { get; set; }
        public ELaunchContext LaunchContext { get; set; }
        public string SessionId { get; set; }
        public EDriverScanStatus Status { get; set; }
        public long StartTime { get; set; }
    }

    public class DriverInstallDetails
    {
        public DateTime ModifiedTime { get; set; }
        public RestorePoint RestorePoint { get; set; }
        public DriverScanDetails DriverScanDetails { get; set; }
    }

    /// <summary>A system restore point as the data store keeps it: ID is its sequence number, DetailID the store's record.</summary>
    public record RestorePoint
    {
        public long ID { get; init; }
        public long? DetailID { get; init; }
    }

    public class RestorePointDetails
    {
        public RestorePoint RestorePointInfo { get; set; }
        public List<DriverDetails> RestorePointDriverDetails { get; set; }
    }

    public class DriverDetails
    {
        public string DriverId { get; set; }
        public string DriverTypeName { get; set; }
    }

    public class BsodRateInformation
    {
        public string BsodRate { get; set; }
        public string Version { get; set; }
    }

    public enum EDriverProgressStage
    {
        Stage_initialize,
        CatalogDownload,
        Scan,
        Download,
        ProcessingDownloadedEntities,
        DependencyDownload,
        Apply,
    }

    public enum EDriverInstallationStatus
    {
        Pending,
        Download,
        DownloadStarted,
        DownloadInProgress,
        Downloading,
        Downloaded,
        Installing,
        Installed,
        Failed,
        Cancelled,
        NotApplicable,
        RebootRequired,
        RestartNeededAsStandardDriverUpdated,
        SkippedRunningDrivers,
        Successful,
    }

    public enum EDriverScanStatus
    {
        Success,
        Failed,
        Error,
        Cancelled,
        ScanFailed,
        ScanSucceeded,
    }

    public enum ERestorePoint
    {
        RestoreSuccess,
        RestoreFail,
        NotRestore,
        RestoreNotExecuted,
    }

    public enum EDriverScanSupport
    {
        Supported,
        NotSupported,
    }

    public enum EBiosCodeStatus
    {
        NotApplicable,
        NotSet,
        BiosPasswordSet,
        Set = BiosPasswordSet,
        BiosPasswordUnsupported,
    }

    public enum EDriverImportanceLevel
    {
        No_Selection,
        Urgent,
        Recommended,
        Optional,
    }

    public enum EDriverUpdateErrorCode
    {
        CancelOperationFailed = 1001,
        BDBServiceFailed,
        PreCheckServiceFailed,
        ScanServiceFailed,
        DownloadInstallServiceFailed,
        DownloadServiceFailed,
        ScanFailed,
        ScanNotApplicable,
        NotInstalled,
        NotRunning,
        NotDefined,
        Busy,
    }

    /// <summary>Answer of the on-premises (CRM) manager that gives the BIOS password.</summary>
    public enum EOnPremManagerReturnCode
    {
        Success = 0,
        CancelOperation = 1,
        NoResponse = 2,
        InvalidServiceTag = 50,
        BiosPasswordNotFound = 51,
        InternalError = 52,
        NotConfigured = 53,
        NotReachable = 54,
        BiosPasswordDecryptionFailure = 55,
        AgentFailure = 56,
    }

    public enum EDriverInstallationErrorCode
    {
        HashValidationFailed,
        InstalledInPMPlugin,
        FailedInOSEnvironment,
        NoUpdateFoundInPMPlugin,
        Success,
        InvalidServiceTag,
        BiosPasswordNotFound,
        InternalError,
        NotConfigured,
        NotReachable,
        BiosPasswordDecryptionFailure,
        AgentFailure,
    }
}
