// Stand-in for the agent's custom catalog manager (Torritix.DordeTor.Client.Agent.CustomCatalogManager): an
// administrator's own driver catalog, named by the data store's settings CustomCatalogMode and CustomCatalogLocation.
namespace Torritix.DordeTor.Client.Agent.CustomCatalogManager.Interface
{
    using Torritix.DordeTor.Client.AgentContracts;
    using Torritix.DordeTor.Client.DomainModel;

    public enum CustomCatalogRetryCodes
    {
        Success,
        CustomCatalogModeDisabled,
        CustomErrorCode,
        CustomCatalogIntegrityFailed,
        ExceptionUnknown,
    }

    public interface ICustomCatalogHandler
    {
        CustomCatalogRetryCodes ProcessCustomCatalog(IMyAccount myAccount, ICentralDataStore centralDataStore, EScanSource scanSource);
        bool IsCustomCatalogModeEnabled(ICentralDataStore centralDataStore);
        Uri GetCustomCatalogUri(ICentralDataStore centralDataStore);
    }

    public interface ICustomCatalogUtility;
    public interface ICustomCatalogDownloadService;
    public interface ICustomCatalogKeyProvider;
}

namespace Torritix.DordeTor.Client.Agent.CustomCatalogManager
{
    using System.Text.Json;
    using Torritix.DordeTor.Client.Agent.CustomCatalogManager.Interface;
    using Torritix.DordeTor.Client.AgentContracts;
    using Torritix.DordeTor.Client.DomainModel;
    using Torritix.DordeTor.Client.Utilities;

    /// <summary>Processes the custom catalog: it must be enabled, present and well-formed JSON.</summary>
    public class CustomCatalogHandler : ICustomCatalogHandler
    {
        /// <summary>How many times the catalog was processed.</summary>
        public int ProcessedCount { get; private set; }

        public CustomCatalogRetryCodes ProcessCustomCatalog(IMyAccount myAccount, ICentralDataStore centralDataStore, EScanSource scanSource)
        {
            ProcessedCount++;
            try
            {
                if (!IsCustomCatalogModeEnabled(centralDataStore))
                {
                    return CustomCatalogRetryCodes.CustomCatalogModeDisabled;
                }
                string location = centralDataStore.GetAppSettingsValueAsync(EAppSetting.CustomCatalogLocation).GetAsyncResult();
                if (string.IsNullOrEmpty(location) || !File.Exists(location))
                {
                    return CustomCatalogRetryCodes.CustomErrorCode;
                }
                using JsonDocument catalog = JsonDocument.Parse(File.ReadAllText(location));
                return CustomCatalogRetryCodes.Success;
            }
            catch (JsonException)
            {
                return CustomCatalogRetryCodes.CustomCatalogIntegrityFailed;
            }
            catch (Exception)
            {
                return CustomCatalogRetryCodes.ExceptionUnknown;
            }
        }

        public bool IsCustomCatalogModeEnabled(ICentralDataStore centralDataStore) =>
            centralDataStore.GetAppSettingsValueAsync(EAppSetting.CustomCatalogMode).GetAsyncResult().GetBoolValueFromString();

        public Uri GetCustomCatalogUri(ICentralDataStore centralDataStore) =>
            new Uri(Path.GetFullPath(centralDataStore.GetAppSettingsValueAsync(EAppSetting.CustomCatalogLocation).GetAsyncResult()));
    }

    public class CustomCatalogUtility : ICustomCatalogUtility;
    public class CustomCatalogDownloadService : ICustomCatalogDownloadService;
    public class CustomCatalogKeyProvider : ICustomCatalogKeyProvider;
}
