using Torritix.DordeTor.Client.DomainModel.DriverUpdate;

namespace Torritix.DordeTor.Client.Plugin.DriverUpdate.Interface
{
    /// <summary>
    /// The interface to perform System restore operations
    /// </summary>
    public interface ISystemRestoreHandler
    {
        /// <summary>
        /// This API filters the available restore points
        /// </summary>
        /// <returns>List of restore points meeting the given criteria</returns>
        List<RestorePointDetails> GetFilteredRestorePoints();

        /// <summary>
        /// Returns the last restore status
        /// </summary>
        /// <returns>(Fetched from database) - Restore started,Restore completed,Restore failed,No restore performed</returns>
        ERestorePoint GetLastRestoreStatus();

    }
}
