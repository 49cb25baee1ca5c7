namespace Torritix.DordeTor.Client.Plugin.DriverUpdate.Handler
{
    /// <summary>
    /// Constants of the driver handlers
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// Description of the restore points that the BDB service creates before an install
        /// </summary>
        public const string SoftwareDescription = Helper.AppConstants.BDBRestorePointName;
    }

    /// <summary>
    /// Keys of the error messages shown for a driver
    /// </summary>
    public static class ErrorMessages
    {
        public const string GenericErrorMessage = "ErrorMsg_1";
        public const string DriversNeedsRebootMessage = "ErrorMsg_2";
    }

    /// <summary>
    /// Component type names of the drivers that BDB reports
    /// </summary>
    public enum BradburyDriverTypeNames
    {
        APAC,
        BIOS,
        Bios = BIOS,
        Firmware,
        Driver,
    }

    /// <summary>
    /// Source of a driver in the feed files
    /// </summary>
    public enum ICSource
    {
        Unknown,
        ClientDriver,
    }

    /// <summary>
    /// One row of the SDU driver statistics (BSOD rate) file
    /// </summary>
    public class DriversStaticalRecordInfo
    {
        public string OS { get; set; }
        public string Platform { get; set; }
        public string Driver_Id { get; set; }
        public string BsodRate { get; set; }
    }
}
