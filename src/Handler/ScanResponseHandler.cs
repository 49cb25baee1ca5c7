/*
 * Handles driver-scan progress responses. Each response is logged and forwarded to the internal
 * client. A final response is first sorted into cancelled, failed or completed. For a completed
 * scan, the return code in the extended applicable-updates data decides the outcome. On success,
 * package entries are filtered to BIOS, driver, firmware and APAC components, mapped to
 * DriverScanDetails, run through the BSOD rate filter and driver classification, saved, and
 * written to a tab-separated driver enumeration feed file, with optional inventory data. Every
 * final response signals the flow manager before the progress message is sent.
 */
using Torritix.DCF.UA.Bradbury.API.Models;
using Torritix.DCF.UA.Bradbury.API.Models.ExtendedApplicableUpdatesData;
using Torritix.DordeTor.Client.Diagnostics;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.DomainModel.DriverUpdate;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.Plugin.DriverUpdate.Helper;
using Torritix.DordeTor.Client.Plugin.DriverUpdate.Interface;
using Torritix.DordeTor.Client.Utilities;
using Microsoft.Extensions.DependencyInjection;
using System.Globalization;
using System.Runtime.Versioning;
using System.Text;

namespace Torritix.DordeTor.Client.Plugin.DriverUpdate.Handler
{
    /// <summary>
    /// Driver update response handler
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class ScanResponseHandler : IScanResponseHandler
    {
        #region Private Members  

        /// <summary>
        /// Shared by every method here. It is obtained for this type, so entries from this handler
        /// can be told apart in the log.
        /// </summary>
        readonly ILogger Logger = LogManager.GetLogger(typeof(ScanResponseHandler));

        // IDependentPluginHelper object
        private readonly IDependentPluginHelper _dependentPluginHelper;

        // Driver Processor interface object
        private readonly IDriverProcessor _driverProcessor;

        #endregion

        /// <summary>
        /// Constructor for the ScanResponseHandler class
        /// </summary>
        /// <param name="dependentPluginHelper">Interface for the IDependentPluginHelper</param>
        /// <param name="driverProcessor">Interface for the driver processor</param>
        public ScanResponseHandler(IDependentPluginHelper dependentPluginHelper, IDriverProcessor driverProcessor)
        {
            // Both dependencies are stored as given, with no null checks. The helper supplies the
            // DbHandler, FlowManager, MessageRouterManager, PolicyManager and CentralDataStore
            // used throughout this handler.
            _dependentPluginHelper = dependentPluginHelper;
            _driverProcessor = driverProcessor;
        }

        /// <summary>
        /// Receives the response from the DSM service
        /// </summary>
        /// <param name="driverUpdateProgress">instance of driverUpdateProgress</param>
        /// <param name="operationProgress">instance of SaBdbOperationResponse</param>
        public void HandleScanResponse(DriverUpdateProgressResponse driverUpdateProgress, SaBdbOperationResponse operationProgress)
        {
            // Every response, final or not, is logged here and forwarded to the UI at the end.
            // Only a final response triggers result processing and the flow signal.
            Logger.Info($"Response came as {driverUpdateProgress.PercentageCompleted} and is final {driverUpdateProgress.IsFinalResponse}");

            if (driverUpdateProgress.IsFinalResponse)
            {
                // A scan counts as cancelled either through the IsCancelled flag or through an
                // error whose description is exactly "The request was cancelled". Because && binds
                // tighter than ||, the description is read only when ErrorInfo is not null. A
                // cancelled scan is not reported as an error, so ErrorInfo is cleared and an empty
                // detail list is saved with Cancelled status.
                if (driverUpdateProgress.IsCancelled || driverUpdateProgress.ErrorInfo != null && driverUpdateProgress.ErrorInfo.Description == "The request was cancelled")
                {
                    Logger.Info("Scan has been canceled");

                    // Return if the scan is already cancelled
                    driverUpdateProgress.ErrorInfo = null;
                    driverUpdateProgress.DriverDetails = DriverHelper.Instance.SaveDriverScanDetails(new List<DriverScanDetails>(), EDriverScanStatus.Cancelled, _dependentPluginHelper.UploadLogsHandler, _dependentPluginHelper.DbHandler).ToList();
                }
                else if (driverUpdateProgress.ErrorInfo != null)
                {
                    // Any other reported error is rewrapped as a non-recoverable ScanFailed error
                    // that keeps only the original description. An empty ScanFailed result is
                    // saved, so the stored scan state reflects the failure.
                    driverUpdateProgress.ErrorInfo = new ErrorDetails { ErrorNumber = EDriverUpdateErrorCode.ScanFailed.ToString(), Description = driverUpdateProgress.ErrorInfo.Description, Recovery = false, Code = (int)EDriverUpdateErrorCode.ScanFailed };
                    driverUpdateProgress.DriverDetails = DriverHelper.Instance.SaveDriverScanDetails(new List<DriverScanDetails>(), EDriverScanStatus.ScanFailed, _dependentPluginHelper.UploadLogsHandler, _dependentPluginHelper.DbHandler).ToList();
                }
                else
                {
                    Logger.Info("processing final response.");
                    // Only an error-free final response reaches return-code processing. The
                    // returned response carries the saved DriverDetails that ProcessorNotification
                    // then checks, so these two calls must stay in this order.
                    driverUpdateProgress = ProcessScanReturnCodes(driverUpdateProgress, operationProgress);
                    ProcessorNotification(driverUpdateProgress);
                }

                // Update the flow state here. This will resume the awaiting task in respective flow
                _dependentPluginHelper.FlowManager.SignalStepStatusChaged(FlowStateSignalStatus.DriverScanCompleted.ToString());
            }

            // Send the progress response back to UI
            var message = DriverHelper.Instance.BuildMessageResponse(driverUpdateProgress);
            // The message is built from the response after the changes above, so the UI sees the
            // saved DriverDetails and any rewritten ErrorInfo. A non-final response is forwarded
            // unchanged.
            _dependentPluginHelper.MessageRouterManager.SendMessageToInternalClient(message);
        }

        /// <summary>
        /// Processes the ScanReturnCode sent by the Driver update plugin and updates the DriverScanDetails 
        /// object accordingly
        /// </summary>
        /// <param name="driverUpdateProgress">driver update progress response</param>
        /// <param name="operationProgress">operation response progress</param>
        /// <returns>driver scan details</returns>
        private DriverUpdateProgressResponse ProcessScanReturnCodes(DriverUpdateProgressResponse driverUpdateProgress, SaBdbOperationResponse operationProgress)
        {
            // Starts empty, so the not-applicable and failure branches below both save an empty
            // detail list.
            List<DriverScanDetails> driverScanDetailsList = new List<DriverScanDetails>();
            // The return code selects one of three branches. Success gets full processing.
            // NotApplicable, NoApplicableUpgrades and NoOpExit count as not applicable. Every
            // other code is treated as a failure.
            ScanReturnCodes scanReturnValue = operationProgress.ExtendedApplicableUpdatesData.GetReturnCode();
            Logger.Info($"ScanReturnCode returned by BDB : {scanReturnValue}");

            if (scanReturnValue == ScanReturnCodes.Success)
            {
                // Passing false takes the PdkUpdates list rather than the up-to-date inventory
                // list. The result is already limited to inventory components of the BIOS, driver,
                // firmware or APAC types.
                List<TorritixUpdatePackageInfo> torritixUpdatePackageInfoList = GetTorritixUpdatePackageList(operationProgress.ExtendedApplicableUpdatesData, false);
                driverScanDetailsList = GetDriverScanDetailsList(torritixUpdatePackageInfoList);

                // Driver BSOD handling runs after the scan is completed
                var bsodHandler = DriverUpdateDependencyResolver.InitializeDependencies.GetService<IBsodHandler>();
                // The BSOD handler is resolved from the dependency resolver rather than the
                // constructor. Because the list is passed by ref, the handler may replace it, and
                // the classification and save below use whatever list it leaves.
                bsodHandler.DetermineDriverBSodRateFilter(ref driverScanDetailsList);
                // Processing the driver using the DriverProcessor
                _driverProcessor.ProcessDriverClassification(driverScanDetailsList);
                // Save the status
                driverUpdateProgress.DriverDetails = DriverHelper.Instance.SaveDriverScanDetails(driverScanDetailsList, EDriverScanStatus.ScanSucceeded, _dependentPluginHelper.UploadLogsHandler, _dependentPluginHelper.DbHandler).ToList();

                //Logic for non-depot scan for inventory data
                ProcessInventoryData(operationProgress);

                // If scan result success then, we can show it as supported. Even if there are no results it doesn't matter for this setting.
                _dependentPluginHelper.DbHandler.SaveAppSettingValue(EAppSetting.DriverScanSupported, EDriverScanSupport.Supported.ToString());
                // The feed file receives the details returned by the save, not the raw scan list,
                // together with the session id of the request in progress. Errors inside are
                // logged and do not stop the BKC steps that follow.
                GenerateDriverEnumerationFeedFile(driverUpdateProgress.DriverDetails, DriverHelper.Instance.CurrentRequestInProgress.SessionId);   // Driver enumeration report

                // Without a policy manager, the BKC feature is treated as enabled. When the
                // feature is off, the device is recorded as compliant by default, so the saved
                // setting is "True" unless the scan data reports "False".
                bool isBkcFeatureEnabled = _dependentPluginHelper.PolicyManager != null ? _dependentPluginHelper.PolicyManager.GetFeatureStateAsync(EFeatureName.BaselineComplianceDriverUpdate).ConfigureAwait(false).GetAwaiter().GetResult() : true;
                bool isBKCCompliant = true;
                if(isBkcFeatureEnabled)
                {
                    isBKCCompliant = operationProgress.ExtendedApplicableUpdatesData.GetIsBKCCompliant();
                }                
                // Save the BKC compliance value to Database                
                _dependentPluginHelper.DbHandler.SaveAppSettingValue(EAppSetting.IsDeviceBKCCompliant, isBKCCompliant.ToString());
            }
            else if (scanReturnValue == ScanReturnCodes.NotApplicable ||
                scanReturnValue == ScanReturnCodes.NoApplicableUpgrades ||
                scanReturnValue == ScanReturnCodes.NoOpExit)
            {
                // Scan is not applicable for this device, so it is shown as not supported.
                _dependentPluginHelper.DbHandler.SaveAppSettingValue(EAppSetting.DriverScanSupported, EDriverScanSupport.NotSupported.ToString());

                // An empty list is still saved with ScanSucceeded status, so the scan counts as
                // completed with no drivers. ErrorInfo below carries ScanNotApplicable, with the
                // return code's name as its description.
                driverUpdateProgress.DriverDetails = DriverHelper.Instance.SaveDriverScanDetails(driverScanDetailsList, EDriverScanStatus.ScanSucceeded, _dependentPluginHelper.UploadLogsHandler, _dependentPluginHelper.DbHandler).ToList();

                driverUpdateProgress.ErrorInfo = new ErrorDetails
                {
                    ErrorNumber = EDriverUpdateErrorCode.ScanNotApplicable.ToString(),
                    Description = scanReturnValue.ToString(),
                    Recovery = false,
                    Code = (int)EDriverUpdateErrorCode.ScanNotApplicable
                };
            }
            else
            {
                // A failing return code saves an empty list with ScanFailed status, then attaches
                // error details whose description is the return code's name.
                driverUpdateProgress.DriverDetails = DriverHelper.Instance.SaveDriverScanDetails(driverScanDetailsList, EDriverScanStatus.ScanFailed, _dependentPluginHelper.UploadLogsHandler, _dependentPluginHelper.DbHandler).ToList();

                // Auxiliary flags are copied to BDBScanErrorCode only when the list is non-null
                // and non-empty and TestAnyAuxiliaryFlags reports false for None. Each flag is
                // converted to its name string, and the same names are logged separated by spaces.
                if (operationProgress.ExtendedApplicableUpdatesData.GetAllAuxiliaryFlags() != null && operationProgress.ExtendedApplicableUpdatesData.GetAllAuxiliaryFlags().Count > 0 && !operationProgress.ExtendedApplicableUpdatesData.TestAnyAuxiliaryFlags(AuxiliaryScanCodes.None))
                {
                    driverUpdateProgress.BDBScanErrorCode = operationProgress.ExtendedApplicableUpdatesData.GetAllAuxiliaryFlags().ConvertAll(f => f.ToString());
                    Logger.Info(string.Format("auxiliary scan codes:{0}", string.Join(" ", operationProgress.ExtendedApplicableUpdatesData.GetAllAuxiliaryFlags())));
                }

                driverUpdateProgress.ErrorInfo = new ErrorDetails
                {
                    ErrorNumber = EDriverUpdateErrorCode.ScanFailed.ToString(),
                    Description = scanReturnValue.ToString(),
                    Recovery = false,
                    Code = (int)EDriverUpdateErrorCode.ScanFailed
                };
            }

            // The same response instance that was passed in is returned after being updated in
            // place.
            return driverUpdateProgress;
        }

        /// <summary>
        /// Processes the inventory data and saves to DB
        /// Note : This is for non-depot scan response only
        /// </summary>
        /// <param name="operationProgress">operation progress value</param>
        private void ProcessInventoryData(SaBdbOperationResponse operationProgress)
        {
            // Any exception, from the policy query, the mapping or the store, is logged and
            // swallowed. An inventory problem therefore does not interrupt the rest of success
            // processing.
            try
            {
                // Inventory saving is gated by the InventoryDataRequired feature. The async query
                // is blocked on synchronously because this handler is synchronous.
                bool isInventoryDataRequired = _dependentPluginHelper.PolicyManager.GetFeatureStateAsync(EFeatureName.InventoryDataRequired).ConfigureAwait(false).GetAwaiter().GetResult();
                if (!isInventoryDataRequired)
                {
                    Logger.Info("InventoryDataRequired feature is disabled. Hence inventory data will not be saved");
                    return;
                }

                //inventory data from BDB new API
                List<TorritixUpdatePackageInfo> torritixInventoryUpdatePackageInfoList = GetTorritixUpdatePackageList(operationProgress.ExtendedApplicableUpdatesData, true);
                // Passing true above reads the up-to-date package list instead of the applicable
                // updates. The same component filter and the same mapping used for the scan result
                // are then applied.
                List<DriverScanDetails> torritixInventoryUpdatePackageInfo = GetDriverScanDetailsList(torritixInventoryUpdatePackageInfoList);

                // Inventory driver data is saved here           
                var isSaved = _dependentPluginHelper.CentralDataStore.SaveUpToDateDriverInventoryInfoAsync(torritixInventoryUpdatePackageInfo).ConfigureAwait(false).GetAwaiter().GetResult();
                // The store's save result is only logged and not otherwise acted on.
                Logger.Info($"Inventory Records Saved to DB: {isSaved}");
            }
            catch (Exception ex)
            {
                Logger.Error("Error while processing the InventoryData " + ex.Message);
            }
        }
        /// <summary>
        /// Function to Get the iist of torritix update packages.
        /// Driver and non-driver components will be returned based on the "isInventoryData" flag
        /// </summary>
        /// <param name="applicableUpdatesData">ExtendedApplicableUpdatesData</param>
        /// <param name="isInventoryData">flag to check whether the components are inventory components</param>
        /// <returns></returns>
        public List<TorritixUpdatePackageInfo> GetTorritixUpdatePackageList(ExtendedApplicableUpdatesData applicableUpdatesData, bool isInventoryData)
        {
            // With the flag false, the list is replaced by PdkUpdates. With it true, deserialized
            // inventory entries are added. An entry survives the filter below only if
            // IsInventoryComponent is true and its component type value is BIOS, driver or
            // firmware, or its text equals APAC ignoring case. For example, an inventory component
            // of any other type is dropped.
            List<TorritixUpdatePackageInfo> torritixUpdatePackageInfoList = new List<TorritixUpdatePackageInfo>();
            //add the updatepackageInfoList -> torritixUpdatePackageInfoList based on IsInventoryData true or false
            if (!isInventoryData)
            {
                // PdkUpdates is used directly, but the Where/ToList below builds a new list, so
                // PdkUpdates itself is not altered.
                torritixUpdatePackageInfoList = applicableUpdatesData.PdkUpdates;
            }
            else
            {
                // Each up-to-date entry is deserialized into a package object through
                // ObjectSerializeDeserializeUtility before filtering.
                applicableUpdatesData.GetUpToDateTorritixUpdatePackageInfoList().ForEach(x =>
                {
                    TorritixUpdatePackageInfo torritixUpdatePackage = ObjectSerializeDeserializeUtility.ReadToObject<TorritixUpdatePackageInfo>(x);
                    torritixUpdatePackageInfoList?.Add(torritixUpdatePackage);
                });
            }

            // Filter dthe drivers from the list
            List<TorritixUpdatePackageInfo> torritixUpdatePackageInfoDriverList = torritixUpdatePackageInfoList!
                .Where(x => x.IsInventoryComponent && (x.ComponentType.Value.EqualsAny(ComponentType.Bios.Value,
                ComponentType.Driver.Value, ComponentType.Firmware.Value) || x.ComponentType.Value.ToString().EqualsIgnoreCase("APAC"))).ToList();
            Logger.Info($"Filtered driver count value for isInventoryData {isInventoryData} is {torritixUpdatePackageInfoList!.Count}");
            // A new list is returned, so callers can modify it without touching the source data.
            return torritixUpdatePackageInfoDriverList;
        }
        /// <summary>
        /// Function to Get the details of driver info
        /// </summary>
        /// <param name="torritixUpdatePackageInfo">torritixUpdatePackageInfo</param>
        /// <returns></returns>
        public List<DriverScanDetails> GetDriverScanDetailsList(List<TorritixUpdatePackageInfo> torritixUpdatePackageInfo)
        {
            Logger.Info("Getting the list of drivers from Torritix package info");

            List<DriverScanDetails> driverScanDetailsList = new List<DriverScanDetails>();
            // Each package maps to one DriverScanDetails unless its category fails validation, in
            // which case it is logged and skipped. The output can therefore be shorter than the
            // input, and an empty input yields an empty list.
            foreach (var item in torritixUpdatePackageInfo)
            {
                if (!IsValidCategory(item.Category))
                {
                    Logger.Error($"Unable to cast, Unbale to find it in the list. The category {item.Name} with category value {item.Category.Value}");
                    continue;
                }
                // Package info parameters craeted into driverscandetails object 
                var driverScanDetails = new DriverScanDetails
                {
                    RebootRequired = item.IsRebootRequiredToContinue, // If warmreboot needed to install driver
                    CatalogVersion = item.VendorVersion,   // Software Version                   
                    DriverType = (string)item.ComponentType.Value,  //BIOS ,Driver, FW, APAC
                    DriverTypeName = item.ComponentType.Name, // Driver store Bradbury.API.Model.ComponentType
                    PluginId = Convert.ToString(item.PluginId), // PluginId
                    DriverCategory = (string)item.Category.Value, //3400-BIOS
                    DriverCategoryName = item.Category.Name, // Driver store Bradbury.API.Model.Category
                    DriverDescription = string.IsNullOrEmpty(item.Description) ? string.Empty : item.Description,// Bradbury.API.Model.Description
                    DriverReleaseDate = item.ReleaseDate, // catalog file release date
                    DriverTitle = item.Name,
                    DriverId = item.ReleaseId,
                    DriverTorritixVersion = item.TorritixVersion,
                    DriverImportanceLevel = Convert.ToString(item.Criticality), // Criticality driverupdate=2, criticalupdate=1 and securityupdate=3
                    Dependencies = item.Dependencies == null ? null : new UpdateDependency
                    {
                        Roots = item.Dependencies.Roots,
                        Requires = item.Dependencies.Requires,
                        RequiredBy = item.Dependencies.RequiredBy
                    },
                    DriverUniqeID = Convert.ToString(item.Identifier), // Identifier Dellfile Identifier
                    DriverSize = Convert.ToString(item.FileSize), // filezie
                    FileName = item.File, // File nmae
                    DownloadUrl = Convert.ToString(item.DownloadUri), //url                
                    ImportantUrl = Convert.ToString(item.ImportantInfoUrl),
                    HashAlgorithm = Convert.ToString(item.HashAlgorithm),
                    HashValue = item.HashValue,
                    ComponentIdMatchingInventory = item.ComponentIdMatchingInventory,
                    InventoryVersion = item.InventoryVersion,
                    IsDependency = item.IsDependency,
                    HasDependency = item.HasDependency,
                    IsDockUpdate = item.IsDockUpdate,
                    IsIsvLocked = item.IsIsvLocked,
                    IsInventoryComponent = item.IsInventoryComponent,
                    SharedModules = item.SharedModules != null ? String.Join(",", item.SharedModules) : null,
                    SortOrder = item.SortOrder,
                    DeviceDescription = item.Description,
                    IsPowerAdapterRequired = item.IsPowerAdapterRequired,
                    IsBiosPasswordSet = item.IsBiosPasswordSet.ToString(),
                    BiosCodeStatus = EnumUtility<EBiosCodeStatus>.TryParse(item.IsBiosPasswordSet.ToString(), EBiosCodeStatus.NotApplicable)
                };
                // SharedModules is joined with commas, so ["a", "b"] becomes "a,b", and null stays
                // null. A null or empty Description becomes an empty DriverDescription. Null
                // Dependencies stay null. BiosCodeStatus parses the text of IsBiosPasswordSet,
                // with NotApplicable as the fallback.
                driverScanDetailsList.Add(driverScanDetails);
            }

            Logger.Info("data converted from Torritix Update to scan details");

            return driverScanDetailsList;
        }

        /// <summary>
        /// A category is validated by rebuilding it through Category.Create from its value's text
        /// and its name. Any exception is logged and marks it invalid. Otherwise the category is
        /// accepted and the created object is discarded.
        /// </summary>
        private bool IsValidCategory(Category categoryObj)
        {
            try
            {
                //We are casting using the exiting cast methodology. This does not throw exception and will execute the SetUnknownName()
                //This Unknown name is specific to this cast implementation
                Category.Create(new CategoryValue(categoryObj.Value.ToString()), categoryObj.Name);
                return true;
            }
            catch (Exception)
            {
                Logger.Error($"Unable to covert the value {categoryObj.Value.ToString()} and Name for this.." +
                    $" driver {categoryObj.Name}");
            }

            return false;
        }

        /// <summary>
        ///     Driver file for Incident according to Driver enumeration feed format suggested by Application Incident team 
        /// </summary>
        /// <param name="driverDetails">Driver Scan details</param>
        /// <param name="sessionId">Session ID</param>
        /// 
        private void GenerateDriverEnumerationFeedFile(List<DriverScanDetails> driverDetails, string sessionId)
        {
            // Reached only after a successful scan. Every exception is caught and logged, so a
            // failed feed file does not affect the saved results.
            Logger.Info("BEGIN : Generating Driver enumeration feed file");
            try
            {
                StringBuilder driversEnumerationFeedData = new StringBuilder();
                StringBuilder noDriverDetails = new StringBuilder();
                StringBuilder deviceDetails = FeedfileHelper.GetDeviceDetails();
                // The name carries the current local time in the click-feed timestamp format, so
                // each run writes a new file. The driver log directory is created first if it is
                // missing.
                string filePath = Path.Combine(FeedfileHelper.CreateDriverLogFileDirectoryIfNotPresent(), "DriverEnumerationFeed_" + DateTime.Now.ToString(AppConstants.FileTimeStampForClickFeed) + ".txt");
                // The heading line comes first, followed by a tab and a newline.
                driversEnumerationFeedData.Append(string.Format("{0}\t{1}", AppConstants.DriverEnumerationFileHeading, Environment.NewLine));   //Assigning column headings 

                // Without a policy manager, the inventory flag is false and inventory merging is
                // skipped.
                bool isInventoryDataRequired = _dependentPluginHelper.PolicyManager != null ? _dependentPluginHelper.PolicyManager.GetFeatureStateAsync(EFeatureName.InventoryDataRequired).ConfigureAwait(false).GetAwaiter().GetResult() : false;
                if (_dependentPluginHelper.PolicyManager != null && isInventoryDataRequired)
                {
                    // When inventory is required, details are narrowed to those whose lower-cased
                    // type name is APAC, BIOS, Firmware or Driver, and a null type name is
                    // dropped. ToList makes a new list, so the AddRange below does not change the
                    // response's DriverDetails.
                    driverDetails = driverDetails.Where(x => x.DriverTypeName != null && (x.DriverTypeName.ToLower()
                        .EqualsAny(BradburyDriverTypeNames.APAC.ToString().ToLower(), BradburyDriverTypeNames.BIOS.ToString().ToLower(),
                        BradburyDriverTypeNames.Firmware.ToString().ToLower(), BradburyDriverTypeNames.Driver.ToString().ToLower())))
                        .ToList(); //Filter based on type name

                    List<DriverScanDetails> torritixInventoryUpdatePackageInfo = _dependentPluginHelper.CentralDataStore.GetInventoryDataAsync()
                        .ConfigureAwait(false).GetAwaiter().GetResult();

                    // Inventory records from the central store are appended after the scan results
                    // and become extra rows in the same feed.
                    if (torritixInventoryUpdatePackageInfo.Count > 0)
                    {
                        // Get the inventory driver data and merge it here based on "GetInventoryDataAsync". 
                        driverDetails.AddRange(torritixInventoryUpdatePackageInfo);
                    }
                }

                // With no details, one placeholder row follows the device details. Its
                // tab-separated fields hold the default state code in fields 1–8, 10–18, 20 and
                // 21, DriverNotAvailable in field 9, and the session id in field 19, then a
                // newline.
                if (driverDetails.Count == 0)
                {
                    noDriverDetails.Append(string.Format("\t{0}\t{0}\t{0}\t{0}\t{0}\t{0}\t{0}\t{0}\t{1}\t{0}\t{0}\t{0}\t{0}\t{0}\t{0}\t{0}\t{0}\t{0}\t{2}\t{0}\t{0}\t{3}", AppConstants.DefaultStateCode, AppConstants.DriverNotAvailable, sessionId, Environment.NewLine));
                    driversEnumerationFeedData.Append(deviceDetails).Append(noDriverDetails);
                }
                else
                {
                    // Otherwise one row per detail is appended to the same builder, which is
                    // returned and reassigned.
                    driversEnumerationFeedData = DriverFeedData(driverDetails, driversEnumerationFeedData, sessionId, deviceDetails);
                }

                // Trim strips leading and trailing whitespace, including the final newline, before
                // the file is written.
                FeedfileHelper.WriteFile(filePath, driversEnumerationFeedData.ToString().Trim());
                Logger.Info("END : Generating Driver enumeration feed file");
            }
            catch (Exception ex)
            {
                Logger.Error(" Error in Generating Driver enumeration  feed file,  " + ex.Message);
            }
        }


        /// <summary>
        /// To generate the driver feed file
        /// </summary>
        /// <param name="filteredDriverDetails"></param>
        /// <param name="driversEnumerationFeedData"></param>
        /// <param name="sessionId"></param> 
        /// <param name="strDeviceDetails"></param>
        /// <returns></returns>
        private StringBuilder DriverFeedData(List<DriverScanDetails> filteredDriverDetails, StringBuilder driversEnumerationFeedData, string sessionId, StringBuilder strDeviceDetails)
        {
            Logger.Info("BEGIN : Generating Driver enumeration feed file");

            // Each row holds the fields from DriverFeedFinalList, starting with the device
            // details, each followed by a tab, and ends with a newline.
            foreach (var item in filteredDriverDetails)
            {
                // A BSOD-causing driver gets "-Suppressed" appended to its importance level for
                // the feed row only, so "2" becomes "2-Suppressed". The saved value is restored
                // right after, because these objects are shared with the caller's list.
                string driverImportanceLevel = item.DriverImportanceLevel;
                // Tagging BSOD (Blue Screen of Death) affected drivers. #BSOD
                if (item.IsBSodCausing)
                {
                    //added Suppression Tag
                    item.DriverImportanceLevel = $"{item.DriverImportanceLevel}-Suppressed";
                }
                // When DriverFeedFinalList returns null, the ?. skips appending fields and the row
                // is just a newline.
                DriverFeedFinalList(item, strDeviceDetails, sessionId)?.ForEach(item =>
                {
                    driversEnumerationFeedData.Append(item + "\t");
                });
                item.DriverImportanceLevel = driverImportanceLevel;
                driversEnumerationFeedData.Append(Environment.NewLine);
            }
            return driversEnumerationFeedData;

        }

        /// <summary>
        /// To add driver details in final list
        /// </summary>
        /// <param name="item"></param>
        /// <param name="strDeviceDetails"></param>
        /// <param name="sessionId"></param>
        /// <returns></returns>
        private List<string> DriverFeedFinalList(DriverScanDetails item, StringBuilder strDeviceDetails, string sessionId)
        {
            // Stays null if building the row throws. The caller then writes an empty row.
            List<string> driverFeedFinalList = null;
            // The source column is fixed to ClientDriver for every row.
            ICSource icSource = ICSource.ClientDriver;
            try
            {
                //Added for PPS requirement
                var isValidReleaseDate = DateTime.TryParse(item.DriverReleaseDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsedReleaseDate);

                // The entry order is the feed's column order and must stay aligned with the
                // heading and the placeholder row. The release date is parsed with the invariant
                // culture and rewritten in the UTC timestamp format, or set to Unknown when it
                // does not parse. Missing text falls back to Unknown. Line feeds and carriage
                // returns in the description are replaced with NoSpace so they cannot split the
                // row.
                driverFeedFinalList = new List<string>
               {
                strDeviceDetails.ToString(), item.DriverId, AppConstants.DefaultStateCode,item.DriverTitle.GetValueOrDefault(AppConstants.Unknown), item.CatalogVersion.GetValueOrDefault(AppConstants.Unknown),
                isValidReleaseDate ? parsedReleaseDate.ToString(AppConstants.UtcTimeStampFormat) : AppConstants.Unknown,item.DriverImportanceLevel.GetValueOrDefault(AppConstants.Unknown), item.CatalogPnpId.GetValueOrDefault(AppConstants.Unknown),
                item.InventoryVersion.GetValueOrDefault(AppConstants.Unknown),(string.IsNullOrEmpty(item.DriverDescription) ?AppConstants.Unknown: item.DriverDescription.Replace(AppConstants.LineFeed,AppConstants.NoSpace,StringComparison.InvariantCultureIgnoreCase).Replace(AppConstants.CarriageReturn,AppConstants.NoSpace, StringComparison.InvariantCultureIgnoreCase)),
                item.DriverType.GetValueOrDefault(AppConstants.Unknown), item.DriverCategory.GetValueOrDefault(AppConstants.Unknown),item.DownloadUrl.GetValueOrDefault(AppConstants.Unknown),
                item.DriverUniqeID.GetValueOrDefault(AppConstants.Unknown),item.FileName.GetValueOrDefault(AppConstants.Unknown), "Update Package for Microsoft Windows",
                "LWXP", item.DriverSize.GetValueOrDefault(AppConstants.Unknown),icSource.ToString(), sessionId,item.BsodVersion.GetValueOrDefault(AppConstants.Unknown),item.BsodRate.GetValueOrDefault(AppConstants.Unknown) //#BSOD
                };
            }
            catch (Exception ex)
            {
                // The error is logged with the file name and swallowed, and null is returned.
                Logger.Error("Error occured while processing Driverfeedfinallist " + ex.Message + " for driver scan details of " + item.FileName);
            }
            return driverFeedFinalList;
        }
    

    /// <summary>
    /// Notify post-driver scan processor job is completed and processing the pending notifications.
    /// </summary>
    /// <param name="driverUpdateProgress">Driver update progress</param>
    private void ProcessorNotification(DriverUpdateProgressResponse driverUpdateProgress)
        {
            Logger.Info("ProcessorNotification: for the scan");
            // Only the first request detail decides the launch type. An empty RequestDetails list
            // never counts as a manual launch.
            bool isValidLaunchType = driverUpdateProgress.RequestDetails.Count > 0 && driverUpdateProgress.RequestDetails.FirstOrDefault()?.LaunchContext == ELaunchContext.ManualLaunch;
            if (isValidLaunchType && driverUpdateProgress.DriverDetails.Count > 0)
            {
                _dependentPluginHelper.DbHandler.ProcessNotifications();
            }

            // Clear if any notification available from previous scan. So the BKC will reflect properly
            if (driverUpdateProgress.DriverDetails.Count == 0)
            {
                // This check is independent of the one above. A manual launch with zero drivers
                // skips notification processing but still deletes stored notifications.
                _dependentPluginHelper.DbHandler.DeleteNotifications();
            }
            
        }
    }
}
