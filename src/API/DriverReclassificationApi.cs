using Torritix.DordeTor.Client.AgentContracts;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.Plugin.DriverUpdate.Dto;
using Torritix.DordeTor.Client.Plugin.DriverUpdate.Helper;
using Torritix.DordeTor.Client.Plugin.DriverUpdate.Interface;
using Torritix.DordeTor.Client.RestFramework;
using Torritix.DordeTor.Client.SecurityHelper;
using Torritix.DordeTor.Client.ServiceRegistry;
using Torritix.DordeTor.Client.Utilities;
using Microsoft.Extensions.Configuration;
using System.Runtime.Versioning;
using System.Text.Json;

namespace Torritix.DordeTor.Client.Plugin.DriverUpdate.API
{
    /// <summary>
    /// This class has method for Driver Reclassification API.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class DriverReclassificationApi : IDriverReclassificationApi
    {
        #region Private variables

        /// <summary>
        /// This member holds the object of the IRestClient.
        /// </summary>
        private readonly IRestClient _restClient;
        /// <summary>
        /// Checks whether the domain name of a URL matches with the configured domain names.
        /// </summary>
        private readonly ICertificateUtility _certificateUtility;
        /// <summary>
        /// This interface is to retrieve the interface object of other plugins
        /// </summary>
        private readonly IPluginResolver _pluginResolver;
        /// <summary>
        /// This interface is for encrypting or decrypting aes key with bytes, strings, or files.
        /// </summary>
        private readonly IEncryptionDecryption _encryptionDecryption;
        /// <summary>
        /// This interface is to get Configuration provider default implementation for updating, fetching key value pairs from configuration files.
        /// </summary>
        private readonly IConfigurationRoot _configurationRoot;
        /// <summary>
        /// This interface has method for get driverupdatekey
        /// </summary>
        private readonly IDriverUpdateKeyProvider _driverUpdateKeyProvider;
        /// <summary>
        /// The logger object
        /// </summary>
        private static readonly ILogger Logger = LogManager.GetLogger(typeof(DriverReclassificationApi));


        #endregion Private variables

        #region IMyAccount Plugin
        /// <summary>
        /// This member has IMyAccount plugin instance
        /// </summary>
        private IMyAccount MyAccount => _pluginResolver.GetInternalPlugin(DriverHelper.Instance.Agent, typeof(IMyAccount)) as IMyAccount;
        #endregion

        #region ICentralDataStore Plugin
        /// <summary>
        /// This member has ICentralDataStore plugin instance
        /// </summary>
        private ICentralDataStore CentralDataStore => _pluginResolver.GetInternalPlugin(DriverHelper.Instance.Agent, typeof(ICentralDataStore)) as ICentralDataStore;
        #endregion

        /// <summary>
        /// This method initializes the class object.
        /// </summary>
        /// <param name="restClient">This member holds the object of the IRestClient.</param>
        /// <param name="certificateUtility">This member holds the object of the ICertificateUtility.</param>
        /// <param name="pluginResolver">This member holds the object of the IPluginResolver.</param>
        /// <param name="encryptionDecryption">This member holds the object of the IEncryptionDecryption.</param>
        /// <param name="configurationRoot">This member holds the object of the IConfigurationRoot.</param>
        /// <param name="driverUpdateKeyProvider">This member holds the object of the IDriverUpdateKeyProvider.</param>
        public DriverReclassificationApi(IRestClient restClient, ICertificateUtility certificateUtility, IPluginResolver pluginResolver, IEncryptionDecryption encryptionDecryption, IConfigurationRoot configurationRoot, IDriverUpdateKeyProvider driverUpdateKeyProvider)
        {
            _restClient = restClient;
            _certificateUtility = certificateUtility;
            _pluginResolver = pluginResolver;
            _encryptionDecryption = encryptionDecryption;
            _configurationRoot = configurationRoot;
            _driverUpdateKeyProvider = driverUpdateKeyProvider;
        }

        /// <summary>
        /// This method is use to get Drivers Reclassification API details and set it on driveImportanceReclassificationDto object
        /// </summary>
        /// <param name="driveImportanceReclassificationDto"></param>
        /// <returns></returns>
        public DriveImportanceReclassificationDto GetDriversReclassification(DriveImportanceReclassificationDto driveImportanceReclassificationDto)
        {
            // Every early exit and the catch block return this empty DTO, so callers always get a
            // non-null object even when the call is skipped or fails.
            DriveImportanceReclassificationDto driverClassificationResponseDto = new DriveImportanceReclassificationDto();
            try
            {
                Logger.Info(">> GetDriversReclassification");
                // The endpoint URL is stored encrypted in configuration and decrypted with the
                // driver update access key. A missing setting or a failed decrypt ends in the
                // catch block, which returns the empty result.
                string driversReclassificationEndPointUrl = _encryptionDecryption.DecryptString(_configurationRoot["DriverReclassificationUrl"], _driverUpdateKeyProvider.GetAccessProviderKey(), null);

                // The domain check runs before any token is fetched, so a bearer token is only
                // requested and sent once the decrypted endpoint matches a configured domain.
                if (!_certificateUtility.ValidateDomain(driversReclassificationEndPointUrl))
                {
                    Logger.Info("Invalid Domain for GetDriversReclassification API call");
                    return driverClassificationResponseDto;
                }

                // The async call is blocked on synchronously. If the plugin resolver returns no
                // IMyAccount, this throws and the empty result is returned.
                string jwtToken = MyAccount.GetAccessTokenAsync().ConfigureAwait(false).GetAwaiter().GetResult();

                if (string.IsNullOrWhiteSpace(jwtToken))
                {
                    Logger.Info("JWT token is null/empty.");
                    return driverClassificationResponseDto;
                }
                var jsonSerializerOptions = JsonSerializerOptionsUtility.JsonSerializeOptions();
                // Only the request body is logged here. The header holding the token is built
                // afterwards and is never logged.
                Logger.Debug("GetDriversReclassification Request :\n " + JsonSerializer.Serialize(driveImportanceReclassificationDto, jsonSerializerOptions));

                Dictionary<string, string> httpHeader = new Dictionary<string, string>() { { "Authorization", "Bearer " + jwtToken } };
                InstallDetails installDetails = CentralDataStore.GetInstallDetailsAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                // A missing device record sends a null DeviceID instead of throwing. Likewise,
                // missing install details send a null ClientVersion.
                string serviceTag = CentralDataStore.GetDeviceDetailsAsync().ConfigureAwait(false).GetAwaiter().GetResult()?.ServiceTag;
                EProjectType projectType = CentralDataStore.GetSubClientTypeAsync().GetAsyncResult();
                Dictionary<string, string> queryParameter = new Dictionary<string, string>()
                {
                    {"ClientVersion", installDetails?.Version },
                    {"SubClientType", projectType.ToString() },
                    {"DeviceID", serviceTag }
                };

                // The caller's DTO is posted as the body with the bearer header and query values.
                // The response replaces the empty result only when it is non-null.
                DriveImportanceReclassificationDto response = _restClient.PerformAction<object, DriveImportanceReclassificationDto>(
                                                    EHttpRestVerb.Post,
                                                    driversReclassificationEndPointUrl,
                                                    httpHeader,
                                                    driveImportanceReclassificationDto,
                                                    queryParameter,
                                                    out string error);
                if (response != null)
                {
                    driverClassificationResponseDto = response;
                    Logger.Info("DriversReclassification response received successfully");
                }
                else
                {
                    Logger.Info("DriversReclassification API response is null");
                }
            }
            catch (Exception ex)
            {
                // All exceptions are swallowed after logging the message only, so callers cannot
                // tell a failure apart from an empty reclassification.
                Logger.Error("Error occured in GetDriversReclassification " + ex.Message);
            }
            return driverClassificationResponseDto;
        }
    }
}
