namespace Torritix.DordeTor.Client.Plugin.DriverUpdate.Helper
{
    /// <summary>
    /// Provides constants for Driver update engine.
    /// </summary>
    public static class AppConstants
    {
        #region Public Constants

        /// <summary>
        /// Represents the NoSpace character
        /// </summary>
        public const string NoSpace = "";
        /// <summary>
        /// Represents the LineFeed character
        /// </summary>
        public const string LineFeed = "\n";
        /// <summary>
        /// Represents the CarriageReturn character
        /// </summary>
        public const string CarriageReturn = "\r";

        /// <summary>
        /// Represents the Commercial Application Name
        /// </summary>
        public const string CommercialApplicationName = "DordeTor";

        /// <summary>
        /// Represents the Consumer Application Name
        /// </summary>
        public const string ConsumerApplicationName = "DordeTor";


        /// <summary>
        /// Represents the ApplicationNameWeb
        /// </summary>
        public const string ApplicationNameWeb = "DordeTorClientWeb";

        /// <summary>
        /// Represents the ApplicationNameOnTheBox
        /// </summary>
        public const string ApplicationNameOnTheBox = "DordeTorClientOnTheBox";

        /// <summary>
        /// Represents the bitlocker encryption volume wmi path
        /// </summary>
        public const string BitLockerWMIPath = "\\ROOT\\CIMV2\\Security\\MicrosoftVolumeEncryption";

        /// <summary>
        /// Represents the bitlocker wmi class
        /// </summary>
        public const string BitLockerWMIClassName = "Win32_EncryptableVolume";

        /// <summary>
        /// Represents the BDB restore point name
        /// </summary>
        public const string BDBRestorePointName = "Torritix Client Management Service";

        /// <summary>
        /// Represents the unknown constant
        /// </summary>
        public const string Unknown = "Unknown";

        /// <summary>
        /// Represents the date time stamp format required by cloud
        /// </summary>
        public const string UtcTimeStampFormat = "yyyy-MM-dd HH:mm:ss.fff";

        /// <summary>
        /// Represents the date time stamp format required by cloud
        /// </summary>
        public const string WarrantyTimeStampFormat = "yyyy-MM-dd";

        /// <summary>
        /// String format in which Click Feed file name should be formatted.
        /// </summary>
        public const string FileTimeStampForClickFeed = "yyyy-MM-dd-HH-mm-ss-ffffff";

        /// <summary>
        /// DriverEnumValue.csv file heading
        /// </summary>
        public const string DriverEnumerationFileHeading =
            "service_tag\tplatform\tutc_timestamp\tfull_version_number\tos\tos_service_pack\tos_type\twarranty_end_date\tdriver_id\tsequence_number\tname\tdriver_version\trelease_date\tcriticality\tpnpid\texisting_driver\tdescription\ttype\tcategory\turl\tid\tfilename\tformat\tfile_type\tsize\ticsource\tsession_id\tfile_version\tbsod_rate";

        /// <summary>
        /// DriverInstall_v2.csv File heading
        /// </summary>
        public const string DriverInstallFeedFileHeading = "service_tag\tplatform\tutc_timestamp\tfull_version_number\tos\tos_service_pack\tos_type\twarranty_end_date\tsequence_number\tstate\tcriticality\turl\tdriver_id\tname\tdriver_version\trelease_date\ticsource\tsession_id\tfile_version\tbsod_rate\ttype\tcategory";

        /// <summary>
        /// States the absence of a state code for maintaining data conformity
        /// </summary>
        public const string DefaultStateCode = "NA";

        /// <summary>
        /// Represents the constant string for No Hardware detected in scan
        /// </summary>
        public const string DriverNotAvailable = "No Driver updates available";

        /// <summary>
        /// Represents the constant string Auto used in the notifications
        /// </summary>
        public const string Auto = "Auto";

        /// <summary>
        /// Represents the constant string Silent used in the notifications
        /// </summary>
        public const string Silent = "Silent";

        /// <summary>
        /// Constant for install success
        /// </summary>
        public const string InstallSuccess = "_install_Success_";

        /// <summary>
        /// Constant for install failure
        /// </summary>
        public const string InstallFailure = "_install_Failure_";

        /// <summary>
        /// Constant for install pending
        /// </summary>
        public const string InstallPending = "_install_Pending_";

        /// <summary>
        /// Constant for Download Cancelled
        /// </summary>
        public const string DownloadCancelled = "_Download_Cancelled_";

        /// <summary>
        /// Constant for Download Success
        /// </summary>
        public const string DownloadSuccess = "_Download_Success_";

        /// <summary>
        /// Constant for Download Failure
        /// </summary>
        public const string DownloadFailure = "_Download_Failure_";

        /// <summary>
        /// Constant for install suppressed
        /// </summary>
        public const string Suppress = "_install_Suppressed_";

        /// <summary>
        /// Represents the status code string successful installation
        /// </summary>
        public const string DSuccess = "0";
        /// <summary>
        /// Represents the status code string install failure
        /// </summary>       
        public const string DFailure = "1";
        /// <summary>
        /// Represents the status code string download cancelled
        /// </summary>  
        public const string DCancelled = "2";
        /// <summary>
        /// Represents the status code string installation and shutdown initated
        /// </summary>       
        public const string DRebooting = "3";
        /// <summary>
        /// Represents the status code string for reboot required to proceed for installation
        /// </summary>
        public const string DRebootRequired = "4";
        /// <summary>
        /// Represents the status code string for missing dependency for driver installation
        /// </summary>
        public const string DMissingDependency = "8";
        /// <summary>
        /// Represents the status code string for process does not have a file
        /// </summary>
        public const string DFileNotFound = "9";
        /// <summary>
        /// Represents the status code for invalid digital signature uses by InstallKit api
        /// </summary> 
        public const string DInvalidDigitalSignature = "10";
        /// <summary>
        /// Represents the status code for invalid checksum
        /// </summary>   
        public const string DInvalidChecksum = "11";
        /// <summary>
        /// Represents the status code power adaptor required for driver installation
        /// </summary> 
        public const string DPowerAdaptorRequired = "12";
        /// <summary>
        ///   Represents the status code bitlocker and tpm in use
        /// </summary>
        public const string DBitLockerAndTPMinUse = "13";
        /// <summary>
        /// Represents the status code self update is in progress
        /// </summary>
        public const string DPendingSelfUpdate = "15";
        /// <summary>
        /// Represents the status code not applicable
        /// </summary>
        public const string DNotApplicable = "19";
        /// <summary>
        /// Represents the status code for driver installation in progress
        /// </summary>
        public const string DPending = "24";
        /// <summary>
        ///  Represents the status code for unknown success or failure code received from driver install
        /// </summary>
        public const string DUnknownCode = "25";
        /// <summary>
        /// Represents the status code for providing invalid bios for driver installation
        /// </summary>
        public const string DIncorrectBIOSDetails = "26";
        /// <summary>
        /// Represents the status code for not providing bios password for driver installation
        /// </summary>
        public const string DBiosDetailsRequired = "27";
        /// <summary>
        /// Represents the status code for recommended firmware installation failed
        /// </summary>
        public const string DRecommendedDriverInstallationFailed = "28";
        /// <summary>
        /// Represents the status code for invalid service tag cloud error for driver install
        /// </summary>
        public const string CrmInvalidServiceTag = "50";
        /// <summary>
        /// Represents the status code bios password not found in cloud
        /// </summary>
        public const string CrmBIOSPwdNotFound = "51";
        /// <summary>
        /// Represents the status code internal error in cloud.
        /// </summary>
        public const string CrmInternalError = "52";
        /// <summary>
        /// Represents the status code OPIM not configured in cloud
        /// </summary>
        public const string CrmNotConfigured = "53";
        /// <summary>
        /// Represents the status code OPIM not reachable from cloud
        /// </summary>
        public const string CrmNotReachable = "54";
        /// <summary>
        /// Represents the status code bios password decryption failed
        /// </summary>
        public const string CrmBIOSPwdDecryptionFailure = "55";
        /// <summary>
        /// Represents the status code WinSA agent falure
        /// </summary>
        public const string CrmSAAgentFailure = "56";
        /// <summary>
        /// Represents the status code driver download failure
        /// </summary>
        public const string DDownloadFailed = "37";
        /// <summary>
        /// Represents the status code conference call in progress
        /// </summary>
        public const string DConferenceCallInProgress = "38";
        /// <summary>
        /// Represents the status code windows update in progress
        /// </summary>
        public const string DWindowsUpdateInProgress = "39";
        /// <summary>
        /// Represents the status code driver download file size invalid
        /// </summary>
        public const string DInvalidFileSize = "40";

        /// <summary>
        /// Const values are copied into every assembly that uses them, so changing one needs those
        /// assemblies rebuilt. The state, message id and command of an operation are three distinct
        /// strings; for example "PrecheckServiceState" and "PreCheckService" differ, including in
        /// case.
        /// </summary>
        public const string PrecheckService = "PrecheckServiceState";

        public const string PrecheckMessageId = "PreCheckService";

        public const string PrecheckCommand = "PreCheck";

        // Perform Scan
        public const string PerformScan = "PerformScanStep";
        /// <summary>
        /// Message id for the scan operation. It is a separate value from the step name and the
        /// command, so each can be changed on its own.
        /// </summary>
        public const string PerformScanMessageId = "DriverScan";
        public const string PerformScanCommand = "Scan";

        // Cancel Scan
        public const string CancelScan = "CancelStep";
        /// <summary>
        /// Message id for cancelling, used alongside the "CancelStep" step name and the "Cancel"
        /// command.
        /// </summary>
        public const string CancelMessageId = "CancelOperation";
        public const string CancelCommand = "Cancel";

        // Installation
        public const string InstallDriver = "Install Driver";
        /// <summary>
        /// The install step name contains a space, unlike the other step names, so it must be
        /// matched exactly as written.
        /// </summary>
        public const string InstallMessageId = "DownloadInstallDriver";
        public const string InstallCommand = "DownloadInstall";
        /// <summary>
        /// Download-only requests have their own name and command. They reuse no install values.
        /// </summary>
        public const string DownloadDriver = "DownloadDriver";
        public const string DownloadCommand = "Download";

        /// <summary>
        /// Represents the dordetor driver model file
        /// </summary>
        public static string DordeTorDriverModelCatalogFile { get; } = "DordeTorDriverModel.cab";

        /// <summary>
        /// Represents the Server path for catalog
        /// </summary>
        public static string FtpServerPath { get; } = "https://downloads.vendor.example/";

        /// <summary>
        /// Represents the Server path for catalog
        /// </summary>
        public static string FtpServerCatalogPath { get; } = FtpServerPath + "serviceability/catalog";
        
        /// <summary>
        /// Represents the path to download SaCustomCatalog cab file
        /// </summary>
        public static string FtpServerCabDownloadPath => FtpServerCatalogPath + "/" + DordeTorDriverModelCatalogFile;

        /// <summary>
        /// Gets or sets the Service Version for which Driver Request has been initiated
        /// </summary>
        public static string BDBServiceVersion { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the System Bios Code from System Model Info for which Driver Request has been initiated
        /// </summary>
        public static string SystemBiosCode { get; set; } = string.Empty;

        #endregion Public Constants
    }
}
