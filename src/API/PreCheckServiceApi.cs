using System.Runtime.Versioning;
using Torritix.DCF.UA.Bradbury.API.Models;
using Torritix.DCF.UA.Bradbury.APIs.Enums;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.DomainModel.DriverUpdate;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.MessageRouter.Handler;
using Torritix.DordeTor.Client.Plugin.DriverUpdate.Helper;
using Torritix.DordeTor.Client.Plugin.DriverUpdate.Interface;

namespace Torritix.DordeTor.Client.Plugin.DriverUpdate.API
{
    /// <summary>
    /// This class is for Driver Precheck Service
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class PreCheckServiceApi : BaseHandler
    {
        #region Private Data Members

        /// <summary>
        /// shared instance of logger class
        /// </summary>
        /// 
        private readonly IDependentPluginHelper _dependentPluginHelper;
        private readonly ILogger Logger = LogManager.GetLogger(typeof(PreCheckServiceApi));

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the PrecheckServiceApi.
        /// </summary>
        /// <param name="dependentPluginHelper">The proceess handler.</param>
        public PreCheckServiceApi(IDependentPluginHelper dependentPluginHelper) : base(dependentPluginHelper.MessageRouterManager)
        {
            _dependentPluginHelper = dependentPluginHelper;
        }
        #endregion

        /// <summary>
        /// Invoke method has to be overridden for handling the message received from native ui client.
        /// This will retrieve the class object of the respective type from internal plugin array,
        /// and then invokes the respective command
        /// </summary>
        /// <param name="message"></param>
        public override void Invoke(BaseCommand message)
        {
            base.Invoke(message);
            PrecheckService();
        }



        #region private methods

        /// <summary>
        /// This method is call precheck service from BDB
        /// </summary>
        private void PrecheckService()
        {
            try
            {
                Logger.Info("Checking BDB Service state");
                ESubAgentStatus status;
                var serviceState = _dependentPluginHelper.ExternalHandler.CheckServiceState(out status);
                // Only a Running sub-agent status goes on. Other statuses map to an error code by
                // enum name; an unknown name falls back to the default code.
                if (status != ESubAgentStatus.Running)
                {
                    Enum.TryParse(status.ToString(), out EDriverUpdateErrorCode pluginErrorCode);
                    Logger.Error($"Error occurred in the precheck service method. {pluginErrorCode}");
                    HandleError(pluginErrorCode.ToString(), "failed to connect with bdb", (int)pluginErrorCode);
                    return;
                }
                // A running sub-agent that returns no state is reported as BDBServiceFailed.
                if (serviceState != null)
                {
                    var state = serviceState.ServiceState;
                    // The service version is published before the state check, so it is set even
                    // when the service is not ready.
                    DriverHelper.Instance.Agent.DynamicValueSet("BDBServiceVersion", serviceState.serviceVersion);
                    // Success needs both IsSuccess and an Idle or Ready state. This is the only
                    // path that marks the step as succeeded.
                    if (serviceState.IsSuccess && (state == ServiceStates.Idle || state == ServiceStates.Ready))
                    {
                        _dependentPluginHelper.FlowManager.SignalStepStatusChaged(FlowStateSignalStatus.Success.ToString());
                        return;
                    }
                    Logger.Info($"BDB state is {state}");
                    // A state with no error code of the same name returns without marking the flow
                    // step or sending any response.
                    if (Enum.TryParse(state.ToString(), out EDriverUpdateErrorCode errorCode))
                    {
                        Logger.Info($"Code: {(int)errorCode}");
                        // The state name itself goes out as the error number, along with the
                        // service's progress info.
                        HandleError(state.ToString(), "Error from Service", (int)errorCode, serviceState?.OperationProgressInfo);
                    }
                    return;
                }
                HandleError(EDriverUpdateErrorCode.BDBServiceFailed.ToString(), "BDB plugin fail to load", (int)EDriverUpdateErrorCode.BDBServiceFailed);              
            }
            catch (Exception ex)
            {
                Logger.Error("Error occurred in the precheck service method. " + ex.Message);

                HandleError(EDriverUpdateErrorCode.PreCheckServiceFailed.ToString(), ex.Message, (int)EDriverUpdateErrorCode.PreCheckServiceFailed);

            }
        }
        /// <summary>
        /// This method sends the error response to the UI.
        /// </summary>
        /// <param name="errorNumber">The error identifier of the error.</param>
        /// <param name="message">The message to be sent to the UI.</param>
        /// <param name="code">The error code</param>
        /// <param name="operationProgress">Operation progress</param>
        private void HandleError(string errorNumber, string message, int code, OperationProgressChangedEventArgs operationProgress = null)
        {
            // Every pre-check failure stores an empty scan result as Error before the flow step is
            // marked Error.
            DriverHelper.Instance.SaveDriverScanDetails(new List<DriverScanDetails>(), EDriverScanStatus.Error, _dependentPluginHelper.UploadLogsHandler, _dependentPluginHelper.DbHandler);
            _dependentPluginHelper.FlowManager.SignalStepStatusChaged(FlowStateSignalStatus.Error.ToString());
            MessageResponse messageResponse = DriverHelper.Instance.CreateErrorResponse(errorNumber, message, code, false, operationProgress);
            _dependentPluginHelper.MessageRouterManager.SendMessageToInternalClient(messageResponse);
        }
        #endregion private methods

    }
}
