/*
 * Declares one contract member that takes a driver operation category and returns nothing.
 */
using Torritix.DordeTor.Client.DomainModel;

namespace Torritix.DordeTor.Client.Plugin.DriverUpdate.Interface
{
    public interface IUploadLogsHandler
    {
        void UploadLogsOnFailure(EDriverOperationCategory eDriverOperationCategory);
    }
}
