/*
 * Refreshes the importance level of scanned drivers from a reclassification service.
 * GetLatestDriverImportanceLevel builds a request listing each driver's ID and current importance
 * level and sends it through the injected reclassification API. It then writes each returned new
 * label into ReclassifiedDriverImportance of the driver with the same ID. The input list is
 * changed in place, and the same instance is returned on every path, including an empty response
 * or a caught exception.
 */
using Torritix.DordeTor.Client.DomainModel.DriverUpdate;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.Plugin.DriverUpdate.Dto;
using Torritix.DordeTor.Client.Plugin.DriverUpdate.Interface;
using System.Collections.Generic;
using System.Linq;

namespace Torritix.DordeTor.Client.Plugin.DriverUpdate.BusinessLayer
{
    public class DriverImportanceReclassification : IDriverImportanceReclassification
    {
        #region private member
        private static readonly ILogger Logger = LogManager.GetLogger(typeof(DriverImportanceReclassification));
        private IDriverReclassificationApi _driverReclassificationApi { get; set; }
        #endregion private member

        #region Constructor

        public DriverImportanceReclassification(IDriverReclassificationApi driverReclassificationApi)
        {
            _driverReclassificationApi = driverReclassificationApi;
        }
        #endregion

        public List<DriverScanDetails> GetLatestDriverImportanceLevel(List<DriverScanDetails> driverDetails)
        {
            try
            {
                Logger.Info(">> GetLatestDriverImportanceLevel");

                // Return the given list as is if there are no driver scan details
                if (driverDetails == null || driverDetails.Count == 0)
                {
                    Logger.Info("Driver details not found for ImportanceLevel reclassification.");
                    return driverDetails;
                }

                // GET Updated Classification from API
                DriveImportanceReclassificationDto driverSecurityClassificationRequest =
                    GetLatestDriverImportanceLevelRequest(driverDetails);

                DriveImportanceReclassificationDto updatedClassificationResponse = _driverReclassificationApi.GetDriversReclassification(driverSecurityClassificationRequest);

                // Return existing list if no driver is classified
                if (updatedClassificationResponse.Drivers == null || !updatedClassificationResponse.Drivers.Any())
                {
                    Logger.Info("No updated drivers data found after calling DriverSecurityClassification APIs");
                    return driverDetails;
                }

                Logger.Info("Applying updated driver importance classification");
                // Drivers absent from the response keep their previous
                // ReclassifiedDriverImportance, and if an ID appears twice in the response the
                // first entry wins; for request IDs A and B with a response holding only B
                // labelled X, just B gets X.
                driverDetails.ForEach(x =>
                {
                    var driver = updatedClassificationResponse.Drivers.FirstOrDefault(y => y.DriverId == x.DriverId);
                    if (driver is not null)
                    {
                        x.ReclassifiedDriverImportance = driver.NewLabel;
                    }
                });
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so drivers updated before the exception keep
                // their new labels and the rest stay as they were.
                Logger.Error($"An exception occured at GetDriverSecurityUpdateDetails : {ex.Message}");
            }

            return driverDetails;
        }

        /// <summary>
        /// Copies each DriverImportanceLevel into OriginalLabel, leaving the software and model
        /// versions unset in the request.
        /// </summary>
        private static DriveImportanceReclassificationDto GetLatestDriverImportanceLevelRequest(List<DriverScanDetails> driverDetails)
        {
            Logger.Debug(">> GetLatestDriverImportanceLevelRequest");
            var driverImportanceLevelRequest = new DriveImportanceReclassificationDto
            {
                Drivers = new List<DriverDataDto>()
            };
            driverDetails.ForEach(x => driverImportanceLevelRequest.Drivers.Add(new DriverDataDto
            {
                DriverId = x.DriverId,
                OriginalLabel = x.DriverImportanceLevel,
            }));
            return driverImportanceLevelRequest;
        }
    }
}
