using System.Runtime.Versioning;
using System.Web;
using Torritix.DCF.UA.Bradbury.API.Models;
using Torritix.DCF.UA.Bradbury.APIs.Enums;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.DomainModel.DriverUpdate;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.MessageRouter.Handler;
using Torritix.DordeTor.Client.Plugin.DriverUpdate.Helper;
using Torritix.DordeTor.Client.Plugin.DriverUpdate.Interface;
using Torritix.DordeTor.Client.Utilities;

namespace Torritix.DordeTor.Client.Plugin.DriverUpdate.API
{
    /// <summary>
    /// The download and install service class.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class DownloadInstallDriverApi : BaseHandler
    {
        #region Private Data Members

        /// <summary>
        /// shared instance of logger class
        /// </summary>
        ///
        private readonly IDependentPluginHelper _dependentPluginHelper;
        private readonly ILogger Logger = LogManager.GetLogger(typeof(DownloadInstallDriverApi));


        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the DownloadInstallDriverService.
        /// </summary>
        /// <param name="dependentPluginHelper">The proceess handler.</param>
        public DownloadInstallDriverApi(IDependentPluginHelper dependentPluginHelper) : base(dependentPluginHelper.MessageRouterManager)
        {
            _dependentPluginHelper = dependentPluginHelper;
        }

        #endregion

        /// <summary>
        /// This method invokes the service call to BDB for driver and install 
        /// </summary>
        /// <param name="message"></param>

        public override void Invoke(BaseCommand message)
        {
            base.Invoke(message);

            // Any other command is ignored after base.Invoke.
            if (message.Command == AppConstants.InstallCommand)
            {
                InstallDrivers();
            }
            else if (message.Command == AppConstants.DownloadCommand)
            {
                DownloadDrivers();
            }
        }

        #region private methods

        /// <summary>
        /// Installing the Driver 
        /// </summary>
        private void InstallDrivers()
        {
            try
            {
                Logger.Info("Called the Install driver method");
                GetRequest(out RequestWrapper requestWrapper, out ProxyInfo proxyInfo, out Dictionary<string, object> extendedParas,
                    out List<TorritixUpdatePackageInfo> torritixComponent);


                // The BIOS password is fetched only when at least one package needs one.
                if (DriverHelper.GetPasswordSetDriversList(torritixComponent).Any())
                {
                    GetBiosPassword(torritixComponent, requestWrapper?.Locale);
                }

                // AppConstants.SystemBiosCode is static. GetBiosPassword resets it only when some
                // package needs a password; otherwise its current value is sent as it stands.
                if (!string.IsNullOrWhiteSpace(AppConstants.SystemBiosCode))
                {
                    extendedParas.Add("SYSTEM_BIOSPASSWORD_SECURESTRING", AppConstants.SystemBiosCode);
                }
                extendedParas.Add("PROXY_FALLBACK_TO_DIRECT_CONNECTION", true);

                // DEFAULT_SOURCELOCATION false goes out whenever DefaultSourceLocation is not
                // true.
                if (requestWrapper?.DefaultSourceLocation != true)
                {
                    extendedParas.Add("DEFAULT_SOURCELOCATION", false);
                }
                _dependentPluginHelper.ExternalHandler.DownloadInstallAsync(requestWrapper?.RequestDetails.RequestId, torritixComponent, proxyInfo, requestWrapper?.CatalogLocation, extendedParas);
            }
            catch (Exception ex)
            {
                Logger.Error("Error occurred in the Install driver  method. " + ex.Message);

                // Any exception, including a failed parse while packages are built, ends the
                // request as DownloadInstallServiceFailed.
                HandleError(EDriverUpdateErrorCode.DownloadInstallServiceFailed.ToString(), ex.Message, (int)EDriverUpdateErrorCode.DownloadInstallServiceFailed);

            }
        }
        /// <summary>
        /// Download driver
        /// </summary>
        private void DownloadDrivers()
        {
            try
            {
                Logger.Info("Called the download driver method");
                GetRequest(out RequestWrapper requestWrapper, out ProxyInfo proxyInfo, out Dictionary<string, object> extendedParas,
                    out List<TorritixUpdatePackageInfo> torritixComponent);


                if (DriverHelper.GetPasswordSetDriversList(torritixComponent).Any())
                {
                    GetBiosPassword(torritixComponent, requestWrapper?.Locale);
                }

                if (!string.IsNullOrWhiteSpace(AppConstants.SystemBiosCode))
                {
                    extendedParas.Add("SYSTEM_BIOSPASSWORD_SECURESTRING", AppConstants.SystemBiosCode);
                }
                extendedParas.Add("PROXY_FALLBACK_TO_DIRECT_CONNECTION", true);

                if (requestWrapper?.DefaultSourceLocation != true)
                {
                    extendedParas.Add("DEFAULT_SOURCELOCATION", false);
                }
                _dependentPluginHelper.ExternalHandler.DownloadAsync(requestWrapper?.RequestDetails?.RequestId, torritixComponent, proxyInfo, requestWrapper?.CatalogLocation, extendedParas);
            }
            catch (Exception ex)
            {
                Logger.Error("Error occurred in the download install service method. " + ex.Message);

                HandleError(EDriverUpdateErrorCode.DownloadServiceFailed.ToString(), ex.Message, (int)EDriverUpdateErrorCode.DownloadServiceFailed);

            }
        }
        /// <summary>
        /// method to give password to driver for bios password lock
        /// </summary>
        /// <param name="torritixComponent"></param>
        /// <param name="locale"></param>
        private void GetBiosPassword(List<TorritixUpdatePackageInfo> torritixComponent, string locale)
        {
            // Cleared before the fetch so a call that throws leaves no earlier password in the
            // static field.
            AppConstants.SystemBiosCode = string.Empty;
            Logger.Info("Proceeding to fetch Bios pwd");
            AppConstants.SystemBiosCode = _dependentPluginHelper.DriverProcessor.GetSystemBiosPassword(torritixComponent, locale, out EOnPremManagerReturnCode biosPasswordReturnCode);
            // CancelOperation and NoResponse leave the packages' error code untouched. Every other
            // return code is recorded on them, success included.
            if (!biosPasswordReturnCode.EqualsAny(EOnPremManagerReturnCode.CancelOperation, EOnPremManagerReturnCode.NoResponse))
            {
                DriverHelper.Instance.SetDriverInstallCrmErrorCode(torritixComponent, biosPasswordReturnCode);
            }
        }

        /// <summary>
        /// Preparing the bdb service request 
        /// </summary> 
        /// <param name="wrapper"></param>
        /// <param name="proxyInfo"></param>
        /// <param name="extendedParas"></param>
        /// <param name="torritixComponent"></param>
        private void GetRequest(out RequestWrapper wrapper, out ProxyInfo proxyInfo, out Dictionary<string, object> extendedParas, out List<TorritixUpdatePackageInfo> torritixComponent)
        {
            Logger.Info("Called the GetRequest ");
            wrapper = DriverHelper.Instance.CurrentRequestInProgress;
            var proxy = _dependentPluginHelper.DbHandler.GetProxy();
            proxyInfo = DriverHelper.Instance.GetBdbProxyInfo(proxy);

            extendedParas = new Dictionary<string, object>();
            // Suspension is asked for only when the setting parses as true. A missing or
            // unparsable value counts as false.
            if (IsBitLockerEnabled())
            {
                extendedParas.Add("SUSPEND_BITLOCKER", true);
            }
            // Dereferences the wrapper, so with no request in progress this throws into the
            // caller's catch.
            if (!string.IsNullOrWhiteSpace(wrapper.Domain))
            {
                extendedParas.Add("BASE_DOWNLOAD_LOCATION", wrapper.Domain);
            }
            torritixComponent = GetTorritixUpdatePackageInfos();
        }
        /// <summary>
        /// This method sends the error response to the UI.
        /// </summary>
        /// <param name="errorNumber">The error identifier of the error.</param>
        /// <param name="message">The message to be sent to the UI.</param>
        /// <param name="code">The error code</param>
        private void HandleError(string errorNumber, string message, int code)
        {
            _dependentPluginHelper.FlowManager.SignalStepStatusChaged(FlowStateSignalStatus.Error.ToString());
            MessageResponse messageResponse = DriverHelper.Instance.CreateErrorResponse(errorNumber, message, code, true);
            _dependentPluginHelper.MessageRouterManager.SendMessageToInternalClient(messageResponse);
        }
        /// <summary>
        /// Method to Check if BitLocker is Enabled
        /// </summary>
        /// <returns></returns>
        private bool IsBitLockerEnabled()
        {
            Logger.Info("Called the BitLocker ");
            return bool.TryParse(_dependentPluginHelper.DbHandler.GetAppSettingValue(EAppSetting.Bitlocker), out bool result) && result;
        }

        /// <summary>
        /// This method is used to convert driver data as BDB required format
        /// </summary>
        /// <returns></returns>
        private List<TorritixUpdatePackageInfo> GetTorritixUpdatePackageInfos()
        {
            Logger.Info("Processing  the TorritixPackageinfo ");
            var driverScanDetails = DriverHelper.Instance.CurrentRequestInProgress.DriverScanDetails;
            var torritixComponents = new List<TorritixUpdatePackageInfo>();

            // Looping each driver
            foreach (var driver in driverScanDetails)
            {
                // Add package unique id
                var componentRecordId = new Guid(driver.DriverUniqeID);

                // Add driver type
                var componentType = ComponentType.Create(new ComponentTypeValue(driver.DriverType), driver.DriverTypeName);

                // Add driver Category
                var category = Category.Create(new CategoryValue(driver.DriverCategory), driver.DriverCategoryName);

                // Add Download Url
                var downloadUrl = (string.IsNullOrEmpty(driver.DownloadUrl) && (driver.DriverId.Length == 40))
                    ? null
                    : new Uri(driver.DownloadUrl);

                // Add Important Url
                var importantUrl = (string.IsNullOrEmpty(driver.ImportantUrl) && (driver.DriverId.Length == 40))
                    ? null
                    : new Uri(driver.ImportantUrl);

                // Add Criticality Info
                var criticality = Enum.Parse<Criticality>(driver.DriverImportanceLevel);

                // Add HashAlgorithm
                var hashAlgorithm = Enum.Parse<HashAlgorithm>(driver.HashAlgorithm);

                // Shared Modules
                var sharedModules = string.IsNullOrEmpty(driver.SharedModules)
                    ? null
                    : driver.SharedModules.Split(',').ToList();

                // Dependencies
                var dependencies = GetUpdateDependencyDetails(driver.RecordID);

                // Case-insensitive. An unknown or null value leaves the default
                // BiosPasswordStatus.
                _ = Enum.TryParse(driver.IsBiosPasswordSet, true, out BiosPasswordStatus biosPasswordStatus);
                // Adding all the details to the TorritixUpdatePackageInfo
                var torritixUpdatePackageInfo = new TorritixUpdatePackageInfo(componentRecordId, driver.DriverId, driver.DriverTitle, driver.CatalogVersion, driver.IsInventoryComponent)

                {
                    Category = category,
                    Certifications = new List<IsvCertification>(),
                    ComponentIdMatchingInventory = driver.ComponentIdMatchingInventory,
                    ComponentType = componentType,
                    Criticality = criticality,
                    TorritixVersion = driver.DriverTorritixVersion,
                    Dependencies = dependencies,
                    Description = driver.DriverDescription,
                    DownloadUri = downloadUrl,
                    File = driver.FileName,
                    FileSize = Convert.ToInt64(driver.DriverSize),
                    HashAlgorithm = hashAlgorithm,
                    HashValue = driver.HashValue,
                    ImportantInfoUrl = importantUrl,
                    InventoryVersion = driver.InventoryVersion,
                    IsDockUpdate = driver.IsDockUpdate,
                    IsIsvLocked = driver.IsIsvLocked,
                    IsRebootRequiredToContinue = driver.RebootRequired,
                    PluginId = !string.IsNullOrEmpty(driver.PluginId) ? new Guid(driver.PluginId) : (Guid?)null,
                    ReleaseDate = driver.DriverReleaseDate,
                    SharedModules = sharedModules,
                    IsBiosPasswordSet = biosPasswordStatus
                };
                torritixComponents.Add(torritixUpdatePackageInfo);
            }

            return torritixComponents;
        }

        /// <summary>
        /// Method to get the update dependency details for the driver
        /// </summary>
        /// <param name="recordId"></param>
        /// <returns></returns>
        private DCF.UA.Bradbury.API.Models.UpdateDependency GetUpdateDependencyDetails(long recordId)
        {
            Logger.Info("Processing the DependencyDetails ");
            DCF.UA.Bradbury.API.Models.UpdateDependency updateDependency = null;
            var driverUpdateDependency = _dependentPluginHelper.DbHandler.GetDriverDependency(recordId);
            if(driverUpdateDependency != null)
            {
                // A dependency object is built only when at least one of the three lists is
                // non-null. Otherwise the package carries null.
                if(driverUpdateDependency.Roots != null || driverUpdateDependency.Requires!= null || driverUpdateDependency.RequiredBy!= null)
                {
                    updateDependency = new DCF.UA.Bradbury.API.Models.UpdateDependency(driverUpdateDependency.Requires, driverUpdateDependency.RequiredBy, driverUpdateDependency.Roots);
                }
                
            }
            return updateDependency;
        }
        #endregion private methods
    }
}
