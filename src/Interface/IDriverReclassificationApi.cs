using Torritix.DordeTor.Client.Plugin.DriverUpdate.Dto;

namespace Torritix.DordeTor.Client.Plugin.DriverUpdate.Interface
{
    /// <summary>
    /// Round trip to the server for driver importance reclassification. The request and the
    /// response use the same DTO type.
    /// </summary>
    public interface IDriverReclassificationApi
    {
        /// <summary>
        /// Gets drivers importance reclassification
        /// </summary>
        /// <param name="driveImportanceReclassificationDto"> DriveImportanceReclassificationDto to send to the server </param>
        /// <returns>Returns the response object from the server</returns>
        public DriveImportanceReclassificationDto GetDriversReclassification(DriveImportanceReclassificationDto driveImportanceReclassificationDto);
    }
}
