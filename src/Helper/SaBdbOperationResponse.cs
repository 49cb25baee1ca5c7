/*
 * Carries the applicable-updates data, the download result and the apply result of one Bradbury
 * update operation together as a single response object.
 */
using Torritix.DCF.UA.Bradbury.API.Models;

namespace Torritix.DordeTor.Client.Plugin.DriverUpdate.Helper
{
    public class SaBdbOperationResponse
    {
        public ExtendedApplicableUpdatesData ExtendedApplicableUpdatesData { get; set; }

        public UpdatesDownloadResult UpdatesDownloadResult { get; set; }

        public ExtendedUpdatesApplyResult ExtendedUpdatesApplyResult { get; set; }
    }
}
