using Torritix.DCF.UA.Bradbury.API.Models;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.DomainModel.DriverUpdate;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.MessageRouter.Handler;
using Torritix.DordeTor.Client.Plugin.DriverUpdate.Helper;
using Torritix.DordeTor.Client.Plugin.DriverUpdate.Interface;
using System.Runtime.Versioning;
using System.Web;

namespace Torritix.DordeTor.Client.Plugin.DriverUpdate.API
{
    /// <summary>
    /// The Driver Scan service class.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class DriverScanApi : BaseHandler
    {
        #region Private Data Members

        /// <summary>
        /// shared instance of logger class
        /// </summary>
        ///
        private readonly IDependentPluginHelper _dependentPluginHelper;
        private readonly ILogger Logger = LogManager.GetLogger(typeof(DriverScanApi));

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the DriverScanService.
        /// </summary>
        /// <param name="dependentPluginHelper">The proceess handler.</param>
        public DriverScanApi(IDependentPluginHelper dependentPluginHelper) : base(dependentPluginHelper.MessageRouterManager)
        {
            _dependentPluginHelper = dependentPluginHelper;
        }
        #endregion

        /// <summary>
        /// This method invokes the service call to BDB for driver scan 
        /// </summary>
        /// <param name="message"></param>
        public override void Invoke(BaseCommand message)
        {
            base.Invoke(message);
            ScanDrivers();
        }

        #region private methods

        /// <summary>
        /// To Perform Driver Scan
        /// </summary>
        private void ScanDrivers()
        {
            try
            {
                Logger.Info("Called the scan driver method");
                var wrapper = DriverHelper.Instance.CurrentRequestInProgress;

                var proxy = _dependentPluginHelper.DbHandler.GetProxy();
                ProxyInfo proxyInfo = null;

                //  only for manual proxy as here there is two set one is diect and manual for bdb
                if (proxy != null && proxy.ProxyOption == EProxyOption.ManualProxy)
                {
                    proxyInfo = DriverHelper.Instance.GetBdbProxyInfo(proxy);
                }

                Dictionary<string, object> extendedParas = new Dictionary<string, object>();

                // A null wrapper throws here, and the catch reports ScanServiceFailed.
                if (wrapper.IsForce)
                {
                    extendedParas.Add("FORCE", true);
                }

                if (!string.IsNullOrWhiteSpace(wrapper.Domain))
                {
                    extendedParas.Add("BASE_DOWNLOAD_LOCATION", wrapper.Domain);
                }

                // The key is added only for a false value, so the service otherwise uses its own
                // default.
                if (!wrapper.DefaultSourceLocation)
                {
                    extendedParas.Add("DEFAULT_SOURCELOCATION", false);
                }

                // Added on every scan, whatever proxy is set.
                extendedParas.Add("PROXY_FALLBACK_TO_DIRECT_CONNECTION", true);
                _dependentPluginHelper.ExternalHandler.ScanAsync(wrapper.RequestDetails.RequestId, proxyInfo, wrapper.CatalogLocation, extendedParas);
            }
            catch (Exception ex)
            {
                Logger.Error("Error occurred in the Driver scan service method. " + ex.Message);

                HandleError(EDriverUpdateErrorCode.ScanServiceFailed.ToString(), ex.Message, (int)EDriverUpdateErrorCode.ScanServiceFailed);

            }
        }

        /// <summary>
        /// This method sends the error response to the UI.
        /// </summary>
        /// <param name="errorNumber">The error identifier of the error.</param>
        /// <param name="message">The message to be sent to the UI.</param>
        /// <param name="code">The error code</param>

        private void HandleError(string errorNumber, string message, int code)
        {
            // Scan errors store an empty result with status Error, where a cancel failure stores
            // Failed.
            DriverHelper.Instance.SaveDriverScanDetails(new List<DriverScanDetails>(), EDriverScanStatus.Error, _dependentPluginHelper.UploadLogsHandler, _dependentPluginHelper.DbHandler);
            _dependentPluginHelper.FlowManager.SignalStepStatusChaged(FlowStateSignalStatus.Error.ToString());
            MessageResponse messageResponse = DriverHelper.Instance.CreateErrorResponse(errorNumber, message, code, true);
            _dependentPluginHelper.MessageRouterManager.SendMessageToInternalClient(messageResponse);
        }
        #endregion private methods

    }
}
