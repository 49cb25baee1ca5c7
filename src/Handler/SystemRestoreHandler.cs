/*
 * Reads stored driver installation records to list the restore points created for the most recent
 * install batch, and translates the system's last restore result into an enum.
 * GetFilteredRestorePoints combines two lists from the database handler. Install records supply
 * the restore points and links to scan records, and scan records supply each driver's ID and type
 * name. Failures in that method are logged and yield an empty list instead of an exception.
 */
using Torritix.DordeTor.Client.DomainModel.DriverUpdate;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.Plugin.DriverUpdate.Interface;
using Torritix.DordeTor.Client.Utilities;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;

namespace Torritix.DordeTor.Client.Plugin.DriverUpdate.Handler
{
    [SupportedOSPlatform("windows")]
    public class SystemRestoreHandler : ISystemRestoreHandler
    {
        #region Private Members
        private readonly ILogger Logger = LogManager.GetLogger(typeof(SystemRestoreHandler));
        private readonly IDbHandler _dbHandler;
        private readonly ISystemRestore _systemRestore;
        #endregion

        #region Constructor
        public SystemRestoreHandler(IDbHandler dbHandler, ISystemRestore systemRestore)
        {
            _dbHandler = dbHandler;
            _systemRestore = systemRestore;
        }
        #endregion

        #region Public Methods
        public List<RestorePointDetails> GetFilteredRestorePoints()
        {
            try
            {

                // Get from driver install details
                List<DriverInstallDetails> installDetails = _dbHandler.GetDriverInstallDetailsList();

                // Return empty list if there are no driver install details
                if (installDetails == null || installDetails.Count == 0)
                    return new List<RestorePointDetails>();

                // Get only latest SR created driver install details.
                var consecutiveData = installDetails.OrderByDescending(x => x.ModifiedTime)
                                              .GroupBy(x => x.ModifiedTime)
                                              .FirstOrDefault();

                // consecutiveData holds only the records sharing the newest ModifiedTime; for
                // times T1, T2, T2 with T2 latest, just the two T2 records remain, and of those
                // only ones with a restore point carrying a DetailID are kept.
                IEnumerable<DriverInstallDetails> filteredInstallDetails = consecutiveData?.Where(x => x.RestorePoint is not null &&
                x.RestorePoint.DetailID != null);
                Logger.Info($"filteredInstallDetails count : {filteredInstallDetails?.Count()}");

                // Get driver scan details
                List<DriverScanDetails>? driverDetails = _dbHandler.GetDriverScanDetailsList();

                // Return empty list if there are no filtered driver install details
                // or no scan details
                if (filteredInstallDetails == null ||
                    !filteredInstallDetails.Any() ||
                    driverDetails?.Count == 0)
                {
                    // An empty scan list ends the method here, since no driver could be matched to
                    // a restore point.
                    return new List<RestorePointDetails>();
                }

                // Group by Restore Point details
                var restorePointDetails = filteredInstallDetails.GroupBy(g => g.RestorePoint).Select(group =>
                {
                    // Each restore point lists the drivers whose install record points to a
                    // restore point with the same ID, matched to scan records by RecordID and
                    // reduced to driver ID and type name.
                    return new RestorePointDetails
                    {
                        RestorePointInfo = group.Key,
                        RestorePointDriverDetails = filteredInstallDetails
                            .Where(w => w.RestorePoint?.ID == group.Key?.ID)
                            .SelectMany(s => driverDetails
                                                .Where(l => l.RecordID == s.DriverScanDetails?.RecordID)?
                                                .Select(d => new DriverDetails()
                                                {
                                                    DriverId = d.DriverId,
                                                    DriverTypeName = d.DriverTypeName,
                                                })).ToList()
                    };
                }).ToList();
                Logger.Info($"restorePointDetails count : {restorePointDetails?.Count}");
                return restorePointDetails;
            }
            catch (Exception ex)
            {
                Logger.Error("An exception occurred in GetFilteredRestorePoints : " + ex.Message);
            }

            return new List<RestorePointDetails>();
        }

        public ERestorePoint GetLastRestoreStatus()
        {
            uint lastStatus = _systemRestore.GetLastRestoreStatus();
            // Status 0 maps to RestoreSuccess, 1 to RestoreFail, 2 to NotRestore, and any other
            // value, such as 5, to RestoreNotExecuted.
            return lastStatus == 0 ? ERestorePoint.RestoreSuccess
                : lastStatus == 1 ? ERestorePoint.RestoreFail
                : lastStatus == 2 ? ERestorePoint.NotRestore : ERestorePoint.RestoreNotExecuted;
        }
        #endregion

    }

}
