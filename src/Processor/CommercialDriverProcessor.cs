/*
 * Provides the commercial behaviour of the driver processor: reading the system BIOS password from
 * a credential-manager plugin, and deciding whether scan results get driver importance
 * reclassification. The password lookup first checks a policy feature and the packages'
 * BIOS-password status, and only then resolves the plugin, with retries. Reclassification runs
 * only when two policy features, a user preference and the scan source all agree. The password
 * lookup and the reclassification check catch and log exceptions, yielding an empty string or
 * false.
 */
using System.Runtime.Versioning;
using Torritix.DCF.UA.Bradbury.APIs.Enums;
using Torritix.DCF.UA.Bradbury.API.Models;
using Torritix.DordeTor.Client.AgentContracts;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.DomainModel.DriverUpdate;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.Plugin.DriverUpdate.Helper;
using Torritix.DordeTor.Client.Plugin.DriverUpdate.Interface;
using Torritix.DordeTor.Client.ServiceRegistry;
using Torritix.DordeTor.Client.Utilities;

namespace Torritix.DordeTor.Client.Plugin.DriverUpdate.Processor
{
    /// <summary>
    /// Class which handles Commercial-exclusive driver processing.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class CommercialDriverProcessor : IDriverProcessor
    {
        #region Private Fields

        /// <summary>
        /// Logger
        /// </summary>
        private static readonly ILogger Logger = LogManager.GetLogger(typeof(CommercialDriverProcessor));

        /// <summary>
        /// Plugin Resolver
        /// </summary>
        private readonly IPluginResolver _pluginResolver;
        /// <summary>
        /// Reclassifies driver importance levels; used only when
        /// IsDriverImportanceReclassificationRequired returns true.
        /// </summary>
        private readonly IDriverImportanceReclassification _driverReclassification;

        /// Dependent plugin helper
        private readonly IDependentPluginHelper _dependentPluginHelper;

        #endregion Private Fields

        #region Properties

        /// Bios credential manager
        private IBiosCredentialManager BiosCredentialManager
        {
            // Resolves the plugin again on every read, so each access can wait through the full
            // retry cycle.
            get
            {
                var biosCredentialManager = RetryPolicyManager.ExecuteAsync(() => _pluginResolver.GetInternalPlugin(DriverHelper.Instance.Agent, typeof(IBiosCredentialManager)) as IBiosCredentialManager, retryOptions =>
                {
                    // The predicate returns true while the plugin is null or disabled, which asks
                    // for another attempt; a running plugin ends the retries at once.
                    retryOptions.RetryWhen((plugin, retryCount) =>
                    {
                        var isPluginRunning = plugin != null && plugin.GetAgentPluginInfo().PluginEnabled;
                        Logger.Debug($"Is BiosCredentialManager/CrmHelper Plugin Running : {isPluginRunning}");
                        return !isPluginRunning;
                    }).SetRetryInterval(5000).RetryAttempts(5);
                }).GetAsyncResult();
                // Checked again because the retries can run out while the plugin is still null or
                // disabled.
                if (biosCredentialManager != null && biosCredentialManager.GetAgentPluginInfo().PluginEnabled)
                {
                    return biosCredentialManager;
                }
                Logger.Error("Failed to load BiosCredentialManager/CrmHelper plugin.");
                return null;
            }
        }

        #endregion Properties

        #region  Constructors

        /// <summary>
        /// Driver Provessor for Commercial
        /// </summary>
        /// <param name="pluginResolver"></param>
        public CommercialDriverProcessor(IPluginResolver pluginResolver, IDependentPluginHelper dependentPluginHelper, IDriverImportanceReclassification driverReclassification)
        {
            _dependentPluginHelper = dependentPluginHelper;
            _pluginResolver = pluginResolver;
            _driverReclassification = driverReclassification;
        }

        #endregion  Constructors

        #region Methods

        /// <summary>
        /// Loads BiosCredentialManager plugin and returns bios password. 
        /// </summary>
        /// <param name="torritixUpdatePackageInfoList"></param>
        /// <param name="locale"></param>
        /// <param name="crmErrorCode"></param>
        /// <returns></returns>
        public string GetSystemBiosPassword(List<TorritixUpdatePackageInfo> torritixUpdatePackageInfoList
            , string locale, out EOnPremManagerReturnCode crmErrorCode)
        {
            Logger.Debug(">> GetSystemBiosPwd");
            // The out parameter must be set before any return, including the early returns and the
            // catch path; it stays 0 unless password details arrive.
            crmErrorCode = 0;
            try
            {
                // Skips the plugin when the policy feature is off or no package reports
                // BiosPasswordSet or BiosPasswordUnsupported. For example, an empty list, or one
                // where every package has another status, returns an empty string without
                // contacting the plugin.
                if (!DriverHelper.Instance.IsBiosPasswordSupportFeatureAvailable(_dependentPluginHelper.PolicyManager)
                      || !(torritixUpdatePackageInfoList.Any(x => x.IsBiosPasswordSet.EqualsAny(BiosPasswordStatus.BiosPasswordSet, BiosPasswordStatus.BiosPasswordUnsupported))))
                    return string.Empty;
                // Blocks synchronously on the async call.
                var biosPwdDetails = this.BiosCredentialManager.GetBiosPasswordAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                if (biosPwdDetails == null)
                {
                    Logger.Warning("biosPwdDetails is null");
                    return string.Empty;
                }
                // Copied before the password null check, so the caller still gets the error code
                // when no password comes back.
                crmErrorCode = biosPwdDetails.ErrorCode;

                Logger.Info($"crmErrorCode value is {(int)crmErrorCode}");

                if (biosPwdDetails.BiosPassword == null)
                {
                    Logger.Warning("biosPwd is null");
                    return string.Empty;
                }
                // Converts the secure string to plain text for the caller.
                return biosPwdDetails.BiosPassword.SecureStrToString();
            }
            catch (Exception exception)
            {
                Logger.Error("Error occured while retrieving bios pwd from user "
                             + exception.Message);
            }
            // Reached only after an exception.
            return string.Empty;
        }

        /// <summary>
        /// Leaves the scan details unchanged when reclassification is not required.
        /// </summary>
        public void ProcessDriverClassification(IList<DriverScanDetails> driverScanDetails)
        {
            if (IsDriverImportanceReclassificationRequired())
            {
                _driverReclassification.GetLatestDriverImportanceLevel(driverScanDetails.ToList());
            }
        }

        private bool IsDriverImportanceReclassificationRequired()
        {
            bool isReclassificationNecessary = false;
            try
            {
                var isFeatureEnabled = _dependentPluginHelper.PolicyManager.GetFeatureStateAsync(EFeatureName.DriverImportanceClassification, ELaunchContext.Driver, null).GetAsyncResult();
                // True when the DriverClassification feature is off, whatever the preference;
                // otherwise true only when the ImplicitReclassificationToggle preference string
                // parses as true.
                var isDriverClassificationUserTogglePreferenceEnabled = !_dependentPluginHelper.PolicyManager.GetFeatureStateAsync(EFeatureName.DriverClassification, ELaunchContext.Driver, null).GetAsyncResult() ||
                    ExtensionUtility.GetBoolValueFromString(_dependentPluginHelper.CentralDataStore.GetPreferenceValueAsync(EPreference.ImplicitReclassificationToggle).GetAsyncResult());
                // Reads the shared current request, so this holds only for scans started from the
                // UI.
                var isUserRequest = DriverHelper.Instance.CurrentRequestInProgress.RequestDetails.ScanSource == EScanSource.UI;
                // All three conditions must hold. For example, a UI scan with the feature enabled
                // but the preference parsing as false, while DriverClassification is on, gives
                // false.
                isReclassificationNecessary = isFeatureEnabled && isDriverClassificationUserTogglePreferenceEnabled && isUserRequest;
                Logger.Debug($"IsDriverImportanceReclassificationRequired : {isReclassificationNecessary}");
            }
            catch(Exception ex)
            {
                // Any failure, such as a policy or preference read throwing, leaves the result
                // false, so reclassification is skipped.
                Logger.Error("Exception occured while checking IsDriverImportanceReclassificationRequired : " + ex.Message);
            }
            return isReclassificationNecessary;
        }
        #endregion Methods
    }
}
