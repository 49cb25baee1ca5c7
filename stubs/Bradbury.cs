// Stand-in for the Bradbury (BDB) driver service (Torritix.DCF.*): its API, models and enums, and a plain
// device-level engine (BradburyUpdateService) that reads its findings from a catalog file.
namespace Torritix.DCF.Plugin.Interface
{
    /// <summary>Marks the DCF plug-in interface namespace, which the plug-in imports.</summary>
    public static class DcfPluginInterfaceNamespace;
}

namespace Torritix.DCF.UA.Bradbury.APIs.Enums
{
    public enum OperationCategory
    {
        ScanUpdates,
        UpdatesDownload,
        UpdatesDownloadAndInstall,
        UpdatesInstall,
    }

    public enum ServiceStates
    {
        NotDefined,
        Idle,
        Ready,
        Busy,
    }

    public enum ProgressStage
    {
        Stage_initialize,
        CatalogDownload,
        Scan,
        Download,
        ProcessingDownloadedEntities,
        DependencyDownload,
        Apply,
    }

    public enum ExtensibleApplyResultCode
    {
        Unknown,
        Success,
        InventoryFailed,
        CrcValidationFailed,
        InvalidOperation,
        CatalogDownloadFailed,
        CatalogDownloadError,
        DriverDownloadFailed,
        HashValidationFailed,
        PackageExtractionFailed,
        HashCompareFailed,
        RetryLimitReached,
        DependencyFailed,
        GeneralFailure,
        PlatformFailed,
        [Obsolete("A BIOS password is set: pass SYSTEM_BIOSPASSWORD_SECURESTRING.")]
        BiosPasswordSet,
        [Obsolete("A boot asset password is set.")]
        BootAssetPasswordSet,
        OperationCancelledByUser,
        Unrecognized,
        InstallationCompletedRestartRequired,
    }

    public enum BiosPasswordStatus
    {
        NotSet,
        BiosPasswordSet,
        Set = BiosPasswordSet,
        BiosPasswordUnsupported,
    }

    public enum Criticality
    {
        No_Selection,
        Urgent,
        Recommended,
        Optional,
    }

    public enum HashAlgorithm
    {
        MD5,
        SHA1,
        SHA256,
    }
}

namespace Torritix.DCF.UA.Bradbury.API.Models.ExtendedApplicableUpdatesData
{
    public enum ScanReturnCodes
    {
        Success,
        NotApplicable,
        NoApplicableUpgrades,
        NoOpExit,
        CatalogError,
        InventoryError,
    }

    public enum AuxiliaryScanCodes
    {
        None,
        CatalogSignatureInvalid,
        InventoryCollectorFailed,
        PlatformNotSupported,
    }
}

namespace Torritix
{
    using System.Text.Json;
    using Torritix.DCF.UA.Bradbury.API.Models;
    using Torritix.DCF.UA.Bradbury.API.Models.ExtendedApplicableUpdatesData;

    /// <summary>What a BDB scan found: the applicable updates, the up-to-date ones (as JSON), the return code and flags.</summary>
    public class ExtendedApplicableUpdatesData(ScanReturnCodes returnCode, bool isBKCCompliant, List<AuxiliaryScanCodes> auxiliaryFlags, List<TorritixUpdatePackageInfo> upToDate)
    {
        public List<TorritixUpdatePackageInfo> PdkUpdates { get; set; } = new();

        public ScanReturnCodes GetReturnCode() => returnCode;

        public bool GetIsBKCCompliant() => isBKCCompliant;

        public List<AuxiliaryScanCodes> GetAllAuxiliaryFlags() => auxiliaryFlags;

        public bool TestAnyAuxiliaryFlags(AuxiliaryScanCodes flag) => auxiliaryFlags.Contains(flag);

        public List<string> GetUpToDateTorritixUpdatePackageInfoList() => upToDate.Select(package => JsonSerializer.Serialize(package, BradburyJson.Options)).ToList();
    }
}

namespace Torritix.DCF.UA.Bradbury.API.Models
{
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using Torritix.DCF.UA.Bradbury.APIs.Enums;

    internal static class BradburyJson
    {
        internal static readonly JsonSerializerOptions Options = new() { Converters = { new JsonStringEnumConverter() }, PropertyNameCaseInsensitive = true };
    }

    [JsonConverter(typeof(ComponentTypeValueConverter))]
    public sealed record ComponentTypeValue(string Value)
    {
        public static explicit operator string(ComponentTypeValue value) => value?.Value;
        public override string ToString() => Value;
    }

    [JsonConverter(typeof(CategoryValueConverter))]
    public sealed record CategoryValue(string Value)
    {
        public static explicit operator string(CategoryValue value) => value?.Value;
        public override string ToString() => Value;
    }

    internal sealed class ComponentTypeValueConverter : JsonConverter<ComponentTypeValue>
    {
        public override ComponentTypeValue Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) => new(reader.GetString());
        public override void Write(Utf8JsonWriter writer, ComponentTypeValue value, JsonSerializerOptions options) => writer.WriteStringValue(value.Value);
    }

    internal sealed class CategoryValueConverter : JsonConverter<CategoryValue>
    {
        public override CategoryValue Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) => new(reader.GetString());
        public override void Write(Utf8JsonWriter writer, CategoryValue value, JsonSerializerOptions options) => writer.WriteStringValue(value.Value);
    }

    public class ComponentType
    {
        public ComponentTypeValue Value { get; init; }
        public string Name { get; init; }

        public static ComponentType Bios { get; } = Create(new ComponentTypeValue("BIOS"), "BIOS");
        public static ComponentType Driver { get; } = Create(new ComponentTypeValue("DRVR"), "Driver");
        public static ComponentType Firmware { get; } = Create(new ComponentTypeValue("FRMW"), "Firmware");

        public static ComponentType Create(ComponentTypeValue value, string name) => new ComponentType { Value = value, Name = name };
    }

    public class Category
    {
        public CategoryValue Value { get; init; }
        public string Name { get; init; }

        public static Category Create(CategoryValue value, string name) => new Category { Value = value, Name = name ?? "Unknown" };
    }

    public class IsvCertification;

    public class UpdateDependency(List<string> requires, List<string> requiredBy, List<string> roots)
    {
        public List<string> Requires { get; } = requires;
        public List<string> RequiredBy { get; } = requiredBy;
        public List<string> Roots { get; } = roots;
    }

    public class TorritixUpdatePackageInfo
    {
        [JsonConstructor]
        public TorritixUpdatePackageInfo(Guid identifier, string releaseId, string name, string vendorVersion, bool isInventoryComponent)
        {
            Identifier = identifier;
            ReleaseId = releaseId;
            Name = name;
            VendorVersion = vendorVersion;
            IsInventoryComponent = isInventoryComponent;
        }

        public Guid Identifier { get; }
        public string ReleaseId { get; }
        public string Name { get; }
        public string VendorVersion { get; }
        public bool IsInventoryComponent { get; }
        public Category Category { get; set; }
        public ComponentType ComponentType { get; set; }
        public string ComponentIdMatchingInventory { get; set; }
        public string TorritixVersion { get; set; }
        public string HashValue { get; set; }
        public string InventoryVersion { get; set; }
        public List<IsvCertification> Certifications { get; set; }
        public Criticality Criticality { get; set; }
        public UpdateDependency Dependencies { get; set; }
        public string Description { get; set; }
        public string File { get; set; }
        public string ReleaseDate { get; set; }
        public Uri DownloadUri { get; set; }
        public Uri ImportantInfoUrl { get; set; }
        public long FileSize { get; set; }
        public HashAlgorithm HashAlgorithm { get; set; }
        public bool IsDockUpdate { get; set; }
        public bool IsIsvLocked { get; set; }
        public bool IsRebootRequiredToContinue { get; set; }
        public Guid? PluginId { get; set; }
        public List<string> SharedModules { get; set; }
        public BiosPasswordStatus IsBiosPasswordSet { get; set; }
        public bool IsPowerAdapterRequired { get; init; }
        public int SortOrder { get; init; }
        public bool IsDependency => Dependencies?.RequiredBy?.Count > 0;
        public bool HasDependency => Dependencies?.Requires?.Count > 0;
    }

    public class ProxyCredential
    {
        public string UserName { get; set; }
        public string Credential { get; set; }
        public string Domain { get; set; }
    }

    public class ProxyInfo
    {
        public ProxyCredential Credential { get; set; }
        public Uri Address { get; set; }
    }

    public class ApplicationInfo(string appName, string version, bool telemetryConsent)
    {
        public string AppName { get; } = appName;
        public string Version { get; } = version;
        public bool TelemetryConsent { get; } = telemetryConsent;
    }

    public class OperationInfo
    {
        public OperationCategory OperationCategory { get; set; }
        public string OperationId { get; set; }
        public string OperationName { get; set; }
        public string Owner { get; set; }
    }

    public class OperationErrorInfo
    {
        public string Code { get; set; }
        public string Message { get; set; }
        public bool IsRecoverable { get; set; }
    }

    public class DriverInstallationInfo
    {
        public long BytesDownloaded { get; set; }
        public int CurrentItem { get; set; }
        public string ProgressItemId { get; set; }
        public string ProgressItemName { get; set; }
        public int ProgressSequence { get; set; }
        public long TotalBytesToDownload { get; set; }
        public int TotalItems { get; set; }
    }

    public class ExtensibleUpdateComponentApplyResult
    {
        public ExtensibleApplyResultCode Code { get; set; }
        public TorritixUpdatePackageInfo UpdateComponent { get; set; }
    }

    public class ExtendedUpdatesApplyResult
    {
        public List<ExtensibleUpdateComponentApplyResult> UpdateComponentApplyResultList { get; set; } = new();
    }

    public class UpdatesDownloadResult;

    public class OperationProgressChangedEventArgs : EventArgs
    {
        public OperationInfo OperationInfo { get; set; }
        public bool IsCancelled { get; set; }
        public bool IsCancellationRequested { get; set; }
        public bool IsFinalResponse { get; set; }
        public double ProgressCompletion { get; set; }
        public string Stage { get; set; }
        public double StageCompletion { get; set; }
        public OperationErrorInfo ErrorInfo { get; set; }
        public global::Torritix.ExtendedApplicableUpdatesData ExtendedApplicableUpdatesData { get; set; }
        public DriverInstallationInfo DriverInstallationInfo { get; set; }
        public ExtendedUpdatesApplyResult ExtendedUpdatesApplyResult { get; set; }
        public UpdatesDownloadResult UpdatesDownloadResult { get; set; }
    }

    public class CurrentProgressInfo
    {
        public ServiceStates ServiceState { get; set; }
        public string serviceVersion { get; set; }
        public bool IsSuccess { get; set; }
        public OperationProgressChangedEventArgs OperationProgressInfo { get; set; }
    }
}

namespace Torritix.DCF.UA.Bradbury.API.Interfaces
{
    using Torritix.DCF.UA.Bradbury.API.Models;

    public interface IBradburyAPIs
    {
        event EventHandler CatalogChangedEvent;

        event EventHandler<OperationProgressChangedEventArgs> RaiseProgressChangedEvent;

        Task<CurrentProgressInfo> CheckServiceStateAsync();

        Task GetApplicableUpdatesDataAsync(string clientRequestId, ApplicationInfo applicationInfo, ProxyInfo proxy, Uri catalogLocation, Dictionary<string, object> extendedParameters);

        Task DownloadUpdatesAsync(string clientRequestId, ApplicationInfo applicationInfo, List<TorritixUpdatePackageInfo> updates, ProxyInfo proxy, Uri catalogLocation, Dictionary<string, object> extendedParameters);

        Task ApplyUpdatesAsync(string clientRequestId, ApplicationInfo applicationInfo, List<TorritixUpdatePackageInfo> updates, ProxyInfo proxy, Uri catalogLocation, Dictionary<string, object> extendedParameters);

        Task CancelCurrentOperationAsync(string clientRequestId, ApplicationInfo applicationInfo);

        Task<List<string>> GetInstalledComponentListAsync(string clientRequestId, ApplicationInfo applicationInfo);
    }
}

namespace Torritix.DCF.UA.Bradbury.API.Updates
{
    using System.Text.Json;
    using Torritix.DCF.UA.Bradbury.API.Interfaces;
    using Torritix.DCF.UA.Bradbury.API.Models;
    using Torritix.DCF.UA.Bradbury.API.Models.ExtendedApplicableUpdatesData;
    using Torritix.DCF.UA.Bradbury.APIs.Enums;

    /// <summary>The catalog file the BDB stand-in reads its findings from.</summary>
    public class BradburyCatalog
    {
        public ScanReturnCodes ReturnCode { get; set; }
        public bool IsBKCCompliant { get; set; } = true;
        public List<AuxiliaryScanCodes> AuxiliaryFlags { get; set; } = new();
        public List<TorritixUpdatePackageInfo> Applicable { get; set; } = new();
        public List<TorritixUpdatePackageInfo> UpToDate { get; set; } = new();
        /// <summary>Release id to the result of applying that package (default Success).</summary>
        public Dictionary<string, ExtensibleApplyResultCode> ApplyResults { get; set; } = new();
        /// <summary>Release ids of the components installed before.</summary>
        public List<string> Installed { get; set; } = new();
    }

    /// <summary>
    /// Plain stand-in for the BDB service. It reads the catalog at the request's location (else its default), raises
    /// progress on its own task, a step delay apart, then a final event; it is Busy while an operation runs and
    /// honours cancel. What it applies successfully it keeps as installed.
    /// </summary>
    public class BradburyUpdateService(string defaultCatalogPath, int stepDelayMilliseconds = 0, string version = "1.0") : IBradburyAPIs
    {
        private const string BiosPasswordParameter = "SYSTEM_BIOSPASSWORD_SECURESTRING";
        private readonly object sync = new();
        private readonly HashSet<string> applied = new();
        private CancellationTokenSource running;
        private OperationProgressChangedEventArgs lastProgress;

        public event EventHandler CatalogChangedEvent;

        public event EventHandler<OperationProgressChangedEventArgs> RaiseProgressChangedEvent;

        public int StepDelayMilliseconds { get; set; } = stepDelayMilliseconds;

        /// <summary>Tells the subscribers that the catalog changed, as the service does when it gets a new one.</summary>
        public void RaiseCatalogChanged() => CatalogChangedEvent?.Invoke(this, EventArgs.Empty);

        public Task<CurrentProgressInfo> CheckServiceStateAsync()
        {
            lock (sync)
            {
                return Task.FromResult(new CurrentProgressInfo
                {
                    ServiceState = running == null ? ServiceStates.Idle : ServiceStates.Busy,
                    serviceVersion = version,
                    IsSuccess = true,
                    OperationProgressInfo = running == null ? null : lastProgress,
                });
            }
        }

        public Task GetApplicableUpdatesDataAsync(string clientRequestId, ApplicationInfo applicationInfo, ProxyInfo proxy, Uri catalogLocation, Dictionary<string, object> extendedParameters) =>
            Run(OperationCategory.ScanUpdates, clientRequestId, async (operation, token) =>
            {
                await operation.Progress(ProgressStage.CatalogDownload, 0.2, token);
                await operation.Progress(ProgressStage.Scan, 0.6, token);
                BradburyCatalog catalog = ReadCatalog(catalogLocation);
                operation.Final(ProgressStage.Scan, final => final.ExtendedApplicableUpdatesData =
                    new global::Torritix.ExtendedApplicableUpdatesData(catalog.ReturnCode, catalog.IsBKCCompliant, catalog.AuxiliaryFlags, catalog.UpToDate) { PdkUpdates = catalog.Applicable });
            });

        public Task DownloadUpdatesAsync(string clientRequestId, ApplicationInfo applicationInfo, List<TorritixUpdatePackageInfo> updates, ProxyInfo proxy, Uri catalogLocation, Dictionary<string, object> extendedParameters) =>
            Run(OperationCategory.UpdatesDownload, clientRequestId, async (operation, token) =>
            {
                await Download(operation, updates, token);
                operation.Final(ProgressStage.DependencyDownload, final => final.UpdatesDownloadResult = new UpdatesDownloadResult());
            });

        public Task ApplyUpdatesAsync(string clientRequestId, ApplicationInfo applicationInfo, List<TorritixUpdatePackageInfo> updates, ProxyInfo proxy, Uri catalogLocation, Dictionary<string, object> extendedParameters) =>
            Run(OperationCategory.UpdatesDownloadAndInstall, clientRequestId, async (operation, token) =>
            {
                BradburyCatalog catalog = ReadCatalog(catalogLocation);
                await Download(operation, updates, token);
                var result = new ExtendedUpdatesApplyResult();
                for (int item = 0; item < updates.Count; item++)
                {
                    await operation.Progress(ProgressStage.Apply, 0.5 + 0.5 * item / updates.Count, token, Item(updates, item, updates[item].FileSize));
                    result.UpdateComponentApplyResultList.Add(new ExtensibleUpdateComponentApplyResult { UpdateComponent = updates[item], Code = ApplyResult(catalog, updates[item], extendedParameters) });
                }
                lock (sync)
                {
                    applied.UnionWith(result.UpdateComponentApplyResultList.Where(r => r.Code == ExtensibleApplyResultCode.Success).Select(r => r.UpdateComponent.ReleaseId));
                }
                operation.Final(ProgressStage.Apply, final => final.ExtendedUpdatesApplyResult = result);
            });

        public Task CancelCurrentOperationAsync(string clientRequestId, ApplicationInfo applicationInfo)
        {
            lock (sync)
            {
                running?.Cancel();
            }
            return Task.CompletedTask;
        }

        public Task<List<string>> GetInstalledComponentListAsync(string clientRequestId, ApplicationInfo applicationInfo)
        {
            BradburyCatalog catalog = ReadCatalog(null);
            lock (sync)
            {
                return Task.FromResult(catalog.Installed.Union(applied).ToList());
            }
        }

#pragma warning disable CS0618 // BiosPasswordSet is obsolete in the API, yet it is what the service answers
        private static ExtensibleApplyResultCode ApplyResult(BradburyCatalog catalog, TorritixUpdatePackageInfo update, Dictionary<string, object> extendedParameters) =>
            update.IsBiosPasswordSet == BiosPasswordStatus.BiosPasswordSet && string.IsNullOrEmpty(extendedParameters?.GetValueOrDefault(BiosPasswordParameter) as string)
                ? ExtensibleApplyResultCode.BiosPasswordSet
                : catalog.ApplyResults.GetValueOrDefault(update.ReleaseId, ExtensibleApplyResultCode.Success);
#pragma warning restore CS0618

        private static async Task Download(Operation operation, List<TorritixUpdatePackageInfo> updates, CancellationToken token)
        {
            await operation.Progress(ProgressStage.Download, 0.05, token, new DriverInstallationInfo { TotalItems = updates.Count });
            for (int item = 0; item < updates.Count; item++)
            {
                await operation.Progress(ProgressStage.ProcessingDownloadedEntities, 0.4 * item / updates.Count, token, Item(updates, item, updates[item].FileSize / 2));
                await operation.Progress(ProgressStage.ProcessingDownloadedEntities, 0.4 * (item + 1) / updates.Count, token, Item(updates, item, updates[item].FileSize));
            }
            await operation.Progress(ProgressStage.DependencyDownload, 0.45, token, new DriverInstallationInfo { TotalItems = updates.Count });
        }

        private static DriverInstallationInfo Item(List<TorritixUpdatePackageInfo> updates, int item, long bytesDownloaded) => new DriverInstallationInfo
        {
            CurrentItem = item + 1,
            ProgressSequence = item + 1,
            TotalItems = updates.Count,
            ProgressItemId = updates[item].ReleaseId,
            ProgressItemName = updates[item].Name,
            BytesDownloaded = bytesDownloaded,
            TotalBytesToDownload = updates[item].FileSize,
        };

        private BradburyCatalog ReadCatalog(Uri catalogLocation) =>
            JsonSerializer.Deserialize<BradburyCatalog>(File.ReadAllText(catalogLocation?.LocalPath ?? defaultCatalogPath), BradburyJson.Options);

        private Task Run(OperationCategory category, string clientRequestId, Func<Operation, CancellationToken, Task> work)
        {
            var cancellation = new CancellationTokenSource();
            lock (sync)
            {
                running = cancellation;
                lastProgress = null;
            }
            var operation = new Operation(this, new OperationInfo { OperationCategory = category, OperationId = Guid.NewGuid().ToString(), OperationName = category.ToString(), Owner = clientRequestId });
            return Task.Run(async () =>
            {
                try
                {
                    await work(operation, cancellation.Token);
                }
                catch (OperationCanceledException)
                {
                    operation.Final(operation.Stage, final => final.IsCancelled = final.IsCancellationRequested = true);
                }
                catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
                {
                    operation.Final(operation.Stage, final => final.ErrorInfo = new OperationErrorInfo { Code = "CatalogError", Message = ex.Message });
                }
                finally
                {
                    lock (sync)
                    {
                        if (running == cancellation)
                        {
                            running = null;
                        }
                    }
                }
            });
        }

        private sealed class Operation(BradburyUpdateService service, OperationInfo info)
        {
            public ProgressStage Stage { get; private set; } = ProgressStage.Stage_initialize;

            public async Task Progress(ProgressStage stage, double completion, CancellationToken token, DriverInstallationInfo installationInfo = null)
            {
                await Task.Delay(service.StepDelayMilliseconds, token);
                Stage = stage;
                service.Raise(new OperationProgressChangedEventArgs { OperationInfo = info, Stage = stage.ToString(), ProgressCompletion = completion, DriverInstallationInfo = installationInfo ?? new DriverInstallationInfo() }, false);
            }

            public void Final(ProgressStage stage, Action<OperationProgressChangedEventArgs> fill)
            {
                var final = new OperationProgressChangedEventArgs { OperationInfo = info, Stage = stage.ToString(), ProgressCompletion = 1, StageCompletion = 1, IsFinalResponse = true, DriverInstallationInfo = new DriverInstallationInfo() };
                fill(final);
                service.Raise(final, true);
            }
        }

        private void Raise(OperationProgressChangedEventArgs progress, bool isFinal)
        {
            lock (sync)
            {
                lastProgress = progress;
                if (isFinal)
                {
                    running = null;
                }
            }
            RaiseProgressChangedEvent?.Invoke(this, progress);
        }
    }
}
