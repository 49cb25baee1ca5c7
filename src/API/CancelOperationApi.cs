/*
 * Cancels the driver operation currently in progress when a cancel command arrives, and reports
 * any failure. Invoke lets the base handler process the message first, then asks the external
 * handler to cancel the request whose ID is held by the shared DriverHelper instance. A
 * non-success status or any exception goes through HandleError. HandleError records a failed scan,
 * signals an error to the flow manager and sends an error response to the internal client.
 */
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.DomainModel.DriverUpdate;
using Torritix.DordeTor.Client.Diagnostics;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.MessageRouter.Handler;
using Torritix.DordeTor.Client.Plugin.DriverUpdate.Helper;
using DomainModel = Torritix.DordeTor.Client.DomainModel;
using System.Runtime.Versioning;
using Torritix.DordeTor.Client.Plugin.DriverUpdate.Interface;

namespace Torritix.DordeTor.Client.Plugin.DriverUpdate.API
{
    [SupportedOSPlatform("windows")]
    public class CancelOperationApi : BaseHandler
    {
        private readonly ILogger Logger = LogManager.GetLogger(typeof(CancelOperationApi));
        private readonly IDependentPluginHelper _dependentPluginHelper;

        #region Constructor
        /// <summary>
        /// The base handler receives the helper's message router manager, the same one HandleError
        /// later uses to send error responses.
        /// </summary>
        public CancelOperationApi(IDependentPluginHelper dependentPluginHelper) : base(dependentPluginHelper.MessageRouterManager)
        {
            _dependentPluginHelper = dependentPluginHelper;
        }
        #endregion

        #region Public Methods
        public override void Invoke(BaseCommand message)
        {
            base.Invoke(message);
            CancelOperation();
        }

        #endregion

        #region Private Method
        private void CancelOperation()
        {
            try
            {
                Logger.Info("Called the cancel operation method");
                // The cancel status comes back through the out parameter, and only a value other
                // than Success is treated as a failure.
                _dependentPluginHelper.ExternalHandler.CancelAsync(DriverHelper.Instance.CurrentRequestInProgress.RequestDetails.RequestId, out ESubAgentStatus status);
                if (status != ESubAgentStatus.Success)
                {
                    // Maps the status to the error code with the same name; if none matches,
                    // errorCode keeps the enum's default value while the raw status number is
                    // still passed as the code.
                    Enum.TryParse(status.ToString(), out EDriverUpdateErrorCode errorCode);
                    HandleError(errorCode.ToString(), "Cancel operation failed", (int)status);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error occurred in the cancel service method. " + ex.Message);
                HandleError(EDriverUpdateErrorCode.CancelOperationFailed.ToString(), ex.Message, (int)EDriverUpdateErrorCode.CancelOperationFailed);
            }
        }
        private void HandleError(string errorNumber, string message, int code)
        {
            // Stores an empty scan list with Failed status first, then signals the flow, then
            // notifies the client.
            DriverHelper.Instance.SaveDriverScanDetails(new List<DriverScanDetails>(), EDriverScanStatus.Failed, _dependentPluginHelper.UploadLogsHandler, _dependentPluginHelper.DbHandler);
            _dependentPluginHelper.FlowManager.SignalStepStatusChaged(FlowStateSignalStatus.Error.ToString());
            DomainModel.MessageResponse responses = DriverHelper.Instance.CreateErrorResponse(errorNumber, message, code);
            _dependentPluginHelper.MessageRouterManager.SendMessageToInternalClient(responses);
        }
        #endregion

    }
}
